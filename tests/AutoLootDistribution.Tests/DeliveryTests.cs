/*
 * Checks how loot reaches players. It covers which player each source's DistributionMode picks,
 * the fallback when a mode finds nobody, flight timing and chat notices, and temporary and rental
 * flags. It also covers printed and recycled items, dead, disconnected and leaving players,
 * flights cut off by a stage change, and the Substandard Duplicator's copies. Each test spawns and
 * opens chests or drops droplets through Game, runs frames so flights land, then counts what each
 * player holds and what lies on the ground.
 */
using System.Linq;
using EntityStates.Drifter.Hoard;
using RoR2;
using UnityEngine;
using Xunit;

namespace AutoLootDistribution.Tests;

public class DeliveryTests
{
    /// <summary>
    /// The last two values are held counts per player. Player 1 starts with a Hoof, so RoundRobin
    /// splits two syringes to [1, 2] and Balanced evens the Wake's three to [2, 2]. Nearest sends
    /// both altar rewards to player 1, who stands on the drop point, giving [0, 3]; -1 skips the
    /// order check for Random.
    /// </summary>
    [Theory]
    [InlineData("BossRewards", DistributionMode.RoundRobin, 1, 2)]
    [InlineData("TheWake", DistributionMode.Balanced, 2, 2)]
    [InlineData("TotemOfSacrifice", DistributionMode.Nearest, 0, 3)]
    [InlineData("UnknownSources", DistributionMode.Random, -1, -1)]
    public void LootWithNoOwnerGoesByTheModeOfItsSource(string source, DistributionMode mode, int first, int second)
    {
        var run = Game.Start();
        Game.OnlySource(source, mode);
        run.players[1].inventory.GiveItemPermanent(Game.Item("Hoof"), 1);
        var at = new GameObject("Reward");
        at.transform.position = run.players[1].GetBody().footPosition;
        var syringe = Game.Pickup("Syringe");
        switch (source)
        {
            case "BossRewards": at.AddComponent<BossGroup>().pickup = syringe; at.GetComponent<BossGroup>().DropRewards(); break;
            case "TheWake": at.AddComponent<WakeController>().pickup = syringe; at.GetComponent<WakeController>().DropShamanRewards(3); break;
            case "TotemOfSacrifice":
                var altar = at.AddComponent<SpawnAltarZoneController>();
                altar.pickup = syringe;
                altar.rewardCount = 2;
                altar.DropItems();
                break;
            default: Game.Droplet(syringe); Game.Droplet(syringe); break;
        }
        Game.Frames();

        Assert.Empty(Game.Ground());
        // The Wake drops three syringes where the others drop two, so one is subtracted to compare
        // every case against the same total of three.
        Assert.Equal(3, run.players.Sum(Game.Held) - (source == "TheWake" ? 1 : 0));
        if (first >= 0) Assert.Equal([first, second], run.players.Select(Game.Held));
    }

    [Fact]
    public void TheFallbackServesASourceWhoseModeFindsNobody()
    {
        var run = Game.Start();
        Settings.allowDead.Value = false;
        Settings.fallback.Value = FallbackMode.Nearest;
        var chest = Game.Spawn<ChestBehavior>("Chest1", "Syringe");
        // Player 1 opens the chest and gets the first syringe. Once player 1 is dead and dead
        // players are barred, the second drop finds nobody by the chest's mode, and the Nearest
        // fallback hands it to player 0.
        Game.Use(run.players[1], chest);
        run.players[1].GetBody().healthComponent.alive = false;
        chest.ItemDrop();
        Game.Frames();

        Assert.Equal([1, 1], run.players.Select(p => Game.Count(p, "Syringe")));
    }

    [Fact]
    public void HoardDropsAndDropletsOfNoKnownSourceWhileUnknownIsDisabledAreLeftAlone()
    {
        var run = Game.Start();
        Settings.fallback.Value = FallbackMode.Nearest;
        // This droplet falls before the source is set. It and the hoard's three drops all stay on
        // the ground, although a Nearest fallback is set.
        Game.Droplet(Game.Pickup("Syringe"));
        Game.OnlySource("UnknownSources", DistributionMode.Nearest);
        EntityStateMachine.On(new GameObject("Hoard")).SetNextState(new Destroy { count = 3 });
        Game.Frames();

        Assert.Equal(4, Game.Ground().Length);
        Assert.All(run.players, p => Assert.Equal(0, Game.Held(p)));
    }

