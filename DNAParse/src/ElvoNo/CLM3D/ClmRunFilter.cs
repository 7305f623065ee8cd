/*
 * Filters one run's matches and shared-match links in memory and reports what was removed. `Apply`
 * first removes excluded matches and off-side matches from the caller's dictionary. It then keeps
 * only those links whose two ends both survived and whose cM passes the cap, and fills a
 * `ClmFilterResult` with the counts. `GroupTags` separately turns per-person tag rows into
 * tag-to-member lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseCore;

namespace ElvoNo.CLM3D
{
    /// <summary>
    /// What the filters changed after they ran.
    /// </summary>
    public sealed class ClmFilterResult
    {
        public int RemovedBySide { get; set; }
        public int RemovedByExclusion { get; set; }
        public int LinksBelowMinCm { get; set; }
        public int LinksWithUnknownCm { get; set; }

        /// <summary>
        /// `LinksWithUnknownCm` is left out on purpose, because those links are kept and do not
        /// count as removals.
        /// </summary>
        public bool AnythingRemoved => (RemovedBySide > 0) || (RemovedByExclusion > 0) || (LinksBelowMinCm > 0);

        /// <summary>
        /// For example, 3 side removals and 2 unknown-cM links give "3 matches on the other side
        /// left out; 2 links had no cM and were kept". When every count is zero, the result is an
        /// empty string.
        /// </summary>
        public string Describe()
        {
            var parts = new List<string>();
            if (RemovedBySide > 0)
            {
                parts.Add($"{RemovedBySide:N0} matches on the other side left out");
            }
            if (RemovedByExclusion > 0)
            {
                parts.Add($"{RemovedByExclusion:N0} excluded matches left out");
            }
            if (LinksBelowMinCm > 0)
            {
                parts.Add($"{LinksBelowMinCm:N0} weak shared-match links dropped");
            }
            if (LinksWithUnknownCm > 0)
            {
                parts.Add($"{LinksWithUnknownCm:N0} links had no cM and were kept");
            }
            return string.Join("; ", parts);
        }
    }

    /// <summary>
    /// Pure (no drawing, no database, no timers) filtering of a run's matches and shared-match
    /// links.
    /// </summary>
    public static class ClmRunFilter
    {
        /// <summary>
        /// True when a match belongs on the chosen side. A match pinned to both sides belongs only to Both.
        /// </summary>
        public static bool KeepsSide(CL_Match match, ParentSideFilter side)
        {
            // Any value not listed here, such as All, keeps every match. A match flagged both
            // maternal and paternal passes only the Both filter.
            switch (side)
            {
                case ParentSideFilter.Maternal:
                    return match.Maternal && !match.Paternal;
                case ParentSideFilter.Paternal:
                    return match.Paternal && !match.Maternal;
                case ParentSideFilter.Both:
                    return match.Paternal && match.Maternal;
                case ParentSideFilter.Unknown:
                    return !match.Paternal && !match.Maternal;
                default:
                    return true;
            }
        }

        /// <summary>Whether a single shared-match link survives the shared-match cM cap.</summary>
        public static bool KeepsLink(CL_ICW icw, decimal minIcwCm)
        {
            // For example, with a cap of 20, a link of 15 cM is dropped, while links of 25 cM and
            // 0 cM are both kept; 0 or less means the cM is unknown. A cap of 0 or less keeps
            // every link.
            return minIcwCm <= 0 || icw.ICWSharedCM <= 0 || icw.ICWSharedCM >= minIcwCm;
        }

        /// <summary>
        /// Applies the side, excluded-match, and shared-match-cap filters in place and
        /// returns the links that survive. Removing a match also removes any link touching it, so
        /// no orphan remains.
        /// </summary>
        public static List<CL_ICW> Apply(
            Dictionary<string, CL_Match> matches,
            IEnumerable<CL_ICW> icws,
            ParentSideFilter side,
            decimal minIcwCm,
            IEnumerable<string> excludedMatchIds,
            out ClmFilterResult result)
        {
            result = new ClmFilterResult();
            var removedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var excluded = new HashSet<string>(
                (excludedMatchIds ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)),
                StringComparer.OrdinalIgnoreCase);

            // Loops over a snapshot so entries can be removed from the live dictionary during the
            // loop. The exclusion check runs first, so a match that is both excluded and off-side
            // is counted only under `RemovedByExclusion`.
            foreach (var keyValue in matches.ToList())
            {
                // The dictionary key and the match's own MatchID are both checked, ignoring case.
                if (excluded.Contains(keyValue.Key) || (keyValue.Value?.MatchID != null && excluded.Contains(keyValue.Value.MatchID)))
                {
                    matches.Remove(keyValue.Key);
                    removedIds.Add(keyValue.Key);
                    result.RemovedByExclusion++;
                    continue;
                }
                if (side != ParentSideFilter.All && keyValue.Value != null && !KeepsSide(keyValue.Value, side))
                {
                    matches.Remove(keyValue.Key);
                    removedIds.Add(keyValue.Key);
                    result.RemovedBySide++;
                }
            }

            var links = new List<CL_ICW>();
            // Pair keys are ordered, so A→B and B→A count as one dropped link.
            var droppedPairs = new HashSet<(string, string)>();
            var unknownCmPairs = new HashSet<(string, string)>();
            foreach (var icw in icws ?? Enumerable.Empty<CL_ICW>())
            {
                if (icw == null)
                {
                    continue;
                }
                // A link is dropped when either end was removed above. Such links are not counted
                // in the result.
                if ((icw.MatchID != null && removedIds.Contains(icw.MatchID)) || (icw.ICWID != null && removedIds.Contains(icw.ICWID)))
                {
                    continue;
                }
                if (!KeepsLink(icw, minIcwCm))
                {
                    droppedPairs.Add(PairKey(icw));
                    continue;
                }
                // A link is counted as unknown only when a cap is active, because with no cap
                // there is nothing to compare against.
                if (minIcwCm > 0 && icw.ICWSharedCM <= 0)
                {
                    unknownCmPairs.Add(PairKey(icw));
                }
                links.Add(icw);
            }
            result.LinksBelowMinCm = droppedPairs.Count;
            result.LinksWithUnknownCm = unknownCmPairs.Count;
            return links;
        }

        private static (string, string) PairKey(CL_ICW icw)
        {
            var a = (icw.MatchID ?? string.Empty).ToUpperInvariant();
            var b = (icw.ICWID ?? string.Empty).ToUpperInvariant();
            // For example, MatchID "bob" and ICWID "Al" become ("AL", "BOB"), and so do the same
            // two ids given in reverse order.
            return string.CompareOrdinal(a, b) <= 0 ? (a, b) : (b, a);
        }

        /// <summary>
        /// Groups <see cref="CL_Tag"/> rows — one per person per tag — into tag name to member ids.
        /// </summary>
        public static Dictionary<string, List<string>> GroupTags(IEnumerable<CL_Tag> rows)
        {
            var result = new Dictionary<string, List<string>>();
            var seen = new HashSet<(string, string)>();
            foreach (var row in rows ?? Enumerable.Empty<CL_Tag>())
            {
                if (row == null || string.IsNullOrWhiteSpace(row.TagName) || string.IsNullOrWhiteSpace(row.MatchID))
                {
                    continue;
                }
                // Duplicates are detected with the tag name matched exactly and the MatchID
                // compared in upper case. The first spelling of a MatchID is kept, and tags whose
                // names differ only in case stay separate.
                if (!seen.Add((row.TagName, row.MatchID.ToUpperInvariant())))
                {
                    continue;
                }
                if (!result.TryGetValue(row.TagName, out var ids))
                {
                    ids = new List<string>();
                    result[row.TagName] = ids;
                }
                ids.Add(row.MatchID);
            }
            return result;
        }
    }
}
