using System.Globalization;
using DatabaseCore;
using DNAParse;
using Xunit;

namespace AlnoTro.Tests.Gather;

/// <summary>
/// GatherFTDNA (HTTP mode) on a temp database. The site's replies are made up and handed to the
/// gatherer where its DoHttpRequest returns them, so every parser runs as in a real gather.
/// </summary>
public sealed class FtdnaHttpGatherTests : TempDbTests
{
    /// <summary>A GatherFTDNA whose requests are answered by a function of the request text.</summary>
    private sealed class Canned : GatherFTDNA
    {
        private readonly Func<string, string> _reply;
        public readonly List<string> Sent = new();
        public Canned(string dir, Func<string, string> reply) : base(dir, "t.db", "") => _reply = reply;
        protected override Task<string> DoHttpRequest(string reqs, bool returnhtml, CancellationToken token)
        {
            Sent.Add(reqs);
            return Task.FromResult(_reply(reqs));
        }
    }

    private static string Match(string ekit, string name, decimal cm) =>
        $"{{\"eKit\":\"{ekit}\",\"name\":\"{name}\",\"firstName\":\"{name}\",\"isFemale\":true,\"sharedDna\":{cm.ToString(CultureInfo.InvariantCulture)},\"longestBlock\":20," +
        "\"relationshipRange\":\"2nd - 4th Cousin\",\"matchDate\":\"2024-01-02\",\"surnames\":[{\"surname\":\"Lee\"}],\"sharedTreeUrl\":\"\",\"mhTreeUrl\":null,\"wikiTreeUrl\":null}";

    private static string Segment(int chr, decimal cm) =>
        $"{{\"chromosome\":{chr},\"startPosition\":1000,\"endPosition\":9000,\"numberOfSnps\":\"700\",\"centimorgans\":\"{cm.ToString(CultureInfo.InvariantCulture)}\"}}";

    [Fact]
    public async Task A_gather_stores_matches_segments_and_shared_matches_and_the_kit_shows_in_KSLoadKits()
    {
        var dc = new Canned(_dir, r =>
            r.Contains("search?ekit=K1") ? "{\"totalCount\":3,\"matches\":[" + Match("M1", "Amy", 120.5m) + "," + Match("M2", "Bo", 60) + "," + Match("M3", "Cy", 5) + "]}"
            : r.Contains("chromosome-segments") ? (r.Contains("\"M1\"") ? "[" + Segment(1, 30.5m) + "," + Segment(2, 4m) + "]" : "[" + Segment(3, 12m) + "]")
            : r.Contains("\"matchEKit\":\"M1\"") ? "{\"totalCount\":1,\"matches\":[{\"eKit\":\"M2\"}]}"
            : r.Contains("\"matchEKit\":\"M2\"") ? "{\"totalCount\":1,\"matches\":[{\"eKit\":\"M1\"}]}"
            : "");
        dc.pil.Add(new ProfileItem { guid = "K1", name = "Ann" });
        dc.RunChromo = dc.RunICW = true;
        (dc.mincM, dc.maxcM, dc.ChromoCm) = (10, 99999, 7);
        await _db.Add_DNAKit(new DNA_Kits { company = "FTDNA", guid = "K1", name = "Ann" });

        // The site's dotted cM values read the same under a comma-decimal culture.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try { await dc.GatherMatches("K1", CancellationToken.None, new Progress<ProgressClass>()); }
        finally { CultureInfo.CurrentCulture = culture; }

        var matches = await _db.QueryAsync<FTDNA_Matches2>("select * from FTDNA_Matches2 order by totalCMf desc");
        Assert.Equal(new[] { "K1:M1:Amy:120.5:Lee", "K1:M2:Bo:60:Lee" }, matches.Select(m => $"{m.eKit1}:{m.eKit2}:{m.Name}:{m.totalCMf}:{m.userSurnames}"));
        Assert.All(matches, m => Assert.NotNull(m.icw_date));
        var segs = await _db.QueryAsync<FTDNA_Chromo2>("select * from FTDNA_Chromo2 order by chromosome");
        Assert.Equal(new[] { "M1:1:30.5:700", "M2:3:12:700" }, segs.Select(s => $"{s.eKit2}:{s.chromosome}:{s.cmfloat}:{s.snpsI}"));
        var icw = await _db.QueryAsync<FTDNA_ICW2>("select * from FTDNA_ICW2");
        Assert.Equal(4, icw.Count);
        Assert.All(icw, i => Assert.Equal("K1", i.eKitKit));

        var kit = Assert.Single(await _db.KSLoadKits(), k => k.Company == "FTDNA");
        Assert.Equal(("K1", "Ann", 2, 4, 2), (kit.KitIdentifier, kit.KitName, kit.MatchCount, kit.ICWCount, kit.ChromosomeCount));
    }

