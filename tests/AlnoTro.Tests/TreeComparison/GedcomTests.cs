using DatabaseCore;
using DNAParse;
using ElvoNo.CLM3D;
using Xunit;

namespace AlnoTro.Tests.TreeComparison;

/// <summary>GEDCOM files read into the database and written out (uploaded trees, cluster trees, WikiTree).</summary>
public sealed class GedcomTests : TempDbTests
{
    private const string Family = """
        0 HEAD
        1 CHAR UTF-8
        0 @I1@ INDI
        1 NAME John Henry /Smith/
        1 SEX M
        1 BIRT
        2 DATE ABT 1850
        2 PLAC Boston,
        3 CONC  Massachusetts
        0 @I2@ INDI
        1 NAME Mary /Jones/
        2 GIVN Mary Ann
        1 SEX F
        1 DEAT
        2 DATE BET 1901 AND 1903
        0 @I3@ INDI
        1 NAME William /Smith/
        1 BIRT
        2 DATE 12 MAR 1875
        1 FAMC @F1@
        0 @F1@ FAM
        1 HUSB @I1@
        1 WIFE @I2@
        1 CHIL @I3@
        0 TRLR
        """;

    [Fact]
    public async Task An_uploaded_file_is_stored_as_a_tree_read_back_and_deleted()
    {
        string path = Path.Combine(_dir, "Family.ged");
        File.WriteAllText(path, Family);
        var ged = new DGedcom();
        Assert.Equal("Success", ged.LoadFile(path));

        int treeId = await _db.InsertGedcomTree(new DGTree { name = "Family", source = "gedcom" });
        foreach (var ind in ged.dgil.Values) ind.treeid = treeId;
        await _db.InsertGedcomPersons(ged.dgil.Values.ToList());

        Assert.Equal("Family", Assert.Single(await _db.GetGedcomTrees()).name);
        Assert.Equal(3, await _db.GetGedcomPersonCount(treeId));
        var back = (await _db.GetGedcomPersonsForTree(treeId)).ToDictionary(p => p.personId);
        var john = back["I1"];
        Assert.Equal(("John Henry", "Smith", "M", "ABT 1850", "Boston, Massachusetts", "I2"),
            (john.given, john.surname, john.sex, john.birthdate, john.birthplace, john.spouseId));
        Assert.Equal((new DateTime(1850, 1, 1), new DateTime(1850, 12, 31)), (john.birthdt1, john.birthdt2));
        Assert.Equal(("Mary Ann", "U", new DateTime(1903, 12, 31)), (back["I2"].given, back["I3"].sex, back["I2"].deathdt2));
        Assert.Equal(("I1", "I2", new DateTime(1875, 3, 12)), (back["I3"].fatherId, back["I3"].motherId, back["I3"].birthdt1));

        await _db.DeleteGedcomTree(treeId);
        Assert.Empty(await _db.GetGedcomTrees());
        Assert.Equal(0, await _db.GetGedcomPersonCount(treeId));
    }

    [Fact]
    public void A_cluster_tree_joins_each_match_s_line_at_the_shared_ancestor_and_reads_back()
    {
        CL_Ancestor R(string match, string id, string given, int relid, string father = null, string mother = null)
            => new() { MatchID = match, PersonId = id, Given = given, Surname = "Smith", RelId = relid, FatherId = father, MotherId = mother, BirthDate = relid > 1 ? null : "1960" };
        var all = new List<CL_Ancestor>
        {
            R("m1", "a1", "Bob", 1, mother: "a3"), R("m1", "a3", "Mary", 3, "a6"), R("m1", "a6", "John", 6),
            R("m2", "b1", "Carl", 1, "b2"), R("m2", "b2", "Tom", 2, "b4"), R("m2", "b4", "John", 4),
        };
        var stats = new AncestorStats { MatchIDs = { "m1", "m2" }, PersonIds = { "a6", "b4" } };
        var ged = new DGedcom();
        ged.CreateCluster("Cluster_1", new[] { new KeyValuePair<CL_Ancestor, AncestorStats>(all[2], stats) }, all);
        string path = Path.Combine(_dir, "Cluster_1.ged");
        ged.SaveFile(path);

        var back = new DGedcom();
        Assert.Equal("Success", back.LoadFile(path));
        Assert.Equal(5, back.dgil.Count);
        var john = Assert.Single(back.dgil.Values, p => p.given == "John");
        Assert.Equal("M", john.sex);
        var children = back.dgil.Values.Where(p => p.fatherId == john.personId).Select(p => p.given).OrderBy(g => g);
        Assert.Equal(new[] { "Mary", "Tom" }, children);
        var mary = back.dgil.Values.Single(p => p.given == "Mary");
        Assert.Equal("Bob", back.dgil.Values.Single(p => p.motherId == mary.personId).given);
    }

    [Fact]
    public async Task Unreadable_files_are_reported_and_a_reloaded_WikiTree_tree_is_kept_once_for_its_GEDmatch_matches()
    {
        Assert.StartsWith("File not found", new DGedcom().LoadFile(Path.Combine(_dir, "none.ged")));
        string path = Path.Combine(_dir, "x.ged");
        File.WriteAllText(path, "hello");
        Assert.StartsWith("Not a GEDCOM file", new DGedcom().LoadFile(path));

        // The rows LoadWikiTree would fill, filed as WikiTree's tree "Smith-1".
        File.WriteAllText(path, Family);
        for (int run = 0; run < 2; run++)
        {
            var wt = new DGedcom(_dir, "t.db");
            wt.LoadFile(path);
            foreach (var p in wt.dgil.Values) p.source = "WikiTree";
            wt.dgt = new DGTree { treeid = "Smith-1", matchID = "Smith-1", source = "WikiTree" };
            Assert.True(await wt.DGSaveToDB() > 0);
        }
        Assert.Equal(1, await _db.Connection.ExecuteScalarAsync<int>("SELECT count(*) FROM DGTree"));

        await _db.Connection.InsertAllAsync(new object[] { new GM_Kit { kit_num = "B1", WTNameID = "Smith-1" }, new GM_Match { kita = "G1", kitb = "B1" } });
        var rows = await _db.GetGedmatchWikiTreeForMatches(new List<string> { "B1" });
        Assert.Equal(3, rows.Count);
        Assert.All(rows, r => Assert.Equal("B1", r.matchid));
        Assert.Equal(new[] { "B1" }, await _db.GetMatchGuidsWithTreeDataForKit("G1", "GEDmatch"));
    }
}
