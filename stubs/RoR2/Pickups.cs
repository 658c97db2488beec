// Stand-in for Risk of Rain 2 (the RoR2 assembly): pickups, droplets that land at once, pickups on
// the ground that a body takes, and the choice orbs (command cubes, Void Potential) with their
// prompt.
using System.Linq;
using RoR2.Artifacts;
using UnityEngine;

namespace RoR2
{
    public struct PickupIndex
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool isValid => value >= 0 && value < PickupCatalog.pickupCount;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override bool Equals(object o) => o is PickupIndex p && p.value == value;
        public override int GetHashCode() => value;
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public bool isTempItem, isRental, ignoreArtifactBasedPickupReplacements;
        public float decayValue;
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
        public Sprite iconSprite;
        public AttemptGrantDelegate attemptGrant;

        public delegate void AttemptGrantDelegate(ref GrantContext context);

        public struct GrantContext
        {
            public CharacterBody body;
            public GenericPickupController controller;
            public UniquePickup uniquePickup;
            public Vector3 position;
            public Quaternion rotation;
            public bool shouldNotify;
        }
    }

    public static class PickupCatalog
    {
        static PickupDef[] pickups = new PickupDef[0];
        internal static int pickupCount => pickups.Length;

        public static PickupDef GetPickupDef(PickupIndex index) => (uint)index.value < (uint)pickups.Length ? pickups[index.value] : null;
        /// <summary>
        /// In this stub a pickup index equals the item index, and an equipment's index is offset by
        /// ItemCatalog.itemCount. The game's catalog also holds coins, artifacts and other kinds,
        /// so its indices do not follow this layout.
        /// </summary>
        public static PickupIndex FindPickupIndex(ItemIndex item) => ItemCatalog.GetItemDef(item) ? new PickupIndex((int)item) : PickupIndex.none;
        public static PickupIndex FindPickupIndex(EquipmentIndex equipment) =>
            EquipmentCatalog.GetEquipmentDef(equipment) ? new PickupIndex(ItemCatalog.itemCount + (int)equipment) : PickupIndex.none;

        // The choices of a command cube: equipment, or the visible items of the pickup's tier.
        internal static PickupIndex[] SameKind(PickupDef def) => pickups.Where(p => def.equipmentIndex != EquipmentIndex.None
                ? p.equipmentIndex != EquipmentIndex.None
                : p.itemIndex != ItemIndex.None && p.itemTier == def.itemTier && !ItemCatalog.GetItemDef(p.itemIndex).hidden)
            .Select(p => p.pickupIndex).ToArray();

        internal static void Init()
        {
            // In this stub every pickup shares one blank 64 by 64 icon, where each of the game's
            // pickups has its own.
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var icon = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64);
            pickups = ItemCatalog.items.Select(i => new PickupDef
            {
                internalName = "ItemIndex." + i.name, itemIndex = i.itemIndex, itemTier = i.tier, iconSprite = icon,
                attemptGrant = ItemDef.attemptGrant
            }).Concat(Enumerable.Range(0, EquipmentCatalog.equipmentCount).Select(e => new PickupDef
            {
                internalName = "EquipmentIndex." + EquipmentCatalog.GetEquipmentDef((EquipmentIndex)e).name,
                equipmentIndex = (EquipmentIndex)e, iconSprite = icon
            })).ToArray();
            for (var i = 0; i < pickups.Length; i++) pickups[i].pickupIndex = new PickupIndex(i);
        }
    }

    public static class PickupDropletController
    {
        // The droplet lands at once: a pickup on the ground, or with the Artifact of Command a
        // command cube offering the items of that tier.
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            var def = PickupCatalog.GetPickupDef(pickupInfo.pickup.pickupIndex);
            var command = (CommandArtifactManager.IsCommandArtifactEnabled
                           || (pickupInfo.artifactFlag & GenericPickupController.PickupArtifactFlag.COMMAND) != 0)
                          && !pickupInfo.pickup.ignoreArtifactBasedPickupReplacements;
            // In this stub the velocity and prefabOverride are never used. The pickup or command
            // cube appears exactly at the given position.
            var options = pickupInfo.pickerOptions ?? (command && def != null ? PickupCatalog.SameKind(def) : null);
            var droplet = new GameObject(options != null ? "CommandCube" : "GenericPickup");
            droplet.transform.position = position;
            if (options != null)
            {
                var picker = droplet.AddComponent<PickupPickerController>();
                picker.options = options;
                picker.chestGeneratedFrom = pickupInfo.chest;
                droplet.AddComponent<NetworkUIPromptController>();
                return;
            }
            var controller = droplet.AddComponent<GenericPickupController>();
            controller.pickup = pickupInfo.pickup;
            controller.NetworkDuplicated = pickupInfo.duplicated;
            controller.Recycled = pickupInfo.recycled;
        }

        // Stand-in only: a fresh temporary item of this pickup.
        internal static UniquePickup Temp(PickupIndex pickupIndex) =>
            new UniquePickup { pickupIndex = pickupIndex, isTempItem = true, decayValue = 1f };

        // Stand-in only: how the game's objects drop their loot.
        internal static void Drop(UniquePickup pickup, Vector3 position, bool duplicated = false, ChestBehavior chest = null) =>
            CreatePickupDroplet(new GenericPickupController.CreatePickupInfo
            {
                pickup = pickup, position = position, rotation = Quaternion.identity, duplicated = duplicated, chest = chest
            }, position, Vector3.up * 20f);
    }

    public class GenericPickupController : MonoBehaviour
    {
        [System.Flags]
        public enum PickupArtifactFlag { NONE = 0, COMMAND = 1, DELUSION = 2 }

        public struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public PickupIndex[] pickerOptions;
            public GameObject prefabOverride;
            public PickupArtifactFlag artifactFlag;
            public ChestBehavior chest;
            public Vector3 position;
            public Quaternion rotation;
            public bool duplicated, recycled;
        }

        public UniquePickup pickup;
        public bool Recycled;
        public bool Duplicated { get; private set; }
        public bool NetworkDuplicated { get => Duplicated; set => Duplicated = value; }

        public static void SendPickupMessage(CharacterMaster master, UniquePickup pickup)
        {
            var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            var token = def.itemIndex != ItemIndex.None ? ItemCatalog.GetItemDef(def.itemIndex).nameToken : EquipmentCatalog.GetEquipmentDef(def.equipmentIndex).nameToken;
            // The game adds the pickup message to the networked chat for every player. This stub
            // only writes an English line to the console.
            System.Console.WriteLine($"[Chat] {master.name} picked up {Language.GetString(token, "en")}");
        }

        // Stand-in only: a body walks onto the pickup and takes it.
        public void AttemptGrant(CharacterBody body)
        {
            var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            var context = new PickupDef.GrantContext { body = body, controller = this, uniquePickup = pickup, position = transform.position, rotation = Quaternion.identity };
            // In this stub, taking equipment just overwrites the body's current equipment. The
            // game instead drops the equipment that was held.
            if (def.attemptGrant != null) def.attemptGrant(ref context);
            else body.inventory.currentEquipmentIndex = def.equipmentIndex;
            if (context.shouldNotify) SendPickupMessage(body.master, pickup);
            Destroy(gameObject);
        }
    }

    public class NetworkUIPromptController : MonoBehaviour
    {
        public CharacterMaster currentParticipantMaster;
    }

    public class PickupPickerController : InteractableBehaviour
    {
        public PickupIndex[] options;
        public ChestBehavior chestGeneratedFrom;

        protected override void Use(Interactor activator) =>
            GetComponent<NetworkUIPromptController>().currentParticipantMaster = activator.GetComponent<CharacterBody>().master;

        // Stand-in only: the player picks an option in the prompt.
        public void SubmitChoice(int index)
        {
            CreatePickup(new UniquePickup { pickupIndex = options[index] });
            Destroy(gameObject);
        }

        public void CreatePickup(UniquePickup pickup)
        {
            pickup.ignoreArtifactBasedPickupReplacements = true;
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo
            {
                pickup = pickup, position = transform.position, rotation = Quaternion.identity, chest = chestGeneratedFrom
            }, transform.position, Vector3.up * 20f);
        }
    }
}
