/*
 * Names cube icon kinds as int values, from None at 0 through VoidYellow at 13.
 */
namespace AutoLootDistribution
{
    public enum CubeIcon : int
    {
        None,
        White,
        Green,
        Red,
        Yellow,
        Lunar,
        Equipment,
        Hallowed,
        Hex,
        Page,
        VoidWhite,
        VoidGreen,
        VoidRed,
        VoidYellow
    }
}
