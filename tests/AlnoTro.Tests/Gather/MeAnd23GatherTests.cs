using DatabaseCore;
using DNAParse;
using DotNetBrowser.Browser;
using DotNetBrowser.Frames;
using DotNetBrowser.Navigation;
using Xunit;

namespace AlnoTro.Tests.Gather;

/// <summary>MeAnd23Parse on a temp database: captured and fetched replies become MeAnd23W_* rows and reports.</summary>
public sealed class MeAnd23GatherTests : TempDbTests
{
    private const string Relatives = "{\"total\":2,\"relatives\":[" +
        "{\"ehid\":\"e1\",\"first_name\":\"Bo\",\"last_name\":\"Li\",\"sex\":\"Male\",\"ibd_proportion\":0.01,\"num_segments\":4,\"maternal_haplogroup\":\"H1\"}," +
        "{\"ehid\":\"e2\",\"first_name\":\"Cy\",\"last_name\":\"Wu\",\"ibd_proportion\":0.005}]}";

    private async Task<MeAnd23Parse> SignedInAsync(IBrowser browser = null)
    {
        var p = new MeAnd23Parse(_dir, "t.db", "", browser) { psid = "p1", profileName = "Ann" };
        await p.Init();
        p.pil.Add(new ProfileItem { guid = "p1", name = "Ann" });
        await p.SaveProfilesToDatabase();
        await p.Process("https://you.23andme.com/p/p1/family/relatives/ajax/?offset=0", Relatives);
        return p;
    }

    [Fact]
    public async Task Captured_replies_become_rows_the_kit_lists_and_the_reports()
    {
        var p = await SignedInAsync();
        await p.Process("https://you.23andme.com/p/p1/family/relatives/relatives_in_common/e1/", "{\"relatives_in_common\":[{\"ehid\":\"e2\",\"ibd_proportion_with_match\":0.002}]}");
        await p.Process("https://you.23andme.com/p/p1/profile/e1/genetic_relationship/", "{\"segments\":[{\"chromosome\":2,\"start\":1000,\"end\":5000,\"cm\":25.5,\"snps\":900}]}");
        await p.Process("https://you.23andme.com/p/p1/family/tree/ajax/", "{\"nodes\":[{\"id\":\"n1\",\"last_name\":\"Li\"},{\"id\":\"n2\",\"last_name\":\"Wu\"}]}");
        await p.Process("https://you.23andme.com/p/p1/family/relatives/", "<html>not data</html>");

        var r = await _db.QueryAsync<MeAnd23W_Relatives>("select * from MeAnd23W_Relatives order by ehid");
        Assert.Equal(new[] { "p1:e1:Bo Li:0.01:4:H1", "p1:e2:Cy Wu:0.005::" }, r.Select(x => $"{x.psid}:{x.ehid}:{x.Name}:{x.DNAShared}:{x.SegmentsShared}:{x.MaternalHaplogroup}"));
        var icw = Assert.Single(await _db.QueryAsync<MeAnd23W_ICW>("select * from MeAnd23W_ICW"));
        Assert.Equal("e1:e2:0.002", $"{icw.id1}:{icw.id2}:{icw.percent_shared}");
        var seg = Assert.Single(await _db.QueryAsync<MeAnd23W_FIANew>("select * from MeAnd23W_FIANew"));
        Assert.Equal("p1:e1:2:1000:5000:25.5", $"{seg.ShareID1}:{seg.ShareID}:{seg.Chromosome}:{seg.StartPoint}:{seg.EndPoint}:{seg.GeneticDistance}");
        Assert.Equal(2, await _db.ExecuteScalar("select count(*) from MeAnd23W_FamilyTree where psid='p1'"));

        var kit = Assert.Single(await _db.KSLoadKits(), k => k.Company == "23andMe");
        Assert.Equal(("p1", "Ann", 2, 2), (kit.KitIdentifier, kit.KitName, kit.MatchCount, kit.SurnameCount));
        var ks = await _db.Get23andMeMatchDataForGuid_KS("p1");
        Assert.Equal(new[] { "e1:74.4:25.5:4", "e2:37.2:0:0" }, ks.Select(m => $"{m.Id}:{m.SharedCM}:{m.LargestCM}:{m.NumberOfSegments}"));

        p.RunChromo = p.RunICW = true;
        await p.RunReports("p1", CancellationToken.None, null, 50, 0);
        var matches = File.ReadAllLines(Path.Combine(_dir, "23andMe_p1_matches.csv"));
        Assert.Equal(2, matches.Length);
        Assert.StartsWith("Bo Li,Male,74.4,1,4,25.5,H1,", matches[1]);
        Assert.Equal("Ann,Bo Li,2,1000,5000,25.5,900,e1", File.ReadAllLines(Path.Combine(_dir, "23andMe_p1_chromosomes.csv"))[1]);
        Assert.Equal("Bo Li,e1,Cy Wu,e2,14.88", File.ReadAllLines(Path.Combine(_dir, "23andMe_p1_ICW.csv"))[1]);
    }

