using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DatabaseCore
{
    /// <summary>
    /// The FamilyTreeDNA gatherers' reads and writes (GatherFTDNA over HTTP, GatherFTDNABrowser in
    /// the browser), the trees they link to matches (DGTree/DGIndividual), and the FTDNA match list
    /// of the kit pages. A match row is keyed by (eKit1 = the user's kit, eKit2 = the match's kit).
    /// </summary>
    public partial class DBManager
    {
        // ---- matches ----------------------------------------------------------------------------

        /// <summary>
        /// Stores a match. A match already stored for the same two kits is replaced by the new
        /// values, keeping its row id and its shared-match date; <paramref name="item"/> gets the row id.
        /// </summary>
        public async Task AddFTDNA_matchitem2(FTDNA_Matches2 item)
        {
            var existing = (await dbConnection.QueryAsync<FTDNA_Matches2>(
                "select * from FTDNA_Matches2 where eKit1 = ? and eKit2 = ? limit 1", item.eKit1, item.eKit2)).FirstOrDefault();
            if (existing == null)
            {
                await dbConnection.InsertAsync(item);
                return;
            }
            item.Id = existing.Id;
            item.icw_date ??= existing.icw_date;
            await dbConnection.UpdateAsync(item);
        }

        public Task UpdateFTDNAMatch2(FTDNA_Matches2 item) => dbConnection.UpdateAsync(item);

        /// <summary>Marks the match's shared matches as gathered now.</summary>
        public Task FTDNA_SetICWDate(string eKit1, string eKit2)
            => dbConnection.ExecuteAsync("update FTDNA_Matches2 set icw_date = ? where eKit1 = ? and eKit2 = ?", DateTime.Now, eKit1, eKit2);

        // ---- shared matches and segments --------------------------------------------------------

        public Task AddFTDNA_icw2(List<FTDNA_ICW2> items) => dbConnection.InsertAllAsync(items);

        public Task AddFTDNA_Chromo2(FTDNA_Chromo2 item) => dbConnection.InsertAsync(item);

        /// <summary>True when the match's shared matches were gathered (its row has a shared-match date).</summary>
        public async Task<bool> FTDNA_HasICW(FTDNA_Matches2 rl)
            => await dbConnection.ExecuteScalarAsync<int>(
                "select count(*) from FTDNA_Matches2 where eKit1 = ? and eKit2 = ? and icw_date is not null", rl.eKit1, rl.eKit2) > 0;

        /// <summary>True when segments are stored for the kit and the match.</summary>
        public async Task<bool> FTDNA_HasChromo2(FTDNA_Matches2 rl)
            => await dbConnection.ExecuteScalarAsync<int>(
                "select count(*) from FTDNA_Chromo2 where eKit1 = ? and eKit2 = ?", rl.eKit1, rl.eKit2) > 0;

        // ---- trees ------------------------------------------------------------------------------

        /// <summary>Stores a tree; returns its row id, which its people carry as treeid.</summary>
        public async Task<int> Add_DGTree(DGTree tree)
        {
            await dbConnection.InsertAsync(tree);
            return tree.Id;
        }

        public Task Add_DGIndividual(DGIndividual person) => dbConnection.InsertAsync(person);

        /// <summary>True when the match's FamilyTreeDNA tree is stored.</summary>
        public Task<bool> FTDNA_HasTree(FTDNA_Matches2 rl) => HasMatchTree(rl.eKit2, "FTDNA");

        public Task<bool> FTDNA_HasWikiTree(FTDNA_Matches2 rl) => HasMatchTree(rl.eKit2, "WikiTree");

        public Task<bool> FTDNA_HasMyHeritageTree(FTDNA_Matches2 rl) => HasMatchTree(rl.eKit2, "MyHeritage");

        private async Task<bool> HasMatchTree(string matchId, string source)
            => await dbConnection.ExecuteScalarAsync<int>(
                "select count(*) from DGTree where matchID = ? and source = ?", matchId, source) > 0;

        // ---- reset ------------------------------------------------------------------------------

        public Task FTDNAClearChromo(string eKit)
            => dbConnection.ExecuteAsync("delete from FTDNA_Chromo2 where eKit1 = ?", eKit);

        /// <summary>Deletes the kit's shared-match pairs and clears its matches' shared-match dates.</summary>
        public Task FTDNAClearICW(string eKit)
            => RunInTransactionGatedAsync(db =>
            {
                db.Execute("delete from FTDNA_ICW2 where eKitKit = ?", eKit);
                db.Execute("update FTDNA_Matches2 set icw_date = null where eKit1 = ?", eKit);
            });

        /// <summary>Deletes the trees (FamilyTreeDNA, WikiTree, MyHeritage) gathered for the kit's matches, with their people.</summary>
        public Task FTDNAClearTrees(string eKit)
            => RunInTransactionGatedAsync(db =>
            {
                const string trees = "select Id from DGTree where source in ('FTDNA', 'WikiTree', 'MyHeritage') and matchID in (select eKit2 from FTDNA_Matches2 where eKit1 = ?)";
                db.Execute("delete from DGIndividual where treeid in (" + trees + ")", eKit);
                db.Execute("delete from DGTree where Id in (" + trees + ")", eKit);
            });

        // ---- GF sync ----------------------------------------------------------------------------

        /// <summary>The kit's encrypted kit number as stored with the kit; the guid itself when the kit is not stored.</summary>
        public async Task<string> GetFTDNAeKitForGuid(string guid)
        {
            var kit = await GetKitByGuid("FTDNA", guid);
            return string.IsNullOrEmpty(kit?.id3) ? guid : kit.id3;
        }

        /// <summary>The kit's match rows not yet synced.</summary>
        public Task<List<FTDNA_Matches>> GetFTDNAMatchDataForGuid(string guid)
            => dbConnection.QueryAsync<FTDNA_Matches>("select * from FTDNA_Matches where eKit1 = ? and GF_Sync is null order by Id", guid);

        public Task<List<FTDNA_ICW>> GetFTDNAICWDataForGuid(string guid)
            => dbConnection.QueryAsync<FTDNA_ICW>("select * from FTDNA_ICW where eKitKit = ? and GF_Sync is null order by Id", guid);

        public Task<List<FTDNA_Chromo2>> GetFTDNAChromoDataForGuid(string guid)
            => dbConnection.QueryAsync<FTDNA_Chromo2>("select * from FTDNA_Chromo2 where eKit1 = ? and GF_Sync is null order by Id", guid);

        /// <summary>Marks a row as synced.</summary>
        public Task FTDNAMatchGF_Sync(int id) => dbConnection.ExecuteAsync("update FTDNA_Matches set GF_Sync = 'Y' where Id = ?", id);

        public Task FTDNAICWGF_Sync(int id) => dbConnection.ExecuteAsync("update FTDNA_ICW set GF_Sync = 'Y' where Id = ?", id);

        public Task FTDNAChromoGF_Sync(int id) => dbConnection.ExecuteAsync("update FTDNA_Chromo2 set GF_Sync = 'Y' where Id = ?", id);

        // ---- kit pages --------------------------------------------------------------------------

        /// <summary>
        /// The kit's matches for the match search, strongest first; a match is identified by its
        /// eKit, with its segment count and the number of trees linked to it.
        /// </summary>
        public Task<List<KSMatch>> GetFTDNAMatchDataForGuid_KS(string eKit)
            => dbConnection.QueryAsync<KSMatch>(@"
                select m.eKit2 as Id, m.eKit2 as MatchId, coalesce(m.Name, '') as Name,
                    m.totalCMf as SharedCM, m.longestCentimorgansf as LargestCM,
                    (select count(*) from FTDNA_Chromo2 c where c.eKit1 = m.eKit1 and c.eKit2 = m.eKit2) as NumberOfSegments,
                    coalesce(m.strSuggestedRelationship, '') as ActualRelationship, m.strRelationshipRange as CompanyRelationship,
                    m.familyTreeUrl as FamilyTree, m.Email as Contact, m.Note as Notes,
                    (select count(*) from DGTree t where t.matchID = m.eKit2) as TreeCount
                from FTDNA_Matches2 m
                where m.eKit1 = ?
                order by m.totalCMf desc", eKit);

        // ---- reports ----------------------------------------------------------------------------

        /// <summary>
        /// Writes the rows of <paramref name="sql"/>, run with <paramref name="args"/>, to a CSV
        /// file, one column a public property of <typeparamref name="T"/>, with a header line.
        /// </summary>
        public async Task ExportFTDNAReport<T>(string file, string sql, CancellationToken token, params object[] args) where T : new()
        {
            var rows = await dbConnection.QueryAsync<T>(sql, args);
            var props = typeof(T).GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0).ToArray();
            using var writer = new StreamWriter(file, false, new UTF8Encoding(true));
            await writer.WriteLineAsync(string.Join(",", props.Select(p => CsvField(p.Name))));
            foreach (var row in rows)
            {
                token.ThrowIfCancellationRequested();
                await writer.WriteLineAsync(string.Join(",", props.Select(p => CsvField(Convert.ToString(p.GetValue(row), System.Globalization.CultureInfo.InvariantCulture)))));
            }
        }
    }
}
