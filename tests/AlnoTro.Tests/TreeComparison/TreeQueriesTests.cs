using DatabaseCore;
using DNAParse.TreeComparison;
using Xunit;

namespace AlnoTro.Tests.TreeComparison;

/// <summary>Gathered match trees read back per match and per kit, and which tree stands for a kit.</summary>
public sealed class TreeQueriesTests : TempDbTests
{
    /// <summary>FTDNA kit K with matches E1 and E2; each has a gathered tree (no relids) leading to John Smith b.1880.</summary>
    private async Task SeedFtdnaAsync()
    {
        var c = _db.Connection;
        foreach (var (match, child) in new[] { ("E1", "Ann"), ("E2", "Carl") })
        {
            await c.InsertAsync(new FTDNA_Matches2 { eKit1 = "K", eKit2 = match, Name = match + " name", totalCMf = 80m });
            var tree = new DGTree { matchID = match, source = "FTDNA", name = child, treeurl = "https://example.org/" + match };
            await c.InsertAsync(tree);
            await c.InsertAllAsync(new[]
            {
                // Person rows carry their own kit numbers; the tree's match is what counts.
                new DGIndividual { treeid = tree.Id, matchid = "", personId = match + "c", given = child, surname = "Smith", fatherId = match + "f" },
                new DGIndividual { treeid = tree.Id, matchid = "X", personId = match + "f", given = "John", surname = "Smith", birthdate = "1880", sex = "M" },
            });
        }
    }

    [Fact]
    public async Task Gathered_FTDNA_trees_load_per_match_and_compare_to_their_shared_ancestor()
    {
        await SeedFtdnaAsync();

        Assert.Equal(new[] { "E1", "E2" }, (await _db.GetMatchGuidsWithTreeDataForKit("K", "FTDNA")).OrderBy(s => s));
        var load = await MatchTreeBatchLoader.LoadAsync("FTDNA", new List<string> { "e1", "E2" }, _db);
        Assert.Equal(MatchTreeBatchLoader.LoadOutcome.Loaded, load.Outcome);
        var result = TreeComparisonEngine.Compare(load.TreesByMatch, 2);

        var john = Assert.Single(result.CommonAncestors);
        Assert.Equal("John Smith", john.Ancestor.DisplayName);
        Assert.Equal(new[] { "John Smith", "Ann Smith" }, john.PathsByMatch["E1"].Select(s => s.Person.DisplayName));
        Assert.Equal(4, (await _db.GetFtdnaTreeDataForKit("K")).Count);

        var kit = Assert.Single(await _db.GetKitsWithTreeCounts());
        Assert.Equal(("K", "FTDNA", 2, 4), (kit.KitGuid, kit.Company, kit.MatchTreeCount, kit.PersonCount));
    }

    [Fact]
    public async Task Key_stats_list_a_surname_s_people_and_the_trees_holding_one_of_them()
    {
        await SeedFtdnaAsync();

        var names = await _db.KSLoadNames("FTDNA", "K", "SMITH");
        Assert.Equal(new[] { "John:2", "Ann:1", "Carl:1" }, names.Select(n => $"{n.Name}:{n.TreeCount}"));
        Assert.Equal(3, (await _db.KSLoadAncestors("FTDNA", "K")).Count);

        var trees = await _db.KSLoadTrees("FTDNA", "K", names[0]);
        Assert.Equal(new[] { "E1 name", "E2 name" }, trees.Select(t => t.MatchName).OrderBy(n => n));
        Assert.All(trees, t => Assert.Equal(("John Smith", "2", 80m), (t.TreeName, t.NodeCount, t.cM)));
        Assert.Empty(await _db.KSLoadTrees("FTDNA", "K", new KSName { Name = "John", Surname = "Smith", BirthDate = "1881" }));
    }

    [Fact]
    public async Task Assigning_a_tree_to_a_kit_replaces_the_earlier_one_and_can_be_removed()
    {
        await _db.AssignTreeToKit("kit1", "Ancestry", "GEDCOM", 7, null, "Assigned from My Trees");
        await _db.AssignTreeToKit("KIT1", "Ancestry", "FTDNA", -1, "K", "Cross-service");
        await _db.AssignTreeToKit("kit2", "FTDNA", "GEDCOM", 7, null, null);

        Assert.Equal(2, (await _db.GetAllTreeAssignments()).Count);
        var a = await _db.GetTreeAssignmentForKit("kit1");
        Assert.Equal(("FTDNA", -1, "K", "Cross-service"), (a.TreeSource, a.TreeId, a.SourceKitGuid, a.Notes));

        await _db.RemoveTreeAssignment("kit1");
        Assert.Null(await _db.GetTreeAssignmentForKit("KIT1"));
        Assert.Single(await _db.GetAllTreeAssignments());
    }
}
