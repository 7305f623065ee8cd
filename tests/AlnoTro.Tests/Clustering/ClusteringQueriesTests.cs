using DatabaseCore;
using Xunit;

namespace AlnoTro.Tests.Clustering;

/// <summary>The clustering reads of DBManager, keyed by the vendor's kit column.</summary>
public sealed class ClusteringQueriesTests : TempDbTests
{
    protected override string DbName => "q.db";

    [Fact]
    public async Task FTDNA_reads_keep_to_the_kit_and_range_and_fill_in_the_missing_direction()
    {
        foreach (var (kit, match, cm) in new[] { ("E1", "m1", 50m), ("E1", "m2", 30m), ("E1", "m3", 300m), ("E2", "m1", 99m) })
            await _db.InsertItem(new FTDNA_Matches2 { eKit1 = kit, eKit2 = match, Name = match, totalCMf = cm, yHaplo = kit == "E1" ? "R-M269" : "" });
        foreach (var (kit, a, b) in new[] { ("E1", "m1", "m2"), ("E1", "m3", "m1"), ("E2", "m1", "zz") })
            await _db.InsertItem(new FTDNA_ICW2 { eKitKit = kit, eKitMatch1 = a, eKitMatch2 = b });
        foreach (var (kit, match, chr) in new[] { ("E1", "m1", 1), ("E1", "m3", 2), ("E2", "m1", 5) })
            await _db.InsertItem(new FTDNA_Chromo2 { eKit1 = kit, eKit2 = match, chromosome = chr, p1 = 100, p2 = 9000, cmfloat = 12 });

        Assert.Equal(new[] { "m1:50", "m2:30" },
            (await _db.GetCLMatch("E1", "ftdna", 20, 100, "")).Select(m => $"{m.MatchID}:{m.SharedCM:0}").OrderBy(s => s));
        Assert.Equal(new[] { "m1>m2", "m1>m3", "m2>m1" },
            (await _db.GetCLICW("E1", 20, 100, "FTDNA")).Select(i => $"{i.MatchID}>{i.ICWID}").OrderBy(s => s));
        Assert.Equal(new[] { "m1>m2", "m2>m1" },
            (await _db.GetCMAICW("E1", 20, 100, "FTDNA")).Select(i => $"{i.MatchID}>{i.ICWID}").OrderBy(s => s));
        var segment = Assert.Single(await _db.GetCMAChromo("E1", "FTDNA", 20, 100));
        Assert.Equal(("m1", 1), (segment.KitID, segment.Chromosome));
        Assert.True(await _db.HasAnyCLICW("E2", "FTDNA"));
        Assert.False(await _db.HasAnyCMAICW("E3", "FTDNA"));
        Assert.Equal(3, (await _db.GetWicHaplogroups("E1", "FTDNA")).Count(h => h.YHaplogroup == "R-M269"));

        var cb = await _db.GetCBMatches("FTDNA", new List<string> { "m1" });
        Assert.Equal(new[] { 1, 5 }, cb.Select(m => m.Chromo.Single().Chromosome).OrderBy(x => x));
    }
}
