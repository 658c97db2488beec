/*
 * Checks the item filter, the config migration and the Risk Of Options page. The filter tests
 * change Settings values, then watch the log of the rebuilt filter and where opened loot ends up.
 * The ItemFilter tests call its parsing and decision functions directly on hand-made items.
 * Game.LoadLog, LoadModes and LoadConfig hold what was seen when an older config was loaded.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Brateria.Shared;
using RiskOfOptions;
using RoR2;
using Xunit;

namespace AutoLootDistribution.Tests;

public class FilterConfigPageTests
{
    [Fact]
    public void TheItemFilterIsBuiltOnLoadAndRebuiltWhenAFilterSettingChanges()
    {
        // This line is logged at load with default settings; changing the tier or list setting
        // below rebuilds the filter at once, as the second count shows.
        Assert.Contains("Item filter rebuilt: 27 of 43 items can be distributed.", Game.LoadLog);
        var run = Game.Start();
        var player = run.players[1];
        Settings.tiers.Value = "Tier2Def, Boss";
        Settings.itemList.Value = "Hopoo Feather, Knurl, No Such Thing";
        // Unknown names are reported in normalized form.
        Assert.Contains("ItemList: no item matches these names: nosuchthing", Game.Log);
        Assert.Contains("Item filter rebuilt: 20 of 43 items can be distributed.", Game.Log);
        foreach (var item in new[] { "Syringe", "Feather", "Knurl", "Missile", "BleedOnHitAndExplode" })
            Game.Use(player, Game.Spawn<ChestBehavior>("Chest1", item));
        Game.Frames();

        // Of the five chests, only two items reach the player, one of them the Missile; the other
        // three stay on the ground.
        Assert.Equal(2, Game.Held(player));
        Assert.Equal(1, Game.Count(player, "Missile"));
        Assert.Equal(3, Game.Ground().Length);
    }

    [Fact]
    public void TheItemListIncludesOnlyOrIsSkippedAsSet()
    {
        var run = Game.Start();
        var player = run.players[1];
        void Open(string item) => Game.Use(player, Game.Spawn<ChestBehavior>("Chest1", item));
        // Each Open sits between setting changes, so its item meets the rules in force at that
        // moment. In all, one Mushroom and one Syringe are delivered and three items stay on the
        // ground.
        Open("Mushroom");
        Settings.listMode.Value = ListMode.IncludeOnly;
        Open("Mushroom");
        Open("Syringe");
        Settings.listEnabled.Value = false;
        Open("Syringe");
        Settings.listEnabled.Value = true;
        Settings.skipObjective.Value = true;
        Settings.itemList.Value = "PowerCube, Sentry Key";
        Open("PowerCube");
        Game.Frames();

        Assert.Equal(1, Game.Count(player, "Mushroom"));
        Assert.Equal(1, Game.Count(player, "Syringe"));
        Assert.Equal(3, Game.Ground().Length);

        var solo = Game.Start(1).players[0];
        // In a solo run, the first Mushroom drops while the list is ignored for singleplayer and
        // the second after that is turned off; only one reaches the player.
        Game.Use(solo, Game.Spawn<ChestBehavior>("Chest1", "Mushroom"));
        Settings.listIgnoredSolo.Value = false;
        Game.Use(solo, Game.Spawn<ChestBehavior>("Chest1", "Mushroom"));
        Game.Frames();
        Assert.Equal(1, Game.Count(solo, "Mushroom"));
    }

    [Fact]
    public void ItemRulesDecideByTierListHiddenAndObjective()
    {
        // ParseList lower-cases entries and drops blank ones. TierAllowed accepts a tier by its
        // name or its def name, so Boss passes through BossTierDef, and a null def name doesn't
        // match.
        var tiers = ItemFilter.ParseList("Tier1, ,BossTierDef,,");
        Assert.Equal(["tier1", "bosstierdef"], tiers);
        Assert.True(ItemFilter.TierAllowed(tiers, "Boss", "BossTierDef"));
        Assert.False(ItemFilter.TierAllowed(tiers, "Tier2", null));
        Assert.Equal("krulcremator", ItemFilter.Normalize("K'rul Cremator"));

        var list = ItemFilter.ParseList("BFG");
        var include = new ItemFilter.Options { useList = true, includeOnly = true };
        // A hidden item is refused even when an include-only list names it, yet it still reports
        // being in the list.
        var hidden = ItemFilter.Decide(new ItemFilter.Item { internalName = "bfg", tierOk = true, hidden = true }, include, list);
        Assert.False(hidden.allowed);
        Assert.True(hidden.inList);
        // An objective item under skipObjective is refused and gets no duplicator copy; a
        // world-unique item gets none either, while an ordinary item does.
        var objective = ItemFilter.Decide(new ItemFilter.Item { internalName = "artifactkey", tierOk = true }, new() { skipObjective = true }, list);
        Assert.False(objective.allowed);
        Assert.True(objective.noDuplicatorCopy);
        // This item matches the list by English name alone; excluded by the list, it still reports
        // that it would pass without one.
        var excluded = ItemFilter.Decide(new ItemFilter.Item { englishName = "bfg", tierOk = true }, new() { useList = true }, list);
        Assert.False(excluded.allowed);
        Assert.True(excluded.allowedNoList);
        Assert.True(ItemFilter.Decide(new ItemFilter.Item { worldUnique = true }, new(), list).noDuplicatorCopy);
        Assert.False(ItemFilter.Decide(new ItemFilter.Item { internalName = "syringe", tierOk = true }, new(), list).noDuplicatorCopy);
    }

    [Fact]
    public void AnOldConfigIsCarriedOverIntoThePerSourceSettings()
    {
        // These values were read back from an older config at load: each old value carries into
        // the per-source keys it was split into, and the old sections are gone.
        var modes = Game.LoadModes.ToDictionary(m => m.key, m => m.mode);
        Assert.Equal(DistributionMode.Nearest, modes["Chests"]);
        Assert.Equal(DistributionMode.Nearest, modes["LunarPods"]);
        Assert.Equal(DistributionMode.Random, modes["Printers"]);
        Assert.Equal(DistributionMode.Random, modes["BazaarLunarShop"]);
        Assert.Equal(DistributionMode.Owner, modes["CraterKeys"]);
        Assert.Equal(DistributionMode.Disabled, modes["BossRewards"]);
        Assert.Equal(DistributionMode.Nearest, modes["UnknownSources"]);
        Assert.Equal(FallbackMode.Random, Game.LoadFallback);
        Assert.DoesNotContain("[4. Sources]", Game.LoadConfig);
        Assert.DoesNotContain("[6. Fallbacks]", Game.LoadConfig);
        Assert.Contains("Printers = Random", Game.LoadConfig);
        Assert.Contains("VerboseLogging = false", Game.LoadConfig);
        Assert.Contains("DuplicatorSkipsHexAndKeyItems = true", Game.LoadConfig);
        Assert.DoesNotContain("[4.6 Sources - Unknown]", Game.LoadConfig);
        Assert.Contains("Config: the source settings from an older version were split per source; their values were kept.", Game.LoadLog);
    }

    [Fact]
    public void AConfigWithoutTheOldLayoutIsLeftAsItIs()
    {
        Game.Start();
        var path = Path.Combine(Path.GetDirectoryName(Game.ConfigPath), "other.cfg");
        File.WriteAllText(path, "[Other]\nKeep = 1\n");
        // MigrateOldSources is private, so it is called by reflection on a fresh config that lacks
        // the old layout.
        typeof(Settings).GetMethod("MigrateOldSources", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [new ConfigFile(path, false)]);

        Assert.Equal("[Other]\nKeep = 1\n", File.ReadAllText(path));
        Assert.DoesNotContain("Config:", Game.Log);
        Assert.All(Settings.Sources, s => Assert.Equal(s.defaultMode, s.mode.Value));
    }

    [Fact]
    public void TheRiskOfOptionsPageHoldsEverySettingInOrderWithItsDisabledRules()
    {
        Game.Start();
        Assert.StartsWith("Items from kills (Artifact of Sacrifice), chests, shrines", ModSettingsManager.Description);
        Assert.Equal(256, ModSettingsManager.Icon.texture.width);
        string[] keys =
        [
            "Enabled", "FlyingItemAnimation", "AnimationDuration", "PickupNotification", "MoveCommandCubesToPlayer", "CommandCubeIcons",
            "AutoPickupChoices", "GiveToDeadPlayers", "SkipDisconnectedPlayers", "MonsterKills", "SonorousWhispers", "CraterKeys", "Mimics",
            "SolusExtractors", "Chests", "LunarPods", "VoidCradles", "RustedLockboxes", "EncrustedLockboxes", "AdaptiveChests", "ScavengerBags",
            "ShrinesOfChance", "CleansingPools", "CharityNodes", "Printers", "Scrappers", "DroneScrappers", "Multishops", "Cauldrons",
            "BazaarLunarShop", "WanderingChef", "WanderingChefProtectFromCorruption", "BossRewards", "TheWake", "TotemOfSacrifice", "Drifter",
            "JunkDrone", "UnknownSources", "Tiers", "SkipObjectiveItems", "ItemListEnabled", "IgnoreItemListInSingleplayer", "ItemListMode",
            "ItemList", "Fallback", "VerboseLogging", "DuplicatorSkipsHexAndKeyItems"
        ];
        var options = ModSettingsManager.Options;
        Assert.Equal(keys, options.Select(o => o.Entry.Definition.Key));
        // Every key also appears once as a setting line in the written config.
        Assert.Equal(keys.Length, Game.ConfigText.Split('\n').Count(l => !l.StartsWith("#") && l.Contains(" = ")));

        // An option without a disabled rule counts as enabled.
        bool Disabled(string key) => options.Single(o => o.Entry.Definition.Key == key).Config.checkIfDisabled?.Invoke() ?? false;
        string[] watched = ["AnimationDuration", "IgnoreItemListInSingleplayer", "ItemListMode", "ItemList", "WanderingChefProtectFromCorruption"];
        Assert.All(watched, k => Assert.False(Disabled(k)));
        Settings.animation.Value = false;
        Settings.listEnabled.Value = false;
        Settings.Sources.Single(s => s.source == Source.WanderingChef).mode.Value = DistributionMode.Disabled;
        // Turning off the animation, the item list and the Wandering Chef source disables all five
        // watched options, while Tiers stays enabled.
        Assert.All(watched, k => Assert.True(Disabled(k)));
        Assert.False(Disabled("Tiers"));
    }

    [Fact]
    public void WithoutRiskOfOptionsNoPageIsMadeAndAFailedPageIsOnlyLogged()
    {
        Game.Start();
        var info = Chainloader.PluginInfos[RooPage.GUID];
        // With Risk Of Options gone from the plugin list, TryRegister skips the page; the info is
        // put back at once so the shared list is whole for later tests.
        Chainloader.PluginInfos.Remove(RooPage.GUID);
        var called = false;
        RooPage.TryRegister(() => called = true);
        Chainloader.PluginInfos[RooPage.GUID] = info;
        Assert.False(called);

        // A page builder that throws is caught and logged.
        RooPage.TryRegister(() => throw new System.InvalidOperationException("no page"));
        Assert.Contains("Risk Of Options page failed: System.InvalidOperationException: no page", Game.Log);
    }
}
