using System.Collections.Generic;

namespace AlnoTro.ViewModels
{
    /// <summary>
    /// A match in a cluster, for DataGrid display.
    /// </summary>
    public class ClusterMemberItem
    {
        public required string Name { get; init; }
        public required double SharedCm { get; init; }
        public required int SharedSegments { get; init; }
        public required double LongestBlock { get; init; }
        public required string TreeType { get; init; }
        public required int TreeSize { get; init; }
        public required string Starred { get; init; }
        public required string Hint { get; init; }
        public required string Correlated { get; init; }
        public required string TreeUrl { get; init; }
        public required string MatchUrl { get; init; }
        public required string Notes { get; init; }
        /// <summary>
        /// Kept separate from ClusterDisplayNum so the column can bind to the numeric ID while the
        /// header shows its own number.
        /// </summary>
        public required int ClusterId { get; init; } // Numeric ID for the Cluster column binding
        public required int ClusterDisplayNum { get; init; } // Display number for column header

        /// <summary>Just the cluster number for display in the column</summary>
        public string ClusterDisplay => ClusterDisplayNum.ToString();
    }

    /// <summary>
    /// An ancestor surname, for DataGrid display.
    /// </summary>
    public class AncestorItem
    {
        public required string Surname { get; init; }
        public required string Given { get; init; }
        public required string Clusters { get; init; }
        public required int MatchCount { get; init; }
        public required List<string> MatchNames { get; init; }
    }

    /// <summary>
    /// MRCA display item for the detail panel.
    /// </summary>
    public class MrcaDisplayItem
    {
        public required string AncestorName { get; init; }
        public required string AncestorYears { get; init; }
        public required bool IsMrca { get; init; }
        /// <summary>
        /// Empty string rather than "No" keeps non-MRCA rows blank in the grid.
        /// </summary>
        public string IsMrcaDisplay => IsMrca ? "Yes" : "";
        public required string SharedByNames { get; init; }
        public required int SharedByCount { get; init; }
    }

    /// <summary>
    /// Cluster navigation item.
    /// </summary>
    public class ClusterNavItem
    {
        public required int ClusterId { get; init; }
        public required string DisplayName { get; init; }
        /// <summary>
        /// StartIndex and EndIndex bound this cluster's rows in the member list, so navigation can
        /// jump to a contiguous range.
        /// </summary>
        public required int StartIndex { get; init; }
        public required int EndIndex { get; init; }
        public required int MatchCount { get; init; }
    }

    public class AllAncestorItem
    {
        public string Surname { get; set; }
        public string Given { get; set; }
        public string Years { get; set; }
        public string Clusters { get; set; }
        public int MatchCount { get; set; }
        /// <summary>
        /// Holds the tree name this ancestor came from, not a file path.
        /// </summary>
        public string Source { get; set; } // Tree name
    }

    /// <summary>Display wrapper for combobox clustering method selection.</summary>
    public class ClusteringMethodOption
    {
        public DNAParse.GarravikClustering.ClusteringMethod Method { get; }
        public string DisplayName { get; }
        /// <summary>
        /// Method is what the picker yields; DisplayName is only the label.
        /// </summary>
        public ClusteringMethodOption(DNAParse.GarravikClustering.ClusteringMethod method, string displayName)
        {
            Method = method;
            DisplayName = displayName;
        }
        /// <summary>
        /// ComboBox items without a template render through ToString, so this returns the label
        /// instead of the type name.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
