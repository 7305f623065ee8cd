using DatabaseCore;
using DNAParse.SharedClustering;
using DNAParse.TreeComparison;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse.GarravikClustering
{
    /// <summary>
    /// Builds a <see cref="WicClusterDetail"/> for one WIC cluster from a completed
    /// <see cref="GarravikClusterResult"/> — the information block shown when a cluster is
    /// expanded. All methods are static and stateless.
    /// </summary>
    public static class WicClusterDetailBuilder
    {
        /// <summary>
        /// Paternal/Maternal/Both/empty label from the two flags.
        /// </summary>
        public static string SideLabel(bool paternal, bool maternal)
        {
            // Both flags give "Both"; neither gives an empty string, never null.
            if (paternal && maternal) return "Both";
            if (paternal) return "Paternal";
            if (maternal) return "Maternal";
            return string.Empty;
        }

        /// <summary>
        /// The cluster's members as a list of match ids, in WIC clustering order with
        /// duplicate ids removed. Pure read of the result snapshot; no allocation aside
        /// from the returned list and its dedupe set.
        /// </summary>
        public static List<string> MemberIds(GarravikClusterResult result, int clusterId)
        {
            List<string> ids = new List<string>();
            // A null result or missing leaves or assignments yields an empty list rather than an
            // exception.
            if (result?.OrderedLeaves == null || result.ClusterAssignments == null) return ids;

            // Ids differing only in case count as one member, and the first spelling seen is the
            // one kept.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Leaves and assignments are paired by position, so the walk stops at the shorter list
            // and ignores any extra entries in the longer one.
            for (int i = 0; i < result.OrderedLeaves.Count && i < result.ClusterAssignments.Count; i++)
            {
                if (result.ClusterAssignments[i] != clusterId) continue;

                // A leaf whose index has no entry in MatchesByIndex is skipped silently.
                if (result.MatchesByIndex.TryGetValue(result.OrderedLeaves[i].Index, out ClusterableMatch cm))
                {
                    string testGuid = cm.Match.TestGuid;
                    // Add returns false on a repeat, so each id is added only at its first
                    // position in clustering order.
                    if (!string.IsNullOrEmpty(testGuid) && seen.Add(testGuid))
                        ids.Add(testGuid);
                }
            }
            return ids;
        }

        /// <summary>
        /// Every kit's chromosome segments, grouped by kit id, built once from
        /// <see cref="GarravikClusterResult.ChromoData"/>. Hoist this out of an expand path
        /// that builds details for many clusters — the grouping is unfiltered, so it would
        /// otherwise be repeated for every cluster.
        /// </summary>
        public static Dictionary<string, List<WicSegment>> SegmentsByMatch(GarravikClusterResult result)
        {
            // Case-insensitive keys let Build look up members by TestGuid even when the kit id
            // differs in case.
            Dictionary<string, List<WicSegment>> map = new Dictionary<string, List<WicSegment>>(StringComparer.OrdinalIgnoreCase);
            if (result?.ChromoData == null) return map;

            foreach (CMA_Chromo c in result.ChromoData)
            {
                if (string.IsNullOrEmpty(c.KitID)) continue;

                if (!map.TryGetValue(c.KitID, out List<WicSegment> list))
                    map[c.KitID] = list = new List<WicSegment>();
                // Segments keep ChromoData order here; Build sorts each member's copy by
                // chromosome, then start.
                list.Add(new WicSegment(c.Chromosome, c.Start, c.End, c.cM));
            }
            return map;
        }

        /// <summary>
        /// Build the expanded block for one cluster.
        /// </summary>
        /// <param name="result">Completed WIC result (clusters + raw matches + ancestors).</param>
        /// <param name="clusterId">Raw WIC cluster id (used to match <see cref="GarravikClusterResult.ClusterAssignments"/>).</param>
        /// <param name="displayNumber">1-based displayed Cluster # (the grid's column).</param>
        /// <param name="segmentsByMatch">
        /// Segments grouped by kit id, from <see cref="SegmentsByMatch"/>. Optional: when null it
        /// is built from <see cref="GarravikClusterResult.ChromoData"/> — which rescans every
        /// chromosome row in the result, so callers expanding many clusters should hoist it once.
        /// </param>
        public static WicClusterDetail Build(GarravikClusterResult result, int clusterId, int displayNumber,
            Dictionary<string, List<WicSegment>> segmentsByMatch = null)
        {
            WicClusterDetail detail = new WicClusterDetail { ClusterId = clusterId, DisplayNumber = displayNumber };
            // With no result the detail carries only ClusterId and DisplayNumber.
            if (result == null) return detail;

            if (segmentsByMatch == null) segmentsByMatch = SegmentsByMatch(result);

            // Members, in the WIC clustering order, with side flags and segments.
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // This walk must match MemberIds (same pairing, same skips, same case-insensitive
            // dedupe) so both list the same members in the same order.
            for (int i = 0; i < result.OrderedLeaves.Count && i < result.ClusterAssignments.Count; i++)
            {
                if (result.ClusterAssignments[i] != clusterId) continue;

                if (!result.MatchesByIndex.TryGetValue(result.OrderedLeaves[i].Index, out ClusterableMatch cm)) continue;

                Match gm = cm.Match;
                string testGuid = gm.TestGuid;
                if (string.IsNullOrEmpty(testGuid) || names.ContainsKey(testGuid)) continue;

                // CL_Match has the URLs and segment count; the clustering Match carries shared cM
                // and the paternal/maternal flags.
                CL_Match raw = null;
                // raw stays null when RawMatches is null or has no entry, so each ?? below falls
                // back to the clustering Match's value.
                result.RawMatches?.TryGetValue(testGuid, out raw);

                // Sorting with OrderBy/ToList makes a new list, so the shared segmentsByMatch
                // lists are never reordered.
                WicClusterMember m = new WicClusterMember
                {
                    MatchId = testGuid,
                    Name = string.IsNullOrEmpty(gm.Name) ? testGuid : gm.Name,
                    SharedCm = gm.SharedCentimorgans,
                    SharedSegments = raw?.SharedSegments ?? gm.SharedSegments,
                    Paternal = gm.Paternal,
                    Maternal = gm.Maternal,
                    MatchUrl = raw?.MatchURL ?? gm.MatchUrl ?? string.Empty,
                    TreeUrl = raw?.TreeURL ?? gm.TreeUrl ?? string.Empty,
                    Segments = segmentsByMatch.TryGetValue(testGuid, out List<WicSegment> segs)
                        ? segs.OrderBy(s => s.Chromosome).ThenBy(s => s.Start).ToList()
                        : new List<WicSegment>()
                };
                // Without a haplogroup entry the two haplogroup properties are left as the member
                // was created.
                if (result.Haplogroups != null && result.Haplogroups.TryGetValue(testGuid, out MemberHaplogroups h))
                {
                    m.YHaplogroup = h.Y ?? string.Empty;
                    m.MtHaplogroup = h.Mt ?? string.Empty;
                }
                detail.Members.Add(m);

                // Recording the id keeps later repeats out, which also keeps the ToDictionary
                // below free of duplicate keys under the same case-insensitive comparer.
                names[testGuid] = m.Name;
            }

            // Overlap regions across this cluster's member segments, keyed by match id.
            Dictionary<string, List<WicSegment>> memberSegments = detail.Members
                .Where(m => m.Segments.Count > 0)
                .ToDictionary(m => m.MatchId, m => m.Segments, StringComparer.OrdinalIgnoreCase);
            detail.OverlappingSegments = SegmentOverlaps.Regions(memberSegments);
            // Name-resolve the overlap member ids for display.
            foreach (WicSegmentOverlap o in detail.OverlappingSegments)
            {
                // An id with no member name is shown as the raw id.
                o.MemberNames = o.MemberIds
                    .Select(id => names.TryGetValue(id, out string n) ? n : id)
                    .ToList();
            }

            // Ancestors names only ids present in names, so non-members never appear in SharedBy.
            detail.Ancestors = Ancestors(result, clusterId, names);
            return detail;
        }

        /// <summary>
        /// MRCA candidates for one cluster. Tree analysis runs on real source trees, so the
        /// authoritative per-cluster results are <see cref="GarravikClusterResult.MrcaByCluster"/>
        /// (keyed by the cluster id as a string). Each entry is an ancestor stepping event with
        /// the OTHER ICW members it stepped in with. Only the last usable event is the true MRCA
        /// (<see cref="CommonAncestorResult.IsMRCA"/>); earlier ones are closer named ancestors
        /// present in only a sub-group, and are kept as flagged alternates. When tree analysis
        /// did not run for this cluster, falls back to name aggregation from
        /// <see cref="GarravikClusterResult.CompactAncestors"/> (never an exact MRCA claim).
        /// </summary>
        private static List<WicClusterAncestor> Ancestors(GarravikClusterResult result, int clusterId,
            Dictionary<string, string> memberNames)
        {
            List<WicClusterAncestor> list = new List<WicClusterAncestor>();
            // MrcaByCluster and ClusterNumbers are both matched against this string form of the
            // id.
            string key = clusterId.ToString();

            // Primary: per-stepping-event results (exact, with the stepping members).
            if (result.MrcaByCluster != null && result.MrcaByCluster.TryGetValue(key, out List<CommonAncestorResult> exact) && exact.Count > 0)
            {
                // Entries are added in the order of exact; the sort before return is stable, so
                // ties on IsMrca and SharedByCount keep that order.
                foreach (CommonAncestorResult e in exact)
                {
                    // If every entry lacks an ancestor the result is empty; the compact fallback
                    // is not tried once exact has entries.
                    if (e.Ancestor == null) continue;

                    // Other ICW members of the cluster that step here (applies for MRCA and
                    // alternates alike).
                    List<string> shared = e.PathsByMatch.Keys
                        .Where(memberNames.ContainsKey)
                        .Select(id => memberNames[id])
                        .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                        .ToList();

                    list.Add(new WicClusterAncestor
                    {
                        Name = e.Ancestor.DisplayName ?? string.Empty,
                        Years = e.Ancestor.DisplayYears ?? string.Empty,
                        IsMrca = e.IsMRCA,
                        SharedBy = shared
                    });
                }
                // True MRCA first, then alternates by how many members they step in with.
                return list.OrderByDescending(a => a.IsMrca).ThenByDescending(a => a.SharedByCount).ToList();
            }

            // Fallback: name aggregation over the global compact-ancestor index.
            if (result.CompactAncestors == null) return list;

            // Only ancestors tagged with this cluster and seen through more than one match
            // qualify, most-named first. Distinct below collapses members who share a display
            // name.
            List<AncestorStatEntry> cluster = result.CompactAncestors.Values
                .Where(s => s.ClusterNumbers.Contains(key) && s.MatchIDs.Count > 1)
                .OrderByDescending(s => s.MatchNames.Count)
                .ToList();

            foreach (AncestorStatEntry a in cluster)
            {
                list.Add(new WicClusterAncestor
                {
                    Name = string.IsNullOrEmpty(a.DisplayName) ? (a.Given + " " + a.Surname).Trim() : a.DisplayName,
                    Years = a.Years ?? string.Empty,
                    IsMrca = false, // name aggregation is never an exact common ancestor
                    SharedBy = a.MatchIDs.Where(memberNames.ContainsKey)
                                         .Select(id => memberNames[id]).Distinct()
                                         .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList()
                });
            }
            // Empty when no compact ancestor qualifies.
            return list;
        }
    }
}
