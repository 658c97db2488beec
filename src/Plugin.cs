/*
 * Routes item drops from many game sources to players instead of leaving them on the ground. Each
 * hooked game method runs its original inside a Scope that sets a static source kind and owning
 * master. When the original spawns a droplet, OnCreatePickupDroplet reads that context and offers
 * the droplet to Distributor.TryDistribute, falling back to the normal spawn if it declines or
 * throws. An interaction hook records which master last successfully used each object, and many
 * hooks read that record as the owner. Death hooks track the killer and a one-shot flag for
 * Sonorous Whispers drops. Stage and run events clear the recorded state.
 */
using BepInEx;
using RoR2;
using RoR2.EntityLogic;
using RoR2.Orbs;
using EntityStates;
using EntityStates.Scrapper;
using EntityStates.DroneScrapper;
using EntityStates.SolusVendorShrine;
using EntityStates.MealPrep;
using EntityStates.ExtractorUnit;
using EntityStates.Missions.RepurposedCrater;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using Brateria.Shared;
using UnityEngine;
using UnityEngine.Networking;

namespace AutoLootDistribution
{
    /// <summary>
    /// BepInEx loads this plugin whether or not that plugin is installed, and only orders it after
    /// that plugin when present.
    /// </summary>
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(GUID, NAME, VERSION)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.Brateria.AutoLootDistribution";
        public const string NAME = "AutoLootDistribution";
        public const string VERSION = "1.0.0";
        /// <summary>
        /// Written only by Scope and read only in OnCreatePickupDroplet.
        /// </summary>
        private static Source ctxSource; //the source of the drop scope now open.
        private static CharacterMaster ctxOwner; //and its owner.
        /// <summary>
        /// Entries are written only on the server, rolled back when an interaction does not go
        /// through, and cleared at stage start, run start and run end.
        /// </summary>
        private static readonly Dictionary<GameObject, CharacterMaster> interactors = new Dictionary<GameObject, CharacterMaster>(); //who last interacted with each object.
        /// <summary>
        /// OnPerformInteraction sets this to false just before each server-side interaction, and
        /// the OnInteractionsGlobal handler in Awake sets it to true.
        /// </summary>
        private static bool interactionSucceeded; //indicates if the last interaction went through.
        //The killer in the death being handled, for Sonorous Whispers.
        private static CharacterMaster deathAttacker;
        /// <summary>
        /// OnCharacterDeath saves this and restores it, so a death handled inside another death
        /// leaves the outer value intact.
        /// </summary>
        private static bool inCharacterDeath; //inside GlobalEventManager.OnCharacterDeath.
        /// <summary>
        /// Set in OnGeneratePickup and consumed by the next droplet. It is also cleared when any
        /// OnCharacterDeath call ends, so a roll that made no droplet cannot tag a later, unrelated
        /// drop.
        /// </summary>
        private static bool sonorousNext; //the next droplet is a Sonorous Whispers drop.
        //Solus Extractor.
        private static readonly Dictionary<ItemDuplicatorController, CharacterMaster> extractorVictims = new Dictionary<ItemDuplicatorController, CharacterMaster>();
        /// <summary>
        /// Reflected handles to game fields. The code that reads them tests each one for null
        /// first, so a missing field only loses the owner lookup.
        /// </summary>
        private static readonly FieldInfo droneScrapperInteractor = GameMembers.DroneScrapperController_interactor.Find();
        // which body the extractor stole its copy from.
        private static readonly FieldInfo duplicatorStealer = GameMembers.ItemDuplicatorController__itemStealController.Find();
        /// <summary>
        /// Read as a plain Array, and only its first element is ever inspected.
        /// </summary>
        private static readonly FieldInfo stolenInfos = GameMembers.ItemStealController_stolenInventoryInfos.Find();
        /// <summary>
        /// Read from that first record to find the master the extractor stole from.
        /// </summary>
        private static readonly FieldInfo stolenVictim = GameMembers.StolenInventoryInfo_victimMaster.Find();
        private void Awake()
        {
            // IsVerbose is a lambda, so it reads Settings.Verbose on every check and a changed
            // setting applies at once.
            Log.Init(Logger);
            Log.IsVerbose = () => Settings.Verbose;
            Settings.Init(Config);
            // Deferred to RoR2Application.onLoad instead of running directly in Awake.
            RoR2Application.onLoad += Settings.RebuildItemTable;
            RoR2Application.onLoad += Distributor.InitIcons;  //The Cube icon.
            // Given the folder that holds the plugin's own DLL.
            CubeIcons.Load(System.IO.Path.GetDirectoryName(Info.Location));
            // Runs after the game enables a pickup-taken orb effect, so CubeIconSwapper can change
            // the icon it shows.
            HookUtil.Add(GameMembers.PickupTakenOrbEffect_OnEnable, typeof(Plugin), nameof(OnPickupOrbEffectEnable));
            string pluginFolder = System.IO.Path.GetDirectoryName(Info.Location);
            // The folder is captured by the lambda, and the lambda runs only if
            // RooPage.TryRegister calls it.
            RooPage.TryRegister(() => RiskOfOptionsCompat.Register(pluginFolder));

            //Every droplet.
            HookUtil.Add(GameMembers.PickupDropletController_CreatePickupDroplet, typeof(Plugin), nameof(OnCreatePickupDroplet));
            //Interactors.
            HookUtil.Add(GameMembers.Interactor_PerformInteraction, typeof(Plugin), nameof(OnPerformInteraction));
            // Only a successful interaction raises this event. OnPerformInteraction uses the flag
            // to tell whether to keep or roll back its tentative interactor entry.
            GlobalEventManager.OnInteractionsGlobal
            += (Interactor _, IInteractable __, GameObject ___) => interactionSucceeded = true;
            //Artifact of Sacrifice.
            HookUtil.Add(GameMembers.SacrificeArtifactManager_OnServerCharacterDeath, typeof(Plugin), nameof(OnSacrificeDeath));
            //START OF Sonorous Whispers
            HookUtil.Add(GameMembers.GlobalDeathRewards_OnCharacterDeathGlobal, typeof(Plugin), nameof(OnGlobalDeathRewards));
            // Together with the next hook, this marks the droplet that comes from the Sonorous
            // Whispers table during a death.
            HookUtil.Add(GameMembers.GlobalEventManager_OnCharacterDeath, typeof(Plugin), nameof(OnCharacterDeath));
            HookUtil.Add(GameMembers.PickupDropTable_GeneratePickup, typeof(Plugin), nameof(OnGeneratePickup));
            //END OF Sonorous Whispers
            //Chests, lockboxes, lunar pods, void cradles and Delusion chests.
            HookUtil.Add(GameMembers.ChestBehavior_ItemDrop, typeof(Plugin), nameof(OnChestItemDrop));
            //Adaptive Chest.
            HookUtil.Add(GameMembers.RouletteChestController_EjectPickupServer, typeof(Plugin), nameof(OnRouletteEject));
            //Scavenger bag.
            HookUtil.Add(GameMembers.ScavBackpackBehavior_ItemDrop, typeof(Plugin), nameof(OnScavBackpackDrop));
            //Shrine of Chance
            HookUtil.Add(GameMembers.ShrineChanceBehavior_AddShrineStack, typeof(Plugin), nameof(OnShrineChance));
            //Printer, Cauldrons, Cleansing Pool, sales barrels, Lunar stuff, Multi-shop.
            HookUtil.Add(GameMembers.ShopTerminalBehavior_DropPickup, typeof(Plugin), nameof(OnShopDrop));
            //Scrapper.
            HookUtil.Add(GameMembers.ScrappingToIdle_OnEnter, typeof(Plugin), nameof(OnScrapperDrop));
            // The drone scrapper's owner is read through reflection from its own interactor field,
            // not from the interactors map.
            HookUtil.Add(GameMembers.DroneScrappingToIdle_DropPickup, typeof(Plugin), nameof(OnDroneScrapperDrop));
            //Charity Node (Solus vendor shrine).
            HookUtil.Add(GameMembers.DropItem_OnEnter, typeof(Plugin), nameof(OnSolusVendorDrop));
            //Chef.
            HookUtil.Add(GameMembers.MealPrepController_BeginCookingServer, typeof(Plugin), nameof(OnBeginCooking));
            // The cook's owner comes from the interactors entry that OnBeginCooking writes when
            // cooking starts.
            HookUtil.Add(GameMembers.CookingToIdle_DropItem, typeof(Plugin), nameof(OnChefDrop));
            //Repurposed Crater keys.
            HookUtil.Add(GameMembers.PowerOrbKeySpawner_SpawnKey, typeof(Plugin), nameof(OnKeySpawner));
            // All three crater key hooks credit the key to the attacker in the damage report.
            HookUtil.Add(GameMembers.PowerOrbEventIdle_SpawnKey, typeof(Plugin), nameof(OnKeyEventIdle));
            HookUtil.Add(GameMembers.PowerOrbEventSpawnOrb_SpawnKey, typeof(Plugin), nameof(OnKeyEventSpawnOrb));
            // Around each item grant, an item that Settings blocks is marked as duplicated.
            HookUtil.Add(GameMembers.ItemDef_AttemptGrant, typeof(Plugin), nameof(OnItemAttemptGrant));
            //Mimic
            HookUtil.Add(GameMembers.Death_SpawnDropletServer, typeof(Plugin), nameof(OnMimicDrop));
            //Solus Extractor and its duplicator.
            HookUtil.Add(GameMembers.ItemDuplicatorController_DuplicateItem, typeof(Plugin), nameof(OnExtractorDuplicate));
            // The extractor's drops are released here, and they are credited to the victim
            // recorded in OnExtractorDuplicate.
            HookUtil.Add(GameMembers.ItemDuplicatorController_OnDestroy, typeof(Plugin), nameof(OnExtractorDestroy));
            //Drifter: Salvage and Tinker.
            HookUtil.Add(GameMembers.Salvage_DropTempItemServer, typeof(Plugin), nameof(OnDrifterSalvage));
            // The owner is the master behind the projectile's owner object.
            HookUtil.Add(GameMembers.TinkerProjectile_TransmuteTargetObject, typeof(Plugin), nameof(OnTinkerTransmute));
            //Junk Drone.
            HookUtil.Add(GameMembers.Surprise_DropTempItemServer, typeof(Plugin), nameof(OnJunkDroneDrop));
            //Hoard.
            HookUtil.Add(GameMembers.Destroy_FixedUpdate, typeof(Plugin), nameof(OnHoardDestroy));
            //Choice orbs: command cubes, Void Potentials.
            HookUtil.Add(GameMembers.PickupPickerController_CreatePickup, typeof(Plugin), nameof(OnPickerCreatePickup));
            //Boss, Wake and Totem of Sacrifice rewards.
            HookUtil.Add(GameMembers.BossGroup_DropRewards, typeof(Plugin), nameof(OnBossRewards));
            // Boss, Wake and Totem rewards set only a source, with a null owner.
            HookUtil.Add(GameMembers.WakeController_DropShamanRewards, typeof(Plugin), nameof(OnWakeRewards));
            HookUtil.Add(GameMembers.SpawnAltarZoneController_DropItems, typeof(Plugin), nameof(OnAltarZoneRewards));
            //Stage and run bookkeeping.
            Stage.onServerStageBegin += _ => { interactors.Clear(); Distributor.OnStageBegin(); };
            // Stage completion and scene exit both flush Distributor's in-flight drops.
            Stage.onServerStageComplete += _ => Distributor.FlushInFlight();
            SceneExitController.onFinishExit += _ => Distributor.FlushInFlight();
            Run.onRunStartGlobal += _ => { interactors.Clear(); Distributor.Reset(); };
            // At run end the extractor map is cleared too. Otherwise it only loses entries in
            // OnExtractorDestroy.
            Run.onRunDestroyGlobal += _ => { interactors.Clear(); extractorVictims.Clear(); Distributor.FlushInFlight(); Distributor.Reset(); };
            Log.Info(NAME + " " + VERSION + " ready.");
        }

