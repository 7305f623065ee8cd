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

    /// <summary>The live state of a node while the tree is built: its nearest other node.</summary>
    private sealed class NodeState {
        public NodeState(Node node, long order) {
            Node = node;
            Order = order;
        }

        public Node Node { get; }
        /// <summary>Creation order, for ties and for which node goes first in a merge.</summary>
        public long Order { get; }
        public Neighbor? Nearest { get; set; }
        public int Version { get; set; }
    }

    /// <summary>
    /// Agglomerates the leaves: again and again the pair of live nodes with the smallest distance
    /// is merged. Each live node keeps its nearest other node, and one queue holds those; an
    /// entry goes stale when its node is merged away or finds a new nearest node. Only nodes
    /// sharing a significant coordinate are compared, since any other pair is infinitely far.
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
        var pointingAt = new Dictionary<Node, HashSet<NodeState>>();
        var queue = new PriorityQueue<(NodeState State, int Version), (double, long)>();
        long order = 0;

        long cCand=0, cFind=0, cOrph=0, cSkip=0; var swAdd=new System.Diagnostics.Stopwatch(); var swFind=new System.Diagnostics.Stopwatch();
        IEnumerable<NodeState> Candidates(NodeState state) {
            var seen = new HashSet<NodeState> { state };
            foreach (var key in state.Node.SignificantCoords.Keys) {
                if (!byCoord.TryGetValue(key, out var set)) continue;
                foreach (var other in set) {
                    if (seen.Add(other)) { cCand++; yield return other; }
                }
            }
        }

        bool Closer(Neighbor candidate, NodeState candidateState, NodeState state) {
            if (state.Nearest is not { } current) return true;
            if (candidate.DistanceSquared != current.DistanceSquared) return candidate.DistanceSquared < current.DistanceSquared;
            return candidateState.Order < states[current.Node].Order;
        }

        void SetNearest(NodeState state, Neighbor? nearest) {
            if (state.Nearest is { } old && pointingAt.TryGetValue(old.Node, out var olds)) olds.Remove(state);
            state.Nearest = nearest;
            state.Version++;
            if (nearest is { } n) {
                if (!pointingAt.TryGetValue(n.Node, out var set)) pointingAt[n.Node] = set = new HashSet<NodeState>();
                set.Add(state);
                queue.Enqueue((state, state.Version), (n.DistanceSquared, Math.Min(state.Order, states[n.Node].Order)));
            }
        }

        void FindNearest(NodeState state) {
            Neighbor? best = null;
            NodeState bestState = null;
            foreach (var other in Candidates(state)) {
                var neighbor = new Neighbor(other.Node, state.Node);
                if (double.IsNaN(neighbor.DistanceSquared) || double.IsPositiveInfinity(neighbor.DistanceSquared)) continue;
                if (best is not { } b || neighbor.DistanceSquared < b.DistanceSquared
                    || (neighbor.DistanceSquared == b.DistanceSquared && other.Order < bestState.Order)) {
                    best = neighbor;
                    bestState = other;
                }
            }
            SetNearest(state, best);
        }

        // Adds a node: finds its nearest node, and becomes the nearest of any node it is closer to.
        NodeState AddLive(Node node) {
            var state = new NodeState(node, order++);
            states[node] = state;
            Neighbor? best = null;
            NodeState bestState = null;
            foreach (var other in Candidates(state)) {
                var neighbor = new Neighbor(other.Node, node);
                if (double.IsNaN(neighbor.DistanceSquared) || double.IsPositiveInfinity(neighbor.DistanceSquared)) continue;
                if (best is not { } b || neighbor.DistanceSquared < b.DistanceSquared
                    || (neighbor.DistanceSquared == b.DistanceSquared && other.Order < bestState.Order)) {
                    best = neighbor;
                    bestState = other;
                }
                var back = new Neighbor { Node = node, DistanceSquared = neighbor.DistanceSquared };
                if (Closer(back, state, other)) SetNearest(other, back);
            }
            foreach (var key in node.SignificantCoords.Keys) {
                if (!byCoord.TryGetValue(key, out var set)) byCoord[key] = set = new HashSet<NodeState>();
                set.Add(state);
            }
            SetNearest(state, best);
            return state;
        }

        void RemoveLive(NodeState state) {
            states.Remove(state.Node);
            foreach (var key in state.Node.SignificantCoords.Keys) {
                if (byCoord.TryGetValue(key, out var set)) set.Remove(state);
            }
            SetNearest(state, null);
        }

        progressCallback?.Invoke($"Finding neighbors of {leaves.Count} matches...");
        foreach (var leaf in leaves) AddLive(leaf);

        int merges = 0;
        while (queue.TryDequeue(out var item, out _)) {
            var (state, version) = item;
            if (version != state.Version || !states.ContainsKey(state.Node)
                || state.Nearest is not { } nearest || !states.ContainsKey(nearest.Node)) continue;
            var other = states[nearest.Node];

            // The older node goes first.
            var (first, second) = other.Order < state.Order ? (other, state) : (state, other);
            var merged = new ClusterNode(first.Node, second.Node, nearest.DistanceSquared, _distanceMetric);
            RemoveLive(first);
            RemoveLive(second);
            // Nodes whose nearest node was merged away look again once the merged node is live.
            // Every other live node was at least as far as the lost one, so when the merged node
            // is no farther than that, it is the new nearest without a search.
            var orphans = new Dictionary<NodeState, double>();
            foreach (var gone in new[] { first.Node, second.Node }) {
                if (!pointingAt.Remove(gone, out var set)) continue;
                foreach (var orphan in set) {
                    orphans[orphan] = orphan.Nearest?.DistanceSquared ?? double.PositiveInfinity;
                }
            }
            foreach (var orphan in orphans.Keys) SetNearest(orphan, null);
            swAdd.Start(); AddLive(merged); swAdd.Stop(); swFind.Start();
            foreach (var (orphan, lost) in orphans) { cOrph++;
                if (!states.ContainsKey(orphan.Node)) continue;
                if (orphan.Nearest is { } found && found.Node == merged && found.DistanceSquared <= lost) { cSkip++; continue; }
                cFind++; FindNearest(orphan);
            } swFind.Stop();

            if (++merges % 100 == 0) {
                cancellationToken.ThrowIfCancellationRequested();
                progressCallback?.Invoke($"Clustering: {merges} merges, {states.Count} groups left");
            }
        }

        Console.WriteLine($"cand={cCand} orph={cOrph} skip={cSkip} find={cFind} add={swAdd.Elapsed} find={swFind.Elapsed}");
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
