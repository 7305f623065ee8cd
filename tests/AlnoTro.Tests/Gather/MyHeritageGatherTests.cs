using DatabaseCore;
using DNAParse;
using Xunit;

namespace AlnoTro.Tests.Gather;

/// <summary>GatherMH on a temp database: downloaded CSV files and captured replies become MH_* rows and reports.</summary>
public sealed class MyHeritageGatherTests : TempDbTests
{
    private GatherMH _mh;

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        _mh = new GatherMH(_dir, "t.db", "");
    }

    [Fact]
    public async Task Downloaded_match_and_segment_files_become_rows_and_the_kit_shows_in_KSLoadKits()
    {
        var matchFile = Path.Combine(_dir, "matches.csv");
        var chromoFile = Path.Combine(_dir, "segments.csv");
        File.WriteAllText(matchFile, "DNA Kit ID,DNA Match ID,Name,Age,Estimated relationship,Total cM shared,Percent DNA shared,Number of shared segments,Largest segment (cM),Tree size,Notes\n" +
            "D-K1,D-M1,Bo Li,60,2nd cousin,\"1,234.5\",16.6%,20,80.2,150,hi\n" +
            "D-K1,D-M2,Cy Wu,40,3rd cousin,45,0.6%,3,20,0,\n");
        File.WriteAllText(chromoFile, "Name,Match name,Chromosome,Start Location,End Location,Start RSID,End RSID,Centimorgans,SNPs\n" +
            "Ann,Bo Li,1,1000,90000,rs1,rs2,30.5,4000\nAnn,BO LI,2,500,9000,rs3,rs4,10.1,1200\n");

        await _mh.LoadFiles(matchFile, chromoFile, CancellationToken.None, null);

        var m = await _db.QueryAsync<MH_Match>("select * from MH_Match order by totalCM desc");
        Assert.Equal(new[] { "D-K1:D-M1:Bo Li:1234.5:16.6:20:80.2:True", "D-K1:D-M2:Cy Wu:45:0.6:3:20:False" },
            m.Select(x => $"{x.testid}:{x.matchid}:{x.name}:{x.totalCM}:{x.percent_shared}:{x.num_segments}:{x.largestCM}:{x.has_tree}"));
        var c = await _db.QueryAsync<MH_Chromo>("select * from MH_Chromo order by chromosome");
        Assert.Equal(new[] { "D-K1:D-M1:1:1000:90000:30.5:rs1", "D-K1:D-M1:2:500:9000:10.1:rs3" },
            c.Select(x => $"{x.guid1}:{x.guid2}:{x.chromosome}:{x.start}:{x.end}:{x.cm}:{x.startrs}"));

        var kit = Assert.Single(await _db.KSLoadKits(), k => k.Company == "MyHeritage");
        Assert.Equal(("D-K1", 2, 2), (kit.KitIdentifier, kit.MatchCount, kit.ChromosomeCount));
        Assert.Equal(new[] { "D-M1", "D-M2" }, (await _db.GetMHMatchDataForGuid_KS("dnakit-K1")).Select(x => x.Id));
    }

    private const string Kits = "{\"data\":{\"dna_kits\":{\"data\":[{\"id\":\"dnakit-K1\",\"associated_individual\":{\"name\":\"Ann\"}}]}}}";

    private const string Matches = "{\"data\":{\"dna_kit\":{\"id\":\"dnakit-K1\",\"dna_matches\":{\"count\":2,\"data\":[" +
        "{\"id\":\"dnamatch-1\",\"total_shared_segments_length_in_cm\":100,\"total_shared_segments\":5,\"exact_dna_relationship\":\"1st cousin\"," +
        "\"other_dna_kit\":{\"id\":\"dnakit-M1\",\"associated_individual\":{\"name\":\"Bo Li\",\"tree\":{\"individual_count\":50}}}}," +
        "{\"id\":\"dnamatch-2\",\"total_shared_segments_length_in_cm\":30,\"other_dna_kit\":{\"id\":\"dnakit-M2\",\"member\":{\"name\":\"Cy Wu\"}}}]}}}}";

    private const string Segments = "{\"data\":{\"dna_match\":{\"id\":\"dnamatch-1\",\"other_dna_kit\":{\"id\":\"dnakit-M1\"},\"shared_segments\":[" +
        "{\"chromosome_id\":3,\"start_position\":100,\"end_position\":200,\"start_rsid\":\"rs9\",\"length_in_centimorgans\":12.5,\"snp_count\":300}]}}}";

    private const string Shared = "{\"data\":{\"dna_match\":{\"id\":\"dnamatch-1\",\"other_dna_kit\":{\"id\":\"dnakit-M1\"},\"shared_matches\":{\"data\":[" +
        "{\"dna_match\":{\"id\":\"dnamatch-2\",\"other_dna_kit\":{\"id\":\"dnakit-M2\"}},\"shared_with_match\":{\"total_shared_segments_length_in_cm\":22.5,\"total_shared_segments\":2}}]}}}}";

    [Fact]
    public async Task Captured_replies_and_the_browser_gather_become_rows_reports_and_resets()
    {
        int profiles = 0, loaded = 0, completed = 0;
        _mh.ProfilesUpdated += (_, _) => profiles++;
        _mh.MatchesProcessed += (_, n) => loaded += n;
        _mh.AdditionalDataCompleted += (_, _) => completed++;
        await _mh.ProcessAjaxResponse("https://familygraphql.myheritage.com/manage_dna_get_manageable_kits/", Kits);
        await _mh.ProcessAjaxResponse("https://familygraphql.myheritage.com/fetch_dna_matches_for_kit/", Matches);
        Assert.Equal((1, "Ann", 2, 2, "dnakit-K1"), (profiles, _mh.GetProfiles().Single().name, loaded, _mh.TotalMatchesAvailable, _mh.SelectedKitGuid));

        // The page opens each match; its replies come back through ProcessAjaxResponse. Match 2's page delivers nothing.
        var opened = new List<string>();
        _mh.NavigateToUrlAsync = async url =>
        {
            opened.Add(url);
            if (!url.EndsWith("dnamatch-1")) return;
            await _mh.ProcessAjaxResponse("https://familygraphql.myheritage.com/dna_single_match_get_shared_segments/", Segments);
            await _mh.ProcessAjaxResponse("https://familygraphql.myheritage.com/dna_single_match_get_shared_matches/", Shared);
        };
        _mh.RunChromo = _mh.RunICW = true;
        _mh.maxcM = 99999;
        _mh.MatchPageTimeout = TimeSpan.FromMilliseconds(200);
        await _mh.GatherAdditionalDataBrowser("dnakit-K1", CancellationToken.None, null);

        Assert.Equal(new[] { "https://www.myheritage.com/dna/match/dnamatch-1", "https://www.myheritage.com/dna/match/dnamatch-2" }, opened);
        Assert.Equal((1, (string)null), (completed, _mh.ErrorMsg));
        var seg = Assert.Single(await _db.QueryAsync<MH_Chromo>("select * from MH_Chromo"));
        Assert.Equal("D-K1:D-M1:3:100:200:12.5:300", $"{seg.guid1}:{seg.guid2}:{seg.chromosome}:{seg.start}:{seg.end}:{seg.cm}:{seg.snps}");
        var icw = Assert.Single(await _db.QueryAsync<MH_ICW>("select * from MH_ICW"));
        Assert.Equal("D-M1:D-M2:22.5:2", $"{icw.id1}:{icw.id2}:{icw.totalCM}:{icw.num_segments}");
        var runs = await _db.QueryAsync<MH_Match>("select * from MH_Match order by matchid");
        Assert.Equal(new[] { "D-M1:True:True", "D-M2:False:False" }, runs.Select(r => $"{r.matchid}:{r.chromoRunDate != null}:{r.icwRunDate != null}"));

        await _mh.RunReports("dnakit-K1", CancellationToken.None, null, "Ann", 0, 0);
        Assert.Equal(3, File.ReadAllLines(Path.Combine(_dir, "Ann_MyHeritage_m.csv")).Length);
        Assert.Equal("Ann,Bo Li,3,100,200,12.50,300,D-M1", File.ReadAllLines(Path.Combine(_dir, "Ann_MyHeritage_chromo.csv"))[1]);
        Assert.StartsWith("D-M1,Bo Li,D-M2,Cy Wu,100,30,22.5,", File.ReadAllLines(Path.Combine(_dir, "Ann_MyHeritage_ICW.csv"))[1]);

        await _mh.Reset("dnakit-K1", "Chromosome");
        Assert.Equal(0, await _db.ExecuteScalar("select count(*) from MH_Chromo"));
        Assert.Equal(0, await _db.ExecuteScalar("select count(*) from MH_Match where chromoRunDate is not null"));
    }

    [Fact]
    public async Task The_browser_gather_without_a_browser_reports_the_problem_in_ErrorMsg()
    {
        await _mh.GatherAdditionalDataBrowser("dnakit-K1", CancellationToken.None, null);
        Assert.Contains("browser", _mh.ErrorMsg);
    }
}
