using DatabaseCore;
using DatabaseCore.People;
using DNAParse.TreeComparison;
using DNAParse.WikiTreeIntegration;
using Xunit;

namespace AlnoTro.Tests.People;

[Collection("People")]
public sealed class CommonAncestorComputeTests
{
    [Fact]
    public async Task Computing_a_kit_stores_the_shared_ancestor_per_match_and_the_status_and_a_rerun_replaces_them()
    {
        await using var p = await PeopleDb.CreateAsync();
        await p.SeedAncestryKitAsync();
        var service = new CommonAncestorComputeService();

        for (int run = 0; run < 2; run++)
            await service.ComputeForKitAsync("KIT1", "Ancestry", 2, p.Dir, PeopleDb.Name, CancellationToken.None);

        Assert.StartsWith("Complete.", service.Status);
        var row = Assert.Single(await p.Db.GetComputedAncestorsForKit("KIT1"));
        Assert.Equal(("M1", "John Smith", "1890", "1960", 2, 2, true),
            (row.MatchGuid, row.AncestorName, row.AncestorBirthYear, row.AncestorDeathYear, row.Generation, row.MatchLevel, row.IsMRCA));
        var status = Assert.Single(await p.Db.GetAllComputedAncestorStatuses());
        Assert.Equal(("KIT1", 2, 1), (status.KitGuid, status.MatchesProcessed, status.AncestorsFound));
    }

    [Fact]
    public async Task An_unreachable_WikiTree_service_fails_its_kit_without_stopping_the_pending_run_and_the_live_API_saves_an_empty_result()
    {
        await using var p = await PeopleDb.CreateAsync();
        await p.Db.Connection.InsertAllAsync(new object[]
        {
            new Kit_TreeAssignment { KitGuid = "GM1", Company = "GEDMatch", TreeSource = "GEDCOM", TreeId = 99 },
            new GM_Match { kita = "GM1", kitb = "B1", shared = 50m },
            new GM_Kit { kit_num = "B1", name = "Bea", WTNameID = "Jones-2" },
            new Computed_CommonAncestors { KitGuid = "GM1", MatchGuid = "B1", AncestorName = "old" },
        });
        await p.SeedAncestryKitAsync();
        var service = new CommonAncestorComputeService { WikiTreeId = "Smith-1" };

        // A closed local port: the connection is refused at once.
        WikiTreeProviderFactory.Configure(WikiTreeProviderFactory.LiveKind, "http://127.0.0.1:1", null);
        await service.ComputeAllPendingAsync(p.Dir, PeopleDb.Name, CancellationToken.None);

        Assert.False(service.IsComputing);
        Assert.Equal(1, await p.Count("Computed_AncestorStatus", "KIT1"));
        Assert.Equal(1, await p.Count("Computed_CommonAncestors", "KIT1"));
        var pending = await (await PeopleRegistryProvider.GetAsync()).GetKitsNeedingComputation();
        Assert.Equal("GM1", Assert.Single(pending).KitGuid);

        // No service: the live API, whose host does not resolve here, gives no ancestors.
        WikiTreeProviderFactory.Configure(WikiTreeProviderFactory.LiveKind, "", null);
        await service.ComputeForKitAsync("GM1", "GEDMatch", 2, p.Dir, PeopleDb.Name, CancellationToken.None);

        Assert.StartsWith("WikiTree complete. 0", service.Status);
        var status = await p.Db.GetComputedAncestorStatus("GM1");
        Assert.Equal((0, 0), (status.MatchLevel, status.AncestorsFound));
        Assert.Equal(0, await p.Count("Computed_CommonAncestors", "GM1"));
    }
}
