/*
 * Builds, once when the class is first used, a descriptor for each game method and field that
 * other code refers to. Each descriptor gets a declaring type and a member name, and most method
 * descriptors also get the parameter types that single out one overload. Names given with nameof
 * are checked by the compiler against the game's types. Names given as string literals
 * ("AttemptGrant", "DuplicateItem", "_itemStealController", "StolenInventoryInfo", "victimMaster")
 * are only checked when the descriptor is resolved.
 */
using System.Linq.Expressions;
using Brateria.Shared;
using RoR2;
using RoR2.Items;
using RoR2.Orbs;
using UnityEngine;

namespace AutoLootDistribution;

/// <summary>
/// Game methods and fields the patches reach, looked up by name and signature.
/// </summary>
internal static class GameMembers
{
    /// <summary>
    /// No parameter types are passed here, so only the type and name identify this method.
    /// </summary>
    internal static readonly GameMethod PickupTakenOrbEffect_OnEnable =
        new(typeof(PickupTakenOrbEffect), nameof(PickupTakenOrbEffect.OnEnable));

    /// <summary>
    /// The game's own pickup spawn, PickupDropletController.CreatePickupDroplet.
    /// </summary>
    internal static readonly GameMethod PickupDropletController_CreatePickupDroplet =
        new(typeof(PickupDropletController), nameof(PickupDropletController.CreatePickupDroplet),
            typeof(GenericPickupController.CreatePickupInfo), typeof(Vector3), typeof(Vector3));

    /// <summary>
    /// This is the overload taking the GameObject being interacted with.
    /// </summary>
    internal static readonly GameMethod Interactor_PerformInteraction =
        new(typeof(Interactor), nameof(Interactor.PerformInteraction), typeof(GameObject));

    /// <summary>
    /// This and the next two descriptors name three death callbacks on different types, each pinned
    /// to its DamageReport overload.
    /// </summary>
    internal static readonly GameMethod SacrificeArtifactManager_OnServerCharacterDeath =
        new(typeof(RoR2.Artifacts.SacrificeArtifactManager), nameof(RoR2.Artifacts.SacrificeArtifactManager.OnServerCharacterDeath),
            typeof(DamageReport));

    internal static readonly GameMethod GlobalDeathRewards_OnCharacterDeathGlobal =
        new(typeof(GlobalDeathRewards), nameof(GlobalDeathRewards.OnCharacterDeathGlobal),
            typeof(DamageReport));

    internal static readonly GameMethod GlobalEventManager_OnCharacterDeath =
        new(typeof(GlobalEventManager), nameof(GlobalEventManager.OnCharacterDeath),
            typeof(DamageReport));

    /// <summary>
    /// This is the overload taking a Xoroshiro128Plus generator.
    /// </summary>
    internal static readonly GameMethod PickupDropTable_GeneratePickup =
        new(typeof(PickupDropTable), nameof(PickupDropTable.GeneratePickup), typeof(Xoroshiro128Plus));

    internal static readonly GameMethod ChestBehavior_ItemDrop =
        new(typeof(ChestBehavior), nameof(ChestBehavior.ItemDrop));

    internal static readonly GameMethod RouletteChestController_EjectPickupServer =
        new(typeof(RouletteChestController), nameof(RouletteChestController.EjectPickupServer),
            typeof(UniquePickup));

    internal static readonly GameMethod ScavBackpackBehavior_ItemDrop =
        new(typeof(ScavBackpackBehavior), nameof(ScavBackpackBehavior.ItemDrop));

    internal static readonly GameMethod ShrineChanceBehavior_AddShrineStack =
        new(typeof(ShrineChanceBehavior), nameof(ShrineChanceBehavior.AddShrineStack), typeof(Interactor));

    /// <summary>
    /// This is the overload with a single bool parameter.
    /// </summary>
    internal static readonly GameMethod ShopTerminalBehavior_DropPickup =
        new(typeof(ShopTerminalBehavior), nameof(ShopTerminalBehavior.DropPickup), typeof(bool));

    /// <summary>
    /// The scrapper and the drone scrapper are separate state types, so each needs its own
    /// descriptor.
    /// </summary>
    internal static readonly GameMethod ScrappingToIdle_OnEnter =
        new(typeof(EntityStates.Scrapper.ScrappingToIdle), nameof(EntityStates.Scrapper.ScrappingToIdle.OnEnter));

    internal static readonly GameMethod DroneScrappingToIdle_DropPickup =
        new(typeof(EntityStates.DroneScrapper.DroneScrappingToIdle),
            nameof(EntityStates.DroneScrapper.DroneScrappingToIdle.DropPickup));

    internal static readonly GameMethod DropItem_OnEnter =
        new(typeof(EntityStates.SolusVendorShrine.DropItem), nameof(EntityStates.SolusVendorShrine.DropItem.OnEnter));

    /// <summary>
    /// All four parameter types are listed so that only this exact signature matches.
    /// </summary>
    internal static readonly GameMethod MealPrepController_BeginCookingServer =
        new(typeof(MealPrepController), nameof(MealPrepController.BeginCookingServer),
            typeof(Interactor), typeof(PickupIndex[]), typeof(PickupIndex), typeof(int));

