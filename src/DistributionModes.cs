namespace AutoLootDistribution
{
    // modes a single source can use; Disabled leaves the item untouched
    public enum DistributionMode : int
    {
        Disabled = 0,
        Owner = 1,
        Nearest = 2,
        Random = 3,
        RoundRobin = 4,
        Balanced = 5
    }

    // what a source falls back to when its method finds nobody: same modes without Owner
    public enum FallbackMode : int
    {
        /// <summary>
        /// Numbered differently from DistributionMode, so convert with Settings.ToMode, never by
        /// casting.
        /// </summary>
        Disabled = 0,
        Nearest = 1,
        Random = 2,
        RoundRobin = 3,
        Balanced = 4
    }

    public enum ListMode : int
    {
        Exclude = 0,
        IncludeOnly = 1
    }
}
