using System;
using System.Collections.Generic;
using Brateria.Shared;
using RoR2;
using RoR2.Items;
using RoR2.Orbs;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace AutoLootDistribution;

/// <summary>
/// Sends loot to a chosen player instead of leaving it on the ground: the
/// recipient is picked by the configured mode, the item flies to them and is
/// granted on arrival. Loot whose recipient is gone is dropped near them, or
/// carried over to the next stage when the stage is ending.
/// </summary>
internal static class Distributor
{
    /// <summary>
    /// True while this class spawns a droplet itself, so that spawn is not
    /// intercepted again.
    /// </summary>
    public static bool SpawningOwnDroplet;

    /// <summary>Set once a pickup has been sent to a recipient.</summary>
    public static bool HandedOver;

    /// <summary>
    /// One turn counter is shared by every tier and by equipment, and Reset sets it back to 0.
    /// </summary>
    static int roundRobin;

    /// <summary>
    /// These are PickupIndex.none until InitIcons runs, and VanillaCubeIcon then falls back to the
    /// dropped pickup.
    /// </summary>
    static PickupIndex scrapWhite = PickupIndex.none, scrapGreen = PickupIndex.none;
    static PickupIndex scrapRed = PickupIndex.none, scrapYellow = PickupIndex.none;
    static PickupIndex strangeWhite = PickupIndex.none, strangeGreen = PickupIndex.none, strangeRed = PickupIndex.none;
    static PickupIndex fuelArray = PickupIndex.none;

    /// <summary>Deliveries still in flight, per player and slot.</summary>
    static readonly Dictionary<CharacterMaster, int[]> pending = [];

    /// <summary>Droplets whose stage ended in flight, respawned at the next stage start.</summary>
    static readonly List<(GenericPickupController.CreatePickupInfo info, CharacterMaster recipient)> carriedOver = [];

    static Candidate[] candidates = new Candidate[4];

    /// <summary>
    /// The upper bound is excluded: for n = 4 this yields 0 to 3.
    /// </summary>
    static readonly Func<int, int> randomBelow = n => UnityEngine.Random.Range(0, n);

    static bool nextStageStarted;

    /// <summary>One pending slot per item tier, then one for equipment.</summary>
    const int TierSlots = 16;
    /// <summary>
    /// Equipment uses the slot after the last tier slot, index 16 in an array of TierSlots + 1 =
    /// 17.
    /// </summary>
    const int EquipmentSlot = TierSlots;

    public static void InitIcons()
    {
        scrapWhite = ItemPickup("ScrapWhite");
        scrapGreen = ItemPickup("ScrapGreen");
        scrapRed = ItemPickup("ScrapRed");
        scrapYellow = ItemPickup("ScrapYellow");
        strangeWhite = ItemPickup("ScrapWhiteSuppressed");
        strangeGreen = ItemPickup("ScrapGreenSuppressed");
        strangeRed = ItemPickup("ScrapRedSuppressed");
        fuelArray = PickupCatalog.FindPickupIndex(EquipmentCatalog.FindEquipmentIndex("QuestVolatileBattery"));
        if (!ItemFlight.PickupOrbEffectFound)
        {
            Log.Warn("Pickup orb effect not found: command cubes will fly with their item's icon.");
        }
    }

