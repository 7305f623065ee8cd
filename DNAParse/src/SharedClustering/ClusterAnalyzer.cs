using System.Collections.Generic;
using System.Linq;

namespace DNAParse.SharedClustering;

/// <summary>Summary figures of a set of primary clusters.</summary>
public class ClusterStats {
    /// <summary>Clusters of two or more matches.</summary>
    public int NumberOfClusters { get; set; }
    public double AverageClusterSize { get; set; }
    public int LargestClusterSize { get; set; }
    /// <summary>1-based position of the largest cluster in the list; 0 when there is none.</summary>
    public int LargestClusterIndex { get; set; }
    /// <summary>Clusters of a single match.</summary>
    public int Singletons { get; set; }
    /// <summary>Matches in clusters of two or more.</summary>
    public int TotalMatchesClustered { get; set; }
}

public static class ClusterAnalyzer {
    public static ClusterStats Analyze(List<Node> primaryClusters) {
        var stats = new ClusterStats();
        if (primaryClusters == null) return stats;
        for (int i = 0; i < primaryClusters.Count; i++) {
            int size = primaryClusters[i].NumChildren;
            if (size <= 1) {
                if (size == 1) stats.Singletons++;
                continue;
            }
            stats.NumberOfClusters++;
            stats.TotalMatchesClustered += size;
            if (size > stats.LargestClusterSize) {
                stats.LargestClusterSize = size;
                stats.LargestClusterIndex = i + 1;
            }
        }
        stats.AverageClusterSize = stats.NumberOfClusters > 0
            ? (double)stats.TotalMatchesClustered / stats.NumberOfClusters
            : 0;
        return stats;
    }

    public static string FormatSummary(ClusterStats stats) =>
        $"{stats.NumberOfClusters} clusters, {stats.TotalMatchesClustered} matches clustered, " +
        $"average size {stats.AverageClusterSize:F1}, largest #{stats.LargestClusterIndex} ({stats.LargestClusterSize} matches), " +
        $"{stats.Singletons} singletons";
}
