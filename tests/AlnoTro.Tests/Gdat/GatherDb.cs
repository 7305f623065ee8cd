using DatabaseCore;

namespace AlnoTro.Tests.Gdat;

/// <summary>A gather database made by DBManager.InitDB in a temp folder, seeded with one FTDNA kit.</summary>
internal sealed class GatherDb : IAsyncDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "alnotro-gdat-" + Guid.NewGuid().ToString("N"));
    public DBManager Db { get; private set; }
    public string DbPath => Db.DatabasePath;

    public static async Task<GatherDb> CreateAsync(string name = "gather.db")
    {
        var g = new GatherDb();
        g.Db = new DBManager { ExportDir = g.Dir };
        if (!await g.Db.InitDB(name, true)) throw new InvalidOperationException(string.Join("\n", g.Db.ErrorMessages));
        return g;
    }

    /// <summary>
    /// Kit K1 with relatives R1 (text cM only, two segments one on chromosome 0, a tree of
    /// root + father) and R2 (an ICW pair with R1).
    /// </summary>
    public async Task SeedFtdnaAsync(string kit = "K1")
    {
        var c = Db.Connection;
        await c.InsertAllAsync(new object[]
        {
            new DNA_Kits { company = "FTDNA", guid = kit, name = "Ann" },
            new FTDNA_Matches2 { eKit1 = kit, eKit2 = "R1", Name = "Rob, Jr", Female = "false", totalCM = "55.5", totalCMf = 0,
                longestCentimorgansf = 20.5m, Note = "line1\nline2", userSurnames = "Smith, Jones",
                familyTreeUrl = "https://tree.familytreedna.com/?sharedView=T" + kit },
            new FTDNA_Matches2 { eKit1 = kit, eKit2 = "R2", Name = "Sue", Female = "1", totalCMf = 30m },
            new FTDNA_Chromo2 { eKit1 = kit, eKit2 = "R1", chromosome = 3, p1 = 100, p2 = 900, cmfloat = 20.5m, snpsI = 500 },
            new FTDNA_Chromo2 { eKit1 = kit, eKit2 = "R1", chromosome = 0, p1 = 1, p2 = 2, cmfloat = 1m, snpsI = 5 },
            new FTDNA_ICW2 { eKitKit = kit, eKitMatch1 = "R1", eKitMatch2 = "R2" },
        });
        var tree = new DGTree { treeid = "T" + kit, source = "FTDNA", basePersonId = "p1", matchID = "R1" };
        await c.InsertAsync(tree);
        await c.InsertAllAsync(new[]
        {
            new DGIndividual { treeid = tree.Id, source = "FTDNA", personId = "p1", given = "Rob", surname = "Smith",
                birthdate = "abt 12 Mar 1950", fatherId = "p2" },
            new DGIndividual { treeid = tree.Id, source = "FTDNA", personId = "p2", given = "&lt;Private&gt;", surname = "",
                deathdate = "1999" },
        });
    }

    public async ValueTask DisposeAsync()
    {
        await Db.CloseDB();
        try { Directory.Delete(Dir, true); } catch { }
    }
}