    [Fact]
    public async Task Five_404_segment_replies_in_a_row_stop_segment_requests_for_the_kit()
    {
        var page = string.Join(",", Enumerable.Range(1, 7).Select(i => Match("M" + i, "N" + i, 100 - i)));
        var dc = new Canned(_dir, r => r.Contains("search?ekit=K1") ? "{\"totalCount\":7,\"matches\":[" + page + "]}"
            : r.Contains("chromosome-segments") ? "404" : "");
        dc.pil.Add(new ProfileItem { guid = "K1", name = "Ann" });
        dc.RunChromo = true;
        dc.maxcM = 99999;

        await dc.GatherMatches("K1", CancellationToken.None, new Progress<ProgressClass>());

        Assert.Equal(5, dc.Sent.Count(r => r.Contains("chromosome-segments")));
        Assert.Equal(7, (await _db.QueryAsync<FTDNA_Matches2>("select * from FTDNA_Matches2")).Count);
        Assert.Contains("locked", dc.PCValues["Chromosome"].message);
    }

    private async Task SeedAsync(string kit, string match, decimal cm)
    {
        var m = new FTDNA_Matches2 { eKit1 = kit, eKit2 = match, Name = match + " Lee", totalCM = cm.ToString(), totalCMf = cm };
        await _db.AddFTDNA_matchitem2(m);
        await _db.FTDNA_SetICWDate(kit, match);
        await _db.AddFTDNA_Chromo2(new FTDNA_Chromo2 { eKit1 = kit, eKit2 = match, chromosome = 5, p1 = 10, p2 = 20, cmfloat = 9.5m, snpsI = 800 });
        await _db.AddFTDNA_icw2(new List<FTDNA_ICW2> { new() { eKitKit = kit, eKitMatch1 = match, eKitMatch2 = "X" } });
        int tree = await _db.Add_DGTree(new DGTree { matchID = match, source = "FTDNA", treeurl = "t" + match });
        await _db.Add_DGIndividual(new DGIndividual { treeid = tree, personId = "p1", given = "Eve", surname = "Lee" });
    }

    [Fact]
    public async Task Reports_and_stats_cover_the_kit_rows_within_the_cM_bounds()
    {
        await SeedAsync("K1", "M1", 80);
        await SeedAsync("K1", "M2", 20);
        await SeedAsync("K2", "M3", 90);
        var dc = new GatherFTDNA(_dir, "t.db", "") { RunICW = true, RunChromo = true, RunTree = true };

        var stats = await dc.GatherStats("K1");
        Assert.Equal(new[] { "Matches:2", "ICW:2", "Chromosome:2", "Tree:2" }, stats.Select(s => $"{s.name}:{s.size}"));

        await dc.RunReports("K1", CancellationToken.None, new Progress<ProgressClass>(), "Ann: Lee", 50, 99999);

        string Rows(string f) => string.Join("|", File.ReadAllLines(Path.Combine(_dir, "Ann_ Lee_FTDNA_" + f)).Skip(1));
        Assert.StartsWith("M1 Lee,", Rows("m.csv"));
        Assert.EndsWith(",M1", Rows("m.csv"));
        Assert.Equal("M1 Lee,M1,80,,X,", Rows("ICW.csv"));
        Assert.Equal("Ann: Lee,M1 Lee,5,10,20,9.5,800,M1", Rows("chromo.csv"));
        Assert.StartsWith("M1 Lee,M1,FTDNA,tM1,p1,Eve,Lee,", Rows("trees.csv"));
    }

