/*
 * Shared support for a BepInEx mod. It provides logging with a verbosity switch and once-per-key
 * suppression, and runtime detours onto game methods found by name through reflection. It builds
 * an optional Risk Of Options page only when that plugin is loaded. It also runs item-transfer
 * orbs that show a pickup's flight before a delivery callback runs. HookUtil.Add turns a missing
 * game method into a logged warning and a false result, and keeps each Hook so DisposeAll can
 * remove them. ItemFlight.Launch puts an orb in a shared in-flight list, and the orb's arrival,
 * FlushAll and a failed start all end in Arrive, whose done flag makes a second call for the same
 * orb do nothing.
 */
#pragma warning disable CS0436
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Skills;
using RoR2.Orbs;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;

namespace Brateria.Shared
{
    // ------------------------------------------------------------------ logging

    internal static class Log
    {
        /// <summary>
        /// Null until Init runs; every method below calls through ?. so messages sent before Init
        /// are dropped without error.
        /// </summary>
        static BepInEx.Logging.ManualLogSource source;
        /// <summary>
        /// Keys already reported by ErrorOnce or WarnOnce; nothing here removes entries, so each
        /// key is reported once for the life of the process.
        /// </summary>
        static readonly HashSet<string> logged = new HashSet<string>();

        internal static void Init(BepInEx.Logging.ManualLogSource logger) { source = logger; }

        /// <summary>
        /// Assigned by the caller to read a verbosity setting; while it stays null, Verbose is
        /// false and Debug prints nothing.
        /// </summary>
        internal static Func<bool> IsVerbose = null;
        internal static bool Verbose { get { return IsVerbose != null && IsVerbose(); } }

        internal static void Info(object message) { source?.LogInfo(message); }
        internal static void Warn(object message) { source?.LogWarning(message); }
        internal static void Error(object message) { source?.LogError(message); }

        /// <summary>
        /// Verbose output goes out at Info level, not Debug level, so it shows without changing
        /// BepInEx log filters.
        /// </summary>
        internal static void Debug(object message) { if (Verbose) source?.LogInfo(message); }

        /// <summary>
        /// HashSet.Add returns false for a key already seen, and &amp;&amp; then skips Emit, so the
        /// result says whether this call logged: ErrorOnce("x", m) twice gives true, then false.
        /// </summary>
        internal static bool ErrorOnce(string key, object message) { return logged.Add(key) && Emit(true, key, message); }
        internal static bool WarnOnce(string key, object message) { return logged.Add(key) && Emit(false, key, message); }

        /// <summary>
        /// Returns true only so it can sit on the right of &amp;&amp; in ErrorOnce and WarnOnce.
        /// </summary>
        static bool Emit(bool error, string key, object message)
        {
            if (error) source?.LogError(message); else source?.LogWarning(message);
            return true;
        }
    }

    // ------------------------------------------------------------------ hooks

    internal static class HookUtil
    {
        /// <summary>
        /// Every Hook created by Add is kept here; a MonoMod Hook applies when constructed and
        /// stays applied until disposed.
        /// </summary>
        static readonly List<Hook> hooks = new List<Hook>();

        /// <summary>
        /// Resolves the game method, then the static handler by name, then detours one onto the
        /// other; returns true only when the Hook was created, and a false result leaves nothing
        /// applied.
        /// </summary>
        internal static bool Add(GameMethod method, Type handlerType, string handler)
        {
            MethodInfo target = method.Find();
            // A missing target is only a warning because a game update can remove or rename
            // members; a missing handler is an error in the mod itself.
            if (target == null) { Log.Warn($"{method} not found (game updated?). The feature using it is disabled."); return false; }

            MethodInfo detour = handlerType.GetMethod(handler, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (detour == null) { Log.Error($"Hook handler {handlerType.Name}.{handler} not found (mod bug). {method} is not hooked."); return false; }

            try { hooks.Add(new Hook(target, detour)); return true; }
            catch (Exception ex) { Log.Error($"Failed to hook {method}: {ex}"); return false; }
        }

        internal static void DisposeAll()
        {
            // Clearing after disposal lets Add build a fresh set later without disposing the old
            // hooks a second time.
            foreach (Hook hook in hooks) hook.Dispose();
            hooks.Clear();
        }
    }

