/*
 * Checks loot under the Command artifact. An opened chest's item flies as a PickupTakenOrbEffect
 * coloured and iconed by its tier, then lands as a PickupPickerController cube at the opener's
 * feet instead of on the ground, even across a stage change. A choice made from a cube or a void
 * potential is delivered to whoever chose it. The last test reads CubeIcons marks back out of
 * EffectData and maps pickup defs to icons.
 */
using System.Linq;
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using Xunit;

namespace AutoLootDistribution.Tests;

public class CommandTests
{
    static Run StartWithCommand()
    {
        var run = Game.Start();
        // This is turned on after the run exists, and every test here relies on it; one test turns
        // it off again to try a plain void potential.
        RunArtifactManager.instance.commandEnabled = true;
        return run;
    }

    /// <summary>
    /// Single throws unless exactly one effect is in flight, so callers check after opening one
    /// chest.
    /// </summary>
    static PickupTakenOrbEffect FlyingEffect() => UnityEngine.Object.FindObjectsOfType<PickupTakenOrbEffect>().Single();

    static ChestBehavior FruitChest()
    {
        var chest = Game.Spawn<ChestBehavior>("Chest1", "Syringe");
        // The chest's pickup is swapped for the Fruit equipment after spawning, so it yields an
        // equipment cube.
        chest.pickup = new UniquePickup { pickupIndex = PickupCatalog.FindPickupIndex(EquipmentCatalog.FindEquipmentIndex("Fruit")) };
        return chest;
    }

    /// <summary>
    /// The landing point the tests expect is 1.5 units above the body's foot position.
    /// </summary>
    static Vector3 Feet(CharacterMaster player) => player.GetBody().footPosition + Vector3.up * 1.5f;

