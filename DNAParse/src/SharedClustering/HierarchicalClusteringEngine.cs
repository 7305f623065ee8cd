using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DNAParse.SharedClustering;

/// <summary>
/// Hierarchical clustering of matches by their shared-match vectors. Each clusterable match
/// becomes a leaf whose coordinates are its row of the appearance-weighted correlation matrix;
/// the closest pair of nodes (by the overlap-weighted distance) is merged again and again until
/// no pair overlaps. The separate trees left are then joined, largest first, into one tree whose
/// leaf order is the heat-map order. Primary clusters are the largest subtrees whose leaves are
/// densely connected by direct shared matches.
/// </summary>
public class HierarchicalClusteringEngine {
    /// <summary>A subtree is a primary cluster when at least this share of its cells is direct.</summary>
    public const double MinClusterDensity = 0.5;

    /// <summary>Matches above this many cM count as immediate family for the matrix.</summary>
    private const double ImmediateFamilyCm = 200;

    private readonly IDistanceMetric _distanceMetric;

    public HierarchicalClusteringEngine() : this(new OverlapWeightedEuclideanDistanceSquared()) { }

    public HierarchicalClusteringEngine(IDistanceMetric distanceMetric) {
        _distanceMetric = distanceMetric;
    }

    /// <summary>
    /// Clusters the matches.
    /// </summary>
    /// <param name="minCm">Matches below this are not clustered (they still count as shared matches).</param>
    /// <param name="minClusterSize">Smallest primary cluster.</param>
    /// <param name="maxClusterSize">Largest primary cluster; 0 means no limit.</param>
    /// <param name="minCmToCluster">A second lower cM bound for leaves; 0 means none.</param>
    /// <param name="knownPairDistances">Shared cM between match pairs, keyed by match index; null to derive strengths from the shared lists alone.</param>
    /// <returns>The joined tree (one root, or none with fewer than two leaves), the primary
    /// clusters in leaf order, and the correlation matrix.</returns>
    public async Task<(List<ClusterNode> ClusterNodes, List<Node> PrimaryClusters, ConcurrentDictionary<int, float[]> Matrix)> ClusterAsync(
        List<ClusterableMatch> clusterableMatches,
        double minCm,
        int minClusterSize,
        int maxClusterSize,
        double minCmToCluster,
        Action<string> progressCallback = null,
        CancellationToken cancellationToken = default,
        Dictionary<(int, int), float> knownPairDistances = null) {
        var immediateFamily = clusterableMatches.Where(m => m.Match.SharedCentimorgans > ImmediateFamilyCm).ToList();
        if (immediateFamily.Count > clusterableMatches.Count / 2) {
            immediateFamily.Clear();
        }

        progressCallback?.Invoke($"Building correlation matrix for {clusterableMatches.Count} matches...");
        var matrixBuilder = new AppearanceWeightedMatrixBuilder(Math.Max(minCm, minCmToCluster), 100);
        var matrix = await matrixBuilder.CorrelateAsync(clusterableMatches, immediateFamily, progressCallback,
            cancellationToken, knownPairDistances);

        cancellationToken.ThrowIfCancellationRequested();

        var (roots, primary) = await Task.Run(() => {
            var root = BuildTree(matrix, clusterableMatches, progressCallback, cancellationToken);
            var clusters = root == null
                ? new List<Node>()
                : ExtractPrimaryClusters(root, Math.Max(1, minClusterSize), maxClusterSize);
            return (root == null ? new List<ClusterNode>() : new List<ClusterNode> { root }, clusters);
        }, cancellationToken);

        progressCallback?.Invoke($"Clustering complete: {primary.Count} clusters");
        return (roots, primary, matrix);
    }

    /// <summary>How many nearest nodes each live node keeps while the tree is built.</summary>
    private const int NearListSize = 16;

    /// <summary>
    /// The live state of a node while the tree is built: its nearest other nodes, nearest first.
    /// Every live node missing from <see cref="Near"/> is at least <see cref="Threshold"/> away,
    /// so while a live entry is left its first one is the true nearest node.
    /// </summary>
    private sealed class NodeState {
        public NodeState(Node node, long order) {
            Node = node;
            Order = order;
        }

        public Node Node { get; }
        /// <summary>Creation order, for ties and for which node goes first in a merge.</summary>
        public long Order { get; }
        public List<(Neighbor Neighbor, long Order)> Near { get; } = new();
        public double Threshold { get; set; } = double.PositiveInfinity;
        public int Version { get; set; }
    }

