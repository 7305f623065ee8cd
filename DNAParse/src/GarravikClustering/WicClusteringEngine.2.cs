using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DatabaseCore;

namespace DNAParse.GarravikClustering
{
    /// <summary>
    /// Core ICW (In Common With) graph clustering algorithm.
    /// Iteratively builds clusters by finding matches most shared with all other cluster members,
    /// removing excluded members, and cross-combining singleton additions.
    /// </summary>
    public class WicClusteringEngine
    {
        /// <summary>
        /// Rebuilt on every Cluster call; maps an ICWID to every MatchID paired with it, so
        /// duplicate ICW rows count only once.
        /// </summary>
        private Dictionary<string, HashSet<string>> _icwByIcwId;

        /// <summary>
        /// Perform WIC clustering on the provided match data.
        /// </summary>
        /// <param name="matches">Dictionary of matchId → CL_Match (shared cM data)</param>
        /// <param name="icwData">List of ICW records linking matches who share each other</param>
        /// <param name="threshold">Clustering stringency — higher means tighter clusters</param>
        /// <param name="minClusterSize">Minimum matches per cluster (0 = no minimum)</param>
        /// <param name="maxClusterSize">Maximum matches per cluster before dissolution (0 = unlimited)</param>
        /// <param name="progressCallback">Optional progress reporter</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>List of clusters, each a list of match IDs</returns>
        public List<List<string>> Cluster(
            Dictionary<string, CL_Match> matches,
            List<CL_ICW> icwData,
            WicThreshold threshold,
            int minClusterSize = 0,
            int maxClusterSize = 0,
            Action<string> progressCallback = null,
            CancellationToken cancellationToken = default)
        {
            // PareMatches mutates the caller's dictionary, so matches with no ICW record as ICWID
            // are gone from it after this call, not only from the result.
            PareMatches(matches, icwData);

            if (matches.Count == 0)
                return new List<List<string>>();

            // Pre-build index: ICWID → set of MatchIDs (avoids repeated O(n) scans per-pass)
            _icwByIcwId = new Dictionary<string, HashSet<string>>();
            foreach (CL_ICW icw in icwData)
            {
                if (!_icwByIcwId.TryGetValue(icw.ICWID, out var set))
                {
                    set = new HashSet<string>();
                    _icwByIcwId[icw.ICWID] = set;
                }
                set.Add(icw.MatchID);
            }

            List<List<string>> clustered = new List<List<string>>();

            progressCallback?.Invoke($"WIC: Clustering {matches.Count} matches (threshold: {threshold})...");

            List<string> currentStringList = FindHighestClusters(matches, clustered, threshold);
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (currentStringList != null)
                {
                    clustered.Add(currentStringList);

                    // A one-member result means no further multi-member cluster can form, so every
                    // remaining unused match becomes its own singleton and the loop ends.
                    if (currentStringList.Count == 1)
                    {
                        // Singleton result — add unclustered matches as their own clusters
                        HashSet<string> allClusteredIds = new HashSet<string>(clustered.SelectMany(c => c));
                        foreach (var kvp in matches)
                        {
                            if (!allClusteredIds.Contains(kvp.Key))
                                clustered.Add(new List<string> { kvp.Key });
                        }

                        currentStringList = null;
                    }
                    else
                    {
                        // Each pass excludes everything already clustered, so the remaining pool
                        // shrinks and the loop terminates when it returns null or empty.
                        currentStringList = FindHighestClusters(matches, clustered, threshold);
                    }
                }

                if (currentStringList == null || currentStringList.Count <= 0)
                    break;
            }

            cancellationToken.ThrowIfCancellationRequested();

            progressCallback?.Invoke("WIC: Cross-combining singleton clusters...");

            // Singleton cross-combination: try to add singleton clusters to existing ones
            CrossCombineSingletons(matches, clustered, threshold);

            // Apply max cluster size — dissolve oversized clusters back to singletons
            if (maxClusterSize > 0)
            {
                // ToList snapshots the selection so clusters can be removed and singletons
                // appended to the same list while iterating.
                var oversized = clustered.Where(c => c.Count > maxClusterSize).ToList();
                foreach (var cluster in oversized)
                {
                    clustered.Remove(cluster);
                    foreach (var matchId in cluster)
                        clustered.Add(new List<string> { matchId });
                }

                if (oversized.Count > 0)
                    progressCallback?.Invoke($"WIC: Dissolved {oversized.Count} clusters exceeding {maxClusterSize} members");
            }

