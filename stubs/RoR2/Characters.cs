// Stand-in for Risk of Rain 2 (the RoR2 assembly): masters, bodies, inventories, minions, players,
// interactions, deaths and the run's artifacts.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterMaster : MonoBehaviour
    {
        CharacterBody body;

        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public CharacterBody GetBody() => body;

        void Awake()
        {
            gameObject.AddComponent<Inventory>();
            gameObject.AddComponent<MinionOwnership>();
        }

        // Stand-in only: spawns this master's body.
        public CharacterBody SpawnBody(Vector3 position)
        {
            var go = new GameObject(name + "Body");
            go.transform.position = position;
            go.AddComponent<HealthComponent>();
            go.AddComponent<HurtBox>();
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<Interactor>();
            body = go.AddComponent<CharacterBody>();
            body.master = this;
            return body;
        }
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();
        /// <summary>
        /// In the game, isConnected is read-only and follows whether the player's network user is
        /// present, and GetDisplayName returns that user's name. In this stub, isConnected is a
        /// settable field that starts true, and GetDisplayName returns the GameObject's name.
        /// </summary>
        public bool isConnected = true;

        public CharacterMaster master => GetComponent<CharacterMaster>();
        public string GetDisplayName() => name;

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
    }

    public class CharacterBody : MonoBehaviour
    {
        public enum PickupClass { Item, TempItem }

        public CharacterMaster master;
        public GameObject currentVehicle;

        public Inventory inventory => master ? master.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public HurtBox mainHurtBox => GetComponent<HurtBox>();
        public NetworkIdentity networkIdentity => GetComponent<NetworkIdentity>();
        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up;

        // Pickup sounds and effects: nothing to show here.
        public void OnPickup(PickupClass pickupClass) { }
    }

    public class HealthComponent : MonoBehaviour
    {
        /// <summary>
        /// The game's alive is read-only and becomes false once health reaches zero. In this stub
        /// it is a plain field that stays true until something sets it.
        /// </summary>
        public bool alive = true;
        public GameObject lastHitAttacker;
    }

    public class HurtBox : MonoBehaviour { }

    public class Inventory : MonoBehaviour
    {
        readonly Dictionary<ItemIndex, int> permanent = new Dictionary<ItemIndex, int>();
        readonly Dictionary<ItemIndex, int> temp = new Dictionary<ItemIndex, int>();
        readonly Dictionary<ItemIndex, int> rented = new Dictionary<ItemIndex, int>();
        public EquipmentIndex currentEquipmentIndex = EquipmentIndex.None;

        static int Count(Dictionary<ItemIndex, int> items, ItemIndex item) => items.TryGetValue(item, out var n) ? n : 0;
        static void Add(Dictionary<ItemIndex, int> items, ItemIndex item, int count) => items[item] = Count(items, item) + count;

        public int GetItemCountPermanent(ItemIndex item) => Count(permanent, item);
        public int GetItemCountTemp(ItemIndex item) => Count(temp, item);
        public int GetItemCountRented(ItemIndex item) => Count(rented, item);
        public int GetItemCountEffective(ItemIndex item) => Count(permanent, item) + Count(temp, item) + Count(rented, item);

        public int GetTotalItemCountOfTier(ItemTier tier) =>
            permanent.Keys.Concat(temp.Keys).Concat(rented.Keys).Distinct()
                .Where(i => ItemCatalog.GetItemDef(i).tier == tier).Sum(GetItemCountEffective);

        public void GiveItemPermanent(ItemIndex item, int count) => Add(permanent, item, count);
        public void GiveItemRented(ItemIndex item, int count) => Add(rented, item, count);
        // One temporary item, at the decay it had.
        public void GiveItemTemp(ItemIndex item, float decayValue) => Add(temp, item, 1);
        public void RemoveItemPermanent(ItemIndex item, int count) => Add(permanent, item, -Math.Min(count, Count(permanent, item)));
        public void ResetItemPermanent(ItemIndex item) => permanent.Remove(item);
    }

    public class DamageReport
    {
        public CharacterMaster attackerMaster;
        public CharacterBody victimBody;
    }

    public enum Interactability { Disabled, Available }

    public interface IInteractable
    {
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
    }

    public class Interactor : MonoBehaviour
    {
        public void PerformInteraction(GameObject interactableObject)
        {
            var interactable = interactableObject ? interactableObject.GetComponent<IInteractable>() : null;
            if (interactable == null || interactable.GetInteractability(this) != Interactability.Available) return;
            interactable.OnInteractionBegin(this);
            GlobalEventManager.OnInteractionsGlobal?.Invoke(this, interactable, interactableObject);
        }
    }

    // Stand-in only: the objects a player uses, available until set otherwise, with the pickup they
    // give.
    public abstract class InteractableBehaviour : MonoBehaviour, IInteractable
    {
        public bool available = true;
        public UniquePickup pickup;

        public Interactability GetInteractability(Interactor activator) => available ? Interactability.Available : Interactability.Disabled;
        public void OnInteractionBegin(Interactor activator) => Use(activator);
        protected abstract void Use(Interactor activator);
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static Action<Interactor, IInteractable, GameObject> OnInteractionsGlobal;
        readonly Xoroshiro128Plus rng = new Xoroshiro128Plus(0);

        public static class CommonAssets
        {
            public static PickupDropTable dtSonorousEchoPath;
        }

        void Awake() => instance = this;

        // A killer holding Sonorous Whispers makes the dead drop an item.
        public void OnCharacterDeath(DamageReport damageReport)
        {
            // The game's death handler runs many other on-kill item effects, and it rolls Sonorous
            // Whispers' drop by the victim's kind. This stub runs only this check and drops for
            // every victim of a holder.
            var attacker = damageReport.attackerMaster;
            if (attacker && attacker.inventory.GetItemCountEffective(ItemCatalog.FindItemIndex("SonorousWhispers")) > 0)
                PickupDropletController.Drop(CommonAssets.dtSonorousEchoPath.GeneratePickup(rng), damageReport.victimBody.corePosition);
        }
    }

    public class GlobalDeathRewards : MonoBehaviour
    {
        public PickupDropTable dropTable = PickupDropTable.Of("Syringe", "Hoof");
        readonly Xoroshiro128Plus rng = new Xoroshiro128Plus(1);

        public void OnCharacterDeathGlobal(DamageReport damageReport) =>
            PickupDropletController.Drop(dropTable.GeneratePickup(rng), damageReport.victimBody.corePosition);
    }

    public class RunArtifactManager : MonoBehaviour
    {
        public static RunArtifactManager instance;
        public bool commandEnabled, delusionEnabled;

        void OnEnable() => instance = this;
        void OnDisable() => instance = null;
    }

    public class DelusionChestController : MonoBehaviour
    {
        public static bool isDelusionEnable => RunArtifactManager.instance && RunArtifactManager.instance.delusionEnabled;
        public PickupIndex SelectedPickupIndex { get; set; } = PickupIndex.none;
    }
}

namespace RoR2.Artifacts
{
    public static class CommandArtifactManager
    {
        public static bool IsCommandArtifactEnabled => RunArtifactManager.instance && RunArtifactManager.instance.commandEnabled;
    }

    public static class SacrificeArtifactManager
    {
        static PickupDropTable dropTable;
        static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus(2);

        public static void OnServerCharacterDeath(DamageReport damageReport)
        {
            // In the game, a Sacrifice drop is a chance roll on a monster's death. In this stub
            // every death drops one of these items, with no roll and no check of the victim.
            dropTable ??= PickupDropTable.Of("Syringe", "Hoof", "Feather");
            PickupDropletController.Drop(dropTable.GeneratePickup(rng), damageReport.victimBody.corePosition);
        }
    }
}