    // ------------------------------------------------------------------ game refs

    // Internals of the game we reach by name.
    internal abstract class GameMember
    {
        /// <summary>
        /// Static and instance members of any visibility, so private game internals can be reached.
        /// </summary>
        internal const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        internal readonly Type Type;
        internal readonly string Name;

        protected GameMember(Type type, string name) { Type = type; Name = name; }

        /// <summary>
        /// Returns null when the outer type has no nested type of that name.
        /// </summary>
        internal static Type Nested(Type outer, string name)
        {
            return outer.GetNestedType(name, BindingFlags.NonPublic | BindingFlags.Public);
        }

        /// <summary>
        /// Used in log messages and stays readable when Type is null.
        /// </summary>
        public override string ToString() => (Type?.Name ?? "<missing type>") + "." + Name;
        internal abstract MemberInfo FindMember();
    }

    internal sealed class GameMethod : GameMember
    {
        internal readonly Type[] Args;

        internal GameMethod(Type type, string name, params Type[] args) : base(type, name) { Args = args; }

        // Null if the game no longer has it
        internal MethodInfo Find()
        {
            // Args selects the overload: an empty array matches only a parameterless method, so
            // UpdateDynamicBones below needs a single float; a null Type or any reflection
            // exception gives null.
            try { return Type?.GetMethod(Name, Any, null, Args, null); }
            catch (Exception) { return null; }
        }

        internal override MemberInfo FindMember() { return Find(); }
    }

    internal sealed class GameField : GameMember
    {
        internal GameField(Type type, string name) : base(type, name) { }

        internal FieldInfo Find()
        {
            // Same contract as GameMethod.Find: null on a missing type, a missing field or a
            // reflection exception.
            try { return Type?.GetField(Name, Any); }
            catch (Exception) { return null; }
        }

        internal override MemberInfo FindMember() { return Find(); }
    }

    internal sealed class GameProperty : GameMember
    {
        internal GameProperty(Type type, string name) : base(type, name) { }

        internal PropertyInfo Find()
        {
            try { return Type?.GetProperty(Name, Any); }
            catch (Exception) { return null; }
        }

        internal override MemberInfo FindMember() { return Find(); }
    }

    internal static class SharedGameMembers
    {
        /// <summary>
        /// ItemFlight reads this field with a null instance, so it is used as a static field.
        /// </summary>
        internal static readonly GameField PickupTransferOrb_orbEffectPrefab = new GameField(typeof(PickupTransferOrb), "orbEffectPrefab");

        internal static readonly GameMethod DynamicBone_SetupParticles = new GameMethod(typeof(DynamicBone), "SetupParticles");
        internal static readonly GameMethod DynamicBone_InitTransforms = new GameMethod(typeof(DynamicBone), "InitTransforms");
        internal static readonly GameMethod DynamicBone_ResetParticlesPosition = new GameMethod(typeof(DynamicBone), "ResetParticlesPosition");
        internal static readonly GameMethod DynamicBone_UpdateDynamicBones = new GameMethod(typeof(DynamicBone), "UpdateDynamicBones", typeof(float));
    }

    // ------------------------------------------------------------------ settings page

    internal static class RooPage
    {
        /// <summary>
        /// Key under which the BepInEx chainloader lists the Risk Of Options plugin.
        /// </summary>
        internal const string GUID = "com.rune580.riskofoptions";

        // Build a page but with try-catch; do nothing if absent.
        internal static void TryRegister(Action register)
        {
            // Checked before register runs, so no Risk Of Options type is touched when the plugin
            // is absent; an exception inside register is logged and may leave the page partly
            // built.
            if (!Chainloader.PluginInfos.ContainsKey(GUID)) return;
            try { register(); }
            catch (Exception e) { Log.Error("Risk Of Options page failed: " + e); }
        }
    }

    internal static class RooHelper
    {
        // description and icon of the mod's page
        internal static void Page(string description, string pluginFolder)
        {
            ModSettingsManager.SetModDescription(description);

            // The icon is optional: LoadIcon gives null for a missing or undecodable file and
            // Unity's bool test skips SetModIcon.
            Sprite icon = LoadIcon(Path.Combine(pluginFolder, "icon.png"));
            if (icon) ModSettingsManager.SetModIcon(icon);
        }

