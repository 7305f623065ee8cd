using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace DNAParse.TreeComparison
{
    /// <summary>
    /// Applies user-confirmed same-person exclusions by shrinking a discovery's
    /// match set — without re-scanning.
    /// </summary>
    public static class DiscoveryExclusions
    {
        // mergeKeyOf maps a person to the tree's NodesByMergeKey key.
        public static int Apply(List<DiscoveredAncestor> discoveries,
                                UnifiedKitTree tree,
                                System.Collections.Generic.ICollection<(string A, string B)> exclusions,
                                Func<TreePerson, string> mergeKeyOf)
        {
            // Null inputs or an empty exclusion set return 0 and leave the list untouched.
            // mergeKeyOf itself is not checked.
            if (discoveries == null || tree == null || exclusions == null || exclusions.Count == 0) return 0;

            // Keys compare case-insensitively, so the same person key in different casing collects
            // all its partners under one entry.
            var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var (a, b) in exclusions)
            {
                // A pair with an empty side is skipped instead of being mapped to an empty key.
                if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) continue;
                Add(map, a, b);
                Add(map, b, a);
            }

            // Exclusions are registered in both directions, so either side of a
            // pair can be shrunk. Discoveries left with too few matches are
            // removed below.
            int removed = 0;
            // Only discoveries that actually lost a match are candidates for removal. An untouched
            // discovery with fewer than two matches stays in the list.
            var emptied = new HashSet<DiscoveredAncestor>();
            foreach (var disc in discoveries)
            {
                if (disc.Representative == null) continue;
                string key = mergeKeyOf(disc.Representative);
                if (string.IsNullOrEmpty(key) || !map.TryGetValue(key, out var partners)) continue;

                // node stays null when the key has no tree node. In that case no contributor is
                // protected, and every partner contributor can be stripped.
                tree.NodesByMergeKey.TryGetValue(key, out var node);
                foreach (var partner in partners)
                {
                    if (!tree.NodesByMergeKey.TryGetValue(partner, out var partnerNode)) continue;
                    foreach (string guid in partnerNode.ContributorsByMatch.Keys)
                    {
                        // The reference tree's contributions are never stripped.
                        if (string.Equals(guid, "__REFERENCE__", StringComparison.OrdinalIgnoreCase)) continue;
                        // A match that also contributes to this discovery's own
                        // node is kept; only matches seen through the excluded
                        // partner are removed.
                        if (node != null && node.ContributorsByMatch.ContainsKey(guid)) continue;
                        // Remove returns false for a guid that is already gone. A guid reached
                        // through two partners, or through a repeated pair, is therefore counted
                        // once.
                        if (!disc.MatchGuids.Remove(guid)) continue;
                        disc.PersonByMatch.Remove(guid);
                        disc.QuestionableMatchGuids.Remove(guid);
                        removed++;
                        emptied.Add(disc);
                    }
                }
            }
            // Example: a discovery with 3 guids and no reference that loses 2 has a MatchCount of
            // 1. It is dropped unless it carries enrichment.
            if (emptied.Count > 0)
                discoveries.RemoveAll(d => emptied.Contains(d)
                                           && d.MatchCount < 2
                                           && !d.IncludesReference
                                           && !d.IncludesEnrichment);
            // This is the number of match guids stripped across all discoveries, not the number of
            // discoveries dropped.
            return removed;
        }

        private static void Add(Dictionary<string, List<string>> map, string key, string partner)
        {
            if (!map.TryGetValue(key, out var list)) map[key] = list = new List<string>();
            list.Add(partner);
        }
    }
}