        /// <summary>
        /// Runs each physics tick so Distributor can spawn drops it has carried over.
        /// </summary>
        private void FixedUpdate() => Distributor.SpawnCarriedOver();

        /// <summary>Stack of the drops being scoped (a chest inside a chest, etc), not count of chests.</summary>
        private readonly struct Scope : IDisposable
        {
            /// <summary>
            /// The context in force before this scope opened, restored by Dispose. Nested scopes
            /// therefore act as a stack: a chest scope (Chest, A) holding an inner (Ignored, null)
            /// returns to (Chest, A) when the inner one ends.
            /// </summary>
            private readonly Source prevSource;
            private readonly CharacterMaster prevOwner;

            /// <summary>
            /// Must be opened with using, so the previous context is restored even if the wrapped
            /// original throws.
            /// </summary>
            public Scope(Source source, CharacterMaster owner)
            {
                prevSource = ctxSource;
                prevOwner = ctxOwner;
                ctxSource = source;
                ctxOwner = owner;
            }

            /// <summary>
            /// Restores exactly what the constructor saved, so scopes must be closed in reverse
            /// order of opening, as using blocks guarantee.
            /// </summary>
            public void Dispose()
            {
                ctxSource = prevSource;
                ctxOwner = prevOwner;
            }
        }

