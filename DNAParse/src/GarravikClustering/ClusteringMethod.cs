namespace DNAParse.GarravikClustering
{
    /// <summary>How <see cref="GarravikClusteringService.RunAsync"/> finds the clusters.</summary>
    public enum ClusteringMethod
    {
        /// <summary>Hierarchical clustering of the shared-match vectors.</summary>
        Hierarchical = 0,
        /// <summary>WIC threshold clustering (<see cref="WicClusteringEngine"/>).</summary>
        WIC = 1,
        /// <summary>The same as <see cref="WIC"/> (shown as "Threshold").</summary>
        Incremental = WIC,
    }

    /// <summary>
    /// Share of a cluster's other members a WIC member must be in common with:
    /// Easy 0.33, Standard 0.5, Strict 0.65.
    /// </summary>
    public enum WicThreshold
    {
        Easy = 0,
        Standard = 1,
        Strict = 2,
    }
}
