// The host's part for the tests: the plugin is loaded once, as the start loads it, over a config
// file of the older layout; each test then begins a new run with the settings at their defaults.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using AutoLootDistribution;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoLootDistribution.Tests;

internal static class Game
{
    static readonly StringWriter log = new();
    public static readonly string ConfigPath;
    public static readonly string OldConfig, LoadLog, LoadConfig;
    public static readonly (string key, DistributionMode mode)[] LoadModes;
    public static readonly FallbackMode LoadFallback;

    static Game()
    {
        Console.SetOut(log);
        Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        ConfigPath = Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg");
        Directory.CreateDirectory(Paths.ConfigPath);
        OldConfig = "[4. Sources]\nChests = Nearest\nPrintersScrappersShops = Random\nKeep = 1\n\n" +
                    "[6. Fallbacks]\nChestsFallback = Random\nBossFallback = RoundRobin\nMonsterFallback = Random\nOtherFallback = Disabled\n\n" +
                    "[1. General]\nVerboseLogging = false\n\n[2. Delivery]\nDuplicatorSkipsHexAndKeyItems = true\n\n" +
                    "[4.6 Sources - Unknown]\nUnknownSources = Nearest\n";
        File.WriteAllText(ConfigPath, OldConfig);
        NetworkServer.active = true;
        Chainloader.LoadPlugins(typeof(RiskOfOptions.RiskOfOptionsPlugin).Assembly, typeof(Plugin).Assembly);
        RoR2Application.Load();
        LoadLog = log.ToString();
        LoadConfig = ConfigText;
        LoadModes = Settings.Sources.Select(s => (s.key, s.mode.Value)).ToArray();
        LoadFallback = Settings.fallback.Value;
    }

    public static string Log => log.ToString();
    public static string ConfigText => File.ReadAllText(ConfigPath);
    public static void ClearLog() => log.GetStringBuilder().Clear();

    /// <summary>A new run of this many players on its first stage, settings at their defaults.</summary>
    public static Run Start(int players = 2)
    {
        foreach (var f in typeof(Settings).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            if (f.GetValue(null) is ConfigEntryBase entry) entry.BoxedValue = entry.DefaultValue;
        foreach (var s in Settings.Sources) s.mode.Value = s.defaultMode;
        if (Run.instance) UnityEngine.Object.Destroy(Run.instance.gameObject);
        var run = new GameObject("Run").AddComponent<Run>();
        for (var i = 1; i <= players; i++) run.AddPlayer("P" + i);
        run.AdvanceStage();
        ClearLog();
        return run;
    }

    public static ItemIndex Item(string name) => ItemCatalog.FindItemIndex(name);

    public static UniquePickup Pickup(string name, bool temp = false) => new()
    {
        pickupIndex = PickupCatalog.FindPickupIndex(Item(name)), isTempItem = temp, decayValue = temp ? 1f : 0f
    };

    /// <summary>An object of the game at a place, with the item it gives.</summary>
    public static T Spawn<T>(string name, string item, float x = 30) where T : InteractableBehaviour =>
        (T)Spawn(typeof(T), name, item, x);

    public static InteractableBehaviour Spawn(Type type, string name, string item, float x = 30)
    {
        var go = new GameObject(name + "(Clone)");
        go.transform.position = new Vector3(x, 0, 0);
        var behaviour = (InteractableBehaviour)go.AddComponent(type);
        behaviour.pickup = Pickup(item);
        return behaviour;
    }

    /// <summary>Every source Disabled but the one named by its setting key, set to this mode.</summary>
    public static void OnlySource(string key, DistributionMode mode = DistributionMode.Owner)
    {
        foreach (var s in Settings.Sources) s.mode.Value = s.key == key ? mode : DistributionMode.Disabled;
    }

    /// <summary>A minion of this master, with a body.</summary>
    public static CharacterMaster Minion(CharacterMaster owner, string name = "Drone")
    {
        var minion = new GameObject(name).AddComponent<CharacterMaster>();
        minion.minionOwnership.ownerMaster = owner;
        minion.SpawnBody(new Vector3(5, 0, 5));
        return minion;
    }

    /// <summary>All the items a player holds.</summary>
    public static int Held(CharacterMaster player) =>
        Enumerable.Range(0, ItemCatalog.itemCount).Sum(i => player.inventory.GetItemCountEffective((ItemIndex)i));

    /// <summary>A droplet of no known source, such as a game event's, at a place.</summary>
    public static void Droplet(UniquePickup pickup, float x = 30, bool recycled = false) =>
        PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, recycled = recycled },
            new Vector3(x, 0, 0), Vector3.zero);

    public static void Use(CharacterMaster player, Component target) =>
        player.GetBody().GetComponent<Interactor>().PerformInteraction(target.gameObject);

    public static void Frames(int count = 100)
    {
        for (var i = 0; i < count; i++) Time.RunFrame();
    }

    public static int Count(CharacterMaster player, string item) => player.inventory.GetItemCountEffective(Item(item));

    public static GenericPickupController[] Ground() => UnityEngine.Object.FindObjectsOfType<GenericPickupController>();

    public static DamageReport Kill(CharacterMaster killer)
    {
        var victim = new GameObject("Lemurian").AddComponent<CharacterMaster>().SpawnBody(new Vector3(40, 0, 0));
        return new DamageReport { attackerMaster = killer, victimBody = victim };
    }
}
