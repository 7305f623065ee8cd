/*
 * Data model for a merged tree, in which each node links to parent and child nodes, carries
 * display details and a merge key, and can hold shared-cM figures per service for a match, plus
 * spouse references, counts and questionable matches.
 */
using System.Collections.Generic;

namespace DNAParse.TreeComparison
{
    public class UnifiedKitTreeNode
    {
        /// <summary>
        /// Unlike the empty-string defaults below, this and WikiTreeId start as null.
        /// </summary>
        public string ReferencePersonId { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string Years { get; set; } = string.Empty;
        public string Gender { get; set; } = string.Empty;
        public string WikiTreeId { get; set; }
        /// <summary>
        /// Both link lists start empty rather than null, so nodes can be linked without null
        /// checks.
        /// </summary>
        public List<UnifiedKitTreeNode> Parents { get; set; } = new List<UnifiedKitTreeNode>();
        public List<UnifiedKitTreeNode> Children { get; set; } = new List<UnifiedKitTreeNode>();

        public string MergeKey { get; set; } = string.Empty;

        public bool IsMatchLeaf { get; set; }
        public string LeafMatchGuid { get; set; }
        public string LeafMatchDisplayName { get; set; }
        public decimal LeafSharedCm { get; set; }
        public List<LeafServiceCm> LeafServiceCms { get; set; } = new List<LeafServiceCm>();
        public List<SpouseRef> SpouseRefs { get; set; } = new List<SpouseRef>();

        public int MatchesDescending { get; set; }
        public int BranchesWithMatches { get; set; }

        public int RecordedByCount { get; set; }

        /// <summary>
        /// Keys compare ordinally, ignoring case, so keys differing only in letter case share one
        /// entry.
        /// </summary>
        public Dictionary<string, TreePerson> ContributorsByMatch { get; set; } = new Dictionary<string, TreePerson>(System.StringComparer.OrdinalIgnoreCase);


        public List<UnifiedKitTreeNode> QuestionableMatches { get; set; } = new List<UnifiedKitTreeNode>();
    }

    public class SpouseRef
    {
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// Starts as null until a node is assigned.
        /// </summary>
        public UnifiedKitTreeNode Target { get; set; }
    }

    public class LeafServiceCm
    {
        public string Company { get; set; } = string.Empty;
        public decimal SharedCm { get; set; }
        public string MatchGuid { get; set; } = string.Empty;
    }
}
