using DatabaseCore;
using DNAParse.TreeComparison;
using Xunit;

namespace AlnoTro.Tests.TreeComparison;

/// <summary>Finding the ancestors that match trees share (N-way and pairwise) and turning stored rows into tree persons.</summary>
public sealed class TreeComparisonTests
{
    private static Ancestry_matchTrees A(string match, string id, string given, string surname, string born, int relid,
        string father = null, string mother = null)
        => new() { matchid = match, personId = id, given = given, surname = surname, birthdate = born, relid = relid.ToString(), fatherId = father, motherId = mother };

    [Fact]
    public void Two_match_trees_sharing_a_couple_give_the_couple_with_each_match_s_line_of_descent()
    {
        var rows = new List<Ancestry_matchTrees>
        {
            A("m1", "a1", "Bob", "Jones", "1955", 1, mother: "a3"),
            A("m1", "a3", "Mary", "Smith", "1925", 3, "a6", "a7"),
            A("m1", "a6", "John", "Smith", "1890", 6),
            A("m1", "a7", "Jane", "Brown", "1892", 7),
            A("m2", "b1", "Carl", "Lee", "1960", 1, "b2"),
            A("m2", "b2", "Tom", "Lee", "1930", 2, mother: "b5"),
            A("m2", "b5", "Ann", "Smith", "1905", 5, "b10", "b11"),
            A("m2", "b10", "John", "Smith", "1891", 10),   // a year apart: still the same man
            A("m2", "b11", "Jane", "Brown", "1892", 11),
        };

        var result = TreeComparisonEngine.Compare(TreePersonAdapter.FromAncestryMatchTrees(rows), 3);

        Assert.Null(result.ErrorMessage);
        Assert.Equal(new[] { "Jane Brown", "John Smith" }, result.CommonAncestors.Select(a => a.Ancestor.DisplayName));
        var john = result.CommonAncestors[1];
        Assert.True(john.IsMRCA);
        Assert.Equal(2, john.Ancestor.Generation);
        Assert.Equal(new[] { "John Smith", "Mary Smith", "Bob Jones" }, john.PathsByMatch["M1"].Select(s => s.Person.DisplayName));
        Assert.Equal(new[] { "John Smith", "Ann Smith", "Tom Lee", "Carl Lee" }, john.PathsByMatch["M2"].Select(s => s.Person.DisplayName));
        Assert.Equal(new[] { 0, 1, 2, 3 }, john.PathsByMatch["M2"].Select(s => s.GenerationsFromAncestor));

        // A single tree cannot be compared.
        Assert.NotNull(TreeComparisonEngine.Compare(TreePersonAdapter.FromAncestryMatchTrees(rows.Take(4).ToList())).ErrorMessage);
    }

    [Fact]
    public void Pairwise_matching_uses_nicknames_surname_spellings_and_birth_year_tolerance()
    {
        TreePerson P(string id, string name, string years, string father = null)
            => new() { PersonId = id, DisplayName = name, DisplayYears = years, FatherId = father };
        // Unnumbered user tree (as from a GEDCOM file): paths follow the parent links.
        var user = new TreeIndex(new List<TreePerson>
        {
            P("U1", "Ann Smyth", "b. 1950", "U2"),
            P("U2", "Bill Smyth", "b. 1921", "U3"),
            P("U3", "Henry Smyth", "", "U4"),          // no year: taken as 15 before his child's (1906)
            P("U4", "Ezra Smyth", "b. 1850"),
        });
        var match = new List<TreePerson>
        {
            P("M1", "Zoe Smith", "b. 1952", "M2"),
            P("M2", "William Henry Smith", "b. 1920", "M3"),   // middle name: only level 2 pairs him
            P("M3", "Henry Smith", "b. 1880", "M4"),
            P("M4", "Ezra Smith", "b. 1854"),           // four years off: not the same man
        };

        var strict = TreeComparisonEngine.ComparePairwise(user, "USER", match, "M", matchLevel: 1);
        Assert.Equal(new[] { "Henry Smyth" }, strict.CommonAncestors.Select(a => a.Ancestor.DisplayName));

        var loose = TreeComparisonEngine.ComparePairwise(user, "USER", match, "M", matchLevel: 2);
        var bill = Assert.Single(loose.CommonAncestors);   // Henry is dropped: his child Bill is shared too
        Assert.Equal("Bill Smyth", bill.Ancestor.DisplayName);
        Assert.Equal(new[] { "Bill Smyth", "Ann Smyth" }, bill.PathsByMatch["USER"].Select(s => s.Person.DisplayName));
        Assert.Equal(new[] { "William Henry Smith", "Zoe Smith" }, bill.PathsByMatch["M"].Select(s => s.Person.DisplayName));

        Assert.Empty(TreeComparisonEngine.ComparePairwise(user, "USER", match, "M", matchLevel: 0).CommonAncestors);
    }

    [Fact]
    public void Stored_FTDNA_and_MyHeritage_rows_become_tree_persons_with_a_root_and_clean_names()
    {
        var ftdna = TreePersonAdapter.FromFtdnaIndividuals(new List<DGIndividual>
        {
            new() { matchid = "k1", personId = " p2 ", given = "Smith John", surname = "Smith" },   // truncated duplicate
            new() { matchid = "k1", personId = "p2", given = "John", surname = "Smith", sex = "male", birthdate = "1900" },
            new() { matchid = "k1", personId = "p1", given = "<Private>", surname = "Smith", sex = "F", fatherId = "P2" },
        });
        var people = Assert.Single(ftdna).Value;
        Assert.Equal(2, people.Count);
        var root = Assert.Single(people, p => p.RelId == 1);
        Assert.Equal(("P1", "Smith", "Female", "P2"), (root.PersonId, root.DisplayName, root.Gender, root.FatherId));
        var john = Assert.Single(people, p => p.PersonId == "P2");
        Assert.Equal(("K1", "John Smith", "b. 1900", "Male"), (john.MatchId, john.DisplayName, john.DisplayYears, john.Gender));

        var mh = TreePersonAdapter.FromMHAncestors(new List<MH_Ancestors>
        {
            new() { matchid = "x", personId = "0", relid = "1", given = "Al", surname = "Berg", motherId = "1" },
            new() { matchid = "x", personId = "1", relid = "5", given = "Eva", surname = "Berg", gender = "?", birthdate = "1880", deathdate = "1950" },
        })["X"].Single(p => p.PersonId == "1");
        Assert.Equal((5L, 2, "Eva Berg", "1880 - 1950", "Unknown"), (mh.RelId, mh.Generation, mh.DisplayName, mh.DisplayYears, mh.Gender));
    }
}