        /// <summary>
        /// Sacrifice drops count as monster kills credited to the attacker. The ?. gives a null
        /// owner when the report is null.
        /// </summary>
        private static void OnSacrificeDeath(Action<DamageReport> orig, DamageReport report)
        {
            using (new Scope(Source.MonsterKill, report?.attackerMaster))
                orig(report);
        }
        private static void OnGlobalDeathRewards(Action<GlobalDeathRewards, DamageReport> orig, GlobalDeathRewards self, DamageReport report)
        {
            using (new Scope(Source.MonsterKill, report?.attackerMaster))
                orig(self, report);
        }

        /// <summary>
        /// The attacker and flag are saved before the call and restored in finally. A death
        /// triggered while handling another death therefore hands the outer attacker back
        /// afterwards.
        /// </summary>
        private static void OnCharacterDeath(Action<GlobalEventManager, DamageReport> orig, GlobalEventManager self, DamageReport report)
        {
            CharacterMaster prevAttacker = deathAttacker;
            bool prevIn = inCharacterDeath;
            deathAttacker = report?.attackerMaster;
            inCharacterDeath = true;
            try { orig(self, report); }
            finally
            {
                deathAttacker = prevAttacker;
                inCharacterDeath = prevIn;
                // Cleared at the end of every call, nested ones included, so a pending mark never
                // outlives the death that set it.
                sonorousNext = false;
            }
        }

