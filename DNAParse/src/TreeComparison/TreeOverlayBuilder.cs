using System;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse.TreeComparison
{
    /// <summary>
    /// Post-clustering pass that compares ancestral trees of clustered matches
    /// pairwise and produces the tree overlay.
    ///
    /// Flow:
    /// 1. Map each match to its cluster assignment
    /// 2. Keep the matches that have trees and a cluster assignment
    /// 3. For each pair of those matches, compute common ancestors via TreeComparisonEngine
    /// 4. Build SharedAncestorsOverlay: key=(MatchIDA,MatchIDB), value=ancestor names
    /// 5. Build compact ancestors dictionary for the GarravikClustering JSON export
    /// </summary>
    public static class TreeOverlayBuilder
    {
        /// <summary>
        /// Output of BuildFromPairwise. Every early return hands back this object with empty
        /// collections, never null.
        /// </summary>
        public class Result
        {
            /// <summary>
            /// Key is the match-key pair in ordinal order, so each unordered pair has one entry.
            /// The value holds distinct ancestor display names in first-seen order.
            /// </summary>
            public Dictionary<(string, string), List<string>> Overlay { get; set; } = new();
            /// <summary>
            /// Keyed by MakeAncestorKey, so people with the same surname, given names and years
            /// share one entry even when their PersonIds differ.
            /// </summary>
            public Dictionary<string, GarravikClustering.AncestorStatEntry> CompactAncestors { get; set; } = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Cluster index (as string) → common ancestors ranked MRCAs first,
            /// then by number of matches with paths to the ancestor, descending.
            /// Only populated when trees are available for matches in that cluster.
            /// </summary>
            public Dictionary<string, List<CommonAncestorResult>> MrcaByCluster { get; set; } = new();
        }

        /// <summary>
        /// Build the overlay from pre-indexed TreeIndex objects.
        ///
        /// PERFORMANCE: O(n²) pairwise against the TreeIndex instances.
        /// For n matches with trees, that's n(n−1)/2 comparisons.
        /// </summary>
        public static Result BuildFromPairwise(
            Dictionary<string, List<TreePerson>> treesByMatch,
            List<DNAParse.SharedClustering.LeafNode> orderedLeaves,
            List<int> clusterAssignments,
            Dictionary<int, DNAParse.SharedClustering.ClusterableMatch> matchesByIndex,
            Dictionary<string, DatabaseCore.CL_Match> rawMatches,
            Action<string>? progressCallback = null,
            Action<List<(string, string)>>? onNewOverlayPairs = null,
            int batchSize = 100,
            Func<bool>? cancellationCheck = null)
        {
            // The result is created before any input checks, so every exit returns the same
            // object.
            var result = new Result();
            var overlay = result.Overlay;
            var compactAnc = result.CompactAncestors;
            // cluster → ancestorKey → CommonAncestorResult (merged across pairs in same cluster)
            var ancestorsByCluster = new Dictionary<int, Dictionary<string, CommonAncestorResult>>();

            // Fewer than two trees means there is no pair to compare.
            if (treesByMatch == null || treesByMatch.Count < 2) return result;

            // Build cluster assignment lookup: match key → cluster number
            var matchKeyToCluster = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var matchKeyToDisplayName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // orderedLeaves and clusterAssignments are read in parallel by position, so
            // clusterAssignments needs at least orderedLeaves.Count entries. A TestGuid seen twice
            // keeps the later leaf's cluster.
            for (int li = 0; li < orderedLeaves.Count; li++)
            {
                if (!matchesByIndex.TryGetValue(orderedLeaves[li].Index, out var cm)) continue;
                // Keys are upper-cased here. The lookups below ignore case anyway, so tree keys in
                // any case still match.
                string matchKey = (cm.Match.TestGuid ?? string.Empty).ToUpperInvariant();
                if (string.IsNullOrEmpty(matchKey)) continue;
                matchKeyToCluster[matchKey] = clusterAssignments[li];

                // The display name prefers AdminName, then Name, then the raw TestGuid.
                if (rawMatches.TryGetValue(cm.Match.TestGuid, out var raw))
                    matchKeyToDisplayName[matchKey] = raw.AdminName ?? raw.Name ?? cm.Match.TestGuid;
                else
                    matchKeyToDisplayName[matchKey] = cm.Match.Name ?? cm.Match.TestGuid;
            }

            // Find matches that have trees and a cluster assignment.
            var matchKeys = treesByMatch.Keys
                .Where(k => matchKeyToCluster.ContainsKey(k))
                .ToList();

            // Trees of matches outside the clustering are dropped, so the two-tree check runs
            // again on the filtered list.
            if (matchKeys.Count < 2) return result;

            progressCallback?.Invoke($"Indexing {matchKeys.Count} match trees...");

            // Pre-index all trees once. O(n) total build cost, then cheap per comparison.
            var indexByMatch = new Dictionary<string, TreeIndex>(matchKeys.Count, StringComparer.OrdinalIgnoreCase);
            // Each tree is indexed once and then reused for all of its n−1 comparisons.
            foreach (string mk in matchKeys)
                indexByMatch[mk] = new TreeIndex(treesByMatch[mk]);

            // O(n²) pairwise comparison with incremental callback
            int totalPairs = matchKeys.Count * (matchKeys.Count - 1) / 2;
            // Example: 5 matches with trees give 5·4/2 = 10 pairs.
            progressCallback?.Invoke($"Comparing {totalPairs} match pairs...");

            int pairsProcessed = 0;
            // The batch list exists only when a listener is given. Otherwise no pair keys are
            // collected.
            var newBatch = onNewOverlayPairs != null ? new List<(string, string)>() : null;

            for (int i = 0; i < matchKeys.Count; i++)
            {
                // Cancellation is polled before every pair. The inner break ends only the current
                // row, and this check then ends the outer loop. Results gathered so far, including
                // the final batch flush, are still returned.
                if (cancellationCheck != null && cancellationCheck()) break;
                string keyA = matchKeys[i];
                TreeIndex indexA = indexByMatch[keyA];

                for (int j = i + 1; j < matchKeys.Count; j++)
                {
                    if (cancellationCheck != null && cancellationCheck()) break;
                    // Counted before the no-result skip, so pairsProcessed includes pairs that
                    // share nothing.
                    pairsProcessed++;
                    string keyB = matchKeys[j];
                    TreeIndex indexB = indexByMatch[keyB];

                    var comparison = TreeComparisonEngine.ComparePairwise(indexA, keyA, indexB, keyB, 3);
                    if (!comparison.HasResults) continue;

                    // Ordinal order makes the key independent of which match came first in
                    // matchKeys.
                    var pairKey = string.CompareOrdinal(keyA, keyB) <= 0 ? (keyA, keyB) : (keyB, keyA);
                    // A pair is announced to the listener only the first time it gets an entry.
                    if (!overlay.ContainsKey(pairKey))
                    {
                        overlay[pairKey] = new List<string>();
                        newBatch?.Add(pairKey);
                    }
                    var ancestorList = overlay[pairKey];

                    // Determine cluster membership (both must be in same cluster)
                    int clusterA = matchKeyToCluster[keyA];
                    int clusterB = matchKeyToCluster[keyB];
                    Dictionary<string, CommonAncestorResult>? clusterAncestorMap = null;
                    // Negative cluster numbers mean unassigned. Cross-cluster pairs still feed
                    // Overlay and CompactAncestors, but not the per-cluster MRCA ranking.
                    if (clusterA >= 0 && clusterA == clusterB)
                    {
                        if (!ancestorsByCluster.TryGetValue(clusterA, out clusterAncestorMap))
                        {
                            clusterAncestorMap = new Dictionary<string, CommonAncestorResult>(StringComparer.OrdinalIgnoreCase);
                            ancestorsByCluster[clusterA] = clusterAncestorMap;
                        }
                    }

                    foreach (var ca in comparison.CommonAncestors)
                    {
                        var ancestor = ca.Ancestor;
                        string ancestorName = string.IsNullOrEmpty(ancestor.DisplayName) ? "(Unknown)" : ancestor.DisplayName;

                        // Dedup is by display name, so two different ancestors with the same name
                        // appear once in the pair's list.
                        if (!ancestorList.Contains(ancestorName))
                            ancestorList.Add(ancestorName);

                        // Build compact ancestor entry
                        string ancestorKey = MakeAncestorKey(ancestor);
                        // The first occurrence of a key fixes its display name, years and
                        // PersonId. Later hits only add matches.
                        if (!compactAnc.TryGetValue(ancestorKey, out var statEntry))
                        {
                            SplitName(ancestorName, out var surname, out var given);
                            statEntry = new GarravikClustering.AncestorStatEntry
                            {
                                AncestorKey = ancestorKey,
                                DisplayName = ancestorName,
                                Surname = surname,
                                Given = given,
                                Years = ancestor.DisplayYears ?? string.Empty,
                                PersonId = ancestor.PersonId ?? string.Empty
                            };
                            compactAnc[ancestorKey] = statEntry;
                        }
                        // Both matches are recorded, and AddMatchToStat ignores repeats.
                        AddMatchToStat(statEntry, keyA, matchKeyToCluster, matchKeyToDisplayName);
                        AddMatchToStat(statEntry, keyB, matchKeyToCluster, matchKeyToDisplayName);

                        // Cluster-level MRCA tracking (merge paths across pairs in the cluster).
                        if (clusterAncestorMap != null)
                        {
                            // PersonId identifies the ancestor within the cluster when present.
                            // Otherwise the name-and-years key stands in.
                            string dedupKey = string.IsNullOrEmpty(ancestor.PersonId) ? ancestorKey : ancestor.PersonId!;
                            if (!clusterAncestorMap.TryGetValue(dedupKey, out var merged))
                            {
                                // The first pair's result object is stored and then mutated. Later
                                // pairs add paths to it, and the ranking sets IsMRCA on it.
                                clusterAncestorMap[dedupKey] = ca;
                            }
                            else
                            {
                                foreach (var kvp in ca.PathsByMatch)
                                {
                                    // For a match already present, the first path found is kept.
                                    if (!merged.PathsByMatch.ContainsKey(kvp.Key))
                                        merged.PathsByMatch[kvp.Key] = kvp.Value;
                                }
                            }
                        }
                    }

                    // Incremental callback: accumulate pairs, deliver in batches
                    if (newBatch != null && pairsProcessed % batchSize == 0 && newBatch.Count > 0)
                    {
                        // batchSize must be positive whenever onNewOverlayPairs is given. A flush
                        // happens only on a pair that had results and whose count lands on a
                        // multiple of batchSize, so a batch can hold more than batchSize pairs.
                        onNewOverlayPairs!(newBatch);
                        // A fresh list rather than Clear(), so the listener may keep the list it
                        // was handed.
                        newBatch = new List<(string, string)>();
                    }

                    // Periodic progress reporting
                    if (pairsProcessed % 500 == 0)
                        progressCallback?.Invoke($"Comparing match pairs: {pairsProcessed}/{totalPairs}");
                }
            }

            // Final flush of remaining new pairs
            if (newBatch != null && newBatch.Count > 0)
                onNewOverlayPairs!(newBatch);

            // ── Compute per-cluster MRCAs, ranked MRCAs first ────
            foreach (var (cluster, ancestorMap) in ancestorsByCluster)
            {
                if (ancestorMap.Count == 0) continue;

                // Collect the IDs of ancestors in the set that are a parent of another ancestor in the set
                var childIdSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Despite its name, childIdSet gathers the IDs of ancestors that are a parent of
                // another ancestor in the same cluster. Such a person is older than a shared
                // ancestor, so it is not the most recent. Example: if John and his father are both
                // shared, only John stays an MRCA. Parent IDs match only entries keyed by
                // PersonId, not those keyed by name and years.
                foreach (var anc in ancestorMap.Values)
                {
                    var p = anc.Ancestor;
                    if (!string.IsNullOrEmpty(p.FatherId) && ancestorMap.ContainsKey(p.FatherId))
                        childIdSet.Add(p.FatherId);
                    if (!string.IsNullOrEmpty(p.MotherId) && ancestorMap.ContainsKey(p.MotherId))
                        childIdSet.Add(p.MotherId);
                }

                // Mark MRCAs: ancestors in the set whose PersonId is NOT a parent of any other in the set
                foreach (var anc in ancestorMap.Values)
                    anc.IsMRCA = !childIdSet.Contains(anc.Ancestor.PersonId);

                // Rank: MRCAs first, then by descending path count, then ascending generation, then name
                result.MrcaByCluster[cluster.ToString()] = ancestorMap.Values
                    .OrderByDescending(a => a.IsMRCA)
                    .ThenByDescending(a => a.PathsByMatch.Count)
                    .ThenBy(a => a.Ancestor.Generation)
                    .ThenBy(a => a.Ancestor.DisplayName)
                    .ToList();
            }

            progressCallback?.Invoke($"Found {overlay.Count} match pairs with shared ancestors across {result.MrcaByCluster.Count} clusters");
            return result;
        }

        // ── Helpers ────────────────────────────────────────────────────────

        private static void AddMatchToStat(
            GarravikClustering.AncestorStatEntry stat,
            string matchKey,
            Dictionary<string, int> matchKeyToCluster,
            Dictionary<string, string> matchKeyToDisplayName)
        {
            // The list search keeps MatchIDs free of duplicates. Its cost grows with the list
            // length.
            if (!stat.MatchIDs.Contains(matchKey))
                stat.MatchIDs.Add(matchKey);

            if (matchKeyToCluster.TryGetValue(matchKey, out int clusterNum))
            {
                // Cluster numbers are stored as strings, the same form used for the MrcaByCluster
                // keys.
                string clusterStr = clusterNum.ToString();
                if (!stat.ClusterNumbers.Contains(clusterStr))
                    stat.ClusterNumbers.Add(clusterStr);

                string displayName = matchKeyToDisplayName.TryGetValue(matchKey, out var dn) ? dn : matchKey;
                string nameStr = $"Cluster {clusterNum} - {displayName}";
                if (!stat.MatchNames.Contains(nameStr))
                    stat.MatchNames.Add(nameStr);
            }
        }

        /// <summary>
        /// Example: "John Henry Smith" with years "1850 - 1910" gives "SMITH|JOHN HENRY|1850 -
        /// 1910". Years are trimmed but keep their case.
        /// </summary>
        private static string MakeAncestorKey(TreePerson ancestor)
        {
            SplitName(ancestor.DisplayName ?? string.Empty, out var surname, out var given);
            string years = ancestor.DisplayYears?.Trim() ?? string.Empty;
            return surname.ToUpperInvariant() + "|" + given.ToUpperInvariant() + "|" + years;
        }

        /// <summary>
        /// The last space-separated token is the surname and the rest are the given names. Example:
        /// "Mary  Ann Jones" gives surname "Jones" and given "Mary Ann", because empty entries are
        /// dropped and the rest rejoined with single spaces. A single token becomes the surname
        /// with an empty given.
        /// </summary>
        private static void SplitName(string displayName, out string surname, out string given)
        {
            surname = string.Empty;
            given = string.Empty;

            if (string.IsNullOrWhiteSpace(displayName))
                return;

            var parts = displayName
                .Trim()
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 0)
                return;

            if (parts.Length == 1)
            {
                surname = parts[0];
                return;
            }

            surname = parts[parts.Length - 1];
            given = string.Join(' ', parts.Take(parts.Length - 1));
        }
    }
}