    [Fact]
    public async Task Reset_clears_only_the_chosen_data_of_that_kit()
    {
        await SeedAsync("K1", "M1", 80);
        await SeedAsync("K2", "M2", 90);
        var dc = new GatherFTDNA(_dir, "t.db", "");
        Task<int> Count(string sql) => _db.ExecuteScalar(sql);

        await dc.Reset("K1", "Chromosome");
        Assert.Equal((0, 1), (await Count("select count(*) from FTDNA_Chromo2 where eKit1='K1'"), await Count("select count(*) from FTDNA_Chromo2 where eKit1='K2'")));

        await dc.Reset("K1", "ICW");
        Assert.Equal((0, 1), (await Count("select count(*) from FTDNA_ICW2 where eKitKit='K1'"), await Count("select count(*) from FTDNA_ICW2 where eKitKit='K2'")));
        Assert.Equal(1, await Count("select count(*) from FTDNA_Matches2 where icw_date is null"));

        await dc.Reset("K1", "Tree");
        Assert.Equal(("M2", 1), ((await _db.QueryAsync<DGTree>("select * from DGTree")).Single().matchID, await Count("select count(*) from DGIndividual")));
    }

    private const string SignInPage = "<form><input name=\"__RequestVerificationToken\" type=\"hidden\" value=\"rvt1\" /></form>";

    [Fact]
    public async Task Sign_in_asks_for_the_emailed_code_until_the_site_accepts_it_then_records_the_kit()
    {
        var dc = new Canned(_dir, r =>
            r.StartsWith("GET https://www.familytreedna.com/sign-in") ? SignInPage
            : r.Contains("\"verificationCode\":\"111\"") ? "{\"errorMessage\":\"Wrong code.\",\"wrongVerificationCodeAttempts\":1}"
            : r.Contains("\"verificationCode\":\"222\"") ? "{}"
            : r.Contains("postdata: {\"username\"") ? "{\"verificationCodeEmail\":\"a***@x.org\",\"rememberMeIsExpired\":true}"
            : r.Contains("get-header-info") ? "{\"eKit\":\"E9\",\"kitNumber\":\"B123\",\"name\":\"Ann Lee\"}"
            : r.Contains("get-access-token") ? "{\"accessToken\":\"tok\"}" : "");
        var asked = new Queue<string>(new[] { "111", "222" });
        string email = null;
        dc.TwoFactorPromptAsync = (c, ct) => { email = c.VerificationCodeEmail; return Task.FromResult(asked.Dequeue()); };

        Assert.True(await dc.Login("B123", "p\"w", CancellationToken.None, false), dc.ErrorMsg);

        Assert.Equal(("a***@x.org", 0, "E9"), (email, asked.Count, dc.eKit));
        Assert.Contains(dc.Sent, r => r.Contains("\"password\":\"p\\\"w\""));
        Assert.Equal("E9:Ann Lee", string.Join(",", dc.pil.Select(p => p.guid + ":" + p.name)));
        var kit = await _db.GetKitByGuid("FTDNA", "E9");
        Assert.Equal(("Ann Lee", "B123"), (kit.name, kit.id2));
    }

    [Fact]
    public async Task Sign_in_fails_with_a_message_when_the_code_is_refused_or_locked_out()
    {
        var dc = new Canned(_dir, r =>
            r.StartsWith("GET https://www.familytreedna.com/sign-in") ? SignInPage
            : r.Contains("\"verificationCode\"") ? "{\"errorMessage\":\"Wrong code.\",\"lockedOut\":true,\"wrongVerificationCodeAttempts\":5}"
            : r.Contains("postdata: {\"username\"") ? "{\"verificationCodeEmail\":\"a***@x.org\"}" : "");
        dc.TwoFactorPromptAsync = (c, ct) => Task.FromResult("123");
        Assert.False(await dc.Login("B123", "pw", CancellationToken.None, false));
        Assert.Contains("locked", dc.ErrorMsg);

        dc.TwoFactorPromptAsync = (c, ct) => Task.FromResult<string>(null);
        Assert.False(await dc.Login("B123", "pw", CancellationToken.None, false));
        Assert.Contains("cancelled", dc.ErrorMsg);
        Assert.Empty(dc.pil);
    }

    [Fact]
    public async Task Sign_in_against_the_unreachable_site_returns_false_with_a_message()
    {
        var dc = new GatherFTDNA(_dir, "t.db", "");
        Assert.False(await dc.Login("B123", "pw", CancellationToken.None, false));
        Assert.False(string.IsNullOrEmpty(dc.ErrorMsg));
        Assert.Equal("", dc.eKit);
    }
}
