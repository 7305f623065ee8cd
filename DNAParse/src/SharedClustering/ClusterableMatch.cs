using System.Collections.Generic;

namespace DNAParse.SharedClustering;

/// <summary>
/// A match ready for clustering: its position in the clustering set and the positions of the
/// matches it shares DNA with (its in-common-with list).
/// </summary>
public class ClusterableMatch {
    public ClusterableMatch(int index, Match match, HashSet<int> coords) {
        Index = index;
        Match = match;
        Coords = coords ?? new HashSet<int>();
    }

    /// <summary>Position of this match in the clustering set (also its matrix row/column).</summary>
    public int Index { get; }

    public Match Match { get; }

    /// <summary>Indexes of the matches listed as shared with this one.</summary>
    public HashSet<int> Coords { get; }
}
