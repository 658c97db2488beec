/*
 * Checks who ends up holding loot from interactables, kills and survivor or drone effects. Each
 * test starts a run, narrows or toggles the distribution sources, and triggers the game call that
 * makes a pickup. It then advances frames and checks player inventories and what is left on the
 * ground. The second player always acts, so any item reaching the first player shows a wrong
 * recipient. Settings changed mid-test, such as chef protection, are flipped only after the first
 * checks, so both behaviours are seen in order.
 */
using System;
using System.Linq;
using EntityStates.Drifter;
using EntityStates.Drone.DroneJunk;
using EntityStates.ExtractorUnit;
using EntityStates.Mimic;
using EntityStates.Missions.RepurposedCrater;
using RoR2;
using RoR2.Artifacts;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace AutoLootDistribution.Tests;

public class LootOwnerTests
{
    /// <summary>
    /// Each row pairs an interactable component and object name with the config source that must be
    /// on for its loot to be routed. Every spawned object offers a Syringe.
    /// </summary>
    [Theory]
    [InlineData(typeof(ChestBehavior), "Chest1", "Chests")]
    [InlineData(typeof(ChestBehavior), "LunarChest", "LunarPods")]
    [InlineData(typeof(ChestBehavior), "VoidChest", "VoidCradles")]
    [InlineData(typeof(ChestBehavior), "Lockbox", "RustedLockboxes")]
    [InlineData(typeof(ChestBehavior), "LockboxVoid", "EncrustedLockboxes")]
    [InlineData(typeof(ScavBackpackBehavior), "ScavBackpack", "ScavengerBags")]
    [InlineData(typeof(RouletteChestController), "CasinoChest", "AdaptiveChests")]
    [InlineData(typeof(ShrineChanceBehavior), "ShrineChance", "ShrinesOfChance")]
    [InlineData(typeof(ShopTerminalBehavior), "Duplicator", "Printers")]
    [InlineData(typeof(ShopTerminalBehavior), "LunarCauldron, WhiteToGreen", "Cauldrons")]
    [InlineData(typeof(ShopTerminalBehavior), "ShrineCleanse", "CleansingPools")]
    [InlineData(typeof(ShopTerminalBehavior), "LunarShopTerminal", "BazaarLunarShop")]
    [InlineData(typeof(ShopTerminalBehavior), "MultiShopTerminal", "Multishops")]
    [InlineData(typeof(SolusVendorShrineController), "SolusVendorShrine", "CharityNodes")]
    [InlineData(typeof(ScrapperController), "Scrapper", "Scrappers")]
    [InlineData(typeof(DroneScrapperController), "DroneScrapper", "DroneScrappers")]
    [InlineData(typeof(MealPrepController), "MealPrep", "WanderingChef")]
    public void UsedObjectsLootGoesToItsUserUnderItsOwnSource(Type kind, string name, string source)
    {
        var run = Game.Start();
        // Only the row's own source is enabled, so a pass proves the item came through that source
        // and not through a catch-all.
        Game.OnlySource(source);
        var user = run.players[1];
        Game.Use(user, Game.Spawn(kind, name, "Syringe"));
        // The asserts follow the frame advance because the tests only observe delivery after
        // frames have run.
        Game.Frames();

        // One Syringe on the user, nothing on the other player and an empty ground together show
        // that the single drop reached its user and no one else.
        Assert.Equal(1, Game.Count(user, "Syringe"));
        Assert.Equal(0, Game.Held(run.players[0]));
        Assert.Empty(Game.Ground());
    }

    [Fact]
    public void ADisabledSourceAndAReopenedDelusionChestLeaveTheirLootOnTheGround()
    {
        var run = Game.Start();
        // These two drops belong to LunarPods and BazaarLunarShop, which the OnlySource call below
        // leaves disabled.
        Game.Use(run.players[1], Game.Spawn<ChestBehavior>("LunarChest", "Syringe"));
        Game.Use(run.players[1], Game.Spawn<ShopTerminalBehavior>("LunarShopTerminal", "Hoof"));
        RunArtifactManager.instance.delusionEnabled = true;
        Game.OnlySource("UnknownSources", DistributionMode.Nearest);
        var delusion = Game.Spawn<ChestBehavior>("Chest1", "Syringe");
        // Adding a DelusionChestController with a selected pickup marks this Chest1 as a reopened
        // delusion chest. Its drop must stay on the ground even though a Nearest source is
        // enabled.
        delusion.gameObject.AddComponent<DelusionChestController>().SelectedPickupIndex = delusion.pickup.pickupIndex;
        Game.Use(run.players[1], delusion);
        Game.Frames();

        // The three ground pickups are the lunar pod's, the lunar shop's and the delusion chest's.
        Assert.Equal(3, Game.Ground().Length);
        Assert.All(run.players, p => Assert.Equal(0, Game.Held(p)));
    }