        /// <summary>
        /// Returns the rolled pickup unchanged and only watches which table rolled. For example, a
        /// kill enters OnCharacterDeath, the Sonorous table rolls here, sonorousNext becomes true,
        /// and the next droplet is credited to deathAttacker.
        /// </summary>
        private static UniquePickup OnGeneratePickup(Func<PickupDropTable, Xoroshiro128Plus, UniquePickup> orig, PickupDropTable self, Xoroshiro128Plus rng)
        {
            UniquePickup result = orig(self, rng);
            // The Sonorous Whispers table rolled during a death marks the next droplet.
            if (inCharacterDeath && self && ReferenceEquals(self, GlobalEventManager.CommonAssets.dtSonorousEchoPath))
                sonorousNext = true;
            return result;
        }

        private static void OnChestItemDrop(Action<ChestBehavior> orig, ChestBehavior self)
        {
            //Skip the golden chest: tagged Ignored, so the Unknown fallback doesn't claim it either.
            if (DelusionChestController.isDelusionEnable
                && self.TryGetComponent(out DelusionChestController delusion)
                && delusion.SelectedPickupIndex != PickupIndex.none)
            {
                using (new Scope(Source.Ignored, null))
                    orig(self);
                return;
            }
            // Other chests take their source from the prefab name and their owner from the last
            // master that interacted with them.
            using (new Scope(ChestSource(self.gameObject), OwnerOf(self.gameObject)))
                orig(self);
        }