    [Fact]
    public void TheItemFliesForTheAnimationDurationOrComesAtOnce()
    {
        var run = Game.Start();
        var player = run.players[1];
        Settings.travelTime.Value = 0.5f;
        Game.Use(player, Game.Spawn<ChestBehavior>("Chest1", "Syringe"));
        // Twenty frames fall short of the half-second flight and thirty cover it, after which the
        // chat line is in the log.
        Game.Frames(20);
        Assert.Equal(0, Game.Count(player, "Syringe"));
        Game.Frames(10);
        Assert.Equal(1, Game.Count(player, "Syringe"));
        Assert.Contains("[Chat] P2 picked up Soldier's Syringe", Game.Log);

        Settings.animation.Value = false;
        // With the animation off, the item arrives during Use itself, with no frames run.
        Game.Use(player, Game.Spawn<ChestBehavior>("Chest1", "Syringe"));
        Assert.Equal(2, Game.Count(player, "Syringe"));
    }

    [Fact]
    public void WithoutNotificationTheItemGoesStraightIntoTheInventory()
    {
        var run = Game.Start();
        var player = run.players[1];
        player.inventory.GiveItemPermanent(Game.Item("SubstandardDuplicator"), 1);
        Settings.notify.Value = false;
        // With notification off, no chat line is logged. With it on, the second delivery leaves
        // two permanent Syringes plus one temporary one and logs the chat line.
        Game.Use(player, Game.Spawn<ChestBehavior>("Chest1", "Syringe"));
        Game.Frames();
        Assert.Equal(1, Game.Count(player, "Syringe"));
        Assert.DoesNotContain("[Chat]", Game.Log);

        Settings.notify.Value = true;
        Game.Use(player, Game.Spawn<ChestBehavior>("Chest1", "Syringe"));
        Game.Frames();
        Assert.Equal(2, player.inventory.GetItemCountPermanent(Game.Item("Syringe")));
        Assert.Equal(1, player.inventory.GetItemCountTemp(Game.Item("Syringe")));
        Assert.Contains("[Chat] P2 picked up Soldier's Syringe", Game.Log);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TempAndRentalItemsStaySo(bool notify)
    {
        var run = Game.Start(1);
        var player = run.players[0];
        Settings.notify.Value = notify;
        Game.OnlySource("UnknownSources", DistributionMode.Nearest);
        // Temporary and rental flags must survive delivery whether or not notification is on.
        Game.Droplet(Game.Pickup("Syringe", temp: true));
        Game.Droplet(Game.Pickup("Hoof") with { isRental = true });
        Game.Frames();

        Assert.Equal(1, player.inventory.GetItemCountTemp(Game.Item("Syringe")));
        Assert.Equal(1, player.inventory.GetItemCountRented(Game.Item("Hoof")));
        Assert.Equal(2, Game.Held(player));
    }

    [Fact]
    public void APrintedItemReplacesTheHeldItemOfItsGroupAndJustDropItemsIsTold()
    {
        var run = Game.Start();
        var player = run.players[1];
        player.inventory.GiveItemPermanent(Game.Item("SteadyHand"), 2);
        var printer = Game.Spawn<ShopTerminalBehavior>("Duplicator", "ShakyHand");
        // The printer's ShakyHand takes the place of both held SteadyHands. JustDropItems is
        // logged with duplicated set for the print and recycled set for the recycled droplet.
        printer.printer = true;
        Game.Use(player, printer);
        Game.OnlySource("UnknownSources", DistributionMode.Nearest);
        Game.Droplet(Game.Pickup("Syringe"), recycled: true);
        Game.Frames();

        Assert.Equal(0, Game.Count(player, "SteadyHand"));
        Assert.Equal(1, Game.Count(player, "ShakyHand"));
        Assert.Contains("[Info   :JustDropItems] P2 was granted ShakyHand (recycled False, duplicated True)", Game.Log);
        Assert.Contains("[Info   :JustDropItems] P2 was granted Syringe (recycled True, duplicated False)", Game.Log);
    }

    [Fact]
    public void DeadAndDisconnectedPlayersReceiveAsTheSettingsSay()
    {
        var run = Game.Start();
        Game.OnlySource("UnknownSources", DistributionMode.RoundRobin);
        // RoundRobin with player 0 dead: dead players are allowed by default, so two syringes
        // split [1, 1]. With dead players barred, both go to player 1, giving [1, 3]. With dead
        // allowed again but player 0 disconnected, it is skipped once more, giving [1, 4].
        run.players[0].GetBody().healthComponent.alive = false;
        Game.Droplet(Game.Pickup("Syringe"));
        Game.Droplet(Game.Pickup("Syringe"));
        Game.Frames();
        Assert.Equal([1, 1], run.players.Select(Game.Held));

        Settings.allowDead.Value = false;
        Game.Droplet(Game.Pickup("Syringe"));
        Game.Droplet(Game.Pickup("Syringe"));
        Game.Frames();
        Assert.Equal([1, 3], run.players.Select(Game.Held));

        Settings.allowDead.Value = true;
        run.players[0].playerCharacterMasterController.isConnected = false;
        Game.Droplet(Game.Pickup("Syringe"));
        Game.Frames();
        Assert.Equal([1, 4], run.players.Select(Game.Held));
    }

    [Fact]
    public void LootWhosePlayerLeftInFlightDropsWhereTheyStood()
    {
        var run = Game.Start();
        Settings.fallback.Value = FallbackMode.Nearest;
        var leaver = run.players[1];
        // This spot is taken before the leaver's game object is destroyed mid-flight; the syringe
        // must land here rather than go to the remaining player.
        var stood = leaver.GetBody().footPosition + Vector3.up * 1.5f;
        Game.Use(leaver, Game.Spawn<ChestBehavior>("Chest1", "Syringe"));
        UnityEngine.Object.Destroy(leaver.gameObject);
        Game.Frames();

        var dropped = Assert.Single(Game.Ground());
        Assert.Equal(stood, dropped.transform.position);
        Assert.Equal(0, Game.Held(run.players[0]));
    }

    [Fact]
    public void FlightsAtStageEndLandAtOnceOrOnTheNextStageAtAPlayersFeet()
    {
        var run = Game.Start();
        Game.Use(run.players[0], Game.Spawn<ChestBehavior>("Chest1", "Syringe"));
        Game.Use(run.players[1], Game.Spawn<ChestBehavior>("Chest1", "Hoof"));
        run.players[1].playerCharacterMasterController.isConnected = false;
        // At stage end, the connected player's flight lands at once. The disconnected player's
        // Hoof waits and appears one frame later as a ground pickup at player 0's feet.
        run.AdvanceStage();
        Assert.Equal(1, Game.Count(run.players[0], "Syringe"));
        Assert.Empty(Game.Ground());

        Game.Frames(1);
        var carried = Assert.Single(Game.Ground());
        Assert.Equal(Game.Pickup("Hoof").pickupIndex, carried.pickup.pickupIndex);
        Assert.Equal(run.players[0].GetBody().footPosition + Vector3.up * 1.5f, carried.transform.position);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SubstandardDuplicatorSkipsHexAndKeyItemsWhenSet(bool skip)
    {
        var run = Game.Start();
        var player = run.players[1];
        player.inventory.GiveItemPermanent(Game.Item("SubstandardDuplicator"), 1);
        Settings.duplicatorSkip.Value = skip;
        foreach (var item in new[] { "HexOfGreed", "Syringe" })
        {
            // Hex of Greed and Syringe are granted straight from ground pickups, and the PowerCube
            // comes from a key spawned on the player's kill. Titan gold and Hoof come from chests.
            // Only the Hex, key and Titan gold lose their temporary copy when the skip is on.
            var ground = new GameObject("GenericPickup").AddComponent<GenericPickupController>();
            ground.pickup = Game.Pickup(item);
            ground.AttemptGrant(player.GetBody());
        }
        new GameObject("Spawner").AddComponent<PowerOrbKeySpawner>().SpawnKey(Game.Kill(player));
        Game.Use(player, Game.Spawn<ChestBehavior>("Chest1", "TitanGoldDuringTP"));
        Game.Use(player, Game.Spawn<ChestBehavior>("Chest1", "Hoof"));
        Game.Frames();

        foreach (var item in new[] { "HexOfGreed", "PowerCube", "TitanGoldDuringTP" })
            Assert.Equal(skip ? 0 : 1, player.inventory.GetItemCountTemp(Game.Item(item)));
        Assert.Equal(1, player.inventory.GetItemCountTemp(Game.Item("Syringe")));
        Assert.Equal(1, player.inventory.GetItemCountTemp(Game.Item("Hoof")));
    }
}
