/*
 * Carries a heatmap cell's row and column, fixed at construction, plus optional details about the
 * two matches it pairs, which the code raising the event fills in.
 */
using System;
using System.Collections.Generic;

namespace AlnoTro.Controls;

public class HeatmapCellEventArgs(int row, int col) : EventArgs
{
    public int Row { get; } = row;
    public int Col { get; } = col;
    public string? MatchNameRow { get; set; }
    public string? MatchNameCol { get; set; }
    public string? MatchIdRow { get; set; }
    public string? MatchIdCol { get; set; }
    public double MatchCmRow { get; set; }
    public double MatchCmCol { get; set; }
    public float CorrelationValue { get; set; }
    public decimal IcwSharedCm { get; set; }
    public List<string>? SharedAncestors { get; set; }
    /// <summary>
    /// -1 stays when no cluster is assigned to that side.
    /// </summary>
    public int ClusterIdRow { get; set; } = -1;
    public int ClusterIdCol { get; set; } = -1;
}
