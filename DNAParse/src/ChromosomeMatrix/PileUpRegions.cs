using System;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse.ChromosomeMatrix;

/// <summary>
/// Chromosome regions masked from statistics: centromeres and known pile-up regions.
/// Coordinates are in bases, GRCh37/hg19.
/// </summary>
public static class PileUpRegions
{
    // chromosome lengths in bp: index 1-22, then 23 for X
    private static readonly long[] Lengths =
    {
        0, 249250621, 243199373, 198022430, 191154276, 180915260, 171115067, 159138663,
        146364022, 141213431, 135534747, 135006516, 133851895, 115169878, 107349540,
        102531392, 90354753, 81195210, 78077248, 59128983, 63025520, 48129895, 51304566, 155270560
    };

    /// <summary>
    /// Index 0 is a placeholder so a chromosome number indexes directly. Each entry spans 3,000,000
    /// bp.
    /// </summary>
    private static readonly (long Start, long End)[] Centromeres =
    {
        (0, 0),
        (121_535_434, 124_535_434), (92_326_171, 95_326_171), (90_504_854, 93_504_854),
        (49_660_117, 52_660_117), (46_405_641, 49_405_641), (58_830_166, 61_830_166),
        (58_054_331, 61_054_331), (43_838_887, 46_838_887), (47_367_679, 50_367_679),
        (39_254_935, 42_254_935), (51_644_205, 54_644_205), (34_856_694, 37_856_694),
        (16_000_000, 19_000_000), (16_000_000, 19_000_000), (17_000_000, 20_000_000),
        (35_335_801, 38_335_801), (22_263_006, 25_263_006), (15_460_898, 18_460_898),
        (24_681_782, 27_681_782), (26_369_569, 29_369_569), (11_288_129, 14_288_129),
        (13_000_000, 16_000_000), (58_632_012, 61_632_012)
    };

    /// <summary>
    /// Builds one centromere for each chromosome from 1 to 23, plus three pile-up regions.
    /// </summary>
    private static List<MaskRegion> BuildAll()
    {
        var all = new List<MaskRegion>();
        for (var c = 1; c <= 23; c++)
        {
            all.Add(new MaskRegion(c, Centromeres[c].Start, Centromeres[c].End, MaskRegionKind.Centromere, "Centromere"));
        }

        all.Add(new MaskRegion(6, 28477797, 33448354, MaskRegionKind.PileUp, "HLA / MHC pile-up"));
        all.Add(new MaskRegion(8, 8100000, 11900000, MaskRegionKind.PileUp, "8p23.1 pile-up"));
        all.Add(new MaskRegion(15, 20000000, 30000000, MaskRegionKind.PileUp, "15q11-q13 pile-up"));

        return all.OrderBy(r => r.Chromosome).ThenBy(r => r.StartBp).ToList();
    }

    /// <summary>Every masked region, for all chromosomes.</summary>
    public static IReadOnlyList<MaskRegion> All { get; } = BuildAll();

    /// <summary>Approximate length in bp of a chromosome (for drawing its outline), 0 for unknown.</summary>
    public static long ChromosomeLength(int chromosome)
    {
        // Returns 0 for chromosome 0, for negatives and for anything above 23.
        if (chromosome < 1 || chromosome >= Lengths.Length)
        {
            return 0;
        }

        return Lengths[chromosome];
    }

    /// <summary>All masked regions on one chromosome.</summary>
    public static IReadOnlyList<MaskRegion> For(int chromosome) =>
        All.Where(r => r.Chromosome == chromosome).ToList();

    /// <summary>Masked regions on a chromosome that overlap a span of bp.</summary>
    public static IReadOnlyList<MaskRegion> Overlapping(int chromosome, double startBp, double endBp)
    {
        // A reversed span is swapped rather than rejected.
        if (endBp < startBp)
        {
            (startBp, endBp) = (endBp, startBp);
        }

        return All.Where(r => r.Chromosome == chromosome && r.Overlaps(startBp, endBp)).ToList();
    }

    /// <summary>
    /// The fraction (0-1) of a bp span covered by masked regions.
    /// </summary>
    public static double MaskedFraction(int chromosome, double startBp, double endBp)
    {
        if (endBp < startBp)
        {
            (startBp, endBp) = (endBp, startBp);
        }

        var spanBp = endBp - startBp;
        // A zero-width span returns 0 instead of dividing by zero.
        if (spanBp <= 0)
        {
            return 0;
        }

        double masked = 0;
        double last = startBp;                                   // count each overlap once

        foreach (var r in Overlapping(chromosome, startBp, endBp).OrderBy(r => r.StartBp))
        {
            // Clipping at last drops the part already counted. For example, regions 10-20 and
            // 15-25 over the span 0-30 add 10 + 5, giving 0.5.
            var clippedStart = Math.Max(Math.Max(r.StartBp, startBp), last);
            var clippedEnd = Math.Min(r.EndBp, endBp);
            if (clippedEnd > clippedStart)
            {
                masked += clippedEnd - clippedStart;
                last = clippedEnd;
            }
        }

        return masked / spanBp;
    }

    /// <summary>
    /// Converts a position to bp: a value under 1,000 in magnitude is taken as megabases.
    /// </summary>
    public static double ToBasePairs(double position) => Math.Abs(position) < 1000 ? position * 1_000_000 : position;
}
