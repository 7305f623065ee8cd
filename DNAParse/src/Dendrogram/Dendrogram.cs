using System.Collections.Generic;

namespace DNAParse.Dendrogram
{
    /// <summary>Dendrogram tunables.</summary>
    public class DendrogramOptions
    {
        /// <summary>Minimum shared cM for a match to be included.</summary>
        public decimal MinCm { get; set; } = 20m;
        /// <summary>Maximum shared cM for a match to be included.</summary>
        public decimal MaxCm { get; set; } = 400m;
        /// <summary>Hard cap on the match set.</summary>
        public int MaxMatches { get; set; } = 10000;
        /// <summary>Merge strategy.</summary>
        public DendrogramLinkage Linkage { get; set; }
        /// <summary>Distance measure.</summary>
        public DendrogramMeasure Measure { get; set; }
        public bool IncludeUnconnected { get; set; }
        public bool LabelCloseFamily { get; set; } = true;
    }

    /// <summary>One match as shown in a dendrogram leaf card.</summary>
    public class DendrogramLeaf
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public double SharedCm { get; set; }
        public int SharedSegments { get; set; }
        public double LongestBlock { get; set; }
        public string MatchUrl { get; set; }
        public string TreeUrl { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// -1 until a clade is assigned.
        /// </summary>
        public int Clade { get; set; } = -1;
        public bool Paternal { get; set; }
        public bool Maternal { get; set; }
        public int SharedMatchesInRange { get; set; }
        /// <summary>"Paternal"/"Maternal"/"Both" per the leaf's side flags, or "" if unset.</summary>
        public string Side => Paternal && Maternal ? "Both" : Paternal ? "Paternal" : Maternal ? "Maternal" : "";
    }

    /// <summary>A close relative and the leaves it is linked to.</summary>
    public class DendrogramCloseRelative
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public double SharedCm { get; set; }
        /// <summary>Indices of the leaves this relative is linked to.</summary>
        public HashSet<int> Leaves { get; } = new HashSet<int>();
    }

    /// <summary>One merge step of the dendrogram.</summary>
    public class DendrogramMerge
    {
        public int Left { get; set; }
        public int Right { get; set; }
        public double Height { get; set; }
        public int Size { get; set; }
    }
}
