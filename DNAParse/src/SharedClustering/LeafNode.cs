using System.Collections.Generic;
using System.Linq;

namespace DNAParse.SharedClustering;

/// <summary>One match in the clustering tree.</summary>
public class LeafNode : Node {
    /// <summary>
    /// <paramref name="coords"/> is the match's correlation-matrix row; the non-zero cells become
    /// the sparse coordinates (key = column index).
    /// </summary>
    public LeafNode(int index, float[] coords, IDistanceMetric distanceMetric)
        : base(1, distanceMetric) {
        Index = index;
        var dict = new Dictionary<int, double>();
        if (coords != null) {
            for (int i = 0; i < coords.Length; i++) {
                if (coords[i] != 0) dict[i] = coords[i];
            }
        }
        Coords = dict;
        FirstLeaf = this;
        SecondLeaf = this;
    }

    /// <summary>The match index (position in the clustering set).</summary>
    public int Index { get; }

    public override IEnumerable<int> AllSignificantLeafCoords() => DistanceMetric.SignificantCoordinates(Coords);

    public override IEnumerable<ClusterNode> GetOrderedClusterNodes() => Enumerable.Empty<ClusterNode>();

    public override IEnumerable<LeafNode> GetOrderedLeafNodes() {
        yield return this;
    }

    /// <summary>A single leaf has nothing to reverse.</summary>
    public override void Reverse() { }
}