    private static int Compare((Neighbor Neighbor, long Order) a, (Neighbor Neighbor, long Order) b) {
        int c = a.Neighbor.DistanceSquared.CompareTo(b.Neighbor.DistanceSquared);
        return c != 0 ? c : a.Order.CompareTo(b.Order);
    }

    /// <summary>
    /// Agglomerates the leaves: again and again the pair of live nodes with the smallest distance
    /// is merged. Each live node keeps a short list of its nearest nodes, and one queue holds each
    /// node's nearest; an entry goes stale when its node is merged away or finds a new nearest
    /// node. Only nodes sharing a significant coordinate are compared, since any other pair is
    /// infinitely far.
    /// </summary>
    private ClusterNode BuildTree(
        ConcurrentDictionary<int, float[]> matrix,
        List<ClusterableMatch> clusterableMatches,
        Action<string> progressCallback,
        CancellationToken cancellationToken) {
        var leaves = matrix.OrderBy(kvp => kvp.Key)
            .Select(kvp => new LeafNode(kvp.Key, kvp.Value, _distanceMetric))
            .ToList();
        if (leaves.Count < 2) return null;

        var states = new Dictionary<Node, NodeState>();
        var byCoord = new Dictionary<int, HashSet<NodeState>>();
        var queue = new PriorityQueue<(NodeState State, int Version), (double, long)>();
        long order = 0;

        IEnumerable<NodeState> Candidates(NodeState state) {
            var seen = new HashSet<NodeState> { state };
            foreach (var key in state.Node.SignificantCoords.Keys) {
                if (!byCoord.TryGetValue(key, out var set)) continue;
                foreach (var other in set) {
                    if (seen.Add(other)) yield return other;
                }
            }
        }

        // Queues the node's first live entry as its nearest, searching all candidates again
        // when no live entry is left.
        void Refresh(NodeState state) {
            state.Near.RemoveAll(e => !states.ContainsKey(e.Neighbor.Node));
            if (state.Near.Count == 0 && !double.IsPositiveInfinity(state.Threshold)) {
                var all = new List<(Neighbor, long)>();
                foreach (var other in Candidates(state)) {
                    var neighbor = new Neighbor(other.Node, state.Node);
                    if (!double.IsNaN(neighbor.DistanceSquared) && !double.IsPositiveInfinity(neighbor.DistanceSquared)) {
                        all.Add((neighbor, other.Order));
                    }
                }
                all.Sort(Compare);
                state.Near.AddRange(all.Take(NearListSize));
                state.Threshold = all.Count > NearListSize ? all[NearListSize].Item1.DistanceSquared : double.PositiveInfinity;
            }
            state.Version++;
            if (state.Near.Count > 0) {
                var (nearest, nearestOrder) = state.Near[0];
                queue.Enqueue((state, state.Version), (nearest.DistanceSquared, Math.Min(state.Order, nearestOrder)));
            }
        }

        // Offers a newly live node to a node's list; returns whether it became the nearest.
        bool Offer(NodeState state, Neighbor neighbor, long neighborOrder) {
            if (neighbor.DistanceSquared >= state.Threshold) return false;
            var entry = (neighbor, neighborOrder);
            int at = state.Near.FindIndex(e => Compare(entry, e) < 0);
            if (at < 0) at = state.Near.Count;
            state.Near.Insert(at, entry);
            if (state.Near.Count > NearListSize) {
                state.Threshold = state.Near[^1].Neighbor.DistanceSquared;
                state.Near.RemoveAt(state.Near.Count - 1);
            }
            return at == 0;
        }

        void AddLive(Node node) {
            var state = new NodeState(node, order++);
            var all = new List<(Neighbor, long)>();
            foreach (var other in Candidates(state)) {
                var neighbor = new Neighbor(other.Node, node);
                if (double.IsNaN(neighbor.DistanceSquared) || double.IsPositiveInfinity(neighbor.DistanceSquared)) continue;
                all.Add((neighbor, other.Order));
                if (Offer(other, new Neighbor { Node = node, DistanceSquared = neighbor.DistanceSquared }, state.Order)) {
                    Refresh(other);
                }
            }
            all.Sort(Compare);
            state.Near.AddRange(all.Take(NearListSize));
            state.Threshold = all.Count > NearListSize ? all[NearListSize].Item1.DistanceSquared : double.PositiveInfinity;
            states[node] = state;
            foreach (var key in node.SignificantCoords.Keys) {
                if (!byCoord.TryGetValue(key, out var set)) byCoord[key] = set = new HashSet<NodeState>();
                set.Add(state);
            }
            Refresh(state);
        }

        void RemoveLive(NodeState state) {
            states.Remove(state.Node);
            foreach (var key in state.Node.SignificantCoords.Keys) {
                if (byCoord.TryGetValue(key, out var set)) set.Remove(state);
            }
        }

        progressCallback?.Invoke($"Finding neighbors of {leaves.Count} matches...");
        foreach (var leaf in leaves) AddLive(leaf);

        // A node whose nearest node was merged away keeps its queued entry, which is no farther
        // than its new nearest node; when that entry comes up, the node looks again.
        int merges = 0;
        while (queue.TryDequeue(out var item, out _)) {
            var (state, version) = item;
            if (version != state.Version || !states.ContainsKey(state.Node)) continue;
            var nearest = state.Near[0].Neighbor;
            if (!states.TryGetValue(nearest.Node, out var other)) {
                Refresh(state);
                continue;
            }

            // The older node goes first.
            var (first, second) = other.Order < state.Order ? (other, state) : (state, other);
            var merged = new ClusterNode(first.Node, second.Node, nearest.DistanceSquared, _distanceMetric);
            RemoveLive(first);
            RemoveLive(second);
            AddLive(merged);

            if (++merges % 100 == 0) {
                cancellationToken.ThrowIfCancellationRequested();
                progressCallback?.Invoke($"Clustering: {merges} merges, {states.Count} groups left");
            }
        }

        var live = states.Keys.ToList();
        // Join what is left (unconnected groups and lone matches): larger groups first, then the
        // strongest first match; the joins are infinitely far apart.
        var cmByIndex = clusterableMatches.ToDictionary(m => m.Index, m => m.Match.SharedCentimorgans);
        var rest = live
            .OrderByDescending(n => n.NumChildren)
            .ThenByDescending(n => cmByIndex.TryGetValue(n.FirstLeaf.Index, out var cm) ? cm : 0)
            .ThenBy(n => n.FirstLeaf.Index)
            .ToList();
        Node root = rest[0];
        foreach (var next in rest.Skip(1)) {
            root = new ClusterNode(root, next, double.PositiveInfinity, _distanceMetric);
        }
        return (ClusterNode)root;
    }

