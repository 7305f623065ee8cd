using DatabaseCore;
using DNAParse.Gather;
using SQLite;
using Xunit;

namespace AlnoTro.Tests.Gdat;

/// <summary>KitCopyEngine copying a kit's rows from one gather file into another.</summary>
public sealed class KitCopyEngineTests
{
    [Fact]
    public async Task CopyKits_replaces_the_kits_rows_in_the_target_and_leaves_other_kits()
    {
        await using var src = await GatherDb.CreateAsync("src.db");
        await src.SeedFtdnaAsync();
        // DNA_Kits keys a MyHeritage kit "dnakit-…", its gather tables "D-…".
        await src.Db.Connection.InsertAllAsync(new object[] { new DNA_Kits { company = "MyHeritage", guid = "dnakit-9" }, new MH_Match { testid = "D-9", matchid = "M1" } });
        await using var dst = await GatherDb.CreateAsync("dst.db");
        await dst.Db.Connection.InsertAsync(new FTDNA_Matches2 { eKit1 = "K1", eKit2 = "OLD" });
        await dst.Db.Connection.InsertAsync(new FTDNA_Matches2 { eKit1 = "K9", eKit2 = "X" });

        var log = new List<string>();
        var res = new KitCopyEngine(log.Add).CopyKits(src.DbPath, dst.DbPath, new[] { ("FTDNA", "K1"), ("MyHeritage", "D-9"), ("Nope", "K1") });

        Assert.False(res[0].Skipped, string.Join("; ", res[0].Warnings));
        Assert.Equal((2, 2, 1, 1, 2), (res[0].RowsByTable["FTDNA_Matches2"], res[0].RowsByTable["FTDNA_Chromo2"],
            res[0].RowsByTable["DNA_Kits"], res[0].RowsByTable["DGTree"], res[0].RowsByTable["DGIndividual"]));
        Assert.Equal((1, 1), (res[1].RowsByTable["MH_Match"], res[1].RowsByTable["DNA_Kits"]));
        Assert.True(res[2].Skipped);

        using var c = new SQLiteConnection(dst.DbPath);
        Assert.Equal(new[] { "K1:R1", "K1:R2", "K9:X" },
            c.Query<FTDNA_Matches2>("select * from FTDNA_Matches2").Select(m => m.eKit1 + ":" + m.eKit2).OrderBy(s => s));
        // The copied persons hang off the copied tree's new id.
        Assert.Equal(2, c.ExecuteScalar<int>("select count(*) from DGIndividual i join DGTree t on t.Id = i.treeid where t.treeid = 'TK1'"));
        Assert.Equal("Ann", c.ExecuteScalar<string>("select name from DNA_Kits where company = 'FTDNA' and guid = 'K1'"));
    }

    [Fact]
    public async Task CopyKits_rejects_the_same_file_and_a_target_that_is_not_a_gather_database()
    {
        await using var src = await GatherDb.CreateAsync();
        var engine = new KitCopyEngine();
        var kits = new[] { ("FTDNA", "K1") };
        Assert.Throws<ArgumentException>(() => engine.CopyKits(src.DbPath, "file://" + src.DbPath, kits));

        string other = Path.Combine(src.Dir, "empty.db");
        using (var c = new SQLiteConnection(other)) c.Execute("create table t(x)");
        Assert.Throws<InvalidDataException>(() => engine.CopyKits(src.DbPath, other, kits));
    }
}
