using DatabaseCore;
using DNAParse.SharedClustering;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse.GarravikClustering
{
  /// <summary>
  /// Greedy grouping: each pass seeds a supercluster with the largest still-unassigned primary
  /// cluster, and every primary cluster ends up in exactly one supercluster.
  /// </summary>
  public static class SuperclusterBuilder
  {
    /// <summary>
    /// Groups primary clusters into superclusters based on ICW (In Common With) overlap.
    /// Clusters sharing more than <paramref name="overlapThreshold"/> fraction of ICW matches
    /// with the largest cluster are merged into the same supercluster.
    /// </summary>
    public static List<Supercluster> Build(
        List<Node> primaryClusters,
        List<CL_ICW> icwData,
        List<ClusterableMatch> clusterableMatches,
        double overlapThreshold = 0.15,
        Action<string> progressCallback = null)
    {
      // A null or empty cluster list gives an empty result, while clusterableMatches and icwData
      // must not be null.
      if (primaryClusters == null || primaryClusters.Count == 0)
        return new List<Supercluster>();

      // Build DB-ID → test-guid lookup for ICW cross-reference
      var indexToMatchId = clusterableMatches.ToDictionary(m => m.Index, m => m.Match.TestGuid);

      // Build ICW lookup: test guid → set of guids it shared ICW with
      var icwLookup = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
      foreach (var row in icwData)
      {
        // Rows missing either ID are skipped, so they never count toward overlap.
        if (string.IsNullOrEmpty(row.MatchID) || string.IsNullOrEmpty(row.ICWID)) continue;
        
        // Lookup is one-directional, keyed by MatchID only; an A→B row does not add B→A.
        if (!icwLookup.TryGetValue(row.MatchID, out var icwSet))
        {
          icwSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
          icwLookup[row.MatchID] = icwSet;
        }
        icwSet.Add(row.ICWID);
      }

      // Build test-guid sets per primary cluster
      var clusterMatchIds = primaryClusters.Select(cluster =>
      {
        var leaves = cluster.GetOrderedLeafNodes();
        // Leaves with no matching clusterable match are dropped, so a cluster's guid set can be
        // smaller than its leaf count.
        return new HashSet<string>(
            leaves.Where(leaf => indexToMatchId.ContainsKey(leaf.Index))
                   .Select(leaf => indexToMatchId[leaf.Index]),
            StringComparer.OrdinalIgnoreCase);
      }).ToList();

      var superclusters = new List<Supercluster>();
      var assigned = new HashSet<int>();
      int nextId = 0;

      // Each pass assigns at least the seed, so the loop ends after at most primaryClusters.Count
      // passes.
      while (assigned.Count < primaryClusters.Count)
      {
        progressCallback?.Invoke($"Superclustering: {assigned.Count}/{primaryClusters.Count}");

        // Find largest unassigned cluster
        int seedIndex = -1;
        int maxSize = -1;
        for (int i = 0; i < primaryClusters.Count; i++)
        {
          // Strict greater-than means ties in NumChildren go to the lowest index.
          if (!assigned.Contains(i) && primaryClusters[i].NumChildren > maxSize)
          {
            seedIndex = i;
            maxSize = primaryClusters[i].NumChildren;
          }
        }

        // Unreachable while the loop condition holds, but it guards against an endless loop if the
        // assigned set ever holds indices outside the list.
        if (seedIndex < 0) break;

        // Ids are sequential from 0 in seed order, so the largest remaining cluster always gets
        // the lowest free Id.
        var supercluster = new Supercluster { Id = nextId++, PrimaryClusters = new List<Node> { primaryClusters[seedIndex] } };
        assigned.Add(seedIndex);

        // The seed's test-guid set
        var seedMatchIds = clusterMatchIds[seedIndex];

        // Find related clusters by ICW overlap
        var related = FindRelatedClusters(primaryClusters, clusterMatchIds, seedMatchIds, icwLookup, assigned, overlapThreshold);

        foreach (var idx in related)
        {
          supercluster.PrimaryClusters.Add(primaryClusters[idx]);
          assigned.Add(idx);
        }

        superclusters.Add(supercluster);
      }

      return superclusters;
    }

    /// <summary>
    /// Candidates are only compared against the seed, not against clusters already added, so
    /// membership does not chain.
    /// </summary>
    private static List<int> FindRelatedClusters(
        List<Node> primaryClusters,
        List<HashSet<string>> clusterMatchIds,
        HashSet<string> seedMatchIds,
        Dictionary<string, HashSet<string>> icwLookup,
        HashSet<int> assigned,
        double overlapThreshold)
    {
      var related = new List<int>();

      var candidates = Enumerable.Range(0, primaryClusters.Count)
          .Where(i => !assigned.Contains(i))
          .OrderByDescending(i => primaryClusters[i].NumChildren)
          .ToList();

      foreach (var idx in candidates)
      {
        var candidateMatchIds = clusterMatchIds[idx];

        // Count how many seed match IDs have ICW overlap with this candidate
        int overlapCount = 0;
        foreach (var mid in seedMatchIds)
        {
          if (icwLookup.TryGetValue(mid, out var icwSet))
          {
            // Sums guid pairs across the two clusters, so one seed match can contribute several
            // hits.
            overlapCount += icwSet.Count(candidateMatchIds.Contains);
          }
        }

        // Normalizes by both set sizes, e.g. 6 overlaps / 4 candidate guids / 5 seed guids = 0.3.
        // An empty candidate set gives NaN (or infinity when overlap is nonzero, which cannot
        // happen here), and NaN never passes the threshold.
        var ratio = (double)overlapCount / candidateMatchIds.Count / seedMatchIds.Count;

        if (ratio > overlapThreshold)
        {
          related.Add(idx);
        }
      }

      return related;
    }

    /// <summary>
    /// Builds per-leaf assignment arrays. Call after hierarchical clustering, cluster post-processing, and supercluster grouping are all complete.
    /// </summary>
    public static (List<int> clusterIndices, List<int> superclusterIndices) BuildAssignments(
        List<LeafNode> orderedLeaves,
        List<Node> primaryClusters,
        List<Supercluster> superclusters)
    {
      // Map leaf index -> primary cluster index
      var matchIdToClusterIdx = new Dictionary<int, int>();
      for (int i = 0; i < primaryClusters.Count; i++)
      {
        foreach (var child in primaryClusters[i].GetOrderedLeafNodes())
        {
          matchIdToClusterIdx[child.Index] = i;
        }
      }

      // Map primary cluster index -> supercluster Id
      var clusterIdxToSuperclusterIdx = new Dictionary<int, int>();
      foreach (var sc in superclusters)
      {
        foreach (var pc in sc.PrimaryClusters)
        {
          // IndexOf uses reference (or Equals) lookup, so supercluster members must be the same
          // Node instances held in primaryClusters.
          var idx = primaryClusters.IndexOf(pc);
          if (idx >= 0)
          {
            clusterIdxToSuperclusterIdx[idx] = sc.Id;
          }
        }
      }

      var clusterIndices = new List<int>(orderedLeaves.Count);
      var superclusterIndices = new List<int>(orderedLeaves.Count);

      foreach (var leaf in orderedLeaves)
      {
        // Leaves outside every primary cluster get -1, as does their supercluster entry.
        var clusterIdx = matchIdToClusterIdx.TryGetValue(leaf.Index, out var cIdx) ? cIdx : -1;
        var superclusterIdx = clusterIdx >= 0 && clusterIdxToSuperclusterIdx.TryGetValue(clusterIdx, out var scIdx) ? scIdx : -1;
        clusterIndices.Add(clusterIdx);
        superclusterIndices.Add(superclusterIdx);
      }

      return (clusterIndices, superclusterIndices);
    }
  }
}
