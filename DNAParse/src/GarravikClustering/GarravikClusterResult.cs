using DatabaseCore;
using DNAParse.SharedClustering;
using DNAParse.TreeComparison;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse.GarravikClustering
{
  /// <summary>
  /// Output of <see cref="GarravikClusteringService.RunAsync"/>.
  /// Contains all clusters, superclusters, and the leaf ordering needed for display.
  /// </summary>
  public class GarravikClusterResult
  {
    public ClusteringMethod Method { get; set; }
    public List<ClusterNode> ClusterNodes { get; set; } = new();
    public List<Node> PrimaryClusters { get; set; } = new();
    public List<Supercluster> Superclusters { get; set; } = new();
    public List<ClusterableMatch> ClusterableMatches { get; set; } = new();
    public List<LeafNode> OrderedLeaves { get; set; } = new();
    public ConcurrentDictionary<int, float[]> CorrelationMatrix { get; set; } = new();
    public ClusterStats Stats { get; set; }

    /// <summary>Per-leaf primary cluster assignments.</summary>
    public List<int> ClusterAssignments { get; set; } = new();

    /// <summary>Per-leaf supercluster assignments.</summary>
    public List<int> SuperclusterAssignments { get; set; } = new();

    /// <summary>Lookup of mutual ICW shared centimorgans between paired matches.</summary>
    public Dictionary<(string, string), decimal> IcwSharedCmLookup { get; set; } = new();

    /// <summary>ICW matched-segment counts: key = canonical (lower-id, higher-id) pair.</summary>
    public Dictionary<(string, string), int> IcwSegmentsLookup { get; set; } = new();

    /// <summary>Known haplogroups per member, keyed by match id.</summary>
    public Dictionary<string, MemberHaplogroups> Haplogroups { get; set; } = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>ICW strength lookup for relationship lines.</summary>
    public Dictionary<(int, int), float> IcwStrength { get; set; } = new();

    public Dictionary<(string, string), List<string>> AncestorOverlay { get; set; } = new();

    public Dictionary<DatabaseCore.CL_Ancestor, AncestorStatEntry> CompactAncestors { get; set; } = new();

    /// <summary>Optionally loaded CMA chromosome mapping objects.</summary>
    public List<CMA_Chromo> ChromoData { get; set; } = new();

    /// <summary>Lookup dictionary of original match models keyed by match ID.</summary>
    public Dictionary<string, CL_Match> RawMatches { get; set; } = new();

    /// <summary>Clusterable matches keyed by their index.</summary>
    public Dictionary<int, ClusterableMatch> MatchesByIndex { get; set; } = new();

    /// <summary>Each match's uploaded family tree, keyed by match id.</summary>
    public Dictionary<string, List<TreePerson>> MatchTrees { get; set; } = new();

    /// <summary>MRCA results per cluster.</summary>
    public Dictionary<string, List<DNAParse.TreeComparison.CommonAncestorResult>> MrcaByCluster { get; set; } = new();

    /// <summary>Number of matches laid out in OrderedLeaves.</summary>
    public int MatchCount => OrderedLeaves?.Count ?? 0;
  }

  /// <summary>
  /// Per-ancestor lists of matches and cluster numbers.
  /// </summary>
  public class AncestorStatEntry
  {
    /// <summary>Comma-separated cluster numbers in ascending order.</summary>
    public string ClusterList
    {
      get
      {
        try
        {
          // Non-numeric cluster numbers show as 0 and sort first. Duplicates are kept.
          return string.Join(", ", ClusterNumbers.Select(x => int.TryParse(x, out int i) ? i : 0).OrderBy(x => x).Select(x => x.ToString()));
        }
        catch { return string.Empty; }
      }
    }

    public string AncestorKey { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Surname { get; set; } = string.Empty;

    public string Given { get; set; } = string.Empty;

    public string Years { get; set; } = string.Empty;

    public string PersonId { get; set; } = string.Empty;

    /// <summary>Names of the matches.</summary>
    public List<string> MatchNames { get; } = new();

    /// <summary>IDs of the matches.</summary>
    public List<string> MatchIDs { get; } = new();

    /// <summary>Cluster numbers as strings.</summary>
    public List<string> ClusterNumbers { get; } = new();
  }
}
