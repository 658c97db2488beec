/*
 * Tests RecipientChoice.Pick, which takes a mode and candidates and returns the chosen index or
 * -1, and RecipientChoice.Slot. A candidate counts only when valid. The random function defaults
 * to returning 0, so draws are fixed. The turn counter is passed by ref, so RoundRobin results
 * depend on call order.
 */
using Xunit;

namespace AutoLootDistribution.Tests;

public class RecipientChoiceTests
{
    /// <summary>
    /// hasBody defaults to true, so the distance decides under Nearest.
    /// </summary>
    static Candidate Valid(float distance = 0, bool body = true, int count = 0) =>
        new() { valid = true, hasBody = body, sqrDistance = distance, count = count };

    static int Pick(DistributionMode mode, Candidate[] players, ref int turn, System.Func<int, int> random = null) =>
        RecipientChoice.Pick(mode, players, players.Length, ref turn, random ?? (_ => 0));

    [Fact]
    public void NearestTakesTheClosestBodyThenABodilessPlayerAndNeverAnInvalidOne()
    {
        var turn = 0;
        // Index 0 has a body but is invalid and is skipped. Of the valid bodies, squared distance
        // 4 beats 9, giving index 3.
        Assert.Equal(3, Pick(DistributionMode.Nearest, [new() { hasBody = true }, Valid(body: false), Valid(9), Valid(4)], ref turn));
        // With no valid body left, the first valid bodiless player, index 1, is chosen.
        Assert.Equal(1, Pick(DistributionMode.Nearest, [new() { hasBody = true }, Valid(body: false), Valid(body: false)], ref turn));
        Assert.Equal(-1, Pick(DistributionMode.Nearest, [new(), new()], ref turn));
    }

    [Fact]
    public void RandomDrawsAmongValidPlayersOnly()
    {
        var turn = 0;
        Candidate[] players = [new(), Valid(), new(), Valid(), new()];
        // With valid indices 1 and 3, a draw of 0 yields 3 and a draw of n - 1 yields 1.
        Assert.Equal(3, Pick(DistributionMode.Random, players, ref turn, _ => 0));
        Assert.Equal(1, Pick(DistributionMode.Random, players, ref turn, n => n - 1));
        Assert.Equal(-1, Pick(DistributionMode.Random, [new()], ref turn));
    }

    [Fact]
    public void RoundRobinTakesTurnsSkippingPlayersWhoCantReceive()
    {
        var turn = 0;
        Candidate[] players = [Valid(), new(), Valid()];
        // turn carries over between calls: 0, then 2 with invalid 1 skipped, then a wrap back to
        // 0.
        Assert.Equal(0, Pick(DistributionMode.RoundRobin, players, ref turn));
        Assert.Equal(2, Pick(DistributionMode.RoundRobin, players, ref turn));
        Assert.Equal(0, Pick(DistributionMode.RoundRobin, players, ref turn));
        Assert.Equal(-1, Pick(DistributionMode.RoundRobin, [new(), new()], ref turn));
    }

    [Fact]
    public void BalancedTakesTheFewestItemsAndDrawsAmongTies()
    {
        var turn = 0;
        // The invalid zero-count candidate is ignored, so the fewest items among valid players is
        // one, at index 2.
        Assert.Equal(2, Pick(DistributionMode.Balanced, [new() { count = 0 }, Valid(count: 3), Valid(count: 1)], ref turn));
        // Indices 1 and 2 tie at one item, and the draw breaks the tie: 0 gives index 2, and 1
        // gives index 1.
        Assert.Equal(2, Pick(DistributionMode.Balanced, [Valid(count: 2), Valid(count: 1), Valid(count: 1)], ref turn, _ => 0));
        Assert.Equal(1, Pick(DistributionMode.Balanced, [Valid(count: 2), Valid(count: 1), Valid(count: 1)], ref turn, _ => 1));
        // Pick returns -1 for Owner mode even with a valid candidate.
        Assert.Equal(-1, Pick(DistributionMode.Owner, [Valid()], ref turn));
    }

    /// <summary>
    /// Tiers 14 and 15 keep their own slots, and -1 shares slot 15.
    /// </summary>
    [Theory]
    [InlineData(14, 14)]
    [InlineData(15, 15)]
    [InlineData(-1, 15)]
    public void EachTierHasItsPendingSlot(int tier, int slot) => Assert.Equal(slot, RecipientChoice.Slot(tier));
}
