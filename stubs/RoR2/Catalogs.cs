// Stand-in for Risk of Rain 2 (the RoR2 assembly): the item, equipment, tier and pickup catalogues
// with a small built-in set, English names, colours and drop tables. RoR2Application.Load is the
// game's loading: it fills the catalogues, makes the assets and raises onLoad.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Orbs;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }

    public enum ItemTier
    {
        Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss,
        AssignedAtRuntime, FoodTier, Cursed, Page, Hex, Hallowed
    }

    public enum ItemTag { WorldUnique = 11, ObjectiveRelated = 26, QuestKey = 32 }

    public class ItemGroupType : ScriptableObject { }

    public static class DLC4Content
    {
        public static class ItemGroupTypes
        {
            public static readonly ItemGroupType MutualExclusivity = new ItemGroupType { name = "MutualExclusivity" };
        }
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex;
        public string nameToken;
        public ItemTier tier;
        public bool hidden;
        public ItemTag[] tags = new ItemTag[0];

        public bool ContainsTag(ItemTag tag) => tags.Contains(tag);

        public struct Group
        {
            public ItemGroupType type;
            public ItemDef[] items;

            // Whether the inventory holds an item of this group other than the one ignored.
            public bool IsCarryingItemInGroup(Inventory inventory, out ItemDef carried, ItemDef ignore = null)
            {
                carried = items.FirstOrDefault(i => i != ignore && inventory.GetItemCountEffective(i.itemIndex) > 0);
                return carried;
            }
        }

        // The grant of a picked-up item: temp and rental kept; a held Substandard Duplicator adds a
        // temporary copy unless the pickup was duplicated.
        static void AttemptGrant(ref PickupDef.GrantContext context)
        {
            var inventory = context.body.inventory;
            var item = PickupCatalog.GetPickupDef(context.uniquePickup.pickupIndex).itemIndex;
            if (context.uniquePickup.isRental) inventory.GiveItemRented(item, 1);
            else if (context.uniquePickup.isTempItem) inventory.GiveItemTemp(item, context.uniquePickup.decayValue);
            else inventory.GiveItemPermanent(item, 1);
            context.shouldNotify = true;
            if (inventory.GetItemCountEffective(ItemCatalog.FindItemIndex("SubstandardDuplicator")) > 0
                && !(context.controller && context.controller.Duplicated))
                inventory.GiveItemTemp(item, 1f);
        }

        internal static readonly PickupDef.AttemptGrantDelegate attemptGrant = AttemptGrant;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex;
        public string nameToken;
        public bool isLunar;
    }

    public class ItemTierDef : ScriptableObject { }

    public static class ItemTierCatalog
    {
        /// <summary>
        /// A new ItemTierDef is made on each call, so two calls never return the same object as the
        /// game's catalogue does, and before ItemCatalog.Init it gives null.
        /// </summary>
        public static ItemTierDef GetItemTierDef(ItemTier tier) =>
            ItemCatalog.itemCount == 0 ? null : new ItemTierDef { name = tier + "Def" };
    }

    public static class ItemCatalog
    {
        internal static ItemDef[] items = new ItemDef[0];
        static readonly List<ItemDef.Group> groups = new List<ItemDef.Group>();

        public static int itemCount => items.Length;
        public static ItemDef GetItemDef(ItemIndex index) => (uint)index < (uint)items.Length ? items[(int)index] : null;
        public static ItemIndex FindItemIndex(string name) => items.FirstOrDefault(i => i.name == name)?.itemIndex ?? ItemIndex.None;

        public static bool IsPartOfGroup(ItemDef item, ItemGroupType type, ref ItemDef.Group group)
        {
            foreach (var g in groups)
                if (g.type == type && g.items.Contains(item)) { group = g; return true; }
            return false;
        }

        // The built-in set: internal name, English name, tier and tags.
        static readonly (string name, string english, ItemTier tier, ItemTag[] tags)[] builtIn =
        {
            ("ScrapWhite", "Item Scrap, White", ItemTier.Tier1, null),
            ("ScrapGreen", "Item Scrap, Green", ItemTier.Tier2, null),
            ("ScrapRed", "Item Scrap, Red", ItemTier.Tier3, null),
            ("ScrapYellow", "Item Scrap, Yellow", ItemTier.Boss, null),
            ("ScrapWhiteSuppressed", "Strange Scrap, White", ItemTier.Tier1, null),
            ("ScrapGreenSuppressed", "Strange Scrap, Green", ItemTier.Tier2, null),
            ("ScrapRedSuppressed", "Strange Scrap, Red", ItemTier.Tier3, null),
            ("Syringe", "Soldier's Syringe", ItemTier.Tier1, null),
            ("Hoof", "Paul's Goat Hoof", ItemTier.Tier1, null),
            ("Bear", "Tougher Times", ItemTier.Tier1, null),
            ("Mushroom", "Bustling Fungus", ItemTier.Tier1, null),
            ("Feather", "Hopoo Feather", ItemTier.Tier2, null),
            ("Missile", "AtG Missile Mk. 1", ItemTier.Tier2, null),
            ("SprintArmor", "Rose Buckler", ItemTier.Tier2, null),
            ("StrengthenBurn", "Ignition Tank", ItemTier.Tier2, null),
            ("BoxOfDynamite", "Box of Dynamite", ItemTier.Tier2, null),
            ("SteadyHand", "Steady Hand", ItemTier.Tier2, null),
            ("ShakyHand", "Shaky Hand", ItemTier.Tier2, null),
            ("SubstandardDuplicator", "Substandard Duplicator", ItemTier.Tier2, null),
            ("SonorousWhispers", "Sonorous Whispers", ItemTier.Tier2, null),
            ("Behemoth", "Brilliant Behemoth", ItemTier.Tier3, null),
            ("Clover", "57 Leaf Clover", ItemTier.Tier3, null),
            ("IncreaseHealing", "Rejuvenation Rack", ItemTier.Tier3, null),
            ("DroneWeapons", "Spare Drone Parts", ItemTier.Tier3, null),
            ("FallBoots", "H3AD-5T v2", ItemTier.Tier3, null),
            ("CollectorsCompulsion", "Collector's Compulsion", ItemTier.Tier3, null),
            ("Knurl", "Titanic Knurl", ItemTier.Boss, null),
            ("BleedOnHitAndExplode", "Shatterspleen", ItemTier.Boss, null),
            ("TitanGoldDuringTP", "Halcyon Seed", ItemTier.Boss, new[] { ItemTag.WorldUnique }),
            ("ArtifactKey", "Artifact Key", ItemTier.Boss, null),
            ("PowerCube", "Sentry Key", ItemTier.Boss, new[] { ItemTag.QuestKey }),
            ("PowerPyramid", "Prison Matrix", ItemTier.Boss, new[] { ItemTag.QuestKey }),
            ("PowerOrbSphere", "Ocular Battery", ItemTier.Boss, new[] { ItemTag.QuestKey }),
            ("MasterBattery", "Encrypted Cerebellum", ItemTier.Boss, new[] { ItemTag.ObjectiveRelated }),
            ("MasterCore", "Exposed Cerebellum", ItemTier.Boss, new[] { ItemTag.ObjectiveRelated }),
            ("HelpWake", "Peace Flower", ItemTier.Boss, new[] { ItemTag.ObjectiveRelated }),
            ("LunarDagger", "Shaped Glass", ItemTier.Lunar, null),
            ("LunarBadLuck", "Purity", ItemTier.Lunar, null),
            ("BearVoid", "Safer Spaces", ItemTier.VoidTier1, null),
            ("EquipmentMagazineVoid", "Lysate Cell", ItemTier.VoidTier2, null),
            ("HexOfGreed", "Hex of Greed", ItemTier.Hex, null),
            ("CookedMeal", "Cooked Meal", ItemTier.FoodTier, null),
            ("DrizzlePlayerHelper", "Drizzle Helper", ItemTier.NoTier, null),
        };

        internal static void Init()
        {
            items = builtIn.Select((b, i) => new ItemDef
            {
                name = b.name, itemIndex = (ItemIndex)i, tier = b.tier, tags = b.tags ?? new ItemTag[0],
                nameToken = Language.Add("ITEM_" + b.name.ToUpperInvariant() + "_NAME", b.english),
                hidden = b.tier == ItemTier.NoTier
            }).ToArray();
            groups.Add(new ItemDef.Group
            {
                type = DLC4Content.ItemGroupTypes.MutualExclusivity,
                items = new[] { items[(int)FindItemIndex("SteadyHand")], items[(int)FindItemIndex("ShakyHand")] }
            });
        }
    }

    public static class EquipmentCatalog
    {
        static EquipmentDef[] equipment = new EquipmentDef[0];
        internal static int equipmentCount => equipment.Length;
        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => (uint)index < (uint)equipment.Length ? equipment[(int)index] : null;
        public static EquipmentIndex FindEquipmentIndex(string name) => equipment.FirstOrDefault(e => e.name == name)?.equipmentIndex ?? EquipmentIndex.None;

        internal static void Init() => equipment = new[]
        {
            ("QuestVolatileBattery", "Fuel Array", false), ("Fruit", "Foreign Fruit", false), ("Meteor", "Glowing Meteorite", true)
        }.Select((e, i) => new EquipmentDef
        {
            name = e.Item1, equipmentIndex = (EquipmentIndex)i, isLunar = e.Item3,
            nameToken = Language.Add("EQUIPMENT_" + e.Item1.ToUpperInvariant() + "_NAME", e.Item2)
        }).ToArray();
    }

    public static class Language
    {
        static readonly Dictionary<string, string> english = new Dictionary<string, string>();

        internal static string Add(string token, string text) { english[token] = text; return token; }
        /// <summary>
        /// The language argument is ignored and every token is looked up in the English table; the
        /// game looks in the named language first.
        /// </summary>
        public static string GetString(string token, string language) => english.TryGetValue(token, out var s) ? s : token;
    }

    public static class ColorCatalog
    {
        public enum ColorIndex { None, Tier1Item, Tier2Item, Tier3Item, LunarItem, Equipment, BossItem, VoidItem, Halloween, HexParakeetTeal, PaletteRed }

        static readonly Color[] colors =
        {
            new Color(0, 0, 0), new Color(1, 1, 1), new Color(0.47f, 0.8f, 0.22f), new Color(0.89f, 0.26f, 0.23f),
            new Color(0.19f, 0.45f, 0.91f), new Color(1, 0.5f, 0.1f), new Color(0.89f, 0.83f, 0.27f), new Color(0.93f, 0.48f, 0.78f),
            new Color(1, 0.55f, 0), new Color(0.2f, 0.8f, 0.75f), new Color(0.8f, 0.15f, 0.15f)
        };

        public static Color GetColor(ColorIndex index) => colors[(int)index];
    }

    public class Xoroshiro128Plus
    {
        readonly System.Random random;
        /// <summary>
        /// This stub draws from System.Random seeded with the seed's low 32 bits, so sequences
        /// differ from the game's xoroshiro128+ generator and seeds equal in those bits repeat each
        /// other.
        /// </summary>
        public Xoroshiro128Plus(ulong seed) { random = new System.Random((int)seed); }
        public int RangeInt(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public class PickupDropTable : ScriptableObject
    {
        public PickupIndex[] pickups = new PickupIndex[0];

        /// <summary>
        /// Each pickup has equal odds here; the game's drop tables choose by weight.
        /// </summary>
        public UniquePickup GeneratePickup(Xoroshiro128Plus rng) =>
            new UniquePickup { pickupIndex = pickups[rng.RangeInt(0, pickups.Length)] };

        // Stand-in only: a table of these items, by internal name.
        public static PickupDropTable Of(params string[] items) => new PickupDropTable
        {
            pickups = items.Select(i => PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex(i))).ToArray()
        };
    }

    public static class Util
    {
        public static uint IntToUintPlusOne(int value) => (uint)(value + 1);
    }

    public static class RoR2Application
    {
        public static Action onLoad;

        // Stand-in only: the game's loading.
        public static void Load()
        {
            ItemCatalog.Init();
            EquipmentCatalog.Init();
            PickupCatalog.Init();
            var manager = new GameObject("GlobalEventManager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<GlobalEventManager>();
            GlobalEventManager.CommonAssets.dtSonorousEchoPath = PickupDropTable.Of("Syringe", "Hoof", "Feather", "Missile");
            PickupTransferOrb.orbEffectPrefab = PickupTakenOrbEffect.MakePrefab();
            onLoad?.Invoke();
        }
    }
}

namespace RoR2.Items
{
    using System.Collections.Generic;

    public static class ContagiousItemManager
    {
        // A void item and the item it corrupts.
        static readonly Dictionary<string, string> corruptedBy = new Dictionary<string, string> { ["Bear"] = "BearVoid" };

        public static ItemIndex GetTransformedItemIndex(ItemIndex item)
        {
            var def = ItemCatalog.GetItemDef(item);
            return def && corruptedBy.TryGetValue(def.name, out var by) ? ItemCatalog.FindItemIndex(by) : ItemIndex.None;
        }
    }
}

namespace RoR2.UI
{
    public class HUD : MonoBehaviour { }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject { }
}

namespace RoR2.EntityLogic
{
    public class DelayedEvent : MonoBehaviour { }
}

public class DynamicBone : MonoBehaviour { }
