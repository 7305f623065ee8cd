using DatabaseCore;
using DatabaseCore.People;
using DNAParse.WikiTreeIntegration;
using Xunit;

namespace AlnoTro.Tests.People;

/// <summary>The people tests share PeopleRegistryProvider and WikiTreeProviderFactory, so they run one at a time.</summary>
[CollectionDefinition("People", DisableParallelization = true)]
public sealed class PeopleCollection { }

/// <summary>A gather database made by InitDB in a temp folder, with the people registry pointed at it.</summary>
internal sealed class PeopleDb : IAsyncDisposable
{
    public const string Name = "gather.db";
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "alnotro-people-" + Guid.NewGuid().ToString("N"));
    public DBManager Db { get; private set; }

    public static async Task<PeopleDb> CreateAsync()
    {
        var p = new PeopleDb();
        p.Db = new DBManager { ExportDir = p.Dir };
        Assert.True(await p.Db.InitDB(Name, true), string.Join("\n", p.Db.ErrorMessages));
        PeopleRegistryProvider.Configure(p.Dir, Name);
        WikiTreeProviderFactory.Configure(WikiTreeProviderFactory.LiveKind, "", null);
        return p;
    }

    public Task<int> Count(string table, string kit)
        => Db.Connection.ExecuteScalarAsync<int>($"SELECT count(*) FROM {table} WHERE KitGuid = ?", kit);

    /// <summary>
    /// Ancestry kit KIT1 with its own GEDCOM tree (Ann Smith b.1950 → Peter → John Smith 1890–1960)
    /// assigned, match M1 whose tree also leads to John Smith b.1890, and match M2 (Carl Brown alone).
    /// </summary>
    public async Task SeedAncestryKitAsync(string kit = "KIT1")
    {
        var c = Db.Connection;
        var tree = new DGTree { name = "Mine", source = "GEDCOM" };
        await c.InsertAsync(tree);
        await c.InsertAllAsync(new object[]
        {
            new DGIndividual { treeid = tree.Id, personId = "U1", given = "Ann", surname = "Smith", birthdate = "1950", relid = "1", fatherId = "U2" },
            new DGIndividual { treeid = tree.Id, personId = "U2", given = "Peter", surname = "Smith", birthdate = "1920", relid = "2", fatherId = "U4" },
            new DGIndividual { treeid = tree.Id, personId = "U4", given = "John", surname = "Smith", birthdate = "1890", deathdate = "1960", relid = "4" },
            new Kit_TreeAssignment { KitGuid = kit, Company = "Ancestry", TreeSource = "GEDCOM", TreeId = tree.Id },
            new Ancestry_matchGroups { testGuid = kit, matchGuid = "M1", matchTestDisplayName = "Bob", sharedCentimorgans = 90m },
            new Ancestry_matchGroups { testGuid = kit, matchGuid = "M2", matchTestDisplayName = "Carl", sharedCentimorgans = 40m },
            new Ancestry_matchTrees { matchid = "M1", personId = "A1", given = "Bob", surname = "Jones", birthdate = "1955", relid = "1", motherId = "A3" },
            new Ancestry_matchTrees { matchid = "M1", personId = "A3", given = "Mary", surname = "Smith", birthdate = "1925", relid = "3", fatherId = "A6" },
            new Ancestry_matchTrees { matchid = "M1", personId = "A6", given = "John", surname = "Smith", birthdate = "1890", deathdate = "1960", relid = "6" },
            new Ancestry_matchTrees { matchid = "M2", personId = "C1", given = "Carl", surname = "Brown", birthdate = "1960", relid = "1" },
        });
    }

    public async ValueTask DisposeAsync()
    {
        WikiTreeProviderFactory.Configure(WikiTreeProviderFactory.LiveKind, "", null);
        await Db.CloseDB();
        try { Directory.Delete(Dir, true); } catch { }
    }
}