        /// <summary>
        /// The checks run in order and the first match wins. "LunarChest(Clone)" becomes
        /// "lunarchest" and gives LunarPod. "LockboxVoid" fails the exact "lockbox" test and gives
        /// EncrustedLockbox. Any other name, or an empty one, gives Chest.
        /// </summary>
        private static Source ChestSource(UnityEngine.GameObject go)
        {
            string name = PrefabName(go);
            if (name.Contains("backpack"))
                return Source.ScavengerBag;
            if (name.Contains("lunarchest"))
                return Source.LunarPod;
            if (name.StartsWith("voidchest"))
                return Source.VoidCradle;
            if (name == "lockbox")
                return Source.RustedLockbox;
            if (name == "lockboxvoid")
                return Source.EncrustedLockbox;
            return Source.Chest;
        }
        /// <summary>
        /// Substring tests on the trimmed, lowercase name. A name matching none of them, including
        /// an empty one, counts as a Multishop.
        /// </summary>
        private static Source ShopSource(UnityEngine.GameObject go)
        {
            string name = PrefabName(go);
            if (name.Contains("duplicator"))
                return Source.Printer;
            if (name.Contains("cauldron"))
                return Source.Cauldron;
            if (name.Contains("shrinecleanse"))
                return Source.CleansingPool;
            if (name.StartsWith("lunarshopterminal"))
                return Source.LunarShop;
            return Source.Multishop;
        }
        /// <summary>Trimmed name that drops Clone off the end.</summary>
        private static string PrefabName(UnityEngine.GameObject go)
        {
            // A null or destroyed object gives an empty string, which matches none of the name
            // checks.
            if (!go)
                return string.Empty;
            string name = go.name;
            // Cuts at the first "(Clone)" with an ordinal search, then trims and lowercases. For
            // example, "Chest1 (Clone)" becomes "Chest1 " and then "chest1".
            int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
            if (clone >= 0)
                name = name.Substring(0, clone);
            return name.Trim().ToLowerInvariant();
        }

        private static void OnRouletteEject(Action<RouletteChestController, UniquePickup> orig, RouletteChestController self, UniquePickup pickup)
        {
            using (new Scope(Source.AdaptiveChest, OwnerOf(self.gameObject)))
                orig(self, pickup);
        }

        private static void OnScavBackpackDrop(Action<ScavBackpackBehavior> orig, ScavBackpackBehavior self)
        {
            using (new Scope(Source.ScavengerBag, OwnerOf(self.gameObject)))
                orig(self);
        }

