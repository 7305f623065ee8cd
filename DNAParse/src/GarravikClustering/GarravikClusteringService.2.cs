/*
 * Loads a kit's matches and ICW rows from the database, filters them by cM, converts them into
 * clusterable matches, and clusters them either with the WIC engine or hierarchically. It then
 * groups the primary clusters into superclusters and packs everything into a
 * GarravikClusterResult. RunAsync checks the cancellation token between stages and throws
 * InvalidOperationException when a loading, conversion or clustering stage yields nothing.
 * LoadAncestorsAsync and LoadMatchTreesAsync are separate loaders that do not touch any result
 * object. All database access goes through the injected DBManager.
 */
using DatabaseCore;
using DNAParse.SharedClustering;
using DNAParse.TreeComparison;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DNAParse.GarravikClustering
{
  public class GarravikClusteringService
  {
    private readonly DBManager _dbM;

    public GarravikClusteringService(DBManager dbManager)
    {
      _dbM = dbManager;
    }

    /// <summary>
    /// Runs the full clustering pipeline for a given kit/test group and cM range.
    /// Returns a result bundle containing clusters, superclusters, leaf ordering, and statistics.
    ///
    /// Loads ICW data itself. If using ClusteringMethod.WIC, the correlation matrix is computed internally.
    /// </summary>
    public async Task<GarravikClusterResult> RunAsync(
        string queryKitID,
        string company,
        decimal minCm,
        decimal maxCm,
        string surnameFilter,
        int minClusterSize = 3,
        int maxClusterSize = 0,
        double minCmToCluster = 0.0,
        bool includeChromosome = false,
        double superclusterThreshold = 0.15,
        ClusteringMethod method = ClusteringMethod.Hierarchical,
        WicThreshold wicThreshold = WicThreshold.Standard,
        decimal minIcwSharedCm = 0m,
        Action<string> progressCallback = null,
        CancellationToken cancellationToken = default)
    {
      progressCallback?.Invoke("Loading match data from database...");
      // A null surname filter becomes an empty string before the query.
      var matches = await _dbM.GetCLMatch(queryKitID, company, minCm, maxCm, surnameFilter ?? "");
      if (matches == null || matches.Count == 0)
        throw new InvalidOperationException("No matches found in the specified cM range.");

      // Keys ignore case. A null MatchID is stored under the empty string, and TryAdd keeps only
      // the first row for each id, so later duplicates are dropped silently.
      var rawMatches = new Dictionary<string, CL_Match>(StringComparer.OrdinalIgnoreCase);
      foreach (var m in matches)
      {
        // Both bounds are inclusive. With minCm 20 and maxCm 400, a 20 cM match is kept and a
        // 400.5 cM match is dropped.
        if (m.SharedCM >= minCm && m.SharedCM <= maxCm)
          rawMatches.TryAdd(m.MatchID ?? string.Empty, m);
      }
      if (rawMatches.Count == 0)
        throw new InvalidOperationException("No matches found after filtering.");
      cancellationToken.ThrowIfCancellationRequested();

      progressCallback?.Invoke($"Found {rawMatches.Count} matches. Loading ICW data...");
      var icwData = await _dbM.GetCLICW(queryKitID, minCm, maxCm, company);
      if (icwData == null || icwData.Count == 0)
        throw new InvalidOperationException("No ICW (In Common With) data found. Please gather ICW data first.");

      // Keeps the first row for each ordered (ICWID, MatchID) pair, so rows for A→B and B→A both
      // survive.
      icwData = icwData.GroupBy(p => new { p.ICWID, p.MatchID }).Select(x => x.First()).ToList();

      // A value of zero or less turns this filter off entirely.
      if (minIcwSharedCm > 0)
      {
        var before = icwData.Count;
        icwData = icwData.Where(i => i.ICWSharedCM >= minIcwSharedCm).ToList();
        // For example, 500 rows before and 380 after reports 120 filtered relationships.
        var filteredIcwCount = before - icwData.Count;
        if (filteredIcwCount > 0)
        {
          progressCallback?.Invoke($"Filtered {filteredIcwCount} ICW relationships below {minIcwSharedCm} cM");
        }
        if (icwData.Count == 0)
        {
          throw new InvalidOperationException($"No ICW data remaining after filtering by {minIcwSharedCm} cM minimum.");
        }
      } 
      
      cancellationToken.ThrowIfCancellationRequested();

      progressCallback?.Invoke($"Found {icwData.Count} ICW relationships. Converting...");
      var sadAdapter = new SharedClusteringDataAdapter();
      // Only matches that passed the cM filter are converted. The returned facCache is handed to
      // whichever engine builds the correlation matrix below.
      var (clusterableMatches, facCache) = await sadAdapter.ConvertToClusterableMatches(rawMatches, icwData, progressCallback, cancellationToken);
      if (clusterableMatches.Count == 0)
        throw new InvalidOperationException("No matches available for clustering after conversion.");
      cancellationToken.ThrowIfCancellationRequested();

      List<ClusterNode> clusterNodes;
      List<Node> primaryClusters;
      ConcurrentDictionary<int, float[]> correlationMatrix;
      List<LeafNode> orderedLeaves;

      if (method == ClusteringMethod.WIC)
      {
          progressCallback?.Invoke($"Building correlation matrix for {clusterableMatches.Count} matches...");
          // The test is strictly greater than 200 cM.
          var halfMatches = clusterableMatches.Where(m => m.Match.SharedCentimorgans > 200).ToList();
          // Drop the high-cM subset if it is more than half of the dataset
          if (halfMatches.Count > clusterableMatches.Count / 2)
              halfMatches.Clear();
          // In the WIC path the matrix is not used by the WIC engine. It is used only by the
          // adapter and stored in the result.
          var matrixBuilder = new AppearanceWeightedMatrixBuilder((double)minCm, 100.0);
          correlationMatrix = await matrixBuilder.CorrelateAsync(clusterableMatches, halfMatches, progressCallback, cancellationToken, facCache);
          
          if (correlationMatrix.Count == 0)
              throw new InvalidOperationException("Correlation matrix is empty — cannot cluster.");
          cancellationToken.ThrowIfCancellationRequested();

          progressCallback?.Invoke($"Running WIC clustering ({wicThreshold} threshold)...");
          var wicEngine = new WicClusteringEngine();
          // The WIC engine clusters directly from the raw matches and ICW rows, not from the
          // clusterable matches.
          var wicClusters = wicEngine.Cluster(rawMatches, icwData, wicThreshold, minClusterSize, maxClusterSize, progressCallback, cancellationToken);
          
          if (wicClusters.Count == 0)
              throw new InvalidOperationException("WIC clustering produced no clusters.");
          cancellationToken.ThrowIfCancellationRequested();

          progressCallback?.Invoke("Adapting WIC results...");
          var distanceFunction = new OverlapWeightedEuclideanDistanceSquared();
          // Maps the WIC clusters onto clusterable matches and the matrix. It returns the primary
          // cluster nodes and the leaf stubs that serve as display order.
          var (nodes, stubs) = WicResultAdapter.Adapt(wicClusters, clusterableMatches, correlationMatrix, distanceFunction);
          
          primaryClusters = nodes;
          orderedLeaves = stubs;
          // The WIC path builds no cluster nodes, so ClusterNodes is empty and callers cannot take
          // a first node from it.
          clusterNodes = new List<ClusterNode>();
      }
      else
      {
          progressCallback?.Invoke($"Starting hierarchical clustering on {clusterableMatches.Count} matches...");
          var hClustering = new HierarchicalClusteringEngine();
          (clusterNodes, primaryClusters, correlationMatrix) = await hClustering.ClusterAsync(
              clusterableMatches, (double)minCm, minClusterSize, maxClusterSize, minCmToCluster, progressCallback, cancellationToken, facCache);
          
          if (clusterNodes == null || clusterNodes.Count == 0)
              throw new InvalidOperationException("Clustering failed - no clusters created.");
          cancellationToken.ThrowIfCancellationRequested();
          // Display order comes only from the first cluster node's leaves.
          orderedLeaves = clusterNodes.FirstOrDefault()?.GetOrderedLeafNodes().ToList() ?? new List<LeafNode>();
      }

      // ToDictionary throws if two clusterable matches share an Index.
      var matchesByIndex = clusterableMatches.ToDictionary(m => m.Index);

      progressCallback?.Invoke($"Building superclusters...");
      var superclusters = SuperclusterBuilder.Build(primaryClusters, icwData, clusterableMatches, superclusterThreshold, progressCallback);
      // Both lists line up with orderedLeaves. Each entry is -1 when the leaf is in no primary
      // cluster, or when its cluster is in no supercluster.
      var (clusterAssignments, superclusterAssignments) = SuperclusterBuilder.BuildAssignments(orderedLeaves, primaryClusters, superclusters);
      cancellationToken.ThrowIfCancellationRequested();

      // Stays an empty list when chromosome data is not requested, so ChromoData is never null
      // from this path.
      var chromoData = new List<CMA_Chromo>();
      if (includeChromosome)
      {
        progressCallback?.Invoke("Loading chromosome data...");
        chromoData = await _dbM.GetCMAChromo(queryKitID, company, minCm, maxCm);
      }

      var stats = ClusterAnalyzer.Analyze(primaryClusters);

      // Precompute symmetric-safe key bindings for mutual ICW shared cM
      var icwSharedCmLookup = new Dictionary<(string, string), decimal>();
      foreach (var icw in icwData)
      {
        // Rows with zero or negative shared cM, or with a null id, are skipped.
        if (icw.ICWSharedCM > 0 && icw.MatchID != null && icw.ICWID != null)
        {
          // Orders the pair ordinally so both directions share one key. For example, ("B","A")
          // becomes ("A","B"). TryAdd keeps the first value seen, even if the reverse row has a
          // different cM.
          var key = string.CompareOrdinal(icw.MatchID, icw.ICWID) <= 0
              ? (icw.MatchID, icw.ICWID)
              : (icw.ICWID, icw.MatchID);
          icwSharedCmLookup.TryAdd(key, icw.ICWSharedCM);
        }
      }

      progressCallback?.Invoke($"Complete: {primaryClusters.Count} clusters, {superclusters.Count} superclusters, {orderedLeaves.Count} matches");

      // Haplogroups, IcwSegmentsLookup, IcwStrength, AncestorOverlay, CompactAncestors, MatchTrees
      // and MrcaByCluster are not set here and keep their empty defaults.
      return new GarravikClusterResult
      {
        Method = method,
        ClusterNodes = clusterNodes,
        PrimaryClusters = primaryClusters,
        Superclusters = superclusters,
        ClusterableMatches = clusterableMatches,
        OrderedLeaves = orderedLeaves,
        CorrelationMatrix = correlationMatrix,
        ClusterAssignments = clusterAssignments,
        SuperclusterAssignments = superclusterAssignments,
        IcwSharedCmLookup = icwSharedCmLookup,
        ChromoData = chromoData,
        Stats = stats,
        RawMatches = rawMatches,
        MatchesByIndex = matchesByIndex
      };
    }

    /// <summary>
    /// Loads the shared-ancestor rows for the given kit, company, cM range and surname filter.
    /// </summary>
    public async Task<List<CL_Ancestor>> LoadAncestorsAsync(string queryKitID, string company, decimal minCm, decimal maxCm, string surnameFilter) 
    {
      // A null result from the database becomes an empty list.
      return await _dbM.GetCLAncestor(queryKitID, company, minCm, maxCm, surnameFilter ?? "") ?? new List<CL_Ancestor>();
    }

    public async Task<Dictionary<string, List<TreePerson>>> LoadMatchTreesAsync(string company, List<string> matchGuids)
    {
      // Returns before any query when there are no ids to look up.
      if (matchGuids == null || matchGuids.Count == 0)
        return new Dictionary<string, List<TreePerson>>();

      // The company name is compared ignoring case. Only "FTDNA" and "MyHeritage" get their own
      // tree queries, and any other value, including null, falls through to the generic match-tree
      // query.
      if (string.Equals(company, "FTDNA", StringComparison.OrdinalIgnoreCase))
      {
        var ftdnaTree = await _dbM.GetFtdnaTreeForMatches(matchGuids);
        // An empty query result returns an empty dictionary without calling the adapter.
        return ftdnaTree.Count > 0 ? TreePersonAdapter.FromFtdnaIndividuals(ftdnaTree) : new Dictionary<string, List<TreePerson>>();
      }

      if (string.Equals(company, "MyHeritage", StringComparison.OrdinalIgnoreCase))
      {
        var mhTree = await _dbM.GetMHTreeForMatches(matchGuids);
        return mhTree.Count > 0 ? TreePersonAdapter.FromMHAncestors(mhTree) : new Dictionary<string, List<TreePerson>>();
      }

      var matchTree = await _dbM.GetMatchTreeForMatches(matchGuids);
      return matchTree.Count > 0 ? TreePersonAdapter.FromAncestryMatchTrees(matchTree) : new Dictionary<string, List<TreePerson>>();
    }
  }
}
