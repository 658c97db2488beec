/*
 * Registers the in-game options page for this mod's settings: an intro text, then one control per
 * config entry in display order, using the entries Settings binds. Settings.Init must have run
 * first, because the controls take its ConfigEntry fields and the per-source loop walks
 * Settings.Sources, which is empty before that. Some controls get a condition delegate that reads
 * the live config value each time it is called.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Brateria.Shared;
using RiskOfOptions.OptionConfigs;

namespace AutoLootDistribution
{
    internal static class RiskOfOptionsCompat
    {
        // The RiskOfOptions calls are in their own method behind NoInlining+NoOptimization,
        // so RiskOfOptions is only touched when this method actually runs.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining |
                                                    System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        public static void Register(string pluginFolder)
        {
            RooHelper.Page("Items from kills (Artifact of Sacrifice), chests, shrines, printers and scrappers fly to the player who earned them. " +
                           "Only the host's settings matter.", pluginFolder);

            RooHelper.CheckBox(Settings.enabled);
            RooHelper.CheckBox(Settings.animation);
            // The range 0.1 to 5 with step 0.1 matches the entry's AcceptableValueRange. The
            // condition is true while the flying animation is off.
            RooHelper.Slider(Settings.travelTime, 0.1f, 5f, 0.1f, "{0:0.0} s", () => !Settings.animation.Value);
            RooHelper.CheckBox(Settings.notify);
            RooHelper.CheckBox(Settings.commandToPlayer);
            RooHelper.CheckBox(Settings.commandIcons);
            RooHelper.CheckBox(Settings.autoPickupChoices);
            RooHelper.CheckBox(Settings.allowDead);
            RooHelper.CheckBox(Settings.ignoreDisconnected);
            // Adds one choice per source, in the order AddSource registered them. The chef
            // protection checkbox comes right after the WanderingChef choice, with a condition
            // that is true while that source is Disabled.
            foreach (var s in Settings.Sources)
            {
                RooHelper.Choice(s.mode);
                if (s.source == Source.WanderingChef)
                    RooHelper.CheckBox(Settings.chefProtect, () => s.mode.Value == DistributionMode.Disabled);
            }
            RooHelper.Text(Settings.tiers);
            RooHelper.CheckBox(Settings.skipObjective);
            RooHelper.CheckBox(Settings.listEnabled);
            RooHelper.CheckBox(Settings.listIgnoredSolo, ListOff);
            RooHelper.Choice(Settings.listMode, ListOff);
            RooHelper.Text(Settings.itemList, ListOff);
            RooHelper.Choice(Settings.fallback);
            RooHelper.CheckBox(Settings.verbose);
            RooHelper.CheckBox(Settings.duplicatorSkip);
        }

        /// <summary>
        /// Shared condition for the list controls; it is true while the item list is off.
        /// </summary>
        private static bool ListOff()
        {
            return !Settings.listEnabled.Value;
        }
    }
}
