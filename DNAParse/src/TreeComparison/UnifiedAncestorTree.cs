using System;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse.TreeComparison
{
    /// <summary>
    /// Focus view of the kit tree around one node: the node itself, its
    /// parents upstream and its children downstream.
    /// </summary>
    public class UnifiedFocusView
    {
        /// <summary>The focus node itself.</summary>
        public UnifiedKitTreeNode Focus { get; set; } = null!;

        /// <summary>The focus node's parents.</summary>
        public List<UnifiedKitTreeNode> Upstream { get; set; } = new();

        /// <summary>The focus node's children.</summary>
        public List<UnifiedKitTreeNode> Downstream { get; set; } = new();

        /// <summary>Total matches descending from the focus.</summary>
        public int TotalMatches => Focus.MatchesDescending;
    }

    /// <summary>
    /// Merged ancestor trees of multiple matches under a single kit root.
    /// </summary>
    public class UnifiedKitTree
    {
        public int TotalMatchLeaves { get; set; }

        public int TotalUniqueAncestors { get; set; }

        /// <summary>All root nodes (persons with no parent in this tree).</summary>
        public List<UnifiedKitTreeNode> Roots { get; set; } = new();

        /// <summary>All nodes keyed by MergeKey for quick lookup.</summary>
        public Dictionary<string, UnifiedKitTreeNode> NodesByMergeKey { get; set; }
            = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Reference PersonID → node.</summary>
        public Dictionary<string, UnifiedKitTreeNode> NodesByReferencePersonId { get; set; }
            = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>GUID → leaf match node, for direct match lookup.</summary>
        public Dictionary<string, UnifiedKitTreeNode> MatchLeavesByGuid { get; set; }
            = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Human-readable log of the tree build.</summary>
        public List<string> BuildLog { get; set; } = new();

        /// <summary>Person key → originating tree source tag.</summary>
        public Dictionary<string, string> PersonSourcesByGuid { get; set; }
            = new(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Pairs of merge keys flagged as possibly the same person.</summary>
        public List<(string, string)> QuestionablePairs { get; set; } = new();

        /// <summary>Find a node by merge-key. Returns null if absent.</summary>
        public UnifiedKitTreeNode? FindByMergeKey(string mergeKey)
            => NodesByMergeKey.TryGetValue(mergeKey, out var n) ? n : null;

        /// <summary>Produce a focus view around a merge-key, with the focus's parents
        /// upstream and its children downstream.
        /// Returns null if the focus key doesn't exist.</summary>
        public UnifiedFocusView? GetFocusView(string mergeKey)
        {
            // The lookup ignores case, since NodesByMergeKey uses OrdinalIgnoreCase.
            var focus = FindByMergeKey(mergeKey);
            if (focus == null) return null;
            return GetFocusViewForNode(focus);
        }

        /// <summary>Produce a focus view around an already-resolved node.</summary>
        public UnifiedFocusView GetFocusViewForNode(UnifiedKitTreeNode focus)
        {
            // The view covers one generation each way: direct parents and children, not further
            // ancestors or descendants. ToList gives the view its own lists, so adding or removing
            // entries there leaves the node's collections unchanged. The node objects themselves
            // are shared.
            return new UnifiedFocusView
            {
                Focus = focus,
                Upstream = focus.Parents.ToList(),
                Downstream = focus.Children.ToList()
            };
        }
    }
}
