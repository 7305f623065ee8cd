using System.Collections.Generic;
using System.Linq;

namespace DNAParse.SharedClustering;

/// <summary>
/// A node of the clustering tree: a single match (<see cref="LeafNode"/>) or a group of matches
/// (<see cref="ClusterNode"/>, or a flat group such as a WIC cluster). Coordinates are the node's
/// sparse correlation vector, keyed by match index.
/// </summary>
public abstract class Node {
    protected readonly IDistanceMetric DistanceMetric;

    protected Node(int numChildren, IDistanceMetric distanceMetric) {
        NumChildren = numChildren;
        DistanceMetric = distanceMetric;
        Coords = new Dictionary<int, double>();
    }

    /// <summary>Number of leaves (matches) under this node.</summary>
    public int NumChildren { get; }

    /// <summary>The leaf at the start of this node's leaf order.</summary>
    public LeafNode FirstLeaf { get; protected set; }

    /// <summary>The leaf at the end of this node's leaf order.</summary>
    public LeafNode SecondLeaf { get; protected set; }

    public Dictionary<int, double> Coords { get; protected set; }

    private Dictionary<int, double> _significantCoords;

    /// <summary>
    /// The coordinates the distance metric counts (read once, after the node is built).
    /// </summary>
    internal Dictionary<int, double> SignificantCoords =>
        _significantCoords ??= DistanceMetric.SignificantCoordinates(Coords).ToDictionary(k => k, k => Coords[k]);

    /// <summary>
    /// Distance between the significant coordinates of this node and of the other node (values
    /// below significance, such as indirect correlations, play no part).
    /// </summary>
    public double DistanceTo(Node other) => DistanceMetric.Calculate(SignificantCoords, other.SignificantCoords);

    /// <summary>The significant coordinate keys of all leaves under this node, each once.</summary>
    public abstract IEnumerable<int> AllSignificantLeafCoords();

    /// <summary>The cluster nodes of this subtree, parent before children, first child first.</summary>
    public abstract IEnumerable<ClusterNode> GetOrderedClusterNodes();

    /// <summary>The leaves of this subtree in display order.</summary>
    public abstract IEnumerable<LeafNode> GetOrderedLeafNodes();

    /// <summary>Reverses the leaf order of this subtree.</summary>
    public abstract void Reverse();
}