        internal static void CheckBox(ConfigEntry<bool> entry, BaseOptionConfig.IsDisabledDelegate disabled = null)
        {
            ModSettingsManager.AddOption(new CheckBoxOption(entry, new CheckBoxConfig { checkIfDisabled = disabled }));
        }

        internal static void Choice(ConfigEntryBase entry, BaseOptionConfig.IsDisabledDelegate disabled = null)
        {
            ModSettingsManager.AddOption(new ChoiceOption(entry, new ChoiceConfig { checkIfDisabled = disabled }));
        }

        internal static void Key(ConfigEntry<KeyboardShortcut> entry)
        {
            ModSettingsManager.AddOption(new KeyBindOption(entry));
        }

        internal static void IntSlider(ConfigEntry<int> entry, int min, int max, string format = "{0}", BaseOptionConfig.IsDisabledDelegate disabled = null)
        {
            ModSettingsManager.AddOption(new IntSliderOption(entry, new IntSliderConfig { min = min, max = max, formatString = format, checkIfDisabled = disabled }));
        }

        internal static void Slider(ConfigEntry<float> entry, float min, float max, float step, string format, BaseOptionConfig.IsDisabledDelegate disabled = null)
        {
            // step is the slider increment, and format is the display format of the shown value.
            ModSettingsManager.AddOption(new StepSliderOption(entry, new StepSliderConfig { min = min, max = max, increment = step, FormatString = format, checkIfDisabled = disabled }));
        }

        // On submit or focus lost, whichever comes first.
        internal static void Text(ConfigEntry<string> entry, BaseOptionConfig.IsDisabledDelegate disabled = null)
        {
            ModSettingsManager.AddOption(new StringInputFieldOption(entry,
                new InputFieldConfig { submitOn = InputFieldConfig.SubmitEnum.OnExitOrSubmit, checkIfDisabled = disabled }));
        }

        /// <summary>
        /// The 2x2 texture is a placeholder that LoadImage resizes to the image's real size; the
        /// sprite covers the whole image with a centred pivot, and file read exceptions reach the
        /// caller.
        /// </summary>
        static Sprite LoadIcon(string path)
        {
            if (!File.Exists(path)) return null;
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(File.ReadAllBytes(path))) return null;
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
    }

    // ------------------------------------------------------------------ item orb

    internal sealed class ItemFlightOrb : ItemTransferOrb
    {
        /// <summary>
        /// Called with the EffectData just before it is spawned, letting the caller add fields such
        /// as a cube marker.
        /// </summary>
        internal Action<EffectData> decorate;
        /// <summary>
        /// Run once by ItemFlight.Arrive, with true when delivery is forced by FlushAll.
        /// </summary>
        internal Action<bool> deliver;
        /// <summary>
        /// Set by ItemFlight.Arrive before delivery; while true, further Arrive calls for this orb
        /// return at once.
        /// </summary>
        internal bool done;
        /// <summary>
        /// Left at none, the orb never uses the pickup effect and takes the fallback path in Begin.
        /// </summary>
        internal PickupIndex iconPickup = PickupIndex.none;

        public override void Begin()
        {
            // The pickup effect is used only when an icon pickup is set and the prefab could be
            // read.
            GameObject effect = iconPickup.isValid
                ? ItemFlight.PickupOrbEffect
                : null;

            if (!effect)
            {
                // Kept as a fallback for if the orb effect prefab was moved
                if (itemIndex != ItemIndex.None) base.Begin();
                else duration = travelDuration;
                return;
            }

            duration = travelDuration;
            // No target to fly toward means no visual; duration is already set so timing is
            // unchanged.
            if (!target && !orbEffectTargetObjectOverride) return;

            EffectData data = new EffectData
            {
                origin = origin,
                genericFloat = duration,
                genericUInt = Util.IntToUintPlusOne(iconPickup.value)
            };

            // A networked object reference is used when set and takes precedence over the hurt box
            // target.
            if (orbEffectTargetObjectOverride) data.SetNetworkedObjectReference(orbEffectTargetObjectOverride.gameObject);
            else data.SetHurtBoxReference(target);

            decorate?.Invoke(data);
            // The final true asks EffectManager to transmit the effect to clients as well.
            EffectManager.SpawnEffect(effect, data, true);
        }

