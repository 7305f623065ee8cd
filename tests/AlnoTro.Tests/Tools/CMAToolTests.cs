using DatabaseCore;
using ElvoNo.ASDA;
using OfficeOpenXml;
using Xunit;

namespace AlnoTro.Tests.Tools;

/// <summary>The chromosome-matrix (CMA) tool: matches, shared matches and segments in, CMA_*.html and .xlsx out.</summary>
public sealed class CMAToolTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("alnotro-cma-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void Rows_as_the_CMA_page_passes_them_give_html_and_workbook_without_the_match_lacking_icw()
    {
        var tool = new CMATool
        {
            Matches = new[] { "k1", "k2", "k3", "lone" }.ToDictionary(id => id, id => new CMA_Match { MatchID = id, Name = "Name " + id, SharedCM = 60 }),
            ICWs = new List<CMA_ICW> { new() { MatchID = "k1", ICWID = "k2" }, new() { MatchID = "k2", ICWID = "k1" }, new() { MatchID = "k1", ICWID = "k3" } },
            Chromos = new[] { "k1", "k2", "k3", "lone" }.Select((id, n) => new CMA_Chromo { KitID = id, Chromosome = 1, Start = 1000000 * (n + 1), End = 30000000, cM = 20, SNPS = 3000 }).ToList(),
            Ancestors = new List<CL_Ancestor>(),
        };
        tool.Options.KitID = "KIT-9"; tool.Options.mincM = 7; tool.Options.maxcM = 300;

        tool.WriteData("Jane Doe", _dir, out var html);

        Assert.StartsWith("CMA_Jane_Doe_", Path.GetFileName(html));
        var text = File.ReadAllText(html);
        Assert.Contains("<h2>Chromosome 23</h2>", text);
        Assert.Contains("Name k3", text);
        Assert.DoesNotContain("Name lone", text);
        using var xlsx = new ExcelPackage(new FileInfo(Path.ChangeExtension(html, ".xlsx")));
        var chr1 = xlsx.Workbook.Worksheets["Chromosome 1"];
        Assert.Equal(new object[] { "Name k1", "Name k2", "Name k3", null }, Enumerable.Range(2, 4).Select(c => chr1.Cells[1, c].Value));
        var meta = Assert.Single(CMATool.FromFolder(_dir, "kit-9"));
        Assert.Equal((7, 300), (meta.mincM, meta.maxcM));
    }

    [Fact]
    public void Ftdna_csv_files_are_read_within_the_cM_range_and_chosen_chromosome()
    {
        string Write(string name, params string[] lines) { var p = Path.Combine(_dir, name); File.WriteAllLines(p, lines); return p; }
        var tool = new CMATool { Ancestors = new List<CL_Ancestor>() };
        tool.Options.mincM = 7; tool.Options.maxcM = 300; tool.Options.Chromosome = 2;

        Assert.Equal("", tool.ReadMatches(Write("m.csv", "ResultID2,Name,Shared_cM", "k1,Ann One,50", "k2,Bob Two,45.5", "big,Parent,3400"), "FTDNA"));
        Assert.Equal("", tool.ReadICWs(Write("i.csv", "Profile_KitID,Match_KitID", "k1,k2", "k2,k1", "k1,big"), "FTDNA"));
        Assert.Equal("Can not find required Chromosome column: SNPS.", tool.ReadChromos(Write("bad.csv", "KitID,Chromosome,Start,End,cM"), "FTDNA"));
        Assert.Equal("", tool.ReadChromos(Write("c.csv", "KitID,Chromosome,Start,End,cM,SNPS",
            "k1,2,100,9000000,12.5,1500", "k2,2,200,8000000,10,1400", "k2,5,100,900000,8,700", "k1,2,5,9,3,10"), "FTDNA"));

        Assert.Equal(new[] { "k1", "k2" }, tool.Matches.Keys);
        Assert.Equal(2, tool.ICWs.Count);
        Assert.Equal(new[] { 12.5m, 10m }, tool.Chromos.Select(c => c.cM));

        tool.WriteData("csv", _dir, out var html);
        var text = File.ReadAllText(html);
        Assert.Contains("<h2>Chromosome 2</h2>", text);
        Assert.DoesNotContain("<h2>Chromosome 1</h2>", text);
        Assert.Contains("Bob Two", text);
    }
}