    [Fact]
    public void CommandCubesFlyAsTierCubeIconsAndLandAtTheirPlayersFeet()
    {
        var run = StartWithCommand();
        var player = run.players[1];
        Game.Use(player, Game.Spawn<ChestBehavior>("Chest1", "Feather"));
        // After five frames the orb is still flying, so its look can be checked before it lands. A
        // 128-wide icon texture marks a tier cube, against 64 for the plain icon in the next test.
        Game.Frames(5);
        var effect = FlyingEffect();
        var green = ColorCatalog.GetColor(ColorCatalog.ColorIndex.Tier2Item);
        Assert.Equal(128, effect.iconSpriteRenderer.sprite.texture.width);
        Assert.Equal(green, effect.trailToColor.startColor);
        Assert.Equal(green, effect.particlesToColor[0].main.startColor);
        Assert.Equal(green, effect.spritesToColor[0].color);
        Game.Frames();

        var cube = UnityEngine.Object.FindObjectsOfType<PickupPickerController>().Single();
        Assert.Equal(Feet(player), cube.transform.position);
        Assert.Contains(Game.Pickup("Feather").pickupIndex, cube.options);
        Assert.Empty(Game.Ground());

        Game.Use(player, FruitChest());
        Game.Frames();
        // A second cube for the same player lands on the same spot rather than merging with the
        // first.
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<PickupPickerController>().Count(c => c.transform.position == Feet(player)));
    }

    [Fact]
    public void AnUnmarkedCubeKeepsThePlainIcon()
    {
        var run = StartWithCommand();
        // With only FoodTier allowed, CookedMeal still flies, but it maps to CubeIcon.None, so the
        // effect keeps the 64-wide icon and a white trail.
        Settings.tiers.Value = "FoodTier";
        Game.Use(run.players[1], Game.Spawn<ChestBehavior>("Chest1", "CookedMeal"));
        Game.Frames(5);

        var effect = FlyingEffect();
        Assert.Equal(64, effect.iconSpriteRenderer.sprite.texture.width);
        Assert.Equal(Color.white, effect.trailToColor.startColor);
    }

    [Fact]
    public void ACubeStillFlyingAtStageEndLandsAtItsPlayersFeetOnTheNextStage()
    {
        var run = StartWithCommand();
        var player = run.players[1];
        Game.Use(player, Game.Spawn<ChestBehavior>("Chest1", "Feather"));
        run.AdvanceStage();
        // Advancing the stage mid-flight leaves no cube yet; one frame on the new stage lands it.
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<PickupPickerController>());
        Game.Frames(1);

        Assert.Equal(Feet(player), UnityEngine.Object.FindObjectsOfType<PickupPickerController>().Single().transform.position);
    }

    [Fact]
    public void AChoiceFromACommandCubeOrAVoidPotentialFliesToWhoChoseIt()
    {
        var run = StartWithCommand();
        var chooser = run.players[1];
        Game.Use(chooser, Game.Spawn<ChestBehavior>("Chest1", "Feather"));
        var fruit = PickupCatalog.FindPickupIndex(EquipmentCatalog.FindEquipmentIndex("Fruit"));
        Game.Use(chooser, FruitChest());
        Game.Frames();
        var missile = Game.Pickup("Missile").pickupIndex;
        foreach (var cube in UnityEngine.Object.FindObjectsOfType<PickupPickerController>())
        {
            Game.Use(chooser, cube);
            // From the Feather cube the Missile is chosen; from the Fruit cube, the Fruit itself.
            cube.SubmitChoice(System.Array.IndexOf(cube.options, cube.options.Contains(missile) ? missile : fruit));
        }

        RunArtifactManager.instance.commandEnabled = false;
        // With command off, this hand-built OptionPickup holding two void items acts as a void
        // potential opened by player 0.
        var potential = new GameObject("OptionPickup").AddComponent<PickupPickerController>();
        potential.gameObject.AddComponent<NetworkUIPromptController>();
        potential.options = [Game.Pickup("BearVoid").pickupIndex, Game.Pickup("EquipmentMagazineVoid").pickupIndex];
        Game.Use(run.players[0], potential);
        potential.SubmitChoice(1);
        Game.Frames();

        Assert.Equal(1, Game.Count(chooser, "Missile"));
        Assert.Equal(1, Game.Count(run.players[0], "EquipmentMagazineVoid"));
        // The Fruit choice ends as the single pickup on the ground.
        var dropped = Assert.Single(Game.Ground());
        Assert.Equal(fruit, dropped.pickup.pickupIndex);
    }

    [Fact]
    public void CubeIconMarksReadBackAndEverythingElseReadsAsUnmarked()
    {
        Game.Start();
        var data = new EffectData();
        CubeIcons.Mark(data, CubeIcon.VoidYellow);
        Assert.Equal(CubeIcon.VoidYellow, CubeIcons.Read(data));
        data.genericBool = false;
        Assert.Equal(CubeIcon.None, CubeIcons.Read(data));
        // A marker with another second value, a start without the marker, and null data all read
        // as None.
        Assert.Equal(CubeIcon.None, CubeIcons.Read(new EffectData { genericBool = true, start = new Vector3(CubeIcons.Marker, 14, 0) }));
        Assert.Equal(CubeIcon.None, CubeIcons.Read(new EffectData { genericBool = true, start = new Vector3(1, 3, 0) }));
        Assert.Equal(CubeIcon.None, CubeIcons.Read(null));

        PickupDef Equipment(string name) => PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(EquipmentCatalog.FindEquipmentIndex(name)));
        // Lunar equipment maps to Lunar rather than Equipment, and food maps to None.
        Assert.Equal(CubeIcon.Lunar, CubeIcons.For(Equipment("Meteor")));
        Assert.Equal(CubeIcon.Equipment, CubeIcons.For(Equipment("Fruit")));
        Assert.Equal(CubeIcon.None, CubeIcons.For(PickupCatalog.GetPickupDef(Game.Pickup("CookedMeal").pickupIndex)));
    }
}
