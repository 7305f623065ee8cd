using DatabaseCore;
using DNAParse;
using Xunit;

namespace AlnoTro.Tests.Gather;

/// <summary>GenomelinkParse on a temp database: captured match and shared-match replies become rows and the report.</summary>
public sealed class GenomelinkGatherTests : TempDbTests
{
    private const string List = "{\"data\":[{\"user_id\":5,\"name\":\"Di\",\"shared_mgen\":55.5,\"shared_matches_count\":2,\"provider\":\"23andMe\"}," +
        "{\"user_id\":6,\"name\":\"Ed\",\"shared_mgen\":12}],\"meta\":{}}";

    [Fact]
    public async Task Match_list_detail_and_shared_replies_become_rows_and_the_report()
    {
        var p = new GenomelinkParse(_dir, "t.db", "", null);
        await p.Process("https://genomelink.io/dna-match/api/match/77", List);
        await p.Process("https://genomelink.io/dna-match/api/match/77/5", "{\"user_id\":5,\"name\":\"Di\",\"shared_mgen\":55.5,\"kinship_description\":\"2nd cousin\"}");
        await p.Process("https://genomelink.io/dna-match/api/shared/77/5", "{\"data\":[{\"user_id\":6,\"name\":\"Ed\",\"shared_mgen\":9.5}]}");
        // The list arriving again keeps what the detail reply added.
        await p.Process("https://genomelink.io/dna-match/api/match/77", List);

        Assert.Single(await _db.QueryAsync<DNA_Kits>("select * from DNA_Kits where company='Genomelink' and guid='77'"));
        var kit = Assert.Single(await _db.KSLoadKits(), k => k.Company == "Genomelink");
        Assert.Equal("77:2:1", $"{kit.KitIdentifier}:{kit.MatchCount}:{kit.ICWCount}");
        var m = await _db.QueryAsync<Genomelink_Matches>("select * from Genomelink_Matches order by sharedCM desc");
        Assert.Equal(new[] { "77:5:Di:55.5:2nd cousin", "77:6:Ed:12:" }, m.Select(x => $"{x.ownerUserId}:{x.userId}:{x.Name}:{x.sharedCM}:{x.kinshipDescription}"));
        var icw = Assert.Single(await _db.QueryAsync<Genomelink_ICW>("select * from Genomelink_ICW"));
        Assert.Equal("77:5:6:9.5", $"{icw.ownerUserId}:{icw.matchUserId}:{icw.icwUserId}:{icw.sharedCM}");

        await p.RunReports("77", CancellationToken.None, null, 0, 50);
        var csv = File.ReadAllLines(Path.Combine(_dir, "Genomelink_77_matches.csv"));
        Assert.Equal(new[] { "\"Ed\",,,12,,,\"\",," }, csv.Skip(1));
    }
}
