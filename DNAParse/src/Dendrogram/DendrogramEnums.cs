namespace DNAParse.Dendrogram
{
    /// <summary>How the distance from a merged group to another group is taken.</summary>
    public enum DendrogramLinkage
    {
        /// <summary>Size-weighted mean of the two groups' distances.</summary>
        Average = 0,
        /// <summary>The nearer of the two distances.</summary>
        Single = 1,
        /// <summary>The farther of the two distances.</summary>
        Complete = 2,
    }

    /// <summary>What the dendrogram's distances measure.</summary>
    public enum DendrogramMeasure
    {
        /// <summary>Shared cM between the matches (height = top cM minus the linking cM).</summary>
        SharedDna = 0,
        /// <summary>Overlap of the matches' shared-match lists (Jaccard distance).</summary>
        SharedMatches = 1,
    }
}