    [Fact]
    public void AFailedUseTakesNoOwnership()
    {
        var run = Game.Start();
        var chest = Game.Spawn<ChestBehavior>("Chest1", "Hoof");
        Game.Use(run.players[0], chest);
        // Marking the chest unavailable makes the second player's use fail, so ownership has to
        // stay with the first player.
        chest.available = false;
        Game.Use(run.players[1], chest);
        // The forced second drop must still go to the first user, which is why that player ends
        // with two Hoofs.
        chest.ItemDrop();
        // This chest's only use fails, so it has no owner and its forced drop can only land on the
        // ground.
        var untouched = Game.Spawn<ChestBehavior>("Chest1", "Syringe");
        untouched.available = false;
        Game.Use(run.players[1], untouched);
        untouched.ItemDrop();
        Game.Frames();

        Assert.Equal(2, Game.Count(run.players[0], "Hoof"));
        Assert.Equal(0, Game.Held(run.players[1]));
        // The single ground pickup is resolved through the pickup and item catalogs to confirm it
        // is the untouched chest's Syringe, not a Hoof.
        Assert.Equal("Syringe", ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(Game.Ground().Single().pickup.pickupIndex).itemIndex).name);
    }

    [Fact]
    public void TheChefsMealStaysOnTheGroundWhileTheCooksVoidItemWouldCorruptIt()
    {
        var run = Game.Start();
        var cook = run.players[1];
        // BearVoid in the cook's inventory is what would corrupt a delivered Bear, and the Syringe
        // is the meal's ingredient.
        cook.inventory.GiveItemPermanent(Game.Item("BearVoid"), 1);
        cook.inventory.GiveItemPermanent(Game.Item("Syringe"), 1);
        var chef = Game.Spawn<MealPrepController>("MealPrep", "Bear");
        chef.ingredients = [Game.Pickup("Syringe").pickupIndex];
        Game.Use(cook, chef);
        Game.Frames();

        // The ingredient is still used up, but the meal becomes the single ground pickup instead
        // of reaching the cook.
        Assert.Equal(0, Game.Count(cook, "Syringe"));
        Assert.Equal(0, Game.Count(cook, "Bear"));
        Assert.Single(Game.Ground());

        // With protection off, a second use leaves the cook holding one Bear despite the void
        // item.
        Settings.chefProtect.Value = false;
        Game.Use(cook, chef);
        Game.Frames();
        Assert.Equal(1, Game.Count(cook, "Bear"));
    }

    /// <summary>
    /// The switch below maps each kill path to the source that must be on. DeathRewards shares
    /// MonsterKills, and the three key spawners share CraterKeys.
    /// </summary>
    [Theory]
    [InlineData("MonsterKills")]
    [InlineData("DeathRewards")]
    [InlineData("SonorousWhispers")]
    [InlineData("KeySpawner")]
    [InlineData("KeyEventIdle")]
    [InlineData("KeyEventSpawnOrb")]
    [InlineData("Mimics")]
    public void LootFromKillsGoesToTheKiller(string kill)
    {
        var run = Game.Start();
        var killer = run.players[1];
        var report = Game.Kill(killer);
        // The item is given before the death is handled, so the handler finds it on the killer.
        if (kill == "SonorousWhispers") killer.inventory.GiveItemPermanent(Game.Item("SonorousWhispers"), 1);
        Game.OnlySource(kill switch { "DeathRewards" => "MonsterKills", "Mimics" or "SonorousWhispers" => kill, "MonsterKills" => kill, _ => "CraterKeys" });
        // Held is sampled first, so only a gain of exactly one from the kill is counted.
        var before = Game.Held(killer);
        switch (kill)
        {
            case "MonsterKills": SacrificeArtifactManager.OnServerCharacterDeath(report); break;
            case "DeathRewards": new GameObject("Rewards").AddComponent<GlobalDeathRewards>().OnCharacterDeathGlobal(report); break;
            case "SonorousWhispers": GlobalEventManager.instance.OnCharacterDeath(report); break;
            case "KeySpawner": new GameObject("Spawner").AddComponent<PowerOrbKeySpawner>().SpawnKey(report); break;
            case "KeyEventIdle": new PowerOrbEventIdle().SpawnKey(report); break;
            case "KeyEventSpawnOrb": new PowerOrbEventSpawnOrb().SpawnKey(report); break;
            case "Mimics":
                var mimic = new GameObject("Mimic");
                mimic.AddComponent<HealthComponent>().lastHitAttacker = killer.GetBody().gameObject;
                // The mimic's last hit attacker is the killer's body, and its Death state carries
                // a Syringe reward that must reach the killer.
                EntityStateMachine.On(mimic).SetNextState(new Death { reward = Game.Pickup("Syringe") });
                break;
        }
        Game.Frames();

        Assert.Equal(before + 1, Game.Held(killer));
        Assert.Empty(Game.Ground());
    }

    [Fact]
    public void MinionKillsCountForTheirPlayerAndEnemyKillsStayOnTheGround()
    {
        var run = Game.Start();
        var player = run.players[1];
        // The turret is owned by another minion of the player, so ownership has to be followed up
        // two levels to reach the player.
        var turret = Game.Minion(Game.Minion(player), "Turret");
        SacrificeArtifactManager.OnServerCharacterDeath(Game.Kill(turret));
        var enemy = new GameObject("Lemurian").AddComponent<CharacterMaster>();
        SacrificeArtifactManager.OnServerCharacterDeath(Game.Kill(enemy));
        // A master that owns itself forms an ownership cycle. Its kill must end on the ground, as
        // the unowned enemy's does, giving two ground pickups.
        var loop = new GameObject("Loop").AddComponent<CharacterMaster>();
        loop.minionOwnership.ownerMaster = loop;
        SacrificeArtifactManager.OnServerCharacterDeath(Game.Kill(loop));
        Game.Frames();

        Assert.Equal(1, Game.Held(player));
        Assert.Equal(0, Game.Held(run.players[0]));
        Assert.Equal(2, Game.Ground().Length);
    }

    [Theory]
    [InlineData("Salvage")]
    [InlineData("Tinker")]
    [InlineData("JunkDrone")]
    [InlineData("Extractor")]
    public void TemporaryItemsMadeBySurvivorsAndDronesGoToTheirPlayer(string maker)
    {
        var run = Game.Start();
        var player = run.players[1];
        // The Salvage and JunkDrone rows hand over this Syringe directly.
        var syringe = Game.Pickup("Syringe");
        switch (maker)
        {
            case "Salvage": EntityStateMachine.On(player.GetBody().gameObject).SetNextState(new Salvage { salvaged = syringe }); break;
            case "Tinker":
                var projectile = new GameObject("TinkerProjectile");
                projectile.AddComponent<ProjectileController>().owner = player.GetBody().gameObject;
                // The projectile's owner is the player's body. Transmuting the barrel must leave a
                // temporary ScrapWhite with the player.
                projectile.AddComponent<TinkerProjectile>().TransmuteTargetObject(new GameObject("Barrel"));
                break;
            case "JunkDrone": EntityStateMachine.On(Game.Minion(player).GetBody().gameObject).SetNextState(new Surprise { surprise = syringe }); break;
            case "Extractor":
                // A permanent Syringe is given first so the extractor has one to steal. Afterwards
                // the player must hold exactly one temporary Syringe.
                player.inventory.GiveItemPermanent(Game.Item("Syringe"), 1);
                var extractor = new GameObject("ExtractorUnit").AddComponent<ItemDuplicatorController>();
                extractor.Steal(player, Game.Item("Syringe"));
                UnityEngine.Object.Destroy(extractor.gameObject);
                break;
        }
        Game.Frames();

        Assert.Equal(1, Game.Held(player));
        // The one held item must be temporary: ScrapWhite for the Tinker row and Syringe for the
        // others.
        Assert.Equal(1, player.inventory.GetItemCountTemp(Game.Item(maker == "Tinker" ? "ScrapWhite" : "Syringe")));
        Assert.Equal(0, Game.Held(run.players[0]));
    }

    [Fact]
    public void DrifterLootSkipsTheFilterButNeverGivesHiddenItemsAndJunkDroneLootPassesIt()
    {
        var run = Game.Start();
        var drifter = run.players[1];
        var machine = EntityStateMachine.On(drifter.GetBody().gameObject);
        // Drifter salvage skips the item filter, so this Mushroom is delivered. The next salvage
        // must still not place DrizzlePlayerHelper in the inventory.
        machine.SetNextState(new Salvage { salvaged = Game.Pickup("Mushroom") });
        machine.SetNextState(new Salvage { salvaged = Game.Pickup("DrizzlePlayerHelper") });
        // The junk drone's Mushroom goes through the filter and stays on the ground.
        EntityStateMachine.On(Game.Minion(drifter).GetBody().gameObject).SetNextState(new Surprise { surprise = Game.Pickup("Mushroom") });
        Game.Frames();

        Assert.Equal(1, Game.Count(drifter, "Mushroom"));
        Assert.Equal(0, Game.Count(drifter, "DrizzlePlayerHelper"));
        // The two ground pickups are the withheld DrizzlePlayerHelper and the drone's filtered
        // Mushroom.
        Assert.Equal(2, Game.Ground().Length);
    }
}
