using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DNAParse.SharedClustering;

namespace DNAParse.GarravikClustering
{
    /// <summary>
    /// Adapts WIC string-based cluster output into SharedClustering Node/LeafNode structures.
    /// </summary>
    public static class WicResultAdapter
    {
        /// <summary>
        /// Convert WIC clusters (lists of match ID strings) into shared clustering nodes.
        /// Produces cluster nodes (one per WIC cluster) and leaf nodes (grouped by cluster, then unclustered matches).
        /// WicClusterNode is a Node representing one flat WIC cluster, not the root of the tree.
        /// </summary>
        /// <param name="wicClusters">WIC output: list of clusters, each a list of match ID strings</param>
        /// <param name="clusterableMatches">All clusterable matches (to map ID strings → Index ints)</param>
        /// <param name="correlationMatrix">Correlation matrix for leaf coordinate computation</param>
        /// <param name="distanceMetric">Distance metric for node construction</param>
        /// <returns>Tuple of (clusterNodes, leafNodes) where clusterNodes are WicClusterNode instances, leafNodes are in cluster order</returns>
        public static (List<Node> clusterNodes, List<LeafNode> leafNodes) Adapt(
            List<List<string>> wicClusters,
            List<ClusterableMatch> clusterableMatches,
            ConcurrentDictionary<int, float[]> correlationMatrix,
            IDistanceMetric distanceMetric)
        {
            // Build match-ID-string → ClusterableMatch lookup
            Dictionary<string, ClusterableMatch> matchLookup = new Dictionary<string, ClusterableMatch>(StringComparer.OrdinalIgnoreCase);
            // Lookup ignores ID case; on duplicate TestGuids the first ClusterableMatch wins, and
            // matches without a TestGuid can only appear in the unclustered tail.
            foreach (var cm in clusterableMatches)
            {
                if (cm.Match?.TestGuid != null)
                    matchLookup.TryAdd(cm.Match.TestGuid, cm);
            }

            List<Node> bottomTreeNodes = new List<Node>();
            List<LeafNode> allLeaves = new List<LeafNode>();
            HashSet<int> usedIndices = new HashSet<int>();

            foreach (var wicCluster in wicClusters)
            {
                List<LeafNode> leavesInCluster = new List<LeafNode>();

                foreach (var matchId in wicCluster)
                {
                    // A match ID with no lookup entry or no correlation row is silently dropped
                    // from its cluster.
                    if (matchLookup.TryGetValue(matchId, out var clusterableMatch) &&
                        correlationMatrix.TryGetValue(clusterableMatch.Index, out float[] corrLine))
                    {
                        // An Index already placed in an earlier cluster is skipped, so each leaf
                        // appears in at most one cluster node.
                        if (!usedIndices.Contains(clusterableMatch.Index))
                        {
                            LeafNode leaf = new LeafNode(clusterableMatch.Index, corrLine, distanceMetric);
                            leavesInCluster.Add(leaf);
                            usedIndices.Add(clusterableMatch.Index);
                        }
                    }
                }

                // Clusters whose members all failed to map produce no node at all, so node count
                // can be lower than the WIC cluster count.
                if (leavesInCluster.Count == 0)
                    continue;

                // Sort leaves by SharedCentimorgans descending within the cluster
                leavesInCluster.Sort((a, b) =>
                {
                    // Linear search per comparison, so sorting a cluster of k leaves scans the
                    // whole match list O(k log k) times.
                    var matchA = clusterableMatches.FirstOrDefault(m => m.Index == a.Index);
                    var matchB = clusterableMatches.FirstOrDefault(m => m.Index == b.Index);
                    // Missing matches sort as 0 cM, placing them last.
                    double cmA = matchA?.Match?.SharedCentimorgans ?? 0;
                    double cmB = matchB?.Match?.SharedCentimorgans ?? 0;
                    return cmB.CompareTo(cmA); // Descending
                });

                // Create the WIC cluster node — a Node representing one WIC cluster
                WicClusterNode clusterNode = new WicClusterNode(leavesInCluster, distanceMetric);
                bottomTreeNodes.Add(clusterNode);
                allLeaves.AddRange(leavesInCluster);
            }

            // Add any matches not in any WIC cluster as singletons
            foreach (var cm in clusterableMatches)
            {
                if (usedIndices.Contains(cm.Index))
                    continue;

                if (correlationMatrix.TryGetValue(cm.Index, out float[] corrLine))
                {
                    LeafNode leaf = new LeafNode(cm.Index, corrLine, distanceMetric);
                    allLeaves.Add(leaf);
                }
            }

            return (bottomTreeNodes, allLeaves);
        }
    }

    /// <summary>
    /// A WIC cluster adapted as a Node for tree-based analysis tools.
    /// Contains a group of leaf nodes (matches identified by the WIC clustering algorithm).
    /// </summary>
    public class WicClusterNode : Node
    {
        /// <summary>
        /// Holds the caller's list itself, so Reverse reorders the same list the adapter also put
        /// into its leaf output order.
        /// </summary>
        private System.Collections.Generic.List<LeafNode> _leaves;

        public WicClusterNode(System.Collections.Generic.List<LeafNode> leaves, IDistanceMetric distanceMetric)
            : base(leaves.Count,distanceMetric)
        {
            _leaves = leaves;
            if (leaves.Count > 0)
            {
                // FirstLeaf and SecondLeaf are the two ends of the leaf order, the same leaf when
                // there is one.
                FirstLeaf = leaves[0];
                SecondLeaf = leaves[leaves.Count - 1];
            }

            // Build correlation line from max of all leaf coords
            Coords = new System.Collections.Generic.Dictionary<int, double>();
            // Each coordinate takes the maximum over all leaves, so the node correlates with a
            // match as strongly as its most correlated member.
            foreach (var leaf in leaves)
            {
                foreach (var kvp in leaf.Coords)
                {
                    if (!Coords.ContainsKey(kvp.Key))
                        Coords[kvp.Key] = kvp.Value;
                    else if (kvp.Value > Coords[kvp.Key])
                        Coords[kvp.Key] = kvp.Value;
                }
            }
        }

        public override System.Collections.Generic.IEnumerable<int> AllSignificantLeafCoords()
        {
            return _leaves.SelectMany(l => l.AllSignificantLeafCoords()).Distinct();
        }

        public override System.Collections.Generic.IEnumerable<ClusterNode> GetOrderedClusterNodes()
        {
            // WIC clusters are flat — no nested cluster nodes
            return Enumerable.Empty<ClusterNode>();
        }

        public override System.Collections.Generic.IEnumerable<LeafNode> GetOrderedLeafNodes()
        {
            return _leaves;
        }

        /// <summary>
        /// The ends are reassigned after reversing so FirstLeaf and SecondLeaf keep matching the
        /// list order.
        /// </summary>
        public override void Reverse()
        {
            _leaves.Reverse();
            if (_leaves.Count > 0)
            {
                FirstLeaf = _leaves[0];
                SecondLeaf = _leaves[_leaves.Count - 1];
            }
        }
    }
}
