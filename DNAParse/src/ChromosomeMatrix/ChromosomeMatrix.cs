using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseCore;

namespace DNAParse.ChromosomeMatrix;

public class ChromosomeMatrix
{
    /// <summary>
    /// The arrays are kept by reference. All are Rows.Count square, and their indexes are positions
    /// in Rows.
    /// </summary>
    public ChromosomeMatrix(int chromosome, List<CMA_Chromo> rows, bool[][] shared, int[][] groupCells)
    {
        Chromosome = chromosome;
        Rows = rows;
        Shared = shared;
        GroupCells = groupCells;
    }

    /// <summary>1-22 for autosomes, 23 for X</summary>
    public int Chromosome { get; }

    /// <summary>
    /// Sorted by Start, as Build passes them.
    /// </summary>
    public List<CMA_Chromo> Rows { get; }

    /// <summary>shared[row][column] — the cell is on the list and the two segments overlap enough</summary>
    public bool[][] Shared { get; }

    /// <summary>
    /// group id for each row/column pair; 0 is no group
    /// </summary>
    public int[][] GroupCells { get; }

    /// <summary>Whether both rows belong to the same person or an ICW links the column's person to the row's person.</summary>
    public bool[][] OnList { get; set; } = Array.Empty<bool[]>();

    /// <summary>
    /// In order of each group's first row. Number runs from 1.
    /// </summary>
    public List<SegmentGroup> Groups { get; } = new();

    /// <summary>Overlapping segment pairs of kits that are not linked to each other — likely the other parent's segment.</summary>
    public List<OverlapPair> OtherParentPairs { get; } = new();

    /// <summary>The group that output row <paramref name="row"/> belongs to, if any.</summary>
    public SegmentGroup? GroupOfRow(int row)
    {
        // The diagonal cell carries the row's own group ID.
        int id = GroupCells[row][row];
        return id == 0 ? null : Groups.FirstOrDefault(g => g.GroupId == id);
    }

    public string Label => Chromosome == 23 ? "X" : Chromosome.ToString();
}

/// <summary>
/// Build always sets RowA below RowB. Both index the same matrix's Rows.
/// </summary>
public class OverlapPair
{
    public OverlapPair(int rowA, int rowB, double overlapCm)
    {
        RowA = rowA;
        RowB = rowB;
        OverlapCm = overlapCm;
    }

    public int RowA { get; }

    public int RowB { get; }

    /// <summary>How much of the chromosome the two segments have in common (cM of the smaller)</summary>
    public double OverlapCm { get; }
}

public class SegmentGroup
{
    /// <summary>Per-chromosome catalog number, 1-based, in order of start position</summary>
    public int Number { get; set; }

    /// <summary>Shared id linking the group's cells in <see cref="ChromosomeMatrix.GroupCells"/></summary>
    public int GroupId { get; set; }

    public int Chromosome { get; set; }

    /// <summary>Outer bp bounds of the segments in the group</summary>
    public decimal SpanStart { get; set; }

    public decimal SpanEnd { get; set; }

    /// <summary>Bp positions common to every segment in the group, null when they do not overlap</summary>
    public decimal? OverlapStart { get; set; }

    public decimal? OverlapEnd { get; set; }

    /// <summary>Indexes into the chromosome's <see cref="ChromosomeMatrix.Rows"/>.</summary>
    public List<int> Rows { get; set; } = new();

    public string ChromosomeLabel => Chromosome == 23 ? "X" : Chromosome.ToString();
}