            // Apply min cluster size — dissolve undersized clusters back to singletons
            if (minClusterSize > 1)
            {
                // Count > 1 leaves singletons alone; with minClusterSize 1 or 0 nothing is
                // dissolved. Max size is applied first, so its singletons are never re-dissolved
                // here.
                var undersized = clustered.Where(c => c.Count > 1 && c.Count < minClusterSize).ToList();
                foreach (var cluster in undersized)
                {
                    clustered.Remove(cluster);
                    foreach (var matchId in cluster)
                        clustered.Add(new List<string> { matchId });
                }

                if (undersized.Count > 0)
                    progressCallback?.Invoke($"WIC: Dissolved {undersized.Count} clusters below {minClusterSize} members");
            }

            progressCallback?.Invoke($"WIC: Complete — {clustered.Count} clusters");

            return clustered;
        }

        /// <summary>
        /// Inner loop fixed-point iteration. Given a local cluster, add matches most shared
        /// with all members, remove matches less shared, repeat until stable.
        /// </summary>
        private List<string> FindHighestClusters(Dictionary<string, CL_Match> matches, List<List<string>> clusterList, WicThreshold threshold)
        {
            // Get matches already used in clusters
            HashSet<string> usedMatches = new HashSet<string>(clusterList.SelectMany(c => c));

            List<string> localCluster = new List<string>();

            // Start the local cluster with every match not yet used
            foreach (var kvp in matches)
            {
                if (!usedMatches.Contains(kvp.Key))
                {
                    localCluster.Add(kvp.Key);
                }
            }

            if (localCluster.Count == 0)
                return null;

            // HashSet for O(1) membership checks during inner loop (avoids List.Contains O(k²) scan)
            var localClusterSet = new HashSet<string>(localCluster);

            // Build "most shared with" table — how many times does each match appear in ICWs with other cluster members?
            HashSet<string> bumped = new HashSet<string>();
            Dictionary<string, double> mostSharedWith = new Dictionary<string, double>();

            foreach (var matchId in localCluster)
            {
                if (!bumped.Contains(matchId))
                {
                    // O(1) ICW lookup via pre-built index
                    int count = 0;
                    if (_icwByIcwId.TryGetValue(matchId, out var icwMatchIds))
                    {
                        // Counts only partners still in the local cluster; the +1 below makes a
                        // match count itself, so a value of 1 means no in-cluster partners.
                        count = icwMatchIds.Count(mid => localClusterSet.Contains(mid));
                    }

                    mostSharedWith.Add(matchId, count + 1);
                }
            }

            // Fixed-point iteration — keep adding/removing until no changes
            bool somethingChanged = true;
            double weight = GetThresholdWeight(threshold);

            while (somethingChanged)
            {
                somethingChanged = false;

                if (mostSharedWith.Count == 0)
                    return null;

                // Find the element with the fewest "shared with" counts (least connected to cluster)
                string lowestObj = null;
                // Ties keep the first lowest entry in dictionary enumeration order, so which match
                // is bumped among equals follows insertion order.
                double lowInt = double.MaxValue;
                foreach (var kvp in mostSharedWith)
                {
                    if (kvp.Value < lowInt)
                    {
                        lowInt = kvp.Value;
                        lowestObj = kvp.Key;
                    }
                }

                // If the weakest member is below the cluster cohesion threshold, remove it
                if (mostSharedWith[lowestObj] - 1 < (localCluster.Count - 1) * weight)
                {
                    somethingChanged = true;
                    bumped.Add(lowestObj);
                    mostSharedWith.Remove(lowestObj);

                    // Decrement shared-with count for all matches that co-occur with the removed match
                    // O(1) lookup via pre-built index
                    if (_icwByIcwId.TryGetValue(lowestObj, out var removedIcwMatchIds))
                    {
                        foreach (var matchId in removedIcwMatchIds)
                        {
                            // Only remaining members are decremented; bumped matches are already
                            // out of the table and must not go negative or reappear.
                            if (mostSharedWith.ContainsKey(matchId))
                                mostSharedWith[matchId] -= 1;
                        }
                    }

                    localCluster.Remove(lowestObj);
                    localClusterSet.Remove(lowestObj);

                    // If cluster has been reduced to 1 member, return as singleton result
                    if (localCluster.Count == 1)
                    {
                        // At this point the table holds exactly one key, so this returns a
                        // one-element list, which Cluster treats as the signal to stop.
                        return mostSharedWith
                            .OrderByDescending(x => x.Value)
                            .ThenByDescending(x => matches[x.Key].SharedCM)
                            .Select(x => x.Key)
                            .ToList();
                    }
                }
            }

            // Return the final cluster sorted by "most shared with" desc, then shared cM desc
            return mostSharedWith
                .OrderByDescending(x => x.Value)
                .ThenByDescending(x => matches[x.Key].SharedCM)
                .Select(x => x.Key)
                .ToList();
        }

