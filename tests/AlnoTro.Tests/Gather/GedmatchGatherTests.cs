using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DatabaseCore;
using DNAParse;
using DNAParse.Gather;
using Xunit;

namespace AlnoTro.Tests.Gather;

/// <summary>
/// GEDmatch on a temp database: GedMatchProcessor turns the page data and an AutoSegment zip into
/// GM_* rows; GMParse turns them into statistics, reports and resets.
/// </summary>
public sealed class GedmatchGatherTests : TempDbTests
{
    private GedMatchProcessor _p;

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        _p = new GedMatchProcessor();
        await _p.Initialise(_dir, "t.db");
        _p.SetKitNumber("A100001");
    }

    private const string Cluster = "{\"kitNum\":\"A100001\",\"name\":\"Ann\",\"nodes\":[" +
        "{\"index\":0,\"kitnum\":\"B1\",\"name\":\"Bo\",\"cM\":50,\"largestSegment\":20," +
        "\"segments\":\"[{\\\"chromosome\\\":1,\\\"start\\\":100,\\\"end\\\":900,\\\"seg_cm\\\":12.5,\\\"num_snps\\\":500}]\"}," +
        "{\"index\":1,\"kitnum\":\"C1\",\"name\":\"Cy\",\"cM\":30}],\"links\":[{\"source\":0,\"target\":1}]}";

    private async Task LoadClusterAsync()
    {
        await _p.ProcessClusterJson(Cluster, null);
        // The same page twice: the rows are merged, not doubled.
        await _p.ProcessClusterJson(Cluster, null);
    }

    [Fact]
    public async Task Cluster_ancestor_and_location_pages_become_rows_and_the_kit_shows_in_KSLoadKits()
    {
        await LoadClusterAsync();
        const string ancestors = "[{\"kit\":\"B1\",\"match_name\":\"Bo\",\"match_cM\":\"50\",\"tp_firstName\":\"<b>John</b>\",\"tp_lastName\":\"Smith\"}]";
        await _p.ProcessCommonAncestorsJson(ancestors, "A100001");
        await _p.ProcessCommonAncestorsJson(ancestors, "A100001");
        await _p.ProcessCommonLocationsJson("[{\"surnameClusters\":[{\"location\":\"<i>Ohio</i>\",\"match_linked_to_tree\":\"<a>Bo</a> (<b>50.0</b> cM)\"," +
            "\"treepersons\":\"A<br>B\",\"treeperson_linked_to_location\":2}]}]", "A100001");

        var matches = await _db.QueryAsync<GM_Match>("select * from GM_Match order by shared desc");
        Assert.Equal(new[] { "A100001:B1:50:20", "A100001:C1:30:0" }, matches.Select(m => $"{m.kita}:{m.kitb}:{m.shared}:{m.largest}"));
        var seg = await _db.QueryAsync<GM_Segment>("select * from GM_Segment order by kita");
        Assert.Equal(new[] { "A100001:B1:1:100:900", "B1:A100001:1:100:900" }, seg.Select(s => $"{s.kita}:{s.kitb}:{s.chromosome}:{s.p1}:{s.p2}"));
        Assert.Equal("B1:C1", (await _db.QueryAsync<GM_ICW>("select * from GM_ICW")).Select(i => $"{i.kita}:{i.kitb}").Single());
        Assert.Equal(3, await _db.ExecuteScalar("select count(*) from GM_Kit"));
        var anc = Assert.Single(await _db.QueryAsync<GM_CommonAncestor>("select * from GM_CommonAncestor"));
        Assert.Equal("B1:John:Smith:50", $"{anc.kitb}:{anc.first_name}:{anc.last_name}:{anc.match_cM}");
        var loc = Assert.Single(await _db.QueryAsync<GM_CommonLocation>("select * from GM_CommonLocation"));
        Assert.Equal("Ohio:Bo:50:2:A\nB", $"{loc.location}:{loc.match_name}:{loc.match_cM}:{loc.person_count}:{loc.tree_persons}");

        var kit = Assert.Single(await _db.KSLoadKits(), k => k.Company == "Gedmatch");
        Assert.Equal(("A100001", "Ann", 2, 1, 1), (kit.KitIdentifier, kit.KitName, kit.MatchCount, kit.ICWCount, kit.ChromosomeCount));
        var ks = await _db.GetGEDmatchMatchDataForGuid_KS("A100001");
        Assert.Equal(new[] { "B1:Bo:50:1", "C1:Cy:30:0" }, ks.Select(m => $"{m.Id}:{m.Name}:{m.SharedCM}:{m.NumberOfSegments}"));
    }

    [Fact]
    public async Task A_match_list_reply_skips_WikiTree_profiles_stored_recently()
    {
        await _db.InsertItem(new DGTree { source = "WikiTree", treeid = "Lee-7", matchID = "Lee-7", CreateDate = DateTime.Now, UpdateDate = DateTime.Now });
        var status = new List<string>();
        _p.StatusChanged += (_, e) => status.Add(e.Message);
        _p.RunTree = true;
        await _p.Start();
        const string url = "https://app.gedmatch.com/OneToManyAPI.php?kit=A100001";
        var body = "{\"Base Kit Name\":\"Ann\",\"Data\":[{\"kit_num\":\"B1\",\"name\":\"Bo\",\"shared_cm\":\"61.5\",\"largest\":\"30\",\"gen\":\"3.1\",\"WikiTreeNameID\":\"Lee-7\"}]}";
        await _p.OnResponseBytesReceived(new BrowserResponseEventArgs(url, "application/json", Encoding.UTF8.GetBytes(body)));
        await _p.OnRequestCompleted(new BrowserRequestEventArgs(url, 200));

        var m = Assert.Single(await _db.QueryAsync<GM_Match>("select * from GM_Match"));
        Assert.Equal("B1:61.5:3.1", $"{m.kitb}:{m.shared}:{m.gen}");
        Assert.Equal("Lee-7", (await _db.QueryAsync<GM_Kit>("select * from GM_Kit where kit_num='B1'")).Single().WTNameID);
        Assert.Contains("All 1 WikiTree(s) already cached.", status);
        Assert.False(_p.IsRunning);
    }

    [Fact]
    public async Task An_AutoSegment_zip_becomes_matches_segments_links_and_triangulated_segments()
    {
        var zip = new MemoryStream();
        using (var a = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            void Add(string name, string text) { using var w = new StreamWriter(a.CreateEntry(name).Open()); w.Write(text); }
            Add("AS/AutoSegment_A100001_no_chart.html",
                "<script>\nvar json = {\"kitNum\":\"A100001\",\"nodes\":[{\"index\":0,\"kitnum\":\"B1\",\"name\":\"Bo\",\"cM\":40}," +
                "{\"index\":1,\"kitnum\":\"C1\",\"name\":\"Cy\",\"cM\":25}],\"links\":[{\"source\":0,\"target\":1}]};\n" +
                "var tableDataSegmentClusters = [{\"matchurl\":\"matches/GEDmatch_B1.html\",\"name\":\"Bo\",\"cluster\":\"2\",\"chr\":5,\"start\":10,\"stop\":90,\"cM\":\"8.5\",\"snps\":700,\"total_cM\":\"40\"}];\n</script>");
            Add("AS/matches/GEDmatch_B1.html", "var tableData_linked = [{\"matchurl\":\"GEDmatch_C1.html\",\"name\":\"Cy\",\"chr\":5,\"start\":20,\"stop\":80,\"cM\":\"7\",\"snps\":600}]\n");
        }

        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var serve = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            await ctx.Response.OutputStream.WriteAsync(zip.ToArray());
            ctx.Response.Close();
        });

        await _p.ProcessAutoSegmentZip($"http://127.0.0.1:{port}/as.zip", "A100001");
        await serve;

        Assert.Equal(new[] { "B1:40", "C1:25" }, (await _db.QueryAsync<GM_Match>("select * from GM_Match order by kitb")).Select(m => $"{m.kitb}:{m.shared}"));
        Assert.Equal("B1:C1", (await _db.QueryAsync<GM_ICW>("select * from GM_ICW")).Select(i => $"{i.kita}:{i.kitb}").Single());
        var tri = Assert.Single(await _db.QueryAsync<GM_TriangulatedSegment>("select * from GM_TriangulatedSegment"));
        Assert.Equal("A100001:B1:2:5:10:90:8.5", $"{tri.kita}:{tri.kitb}:{tri.cluster}:{tri.chromosome}:{tri.p1}:{tri.p2}:{tri.cm}");
        var seg = Assert.Single(await _db.QueryAsync<GM_Segment>("select * from GM_Segment"));
        Assert.Equal("B1:C1:5:20:80", $"{seg.kita}:{seg.kitb}:{seg.chromosome}:{seg.p1}:{seg.p2}");
    }

    [Fact]
    public async Task GMParse_reads_the_kit_list_and_gives_statistics_reports_and_resets()
    {
        var kits = GMParse.ParseProfilesHtml("<table><tr><th>Kit</th></tr><tr><td>A100001</td><td>Ann Lee</td></tr>" +
            "<tr><td>JK1234567</td><td></td><td>Jo</td></tr><tr><td>A100001</td><td>again</td></tr></table>");
        Assert.Equal(new[] { "A100001:Ann Lee", "JK1234567:Jo" }, kits.Select(k => $"{k.guid}:{k.name}"));

        await LoadClusterAsync();
        var dc = new GMParse(_dir, "t.db", "http://dev.genealogy-service.example", "") { RunChromo = true, RunICW = true };
        await dc.Init();
        var stats = await dc.GatherStats("A100001");
        Assert.Equal(new[] { "Matches:2", "Chromosome segments:1", "ICW:1" }, stats.Take(3).Select(s => $"{s.name}:{s.size}"));

        await dc.RunReports("A100001", CancellationToken.None, null, "Ann", 40, 99999);
        var m = File.ReadAllLines(Path.Combine(_dir, "Ann_GEDmatch_m.csv"));
        Assert.Equal(2, m.Length);
        Assert.StartsWith("B1,Bo,", m[1]);
        Assert.Equal("Ann,Bo,1,100,900,12.50,500,B1", File.ReadAllLines(Path.Combine(_dir, "Ann_GEDmatch_chromo.csv"))[1]);
        // C1 is below the 40 cM floor, so the pair B1–C1 is out of the ICW report.
        Assert.Single(File.ReadAllLines(Path.Combine(_dir, "Ann_GEDmatch_ICW.csv")));

        await dc.Reset("A100001", "Chromosome");
        await dc.Reset("A100001", "ICW");
        Assert.Equal(0, await _db.ExecuteScalar("select count(*) from GM_Segment"));
        Assert.Equal(0, await _db.ExecuteScalar("select count(*) from GM_ICW"));
        Assert.Equal(2, await _db.ExecuteScalar("select count(*) from GM_Match"));
    }
}
