// The start: the host's part (BepInEx's chainloader and the game, both stand-ins from stubs/) and
// no more. The plugin loads with Risk of Options beside it, the game loads, a run with two players
// begins its first stage, one player opens a chest and the frames run until the item has landed.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
NetworkServer.active = true;
Chainloader.LoadPlugins(typeof(RiskOfOptions.RiskOfOptionsPlugin).Assembly, typeof(AutoLootDistribution.Plugin).Assembly);
RoR2Application.Load();

var run = new GameObject("Run").AddComponent<Run>();
run.AddPlayer("Alice");
var bob = run.AddPlayer("Bob");
run.AdvanceStage();

var chest = new GameObject("Chest1(Clone)");
chest.transform.position = new Vector3(20, 0, 10);
chest.AddComponent<ChestBehavior>().pickup = new UniquePickup { pickupIndex = PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex("Syringe")) };
Console.WriteLine("Bob opens a chest.");
bob.GetBody().GetComponent<Interactor>().PerformInteraction(chest);
for (var frame = 0; frame < 100; frame++) Time.RunFrame();

foreach (var player in run.players)
{
    var held = Enumerable.Range(0, ItemCatalog.itemCount).Select(i => ItemCatalog.GetItemDef((ItemIndex)i))
        .Where(item => player.inventory.GetItemCountEffective(item.itemIndex) > 0)
        .Select(item => $"{Language.GetString(item.nameToken, "en")} x{player.inventory.GetItemCountEffective(item.itemIndex)}");
    Console.WriteLine($"{player.name} holds: {string.Join(", ", held.DefaultIfEmpty("nothing"))}");
}
Console.WriteLine($"On the ground: {UnityEngine.Object.FindObjectsOfType<GenericPickupController>().Length} pickup(s).");