        public override void OnArrival()
        {
            // A normal arrival is never a stage end, so deliver receives false here.
            ItemFlight.Arrive(this, false);
        }
    }

    // ------------------------------------------------------------------ item flight

    internal static class ItemFlight
    {
        /// <summary>
        /// Orbs launched with animation and not yet delivered; Arrive removes them, FlushAll
        /// empties it.
        /// </summary>
        static readonly List<ItemFlightOrb> inFlight = new List<ItemFlightOrb>(64);

        internal static Vector3 DropPoint(CharacterBody body, Vector3 fallback)
        {
            // 1.5 units above the feet when the body exists, otherwise the caller's fallback.
            return body ? body.footPosition + Vector3.up * 1.5f : fallback;
        }

        /// <summary>
        /// Resolved once when ItemFlight is first used; null when the game no longer has the field.
        /// </summary>
        static readonly FieldInfo pickupOrbEffectField = SharedGameMembers.PickupTransferOrb_orbEffectPrefab.Find();

        internal static bool PickupOrbEffectFound => pickupOrbEffectField != null;

        static GameObject pickupOrbEffect;
        internal static GameObject PickupOrbEffect
        {
            get
            {
                // Read lazily and re-read when the cached object is missing or destroyed, since
                // Unity's bool test treats destroyed objects as false.
                if (!pickupOrbEffect && pickupOrbEffectField != null)
                    pickupOrbEffect = pickupOrbEffectField.GetValue(null) as GameObject;
                return pickupOrbEffect;
            }
        }

        /// <summary>
        /// deliver is stored first so every path below can end in Arrive. Without animation or
        /// without an OrbManager the item is delivered at once; without a recipient body the orb
        /// gets no target and Begin draws nothing.
        /// </summary>
        internal static void Launch(ItemFlightOrb orb, CharacterMaster recipient, float travelTime, bool animate, Action<bool> deliver)
        {
            orb.deliver = deliver;

            if (!animate || !OrbManager.instance)
            {
                Arrive(orb, false);
                return;
            }

            orb.travelDuration = travelTime;
            CharacterBody body = recipient ? recipient.GetBody() : null;
            if (body)
            {
                if (body.mainHurtBox) orb.target = body.mainHurtBox;
                else orb.orbEffectTargetObjectOverride = body.networkIdentity;
            }

            // Added before AddOrb so that, if AddOrb throws, Arrive still finds and removes it
            // while delivering at once.
            inFlight.Add(orb);
            try { OrbManager.instance.AddOrb(orb); }
            catch (Exception e)
            {
                Log.Error("Item orb failed to start, delivering at once: " + e);
                Arrive(orb, false);
            }
        }

        // Deliver every orb still in flight, e.g. when the stage ends
        internal static void FlushAll()
        {
            if (inFlight.Count == 0) return;
            // Copied and cleared first because Arrive also edits inFlight and a deliver callback
            // may launch new orbs; the loop delivers the most recently launched orb first.
            ItemFlightOrb[] now = inFlight.ToArray();
            inFlight.Clear();
            for (int i = now.Length - 1; i >= 0; i--)
                Arrive(now[i], true);
        }

        internal static void Arrive(ItemFlightOrb orb, bool stageEnding)
        {
            // done is set before deliver runs, so a second call during or after delivery returns
            // at once.
            if (orb.done) return;
            orb.done = true;

            int i = inFlight.IndexOf(orb);
            // Swap-remove: the last entry fills the hole, so removing a from [a, b, c] leaves [c,
            // b]; order in inFlight is not kept.
            if (i >= 0) { inFlight[i] = inFlight[inFlight.Count - 1]; inFlight.RemoveAt(inFlight.Count - 1); }

            // A failing deliver is logged and not rethrown, and the orb stays marked done.
            try { orb.deliver?.Invoke(stageEnding); }
            catch (Exception e) { Log.Error("Item delivery failed: " + e); }
        }
    }
}
