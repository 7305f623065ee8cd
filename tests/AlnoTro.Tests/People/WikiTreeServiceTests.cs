using System.Net;
using System.Net.Sockets;
using DatabaseCore;
using DatabaseCore.People;
using DNAParse.WikiTreeIntegration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlnoTro.Tests.People;

[Collection("People")]
public sealed class WikiTreeServiceTests
{
    /// <summary>Answers every query with one accepted WikiTree profile.</summary>
    private sealed class AcceptingService : IWikiTreeProvider
    {
        public readonly List<WtPersonQuery> Sent = new();
        public bool SupportsBatch => true;
        public Task<List<WtMatchResult>> MatchBatchAsync(List<WtPersonQuery> queries, CancellationToken ct)
        {
            Sent.AddRange(queries);
            return Task.FromResult(queries.Select(q => new WtMatchResult
            {
                Id = q.Id, Status = "accepted", WikiTreeId = "Smith-20", Confidence = 95,
                Candidate = new WikiTreePerson { Id = "20", Name = "Smith-20", FirstName = q.FirstName, LastNameAtBirth = q.LastName },
            }).ToList());
        }
        public Task<List<WikiTreePerson>> GetAncestorsAsync(string id, int depth, CancellationToken ct) => throw new NotSupportedException();
        public Task<List<WikiTreePerson>> SearchPersonAsync(WikiTreeSearchCriteria c, int limit, CancellationToken ct) => throw new NotSupportedException();
        public Task<WtClusterResponse> ClusterAsync(WtClusterRequest r, CancellationToken ct) => throw new NotSupportedException();
        public Task<WtConnectResponse> ConnectAsync(List<string> h, int depth, CancellationToken ct) => throw new NotSupportedException();
    }

    [Fact]
    public async Task Enriching_pending_persons_sends_their_parents_and_stores_the_accepted_id_candidate_and_query_status()
    {
        await using var p = await PeopleDb.CreateAsync();
        await p.Db.Connection.InsertAllAsync(new object[]
        {
            new DNA_Person { PersonGuid = "P1", FirstName = "John", LastName = "Smith", BirthDate = "1890" },
            new DNA_Person { PersonGuid = "P2", FirstName = "William", LastName = "Smith", BirthDate = "abt 1860", WikiTreeId = "Smith-10" },
            new DNA_Person { PersonGuid = "P3", FirstName = "Nobody" },
            new DNA_PersonRelationship { PersonGuid = "P1", RelatedPersonGuid = "P2", RelationType = "Father" },
        });
        var service = new AcceptingService();

        await new WikiTreeMatchingService(service).EnrichPendingAsync(30, CancellationToken.None);

        var q = Assert.Single(service.Sent);
        Assert.Equal(("P1", "William", 1860), (q.Id, q.Father?.FirstName, q.Father?.BirthYear));
        var registry = await PeopleRegistryProvider.GetAsync();
        Assert.Equal("Smith-20", (await registry.GetPerson("P1")).WikiTreeId);
        var candidate = Assert.Single(await p.Db.Connection.Table<DNA_PersonWikiTreeCandidate>().ToListAsync());
        Assert.Equal(("P1", "Smith-20", "20", "confirmed"), (candidate.PersonGuid, candidate.WikiTreeId, candidate.WikiTreeNumericId, candidate.Status));
        var statuses = await p.Db.Connection.Table<DNA_WikiTreeQueryStatus>().OrderBy(s => s.PersonGuid).ToListAsync();
        Assert.Equal(new[] { "P1:1:", "P3:0:not enough data" },
            statuses.Select(s => $"{s.PersonGuid}:{s.LastQueryResultCount}:{s.LastError?.Split(" to ")[0]}"));
        Assert.Empty(await registry.GetPersonsPendingWikiTreeEnrichment(30));
        Assert.Equal("P3", Assert.Single(await registry.GetPersonsPendingWikiTreeEnrichment(-1)).PersonGuid);
    }

    [Fact]
    public async Task Anchoring_against_an_unreachable_service_reports_it_and_stores_nothing()
    {
        await using var p = await PeopleDb.CreateAsync();
        await p.SeedAncestryKitAsync();
        WikiTreeProviderFactory.Configure(WikiTreeProviderFactory.LiveKind, "http://127.0.0.1:1", null);
        var anchors = new WikiTreeAnchorService();

        var summary = await anchors.AnchorKitAsync("KIT1", "Ancestry", p.Dir, PeopleDb.Name, 10, 0, CancellationToken.None);

        Assert.Equal(2, summary.MatchesConsidered);
        Assert.Contains("127.0.0.1", summary.Error);
        Assert.False(anchors.IsRunning);
        Assert.Empty(await (await PeopleRegistryProvider.GetAsync()).GetAnchorsForKit("KIT1"));
    }

    [Fact]
    public async Task Anchoring_again_deeper_sends_the_ancestors_now_in_reach()
    {
        await using var p = await PeopleDb.CreateAsync();
        await p.SeedAncestryKitAsync();
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // A service that accepts every query it is sent.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var ctx = await server.GetContextAsync();
                var queries = JObject.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync())["queries"];
                var body = JsonConvert.SerializeObject(new { Results = queries.Select(q => new { Id = (string)q["id"], WikiTreeId = "Smith-6", Status = "accepted", Confidence = 90 }) });
                await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                ctx.Response.Close();
            }
        });
        WikiTreeProviderFactory.Configure(WikiTreeProviderFactory.LiveKind, $"http://127.0.0.1:{port}/", null);
        var anchors = new WikiTreeAnchorService();

        // Within one generation Bob's tree holds no one deceased; John Smith (1890-1960) is two up.
        var first = await anchors.AnchorKitAsync("KIT1", "Ancestry", p.Dir, PeopleDb.Name, 1, 0, CancellationToken.None);
        var second = await anchors.AnchorKitAsync("KIT1", "Ancestry", p.Dir, PeopleDb.Name, 2, 0, CancellationToken.None);

        Assert.Equal((0, 2), (first.MatchesAnchored, first.MatchesWithNoAnchor));
        Assert.Equal((1, 0), (second.MatchesAnchored, second.MatchesSkippedUnchanged));
        var stored = await (await PeopleRegistryProvider.GetAsync()).GetAnchorsForKit("KIT1");
        Assert.Equal("Smith-6", Assert.Single(stored, a => a.MatchGuid == "M1").WikiTreeId);
    }
}
