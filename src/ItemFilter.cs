using System.Text;
using System.Collections.Generic;

namespace AutoLootDistribution
{
    /// <summary>
    /// The pure part of the item rules, with no Unity and no BepInEx in it.
    /// </summary>
    internal static class ItemFilter
    {
        /// <summary>Objective items that are not flagged ItemFlags.Hidden.</summary>
        private static readonly HashSet<string> ObjectiveItems =
            new HashSet<string>(System.StringComparer.Ordinal)
            { "artifactkey", "powercube", "powerpyramid", "powerorbsphere", "masterbattery", "mastercore", "helpwake" };

        /// <summary>The resolved properties of one item.</summary>
        internal struct Item
        {
            public string internalName;   // normalised internal name
            public string englishName;    // normalised English display name
            public bool tierOk;           // its tier is enabled
            public bool hidden;           // ItemFlags.Hidden
            public bool questTag;         // score / tooltip-type Tags
            public bool worldUnique;      // the only copy in the world
            public bool hex;              // suppressed by Hunter's Hex
        }

        internal struct Options
        {
            public bool useList;          // the whitelist is enforced
            public bool includeOnly;      // true = whitelist, false = blacklist
            public bool skipObjective;
        }

        /// <summary>The verdict, reported per path so the rejection log can say why.</summary>
        internal struct Result
        {
            public bool allowed;
            public bool allowedNoList; // allowed even with the list off - what the list is compared against
            public bool noDuplicatorCopy;
            public bool inList;
        }

        /// <summary>
        /// The name contract: "BFG", "Bison Steak", "Nkuhana's Report" and "K'rul Cremator"
        /// all reduce to lower-case letters and digits.
        /// </summary>
        public static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Everything but letters and digits is dropped: "Nkuhana's Report" becomes
                // "nkuhanasreport" and "K'rul Cremator" becomes "krulcremator".
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>Whole tokens only, so excluding "BFG" cannot take "Nkuhana's Report" with it.</summary>
        public static HashSet<string> ParseList(string value)
        {
            var set = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (string token in value.Split(','))
            {
                string t = Normalize(token);
                // Tokens that normalise to nothing, as in "BFG,, ,", are skipped, so an item whose
                // name normalises to empty never matches the list.
                if (t.Length > 0)
                    set.Add(t);
            }
            return set;
        }

        /// <summary>
        /// A tier is offered under its enum name or under the name its ItemTierDef carries.
        /// The catalogue keys off the enum and Risk of Options offers the ItemTierDef names
        /// because they are what is on screen, so refusing either form makes a tier read as
        /// enabled while its items are still refused.
        /// </summary>
        public static bool TierAllowed(HashSet<string> tierNames, string tierEnumName, string tierDefName)
        {
            // tierDefName may be null; the enum name alone then decides.
            return tierNames.Contains(Normalize(tierEnumName))
                || (tierDefName != null && tierNames.Contains(Normalize(tierDefName)));
        }

        /// <summary>
        /// Decides one item. The list is matched by internal name or English name.
        /// </summary>
        public static Result Decide(in Item item, in Options o, HashSet<string> listed)
        {
            // Computed even with the list off, so the rejection log can still report a match.
            var result = new Result { inList = listed.Contains(item.internalName) || listed.Contains(item.englishName) };

            bool objective = ObjectiveItems.Contains(item.internalName) || item.questTag;
            bool allowed = item.tierOk && !item.hidden;
            if (o.skipObjective && objective)
                allowed = false;

            // Hunter's Hex, objective and world-unique items are not copied by a duplicator.
            result.noDuplicatorCopy = item.hex || objective || item.worldUnique;

            // "Allowed" before the whitelist is applied. The list is meant to restrict
            // what the tiers allow; a list match for an item the tiers and the objective
            // rule refuse means nothing.
            result.allowedNoList = allowed;
            // The list only narrows what the tiers allow. It never admits a hidden item, a
            // disabled-tier item or a skipped objective item.
            if (allowed && o.useList)
                allowed = o.includeOnly ? result.inList : !result.inList;

            result.allowed = allowed;
            return result;
        }
    }

    /// <summary>How the recipient is chosen. Pure, so it is testable outside the game.</summary>
    internal static class RecipientChoice
    {
        /// <summary>The number of item tier slots a player's profile carries.</summary>
        public const int TierSlots = 16;
        /// <summary>The vanilla count slot for equipment, which is not an item tier.</summary>
        public const int EquipmentSlot = 16;

        /// <returns>The candidate index, or -1 when no one is eligible.</returns>
        public static int Pick(DistributionMode mode, Candidate[] players, int n,
            ref int roundRobin, System.Func<int, int> randomBelow)
        {
            switch (mode)
            {
                case DistributionMode.Nearest:
                {
                    // Players without a body are a fallback. The first such player is used only
                    // when no eligible player has a body.
                    int best = -1, firstBodiless = -1;
                    float bestDistance = float.MaxValue;
                    for (int i = 0; i < n; i++)
                    {
                        if (!players[i].valid)
                            continue;
                        if (!players[i].hasBody)
                        {
                            if (firstBodiless < 0) firstBodiless = i;
                        }
                        else if (players[i].sqrDistance < bestDistance)
                        {
                            bestDistance = players[i].sqrDistance;
                            best = i;
                        }
                    }
                    return best >= 0 ? best : firstBodiless;
                }

                case DistributionMode.Random:
                {
                    int chosen = -1, seen = 0;
                    for (int i = 0; i < n; i++)
                    {
                        if (!players[i].valid)
                            continue;
                        seen++;
                        // Each valid player replaces the pick with chance 1/seen, so each of k
                        // valid players ends up chosen with chance 1/k. randomBelow(m) must return
                        // a value in [0, m).
                        if (randomBelow(seen) == 0)
                            chosen = i;
                    }
                    return chosen;
                }

                case DistributionMode.RoundRobin:
                {
                    // With n == 0 the loop never runs, so there is no modulo by zero.
                    for (int k = 0; k < n; k++)
                    {
                        // The scan starts where the last pick left off and wraps. With n = 4 and
                        // roundRobin = 3 it tries 3, 0, 1, 2.
                        int i = (roundRobin + k) % n;
                        if (!players[i].valid)
                            continue;
                        // This may become n; the modulo on the next call wraps it to 0.
                        roundRobin = i + 1;
                        return i;
                    }
                    return -1;
                }

                case DistributionMode.Balanced:
                {
                    int best = -1, min = int.MaxValue, ties = 0;
                    for (int i = 0; i < n; i++)
                    {
                        if (!players[i].valid)
                            continue;
                        int c = players[i].count;
                        // A new minimum restarts the tie count. Equal counts use the same 1/ties
                        // draw, so tied players are picked uniformly.
                        if (c < min)
                        {
                            min = c;
                            best = i;
                            ties = 1;
                        }
                        else if (c == min)
                        {
                            ties++;
                            if (randomBelow(ties) == 0)
                                best = i;
                        }
                    }
                    return best;
                }

                default:
                    return -1;
            }
        }

        /// <summary>The slot a player's count lives in: an item tier, or last for equipment.</summary>
        public static int Slot(int tier)
        {
            // Tiers 0 to 14 keep their own slot; any other value, negative included, goes to 15.
            // Slot(3) = 3 and Slot(-1) = 15.
            return tier >= 0 && tier < 15 ? tier : 15;
        }
    }
}