    /// <summary>A signed-in page answering the parser's fetch scripts; the shared relatives of e2 need a new sign-in.</summary>
    private sealed class FakeBrowser : IBrowser, IFrame
    {
        public readonly List<string> Urls = new();
        public IFrame MainFrame => this;
        public INavigation Navigation => null;
        public void Dispose() { }
        public Task<T> ExecuteJavaScript<T>(string js, bool userGesture = false)
        {
            var url = js.Split('\'')[3];
            Urls.Add(url);
            string reply = url.Contains("relatives_in_common/e2") ? "ERROR:HTTP401"
                : url.Contains("relatives_in_common") ? "[{\"ehid\":\"e2\",\"ibd_proportion_with_match\":0.003}]"
                : "{\"segments\":[{\"chromosome\":7,\"start\":1,\"end\":9,\"cm\":8,\"snps\":50}]}";
            return Task.FromResult((T)(object)reply);
        }
    }

    [Fact]
    public async Task GatherAdditionalData_fetches_what_is_missing_and_a_401_asks_for_a_new_sign_in()
    {
        var browser = new FakeBrowser();
        var p = await SignedInAsync(browser);
        await p.Process("https://you.23andme.com/p/p1/profile/e1/genetic_relationship/", "{\"segments\":[{\"chromosome\":2,\"start\":1,\"end\":5,\"cm\":25.5}]}");
        var expired = new List<string>();
        p.SessionExpired += (_, msg) => expired.Add(msg);
        p.RunChromo = p.RunICW = true;

        await p.GatherAdditionalData(CancellationToken.None, null);

        // e1's segments were already stored, so only its shared relatives are fetched.
        Assert.Equal(new[] { "relatives_in_common/e1", "e2/genetic_relationship", "relatives_in_common/e2" },
            browser.Urls.Select(u => string.Join("/", u.TrimEnd('/').Split('/').TakeLast(2))));
        Assert.Equal(new[] { "p1:e1:2", "p1:e2:7" }, (await _db.QueryAsync<MeAnd23W_FIANew>("select * from MeAnd23W_FIANew order by ShareID"))
            .Select(s => $"{s.ShareID1}:{s.ShareID}:{s.Chromosome}"));
        Assert.Equal("e1:e2", (await _db.QueryAsync<MeAnd23W_ICW>("select * from MeAnd23W_ICW")).Select(i => $"{i.id1}:{i.id2}").Single());
        Assert.Single(expired);
    }

    [Fact]
    public async Task GatherAdditionalData_without_a_relatives_list_fails_with_a_message()
    {
        var p = new MeAnd23Parse(_dir, "t.db", "", null) { psid = "p9" };
        var ex = await Assert.ThrowsAsync<Exception>(() => p.GatherAdditionalData(CancellationToken.None, null));
        Assert.Contains("No matches found", ex.Message);
    }
}
