using System.Collections.Generic;

namespace DNAParse.TreeComparison
{
    /// <summary>
    /// One person in a match's family tree rendered for tree-to-tree comparison.
    /// </summary>
    public class MergedTreeNode
    {
        public int GenerationsFromAncestor { get; set; }
        /// <summary>
        /// The strings default to empty rather than null. HasYears tests Years with IsNullOrEmpty,
        /// so an empty string hides the year line.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;
        public string Years { get; set; } = string.Empty;
        public string Gender { get; set; } = string.Empty;
        public string BirthPlace { get; set; } = string.Empty;
        public string DeathPlace { get; set; } = string.Empty;
        public bool IsMatch { get; set; }
        public string MatchGuid { get; set; } = string.Empty;
        public decimal MatchSharedCm { get; set; }
        /// <summary>
        /// This starts as an empty list, so HasAnyChildren reads Count directly. Assigning null
        /// here would make that throw.
        /// </summary>
        public List<MergedTreeNode> Children { get; set; } = new List<MergedTreeNode>();

        // Populated on a node in the unified kit tree. BirthYear / DeathYear
        // stay null when unknown, unlike Years (a human-formatted range string).
        public int PersonId { get; set; }
        /// <summary>
        /// A null value means the year is unknown. This is kept apart from Years so that 0 is never
        /// mistaken for a real year.
        /// </summary>
        public int? BirthYear { get; set; }
        public int? DeathYear { get; set; }
        /// <summary>
        /// Unlike the display strings, this has no default and may be null.
        /// </summary>
        public string WikiTreeId { get; set; }

        // Number of matches contributing to this node.
        public int ContributingMatchCount { get; set; }

        // True for an ancestor shared by several matches.
        public bool IsCommonAncestor { get; set; }

        // True when at least one year is available. Drives whether the year
        // range line is shown under the name.
        public bool HasYears => !string.IsNullOrEmpty(Years);

        // True when this node has children — drives whether to render an
        // expand/collapse chevron at all.
        public bool HasAnyChildren => Children.Count > 0;
    }
}
