using System.Net;
using DatabaseCore;
using DNAParse;
using Xunit;
using static AlnoTro.Tests.Gather.AncestryProcessorTests;

namespace AlnoTro.Tests.Gather;

/// <summary>The Ancestry HTTP gatherer (GatherAncestry) and the Ancestry rows it reads and writes.</summary>
public sealed class AncestryGatherTests : TempDbTests
{
    protected override string DbName => "g.db";

    private async Task SeedAsync()
    {
        await _db.AddGroupItem(new Ancestry_matchGroups { testGuid = Kit, matchGuid = M1, sharedCentimorgans = 250.5m, groupName = "2nd cousin", matchTestDisplayName = "" });
        await _db.AddGroupItem(new Ancestry_matchGroups { testGuid = Kit, matchGuid = M2, sharedCentimorgans = 40.2m, matchTestDisplayName = "Bob Brown", matchTestAdminDisplayName = "Bob Brown" });
        await _db.UpsertAncestryMatchProfile(new Ancestry_MatchProfile { matchGuid = M1, matchName = "Ann Smith", managedUcdmid = "U1" });
        await _db.AddICWItemsBulk(new List<Ancestry_ICW> { new() { matchid = M1, icwid = M2, sharedCentimorgans = 35.5m }, new() { matchid = M2, icwid = M1, sharedCentimorgans = 35.5m } });
        await _db.AddMatchTreeItems(new List<Ancestry_matchTrees>
        {
            new() { matchid = M1, personId = "9001", relid = "1", given = "Ann", surname = "Smith" },
            new() { matchid = M1, personId = "9002", relid = "2", given = "John", surname = "Smith" },
        });
    }

    [Fact]
    public async Task RunReports_writes_the_match_ICW_and_tree_CSV_files()
    {
        await SeedAsync();
        var gather = new GatherAncestry(_dir, "g.db", "") { RunICW = true, RunTree = true };

        await gather.RunReports(Kit, CancellationToken.None, new Progress<ProgressClass>(), "My: Kit", 0, 99999);

        var m = File.ReadAllLines(Path.Combine(_dir, "My_ Kit_Ancestry_m.csv"));
        Assert.StartsWith("testid,matchid,name,admin,", m[0]);
        Assert.Equal(3, m.Length);
        Assert.StartsWith($"{Kit},{M1},Ann Smith,Ann Smith,", m[1]);
        Assert.Contains("https://www.ancestry.com/account/profile/U1", m[1]);
        Assert.StartsWith($"{Kit},{M2},Bob Brown,", m[2]);
        var icw = File.ReadAllLines(Path.Combine(_dir, "My_ Kit_Ancestry_ICW.csv"));
        Assert.Equal(new[] { $"{M1},Ann Smith,Ann Smith,{M2},Bob Brown,Bob Brown,Ancestry,35.5,,", $"{M2},Bob Brown,Bob Brown,{M1},Ann Smith,Ann Smith,Ancestry,35.5,," },
            icw.Skip(1).OrderBy(s => s));
        var trees = File.ReadAllLines(Path.Combine(_dir, "My_ Kit_Ancestry_trees.csv"));
        Assert.Equal(new[] { "Ann", "John" }, trees.Skip(1).Select(l => l.Split(',')[5]).OrderBy(s => s));
    }

    [Fact]
    public async Task A_list_page_without_names_keeps_the_stored_ones_and_dates_are_read_for_any_guid_case()
    {
        await SeedAsync();
        Assert.Null(await _db.AddGroupItem(new Ancestry_matchGroups { testGuid = Kit, matchGuid = "CCCCCCCC-0000-0000-0000-000000000003", sharedCentimorgans = 20m }));
        var stored = await _db.AddGroupItem(new Ancestry_matchGroups { testGuid = Kit, matchGuid = M2.ToLower(), sharedCentimorgans = 41m, matchTestDisplayName = "" });
        Assert.Equal(("Bob Brown", 41m), (stored.matchTestDisplayName, stored.sharedCentimorgans));

        // The browser gather asks with Guid.ToString(), which is lower case.
        Assert.True(await _db.AncestryNeedICW(Kit, M2.ToLower(), false, 30));
        await _db.UpdateAncestryICW(Kit, M2);
        Assert.False(await _db.AncestryNeedICW(Kit, M2.ToLower(), false, 30));
        Assert.True(await _db.AncestryNeedICW(Kit, M2.ToLower(), true, 30));
        await _db.Connection.ExecuteAsync("update Ancestry_matchGroups set treeRunDate = ?", DateTime.Now.AddDays(-31).ToString("yyyy-MM-dd"));
        Assert.True(await _db.AncestryNeedTree(M2.ToLower(), false, 30));
        Assert.False(await _db.AncestryNeedTree(M2.ToLower(), false, 60));
    }

    [Fact]
    public async Task A_finished_gather_history_row_carries_the_kits_counts_and_cM_range()
    {
        await SeedAsync();
        var h = new Gather_History { company = "ANCESTRY", kitIdentifier = Kit.ToLower(), requestDate = DateTime.Now };
        await _db.InsertGatherHistory(h);
        h.endDate = DateTime.Now;
        await _db.FinalizeGatherHistory(h);

        var row = (await _db.Connection.QueryAsync<Gather_History>("select * from Gather_History")).Single();
        Assert.Equal((2, 2, 1, 40.2m, 250.5m), (row.metricMatchCount, row.metricICWCount, row.metricTreeCount, row.metricMinCM, row.metricMaxCM));
    }

    [Fact]
    public async Task Tree_request_to_an_unreachable_host_fails_cleanly_and_marks_nothing()
    {
        await SeedAsync();
        var gather = new GatherAncestry(_dir, "g.db", "") { Sleep = 0 };

        await gather.GatherTree(Kit, M2);

        Assert.Contains("Could not parse tree.", File.ReadAllText(Path.Combine(_dir, "AncestryError.txt")));
        Assert.True(await _db.AncestryNeedTree(M2, false, 365));
        Assert.False(await _db.HasUserTree(M2));
    }

    [Fact]
    public void Cookies_written_to_disk_read_back_and_a_bad_file_gives_an_empty_jar()
    {
        Directory.CreateDirectory(_dir);
        var file = Path.Combine(_dir, "Cookie.txt");
        var expires = new DateTime(2031, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var jar = new CookieContainer();
        jar.Add(new Cookie("ANCSESSIONID", "abc", "/", ".ancestry.com") { Expires = expires, Secure = true, HttpOnly = true });
        jar.Add(new Cookie("VARS", "LCID=1033", "/dna", "www.ancestry.com"));

        GatherBase.WriteCookiesToDisk(file, jar);
        var back = GatherBase.ReadCookiesFromDisk(file).GetAllCookies().OrderBy(c => c.Name).ToList();

        Assert.Equal(new[] { "ANCSESSIONID=abc .ancestry.com / True True", "VARS=LCID=1033 www.ancestry.com /dna False False" },
            back.Select(c => $"{c.Name}={c.Value} {c.Domain} {c.Path} {c.Secure} {c.HttpOnly}"));
        Assert.Equal(expires, back[0].Expires.ToUniversalTime());

        File.WriteAllText(file, "not a cookie file");
        Assert.Empty(GatherBase.ReadCookiesFromDisk(file).GetAllCookies());
        Assert.Empty(GatherBase.ReadCookiesFromDisk(Path.Combine(_dir, "missing.txt")).GetAllCookies());
    }
}
