using DNAParse.Gather;
using SQLite;
using Xunit;

namespace AlnoTro.Tests.Gdat;

/// <summary>A vendor spec reading a kit out of a gather file.</summary>
public sealed class VendorSpecTests
{
    [Fact]
    public async Task FtdnaVendor_lists_the_kit_and_reads_its_relatives_segments_icws_and_tree()
    {
        await using var g = await GatherDb.CreateAsync();
        await g.SeedFtdnaAsync();
        using var gather = new SQLiteConnection(g.DbPath, SQLiteOpenFlags.ReadOnly);
        var v = new FtdnaVendor();

        Assert.True(v.TablesPresent(gather));
        var kit = Assert.Single(v.ListKits(gather));
        Assert.Equal(("K1", "K1"), (kit.KitKey, kit.KitName));

        var rel = v.ReadRelatives(gather, "K1").OrderBy(r => r.RelativeKey).ToList();
        // R1's float cM is 0, so the text column is used; its chromosome-0 segment is not counted.
        Assert.Equal(("R1", "M", 55.5, 1, 20.5), (rel[0].RelativeKey, rel[0].Gender, rel[0].SharedCM, rel[0].Segments, rel[0].LongestSegment));
        Assert.Equal(("R2", "F", 30.0, 0), (rel[1].RelativeKey, rel[1].Gender, rel[1].SharedCM, rel[1].Segments));
        Assert.Equal(2, v.ReadSegments(gather, "K1").Count);
        Assert.Equal(("R1", "R2"), v.ReadIcws(gather, "K1").Select(i => (i.Id1, i.Id2)).Single());

        var tree = v.ReadTrees(gather, "K1", _ => { });
        Assert.Equal(new[] { "R1:1:Rob Smith", "R1:2:Private" }, tree.Select(t => $"{t.RelativeKey}:{t.Seq}:{t.Name}"));
    }

    [Fact]
    public async Task Fingerprint_changes_when_a_kits_rows_are_rewritten_and_not_for_another_kit()
    {
        await using var g = await GatherDb.CreateAsync();
        await g.SeedFtdnaAsync();
        var v = new FtdnaVendor();
        string Print()
        {
            using var c = new SQLiteConnection(g.DbPath, SQLiteOpenFlags.ReadOnly);
            return v.Fingerprint(c, "K1");
        }

        string before = Print();
        await g.SeedFtdnaAsync("K2");
        Assert.Equal(before, Print());
        // Same number of rows, written again.
        await g.Db.Connection.ExecuteAsync("DELETE FROM FTDNA_ICW2 WHERE eKitKit = ?", "K1");
        await g.Db.Connection.InsertAsync(new DatabaseCore.FTDNA_ICW2 { eKitKit = "K1", eKitMatch1 = "R1", eKitMatch2 = "R2" });
        Assert.NotEqual(before, Print());
    }
}
