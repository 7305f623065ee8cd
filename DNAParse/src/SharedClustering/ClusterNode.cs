using System.Collections.Generic;
using System.Linq;

namespace DNAParse.SharedClustering;

/// <summary>
/// The merge of two nodes. Its coordinates are the children's significant coordinates averaged
/// by their leaf counts (a child without a significant value for a key counts 0 there), and its
/// leaf order is the first child's leaves followed by the second child's, each child turned so
/// that the two leaves meeting in the middle are the closest possible pair.
/// </summary>
public class ClusterNode : Node {
    public ClusterNode(Node first, Node second, double distance, IDistanceMetric distanceMetric)
        : base(first.NumChildren + second.NumChildren, distanceMetric) {
        First = first;
        Second = second;
        Distance = distance;
        Orient();
        FirstLeaf = First.FirstLeaf;
        SecondLeaf = Second.SecondLeaf;

        double n1 = first.NumChildren, n2 = second.NumChildren, n = n1 + n2;
        var coords = new Dictionary<int, double>(first.SignificantCoords.Count + second.SignificantCoords.Count);
        foreach (var kvp in first.SignificantCoords) {
            coords[kvp.Key] = kvp.Value * n1 / n;
        }
        foreach (var kvp in second.SignificantCoords) {
            coords[kvp.Key] = (coords.TryGetValue(kvp.Key, out var v) ? v : 0) + kvp.Value * n2 / n;
        }
        Coords = coords;
    }

    public Node First { get; private set; }

    public Node Second { get; private set; }

    /// <summary>The distance between the two children when they were merged.</summary>
    public double Distance { get; }

    /// <summary>
    /// Picks, among the four ways of turning the two children, the one whose inner end leaves
    /// are closest; on equal distances the fewest reversals win.
    /// </summary>
    private void Orient() {
        var options = new[] {
            (ReverseFirst: false, ReverseSecond: false, Dist: Between(First.SecondLeaf, Second.FirstLeaf)),
            (ReverseFirst: false, ReverseSecond: true, Dist: Between(First.SecondLeaf, Second.SecondLeaf)),
            (ReverseFirst: true, ReverseSecond: false, Dist: Between(First.FirstLeaf, Second.FirstLeaf)),
            (ReverseFirst: true, ReverseSecond: true, Dist: Between(First.FirstLeaf, Second.SecondLeaf)),
        };
        var best = options[0];
        foreach (var o in options.Skip(1)) {
            if (o.Dist < best.Dist) best = o;
        }
        if (best.ReverseFirst) First.Reverse();
        if (best.ReverseSecond) Second.Reverse();
    }

    private double Between(LeafNode a, LeafNode b) =>
        a == null || b == null ? double.PositiveInfinity : a.DistanceTo(b);

    public override IEnumerable<int> AllSignificantLeafCoords() =>
        GetOrderedLeafNodes().SelectMany(l => l.AllSignificantLeafCoords()).Distinct();

    public override IEnumerable<ClusterNode> GetOrderedClusterNodes() {
        var stack = new Stack<ClusterNode>();
        stack.Push(this);
        while (stack.Count > 0) {
            var node = stack.Pop();
            yield return node;
            if (node.Second is ClusterNode s) stack.Push(s);
            if (node.First is ClusterNode f) stack.Push(f);
        }
    }

    public override IEnumerable<LeafNode> GetOrderedLeafNodes() {
        var stack = new Stack<Node>();
        stack.Push(this);
        while (stack.Count > 0) {
            var node = stack.Pop();
            if (node is ClusterNode c) {
                stack.Push(c.Second);
                stack.Push(c.First);
            } else {
                foreach (var leaf in node.GetOrderedLeafNodes()) yield return leaf;
            }
        }
    }

    public override void Reverse() {
        var stack = new Stack<Node>();
        stack.Push(this);
        while (stack.Count > 0) {
            var node = stack.Pop();
            if (node is ClusterNode c) {
                (c.First, c.Second) = (c.Second, c.First);
                (c.FirstLeaf, c.SecondLeaf) = (c.SecondLeaf, c.FirstLeaf);
                stack.Push(c.First);
                stack.Push(c.Second);
            } else {
                node.Reverse();
            }
        }
    }
}