    static PickupIndex ItemPickup(string name) =>
        PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex(name));

    /// <summary>
    /// The icon a command cube flies with: a pickup matching the item's tier,
    /// or the dropped pickup itself when there is none.
    /// </summary>
    static PickupIndex VanillaCubeIcon(PickupDef def, PickupIndex dropped)
    {
        var cube = PickupIndex.none;
        if (def.equipmentIndex != EquipmentIndex.None)
        {
            cube = fuelArray;
        }
        else
        {
            switch (def.itemTier)
            {
                case ItemTier.Tier1: cube = scrapWhite; break;
                case ItemTier.Tier2: cube = scrapGreen; break;
                case ItemTier.Tier3: cube = scrapRed; break;
                case ItemTier.Boss: case ItemTier.VoidBoss: cube = scrapYellow; break;
                // Suppressed scrap may be missing, in which case plain scrap of the same colour is
                // used.
                case ItemTier.VoidTier1: cube = strangeWhite.isValid ? strangeWhite : scrapWhite; break;
                case ItemTier.VoidTier2: cube = strangeGreen.isValid ? strangeGreen : scrapGreen; break;
                case ItemTier.VoidTier3: cube = strangeRed.isValid ? strangeRed : scrapRed; break;
            }
        }

        // Tiers without a case, and lookups that failed, keep the dropped pickup's own icon.
        return cube.isValid ? cube : dropped;
    }

    public static void Reset()
    {
        roundRobin = 0;
        pending.Clear();
        carriedOver.Clear();
        nextStageStarted = false;
    }

    /// <summary>Marks that the next stage has begun.</summary>
    public static void OnStageBegin() => nextStageStarted = true;

    /// <summary>
    /// Spawns the droplets carried over from the last stage once the next one
    /// has begun: at their recipient's feet, or at another player's when the
    /// recipient is gone. Droplets wait while no suitable body is there.
    /// </summary>
    public static void SpawnCarriedOver()
    {
        // Only the server spawns these, and only after OnStageBegin. Reset and FlushInFlight clear
        // the flag again.
        if (carriedOver.Count == 0 || !nextStageStarted || !NetworkServer.active) return;

        // The loop walks backwards so RemoveAt does not skip the entry after a removed one.
        // Entries that cannot spawn yet stay for a later call.
        for (var i = carriedOver.Count - 1; i >= 0; i--)
        {
            var (info, master) = carriedOver[i];
            var controller = master ? master.playerCharacterMasterController : null;
            // A recipient with no master, or one disconnected while IgnoreDisconnected is set,
            // hands the droplet to any player. A recipient whose master is present but has no body
            // makes the droplet wait.
            var body = !master || (Settings.IgnoreDisconnected && controller && !controller.isConnected)
                ? AnyPlayerBody()
                : master.GetBody();
            // With no body yet, or a body still riding a vehicle, the droplet stays in the list
            // for a later call.
            if (!body || body.currentVehicle) continue;
            carriedOver.RemoveAt(i);
            SpawnDroplet(in info, ItemFlight.DropPoint(body, body.footPosition));
        }
    }

    /// <summary>
    /// The first player body not in a vehicle, to take loot whose recipient
    /// is gone.
    /// </summary>
    static CharacterBody AnyPlayerBody()
    {
        foreach (var controller in PlayerCharacterMasterController.instances)
        {
            var body = controller && controller.master ? controller.master.GetBody() : null;
            if (body && !body.currentVehicle)
                return body;
        }

        return null;
    }

    /// <summary>
    /// Sends a pickup toward its recipient, when one is found and the source is
    /// enabled. Returns false to leave the drop alone, in which case the caller
    /// spawns its droplet as usual.
    /// </summary>
    public static bool TryDistribute(Source source, CharacterMaster owner,
        in GenericPickupController.CreatePickupInfo info, Vector3 position)
    {
        var mode = Settings.ModeFor(source);
        if (mode == DistributionMode.Disabled) return false;
        // Only plain droplets are sent. Drops with picker options or a prefab override spawn as
        // usual.
        if (info.pickerOptions != null || info.prefabOverride) return false;
        // Delusion pickups are left alone.
        if ((info.artifactFlag & GenericPickupController.PickupArtifactFlag.DELUSION) != 0) return false;

        var pickup = info.pickup;
        var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
        if (def is null) return false;

        var isItem = def.itemIndex != ItemIndex.None;
        // A pickup that ignores artifact replacements is never treated as a command cube.
        var commandCube = !pickup.ignoreArtifactBasedPickupReplacements
                          && ((info.artifactFlag & GenericPickupController.PickupArtifactFlag.COMMAND) != 0 || CubeIcons.CommandEnabled);

        // Command cubes go only when enabled; from the Chef, the Drifter and the
        // extractor every item goes bar hidden ones, elsewhere the settings decide.
        if (!(commandCube
            ? Settings.CommandToPlayer && (isItem
                ? source is Source.WanderingChef or Source.Drifter or Source.SolusExtractor || Settings.IsTierAllowed(def.itemIndex)
                : def.equipmentIndex != EquipmentIndex.None)
            : isItem && (source is Source.WanderingChef or Source.Drifter or Source.SolusExtractor
                ? !ItemCatalog.GetItemDef(def.itemIndex).hidden
                : Settings.IsItemAllowed(def.itemIndex))))
            return false;

        var tier = def.itemTier;
        // This is null for enemies, the environment, or a minion chain longer than seven owners,
        // and Owner mode then finds nobody.
        var target = ResolvePlayer(owner);

        var equipment = !isItem;
        var chosen = Choose(mode, target, position, tier, equipment);

        // When the mode finds nobody, the fallback mode gets a try.
        var fallback = Settings.Fallback;
        var usedFallback = false;
        if (!chosen && fallback != DistributionMode.Disabled)
        {
            // The fallback runs without an owner, so only modes that look at every player can find
            // someone.
            chosen = Choose(fallback, null, position, tier, equipment);
            usedFallback = true;
        }

        // With nobody found, the caller spawns the droplet where it fell.
        if (!chosen) return false;

        // A Wandering Chef item the recipient's void item would corrupt stays on
        // the ground.
        if (source == Source.WanderingChef && !commandCube &&
            Settings.ChefProtect && WouldBeCorrupted(chosen, def.itemIndex))
        {
            if (Log.Verbose)
            {
                Log.Info($"{source}: {def.internalName} left on the ground, " +
                         $"{chosen.playerCharacterMasterController.GetDisplayName()}'s void item would corrupt it");
            }

            return false;
        }

        Send(chosen, def.itemIndex, tier, pickup, position, commandCube, in info);
        if (Log.Verbose)
        {
            var player = target ? target.playerCharacterMasterController.GetDisplayName() : "none";
            Log.Info($"{source}: {def.internalName} -> {chosen.playerCharacterMasterController.GetDisplayName()} " +
                     $"(mode {mode}{(usedFallback ? ", fallback " + fallback : "")}, owner {player}" +
                     $"{(commandCube ? ", command cube" : "")})");
        }

        return true;
    }

    /// <summary>
    /// Sends an item a player picked to that player. Returns false if the
    /// item or the player is not valid, and the game handles it as usual.
    /// </summary>
    public static bool GiveChoice(CharacterMaster chooser, UniquePickup pickup,
        Vector3 origin, ChestBehavior chest)
    {
        var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
        if (def is null || def.itemIndex == ItemIndex.None) return false;

        var target = ResolvePlayer(chooser);
        if (!IsValid(target)) return false;

        // The choice is final: no artifact may replace it.
        pickup.ignoreArtifactBasedPickupReplacements = true;
        // This is never a command cube. The chest is kept so SetDelusionPickup can tell it what it
        // gave.
        Send(target, def.itemIndex, def.itemTier, pickup, origin, false, new GenericPickupController.CreatePickupInfo { chest = chest });
        if (Log.Verbose)
        {
            Log.Info($"Choice: {def.internalName} -> {target.playerCharacterMasterController.GetDisplayName()}");
        }

        return true;
    }

    /// <summary>
    /// Whether a void item the player holds would corrupt this item.
    /// </summary>
    static bool WouldBeCorrupted(CharacterMaster player, ItemIndex item)
    {
        var voidItem = ContagiousItemManager.GetTransformedItemIndex(item);
        // GetTransformedItemIndex is None for items with no void counterpart, and those are never
        // kept on the ground.
        return voidItem != ItemIndex.None && player.inventory &&
               player.inventory.GetItemCountEffective(voidItem) > 0;
    }

    /// <summary>
    /// The player behind a master, following minions up through a bounded number
    /// of owners: null for enemies and the environment.
    /// </summary>
    static CharacterMaster ResolvePlayer(CharacterMaster master)
    {
        // Eight steps bound ownership loops that do not point straight back. A master owning
        // itself ends the walk at once.
        for (var depth = 0; master && depth < 8; depth++)
        {
            if (master.playerCharacterMasterController) return master;
            var owner = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
            if (owner == master) break;
            master = owner;
        }

        return null;
    }

    static bool IsValid(CharacterMaster m)
    {
        if (!m || !m.inventory) return false;
        var controller = m.playerCharacterMasterController;
        if (!controller) return false;
        if (Settings.IgnoreDisconnected && !controller.isConnected) return false;
        // With AllowDead, a player with no body or a dead body still qualifies.
        if (Settings.AllowDead) return true;
        var body = m.GetBody();
        return body && body.healthComponent && body.healthComponent.alive;
    }

    static CharacterMaster Choose(DistributionMode mode, CharacterMaster owner,
        Vector3 pos, ItemTier tier, bool equipment)
    {
        if (mode == DistributionMode.Owner)
        {
            return IsValid(owner) ? owner : null;
        }

        if (mode == DistributionMode.Disabled) return null;

        var instances = PlayerCharacterMasterController.instances;
        var count = instances.Count;
        // The buffer only grows. Slots past count keep stale entries, and Pick is given count so
        // it reads none of them.
        if (candidates.Length < count) candidates = new Candidate[count];
        var slot = equipment ? EquipmentSlot : Slot(tier);
        for (var i = 0; i < count; i++)
        {
            // A destroyed controller gives a null master and so an invalid candidate.
            var m = instances[i] ? instances[i].master : null;
            var candidate = new Candidate { valid = IsValid(m) };
            if (candidate.valid && mode == DistributionMode.Nearest)
            {
                var body = m.GetBody();
                // With AllowDead a valid player may have no body, and hasBody stays false.
                candidate.hasBody = body;
                if (body) candidate.sqrDistance = (body.corePosition - pos).sqrMagnitude;
            }
            else if (candidate.valid && mode == DistributionMode.Balanced)
            {
                // Equipment counts as 0 or 1, since only the active equipment slot is looked at.
                candidate.count = equipment
                    ? m.inventory.currentEquipmentIndex != EquipmentIndex.None ? 1 : 0
                    : m.inventory.GetTotalItemCountOfTier(tier);
                // Loot still flying to this player is counted too, so a burst of drops spreads out
                // instead of all going to whoever was lowest before any arrived.
                if (pending.TryGetValue(m, out var counts)) candidate.count += counts[slot];
            }

            candidates[i] = candidate;
        }

        var picked = RecipientChoice.Pick(mode, candidates, count, ref roundRobin, randomBelow);
        // A negative result means no valid candidate. Otherwise the index matches instances,
        // because candidates was filled in that order.
        return picked < 0 ? null : instances[picked].master;
    }

    /// <summary>The pending slot of an item tier.</summary>
    static int Slot(ItemTier tier) => RecipientChoice.Slot((int)tier);

    /// <summary>
    /// Flies an item to its recipient and delivers it on arrival. Command cubes
    /// fly with a cube icon and arrive as a droplet.
    /// </summary>
    static void Send(CharacterMaster recipient, ItemIndex item, ItemTier tier, UniquePickup pickup,
        Vector3 origin, bool commandCube, in GenericPickupController.CreatePickupInfo info)
    {
        // ItemIndex.None marks equipment, which uses EquipmentSlot.
        var loot = new Loot { origin = origin, itemIndex = item, pickup = pickup, recipient = recipient,
            tierSlot = item == ItemIndex.None ? EquipmentSlot : Slot(tier),
            commandCube = commandCube, recycled = info.recycled, duplicated = info.duplicated, chest = info.chest };

        // Items fly with their icon, command cubes with a cube icon.
        var orb = new ItemFlightOrb { origin = origin, itemIndex = item, stack = 1 };
        if (commandCube)
        {
            loot.cubeInfo = info;
            var dropletDef = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            orb.iconPickup = VanillaCubeIcon(dropletDef, pickup.pickupIndex);
            var icon = CubeIcons.For(dropletDef);
            // Unmarked (None) cubes fly with the plain cube icon and no mark.
            if (icon != CubeIcon.None)
            {
                orb.decorate = data => CubeIcons.Mark(data, icon);
            }
        }

        // This is set on every send and never cleared in this class.
        HandedOver = true;
        // Counted while flying, so balanced choices see loot still on its way.
        if (Settings.Animation && OrbManager.instance)
        {
            var body = recipient.GetBody();
            // This is taken at launch so that loot whose recipient leaves mid-flight drops where
            // they last stood.
            if (body) loot.lastRecipientPosition = ItemFlight.DropPoint(body, body.footPosition);
            // TryAdd keeps an existing array. Each array holds TierSlots + 1 = 17 counters, so the
            // equipment slot, index 16, fits.
            pending.TryAdd(recipient, new int[TierSlots + 1]);
            pending[recipient][loot.tierSlot]++;
            loot.counted = true;
        }

        ItemFlight.Launch(orb, recipient, Settings.TravelTime, Settings.Animation, stageEnding => Complete(loot, stageEnding));
    }

    static void Complete(Loot loot, bool stageEnding)
    {
        // FlushInFlight clears pending while flights can still complete, so a count is lowered
        // only when an entry exists and is above zero. It never goes negative.
        if (loot.counted && pending.TryGetValue(loot.recipient, out var counts) && counts[loot.tierSlot] > 0)
        {
            counts[loot.tierSlot]--;
        }

        SafeDeliver(loot, stageEnding);
    }

    /// <summary>
    /// Ends every flight in progress and forgets the pending counts.
    /// </summary>
    public static void FlushInFlight()
    {
        // This is cleared before the flush so that carried-over droplets wait until OnStageBegin
        // marks the next stage.
        nextStageStarted = false;
        ItemFlight.FlushAll();
        pending.Clear();
    }

    /// <summary>
    /// A delivery that fails is logged and must not stop the others.
    /// </summary>
    static void SafeDeliver(Loot loot, bool stageEnding)
    {
        try
        {
            Deliver(loot, stageEnding);
        }
        catch (Exception e)
        {
            // The def may be null here, hence the fallback name.
            Log.Error($"Delivering {PickupCatalog.GetPickupDef(loot.pickup.pickupIndex)?.internalName ?? "a pickup"} failed: {e}");
        }
    }

    static void Deliver(Loot loot, bool stageEnding)
    {
        var target = loot.recipient;
        var body = target ? target.GetBody() : null;

        if (loot.commandCube)
        {
            // A cube arriving as the stage ends is spawned on the next stage.
            if (stageEnding)
            {
                // The recipient is kept so the cube spawns at their feet on the next stage.
                carriedOver.Add((loot.cubeInfo, target));
                return;
            }

            // The cube is spawned as a droplet beside its recipient.
            SpawnDroplet(in loot.cubeInfo, ItemFlight.DropPoint(body, loot.origin));
            return;
        }

        var controller = target ? target.playerCharacterMasterController : null;
        if (!target || !target.inventory || (Settings.IgnoreDisconnected && controller && !controller.isConnected))
        {
            // A recipient that is gone gets the item dropped at the last place
            // they stood, or on the next stage when this one is ending.
            var info = new GenericPickupController.CreatePickupInfo {
                pickup = loot.pickup, rotation = Quaternion.identity,
                recycled = loot.recycled, duplicated = loot.duplicated, chest = loot.chest };
            if (stageEnding)
            {
                // A null recipient makes SpawnCarriedOver give the droplet to the first free
                // player body.
                carriedOver.Add((info, null));
                return;
            }

            // lastRecipientPosition is unset when the flight was not animated or the recipient had
            // no body at launch. The origin is used then.
            SpawnDroplet(in info, ItemFlight.DropPoint(body, loot.lastRecipientPosition ?? loot.origin));
            return;
        }

        var pickup = loot.pickup;
        var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);

        // With notifications on, the item is granted the way a normal pickup is.
        if (Settings.Notify && body && def != null && def.attemptGrant != null)
        {
            // Duplicated items, and items whose duplicator copy is blocked, go
            // straight into the inventory after a conflicting item is dropped.
            if (loot.duplicated || Settings.BlocksDuplicatorCopy(loot.itemIndex))
            {
                // This runs before granting, so the player never ends up holding two items of one
                // exclusive group.
                DropMutuallyExclusive(target.inventory, loot.itemIndex);
                GiveToInventory(target.inventory, loot.itemIndex, in pickup);
                // Temporary items are reported with their own pickup class.
                body.OnPickup(pickup.isTempItem ? CharacterBody.PickupClass.TempItem : CharacterBody.PickupClass.Item);
                GenericPickupController.SendPickupMessage(target, pickup);
            }
            else
            {
                var context = new PickupDef.GrantContext { body = body, position = loot.origin,
                    rotation = Quaternion.identity, uniquePickup = pickup };
                def.attemptGrant(ref context);
                body.OnPickup(pickup.isTempItem ? CharacterBody.PickupClass.TempItem : CharacterBody.PickupClass.Item);
                // attemptGrant decides whether a pickup message is due.
                if (context.shouldNotify)
                {
                    GenericPickupController.SendPickupMessage(target, pickup);
                }
            }

            JustDropItemsCompat.Notify(target, loot.itemIndex, loot.recycled, loot.duplicated);
            SetDelusionPickup(loot);
            return;
        }

        // Reached with no body, no grant hook, or notifications off. The item goes straight into
        // the inventory, so a dead recipient still gets it.
        GiveToInventory(target.inventory, loot.itemIndex, in pickup);

        if (Settings.Notify)
        {
            GenericPickupController.SendPickupMessage(target, pickup);
        }

        JustDropItemsCompat.Notify(target, loot.itemIndex, loot.recycled, loot.duplicated);
        SetDelusionPickup(loot);
    }

    /// <summary>
    /// Tells the chest which pickup it gave while Delusion is enabled.
    /// </summary>
    static void SetDelusionPickup(Loot loot)
    {
        if (loot.chest && RunArtifactManager.instance && DelusionChestController.isDelusionEnable)
            loot.chest.CallRpcSetDelusionPickupIndex(loot.pickup.pickupIndex);
    }

    static void GiveToInventory(Inventory inv, ItemIndex item, in UniquePickup pickup)
    {
        // Rented and temporary items stay what they were.
        if (pickup.isRental) inv.GiveItemRented(item, 1);
        else if (pickup.isTempItem) inv.GiveItemTemp(item, pickup.decayValue);
        else inv.GiveItemPermanent(item, 1);
    }

    /// <summary>
    /// Removes a held item that cannot be carried together with this one.
    /// </summary>
    static void DropMutuallyExclusive(Inventory inv, ItemIndex item)
    {
        var itemDef = ItemCatalog.GetItemDef(item);
        var group = default(ItemDef.Group);
        // Nothing is removed when the item is in no such group, nothing of the group is held, or
        // the held item is this same one, which then just stacks.
        if (!itemDef || !ItemCatalog.IsPartOfGroup(itemDef, DLC4Content.ItemGroupTypes.MutualExclusivity,
                ref group) || !group.IsCarryingItemInGroup(inv, out var held, itemDef)
            || !held || held.itemIndex == item)
            return;

        inv.ResetItemPermanent(held.itemIndex);
    }

    /// <summary>
    /// Spawns a droplet while marked as this class's own spawn.
    /// </summary>
    static void SpawnDroplet(in GenericPickupController.CreatePickupInfo info, Vector3 at)
    {
        SpawningOwnDroplet = true;
        // finally clears the flag even when the spawn throws, so later spawns are intercepted
        // again.
        try { PickupDropletController.CreatePickupDroplet(info, at, Vector3.zero); }
        finally { SpawningOwnDroplet = false; }
    }
}
