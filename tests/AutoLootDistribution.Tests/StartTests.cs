/*
 * Checks the plugin's startup log and written config, then one chest use end to end. The log must
 * hold the ready line and no "not found" message, and every numbered config section header must
 * appear. A Chest1 Syringe opened by the second player must land only in that player's inventory.
 */
using System.Linq;
using RoR2;
using Xunit;

namespace AutoLootDistribution.Tests;

public class StartTests
{
    [Fact]
    public void PluginLoadsWritesEveryConfigSectionAndSendsAChestItemToItsOpener()
    {
        Assert.Contains("[Info   :AutoLootDistribution] AutoLootDistribution 1.0.0 ready.", Game.LoadLog);
        Assert.DoesNotContain("not found", Game.LoadLog);
        string[] sections =
        [
            "1. General", "2. Delivery", "3. Recipients", "4.1 Sources - Monsters", "4.2 Sources - Chests", "4.3 Sources - Shrines",
            "4.4 Sources - Shops and crafting", "4.5 Sources - Events", "4.6 Sources - Survivors and drones", "4.7 Sources - Unknown",
            "5. Item filter", "6. Fallback", "7. Debug"
        ];
        Assert.All(sections, s => Assert.Contains("[" + s + "]", Game.ConfigText));

        var run = Game.Start();
        var opener = run.players[1];
        Game.Use(opener, Game.Spawn<ChestBehavior>("Chest1", "Syringe"));
        Game.Frames();

        Assert.Equal(1, Game.Count(opener, "Syringe"));
        Assert.Equal(0, Game.Count(run.players[0], "Syringe"));
        Assert.Empty(Game.Ground());
    }
}
