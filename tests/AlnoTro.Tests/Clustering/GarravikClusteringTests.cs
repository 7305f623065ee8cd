using DatabaseCore;
using DNAParse.GarravikClustering;
using Xunit;

namespace AlnoTro.Tests.Clustering;

/// <summary>Garravik clustering on a made-up Ancestry gather database.</summary>
public sealed class GarravikClusteringTests : TempDbTests
{
    protected override string DbName => "gather.db";

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();

        var (matches, icws) = SharedClusteringTests.TwoGroups();
        foreach (var m in matches.Values)
            await _db.InsertItem(new Ancestry_matchGroups { testGuid = "K1", matchGuid = m.MatchID, matchTestDisplayName = m.Name, sharedCentimorgans = m.SharedCM });
        // Another kit's match must not reach K1's run.
        await _db.InsertItem(new Ancestry_matchGroups { testGuid = "K2", matchGuid = "other", sharedCentimorgans = 60 });
        await _db.InsertItem(new Ancestry_ICW { matchid = "other", icwid = "a1", sharedCentimorgans = 9 });
        foreach (var i in icws)
            await _db.InsertItem(new Ancestry_ICW { matchid = i.MatchID, icwid = i.ICWID, sharedCentimorgans = 12, numSharedSegments = 2 });
        foreach (var (match, given, surname) in new[] { ("a1", "John", "Smith"), ("a3", "John", "Smith"), ("b2", "Mary", "Jones") })
            await _db.InsertItem(new Ancestry_matchTrees { matchid = match, given = given, surname = surname, relid = "8", personId = match + "-p" });
    }

    private static string Ids(GarravikClusterResult r, int cluster) => string.Join(",",
        r.OrderedLeaves.Where((_, i) => r.ClusterAssignments[i] == cluster)
            .Select(l => r.MatchesByIndex[l.Index].Match.TestGuid).OrderBy(s => s));

    [Theory]
    [InlineData(ClusteringMethod.Hierarchical)]
    [InlineData(ClusteringMethod.WIC)]
    public async Task Both_methods_find_the_two_groups_with_superclusters_and_the_ancestor_overlay(ClusteringMethod method)
    {
        var service = new GarravikClusteringService(_db);
        var result = await service.RunAsync("K1", "Ancestry", 20, 400, "", method: method);

        Assert.Equal(2, result.PrimaryClusters.Count);
        Assert.Equal(new[] { "a1,a2,a3,a4", "b1,b2,b3,b4" }, new[] { Ids(result, 0), Ids(result, 1) }.OrderBy(s => s));
        Assert.Equal(2, result.Superclusters.Count);
        Assert.Equal(2, result.Stats.NumberOfClusters);
        Assert.DoesNotContain(result.ClusterableMatches, m => m.Match.TestGuid == "other");
        Assert.Equal(2, result.IcwSegmentsLookup[GarravikClusteringService.CanonicalPair("a1", "a2")]);

        var ancestors = await service.LoadAncestorsAsync("K1", "Ancestry", 20, 400, "");
        Assert.Equal(3, ancestors.Count);
        var (overlay, compact) = AncestorOverlayBuilder.Build(ancestors, result.OrderedLeaves, result.ClusterAssignments,
            result.MatchesByIndex, result.RawMatches);
        Assert.Equal(new[] { "John Smith" }, overlay[("a1", "a3")]);
        var smith = Assert.Single(compact, kv => kv.Value.MatchIDs.Count > 1).Value;
        Assert.Equal(new[] { "a1", "a3" }, smith.MatchIDs.OrderBy(s => s));
        Assert.Single(smith.ClusterNumbers);
    }

    [Fact]
    public async Task The_drill_down_finds_where_members_segments_overlap()
    {
        var result = await new GarravikClusteringService(_db).RunAsync("K1", "Ancestry", 20, 400, "", method: ClusteringMethod.WIC);
        int clusterOfA = result.ClusterAssignments[result.OrderedLeaves.FindIndex(l => result.MatchesByIndex[l.Index].Match.TestGuid == "a1")];
        result.ChromoData = new List<CMA_Chromo>
        {
            new() { KitID = "a1", Chromosome = 7, Start = 1_000_000, End = 5_000_000, cM = 9 },
            new() { KitID = "a2", Chromosome = 7, Start = 3_000_000, End = 8_000_000, cM = 8 },
            new() { KitID = "a3", Chromosome = 7, Start = 4_000_000, End = 6_000_000, cM = 4 },
            new() { KitID = "b1", Chromosome = 7, Start = 1_000_000, End = 9_000_000, cM = 20 },
        };

        var detail = WicClusterDetailBuilder.Build(result, clusterOfA, 1);

        Assert.Equal(new[] { "7:3.00-4.00:a1,a2", "7:4.00-5.00:a1,a2,a3", "7:5.00-6.00:a2,a3" },
            detail.OverlappingSegments.Select(o => $"{o.ChromosomeDisplay}:{SegmentOverlaps.Mb(o.Start)}-{SegmentOverlaps.Mb(o.End)}:{string.Join(",", o.MemberIds)}"));
        Assert.Equal("Name a1, Name a2", detail.OverlappingSegments[0].MembersDisplay);
    }

    [Fact]
    public async Task A_kit_without_shared_matches_in_range_stops_with_a_message()
    {
        var service = new GarravikClusteringService(_db);
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => service.RunAsync("K1", "Ancestry", 20, 400, "", minIcwSharedCm: 50));
        Assert.Contains("No ICW data remaining", ex.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RunAsync("K9", "Ancestry", 20, 400, ""));
    }
}
