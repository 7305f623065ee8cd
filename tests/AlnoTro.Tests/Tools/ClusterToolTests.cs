using DatabaseCore;
using ElvoNo.CLM3D;
using OfficeOpenXml;
using Xunit;

namespace AlnoTro.Tests.Tools;

/// <summary>The CLM3D cluster tool: matches and shared matches in, clusters and report files out.</summary>
public sealed class ClusterToolTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("alnotro-clm-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    // Group a1-a3 and group b1-b3 are each linked both ways inside the group and not across.
    private static IEnumerable<(string, string)> GroupLinks()
    {
        foreach (var g in new[] { "a", "b" })
            for (int i = 1; i <= 3; i++)
                for (int j = 1; j <= 3; j++)
                    if (i != j) yield return (g + i, g + j);
    }

    private static Dictionary<string, string> ClusterOf(string csvPath) =>
        File.ReadAllLines(csvPath).Skip(1).Select(l => l.Split(','))
            .ToDictionary(p => p[0].Trim('"'), p => p[2]);

    [Fact]
    public void Ancestry_csv_files_give_one_cluster_per_group_in_the_html_xlsx_and_csv()
    {
        var matchCsv = Path.Combine(_dir, "m.csv");
        var icwCsv = Path.Combine(_dir, "i.csv");
        File.WriteAllLines(matchCsv, new[] { "matchid,name,sharedCM,treeurl,private,matchurl,admin" }
            .Concat(new[] { "a1", "a2", "a3", "b1", "b2", "b3" }.Select((id, n) => $"{id},Name {id},{40 + n},,False,,"))
            .Append("far,Far Cousin,5,,False,,"));
        File.WriteAllLines(icwCsv, GroupLinks().Select(l => $"{l.Item1},{l.Item2}").Prepend("matchid,icwid").Append("far,a1"));

        var tool = new ClusterTool();
        tool.Options.mincM = 10;
        tool.Options.maxcM = 500;
        Assert.Equal("", tool.ReadMatches(matchCsv, "Ancestry"));
        Assert.Equal("", tool.ReadICWs(icwCsv, "Ancestry"));
        Assert.Equal(6, tool.Matches.Count);     // 5 cM is below the range
        Assert.Equal(12, tool.ICWs.Count);       // the link to it is left out too
        var treeCsv = Path.Combine(_dir, "t.csv");
        File.WriteAllLines(treeCsv, new[] { "matchid,surname,given", "a1,Smith,John", "b1,Smith,John" });
        Assert.Equal("", tool.ReadTree(treeCsv, "Ancestry"));

        tool.FindClusters();
        tool.WriteData("Jane Doe", _dir, out var html);

        Assert.StartsWith("clm3d_Jane_Doe_", Path.GetFileName(html));
        // The shared ancestor lists the match's own cluster first: a-group is cluster 2 (b-group is found first).
        Assert.Contains("\"Matches\":\"Cluster 2 - Name a1<br/>Cluster 1 - Name b1\"", File.ReadAllText(html));
        var clusters = ClusterOf(html.Replace(".html", "_clusters.csv"));
        Assert.Equal(6, clusters.Count);
        Assert.Single(new[] { "a1", "a2", "a3" }.Select(id => clusters["Name " + id]).Distinct());
        Assert.Single(new[] { "b1", "b2", "b3" }.Select(id => clusters["Name " + id]).Distinct());
        Assert.NotEqual(clusters["Name a1"], clusters["Name b1"]);
        using var xlsx = new ExcelPackage(new FileInfo(html.Replace(".html", ".xlsx")));
        var data = xlsx.Workbook.Worksheets["Data"];
        Assert.Equal("Cluster", data.Cells[1, 2].Value);
        Assert.Contains(Enumerable.Range(2, 6), r => (data.Cells[r, 3].Value as string) == "Name b2");
    }

    [Fact]
    public void Report_meta_written_by_WriteData_is_read_back_by_FromFolder()
    {
        var tool = new ClusterTool { ICWs = GroupLinks().Select(l => new CL_ICW { MatchID = l.Item1, ICWID = l.Item2, ICWSharedCM = 20 }).ToList() };
        foreach (var id in new[] { "a1", "a2", "a3", "b1", "b2", "b3" })
            tool.Matches[id] = new CL_Match { MatchID = id, Name = "N" + id, SharedCM = 50, Maternal = id != "a3", Paternal = id == "a3" };
        var o = tool.Options;
        o.KitID = "KIT-1"; o.mincM = 10; o.maxcM = 400;
        o.SortBy = SortOption.BycM; o.Threshold = InclusionThreshold.Lenient; o.ClusterSort = ClusterSortOption.BySizeMulti;
        o.ParentSide = ParentSideFilter.Maternal; o.MinIcwCm = 7.5m; o.ExcludedMatchIds.Add("b3");
        o.IncludeOrphans = true; o.HightlightMidline = false; o.IncludeTags.Add("Smith");
        tool.TagGroups = ClmRunFilter.GroupTags(new[] { "a1", "a2", "b1", "b2" }.Select(id => new CL_Tag { MatchID = id, TagName = "Smith" }));

        tool.FindClusters();
        Assert.Equal(1, tool.FilterResult.RemovedBySide);
        Assert.Equal(1, tool.FilterResult.RemovedByExclusion);
        o.TagWeight = TagWeightOption.SuperCluster;   // set between FindClusters and WriteData, as the CLM page does
        tool.WriteData("Kit", _dir, out _);

        Assert.Empty(ClusterTool.FromFolder(_dir, "OTHER"));
        var m = Assert.Single(ClusterTool.FromFolder(_dir, "kit-1"));
        Assert.True(m.MetaExists);
        Assert.Equal((SortOption.BycM, InclusionThreshold.Lenient, ClusterSortOption.BySizeMulti, TagWeightOption.SuperCluster, ParentSideFilter.Maternal),
            (m.SortBy, m.Threshold, m.ClusterSort, m.TagWeight, m.ParentSide));
        Assert.Equal((10m, 400m, 7.5m, true, false), (m.mincM, m.maxcM, m.MinIcwCm, m.IncludeOrphans, m.HightlightMidline));
        Assert.Equal(new[] { "b3" }, m.ExcludedMatchIds);
        Assert.Equal(new[] { "Smith" }, m.IncludeTags);
    }

    [Fact]
    public void Run_filter_drops_other_side_excluded_and_weak_links_but_keeps_links_without_cM()
    {
        var matches = new Dictionary<string, CL_Match>
        {
            ["m"] = new() { MatchID = "m", Maternal = true },
            ["p"] = new() { MatchID = "p", Paternal = true },
            ["both"] = new() { MatchID = "both", Maternal = true, Paternal = true },
            ["x"] = new() { MatchID = "X", Maternal = true },
            ["m2"] = new() { MatchID = "m2", Maternal = true },
        };
        var icws = new List<CL_ICW>
        {
            new() { MatchID = "m", ICWID = "m2", ICWSharedCM = 30 },
            new() { MatchID = "m", ICWID = "p", ICWSharedCM = 30 },     // touches a removed match: dropped, not counted
            new() { MatchID = "m2", ICWID = "x", ICWSharedCM = 30 },
            new() { MatchID = "m2", ICWID = "m", ICWSharedCM = 0 },     // no cM: kept
            new() { MatchID = "M2", ICWID = "m", ICWSharedCM = 5 },      // weak, listed both ways: one pair
            new() { MatchID = "m", ICWID = "m2", ICWSharedCM = 6 },
        };

        var kept = ClmRunFilter.Apply(matches, icws, ParentSideFilter.Maternal, 20, new[] { "x", " " }, out var r);

        Assert.Equal(new[] { "m", "m2" }, matches.Keys.OrderBy(k => k));
        Assert.Equal(new[] { 30m, 0m }, kept.Select(i => i.ICWSharedCM));
        Assert.Equal((2, 1, 1, 1), (r.RemovedBySide, r.RemovedByExclusion, r.LinksBelowMinCm, r.LinksWithUnknownCm));
        Assert.Equal("2 matches on the other side left out; 1 excluded matches left out; 1 weak shared-match links dropped; 1 links had no cM and were kept", r.Describe());
    }
}
