namespace ElvoNo.CLM3D
{
    // The option sets of a CLM3D run. Report <meta> tags store these names (ToString) and
    // ClusterTool.FromFolder reads them back with Enum.TryParse, so renaming a member breaks
    // reading older reports.

    /// <summary>Share of the remaining pool a match may be linked to and still join a cluster:
    /// 1/3, 1/2 or 2/3 (ClusterTool.ThresholdWeight).</summary>
    public enum InclusionThreshold
    {
        Lenient,
        Standard,
        Stringent
    }

    /// <summary>Order of the matches inside each drawn cluster.</summary>
    public enum SortOption
    {
        ByInclusion,
        BycM
    }

    /// <summary>Order of the clusters; the Multi options also group related clusters into
    /// superclusters.</summary>
    public enum ClusterSortOption
    {
        BySize,
        BycM,
        BySizeMulti,
        BycMMulti
    }

    /// <summary>How tags shared by matches weigh in the clustering.</summary>
    public enum TagWeightOption
    {
        None,
        ClusterWeight,
        ClusterFull,
        SuperCluster
    }

    /// <summary>Which parent's side a run keeps (ClmRunFilter.KeepsSide); All keeps every
    /// match.</summary>
    public enum ParentSideFilter
    {
        All,
        Maternal,
        Paternal,
        Both,
        Unknown
    }
}