        /// <summary>
        /// After main clustering, try to merge singleton clusters into existing clusters.
        /// If a singleton has sufficient ICW membership in a cluster, merge it.
        /// </summary>
        private void CrossCombineSingletons(Dictionary<string, CL_Match> matches, List<List<string>> clusterList, WicThreshold threshold)
        {
            double weight = GetThresholdWeight(threshold);

            // Find singleton clusters
            List<string> singletons = new List<string>();
            Dictionary<string, List<string>> singletonToCluster = new Dictionary<string, List<string>>();

            foreach (var cluster in clusterList.Where(x => x.Count == 1))
            {
                singletons.Add(cluster.First());
                singletonToCluster[cluster.First()] = cluster;
            }

            HashSet<string> addedClusters = new HashSet<string>();

            // The filter reads addedClusters lazily, but each singleton is visited once, so it
            // only skips entries already absorbed in this pass.
            foreach (var singleton in singletons.Where(x => !addedClusters.Contains(x)))
            {
                var ownCluster = singletonToCluster[singleton];
                // A singleton whose own list has taken in others stays as that cluster's host.
                if (ownCluster.Count > 1)
                    continue;

                foreach (var cluster in clusterList)
                {
                    if (ReferenceEquals(cluster, ownCluster))
                        continue;
                    if (cluster.Count == 1 && addedClusters.Contains(cluster[0]))
                        continue;

                    // O(1) ICW check via pre-built index + HashSet for O(1) membership
                    int count = 0;
                    if (_icwByIcwId.TryGetValue(singleton, out var singletonMatchIds))
                    {
                        var clusterSet = new HashSet<string>(cluster);
                        count = singletonMatchIds.Count(mid => clusterSet.Contains(mid));
                    }

                    // The threshold scales with the target cluster's current size, which grows as
                    // singletons join; a singleton never joins its own one-member cluster.
                    if (count >= cluster.Count * weight)
                    {
                        addedClusters.Add(singleton);
                        cluster.Add(singleton);
                        // First qualifying cluster in list order wins; a singleton is never added
                        // to more than one cluster.
                        break;
                    }
                }
            }

            // Remove singleton clusters that were absorbed into other clusters
            foreach (var addedSingleton in addedClusters)
            {
                // Removes by reference the original one-member list, not another cluster that now
                // contains the same ID.
                if (singletonToCluster.TryGetValue(addedSingleton, out var cluster))
                    clusterList.Remove(cluster);
            }
        }

        /// <summary>
        /// Remove matches that have no ICW relationships — they cannot participate in WIC clustering.
        /// </summary>
        private static void PareMatches(Dictionary<string, CL_Match> matches, List<CL_ICW> icwData)
        {
            HashSet<string> icwIds = new HashSet<string>(icwData.Select(i => i.ICWID));
            foreach (var toRemove in matches.Where(x => !icwIds.Contains(x.Key)).Select(x => x.Key).ToList())
            {
                matches.Remove(toRemove);
            }
        }

        /// <summary>
        /// Convert threshold enum to a minimum membership percentage.
        /// Easy = 33%, Standard = 50%, Strict = 65%
        /// </summary>
        private static double GetThresholdWeight(WicThreshold threshold)
        {
            switch (threshold)
            {
                case WicThreshold.Easy: return .33;
                case WicThreshold.Standard: return .5;
                case WicThreshold.Strict: return .65;
                // Any unlisted enum value falls back to the Standard weight.
                default: return .5;
            }
        }
    }
}
