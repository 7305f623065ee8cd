namespace DNAParse.ChromosomeMatrix;

/// <summary>
/// A stretch of a chromosome whose shared segments are not reliable to count — a centromere or
/// a pile-up region.
/// </summary>
public sealed class MaskRegion
{
    /// <summary>
    /// Positions are not checked. Overlaps assumes startBp is below endBp.
    /// </summary>
    public MaskRegion(int chromosome, long startBp, long endBp, MaskRegionKind kind, string name)
    {
        Chromosome = chromosome;
        StartBp = startBp;
        EndBp = endBp;
        Kind = kind;
        Name = name;
    }

    /// <summary>1-22, or 23 for X</summary>
    public int Chromosome { get; }
    /// <summary>
    /// Overlaps treats the bounds as half-open, so a span that only touches StartBp or EndBp does
    /// not overlap.
    /// </summary>
    public long StartBp { get; }
    public long EndBp { get; }
    public MaskRegionKind Kind { get; }
    public string Name { get; }

    /// <summary>True when the given bp span overlaps the region.</summary>
    public bool Overlaps(double startBp, double endBp) => startBp < EndBp && endBp > StartBp;
}
