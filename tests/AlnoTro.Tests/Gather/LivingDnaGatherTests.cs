using DatabaseCore;
using DNAParse;
using Xunit;

namespace AlnoTro.Tests.Gather;

/// <summary>LivingDNAParse on a temp database: captured replies become rows, rows become the CSV reports.</summary>
public sealed class LivingDnaGatherTests : TempDbTests
{
    private const string Matches = "{\"total\":2,\"matches\":[" +
        "{\"id\":1,\"barcode\":\"M1\",\"name\":\"Bo\",\"gender\":1,\"rel_id\":11,\"dnaShared\":80.5,\"sharedSegment\":30.1,\"segmentCount\":3}," +
        "{\"id\":2,\"barcode\":\"M2\",\"name\":\"Cy\",\"gender\":2,\"rel_id\":12,\"dnaShared\":20}]}";

    [Fact]
    public async Task Profile_match_segment_and_dashboard_replies_become_rows_and_reports()
    {
        var p = new LivingDNAParse(_dir, "t.db", "", null);
        await p.Process("https://api.livingdna.com/api/v2/profiles", "{\"K1\":{\"profile\":{\"name\":\"Ann\"}},\"x\":{}}");
        await p.Process("https://api.livingdna.com/api/v2/matches/K1?page=1", Matches);
        await p.Process("https://api.livingdna.com/api/v2/matches/K1?page=1", Matches);
        await p.Process("https://api.livingdna.com/api/v2/shared-segments/11", "[{\"CHROM\":3,\"CM_START\":10.5,\"CM_STOP\":40.6,\"BP_START\":1000,\"BP_STOP\":9000}]");
        await p.Process("https://api.livingdna.com/api/v2/tests/K1/dashboard",
            "{\"maternal\":{\"group\":\"H1\"},\"paternal\":{\"group\":\"R1b\"},\"regions\":[{\"title\":\"Europe\",\"percentage\":\"90\"},{\"title\":\"Asia\",\"percentage\":\"10\"}]}");

        Assert.Equal("Ann", Assert.Single(await _db.QueryAsync<DNA_Kits>("select * from DNA_Kits where company='LivingDNA' and guid='K1'")).name);
        var kit = Assert.Single(await _db.KSLoadKits(), k => k.Company == "LivingDNA");
        Assert.Equal("K1:Ann:2:1", $"{kit.KitIdentifier}:{kit.KitName}:{kit.MatchCount}:{kit.ChromosomeCount}");
        // The second copy of the page updates the stored matches instead of adding rows.
        var m = await _db.QueryAsync<LivingDNA_Matches>("select * from LivingDNA_Matches order by dnaShared desc");
        Assert.Equal(new[] { "K1:M1:Bo:80.5:11", "K1:M2:Cy:20:12" }, m.Select(x => $"{x.barcode}:{x.matchBarcode}:{x.Name}:{x.dnaShared}:{x.rel_id}"));
        var seg = Assert.Single(await _db.QueryAsync<LivingDNA_Segments>("select * from LivingDNA_Segments"));
        Assert.Equal("K1:11:3:1000:9000", $"{seg.barcode}:{seg.rel_id}:{seg.chromosome}:{seg.bpStart}:{seg.bpStop}");
        var dash = await _db.QueryAsync<LivingDNA_Dashboard>("select * from LivingDNA_Dashboard order by Id");
        Assert.Equal(new[] { "Europe:H1:R1b", "Asia:H1:R1b" }, dash.Select(d => $"{d.regionTitle}:{d.maternalGroup}:{d.paternalGroup}"));

        await p.RunReports("K1", CancellationToken.None, null, 50, 0);
        var csv = File.ReadAllLines(Path.Combine(_dir, "LivingDNA_K1_matches.csv"));
        Assert.Equal(2, csv.Length);
        Assert.StartsWith("\"Bo\",Male,", csv[1]);
        var chromo = File.ReadAllLines(Path.Combine(_dir, "LivingDNA_K1_chromosomes.csv"));
        Assert.Equal("Ann,Bo,3,1000,9000,30.10,0,M1", chromo[1]);
    }
}