    /// <summary>
    /// Walks the tree from the root: a subtree is taken as a primary cluster when its size is
    /// within the limits, at least <see cref="MinClusterDensity"/> of its cells (in the direct
    /// shared-match grid of its leaves, the diagonal included) are set, and, for a merge, its two
    /// halves were joined at a finite distance and at least that share of the cells between the
    /// two halves is set too (so two dense groups held together by a few links stay apart).
    /// Otherwise its two halves are tried. Clusters come out in leaf order.
    /// </summary>
    private static List<Node> ExtractPrimaryClusters(ClusterNode root, int minClusterSize, int maxClusterSize) {
        var ordered = root.GetOrderedLeafNodes().ToList();
        var grid = new MatchMatrix(ordered);
        var clusters = new List<Node>();

        var stack = new Stack<(Node Node, int Start)>();
        stack.Push((root, 0));
        while (stack.Count > 0) {
            var (node, start) = stack.Pop();
            int n = node.NumChildren;
            if (n < minClusterSize) continue;
            int end = start + n - 1;
            bool isCluster = (maxClusterSize <= 0 || n <= maxClusterSize)
                && grid.CountSetInRange(start, end, start, end) >= MinClusterDensity * n * n;
            if (isCluster && node is ClusterNode merge) {
                int split = start + merge.First.NumChildren;
                double between = grid.CountSetInRange(start, split - 1, split, end)
                    + grid.CountSetInRange(split, end, start, split - 1);
                isCluster = !double.IsPositiveInfinity(merge.Distance)
                    && between >= MinClusterDensity * 2.0 * merge.First.NumChildren * merge.Second.NumChildren;
            }
            if (isCluster) {
                clusters.Add(node);
            } else if (node is ClusterNode c) {
                stack.Push((c.Second, start + c.First.NumChildren));
                stack.Push((c.First, start));
            }
        }
        return clusters;
    }
}
