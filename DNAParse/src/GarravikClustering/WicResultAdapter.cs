/*
 * Turns clusters given as lists of match GUID strings into cluster nodes over leaf nodes. It also
 * returns a flat leaf list that ends with every remaining match that has a correlation row. Leaves
 * inside a cluster are ordered by shared centimorgans, highest first. A match index already placed
 * in a cluster is not added again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DNAParse.SharedClustering;

namespace DNAParse.GarravikClustering
{
    public static class WicResultAdapter
    {
        public static (List<Node> Nodes, List<LeafNode> Leaves) Adapt(
            List<List<string>> wicClusters,
            List<ClusterableMatch> clusterableMatches,
            ConcurrentDictionary<int, float[]> correlationMatrix,
            IDistanceMetric distanceMetric)
        {
            // GUID lookup ignores case, and when two matches share a GUID the first one added
            // wins.
            var matchByGuid = new Dictionary<string, ClusterableMatch>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in clusterableMatches)
            {
                if (m.Match?.TestGuid != null)
                    matchByGuid.TryAdd(m.Match.TestGuid, m);
            }

            var clusterNodes = new List<Node>();
            var allLeaves = new List<LeafNode>();
            var usedIndices = new HashSet<int>();

            foreach (var wicCluster in wicClusters)
            {
                var clusterLeaves = new List<LeafNode>();

                foreach (var guid in wicCluster)
                {
                    if (!matchByGuid.TryGetValue(guid, out var match)) continue;
                    if (!correlationMatrix.TryGetValue(match.Index, out var coords)) continue;
                    // A match listed in several clusters stays only in the first. GUIDs with no
                    // known match or no correlation row are dropped.
                    if (usedIndices.Contains(match.Index)) continue;

                    var leaf = new LeafNode(match.Index, coords, distanceMetric);
                    clusterLeaves.Add(leaf);
                    usedIndices.Add(match.Index);
                }

                if (clusterLeaves.Count == 0) continue;

                // Highest shared cM comes first, and a missing value counts as 0: members at 50,
                // 120 and 80 cM come out as 120, 80, 50.
                clusterLeaves.Sort((a, b) =>
                {
                    var matchA = clusterableMatches.FirstOrDefault(m => m.Index == a.Index);
                    var matchB = clusterableMatches.FirstOrDefault(m => m.Index == b.Index);
                    double cmA = matchA?.Match?.SharedCentimorgans ?? 0;
                    double cmB = matchB?.Match?.SharedCentimorgans ?? 0;
                    return cmB.CompareTo(cmA);
                });

                var clusterNode = new WicClusterNode(clusterLeaves, distanceMetric);
                clusterNodes.Add(clusterNode);
                allLeaves.AddRange(clusterLeaves);
            }

            // Matches left out of every cluster still get leaves, appended after all cluster
            // leaves in input order, but no cluster node.
            foreach (var m in clusterableMatches)
            {
                if (usedIndices.Contains(m.Index)) continue;
                if (!correlationMatrix.TryGetValue(m.Index, out var coords)) continue;

                var leaf = new LeafNode(m.Index, coords, distanceMetric);
                allLeaves.Add(leaf);
            }

            return (clusterNodes, allLeaves);
        }
    }
}
