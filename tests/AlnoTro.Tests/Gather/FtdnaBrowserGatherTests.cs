using System.Globalization;
using DatabaseCore;
using DNAParse.Gather;
using DotNetBrowser.Browser;
using DotNetBrowser.Frames;
using DotNetBrowser.Navigation;
using Xunit;

namespace AlnoTro.Tests.Gather;

/// <summary>
/// GatherFTDNABrowser on a temp database: replies the page captured (Process) or fetched through
/// the page's script (GatherAll) become FTDNA rows.
/// </summary>
public sealed class FtdnaBrowserGatherTests : TempDbTests
{
    private GatherFTDNABrowser _p;

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        _p = new GatherFTDNABrowser(_dir, "t.db", "") { SelectedKitName = "Bob", maxcM = 99999 };
        await _p.Init();
    }

    private const string Page = "{\"totalCount\":2,\"matches\":[" +
        "{\"eKit\":\"M1\",\"name\":\"Amy Lee\",\"sharedDna\":88.5,\"longestBlock\":30,\"familyTreeType\":1,\"surnames\":[\"Lee\",\"Ng\"]}," +
        "{\"eKit\":\"M2\",\"name\":\"Bo Ng\",\"sharedDna\":40,\"longestBlock\":12}]}";

    private const string Segments = "[{\"eKit\":\"M1\",\"chromosome\":\"4\",\"startPosition\":\"100\",\"endPosition\":\"900\",\"numberOfSnps\":\"650\",\"centimorgans\":\"11.2\"}," +
        "{\"eKit\":\"M1\",\"chromosome\":\"9\",\"startPosition\":\"5\",\"endPosition\":\"50\",\"numberOfSnps\":\"300\",\"centimorgans\":\"3.1\"}]";

    [Fact]
    public async Task Captured_match_segment_and_shared_match_replies_become_rows_and_the_kit_shows_in_KSLoadKits()
    {
        _p.ChromoCm = 7;
        await _p.Process("https://www.familytreedna.com/my/familyfinder/matches/search?ekit=K2", Page);
        // The site's dotted cM values read the same under a comma-decimal culture.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try { await _p.Process("https://www.familytreedna.com/my/family-finder/chromosome-browser/get-matches-chromosome-segments", Segments); }
        finally { CultureInfo.CurrentCulture = culture; }
        await _p.Process("https://www.familytreedna.com/my/family-finder-api/shared-matches?matchEkit=M1", "[{\"eKit\":\"M2\"}]");

        var m = await _db.QueryAsync<FTDNA_Matches2>("select * from FTDNA_Matches2 order by totalCMf desc");
        Assert.Equal(new[] { "K2:M1:88.5:true:Lee / Ng", "K2:M2:40:false:" }, m.Select(x => $"{x.eKit1}:{x.eKit2}:{x.totalCMf}:{x.HasFamilyTree}:{x.userSurnames}"));
        var seg = Assert.Single(await _db.QueryAsync<FTDNA_Chromo2>("select * from FTDNA_Chromo2"));
        Assert.Equal("K2:M1:4:100:900:11.2:650", $"{seg.eKit1}:{seg.eKit2}:{seg.chromosome}:{seg.p1}:{seg.p2}:{seg.cmfloat}:{seg.snpsI}");
        var icw = await _db.QueryAsync<FTDNA_ICW2>("select * from FTDNA_ICW2 order by Id");
        Assert.Equal(new[] { "K2:M1:M2", "K2:M2:M1" }, icw.Select(i => $"{i.eKitKit}:{i.eKitMatch1}:{i.eKitMatch2}"));
        Assert.Equal((2, 1, 1), (_p.MatchCount, _p.ICWCount, _p.ChromoCount));

        var kit = Assert.Single(await _db.KSLoadKits(), k => k.Company == "FTDNA");
        Assert.Equal(("K2", "Bob", 2, 2, 1), (kit.KitIdentifier, kit.KitName, kit.MatchCount, kit.ICWCount, kit.ChromosomeCount));
    }

    /// <summary>A browser whose page answers the gatherer's fetch scripts.</summary>
    private sealed class FakeBrowser : IBrowser, IFrame
    {
        public readonly List<string> Scripts = new();
        public IFrame MainFrame => this;
        public INavigation Navigation => null;
        public void Dispose() { }
        public Task<T> ExecuteJavaScript<T>(string js, bool userGesture = false)
        {
            Scripts.Add(js);
            string reply = js.Contains("get-matches-chromosome-segments") ? Segments
                : js.Contains("matchEKit: \"M1\"") ? "{\"totalCount\":1,\"matches\":[{\"eKit\":\"M2\"}]}"
                : js.Contains("matchEKit: null") ? Page : "{\"error\":404}";
            return Task.FromResult((T)(object)reply);
        }
    }

    [Fact]
    public async Task GatherAll_keeps_the_cM_range_and_a_second_run_fetches_nothing_already_stored()
    {
        var browser = new FakeBrowser();
        _p.SetBrowser(browser);
        (_p.SelectedEkit, _p.mincM, _p.RunICW, _p.RunChromo) = ("K3", 50, true, true);

        await _p.GatherAll(CancellationToken.None);
        Assert.Equal("M1", Assert.Single(await _db.QueryAsync<FTDNA_Matches2>("select * from FTDNA_Matches2")).eKit2);
        Assert.Equal(2, (await _db.QueryAsync<FTDNA_Chromo2>("select * from FTDNA_Chromo2 where eKit1 = 'K3'")).Count);
        Assert.Equal(2, (await _db.QueryAsync<FTDNA_ICW2>("select * from FTDNA_ICW2 where eKitKit = 'K3'")).Count);

        browser.Scripts.Clear();
        await _p.GatherAll(CancellationToken.None);
        Assert.Single(browser.Scripts);
        Assert.Equal(1, await _db.ExecuteScalar("select count(*) from FTDNA_Matches2"));

        // M2's shared-match reply is an error, so M2 is left to be fetched again.
        _p.mincM = 10;
        await _p.GatherAll(CancellationToken.None);
        Assert.Null(Assert.Single(await _db.QueryAsync<FTDNA_Matches2>("select * from FTDNA_Matches2 where eKit2 = 'M2'")).icw_date);
    }
}
