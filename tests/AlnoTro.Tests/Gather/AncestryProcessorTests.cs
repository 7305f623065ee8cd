using System.Text;
using DatabaseCore;
using DNAParse.Gather;
using Xunit;

namespace AlnoTro.Tests.Gather;

/// <summary>
/// The Ancestry browser gather: responses handed over the way the browser service hands them
/// (OnResponseBytesReceived, then OnRequestCompleted) land in the Ancestry tables.
/// </summary>
public sealed class AncestryProcessorTests : TempDbTests
{
    internal const string Kit = "11111111-2222-3333-4444-555555555555";
    internal const string M1 = "AAAAAAAA-0000-0000-0000-000000000001";
    internal const string M2 = "BBBBBBBB-0000-0000-0000-000000000002";
    private const string Api = "https://www.ancestry.com/discoveryui-matches/parents/";


    protected override string DbName => "g.db";

    /// <summary>Built where its once-a-second timer ticks are held and never run.</summary>
    private static AncestryProcessor NewProcessor()
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new HeldContext());
        try { return new AncestryProcessor(); }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    private sealed class HeldContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) { }
    }

    private static async Task Feed(IBrowserProcessor p, string url, string json)
    {
        await p.OnResponseBytesReceived(new BrowserResponseEventArgs(url, "application/json", Encoding.UTF8.GetBytes(json)));
        await p.OnRequestCompleted(new BrowserRequestEventArgs(url, 200));
    }

    private static string MatchList(int page) => $@"{{""currentPage"":{page},""totalPages"":2,""isLastPage"":false,""matchList"":[
        {{""sampleId"":""{M1.ToLower()}"",""relationship"":{{""sharedCentimorgans"":250.5,""confidence"":0.98,""numSharedSegments"":12,""meiosis"":5}},
          ""tags"":{{""1"":1,""3"":""met at reunion"",""5"":""PPGCD"",""6"":1}},""matchClusterCode"":""P1"",""createdDate"":1700000000000}},
        {{""sampleId"":""{M2}"",""relationship"":{{""sharedCentimorgans"":40.2,""numSharedSegments"":3}}}}]}}";

    private async Task<(IBrowserProcessor, List<RequestBrowserActionEventArgs>)> LoggedInProcessor()
    {
        IBrowserProcessor p = NewProcessor();
        var actions = new List<RequestBrowserActionEventArgs>();
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        p.RequestBrowserAction += (_, e) => { lock (actions) actions.Add(e); };
        p.StatusChanged += (_, e) => { if (e.Message?.StartsWith("Ready!") == true) ready.TrySetResult(); };
        await p.Initialise(_dir, "g.db");
        p.SyncFromBrowserUrl($"https://www.ancestry.com/dna/matches/{Kit}/list?sortBy=RELATIONSHIP");
        // A 200 from an API that needs a session is the sign of a signed-in browser.
        await p.OnRequestCompleted(new BrowserRequestEventArgs("https://www.ancestry.com/dna/insights/api/dnaSubnav/tests", 200));
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return (p, actions);
    }

    private async Task<T> Eventually<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (int i = 0; ; i++)
        {
            var value = await read();
            if (done(value) || i == 100) return value;
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task Match_list_details_icw_and_tree_responses_land_in_the_Ancestry_tables()
    {
        var (p, actions) = await LoggedInProcessor();

        await Feed(p, $"{Api}list/api/matchList/{Kit}?currentPage=1&itemsPerPage=50", MatchList(1));
        await Feed(p, $"https://www.ancestry.com/discoveryui-matchesservice/api/matchSharedDna/{Kit}/{M1}",
            @"{""relationship"":{""totalSharedCentimorgans"":260.0,""longestSharedSegment"":45.5,""confidence"":0.99,""sharedCentimorgans"":251.0}}");
        await Feed(p, $"{Api}list/api/matchList/{Kit}/with/{M1}/sharedMatches?currentPage=1",
            $@"{{""isLastPage"":true,""matchList"":[{{""sampleId"":""{M2}"",""relationship"":{{""sharedCentimorgans"":40.2,
                ""matchInCommon"":{{""meiosis"":7,""confidence"":0.8,""sharedCentimorgans"":35.5,""numSharedSegments"":3}}}}}}]}}");
        await Feed(p, $"{Api}compare/api/{Kit}/with/{M1}/completeTreeData",
            @"{""ancestorCouples"":[],""match"":{""linkedTree"":{""treeId"":""123456"",""linkedPersonId"":""9001"",""pedigree"":{""rootPerson"":
                {""id"":""9001"",""firstName"":""Ann"",""lastName"":""Smith"",""birth"":{""date"":""1950"",""location"":{""name"":""Leeds""}},
                 ""parents"":{""father"":{""id"":""9002"",""firstName"":""John"",""lastName"":""Smith""},
                              ""mother"":{""id"":""9003"",""firstName"":""Mary"",""lastName"":""Jones""}}}}}}}");

        var m1 = await Eventually(
            async () => (await _db.GetAncestryMatchDataForGuid(Kit)).Single(m => m.matchGuid == M1),
            m => m.totalSharedCentimorgans != null);
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        Assert.Equal((251.0m, 260.0m, 45.5m, 12, "2nd cousin", true, "met at reunion", "True"),
            (m1.sharedCentimorgans, m1.totalSharedCentimorgans, m1.longestSegmentCentimorgans, m1.sharedSegment, m1.groupName, m1.paternal, m1.note, m1.viewed));
        Assert.Equal((today, today, today, "123456"), (m1.icwRunDate, m1.treeRunDate, m1.matchRunDate, m1.treeId));
        Assert.Equal(2, (await _db.GetAncestryMatchDataForGuid(Kit)).Count);

        var icw = await _db.GetAncestryICWDataForGuid(Kit);
        Assert.Equal(new[] { $"{M1}>{M2}:35.5", $"{M2}>{M1}:35.5" },
            icw.Select(i => $"{i.matchid}>{i.icwid}:{i.sharedCentimorgans}").OrderBy(s => s));

        var tree = await _db.Connection.QueryAsync<Ancestry_matchTrees>("select * from Ancestry_matchTrees where matchid = ? order by relid", M1);
        Assert.Equal(new[] { "1 Ann Smith Leeds", "2 John Smith ", "3 Mary Jones " },
            tree.Select(t => $"{t.relid} {t.given} {t.surname} {t.birthplace}"));

        var kit = Assert.Single(await _db.KSLoadKits(), k => k.Company == "Ancestry");
        Assert.Equal((Kit, 2, 1, 2), (kit.KitIdentifier, kit.MatchCount, kit.TreeCount, kit.ICWCount));

        // Start asks the browser for the kit's match list, resuming at the page reached.
        await p.Start();
        Assert.Contains(actions, a => a.Action == BrowserAction.NavigateToUrl
            && a.Url.StartsWith($"https://www.ancestry.com/dna/matches/{Kit.ToLower()}/list?") && a.Url.Contains("currentPage=1"));
        Assert.True(p.IsRunning);
    }

    [Fact]
    public async Task A_resumed_gather_that_reaches_the_last_page_leaves_the_next_gather_to_start_at_page_1()
    {
        var (p, actions) = await LoggedInProcessor();
        var ancestry = (AncestryProcessor)p;
        ancestry.RestoreResumeState("?sortBy=RELATIONSHIP&currentPage=1", 1, 2, Kit);

        await p.Start();   // Continue
        await Feed(p, $"{Api}list/api/matchList/{Kit}?currentPage=2&itemsPerPage=50", MatchList(2));
        p.Stop();
        Assert.False(p.CanContinue);

        // Gather, as its button does: the paused position is dropped, then the gather starts.
        ancestry.ClearResumeState();
        lock (actions) actions.Clear();
        await p.Start();
        var start = Assert.Single(actions, a => a.Action == BrowserAction.NavigateToUrl);
        Assert.Contains("currentPage=1", start.Url);
        Assert.Contains("sortBy=RELATIONSHIP", start.Url);
    }

    [Fact]
    public async Task Responses_seen_before_sign_in_and_a_stale_page_are_not_stored()
    {
        IBrowserProcessor p = NewProcessor();
        await p.Initialise(_dir, "g.db");
        await Feed(p, $"{Api}list/api/matchList/{Kit}?currentPage=1", MatchList(1));
        Assert.Empty(await _db.GetAncestryMatchDataForGuid(Kit));

        (p, _) = await LoggedInProcessor();
        await Feed(p, $"{Api}list/api/matchList/{Kit}?currentPage=2", MatchList(2).Replace(M2, "CCCCCCCC-0000-0000-0000-000000000003"));
        // Page 1 arriving after page 2 is a late answer.
        await Feed(p, $"{Api}list/api/matchList/{Kit}?currentPage=1", MatchList(1));
        Assert.DoesNotContain(await _db.GetAncestryMatchDataForGuid(Kit), m => m.matchGuid == M2);
    }
}
