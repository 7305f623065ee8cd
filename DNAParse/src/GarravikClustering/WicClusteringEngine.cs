/*
 * Clusters matches by how many in-common-with (ICW) links they share. Cluster drops matches that
 * have no ICW rows of their own and indexes the ICW rows into _icwByIcwId. It then calls
 * FindHighestClusters again and again, each time taking the densest group from the matches not yet
 * clustered, until it gets back a single match; every match still left then becomes its own
 * one-member cluster. CrossCombineSingletons then moves those singletons into clusters they share
 * enough links with, and optional size limits break clusters that are too large or too small back
 * into singletons. The index is instance state, rebuilt on each Cluster call and read by both
 * helpers, and the caller's matches dictionary is changed in place.
 */
using DatabaseCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DNAParse.GarravikClustering
{
    /// <summary>
    /// Garravik Institute Clustering (WIC) engine.
    /// Clusters DNA matches based on their shared in-common-with (ICW) matches.
    /// </summary>
    public class WicClusteringEngine
    {
        /// <summary>
        /// Maps each ICWID to the set of MatchIDs listed with it. The helpers look it up by match
        /// id, so a match's entry is the set of matches it shares DNA with, and a weight is how
        /// many of those are in the current candidate group.
        /// </summary>
        private Dictionary<string, HashSet<string>> _icwByIcwId;

        /// <summary>
        /// Clusters matches using WIC algorithm.
        /// </summary>
        /// <param name="matches">Dictionary of match ID to CL_Match.</param>
        /// <param name="icwData">ICW data from CL_ICW.</param>
        /// <param name="threshold">Clustering threshold (Easy, Standard, Strict).</param>
        /// <param name="minClusterSize">Minimum cluster size (0 = no minimum).</param>
        /// <param name="maxClusterSize">Maximum cluster size (0 = no limit).</param>
        /// <param name="progressCallback">Optional callback for progress updates.</param>
        /// <param name="cancellationToken">Token to cancel the operation.</param>
        /// <returns>List of clusters, where each cluster is a list of match IDs.</returns>
        public List<List<string>> Cluster(
            Dictionary<string, CL_Match> matches,
            List<CL_ICW> icwData,
            WicThreshold threshold,
            int minClusterSize = 0,
            int maxClusterSize = 0,
            Action<string> progressCallback = null,
            CancellationToken cancellationToken = default)
        {
            // Remove matches without ICW data
            PareMatches(matches, icwData);

            // PareMatches has already removed the dropped matches from the caller's dictionary, so
            // an empty result here still leaves that dictionary emptied.
            if (matches.Count == 0)
                return new List<List<string>>();

            // Build lookup dictionary for fast ICW matching
            _icwByIcwId = new Dictionary<string, HashSet<string>>();
            // Duplicate ICW rows collapse in the HashSet, so each partner counts only once toward
            // a weight.
            foreach (CL_ICW icw in icwData)
            {
                if (!_icwByIcwId.TryGetValue(icw.ICWID, out HashSet<string> matchIds))
                {
                    matchIds = new HashSet<string>();
                    _icwByIcwId[icw.ICWID] = matchIds;
                }
                matchIds.Add(icw.MatchID);
            }

            List<List<string>> clusterList = new List<List<string>>();

            if (progressCallback != null)
                progressCallback.Invoke($"WIC: Clustering {matches.Count} matches (threshold: {threshold})...");

            // The first pass searches all matches; each later pass leaves out every match already
            // in clusterList.
            List<string> cluster = FindHighestClusters(matches, clusterList, threshold);

            // Each multi-member group is recorded and the next search runs on what remains; a
            // one-member result, a null or an empty list ends the loop.
            do
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (cluster != null)
                {
                    clusterList.Add(cluster);

                    // Once the densest remaining group is a single match, the search stops
                    // peeling, and each match left over becomes its own cluster in dictionary
                    // order.
                    if (cluster.Count == 1)
                    {
                        // Singleton - add every remaining unclustered match as its own cluster
                        HashSet<string> clusteredIds = new HashSet<string>(clusterList.SelectMany(c => c));
                        foreach (KeyValuePair<string, CL_Match> kvp in matches)
                        {
                            if (!clusteredIds.Contains(kvp.Key))
                            {
                                clusterList.Add(new List<string> { kvp.Key });
                            }
                        }
                        cluster = null; // Force loop exit
                    }
                    else
                    {
                        cluster = FindHighestClusters(matches, clusterList, threshold);
                    }
                }
            } while (cluster != null && cluster.Count > 0);

            cancellationToken.ThrowIfCancellationRequested();

            // Cross-combine singleton clusters with existing clusters
            if (progressCallback != null)
                progressCallback.Invoke("WIC: Cross-combining singleton clusters...");

            // Merging runs before the size limits, so singletons that join a cluster count toward
            // maxClusterSize and minClusterSize.
            CrossCombineSingletons(matches, clusterList, threshold);

            // Post-processing: remove clusters exceeding maximum size
            if (maxClusterSize > 0)
            {
                // The list is copied with ToList because clusterList changes inside the loop; the
                // one-member lists that replace a cluster are added at the end.
                List<List<string>> oversizedClusters = clusterList.Where(c => c.Count > maxClusterSize).ToList();
                foreach (List<string> c in oversizedClusters)
                {
                    clusterList.Remove(c);
                    // Split into singletons
                    foreach (string mid in c)
                    {
                        clusterList.Add(new List<string> { mid });
                    }
                }

                if (oversizedClusters.Count > 0 && progressCallback != null)
                    progressCallback.Invoke($"WIC: Dissolved {oversizedClusters.Count} clusters exceeding {maxClusterSize} members");
            }

            // Post-processing: dissolve small clusters
            if (minClusterSize > 1)
            {
                // Count > 1 leaves singletons alone, including those just made by the size-limit
                // step above, so no list is split twice.
                List<List<string>> smallClusters = clusterList.Where(c => c.Count > 1 && c.Count < minClusterSize).ToList();
                foreach (List<string> c in smallClusters)
                {
                    clusterList.Remove(c);
                    // Split into singletons
                    foreach (string mid in c)
                    {
                        clusterList.Add(new List<string> { mid });
                    }
                }

                if (smallClusters.Count > 0 && progressCallback != null)
                    progressCallback.Invoke($"WIC: Dissolved {smallClusters.Count} clusters below {minClusterSize} members");
            }

            if (progressCallback != null)
                progressCallback.Invoke($"WIC: Complete — {clusterList.Count} clusters");

            return clusterList;
        }

        /// <summary>
        /// Finds the highest-scoring cluster from unclustered matches.
        /// </summary>
        private List<string> FindHighestClusters(
            Dictionary<string, CL_Match> matches,
            List<List<string>> clusterList,
            WicThreshold threshold)
        {
            // Starts from every unclustered match and keeps removing the weakest-linked one until
            // every match left meets the threshold.
            HashSet<string> clusteredIds = new HashSet<string>(clusterList.SelectMany(c => c));

            // Get unclustered match IDs
            List<string> cluster = new List<string>();
            foreach (KeyValuePair<string, CL_Match> kvp in matches)
            {
                if (!clusteredIds.Contains(kvp.Key))
                {
                    cluster.Add(kvp.Key);
                }
            }

            if (cluster.Count == 0)
                return null;

            HashSet<string> localClusterSet = new HashSet<string>(cluster);
            HashSet<string> removedIds = new HashSet<string>();
            Dictionary<string, double> sharedBlock = new Dictionary<string, double>();

            // Calculate initial weights - how many ICW matches are in the cluster
            foreach (string id in cluster)
            {
                if (!removedIds.Contains(id))
                {
                    int weight = 0;
                    if (_icwByIcwId.TryGetValue(id, out HashSet<string> sharingMatches))
                    {
                        weight = sharingMatches.Count(mid => localClusterSet.Contains(mid));
                    }
                    // Weight is the number of ICW partners inside the candidate set plus one for
                    // the match itself; a match with 3 partners in the set gets 4.
                    sharedBlock.Add(id, weight + 1);
                }
            }

            bool removeFlag = true;
            double thresholdWeight = GetThresholdWeight(threshold);

            while (removeFlag)
            {
                removeFlag = false;

                if (sharedBlock.Count == 0)
                    return null;

                // Find key with lowest weight
                string minKey = null;
                // On a tie, the first entry found in dictionary enumeration order is the one
                // removed.
                double minValue = double.MaxValue;
                foreach (KeyValuePair<string, double> kvp in sharedBlock)
                {
                    if (kvp.Value < minValue)
                    {
                        minValue = kvp.Value;
                        minKey = kvp.Key;
                    }
                }

                // Check if below threshold
                if ((sharedBlock[minKey] - 1) < ((cluster.Count - 1) * thresholdWeight))
                {
                    removeFlag = true;
                    removedIds.Add(minKey);
                    sharedBlock.Remove(minKey);

                    // Update weights for remaining matches that overlap with removed match
                    if (_icwByIcwId.TryGetValue(minKey, out HashSet<string> sharingMatches))
                    {
                        // Only matches listed under the removed match's own entry lose a point. A
                        // link recorded only in the other direction is not subtracted.
                        foreach (string mid in sharingMatches)
                        {
                            if (sharedBlock.ContainsKey(mid))
                            {
                                sharedBlock[mid] -= 1;
                            }
                        }
                    }

                    cluster.Remove(minKey);
                    localClusterSet.Remove(minKey);

                    // When a single candidate is left, the method returns that one match, which
                    // makes Cluster stop peeling.
                    if (cluster.Count == 1)
                    {
                        // Singleton - return highest weight match
                        return sharedBlock
                            .OrderByDescending(x => x.Value)
                            .ThenByDescending(x => matches[x.Key].SharedCM)
                            .Select(x => x.Key)
                            .ToList();
                    }
                }
            }

            // The group is ordered by weight, highest first, with ties broken by higher SharedCM.
            return sharedBlock
                .OrderByDescending(x => x.Value)
                .ThenByDescending(x => matches[x.Key].SharedCM)
                .Select(x => x.Key)
                .ToList();
        }

        /// <summary>
        /// Cross-combines singleton clusters with existing clusters based on ICW overlap.
        /// </summary>
        private void CrossCombineSingletons(
            Dictionary<string, CL_Match> matches,
            List<List<string>> clusterList,
            WicThreshold threshold)
        {
            // Each singleton is tested against the clusters in list order and joins the first one
            // it qualifies for. Unlike FindHighestClusters, the bar is the full cluster size times
            // the weight, with no minus one.
            double thresholdWeight = GetThresholdWeight(threshold);

            // Get singleton cluster IDs
            List<string> unclusteredIds = new List<string>();
            Dictionary<string, List<string>> clusterMappings = new Dictionary<string, List<string>>();

            foreach (List<string> c in clusterList.Where(x => x.Count == 1))
            {
                unclusteredIds.Add(c.First());
                clusterMappings[c.First()] = c;
            }

            HashSet<string> addedClusters = new HashSet<string>();

            foreach (string id in unclusteredIds.Where(x => !addedClusters.Contains(x)))
            {
                // A singleton whose own list has taken another match stays as that cluster.
                if (clusterMappings[id].Count > 1)
                    continue;
                // The lists of other singletons are candidates too, so two singletons can pair up;
                // such a list then grows past one member and stays in place, because its own match
                // has not merged.
                foreach (List<string> cluster in clusterList)
                {
                    // The list of a singleton that has already merged is removed below.
                    if (cluster.Count == 1 && addedClusters.Contains(cluster[0]))
                        continue;

                    int shlIcw = 0;
                    if (_icwByIcwId.TryGetValue(id, out HashSet<string> sharingMatches))
                    {
                        HashSet<string> clusterSet = new HashSet<string>(cluster);
                        shlIcw = sharingMatches.Count(mid => clusterSet.Contains(mid));
                    }

                    // Example: a 6-member cluster at Easy (0.33) needs 1.98, so at least 2 ICW
                    // partners inside it.
                    if (shlIcw >= (cluster.Count * thresholdWeight))
                    {
                        addedClusters.Add(id);
                        // The break stops a singleton from joining more than one cluster.
                        cluster.Add(id);
                        break;
                    }
                }
            }

            // Remove merged singletons
            foreach (string id in addedClusters)
            {
                if (clusterMappings.TryGetValue(id, out List<string> singleton))
                {
                    // List.Remove compares these lists by reference, so only the singleton's own
                    // list object is removed, even if another list holds the same id.
                    clusterList.Remove(singleton);
                }
            }
        }

        /// <summary>
        /// Removes matches that have no ICW data.
        /// </summary>
        private static void PareMatches(Dictionary<string, CL_Match> matches, List<CL_ICW> icwData)
        {
            // Only matches whose key appears as an ICWID are kept; a match that appears only as
            // someone else's MatchID is dropped.
            HashSet<string> icwIds = new HashSet<string>(icwData.Select(i => i.ICWID));
            List<string> keysToRemove = matches
                .Where(x => !icwIds.Contains(x.Key))
                .Select(x => x.Key)
                .ToList();

            foreach (string key in keysToRemove)
            {
                matches.Remove(key);
            }
        }

        /// <summary>
        /// These are the fraction of the other candidates a match must share ICW links with; any
        /// other value falls back to Standard's 0.5.
        /// </summary>
        private static double GetThresholdWeight(WicThreshold threshold)
        {
            switch (threshold)
            {
                case WicThreshold.Easy:
                    return 0.33;
                case WicThreshold.Standard:
                    return 0.5;
                case WicThreshold.Strict:
                    return 0.65;
                default:
                    return 0.5;
            }
        }
    }
}
