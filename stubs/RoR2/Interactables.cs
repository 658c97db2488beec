// Stand-in for Risk of Rain 2 (the RoR2 assembly): the objects that drop loot when used, killed or
// finished (chests, shrines, shops, machines, keys, bosses, events, the Solus Extractor, Tinker).
// Each drops its pickup at itself, as the game does as far as the plugin can see.
using System.Collections.Generic;
using System.Linq;
using EntityStates.DroneScrapper;
using EntityStates.MealPrep;
using EntityStates.Scrapper;
using EntityStates.SolusVendorShrine;
using UnityEngine;

namespace RoR2
{
    public class ChestBehavior : InteractableBehaviour
    {
        protected override void Use(Interactor activator) => ItemDrop();
        public void ItemDrop() => PickupDropletController.Drop(pickup, transform.position, chest: this);

        public void CallRpcSetDelusionPickupIndex(PickupIndex pickupIndex)
        {
            if (TryGetComponent(out DelusionChestController delusion)) delusion.SelectedPickupIndex = pickupIndex;
        }
    }

    public class RouletteChestController : InteractableBehaviour
    {
        protected override void Use(Interactor activator) => EjectPickupServer(pickup);
        public void EjectPickupServer(UniquePickup pickup) => PickupDropletController.Drop(pickup, transform.position);
    }

    public class ScavBackpackBehavior : InteractableBehaviour
    {
        protected override void Use(Interactor activator) => ItemDrop();
        public void ItemDrop() => PickupDropletController.Drop(pickup, transform.position);
    }

    public class ShrineChanceBehavior : InteractableBehaviour
    {
        protected override void Use(Interactor activator) => AddShrineStack(activator);
        /// <summary>
        /// The game's Shrine of Chance can fail a use and drop nothing. This stub drops its pickup
        /// on every use.
        /// </summary>
        public void AddShrineStack(Interactor activator) => PickupDropletController.Drop(pickup, transform.position);
    }

    public class ShopTerminalBehavior : InteractableBehaviour
    {
        // A printer's drop is a duplicated one.
        public bool printer;

        protected override void Use(Interactor activator) => DropPickup(printer);
        public void DropPickup(bool duplicated) => PickupDropletController.Drop(pickup, transform.position, duplicated);
    }

    public class ScrapperController : InteractableBehaviour
    {
        protected override void Use(Interactor activator) => EntityStateMachine.On(gameObject).SetNextState(new ScrappingToIdle());
    }

    public class DroneScrapperController : InteractableBehaviour
    {
        public Interactor interactor;

        protected override void Use(Interactor activator)
        {
            interactor = activator;
            EntityStateMachine.On(gameObject).SetNextState(new DroneScrappingToIdle());
        }
    }

    public class SolusVendorShrineController : InteractableBehaviour
    {
        protected override void Use(Interactor activator) => EntityStateMachine.On(gameObject).SetNextState(new DropItem());
    }

    // The Wandering CHEF: takes the recipe's ingredients from the cook, keeps the meal (its pickup)
    // and drops it when the cooking is done.
    public class MealPrepController : InteractableBehaviour
    {
        public PickupIndex[] ingredients = new PickupIndex[0];
        public int rewardCount = 1;
        internal PickupIndex cooked = PickupIndex.none;
        internal int cookedCount;

        protected override void Use(Interactor activator)
        {
            BeginCookingServer(activator, ingredients, pickup.pickupIndex, rewardCount);
            EntityStateMachine.On(gameObject).SetNextState(new CookingToIdle());
        }

        public void BeginCookingServer(Interactor activator, PickupIndex[] itemsToTake, PickupIndex reward, int count)
        {
            var inventory = activator.GetComponent<CharacterBody>().inventory;
            foreach (var item in itemsToTake) inventory.RemoveItemPermanent(PickupCatalog.GetPickupDef(item).itemIndex, 1);
            cooked = reward;
            cookedCount = count;
        }
    }

    public class PowerOrbKeySpawner : MonoBehaviour
    {
        public void SpawnKey(DamageReport damageReport) => DropKey(damageReport, "PowerCube");

        internal static void DropKey(DamageReport damageReport, string key) => PickupDropletController.Drop(
            new UniquePickup { pickupIndex = PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex(key)) }, damageReport.victimBody.corePosition);
    }

    public class BossGroup : MonoBehaviour
    {
        public UniquePickup pickup;

        // One reward per player.
        public void DropRewards()
        {
            // In the game, each reward is rolled from drop tables, with a chance of the boss's own
            // item, and the rewards are thrown out in a spread. In this stub every reward is the
            // same pickup, all dropped at the group's position, one for each listed player whether
            // connected or not.
            for (var i = 0; i < PlayerCharacterMasterController.instances.Count; i++)
                PickupDropletController.Drop(pickup, transform.position);
        }
    }

    public class WakeController : MonoBehaviour
    {
        public UniquePickup pickup;

        public void DropShamanRewards(int killed)
        {
            for (var i = 0; i < killed; i++) PickupDropletController.Drop(pickup, transform.position);
        }
    }

    public class SpawnAltarZoneController : MonoBehaviour
    {
        public UniquePickup pickup;
        public int rewardCount = 3;

        public void DropItems()
        {
            for (var i = 0; i < rewardCount; i++) PickupDropletController.Drop(pickup, transform.position);
        }
    }

    // Takes items from the players it hits, naming each victim.
    public class ItemStealController : MonoBehaviour
    {
        public StolenInventoryInfo[] stolenInventoryInfos = new StolenInventoryInfo[0];

        public class StolenInventoryInfo
        {
            public CharacterMaster victimMaster;
        }

        public void StealFrom(CharacterMaster victim, ItemIndex item)
        {
            victim.inventory.RemoveItemPermanent(item, 1);
            stolenInventoryInfos = stolenInventoryInfos.Append(new StolenInventoryInfo { victimMaster = victim }).ToArray();
        }
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
    }

    // Turns the object it hits into temporary scrap.
    public class TinkerProjectile : MonoBehaviour
    {
        public void TransmuteTargetObject(GameObject target)
        {
            var position = target.transform.position;
            Destroy(target);
            PickupDropletController.Drop(PickupDropletController.Temp(PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex("ScrapWhite"))), position);
        }
    }
}

namespace EntityStates.ExtractorUnit
{
    using RoR2;

    // The Solus Extractor: keeps a temporary copy of each stolen item and drops the copies when it
    // is destroyed.
    public class ItemDuplicatorController : MonoBehaviour
    {
        ItemStealController _itemStealController;
        readonly List<ItemIndex> copies = new List<ItemIndex>();

        void Awake() => _itemStealController = gameObject.AddComponent<ItemStealController>();

        // Stand-in only: the extractor robs a player of an item.
        public void Steal(CharacterMaster victim, ItemIndex item)
        {
            _itemStealController.StealFrom(victim, item);
            DuplicateItem(item);
        }

        void DuplicateItem(ItemIndex item) => copies.Add(item);

        public void OnDestroy()
        {
            foreach (var item in copies)
                PickupDropletController.Drop(PickupDropletController.Temp(PickupCatalog.FindPickupIndex(item)), transform.position);
        }
    }
}
