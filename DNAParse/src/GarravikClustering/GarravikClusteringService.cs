/*
 * Loads a kit's DNA matches and their in-common-with (ICW) rows from the database, filters and
 * deduplicates them, converts them into clusterable matches and groups them either with the WIC
 * engine or hierarchically. Both methods then share one rendering pipeline of superclusters,
 * cluster and supercluster assignments, stats and pair lookups, and everything is packed into a
 * single GarravikClusterResult. RunAsync runs these stages in a fixed order and stops with an
 * InvalidOperationException as soon as a stage produces nothing. Side methods load shared
 * ancestors and per-platform match trees. The remaining classes are drill-down view models whose
 * counts and summary strings are all derived from the members, ancestors and overlaps that a
 * caller fills in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using DNAParse.SharedClustering;
using DNAParse.TreeComparison;
using System.Collections.Concurrent;

namespace DNAParse.GarravikClustering
{
    /// <summary>
    /// Keeps only the database manager, so every call reads fresh data and no results are cached
    /// between runs.
    /// </summary>
    public class GarravikClusteringService
    {
        private readonly DBManager _dbM;

        public GarravikClusteringService(DBManager dbManager)
        {
            _dbM = dbManager;
        }

        /// <summary>
        /// Checks cancellation between stages and reports progress through the optional callback.
        /// Every database load is awaited in sequence, so no two queries run at the same time.
        /// </summary>
        public async Task<GarravikClusterResult> RunAsync(
            string queryKitID,
            string company,
            decimal minCm,
            decimal maxCm,
            string surnameFilter,
            int minClusterSize = 3,
            int maxClusterSize = 0,
            double minCmToCluster = 0,
            bool includeChromosome = false,
            double superclusterThreshold = 0.15,
            ClusteringMethod method = ClusteringMethod.Hierarchical,
            WicThreshold wicThreshold = WicThreshold.Standard,
            decimal minIcwSharedCm = 0m,
            Action<string>? progressCallback = null,
            CancellationToken cancellationToken = default)
        {
            progressCallback?.Invoke("Loading match data from database...");

            // Load matches from database
            var matches = await _dbM.GetCLMatch(queryKitID, company, minCm, maxCm, surnameFilter ?? "");
            // A null or empty result stops the run before any other query is made.
            if (matches == null || matches.Count == 0)
            {
                throw new InvalidOperationException("No matches found in the specified cM range.");
            }

            // Create raw matches dictionary
            var rawMatches = new Dictionary<string, CL_Match>(StringComparer.OrdinalIgnoreCase);
            foreach (var match in matches)
            {
                // Range check is inclusive at both ends: with minCm 20 and maxCm 400, a match at
                // 20 or 400 is kept and one at 400.5 is dropped.
                if (match.SharedCM >= minCm && match.SharedCM <= maxCm)
                {
                    // Keys compare case-insensitively and TryAdd keeps the first row for a
                    // duplicate id, so "AB12" and "ab12" become one entry; every null id collapses
                    // into a single empty-string key.
                    rawMatches.TryAdd(match.MatchID ?? string.Empty, match);
                }
            }

            if (rawMatches.Count == 0)
            {
                throw new InvalidOperationException("No matches found after filtering.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Load ICW data
            progressCallback?.Invoke($"Found {rawMatches.Count} matches. Loading ICW data...");
            // ICW rows are read with the same cM range but without the surname filter, so they can
            // name matches that are not in rawMatches.
            var icwData = await _dbM.GetCLICW(queryKitID, minCm, maxCm, company);
            if (icwData is null || icwData.Count == 0)
            {
                throw new InvalidOperationException("No ICW (In Common With) data found. Please gather ICW data first.");
            }

            // Anonymous-type keys compare both ids by value with ordinary case-sensitive string
            // equality and keep the first row of each group; (A,B) and (B,A) count as different
            // pairs, so both directions survive.
            icwData = icwData.GroupBy(p => new
            {
                p.ICWID,
                p.MatchID
            })
            .Select(x => x.First()).ToList();

            // Optional tiny-overlap filter: drop ICW links whose shared cM is below
            // the floor.
            if (minIcwSharedCm > 0m)
            {
                var beforeIcwFilter = icwData.Count;
                icwData = icwData.Where(i => i.ICWSharedCM >= minIcwSharedCm).ToList();
                // Example: 500 rows with 40 below the floor leave 460 and report 40 dropped; if
                // every row falls below it, the run stops.
                var dropped = beforeIcwFilter - icwData.Count;
                if (dropped > 0)
                {
                    progressCallback?.Invoke($"Filtered {dropped} ICW relationships below {minIcwSharedCm} cM");
                }
                if (icwData.Count == 0)
                {
                    throw new InvalidOperationException(
                        $"No ICW data remaining after filtering by {minIcwSharedCm} cM minimum.");
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Convert to DNAParse.SharedClustering objects
            progressCallback?.Invoke($"Found {icwData.Count} ICW relationships. Converting...");
            var adapter = new SharedClusteringDataAdapter();
            // icwStrength comes back alongside the matches and is handed on to the matrix builder
            // or the hierarchical engine, and is also returned in the result.
            var (clusterableMatches, icwStrength) = await adapter.ConvertToClusterableMatches(rawMatches, icwData, progressCallback, cancellationToken);

            if (clusterableMatches.Count == 0)
            {
                throw new InvalidOperationException("No matches available for clustering after conversion.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Run clustering — the rendering pipeline (ordered leaves, superclusters,
            // matrix, stats) is uniform across methods; only how the clusters are found
            // differs.
            List<ClusterNode>? clusterNodes;
            List<Node> primaryClusters;
            ConcurrentDictionary<int, float[]> correlationMatrix;
            List<LeafNode> orderedLeaves;

            if (method == ClusteringMethod.WIC)
            {
                // Build the appearance-weighted correlation matrix (without running
                // any clustering); the WIC results are adapted onto it.
                progressCallback?.Invoke($"Building correlation matrix for {clusterableMatches.Count} matches...");
                // Matches above 200 cM form a separate list for the matrix builder unless they are
                // more than half of all matches; with 10 matches, 6 high ones (6 > 5) clear the
                // list, while 5 are kept. Integer division means 11 matches also give a limit of
                // 5.
                var wicHighCm = clusterableMatches.Where(m => m.Match.SharedCentimorgans > 200).ToList();
                if (wicHighCm.Count > clusterableMatches.Count / 2)
                {
                    wicHighCm.Clear();
                }

                var wicMatrixBuilder = new AppearanceWeightedMatrixBuilder((double)minCm, 100);
                correlationMatrix = await wicMatrixBuilder.CorrelateAsync(
                    clusterableMatches, wicHighCm, progressCallback, cancellationToken, icwStrength);

                if (correlationMatrix.Count == 0)
                {
                    throw new InvalidOperationException("Correlation matrix is empty — cannot cluster.");
                }

                cancellationToken.ThrowIfCancellationRequested();

                progressCallback?.Invoke($"Running WIC clustering ({wicThreshold} threshold)...");
                var wicEngine = new WicClusteringEngine();
                // The WIC engine works from the raw match dictionary and the filtered ICW rows
                // rather than the converted matches, so the filtering above still shapes its
                // input.
                var wicRaw = wicEngine.Cluster(
                    rawMatches, icwData, wicThreshold,
                    minClusterSize, maxClusterSize,
                    progressCallback, cancellationToken);

                if (wicRaw.Count == 0)
                {
                    throw new InvalidOperationException("WIC clustering produced no clusters.");
                }

                cancellationToken.ThrowIfCancellationRequested();

                progressCallback?.Invoke("Adapting WIC results...");
                var distanceCalculator = new OverlapWeightedEuclideanDistanceSquared();
                // The adapter maps the WIC clusters onto the converted matches and the correlation
                // matrix, using the overlap-weighted distance, and returns the primary clusters
                // and the leaf order that the shared pipeline needs.
                var (wicPrimary, wicLeaves) = WicResultAdapter.Adapt(
                    wicRaw, clusterableMatches, correlationMatrix, distanceCalculator);

                primaryClusters = wicPrimary;
                orderedLeaves = wicLeaves;

                // No hierarchy in WIC — the supercluster phase becomes the single
                // grouping layer.
                clusterNodes = new List<ClusterNode>();
            }
            else
            {
                progressCallback?.Invoke($"Starting hierarchical clustering on {clusterableMatches.Count} matches...");
                var engine = new HierarchicalClusteringEngine();
                (clusterNodes, primaryClusters, correlationMatrix) = await engine.ClusterAsync(
                    clusterableMatches,
                    (double)minCm,
                    minClusterSize,
                    maxClusterSize,
                    minCmToCluster,
                    progressCallback,
                    cancellationToken,
                    icwStrength);

                // A null or empty node list stops the run; otherwise the first node in the
                // returned list alone supplies the leaf order used for assignments.
                if (clusterNodes == null || clusterNodes.Count == 0)
                {
                    throw new InvalidOperationException("Clustering failed - no clusters created.");
                }

                cancellationToken.ThrowIfCancellationRequested();

                var largestClusterNode = clusterNodes.FirstOrDefault();
                orderedLeaves = largestClusterNode?.GetOrderedLeafNodes().ToList() ?? new List<LeafNode>();
            }

            // Create matches-by-index lookup
            var matchesByIndex = clusterableMatches.ToDictionary(m => m.Index);

            // Build superclusters on top of the primary clusters. Both methods use
            // the same rendering pipeline, so this runs uniformly.
            progressCallback?.Invoke("Building superclusters...");
            // Superclusters are grouped from the primary clusters using the ICW rows and the
            // threshold (0.15 by default). BuildAssignments then maps the ordered leaves onto both
            // layers, so orderedLeaves and primaryClusters must already be final here.
            var superclusters = SuperclusterBuilder.Build(
                primaryClusters, icwData, clusterableMatches,
                superclusterThreshold, progressCallback);
            var (clusterAssignments, superclusterAssignments) =
                SuperclusterBuilder.BuildAssignments(orderedLeaves, primaryClusters, superclusters);

            cancellationToken.ThrowIfCancellationRequested();

            // Load chromosome data if requested
            var chromoData = new List<CMA_Chromo>();
            // When chromosome data is not requested, the empty list created above is returned, so
            // the result field is never null.
            if (includeChromosome)
            {
                progressCallback?.Invoke("Loading chromosome data...");
                chromoData = await _dbM.GetCMAChromo(queryKitID, company, minCm, maxCm);
            }

            // Compute cluster stats
            var stats = ClusterAnalyzer.Analyze(primaryClusters);

            // Build ICW shared cM lookup.
            // Key canonical (lower-id|higher-id) so lookups in either direction
            // hit the same entry. Only pairs with a positive shared-cM value and
            // a non-null (matchId, icwId) pair are kept.
            var icwSharedCmLookup = new Dictionary<(string, string), decimal>();
            foreach (var icw in icwData)
            {
                if (icw.ICWSharedCM > 0 && icw.MatchID != null && icw.ICWID != null)
                {
                    // Same ordering as CanonicalPair. Example: MatchID "b7" with ICWID "a3" gives
                    // key ("a3","b7"), and so does the reverse row; TryAdd keeps the first value
                    // seen for that pair.
                    var key = string.CompareOrdinal(icw.MatchID, icw.ICWID) <= 0
                        ? (icw.MatchID, icw.ICWID)
                        : (icw.ICWID, icw.MatchID);
                    icwSharedCmLookup.TryAdd(key, icw.ICWSharedCM);
                }
            }

            // Matched-segment counts per pair.
            var icwSegmentsLookup = new Dictionary<(string, string), int>();
            // Segment rows are read for the whole kit without the cM range, so the lookup can hold
            // pairs outside this run.
            var segmentRows = await _dbM.GetWicIcwSegments(queryKitID, company);
            foreach (var row in segmentRows)
            {
                if (row.MatchID != null && row.ICWID != null && row.Segments > 0)
                {
                    // Indexer assignment means a later row for the same pair overwrites an earlier
                    // one, unlike the first-wins cM lookup above; rows with zero or negative
                    // counts are skipped.
                    icwSegmentsLookup[CanonicalPair(row.MatchID, row.ICWID)] = row.Segments;
                }
            }

            // Known Y-DNA / mtDNA haplogroups per member.
            var haplogroups = new Dictionary<string, MemberHaplogroups>(StringComparer.OrdinalIgnoreCase);
            var haplogroupRows = await _dbM.GetWicHaplogroups(queryKitID, company);
            foreach (var row in haplogroupRows)
            {
                if (string.IsNullOrEmpty(row.MatchID)) continue;
                // Both values go through Haplogroups.Clean, and a member is stored only if at
                // least one cleaned value is non-empty.
                var y = Haplogroups.Clean(row.YHaplogroup);
                var mt = Haplogroups.Clean(row.MtHaplogroup);
                if (y.Length > 0 || mt.Length > 0)
                {
                    // Case-insensitive keys mean a later row for the same match id, in any letter
                    // case, replaces the earlier one.
                    haplogroups[row.MatchID] = new MemberHaplogroups
                    {
                        MatchId = row.MatchID,
                        Y = y,
                        Mt = mt
                    };
                }
            }

            progressCallback?.Invoke($"Complete: {primaryClusters.Count} clusters, {superclusters.Count} superclusters, {orderedLeaves.Count} matches");

            // ClusterNodes is coalesced to an empty list, so callers never see null even for the
            // WIC path.
            return new GarravikClusterResult
            {
                Method = method,
                ClusterNodes = clusterNodes ?? new List<ClusterNode>(),
                PrimaryClusters = primaryClusters,
                Superclusters = superclusters,
                ClusterableMatches = clusterableMatches,
                OrderedLeaves = orderedLeaves,
                CorrelationMatrix = correlationMatrix,
                ClusterAssignments = clusterAssignments,
                SuperclusterAssignments = superclusterAssignments,
                IcwSharedCmLookup = icwSharedCmLookup,
                IcwSegmentsLookup = icwSegmentsLookup,
                Haplogroups = haplogroups,
                IcwStrength = icwStrength,
                ChromoData = chromoData,
                Stats = stats,
                RawMatches = rawMatches,
                MatchesByIndex = matchesByIndex
            };
        }

        /// <summary>
        /// Orders the pair by ordinal character codes, so ("Z","a") stays as it is because 'Z' (90)
        /// sorts before 'a' (97); equal ids return unchanged.
        /// </summary>
        public static (string, string) CanonicalPair(string a, string b) =>
            string.CompareOrdinal(a, b) <= 0 ? (a, b) : (b, a);

        /// <summary>
        /// Loads the shared-ancestor rows for the given kit, company, cM range and surname filter.
        /// </summary>
        public async Task<List<CL_Ancestor>> LoadAncestorsAsync(string queryKitID, string company, decimal minCm, decimal maxCm, string surnameFilter)
        {
            // A null surname filter is sent as an empty string, and a null database result becomes
            // an empty list.
            return await _dbM.GetCLAncestor(queryKitID, company, minCm, maxCm, surnameFilter ?? "") ?? new List<CL_Ancestor>();
        }

        /// <summary>
        /// Bulk-load each match's uploaded family tree, converted from the
        /// platform-specific storage it came from into the shared <see cref="TreePerson"/>
        /// shape. Keyed by match id.
        /// </summary>
        /// <param name="company">Platform being analysed — decides which tree tables to read.</param>
        /// <param name="matchGuids">Ids of the matches whose trees are loaded.</param>
        public async Task<Dictionary<string, List<TreePerson>>> LoadMatchTreesAsync(string company, List<string> matchGuids)
        {
            // Returns before any query when there are no ids.
            if (matchGuids is null || matchGuids.Count == 0)
                return new Dictionary<string, List<TreePerson>>();

            // The company is matched case-insensitively. Any value other than FTDNA or MyHeritage,
            // including null, falls through to the Ancestry tree tables at the end.
            if (string.Equals(company, "FTDNA", StringComparison.OrdinalIgnoreCase))
            {
                var rows = await _dbM.GetFtdnaTreeForMatches(matchGuids);
                // When no rows come back, an empty dictionary is returned without calling the
                // adapter.
                return rows.Count > 0 ? TreePersonAdapter.FromFtdnaIndividuals(rows) : new Dictionary<string, List<TreePerson>>();
            }

            if (string.Equals(company, "MyHeritage", StringComparison.OrdinalIgnoreCase))
            {
                var rows = await _dbM.GetMHTreeForMatches(matchGuids);
                return rows.Count > 0 ? TreePersonAdapter.FromMHAncestors(rows) : new Dictionary<string, List<TreePerson>>();
            }

            var ancRows = await _dbM.GetMatchTreeForMatches(matchGuids);
            return ancRows.Count > 0 ? TreePersonAdapter.FromAncestryMatchTrees(ancRows) : new Dictionary<string, List<TreePerson>>();
        }
    }

    /// <summary>
    /// One match in a drill-down cluster view, with the detail WIC clustering shows.
    /// </summary>
    public class WicClusterMember
    {
        public string MatchId { get; set; } = "";
        public string Name { get; set; } = "";
        public string MatchUrl { get; set; } = "";
        public string TreeUrl { get; set; } = "";
        public double SharedCm { get; set; }
        public int SharedSegments { get; set; }
        public bool Paternal { get; set; }
        public bool Maternal { get; set; }
        /// <summary>
        /// Computed on every read from the two flags, so it changes as soon as either flag does.
        /// </summary>
        public string Side => WicClusterDetailBuilder.SideLabel(Paternal, Maternal);
        public List<WicSegment> Segments { get; set; } = new();
        public string YHaplogroup { get; set; } = "";
        public string MtHaplogroup { get; set; } = "";

        /// <summary>
        /// Counts the loaded segment list and is independent of SharedSegments, which is set
        /// separately and can differ.
        /// </summary>
        public int SegmentCount => Segments.Count;
    }

    /// <summary>
    /// A possible common ancestor for a drill-down cluster, with who shares them.
    /// </summary>
    public class WicClusterAncestor
    {
        public string Name { get; set; } = "";
        public string Years { get; set; } = "";
        public List<string> SharedBy { get; set; } = new();
        public bool IsMrca { get; set; }

        public int SharedByCount => SharedBy.Count;

        /// <summary>
        /// Joins the sharer names with ", " in list order; it is empty when nobody is listed.
        /// </summary>
        public string SharedByDisplay => string.Join(", ", SharedBy);

        /// <summary>
        /// Blank rather than "No" when false, so only the matching rows show a value.
        /// </summary>
        public string IsMrcaDisplay => IsMrca ? "Yes" : string.Empty;
    }

    /// <summary>
    /// Everything the kit-diagram drill-down shows for one WIC cluster:
    /// the members (cM, segments, side), shared haplogroups, overlapping
    /// segments and possible common ancestors.
    /// </summary>
    public class WicClusterDetail
    {
        /// <summary>
        /// Identifies the cluster, while DisplayNumber is the number shown in the title.
        /// </summary>
        public int ClusterId { get; set; }
        /// <summary>Number shown for the cluster.</summary>
        public int DisplayNumber { get; set; }
        public List<WicClusterMember> Members { get; set; } = new();
        /// <summary>
        /// An empty member list gives 0 for both MinCm and MaxCm instead of letting Min or Max
        /// throw.
        /// </summary>
        public double MinCm => Members.Count == 0 ? 0 : Members.Min(m => m.SharedCm);
        public double MaxCm => Members.Count == 0 ? 0 : Members.Max(m => m.SharedCm);

        /// <summary>
        /// The four side counts are mutually exclusive, so each member falls in exactly one and
        /// they add up to Members.Count; flags (true,false), (true,true), (false,false) give
        /// paternal 1, both 1 and not set 1.
        /// </summary>
        public int PaternalCount => Members.Count(m => m.Paternal && !m.Maternal);
        public int MaternalCount => Members.Count(m => m.Maternal && !m.Paternal);
        public int BothSidesCount => Members.Count(m => m.Paternal && m.Maternal);
        public int UnknownSideCount => Members.Count(m => !m.Paternal && !m.Maternal);

        public List<WicClusterAncestor> Ancestors { get; set; } = new();
        public List<WicSegmentOverlap> OverlappingSegments { get; set; } = new();
        public bool HasSegments => Members.Any(m => m.Segments.Count > 0);

        /// <summary>
        /// Example: DisplayNumber 3 with members at 25.4 and 110 cM gives "Cluster 3: 2 matches,
        /// 25.4 - 110.0 cM"; N1 follows the current culture's separators.
        /// </summary>
        public string Title => $"Cluster {DisplayNumber}: {Members.Count} matches, {MinCm:N1} - {MaxCm:N1} cM";

        public string SidesDisplay
        {
            get
            {
                var parts = new List<string>();
                if (PaternalCount > 0) parts.Add($"paternal {PaternalCount}");
                if (MaternalCount > 0) parts.Add($"maternal {MaternalCount}");
                if (BothSidesCount > 0) parts.Add($"both {BothSidesCount}");
                if (UnknownSideCount > 0) parts.Add($"not set {UnknownSideCount}");
                if (parts.Count == 0) return string.Empty;
                var text = string.Join(", ", parts);
                // Only non-zero counts are listed and the first letter is capitalised, so paternal
                // 2 and not set 1 read "Paternal 2, not set 1"; with no members the result is an
                // empty string.
                return char.ToUpperInvariant(text[0]) + text.Substring(1);
            }
        }

        /// <summary>
        /// Y haplogroups are compared with fullClade false and mtDNA ones with fullClade true; both
        /// lists are rebuilt on every read.
        /// </summary>
        public List<SharedHaplogroup> SharedY =>
            Haplogroups.Shared(Members.Select(m => m.YHaplogroup), fullClade: false);

        public List<SharedHaplogroup> SharedMt =>
            Haplogroups.Shared(Members.Select(m => m.MtHaplogroup), fullClade: true);

        public bool HasHaplogroups => Members.Any(m => m.YHaplogroup.Length > 0 || m.MtHaplogroup.Length > 0);

        public string YSummary => "Y-DNA: " + Haplogroups.Summary(Members.Select(m => m.YHaplogroup).ToList(), false);

        public string MtSummary => "mtDNA: " + Haplogroups.Summary(Members.Select(m => m.MtHaplogroup).ToList(), true);

        public string SegmentsSummary
        {
            get
            {
                // Segment availability is judged by whether any member has segments at all, before
                // the overlap count is looked at, so a cluster with segments but no overlaps gets
                // its own message.
                if (!HasSegments)
                    return "No segment data (turn on Show Chromo Browser before running).";
                return OverlappingSegments.Count > 0
                    ? $"{OverlappingSegments.Count} place(s) where members' segments overlap."
                    : "No overlapping segments between members.";
            }
        }

        /// <summary>
        /// Only the ancestor count is reported; the names themselves are read from Ancestors.
        /// </summary>
        public string AncestorsSummary =>
            Ancestors.Count > 0
                ? $"{Ancestors.Count} possible common ancestor(s)."
                : "No common ancestors found in members' trees (yet).";
    }
}
