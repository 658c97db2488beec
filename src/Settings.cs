/*
 * Binds every host setting to the BepInEx config file, moves values from an older layout into the
 * current per-source entries, and keeps plain copies for gameplay code. Init must run first: it
 * binds the general entries, adds one entry per source to Sources through AddSource, runs
 * MigrateOldSources, then hooks SettingChanged and fills the cached fields. Item decisions come
 * from three bool arrays indexed by ItemIndex, which RebuildItemTable fills from ItemFilter once
 * the item catalog has items; until then every lookup answers false. Any change recaches every
 * field, and only item-filter changes rebuild the arrays.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Brateria.Shared;
using RoR2;

namespace AutoLootDistribution
{
    internal static class Settings
    {
        // "4. Sources" and "6. Fallbacks" are the older settings layout;
        // MigrateOldSources moves their values to the per-source sections once
        internal static readonly List<SourceSetting> Sources = new List<SourceSetting>();
        /// <summary>
        /// Holds one mode per Source value, indexed by the enum's number and sized by Source.Count,
        /// so every value below Count has a slot. Slots that no AddSource call fills, such as None
        /// and Ignored, keep the default 0, which is Disabled.
        /// </summary>
        private static readonly DistributionMode[] modeBySource = new DistributionMode[(int)Source.Count];

        /// <summary>
        /// Per-item verdicts with the item list applied. The array is empty until RebuildItemTable
        /// runs, so Lookup gives false for every index.
        /// </summary>
        private static bool[] allowedItem = Array.Empty<bool>();
        /// <summary>
        /// Same verdicts without the item list. It is used in single player when the list is
        /// ignored there, and by IsTierAllowed.
        /// </summary>
        private static bool[] allowedItemNoList = Array.Empty<bool>();
        /// <summary>
        /// Per-item flag from ItemFilter, consulted only while DuplicatorSkip is on.
        /// </summary>
        private static bool[] noDuplicatorCopy = Array.Empty<bool>();

        private const string SMonsters = "4.1 Sources - Monsters";
        private const string SChests = "4.2 Sources - Chests";
        private const string SShrines = "4.3 Sources - Shrines";
        private const string SShops = "4.4 Sources - Shops and crafting";
        private const string SEvents = "4.5 Sources - Events";
        private const string SMade = "4.6 Sources - Survivors and drones";
        private const string SUnknown = "4.7 Sources - Unknown";
        private const string OldSources = "4. Sources";
        private const string OldFallbacks = "6. Fallbacks";

        private const string DefaultItemList =
            "Bustling Fungus, Rejuvenation Rack, Spare Drone Parts, Box of Dynamite, Lysate Cell, Shatterspleen, Rose Buckler, " +
            "Ignition Tank, H3AD-5T v2, Purity, Collector's Compulsion";
        private const string DefaultTiers = "Tier1, Tier2, Tier3, Boss";

        /// <summary>
        /// One source's settings row: where its entry lives, its key in the old "4. Sources"
        /// section (null when it had none, which skips migration), its default and description, and
        /// the bound entry.
        /// </summary>
        internal sealed class SourceSetting
        {
            public Source source;
            public string section;
            public string key;
            public string oldKey;
            public DistributionMode defaultMode;
            public string description;
            public ConfigEntry<DistributionMode> mode;
        }

        internal static ConfigEntry<bool> skipObjective, chefProtect;
        internal static ConfigEntry<bool> listEnabled, listIgnoredSolo;
        internal static ConfigEntry<ListMode> listMode;
        internal static ConfigEntry<FallbackMode> fallback;
        internal static ConfigEntry<string> itemList, tiers;

        internal static ConfigEntry<bool> enabled, verbose,
            animation, notify, commandToPlayer, commandIcons, autoPickupChoices, allowDead, ignoreDisconnected;
        internal static ConfigEntry<float> travelTime;
        internal static ConfigEntry<bool> duplicatorSkip;

        // hot path copies
        public static bool Enabled, Verbose, ChefProtect;
        public static bool Animation, Notify, CommandToPlayer, CommandIcons, AutoPickupChoices, AllowDead, IgnoreDisconnected;
        public static bool DuplicatorSkip;
        public static float TravelTime;
        private static bool ignoreListSolo;
        /// <summary>
        /// Stored already converted to DistributionMode, so callers use one mode type for both a
        /// source's method and the fallback.
        /// </summary>
        private static DistributionMode fallbackMethod;

        private static ConfigFile config;

        /// <summary>
        /// Reads the cached array, not the config entry, so a new value shows here only after
        /// CacheValues runs.
        /// </summary>
        public static DistributionMode ModeFor(Source s)
        {
            return modeBySource[(int)s];
        }

        public static DistributionMode Fallback
        {
            get { return fallbackMethod; }
        }

        /// <summary>
        /// Answers from the table built without the item list, so only the tiers and the other
        /// filter options count here, whatever the list says.
        /// </summary>
        public static bool IsTierAllowed(ItemIndex index)
        {
            return Lookup(allowedItemNoList, index);
        }

        public static bool BlocksDuplicatorCopy(ItemIndex index)
        {
            // The table lookup is skipped entirely while the duplicator option is off.
            return DuplicatorSkip && Lookup(noDuplicatorCopy, index);
        }

        public static bool IsItemAllowed(ItemIndex index)
        {
            // Single player means at most one player controller, so an empty lobby also counts.
            // The list is then bypassed only if IgnoreItemListInSingleplayer is on.
            var table = ignoreListSolo && PlayerCharacterMasterController.instances.Count <= 1 ? allowedItemNoList : allowedItem;
            return Lookup(table, index);
        }

        private static bool Lookup(bool[] table, ItemIndex index)
        {
            var i = (int)index;
            // The uint cast folds the negative check into the length check: -1 becomes 4294967295,
            // which is never below Length. Negative indices and indices past the table both give
            // false instead of throwing.
            return (uint)i < (uint)table.Length && table[i];
        }

        public static void Init(ConfigFile cfg)
        {
            // Stored first because AddSource binds through this field.
            config = cfg;

            enabled = cfg.Bind("1. General", "Enabled", true,
                "Turns the mod on or off. Host only. Full descriptions of all settings: README.md in the mod folder or on the Thunderstore page.");

            animation = cfg.Bind("2. Delivery", "FlyingItemAnimation", true,
                "Items fly to the player as an icon, like items taken by Mithrix or Hex of Greed. If off, they are given instantly.");
            travelTime = cfg.Bind("2. Delivery", "AnimationDuration", 1.0f,
                new ConfigDescription("Flight time of the icon, in seconds.", new AcceptableValueRange<float>(0.1f, 5f)));
            notify = cfg.Bind("2. Delivery", "PickupNotification", true, "Show the pickup popup and chat line, and run pickup effects.");
            commandToPlayer = cfg.Bind("2. Delivery", "MoveCommandCubesToPlayer", true,
                "Artifact of Command: move the command cube to the player's feet. If off, it stays where it dropped.");
            commandIcons = cfg.Bind("2. Delivery", "CommandCubeIcons", true,
                "Artifact of Command: show flying command cubes as cube icons in their tier colour. " +
                "Works for you if you have the mod; players without it see Scrap icons.");
            autoPickupChoices = cfg.Bind("2. Delivery", "AutoPickupChoices", true,
                "The item chosen from a command cube, Void Potential or other \"choose one\" orb flies to the player who chose it instead " +
                "of dropping on the ground. Equipment still drops.");

            allowDead = cfg.Bind("3. Recipients", "GiveToDeadPlayers", true, "Dead players can receive items.");
            ignoreDisconnected = cfg.Bind("3. Recipients", "SkipDisconnectedPlayers", true,
                "Players who left the game receive nothing.");

            // Several sources share an old key, so one value from the older layout seeds all of
            // them. Sources with a null old key have no old counterpart and keep their default.
            AddSource(SMonsters, Source.MonsterKill, "MonsterKills", "MonsterKills", DistributionMode.Owner,
                "Items dropped by killed monsters (Artifact of Sacrifice). Owner = the killer (minions count for their owner).");
            AddSource(SMonsters, Source.SonorousWhispers, "SonorousWhispers", "MonsterKills", DistributionMode.Owner,
                "Items dropped by Sonorous Whispers (bosses and elites). Owner = the killer (minions count for their owner).");
            AddSource(SMonsters, Source.CraterKeys, "CraterKeys", null, DistributionMode.Owner,
                "Sentry Keys, Prison Matrices and Ocular Batteries dropped by monsters in the Repurposed Crater events. " +
                "They are quest items: distributed only with SkipObjectiveItems off and their tier in Tiers. " +
                "Owner = the killer (minions count for their owner).");
            AddSource(SMonsters, Source.Mimic, "Mimics", null, DistributionMode.Owner,
                "The chest reward a killed Mimic drops (Hex of Mimicry). Stolen items always go back to their owners by themselves. " +
                "Owner = the killer (minions count for their owner).");
            AddSource(SMonsters, Source.SolusExtractor, "SolusExtractors", null, DistributionMode.Owner,
                "Temporary copies of stolen items a killed Solus Extractor drops. The item filter isn't used. " +
                "Owner = the player it stole from.");
            AddSource(SChests, Source.Chest, "Chests", "Chests", DistributionMode.Owner,
                "Small, large, legendary, category and cloaked chests, and other chests not listed below. Owner = the player who opened it.");
            AddSource(SChests, Source.LunarPod, "LunarPods", "Chests", DistributionMode.Disabled,
                "Lunar pods. Owner = the player who opened it.");
            AddSource(SChests, Source.VoidCradle, "VoidCradles", "Chests", DistributionMode.Disabled,
                "Void cradles. Owner = the player who opened it.");
            AddSource(SChests, Source.RustedLockbox, "RustedLockboxes", "Chests", DistributionMode.Owner,
                "Rusted Key lockboxes. Owner = the player who opened it.");
            AddSource(SChests, Source.EncrustedLockbox, "EncrustedLockboxes", "Chests", DistributionMode.Disabled,
                "Encrusted Key lockboxes. Owner = the player who opened it.");
            AddSource(SChests, Source.AdaptiveChest, "AdaptiveChests", "Chests", DistributionMode.Owner,
                "Adaptive Chests. Owner = the player who opened it.");
            AddSource(SChests, Source.ScavengerBag, "ScavengerBags", "ScavengerBags", DistributionMode.Disabled,
                "Scavenger bags (also the lunar Scavenger's). Owner = the player who opened it.");
            AddSource(SShrines, Source.ShrineOfChance, "ShrinesOfChance", "ShrinesOfChance", DistributionMode.Owner,
                "Shrines of Chance. Owner = the player who used it.");
            AddSource(SShrines, Source.CleansingPool, "CleansingPools", "PrintersScrappersShops", DistributionMode.Owner,
                "Cleansing Pools. Owner = the player who used it.");
            AddSource(SShrines, Source.CharityNode, "CharityNodes", "PrintersScrappersShops", DistributionMode.Owner,
                "Charity Nodes. Owner = the player who used it.");
            AddSource(SShops, Source.Printer, "Printers", "PrintersScrappersShops", DistributionMode.Owner,
                "3D printers. Owner = the player who used it.");
            AddSource(SShops, Source.Scrapper, "Scrappers", "PrintersScrappersShops", DistributionMode.Owner,
                "Scrappers. Owner = the player who used it.");
            AddSource(SShops, Source.DroneScrapper, "DroneScrappers", null, DistributionMode.Owner,
                "Drone Scrappers (scrap for a scrapped drone). Owner = the player who used it.");
            AddSource(SShops, Source.Multishop, "Multishops", "PrintersScrappersShops", DistributionMode.Owner,
                "Multishop terminals, Shipping Request Form deliveries and other shop terminals. Owner = the player who used it.");
            AddSource(SShops, Source.Cauldron, "Cauldrons", "PrintersScrappersShops", DistributionMode.Owner,
                "Cauldrons. Owner = the player who used it.");
            AddSource(SShops, Source.LunarShop, "BazaarLunarShop", "PrintersScrappersShops", DistributionMode.Disabled,
                "Lunar shop in the Bazaar Between Time. Owner = the player who used it.");
            AddSource(SShops, Source.WanderingChef, "WanderingChef", null, DistributionMode.Owner,
                "Dishes cooked by the Wandering CHEF. The item filter isn't used: the player chose the recipe. Owner = the player who used it.");
            // Bound right after the WanderingChef source, in the same section.
            chefProtect = cfg.Bind(SShops, "WanderingChefProtectFromCorruption", true,
                "Wandering CHEF: if the recipient has the void item that would corrupt the cooked item, it stays on the ground so it can be " +
                "passed to another player. If off, it is always given.");
            AddSource(SEvents, Source.Boss, "BossRewards", "BossRewards", DistributionMode.Disabled,
                "Teleporter and other boss rewards. No owner: use another method or a fallback.");
            AddSource(SEvents, Source.Wake, "TheWake", "OtherEventRewards", DistributionMode.Disabled,
                "Rewards of The Wake. No owner: use another method or a fallback.");
            AddSource(SEvents, Source.TotemOfSacrifice, "TotemOfSacrifice", "OtherEventRewards", DistributionMode.Disabled,
                "Rewards of the Totem of Sacrifice altar. No owner: use another method or a fallback.");
            AddSource(SMade, Source.Drifter, "Drifter", null, DistributionMode.Owner,
                "Temporary items the Drifter makes (Salvage, and items turned into scrap by Tinker). The item filter isn't used: the Drifter made them. " +
                "Owner = that Drifter.");
            AddSource(SMade, Source.JunkDrone, "JunkDrone", null, DistributionMode.Owner,
                "Temporary items dropped by a Junk Drone's Surprise!. Owner = the player who owns the drone.");
            AddSource(SUnknown, Source.Unknown, "UnknownSources", null, DistributionMode.Disabled,
                "Any other dropped item: game events and objects not listed above, items dropped by other mods. " +
                "The item filter still applies; choose-one orbs, Artifact of Delusion and Command choices are never touched. " +
                "No owner: use another method or a fallback.");

            // Parsed by ItemFilter.ParseList in RebuildItemTable. Because this is in the
            // item-filter section, a change here rebuilds the item arrays.
            tiers = cfg.Bind("5. Item filter", "Tiers", DefaultTiers,
                "Comma-separated item tiers that may be distributed. " +
                "Game tiers: Tier1 (white), Tier2 (green), Tier3 (red), Boss (yellow), Lunar, VoidTier1, VoidTier2, VoidTier3, VoidBoss, " +
                "FoodTier, Cursed, Page, Hex, NoTier.");
            skipObjective = cfg.Bind("5. Item filter", "SkipObjectiveItems", false,
                "Leave quest and key items on the ground: Artifact Key, Prison Matrix, Sentry Key, Ocular Battery, " +
                "Encrypted Cerebellum, Exposed Cerebellum, Peace Flower.");
            listEnabled = cfg.Bind("5. Item filter", "ItemListEnabled", true, "Use the item list.");
            listIgnoredSolo = cfg.Bind("5. Item filter", "IgnoreItemListInSingleplayer", true,
                "Don't use the item list in single player.");
            listMode = cfg.Bind("5. Item filter", "ItemListMode", ListMode.Exclude,
                "Exclude = listed items stay on the ground. IncludeOnly = only listed items are distributed.");
            itemList = cfg.Bind("5. Item filter", "ItemList", DefaultItemList,
                "Comma-separated item names (English or internal).");

            // Stored as FallbackMode, whose numbers differ from DistributionMode's; CacheValues
            // converts it with ToMode.
            fallback = cfg.Bind("6. Fallback", "Fallback", FallbackMode.Disabled,
                "For every source: used when its method finds nobody (the owner is dead or left, or the source has no owner). " +
                "Disabled = leave on the ground.");
            verbose = cfg.Bind("7. Debug", "VerboseLogging", true,
                "Log every distributed item: source, recipient and method.");
            // Lives outside the item-filter section, so changing it only recaches DuplicatorSkip.
            // The per-item flags it gates are computed whatever its value.
            duplicatorSkip = cfg.Bind("7. Debug", "DuplicatorSkipsHexAndKeyItems", false,
                "Changes the game's behaviour: Substandard Duplicator gives no temporary copy for Hex items and quest/key items " +
                "(Sentry Key, Prison Matrix, Ocular Battery and others), whether they are picked up from the ground or given by this mod.");

            // Runs after every entry is bound, so the orphaned entries it scans are only those no
            // current binding claimed. It also runs before the SettingChanged handler exists, so
            // the values it writes reach the cache only through the CacheValues call at the end of
            // Init.
            MigrateOldSources(cfg);

            // Any changed setting recaches all fields. The item arrays depend only on entries in
            // the item-filter section, so only changes there rebuild them.
            cfg.SettingChanged += (_, e) =>
            {
                CacheValues();
                if (e.ChangedSetting.Definition.Section == "5. Item filter")
                {
                    RebuildItemTable();
                }
            };
            // Fills the cached fields once at start, including any values MigrateOldSources wrote.
            CacheValues();
        }

        /// <summary>
        /// Copies each entry's Value into plain static fields, so per-item checks read a field
        /// instead of going through the config entry.
        /// </summary>
        private static void CacheValues()
        {
            Enabled = enabled.Value;
            Verbose = verbose.Value;
            Animation = animation.Value;
            TravelTime = travelTime.Value;
            Notify = notify.Value;
            CommandToPlayer = commandToPlayer.Value;
            CommandIcons = commandIcons.Value;
            AutoPickupChoices = autoPickupChoices.Value;
            DuplicatorSkip = duplicatorSkip.Value;
            AllowDead = allowDead.Value;
            IgnoreDisconnected = ignoreDisconnected.Value;
            ignoreListSolo = listIgnoredSolo.Value;
            // Only sources in Sources are written, so unregistered slots stay Disabled.
            foreach (var s in Sources)
            {
                modeBySource[(int)s.source] = s.mode.Value;
            }
            // A plain cast would be wrong here: FallbackMode.Nearest is 1, but 1 in
            // DistributionMode is Owner.
            fallbackMethod = ToMode(fallback.Value);
            ChefProtect = chefProtect.Value;
        }

        /// <summary>
        /// Needs config to be set by Init. Every description gets the Disabled note appended, and
        /// each row is added to Sources in call order, which is the order CacheValues and the
        /// options page walk.
        /// </summary>
        private static void AddSource(string section, Source source, string key, string oldKey,
                                      DistributionMode defaultMode, string description)
        {
            var s = new SourceSetting
            {
                source = source,
                section = section,
                key = key,
                oldKey = oldKey,
                defaultMode = defaultMode,
                description = description
            };
            s.mode = config.Bind(section, key, defaultMode, description + " Disabled = leave on the ground.");
            Sources.Add(s);
        }

        // values found in the old layout (4. Sources, 6. Fallbacks) are moved to the
        // per-source settings once; the old entries are then removed from the file
        private static void MigrateOldSources(ConfigFile cfg)
        {
            try
            {
                // BepInEx keeps entries that were read from the file but never bound in a
                // non-public dictionary. If the property is missing or has another type, orphans
                // is null and the method returns with nothing changed.
                var orphans = typeof(ConfigFile).GetProperty("OrphanedEntries",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
                    .GetValue(cfg) as Dictionary<ConfigDefinition, string>;
                if (orphans == null || orphans.Count == 0)
                {
                    return;
                }

                var migrated = false;
                foreach (var s in Sources)
                {
                    // Only sources with an old key are looked up in "4. Sources". A value that
                    // doesn't parse as a DistributionMode after trimming is ignored, and the
                    // default stays.
                    if (s.oldKey != null && orphans.TryGetValue(new ConfigDefinition(OldSources, s.oldKey), out var oldValue) &&
                        Enum.TryParse(oldValue.Trim(), out DistributionMode m))
                    {
                        s.mode.Value = m;
                        migrated = true;
                    }
                }

                var pick = new List<ConfigDefinition>();
                var counts = new Dictionary<FallbackMode, int>();
                foreach (var o in orphans)
                {
                    var def = o.Key;
                    // Old fallback entries are either in the "6. Fallbacks" section or are keys
                    // ending in Fallback inside any section whose name starts with "4.".
                    var fromOldFallbacks = def.Section == OldFallbacks ||
                        (def.Section.StartsWith("4.") && def.Key.EndsWith("Fallback"));
                    // Entries picked here are removed from the file later. They are the old
                    // sections plus three single entries whose key is now bound under another
                    // section; the literal "4.6 Sources - Unknown" differs from SMade, so only
                    // that old section matches.
                    if (def.Section == OldSources || fromOldFallbacks ||
                        def.Section == "4.6 Sources - Unknown" ||
                        (def.Section == "2. Delivery" && def.Key == "DuplicatorSkipsHexAndKeyItems") ||
                        (def.Section == "1. General" && def.Key == "VerboseLogging"))
                    {
                        pick.Add(def);
                        // A setting that only moved to another section keeps its value there.
                        ConfigEntryBase moved = def.Section == "1. General" ? verbose
                            : def.Section == "2. Delivery" ? duplicatorSkip
                            : def.Section == "4.6 Sources - Unknown" && def.Key == "UnknownSources"
                                ? Sources.Find(x => x.source == Source.Unknown).mode : null;
                        if (moved != null)
                        {
                            moved.SetSerializedValue(o.Value);
                            migrated = true;
                        }
                    }

                    // Only old fallbacks other than Disabled vote, and each one adds one to its
                    // mode's count.
                    if (fromOldFallbacks && Enum.TryParse(o.Value.Trim(), out FallbackMode f) && f != FallbackMode.Disabled)
                    {
                        counts[f] = counts.TryGetValue(f, out var n) ? n + 1 : 1;
                    }
                }

                // The most used mode wins: with Nearest in three sources and Random in one,
                // fallback becomes Nearest. On a tie, the mode met first while walking counts
                // stays, since only a strictly larger count replaces it.
                if (counts.Count > 0)
                {
                    var best = FallbackMode.Disabled;
                    var max = 0;
                    foreach (var kv in counts)
                    {
                        if (kv.Value > max)
                        {
                            best = kv.Key;
                            max = kv.Value;
                        }
                    }
                    fallback.Value = best;
                    migrated = true;
                }

                // Removal happens after the loop because a Dictionary can't change while it is
                // being enumerated. Save then writes the file without the removed entries.
                foreach (var def in pick)
                {
                    orphans.Remove(def);
                }

                if (pick.Count > 0)
                {
                    cfg.Save();
                }

                if (migrated)
                {
                    Log.Info("Config: the source settings from an older version were split per source; their values were kept.");
                }
            }
            catch (Exception e)
            {
                Log.Warn("Config: couldn't carry over the old source settings, the new ones use their defaults. " + e.Message);
            }
        }

        /// <summary>
        /// Maps by name. Anything else, including Disabled or an undefined number, gives Disabled.
        /// </summary>
        private static DistributionMode ToMode(FallbackMode f)
        {
            switch (f)
            {
                case FallbackMode.Nearest: return DistributionMode.Nearest;
                case FallbackMode.Random: return DistributionMode.Random;
                case FallbackMode.RoundRobin: return DistributionMode.RoundRobin;
                case FallbackMode.Balanced: return DistributionMode.Balanced;
                default: return DistributionMode.Disabled;
            }
        }

        public static void RebuildItemTable()
        {
            // Returns with the old arrays in place while the item catalog is still empty, so it
            // can be called again once items are loaded.
            if (ItemCatalog.itemCount == 0)
            {
                return;
            }

            var allowedTiers = ItemFilter.ParseList(tiers.Value);
            var list = ItemFilter.ParseList(itemList.Value);
            // Starts with every listed name; names are crossed off as items match, so the
            // leftovers can be reported.
            var unmatched = new HashSet<string>(list);
            var useList = listEnabled.Value;
            var options = new ItemFilter.Options
            {
                useList = useList,
                includeOnly = listMode.Value == ListMode.IncludeOnly,
                skipObjective = skipObjective.Value
            };

            // New arrays are filled and then swapped in, so the live fields never point at a
            // half-built table. Their length follows the current item count.
            var table = new bool[ItemCatalog.itemCount];
            var tableNoList = new bool[table.Length];
            var noCopy = new bool[table.Length];
            var allowed = 0;
            for (var i = 0; i < table.Length; i++)
            {
                var item = ItemCatalog.GetItemDef((ItemIndex)i);
                // Catalog gaps give no item, and their slots stay false in all three arrays.
                if (!item)
                {
                    continue;
                }

                var tierDef = ItemTierCatalog.GetItemTierDef(item.tier);
                // Both name forms are normalized, and the English text is read with the "en" code
                // whatever the game's language. tierOk gets both the tier's enum name and the tier
                // def's name, or null when there is no def. questTag is true if the item has
                // either of the two numbered tags.
                var info = new ItemFilter.Item
                {
                    internalName = ItemFilter.Normalize(item.name),
                    englishName = ItemFilter.Normalize(Language.GetString(item.nameToken, "en")),
                    tierOk = ItemFilter.TierAllowed(allowedTiers, item.tier.ToString(), tierDef ? tierDef.name : null),
                    hidden = item.hidden,
                    questTag = item.ContainsTag((ItemTag)32) || item.ContainsTag((ItemTag)26),
                    worldUnique = item.ContainsTag(ItemTag.WorldUnique),
                    hex = item.tier == ItemTier.Hex
                };

                // Decide returns the verdicts for the three arrays and whether the item matched
                // the list.
                var result = ItemFilter.Decide(in info, in options, list);
                if (result.inList)
                {
                    // Both name forms are removed, since the list may have named the item either
                    // way.
                    unmatched.Remove(info.internalName);
                    unmatched.Remove(info.englishName);
                }
                noCopy[i] = result.noDuplicatorCopy;
                tableNoList[i] = result.allowedNoList;
                table[i] = result.allowed;
                // The count covers only the table with the list applied.
                if (result.allowed)
                {
                    allowed++;
                }
            }

            allowedItem = table;
            allowedItemNoList = tableNoList;
            noDuplicatorCopy = noCopy;

            // Unmatched names are reported only while the list is used.
            if (useList && unmatched.Count > 0)
            {
                Log.Warn("ItemList: no item matches these names: " + string.Join(", ", unmatched));
            }
            Log.Info($"Item filter rebuilt: {allowed} of {table.Length} items can be distributed.");
        }
    }
}
