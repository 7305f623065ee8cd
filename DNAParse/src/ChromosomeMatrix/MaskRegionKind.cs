namespace DNAParse.ChromosomeMatrix;

/// <summary>What a <see cref="MaskRegion"/> is masked as.</summary>
public enum MaskRegionKind
{
    /// <summary>
    /// The kind only labels a region; MaskedFraction counts every kind alike.
    /// </summary>
    Centromere,
    PileUp
}
