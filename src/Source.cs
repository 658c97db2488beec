/*
 * Numbers every place a dropped item can come from, as byte values, for lookups by source.
 */
namespace AutoLootDistribution
{
    public enum Source : byte
    {
        None = 0,

        MonsterKill = 1,
        SonorousWhispers,
        Mimic,
        SolusExtractor,
        CraterKeys,

        Chest,
        LunarPod,
        VoidCradle,
        RustedLockbox,
        EncrustedLockbox,
        AdaptiveChest,
        ScavengerBag,

        ShrineOfChance,
        CleansingPool,
        CharityNode,

        Printer,
        Scrapper,
        DroneScrapper,
        Multishop,
        Cauldron,
        LunarShop,

        WanderingChef,

        Boss,
        Wake,
        TotemOfSacrifice,

        Drifter,
        JunkDrone,

        // dropped outside the known sources: game events, objects and items dropped by other mods
        Unknown,

        Ignored,
        /// <summary>
        /// Count must stay last: Settings sizes its per-source array by it, giving 30 slots for
        /// None through Ignored.
        /// </summary>
        Count
    }
}
