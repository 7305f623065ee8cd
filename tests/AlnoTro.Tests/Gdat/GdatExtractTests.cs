using DatabaseCore;
using DNAParse;
using Xunit;

namespace AlnoTro.Tests.Gdat;

/// <summary>GdatExtract.RunForKit writing a kit's GDAT CSV files from a gather database.</summary>
public sealed class GdatExtractTests
{
    [Fact]
    public async Task RunForKit_writes_the_FTDNA_relatives_segments_icws_and_trees_files()
    {
        await using var g = await GatherDb.CreateAsync();
        await g.SeedFtdnaAsync();
        string outDir = Path.Combine(g.Dir, "out");
        Directory.CreateDirectory(outDir);
        var ge = new GdatExtract(g.Dir, "gather.db", "") { ExportDir = outDir };

        var files = await ge.RunForKit(" ftdna", "K1", "Ann/B", CancellationToken.None);

        Assert.Equal(new[] { "Relatives", "Segments", "ICWs", "Trees" }.Select(s => "Ann_B_FTDNA_" + s + ".csv"), files.Select(Path.GetFileName));
        string[] Lines(int i) => File.ReadAllLines(files[i]);
        Assert.Equal("K1,R1,\"Rob, Jr\",,M,?,,,,55.5,0,20.5,https://tree.familytreedna.com/?sharedView=TK1,,line1; line2,,,Smith;Jones",
            Lines(0).Single(l => l.Contains(",R1,")));
        Assert.StartsWith("K1,R2,Sue,,F,", Lines(0).Single(l => l.Contains(",R2,")));
        // The chromosome-0 segment is left out.
        Assert.Equal(new[] { "K1,R1,3,100,900,20.5,500" }, Lines(1).Skip(1));
        Assert.Equal(new[] { "R1,R2,0.0,0,0.0" }, Lines(2).Skip(1));
        Assert.Equal(new[] { "R1,1,Rob Smith,Rob,Smith,1950,,0,", "R1,2,Private,,,0,,1999," }, Lines(3).Skip(1));
    }

    [Fact]
    public async Task RunForKit_writes_the_Ancestry_tree_and_profile_urls()
    {
        await using var g = await GatherDb.CreateAsync();
        await g.Db.Connection.InsertAllAsync(new object[]
        {
            new Ancestry_matchGroups { testGuid = "T1", matchGuid = "M1", matchTestDisplayName = "Ann", sharedCentimorgans = 40m },
            new Ancestry_TreeData { TestGuid = "M1", TreeId = "77" },
            new Ancestry_matchDetail { testGuid = "T1", matchGuid = "M1", matchTestAdminUcdmId = "U9" },
        });
        var ge = new GdatExtract(g.Dir, "gather.db", "") { ExportDir = g.Dir };

        var files = await ge.RunForKit("Ancestry", "T1", "Kit", CancellationToken.None);

        Assert.Contains(",https://www.ancestry.com/family-tree/tree/77/family/pedigree,https://www.ancestry.com/account/profile/U9,",
            File.ReadAllLines(files[0]).Single(l => l.Contains(",M1,")));
    }

    [Fact]
    public async Task RunForKit_gives_23andMe_icws_without_totalCM_their_cM_from_percent_shared()
    {
        await using var g = await GatherDb.CreateAsync();
        await g.Db.Connection.InsertAllAsync(new object[]
        {
            new MeAnd23W_Relatives { psid = "P1", ehid = "E1", Name = "Ann" },
            new MeAnd23W_ICW { id1 = "E1", id2 = "E2", percent_shared = 0.01m },
        });
        var ge = new GdatExtract(g.Dir, "gather.db", "") { ExportDir = g.Dir };

        var files = await ge.RunForKit("23andMe", "P1", "Kit", CancellationToken.None);

        Assert.Equal(new[] { "E1,E2,74.4,0,0.0" }, File.ReadAllLines(files[2]).Skip(1));
    }

    [Fact]
    public async Task RunForKit_refuses_a_company_it_has_no_extract_for()
    {
        await using var g = await GatherDb.CreateAsync();
        var ge = new GdatExtract(g.Dir, "gather.db", "") { ExportDir = g.Dir };
        await Assert.ThrowsAsync<NotSupportedException>(() => ge.RunForKit("LivingDNA", "K1", "Ann", CancellationToken.None));
    }
}