        /// <summary>
        /// The owner is read from the activator passed in, not from the interactors map. An
        /// activator without a CharacterBody gives a null owner.
        /// </summary>
        private static void OnShrineChance(Action<ShrineChanceBehavior, Interactor> orig, ShrineChanceBehavior self, Interactor activator)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            using (new Scope(Source.ShrineOfChance, body ? body.master : null))
                orig(self, activator);
        }

        private static void OnShopDrop(Action<ShopTerminalBehavior, bool> orig, ShopTerminalBehavior self, bool duplicated)
        {
            using (new Scope(ShopSource(self.gameObject), OwnerOf(self.gameObject)))
                orig(self, duplicated);
        }

        private static void OnScrapperDrop(Action<ScrappingToIdle> orig, ScrappingToIdle self)
        {
            // The state machine's outer object is the scrapper itself, which is the key
            // OnPerformInteraction stored.
            using (new Scope(Source.Scrapper, OwnerOf(self.outer ? self.outer.gameObject : null)))
                orig(self);
        }

        private static void OnDroneScrapperDrop(Action<DroneScrappingToIdle> orig, DroneScrappingToIdle self)
        {
            CharacterMaster owner = null;
            // On clients, or if the field was not found, the owner stays null and the drop is
            // still scoped as DroneScrapper.
            if (NetworkServer.active && droneScrapperInteractor != null)
            {
                DroneScrapperController controller = self.outer ? self.outer.GetComponent<DroneScrapperController>() : null;
                Interactor interactor = controller ? droneScrapperInteractor.GetValue(controller) as Interactor : null;
                CharacterBody body = interactor ? interactor.GetComponent<CharacterBody>() : null;
                owner = body ? body.master : null;
            }
            using (new Scope(Source.DroneScrapper, owner))
                orig(self);
        }

        private static void OnSolusVendorDrop(Action<DropItem> orig, DropItem self)
        {
            using (new Scope(Source.CharityNode, OwnerOf(self.outer ? self.outer.gameObject : null)))
                orig(self);
        }

        private static void OnBeginCooking(Action<MealPrepController, Interactor, PickupIndex[], PickupIndex, int> orig, MealPrepController self, Interactor activator, PickupIndex[] itemsToTake, PickupIndex reward, int count)
        {
            // Recorded before the original runs, so the later CookingToIdle drop finds the cook
            // through OwnerOf. It overwrites any earlier entry for the same object.
            if (NetworkServer.active && activator && activator.TryGetComponent(out CharacterBody body))
                interactors[self.gameObject] = body.master;
            orig(self, activator, itemsToTake, reward, count);
        }

        private static void OnKeySpawner(Action<PowerOrbKeySpawner, DamageReport> orig, PowerOrbKeySpawner self, DamageReport report)
        {
            using (new Scope(Source.CraterKeys, report?.attackerMaster))
                orig(self, report);
        }
        private static void OnKeyEventIdle(Action<PowerOrbEventIdle, DamageReport> orig, PowerOrbEventIdle self, DamageReport report)
        {
            using (new Scope(Source.CraterKeys, report?.attackerMaster))
                orig(self, report);
        }
        private static void OnKeyEventSpawnOrb(Action<PowerOrbEventSpawnOrb, DamageReport> orig, PowerOrbEventSpawnOrb self, DamageReport report)
        {
            using (new Scope(Source.CraterKeys, report?.attackerMaster))
                orig(self, report);
        }

        /// <summary>
        /// Needed because the grant context is passed by ref, which the generic Action delegates
        /// cannot express.
        /// </summary>
        internal delegate void ItemGrantOrig(ref PickupDef.GrantContext context);

        private static void OnItemAttemptGrant(ItemGrantOrig orig, ref PickupDef.GrantContext context)
        {
            GenericPickupController controller = context.controller;
            PickupDef def = PickupCatalog.GetPickupDef(context.uniquePickup.pickupIndex);
            // Applies only on the server, only to a live controller not already marked Duplicated,
            // and only to an item that Settings blocks.
            bool blocked = NetworkServer.active && controller && !controller.Duplicated
                && def != null && Settings.BlocksDuplicatorCopy(def.itemIndex);
            if (blocked)
                controller.NetworkDuplicated = true;
            // The flag is reset in finally, and only if this call set it. A pickup that was
            // already duplicated keeps its mark.
            try { orig(ref context); }
            finally
            {
                if (blocked && controller)
                    controller.NetworkDuplicated = false;
            }
        }

        private static void OnMimicDrop(Action<global::EntityStates.Mimic.Death> orig, global::EntityStates.Mimic.Death self)
        {
            CharacterMaster killer = null;
            // The killer is the master of the body that last hit the mimic. Without a
            // HealthComponent, last attacker or body, the owner is null.
            if (self.outer && self.outer.TryGetComponent(out HealthComponent hc) && hc.lastHitAttacker && hc.lastHitAttacker.TryGetComponent(out CharacterBody body))
                killer = body.master;
            using (new Scope(Source.Mimic, killer))
                orig(self);
        }

        private static void OnExtractorDuplicate(Action<ItemDuplicatorController, ItemIndex> orig, ItemDuplicatorController self, ItemIndex item)
        {
            // The original runs first, so the steal has already happened when the victim is read.
            orig(self, item);
            if (!NetworkServer.active)
                return;
            // Record whom the extractor stole from.
            try
            {
                // Only the first stolen-inventory record is used. The Unity truth test on victim
                // skips a destroyed master.
                if (duplicatorStealer?.GetValue(self) is ItemStealController stealer && stolenInfos?.GetValue(stealer) is Array infos && infos.Length > 0)
                {
                    object info = infos.GetValue(0);
                    if (info != null && stolenVictim?.GetValue(info) is CharacterMaster victim && victim)
                        extractorVictims[self] = victim;
                }
            }
            catch (Exception ex) { Log.Warn("Solus Extractor: couldn't find the robbed player. " + ex.Message); }
        }

        private static void OnExtractorDestroy(Action<ItemDuplicatorController> orig, ItemDuplicatorController self)
        {
            // The entry is removed before the original runs, so destroyed controllers do not stay
            // in the map. With no entry, the owner is null.
            extractorVictims.TryGetValue(self, out CharacterMaster victim);
            extractorVictims.Remove(self);
            // Its drops go to its victim.
            using (new Scope(Source.SolusExtractor, victim))
                orig(self);
        }

        private static void OnDrifterSalvage(Action<EntityStates.Drifter.Salvage> orig, EntityStates.Drifter.Salvage self)
        {
            using (new Scope(Source.Drifter, MasterOf(self)))
                orig(self);
        }

        /// <summary>
        /// Null when the state has no outer object or the outer object has no CharacterBody.
        /// </summary>
        private static CharacterMaster MasterOf(EntityState state) => state.outer && state.outer.TryGetComponent(out CharacterBody body) ? body.master : null;

        private static void OnTinkerTransmute(Action<TinkerProjectile, GameObject> orig, TinkerProjectile self, GameObject target)
        {
            CharacterMaster owner = null;
            if (self.TryGetComponent(out ProjectileController pc) && pc.owner && pc.owner.TryGetComponent(out CharacterBody body))
                owner = body.master;
            using (new Scope(Source.Drifter, owner))
                orig(self, target);
        }

        private static void OnJunkDroneDrop(Action<EntityStates.Drone.DroneJunk.Surprise, UnityEngine.Vector3> orig, EntityStates.Drone.DroneJunk.Surprise self, UnityEngine.Vector3 velocity)
        {
            using (new Scope(Source.JunkDrone, MasterOf(self)))
                orig(self, velocity);
        }

        private static void OnHoardDestroy(Action<EntityStates.Drifter.Hoard.Destroy> orig, EntityStates.Drifter.Hoard.Destroy self)
        {
            // The hoard's extra drops are kept out of the Unknown fallback.
            using (new Scope(Source.Ignored, null))
                orig(self);
        }

        private static void OnChefDrop(Action<CookingToIdle> orig, CookingToIdle self)
        {
            using (new Scope(Source.WanderingChef, OwnerOf(self.outer ? self.outer.gameObject : null)))
                orig(self);
        }

        private static void OnBossRewards(Action<BossGroup> orig, BossGroup self)
        {
            // No owner is set, so Distributor gets only the source for these rewards.
            using (new Scope(Source.Boss, null))
                orig(self);
        }

        private static void OnWakeRewards(Action<WakeController, int> orig, WakeController self, int killed)
        {
            using (new Scope(Source.Wake, null))
                orig(self, killed);
        }

        private static void OnAltarZoneRewards(Action<SpawnAltarZoneController> orig, SpawnAltarZoneController self)
        {
            using (new Scope(Source.TotemOfSacrifice, null))
                orig(self);
        }

        private static void OnPickerCreatePickup(Action<PickupPickerController, UniquePickup> orig, PickupPickerController self, UniquePickup pickup)
        {
            // A choice is given directly only when the feature is on and this is the server.
            // GiveChoice receives the prompt's current participant, the pickup, the position and
            // the chest it came from.
            if (Settings.Enabled && Settings.AutoPickupChoices && NetworkServer.active)
            {
                // Reset before the attempt, so HandedOver reflects only this call.
                Distributor.HandedOver = false;
                try
                {
                    NetworkUIPromptController prompt = self.GetComponent<NetworkUIPromptController>();
                    if (prompt && Distributor.GiveChoice(prompt.currentParticipantMaster, pickup, self.transform.position, self.chestGeneratedFrom))
                        return;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    // If the pickup was already handed over before the exception, the original is
                    // skipped so the pickup is not also created.
                    if (Distributor.HandedOver)
                        return;
                }
            }
            // The fallback runs under an Ignored scope, so the resulting droplet is not routed
            // again as Unknown.
            using (new Scope(Source.Ignored, null))
                orig(self, pickup);
        }

        private static void OnPickupOrbEffectEnable(Action<PickupTakenOrbEffect> orig, PickupTakenOrbEffect self)
        {
            // The original runs first, so the effect is set up before the icon swapper attaches.
            orig(self);
            CubeIconSwapper.Attach(self);
        }
        /// <summary>The master who last interacted with an object, or null.</summary>
        private static CharacterMaster OwnerOf(GameObject go) =>
            go && interactors.TryGetValue(go, out CharacterMaster m) ? m : null;

        private static void OnPerformInteraction(Action<Interactor, GameObject> orig, Interactor self, GameObject target)
        {
            // On clients, or with no target, the call passes through and nothing is recorded.
            if (!NetworkServer.active || !target)
            {
                orig(self, target);
                return;
            }
            // The previous owner is kept so a failed interaction can restore it. For example, if A
            // opened a chest and B's use of it fails, the entry goes back to A. A body-less
            // interactor records null.
            bool had = interactors.TryGetValue(target, out CharacterMaster saved);
            CharacterBody body = self.GetComponent<CharacterBody>();
            interactors[target] = body ? body.master : null;
            // The flag is cleared right before the original, so only this interaction's success
            // event can set it.
            interactionSucceeded = false;
            orig(self, target);
            if (!interactionSucceeded)
            {
                if (had)
                    interactors[target] = saved;
                else
                    interactors.Remove(target);
            }
        }

        /// <summary>
        /// Runs for every droplet, so the source and owner are read from whatever scope is open at
        /// this moment. A pending Sonorous flag overrides the scope. With no scope, the droplet is
        /// treated as Unknown only when that mode is not Disabled; otherwise it stays None and is left
        /// alone.
        /// </summary>
        private static void OnCreatePickupDroplet(Action<GenericPickupController.CreatePickupInfo, UnityEngine.Vector3, UnityEngine.Vector3> orig, GenericPickupController.CreatePickupInfo info, UnityEngine.Vector3 position, UnityEngine.Vector3 velocity)
        {
            // Copied at the moment the droplet is created, so whatever scope is innermost at this
            // point decides its source and owner.
            Source source = ctxSource;
            CharacterMaster sourceOwner = ctxOwner;
            if (sonorousNext)
            {
                // It will always use sonorous.
                sonorousNext = false;
                source = Source.SonorousWhispers;
                sourceOwner = deathAttacker;
            }
            else if (source == Source.None && Settings.ModeFor(Source.Unknown) != DistributionMode.Disabled)
            {
                source = Source.Unknown;
            }

            // While Distributor.SpawningOwnDroplet is set, droplets go straight to the original,
            // so a droplet Distributor spawns itself is not routed a second time.
            if (source != Source.None && !Distributor.SpawningOwnDroplet && Settings.Enabled && NetworkServer.active)
            {
                Distributor.HandedOver = false;
                try
                {
                    if (Distributor.TryDistribute(source, sourceOwner, info, position))
                        return;
                }
                catch (Exception ex)
                {
                    // Errors are logged. If Distributor had already handed the drop over,
                    // returning here avoids also spawning the normal droplet.
                    Log.Error(ex);
                    if (Distributor.HandedOver)
                        return;
                }
            }
            // Reached when there is no source, distribution is off or declined, or it failed
            // before handing over; the game then spawns the droplet normally.
            orig(info, position, velocity);
        }
    }
}
