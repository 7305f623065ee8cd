using DatabaseCore;
using DNAParse.SharedClustering;
using Xunit;

namespace AlnoTro.Tests.Clustering;

/// <summary>Shared clustering: CL rows through the adapter, the engine, the analyzer and the report writers.</summary>
public sealed class SharedClusteringTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("alnotro-sc-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>Groups a1-a4 and b1-b4 share with each other inside the group only; loner shares with no one.</summary>
    internal static (Dictionary<string, CL_Match> Matches, List<CL_ICW> Icws) TwoGroups()
    {
        var matches = new Dictionary<string, CL_Match>();
        var icws = new List<CL_ICW>();
        int cm = 90;
        foreach (var g in new[] { "a", "b" })
            for (int i = 1; i <= 4; i++)
            {
                var id = g + i;
                matches[id] = new CL_Match { MatchID = id, Name = "Name " + id, SharedCM = cm--, MatchURL = "https://example.test/" + id };
                for (int j = 1; j <= 4; j++)
                    if (i != j) icws.Add(new CL_ICW { MatchID = id, ICWID = g + j, ICWSharedCM = 10 });
            }
        matches["loner"] = new CL_Match { MatchID = "loner", Name = "Loner", SharedCM = 50 };
        return (matches, icws);
    }

    private static async Task<(List<ClusterNode> Tree, List<Node> Clusters, List<ClusterableMatch> Matches)> Cluster(
        Dictionary<string, CL_Match> matches, List<CL_ICW> icws, int minSize = 3, int maxSize = 0)
    {
        var (clusterable, _) = await new SharedClusteringDataAdapter().ConvertToClusterableMatches(matches, icws);
        var (tree, clusters, _) = await new HierarchicalClusteringEngine().ClusterAsync(clusterable, 20, minSize, maxSize, 0);
        return (tree, clusters, clusterable);
    }

    private static List<string> Members(Node cluster, List<ClusterableMatch> matches) =>
        cluster.GetOrderedLeafNodes().Select(l => matches.Single(m => m.Index == l.Index).Match.TestGuid).OrderBy(s => s).ToList();

    [Fact]
    public async Task Two_groups_of_shared_matches_give_two_clusters_and_both_reports()
    {
        var (matches, icws) = TwoGroups();
        var (tree, clusters, clusterable) = await Cluster(matches, icws);

        var root = Assert.Single(tree);
        Assert.Equal(9, root.GetOrderedLeafNodes().Count());
        Assert.Equal(2, clusters.Count);
        Assert.Equal(new[] { "a1", "a2", "a3", "a4" }, Members(clusters[0], clusterable));
        Assert.Equal(new[] { "b1", "b2", "b3", "b4" }, Members(clusters[1], clusterable));
        // The heat-map order keeps each cluster together.
        var order = root.GetOrderedLeafNodes().Select(l => clusterable[l.Index].Match.TestGuid[0]).ToList();
        Assert.Equal("aaaabbbbl", string.Concat(order));

        var stats = ClusterAnalyzer.Analyze(clusters);
        Assert.Equal((2, 8, 4, 0), (stats.NumberOfClusters, stats.TotalMatchesClustered, stats.LargestClusterSize, stats.Singletons));

        var html = new SharedClusteringHtmlGenerator().GenerateHtml(tree, clusters, clusterable, "Kit", 20, 400, _dir, true,
            allAncestors: new() { ("Smith", "John", "1800-1870", "1", 2, "Name Match") });
        var text = File.ReadAllText(html);
        Assert.Contains("Cluster 2</strong> &mdash; 4 matches", text);
        Assert.Contains("<td>Name Match</td>", text);
        var xlsx = new SharedClusteringExcelGenerator().GenerateExcel(tree, clusters, clusterable, "Kit", 20, 400, _dir, true);
        using var package = new OfficeOpenXml.ExcelPackage(new FileInfo(xlsx));
        Assert.Equal(8, package.Workbook.Worksheets["Clusters"].Dimension.End.Row - 1);
    }

    [Fact]
    public async Task A_single_link_between_groups_does_not_join_them_and_the_size_limits_hold()
    {
        var (matches, icws) = TwoGroups();
        icws.Add(new CL_ICW { MatchID = "a1", ICWID = "b1" });
        icws.Add(new CL_ICW { MatchID = "b1", ICWID = "a1" });

        var (tree, clusters, clusterable) = await Cluster(matches, icws);
        Assert.Single(tree);
        Assert.Equal(new[] { "a1,a2,a3,a4", "b1,b2,b3,b4" },
            clusters.Select(c => string.Join(",", Members(c, clusterable))).OrderBy(s => s));

        var (_, capped, _) = await Cluster(matches, icws, maxSize: 3);
        Assert.All(capped, c => Assert.Equal(3, c.NumChildren));
        var (_, none, _) = await Cluster(matches, icws, minSize: 5);
        Assert.Empty(none);
    }

    [Fact]
    public void Distance_follows_the_overlap_weighted_rule()
    {
        var metric = new OverlapWeightedEuclideanDistanceSquared();
        Assert.Equal(5.625, metric.Calculate(new() { [1] = 8, [3] = 4 }, new() { [1] = 10, [2] = 5 }), 6);
        Assert.True(double.IsPositiveInfinity(metric.Calculate(new() { [1] = 2 }, new() { [2] = 2 })));
    }
}
