using System;

namespace DNAParse.SharedClustering;

/// <summary>
/// Represents a neighbor point with its distance squared
/// </summary>
public struct Neighbor : IComparable<Neighbor> {
    public Node Node { get; set; }
    public double DistanceSquared { get; set; }

    public Neighbor(Node node, Node parent) {
        Node = node;
        DistanceSquared = node.DistanceTo(parent);
    }

    /// <summary>
    /// Compare neighbors for min-heap ordering
    /// </summary>
    public int CompareTo(Neighbor other) {
        // double.CompareTo orders NaN before every number, and equal distances compare as 0.
        return DistanceSquared.CompareTo(other.DistanceSquared);
    }
}
