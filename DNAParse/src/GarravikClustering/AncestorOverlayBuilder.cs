/*
 * Turns ancestor records into per-ancestor statistics and a table of match pairs that share an
 * ancestor name. Build maps match indexes to test GUIDs and leaf indexes to cluster numbers, keeps
 * only named ancestors attached to clustered matches, and gives each record an AncestorStatEntry.
 * A grouping by normalized name key then drives the pairing, where each record meets every other
 * record under its key. New pairs can be streamed to a callback in batches, and the full
 * dictionaries are returned at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseCore;
using DNAParse.SharedClustering;

namespace DNAParse.GarravikClustering
{
    public static class AncestorOverlayBuilder
    {
        /// <summary>
        /// clusterAssignments is read by position alongside orderedLeaves, so it needs at least as
        /// many items as there are leaves. When onNewOverlayPairs is given, batchSize must be
        /// non-zero because it is used as a modulus.
        /// </summary>
        public static (Dictionary<(string matchA, string matchB), List<string>> overlays,
                       Dictionary<CL_Ancestor, AncestorStatEntry> ancestorToEntryMap)
            Build(
                List<CL_Ancestor> ancestors,
                List<LeafNode> orderedLeaves,
                List<int> clusterAssignments,
                Dictionary<int, ClusterableMatch> matchesByIndex,
                Dictionary<string, DatabaseCore.CL_Match> rawMatches,
                Action<string>? progressCallback = null,
                Action<List<(string matchA, string matchB)>>? onNewOverlayPairs = null,
                int batchSize = 100)
        {
            var overlays = new Dictionary<(string, string), List<string>>();
            var ancestorToEntryMap = new Dictionary<CL_Ancestor, AncestorStatEntry>();

            // Null or empty input returns empty results without invoking any callback.
            if (ancestors == null || ancestors.Count == 0)
                return (overlays, ancestorToEntryMap);

            var matchIdLookup = new Dictionary<int, string>();
            foreach (var kvp in matchesByIndex)
                matchIdLookup[kvp.Key] = kvp.Value.Match.TestGuid;

            var leafPos = new Dictionary<int, int>();
            var leafCluster = new Dictionary<int, int>();
            // Cluster numbers are keyed by each leaf's Index, not by its position in
            // orderedLeaves.
            for (int i = 0; i < orderedLeaves.Count; i++)
            {
                leafPos[orderedLeaves[i].Index] = i;
                leafCluster[orderedLeaves[i].Index] = clusterAssignments[i];
            }

            // Compared ignoring case; records without a surname, with the surname "Unknown", or
            // tied to a match outside the clustered set are dropped here.
            var validMatchIds = new HashSet<string>(matchIdLookup.Values, StringComparer.OrdinalIgnoreCase);
            var filteredAncestors = ancestors
                .Where(a => !string.IsNullOrEmpty(a.Surname) && a.Surname != "Unknown"
                         && !string.IsNullOrEmpty(a.MatchID) && validMatchIds.Contains(a.MatchID))
                .ToArray();

            progressCallback?.Invoke($"Processing {filteredAncestors.Length} ancestor records...");

            // Build map - handle duplicate ancestors by keeping first entry
            var ancestorToEntryList = new Dictionary<string, List<(CL_Ancestor, AncestorStatEntry)>>();

            foreach (var ancestor in filteredAncestors)
            {
                var key = AncestorKey(ancestor);
                bool found = false;
                // Only a record already seen is skipped; different records with the same name key
                // each get their own entry.
                if (ancestorToEntryList.TryGetValue(key, out var list))
                {
                    foreach (var item in list)
                    {
                        if (item.Item1 == ancestor)
                        {
                            found = true;
                            break;
                        }
                    }
                }
                if (!found)
                {
                    var entry = new AncestorStatEntry { AncestorKey = key, Surname = ancestor.Surname ?? "", Given = ancestor.Given ?? "", PersonId = ancestor.PersonId ?? "" };
                    ancestorToEntryMap[ancestor] = entry;
                    if (list == null)
                    {
                        list = new List<(CL_Ancestor, AncestorStatEntry)>();
                        ancestorToEntryList[key] = list;
                    }
                    list.Add((ancestor, entry));
                }
            }

            // Every kept record, repeats included, grouped by name key as the candidates for
            // pairing.
            var surnameGroup = new Dictionary<string, List<CL_Ancestor>>();
            foreach (var a in filteredAncestors)
            {
                var ak = AncestorKey(a);
                if (!surnameGroup.TryGetValue(ak, out var grp))
                {
                    grp = new List<CL_Ancestor>();
                    surnameGroup[ak] = grp;
                }
                grp.Add(a);
            }

            // When two indexes share a GUID ignoring case, the first one enumerated is kept.
            var matchIdToPos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in matchIdLookup)
                if (!matchIdToPos.ContainsKey(kvp.Value))
                    matchIdToPos[kvp.Value] = kvp.Key;

            int processed = 0;
            var pendingOverlayPairs = onNewOverlayPairs != null ? new List<(string, string)>() : null;

            foreach (var ancestor in filteredAncestors)
            {
                processed++;

                if (processed % 100 == 0 && progressCallback != null)
                    progressCallback($"Processing ancestors: {processed}/{filteredAncestors.Length}");

                var ancestorKey = AncestorKey(ancestor);
                AncestorStatEntry? entry = null;

                if (ancestorToEntryList.TryGetValue(ancestorKey, out var entryList))
                {
                    foreach (var item in entryList)
                    {
                        if (item.Item1 == ancestor)
                        {
                            entry = item.Item2;
                            break;
                        }
                    }
                }
                if (entry == null) continue;

                // Filtering guarantees this lookup succeeds, and the match index then serves as
                // the leaf Index for the cluster lookup.
                if (matchIdToPos.TryGetValue(ancestor.MatchID, out var pos))
                {
                    if (leafCluster.TryGetValue(pos, out var clusterNum))
                    {
                        var clusterNumStr = clusterNum.ToString();
                        if (!entry.ClusterNumbers.Contains(clusterNumStr))
                            entry.ClusterNumbers.Add(clusterNumStr);
                    }

                    if (!entry.MatchIDs.Contains(ancestor.MatchID))
                        entry.MatchIDs.Add(ancestor.MatchID);

                    string matchName = rawMatches.TryGetValue(ancestor.MatchID, out var rm)
                        ? rm.AdminName ?? rm.Name ?? ancestor.MatchID
                        : ancestor.MatchID;

                    // -1 marks a match with no leaf; e.g. a match in cluster 3 named Ann gives
                    // "Cluster 3 - Ann".
                    var label = $"Cluster {leafCluster.GetValueOrDefault(pos, -1)} - {matchName}";
                    if (!entry.MatchNames.Contains(label))
                        entry.MatchNames.Add(label);
                }

                if (surnameGroup.TryGetValue(ancestorKey, out var grp))
                {
                    // Records for the same match are skipped, so a match is never paired with
                    // itself.
                    foreach (var other in grp.Where(x => !ReferenceEquals(x, ancestor)))
                    {
                        if (string.Equals(other.MatchID, ancestor.MatchID, StringComparison.OrdinalIgnoreCase))
                            continue;

                        var label = $"{ancestor.Given} {ancestor.Surname}";
                        var mOrd = ancestor.MatchID;
                        var oOrd = other.MatchID;
                        // Ordinal ordering makes ("b1","a2") and ("a2","b1") the same key
                        // ("a2","b1"). Each pair is visited from both records, so differing
                        // spellings under one key, such as O'Neil and ONeil, both end up as
                        // labels.
                        var key = string.CompareOrdinal(mOrd, oOrd) <= 0 ? (mOrd, oOrd) : (oOrd, mOrd);

                        if (!overlays.TryGetValue(key, out var lbls))
                        {
                            lbls = new List<string>();
                            overlays[key] = lbls;
                            // Only first-seen pairs are queued, so the callback receives each pair
                            // once.
                            pendingOverlayPairs?.Add(key);
                        }

                        if (!lbls.Contains(label))
                            lbls.Add(label);
                    }
                }

                // Flushes every batchSize records when something is pending; a new list replaces
                // the sent one rather than clearing it, so the receiver may keep what it got.
                if (pendingOverlayPairs != null && processed % batchSize == 0 && pendingOverlayPairs.Count > 0)
                {
                    onNewOverlayPairs!(pendingOverlayPairs);
                    pendingOverlayPairs = new List<(string, string)>();
                }
            }

            if (pendingOverlayPairs != null && pendingOverlayPairs.Count > 0)
                onNewOverlayPairs!(pendingOverlayPairs);

            if (progressCallback != null)
                progressCallback($"Found {overlays.Count} match pairs with shared ancestors");

            return (overlays, ancestorToEntryMap);
        }

        /// <summary>
        /// Builds "SURNAME|GIVEN" after removing apostrophes from the surname and periods from the
        /// given name and upper-casing both with the current culture; e.g. O'Neil, J. becomes
        /// "ONEIL|J". A null part becomes empty.
        /// </summary>
        internal static string AncestorKey(CL_Ancestor a)
            => (a.Surname?.Replace("'", "").ToUpper() ?? "") + "|" + (a.Given?.Replace(".", "").ToUpper() ?? "");
    }
}