    internal static readonly GameMethod CookingToIdle_DropItem =
        new(typeof(EntityStates.MealPrep.CookingToIdle), nameof(EntityStates.MealPrep.CookingToIdle.DropItem));

    /// <summary>
    /// This and the next two descriptors share the name SpawnKey and a DamageReport parameter, but
    /// each sits on a different declaring type.
    /// </summary>
    internal static readonly GameMethod PowerOrbKeySpawner_SpawnKey =
        new(typeof(PowerOrbKeySpawner), nameof(PowerOrbKeySpawner.SpawnKey), typeof(DamageReport));

    internal static readonly GameMethod PowerOrbEventIdle_SpawnKey =
        new(typeof(EntityStates.Missions.RepurposedCrater.PowerOrbEventIdle),
            nameof(EntityStates.Missions.RepurposedCrater.PowerOrbEventIdle.SpawnKey), typeof(DamageReport));

    internal static readonly GameMethod PowerOrbEventSpawnOrb_SpawnKey =
        new(typeof(EntityStates.Missions.RepurposedCrater.PowerOrbEventSpawnOrb),
            nameof(EntityStates.Missions.RepurposedCrater.PowerOrbEventSpawnOrb.SpawnKey), typeof(DamageReport));

    /// <summary>
    /// GrantContext is passed by ref, so the parameter type must be the by-ref type. A plain
    /// typeof(PickupDef.GrantContext) would not match this signature.
    /// </summary>
    internal static readonly GameMethod ItemDef_AttemptGrant =
        new(typeof(ItemDef), "AttemptGrant", typeof(PickupDef.GrantContext).MakeByRefType());

    internal static readonly GameMethod Death_SpawnDropletServer =
        new(typeof(EntityStates.Mimic.Death), nameof(EntityStates.Mimic.Death.SpawnDropletServer));

    /// <summary>
    /// This is the overload taking an ItemIndex, found by its string name.
    /// </summary>
    internal static readonly GameMethod ItemDuplicatorController_DuplicateItem =
        new(typeof(EntityStates.ExtractorUnit.ItemDuplicatorController), "DuplicateItem", typeof(ItemIndex));

    internal static readonly GameMethod ItemDuplicatorController_OnDestroy =
        new(typeof(EntityStates.ExtractorUnit.ItemDuplicatorController), nameof(EntityStates.ExtractorUnit.ItemDuplicatorController.OnDestroy));

    /// <summary>
    /// Salvage.DropTempItemServer is named with no parameter types, unlike the Surprise variant
    /// below, which takes a Vector3.
    /// </summary>
    internal static readonly GameMethod Salvage_DropTempItemServer =
        new(typeof(EntityStates.Drifter.Salvage), nameof(EntityStates.Drifter.Salvage.DropTempItemServer));

    internal static readonly GameMethod TinkerProjectile_TransmuteTargetObject =
        new(typeof(RoR2.Projectile.TinkerProjectile), nameof(RoR2.Projectile.TinkerProjectile.TransmuteTargetObject),
            typeof(GameObject));

    internal static readonly GameMethod Surprise_DropTempItemServer =
        new(typeof(EntityStates.Drone.DroneJunk.Surprise), nameof(EntityStates.Drone.DroneJunk.Surprise.DropTempItemServer),
            typeof(Vector3));

    internal static readonly GameMethod Destroy_FixedUpdate =
        new(typeof(EntityStates.Drifter.Hoard.Destroy), nameof(EntityStates.Drifter.Hoard.Destroy.FixedUpdate));

    internal static readonly GameMethod PickupPickerController_CreatePickup =
        new(typeof(PickupPickerController), nameof(PickupPickerController.CreatePickup),
            typeof(UniquePickup));

    internal static readonly GameMethod BossGroup_DropRewards =
        new(typeof(BossGroup), nameof(BossGroup.DropRewards));

    internal static readonly GameMethod WakeController_DropShamanRewards =
        new(typeof(WakeController), nameof(WakeController.DropShamanRewards), typeof(int));

    internal static readonly GameMethod SpawnAltarZoneController_DropItems =
        new(typeof(SpawnAltarZoneController), nameof(SpawnAltarZoneController.DropItems));

    /// <summary>
    /// This and the next two fields form a chain: from the duplicator state to its steal
    /// controller, then to that controller's stolenInventoryInfos, then to each record's
    /// victimMaster.
    /// </summary>
    internal static readonly GameField ItemDuplicatorController__itemStealController =
        new(typeof(EntityStates.ExtractorUnit.ItemDuplicatorController), "_itemStealController");

    internal static readonly GameField ItemStealController_stolenInventoryInfos =
        new(typeof(ItemStealController), nameof(ItemStealController.stolenInventoryInfos));

    /// <summary>
    /// The record type is nested inside ItemStealController, so it is found with GameMember.Nested
    /// from the outer type and its name.
    /// </summary>
    internal static readonly GameField StolenInventoryInfo_victimMaster = new(
        GameMember.Nested(typeof(ItemStealController), "StolenInventoryInfo"), "victimMaster");

    /// <summary>
    /// This is the interactor field on the drone scrapper controller.
    /// </summary>
    internal static readonly GameField DroneScrapperController_interactor =
        new(typeof(DroneScrapperController), nameof(DroneScrapperController.interactor));
}
