using DatabaseCore;
using Xunit;

namespace AlnoTro.Tests.Database;

/// <summary>The database layer through DBManager on a new file in a temp folder.</summary>
public sealed class DBManagerTests : TempDbTests
{
    protected override string DbName => "test.db";

    [Fact]
    public async Task InitDB_creates_every_table_the_kit_queries_read_and_migrates_again()
    {
        var tables = await _db.Connection.QueryScalarsAsync<string>("SELECT name FROM sqlite_master WHERE type = 'table'");
        foreach (var t in new[] { "DNA_Kits", "DNA_KitSummary", "Ancestry_matchGroups", "Ancestry_ICW", "FTDNA_Matches2", "FTDNA_ICW2",
                     "FTDNA_Chromo2", "DGTree", "DGIndividual", "MH_Match", "MH_Ancestors", "MeAnd23W_Relatives", "MeAnd23W_FamilyTree",
                     "MeAnd23W_ICW", "MeAnd23W_FIANew", "GM_Kit", "GM_Match", "GM_ICW", "GM_Segment", "Computed_CommonAncestors" })
            Assert.Contains(t, tables, StringComparer.OrdinalIgnoreCase);

        var again = new DBManager { ExportDir = _dir };
        Assert.True(await again.InitDB("test.db", true), string.Join("\n", again.ErrorMessages));
        Assert.Empty(again.ErrorMessages);
    }

    [Fact]
    public async Task Kits_of_two_vendors_come_back_from_KSLoadKits_and_from_the_rollup()
    {
        await SeedTwoVendorsAsync();

        var kits = await _db.KSLoadKits();
        var ftdna = Assert.Single(kits, k => k.Company == "FTDNA");
        Assert.Equal(("B1", "Ann", 2, 1, 1), (ftdna.KitIdentifier, ftdna.KitName, ftdna.MatchCount, ftdna.ICWCount, ftdna.ChromosomeCount));
        var gm = Assert.Single(kits, k => k.Company == "Gedmatch");
        Assert.Equal(("G1", "Bob", 1), (gm.KitIdentifier, gm.KitName, gm.MatchCount));

        await _db.RebuildAllKitSummaries();
        var rollup = await _db.KSLoadKitsFromRollup();
        Assert.Equal(new[] { "FTDNA:B1:2", "Gedmatch:G1:1" },
            rollup.Select(k => $"{k.Company}:{k.KitIdentifier}:{k.MatchCount}").OrderBy(s => s));
        Assert.All(rollup, k => Assert.False(string.IsNullOrEmpty(k.LastUpdated)));

        // A kit query that fails leaves the rollup as it was instead of emptying it.
        await _db.Connection.ExecuteAsync("DROP TABLE GM_Match");
        await _db.RebuildAllKitSummaries();
        Assert.Equal(2, (await _db.KSLoadKitsFromRollup()).Count);
    }

    [Fact]
    public async Task A_damaged_page_is_reported_by_the_integrity_check()
    {
        await SeedTwoVendorsAsync();
        Assert.Equal((true, (string)null), await _db.CheckAndRepairIntegrityAsync());
        int rootPage = await _db.Connection.ExecuteScalarAsync<int>("SELECT rootpage FROM sqlite_master WHERE name = 'FTDNA_Matches2'");
        int pageSize = await _db.Connection.ExecuteScalarAsync<int>("PRAGMA page_size");
        await _db.CloseDB();

        using (var f = new FileStream(Path.Combine(_dir, "test.db"), FileMode.Open))
        {
            f.Position = (long)(rootPage - 1) * pageSize;
            f.Write(Enumerable.Repeat((byte)0xA5, pageSize).ToArray());
        }

        _db = new DBManager { ExportDir = _dir };
        Assert.True(await _db.OpenWithoutMigrationAsync("test.db"));
        var (repaired, message) = await _db.CheckAndRepairIntegrityAsync();
        Assert.False(repaired);
        Assert.Contains("damaged", message);
    }

    [Fact]
    public async Task Rebuild_copies_every_row_into_a_new_file_and_leaves_the_old_one()
    {
        await SeedTwoVendorsAsync();
        var result = await _db.RebuildDatabaseAsync();

        Assert.True(result.Success, result.Message);
        Assert.Equal(0, result.RowsLost);
        Assert.NotEqual(Path.Combine(_dir, "test.db"), result.NewDatabasePath);
        var rebuilt = new DBManager { ExportDir = Path.GetDirectoryName(result.NewDatabasePath) };
        Assert.True(await rebuilt.OpenWithoutMigrationAsync(Path.GetFileName(result.NewDatabasePath)));
        Assert.Equal(new[] { "FTDNA:B1", "Gedmatch:G1" },
            (await rebuilt.KSLoadKits()).Select(k => $"{k.Company}:{k.KitIdentifier}").OrderBy(s => s));
        Assert.Equal(2, await rebuilt.ExecuteScalar("SELECT count(*) FROM FTDNA_Matches2"));
        await rebuilt.CloseDB();
        Assert.Equal(2, await _db.ExecuteScalar("SELECT count(*) FROM FTDNA_Matches2"));
    }

    private async Task SeedTwoVendorsAsync()
    {
        await _db.Add_DNAKit(new DNA_Kits { company = "FTDNA", guid = "B1", name = "Ann" });
        foreach (var (kit, match) in new[] { ("B1", "M1"), ("B1", "M2") })
            await _db.InsertItem(new FTDNA_Matches2 { eKit1 = kit, eKit2 = match });
        await _db.InsertItem(new FTDNA_ICW2 { eKitKit = "B1", eKitMatch1 = "M1", eKitMatch2 = "M2" });
        await _db.InsertItem(new FTDNA_Chromo2 { eKit1 = "B1", eKit2 = "M1", chromosome = 1 });
        await _db.InsertItem(new GM_Kit { kit_num = "G1", name = "Bob" });
        await _db.InsertItem(new GM_Match { kita = "G1", kitb = "G2" });
    }
}
