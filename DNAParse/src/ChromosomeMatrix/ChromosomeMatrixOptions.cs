namespace DNAParse.ChromosomeMatrix;

/// <summary>
/// With all defaults, only ICW-linked kits are kept, there is no SNP or overlap filter, the Other
/// Parent threshold is 15 cM, and every chromosome is built.
/// </summary>
public class ChromosomeMatrixOptions
{
    /// <summary>Minimum SNP count for a segment (0 or less disables the filter)</summary>
    public int MinSnps { get; set; }

    /// <summary>When false, only kits with ICW data and segment rows are kept</summary>
    public bool IncludeNonIcw { get; set; }

    /// <summary>
    /// Minimum bp overlap, expressed as the smaller segment's equivalent cM, for two
    /// segments in the same group — keeps segments that merely graze each other apart.
    /// </summary>
    public double MinOverlapCm { get; set; }

    /// <summary>
    /// Minimum overlap (cM) for two overlapping segments of unlinked kits to be listed
    /// as an "Other Parent" pair. 0 or less uses the default.
    /// </summary>
    public double OtherParentMinCm { get; set; }

    /// <summary>Only this chromosome (1-22, 23 for X); 0 for all</summary>
    public int Chromosome { get; set; }
}
