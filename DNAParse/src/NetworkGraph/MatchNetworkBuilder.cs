/*
 * Turns match rows and in-common-with rows into an undirected graph, then labels clusters on it.
 * Build keeps matches inside a cM band and folds the ICW rows into one edge per unordered pair. It
 * drops unlinked matches unless asked not to, caps the node count by highest cM, and fills the
 * node, edge and adjacency lists. AssignClusters runs on a built network: it feeds the edges back
 * to the WIC engine and writes a cluster number onto each node, or -1 when the node is in no
 * cluster.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseCore;
using DNAParse.GarravikClustering;

namespace DNAParse.NetworkGraph
{
    public static class MatchNetworkBuilder
    {
        /// <summary>
        /// Nodes are indexed in the order of the capped list, so node 0 is the highest-cM match
        /// kept. Edges refer to these indices, not to ids.
        /// </summary>
        public static MatchNetwork Build(IEnumerable<CL_Match> matches, IEnumerable<CL_ICW> icws,
            MatchNetworkOptions options)
        {
            // filter to the cM band, keyed by match guid
            var sel = new Dictionary<string, CL_Match>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in matches)
            {
                if (string.IsNullOrEmpty(m.MatchID)) continue;
                // The band is inclusive at both ends: with MinCm 20 and MaxCm 400, a match of
                // exactly 20 cM or 400 cM stays.
                if (m.SharedCM < (decimal)options.MinCm || m.SharedCM > (decimal)options.MaxCm) continue;
                // Ids compare ignoring case, and a repeated id keeps the first match seen.
                sel.TryAdd(m.MatchID, m);
            }

            // shared cM between two selected matches, from the ICW rows
            var pair = new Dictionary<(string A, string B), double>();
            foreach (var i in icws)
            {
                if (string.IsNullOrEmpty(i.MatchID) || string.IsNullOrEmpty(i.ICWID)) continue;
                // Self-pairs are dropped, and rows with either side outside the band are skipped
                // below, so edges only join selected matches.
                if (string.Equals(i.MatchID, i.ICWID, StringComparison.OrdinalIgnoreCase)) continue;
                if (!sel.TryGetValue(i.MatchID, out var ma)) continue;
                if (!sel.TryGetValue(i.ICWID, out var mb)) continue;

                double cm = (double)i.ICWSharedCM;
                // A MinEdgeCm of zero or less turns the edge floor off.
                if (options.MinEdgeCm > 0 && cm < options.MinEdgeCm) continue;

                // Ids come from the selected matches and are put in ordinal order, so rows A-B and
                // B-A, and case variants of one id, land on a single key.
                var key = string.CompareOrdinal(ma.MatchID, mb.MatchID) < 0
                    ? (ma.MatchID, mb.MatchID)
                    : (mb.MatchID, ma.MatchID);
                // When several rows describe the same pair, the largest cM wins: rows of 30 and 42
                // give one edge of 42.
                pair[key] = pair.TryGetValue(key, out double prev) ? Math.Max(prev, cm) : cm;
            }

            // only people that have at least one connection are clusterable
            var linked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in pair.Keys)
            {
                linked.Add(p.A);
                linked.Add(p.B);
            }

            var net = new MatchNetwork();
            var kept = sel.Values.Where(m => options.IncludeUnconnected || linked.Contains(m.MatchID)).ToList();
            net.DroppedUnconnected = sel.Count - kept.Count;

            // cap by highest cM first (with no limit this just gives a stable ordering)
            var ordered = kept.OrderByDescending(m => m.SharedCM).ThenBy(m => m.MatchID, StringComparer.Ordinal)
                .Take(options.MaxMatches > 0 ? options.MaxMatches : int.MaxValue).ToList();
            // A MaxMatches of zero or less means no cap. For example, 500 kept matches with
            // MaxMatches 300 gives DroppedForLimit 200.
            net.DroppedForLimit = kept.Count - ordered.Count;

            var nodeIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var m in ordered)
            {
                nodeIndex[m.MatchID] = net.Nodes.Count;
                net.Nodes.Add(new NetworkNode
                {
                    Id = m.MatchID,
                    Name = string.IsNullOrWhiteSpace(m.AdminName) ? m.MatchID : m.AdminName,
                    SharedCm = (double)m.SharedCM,
                    SharedSegments = m.SharedSegments,
                    LongestBlock = (double)m.LongestBlock,
                    MatchUrl = m.MatchURL,
                    TreeUrl = m.TreeURL,
                    Notes = m.Notes,
                    Paternal = m.Paternal,
                    Maternal = m.Maternal
                });
            }

            // materialise the edges (deterministic order: by the two ids)
            foreach (var kv in pair.OrderBy(p => p.Key.A, StringComparer.Ordinal)
                                   .ThenBy(p => p.Key.B, StringComparer.Ordinal))
            {
                // An edge is kept only if both of its ends survived the cap.
                if (!nodeIndex.TryGetValue(kv.Key.A, out int a)) continue;
                if (!nodeIndex.TryGetValue(kv.Key.B, out int b)) continue;

                net.Edges.Add(new NetworkEdge
                {
                    A = Math.Min(a, b),
                    B = Math.Max(a, b),
                    SharedCm = kv.Value
                });
            }

            BuildAdjacency(net);
            return net;
        }

        /// <summary>
        /// Fills two per-node lists in step. Neighbors holds the node index at the other end, and
        /// EdgesOf holds the index into Edges. Each edge adds one entry to each of its two ends, in
        /// edge order.
        /// </summary>
        private static void BuildAdjacency(MatchNetwork network)
        {
            int n = network.Nodes.Count;
            network.Neighbors = new List<int>[n];
            network.EdgesOf = new List<int>[n];
            for (int i = 0; i < n; i++)
            {
                network.Neighbors[i] = new List<int>();
                network.EdgesOf[i] = new List<int>();
            }
            for (int e = 0; e < network.Edges.Count; e++)
            {
                var edge = network.Edges[e];
                network.Neighbors[edge.A].Add(edge.B);
                network.Neighbors[edge.B].Add(edge.A);
                network.EdgesOf[edge.A].Add(e);
                network.EdgesOf[edge.B].Add(e);
            }
        }

        /// <summary>Runs WIC over the network and writes each node's Cluster.</summary>
        public static void AssignClusters(MatchNetwork network, WicThreshold threshold, int minClusterSize = 3)
        {
            // Earlier results are cleared first, so calling again replaces the clusters rather
            // than adding to them. With no edges, every node stays at -1.
            network.Clusters.Clear();
            foreach (var node in network.Nodes) node.Cluster = -1;
            if (network.Edges.Count == 0) return;

            var matches = new Dictionary<string, CL_Match>(StringComparer.Ordinal);
            foreach (var node in network.Nodes)
                matches[node.Id] = new CL_Match { MatchID = node.Id, Name = node.Name, SharedCM = (decimal)node.SharedCm };

            // Each edge is written in both directions so the engine sees the link from either
            // match.
            var icws = new List<CL_ICW>(network.Edges.Count * 2);
            foreach (var e in network.Edges)
            {
                string ida = network.Nodes[e.A].Id, idb = network.Nodes[e.B].Id;
                icws.Add(new CL_ICW { MatchID = ida, ICWID = idb, ICWSharedCM = (decimal)e.SharedCm });
                icws.Add(new CL_ICW { MatchID = idb, ICWID = ida, ICWSharedCM = (decimal)e.SharedCm });
            }

            var engine = new WicClusteringEngine();
            var clusters = engine.Cluster(matches, icws, threshold, minClusterSize, 0, null);

            // map match id -> node index
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            // Ids returned by the engine that match no node map to -1 and are dropped, as are
            // repeats inside a cluster.
            for (int i = 0; i < network.Nodes.Count; i++) index[network.Nodes[i].Id] = i;

            // clusters ordered by size (desc), then by their highest cM
            var nodeClusters = clusters
                .Select(c => c.Select(id => index.TryGetValue(id, out int i) ? i : -1).Where(i => i >= 0).Distinct().ToList())
                .Where(c => c.Count > 0)
                .OrderByDescending(c => c.Count)
                .ThenByDescending(c => c.Max(i => network.Nodes[i].SharedCm))
                .ToList();

            // Larger clusters are handled first and claim their nodes, so a node shared with a
            // later cluster stays in the earlier one. For example, with minClusterSize 3, a 4-node
            // cluster sharing 2 nodes with an earlier 5-node cluster keeps only 2 nodes and is
            // skipped.
            foreach (var group in nodeClusters)
            {
                // a node belongs to one cluster only; re-enforce the size floor
                var final = group.Where(i => network.Nodes[i].Cluster < 0).ToList();
                if (final.Count < Math.Max(1, minClusterSize)) continue;

                // Ids go only to accepted groups, so they run 0, 1, 2 without gaps and match each
                // group's position in Clusters. Each group stores its node indices highest cM
                // first.
                int id = network.Clusters.Count;
                foreach (var i in final) network.Nodes[i].Cluster = id;
                network.Clusters.Add(final.OrderByDescending(i => network.Nodes[i].SharedCm).ToList());
            }
        }
    }
}
