using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SQLite;

namespace DatabaseCore
{
    /// <summary>
    /// The writes and reads of the smaller vendors' gathers: GEDmatch (GM_*), LivingDNA, Genomelink,
    /// MyHeritage (MH_*) and 23andMe (MeAnd23W_*), and their match lists for the kit pages.
    /// </summary>
    public partial class DBManager
    {
        // ---- GEDmatch ----

        /// <summary>Adds the kit, or fills in the stored row of that kit number with the values given.</summary>
        public Task AddGM_Kit(GM_Kit kit) => RunInTransactionGatedAsync(c => MergeGM_Kit(c, kit));

        public Task AddGM_KitsBulk(List<GM_Kit> kits) => RunInTransactionGatedAsync(c =>
        {
            foreach (var kit in kits) MergeGM_Kit(c, kit);
        });

        /// <summary>
        /// One row per kit number. A value left empty (or 0 for the WikiTree ids) keeps what is
        /// stored, so a segment row naming the kit does not wipe the WikiTree id a match row gave.
        /// </summary>
        private static void MergeGM_Kit(SQLiteConnection c, GM_Kit kit)
        {
            if (kit == null || string.IsNullOrEmpty(kit.kit_num)) return;
            var existing = c.Query<GM_Kit>("SELECT * FROM GM_Kit WHERE kit_num = ? LIMIT 1", kit.kit_num).FirstOrDefault();
            if (existing == null)
            {
                c.Insert(kit);
                return;
            }
            existing.name = VendorPick(kit.name, existing.name);
            existing.email = VendorPick(kit.email, existing.email);
            existing.sex = VendorPick(kit.sex, existing.sex);
            existing.mtHaplo = VendorPick(kit.mtHaplo, existing.mtHaplo);
            existing.YHaplo = VendorPick(kit.YHaplo, existing.YHaplo);
            existing.Source = VendorPick(kit.Source, existing.Source);
            existing.WTNameID = VendorPick(kit.WTNameID, existing.WTNameID);
            if (kit.WTId != 0) existing.WTId = kit.WTId;
            if (kit.k2 != 0) existing.k2 = kit.k2;
            c.Update(existing);
            kit.Id = existing.Id;
        }

        private static string VendorPick(string value, string current) => string.IsNullOrEmpty(value) ? current : value;

        /// <summary>
        /// One row per (kita, kitb). A new gather replaces the shared and largest cM; the X and
        /// generation figures only when the source gives them (the cluster pages do not).
        /// </summary>
        public Task AddGM_Match(GM_Match match) => RunInTransactionGatedAsync(c =>
        {
            var existing = c.Query<GM_Match>("SELECT * FROM GM_Match WHERE kita = ? AND kitb = ? LIMIT 1", match.kita, match.kitb).FirstOrDefault();
            if (existing == null)
            {
                c.Insert(match);
                return;
            }
            existing.shared = match.shared;
            existing.largest = match.largest;
            if (match.x_largest != 0) existing.x_largest = match.x_largest;
            if (match.x_shared != 0) existing.x_shared = match.x_shared;
            if (match.gen != 0) existing.gen = match.gen;
            existing.matchdate = match.matchdate;
            c.Update(existing);
            match.Id = existing.Id;
        });

        /// <summary>Adds the segments not yet stored for their pair (same chromosome, start and end).</summary>
        public Task AddGM_SegmentsBulk(List<GM_Segment> segments) => RunInTransactionGatedAsync(c =>
        {
            foreach (var s in segments)
            {
                int n = c.ExecuteScalar<int>("SELECT count(*) FROM GM_Segment WHERE kita = ? AND kitb = ? AND chromosome = ? AND p1 = ? AND p2 = ?",
                    s.kita, s.kitb, s.chromosome, s.p1, s.p2);
                if (n == 0) c.Insert(s);
            }
        });

        public Task AddGM_ICW(GM_ICW icw) => RunInTransactionGatedAsync(c => MergeGM_ICW(c, icw));

        public Task AddGM_ICWBulk(List<GM_ICW> icws) => RunInTransactionGatedAsync(c =>
        {
            foreach (var icw in icws) MergeGM_ICW(c, icw);
        });

        /// <summary>One row per (kita, kitb); a known total cM replaces the stored one.</summary>
        private static void MergeGM_ICW(SQLiteConnection c, GM_ICW icw)
        {
            if (icw == null || string.IsNullOrEmpty(icw.kita) || string.IsNullOrEmpty(icw.kitb)) return;
            var existing = c.Query<GM_ICW>("SELECT * FROM GM_ICW WHERE kita = ? AND kitb = ? LIMIT 1", icw.kita, icw.kitb).FirstOrDefault();
            if (existing == null)
            {
                c.Insert(icw);
                return;
            }
            if (icw.totalCM > 0)
            {
                existing.totalCM = icw.totalCM;
                c.Update(existing);
            }
        }

        /// <summary>Replaces the base kit's triangulated segments with this run's.</summary>
        public Task AddGM_TriangulatedSegmentsBulk(string baseKit, List<GM_TriangulatedSegment> rows)
            => VendorReplaceForKit("DELETE FROM GM_TriangulatedSegment WHERE kita = ?", baseKit, rows);

        /// <summary>Replaces the base kit's common ancestors with this page's.</summary>
        public Task AddGM_CommonAncestorsBulk(string baseKit, List<GM_CommonAncestor> rows)
            => VendorReplaceForKit("DELETE FROM GM_CommonAncestor WHERE kita = ?", baseKit, rows);

        /// <summary>Replaces the base kit's common locations with this page's.</summary>
        public Task AddGM_CommonLocationsBulk(string baseKit, List<GM_CommonLocation> rows)
            => VendorReplaceForKit("DELETE FROM GM_CommonLocation WHERE kita = ?", baseKit, rows);

        private Task VendorReplaceForKit<T>(string deleteSql, string key, List<T> rows) => RunInTransactionGatedAsync(c =>
        {
            c.Execute(deleteSql, key);
            foreach (var row in rows) c.Insert(row);
        });

        /// <summary>
        /// True when the WikiTree profile's tree was stored (or refreshed) within the last
        /// <paramref name="days"/> days.
        /// </summary>
        public async Task<bool> HasFreshWikiTree(string wikiTreeId, int days)
        {
            long since = DateTime.Now.AddDays(-days).Ticks;
            int n = await dbConnection.ExecuteScalarAsync<int>(
                "SELECT count(*) FROM DGTree WHERE source = 'WikiTree' AND upper(matchID) = upper(?) AND (UpdateDate >= ? OR CreateDate >= ?)",
                wikiTreeId, since, since);
            return n > 0;
        }

        /// <summary>A GEDmatch kit's matches for the kit pages, strongest first.</summary>
        public Task<List<KSMatch>> GetGEDmatchMatchDataForGuid_KS(string kit)
            => dbConnection.QueryAsync<KSMatch>(@"
select m.kitb as Id, m.kitb as MatchId, coalesce(nullif(k.name,''), m.kitb) as Name,
  m.shared as SharedCM, m.largest as LargestCM,
  (select count(*) from GM_Segment s where s.kita = m.kita and s.kitb = m.kitb) as NumberOfSegments,
  '' as ActualRelationship,
  case when m.gen > 0 then printf('%.1f generations', m.gen) else '' end as CompanyRelationship,
  '' as MatchBirthYear, '' as CalculatedRelationship,
  case when ifnull(k.WTNameID,'') <> '' then 'https://www.wikitree.com/wiki/' || k.WTNameID else '' end as FamilyTree,
  coalesce(k.email,'') as Contact, '' as Notes, '' as ChromoBrowser,
  (select count(*) from DGTree t where t.source = 'WikiTree' and ifnull(k.WTNameID,'') <> '' and t.matchID = k.WTNameID) as TreeCount,
  '' as MatchLink
from GM_Match m
left join GM_Kit k on k.kit_num = m.kitb
where m.kita = ?
order by m.shared desc", kit);

        // ---- LivingDNA ----

        /// <summary>One row per (kit barcode, match barcode); a later capture updates the stored row.</summary>
        public Task AddOrUpdateLivingDNA_Match(LivingDNA_Matches item) => RunInTransactionGatedAsync(c =>
        {
            var existing = string.IsNullOrEmpty(item.matchBarcode)
                ? c.Query<LivingDNA_Matches>("SELECT * FROM LivingDNA_Matches WHERE barcode = ? AND matchId = ? LIMIT 1", item.barcode, item.matchId).FirstOrDefault()
                : c.Query<LivingDNA_Matches>("SELECT * FROM LivingDNA_Matches WHERE barcode = ? AND matchBarcode = ? LIMIT 1", item.barcode, item.matchBarcode).FirstOrDefault();
            VendorUpsert(c, existing, item);
        });

        // ---- Genomelink ----

        /// <summary>One row per (owner, match user); the detail page's fields fill in the list's row.</summary>
        public Task AddOrUpdateGenomelink_Match(Genomelink_Matches item) => RunInTransactionGatedAsync(c =>
        {
            var existing = c.Query<Genomelink_Matches>("SELECT * FROM Genomelink_Matches WHERE ownerUserId = ? AND userId = ? LIMIT 1",
                item.ownerUserId, item.userId).FirstOrDefault();
            VendorUpsert(c, existing, item);
        });

        /// <summary>One row per (owner, match, shared match).</summary>
        public Task AddOrUpdateGenomelink_ICW(Genomelink_ICW item) => RunInTransactionGatedAsync(c =>
        {
            var existing = c.Query<Genomelink_ICW>("SELECT * FROM Genomelink_ICW WHERE ownerUserId = ? AND matchUserId = ? AND icwUserId = ? LIMIT 1",
                item.ownerUserId, item.matchUserId, item.icwUserId).FirstOrDefault();
            VendorUpsert(c, existing, item);
        });

        /// <summary>
        /// Inserts <paramref name="item"/>, or copies its set values onto the stored row: a null
        /// property keeps the stored value, so a partial capture does not blank the row.
        /// </summary>
        private static void VendorUpsert<T>(SQLiteConnection c, T existing, T item) where T : class
        {
            if (existing == null)
            {
                c.Insert(item);
                return;
            }
            foreach (var p in typeof(T).GetProperties())
            {
                if (p.Name == "Id" || !p.CanWrite) continue;
                var value = p.GetValue(item);
                if (value != null) p.SetValue(existing, value);
            }
            c.Update(existing);
            typeof(T).GetProperty("Id")?.SetValue(item, typeof(T).GetProperty("Id")?.GetValue(existing));
        }

        // ---- MyHeritage ----

        /// <summary>
        /// One row per (testid, matchid). The run dates of the additional-data steps are kept, so
        /// reloading the match list does not make them run again.
        /// </summary>
        public Task AddOrUpdateMH_MatchesBulk(List<MH_Match> matches) => RunInTransactionGatedAsync(c =>
        {
            foreach (var m in matches)
            {
                var existing = c.Query<MH_Match>("SELECT * FROM MH_Match WHERE testid = ? AND matchid = ? LIMIT 1", m.testid, m.matchid).FirstOrDefault();
                if (existing != null)
                {
                    m.Id = existing.Id;
                    m.CreatedDate ??= existing.CreatedDate;
                    m.icwRunDate ??= existing.icwRunDate;
                    m.triagRunDate ??= existing.triagRunDate;
                    m.treeRunDate ??= existing.treeRunDate;
                    m.chromoRunDate ??= existing.chromoRunDate;
                    m.gmUploadDate ??= existing.gmUploadDate;
                    m.GF_Sync ??= existing.GF_Sync;
                    m.notes ??= existing.notes;
                }
                VendorUpsert(c, existing, m);
            }
        });

        /// <summary>Replaces the segments stored between the kit (guid1) and the match (guid2).</summary>
        public Task ReplaceMH_Chromo(string guid1, string guid2, List<MH_Chromo> rows) => RunInTransactionGatedAsync(c =>
        {
            c.Execute("DELETE FROM MH_Chromo WHERE guid1 = ? AND guid2 = ?", guid1, guid2);
            foreach (var row in rows) c.Insert(row);
            c.Execute("UPDATE MH_Match SET chromoRunDate = ? WHERE testid = ? AND matchid = ?", DateTime.Now.ToString("yyyy-MM-dd"), guid1, guid2);
        });

        /// <summary>
        /// Shared matches of one match (id1) of the kit, merged by (id1, id2): MH_ICW has no kit
        /// column, so rows another kit stored for the same match are kept.
        /// </summary>
        public Task AddOrUpdateMH_ICWBulk(string testid, string id1, List<MH_ICW> rows) => RunInTransactionGatedAsync(c =>
        {
            foreach (var r in rows)
            {
                var existing = c.Query<MH_ICW>("SELECT * FROM MH_ICW WHERE id1 = ? AND id2 = ? LIMIT 1", r.id1, r.id2).FirstOrDefault();
                if (existing != null) r.GF_Sync ??= existing.GF_Sync;
                VendorUpsert(c, existing, r);
            }
            c.Execute("UPDATE MH_Match SET icwRunDate = ? WHERE testid = ? AND matchid = ?", DateTime.Now.ToString("yyyy-MM-dd"), testid, id1);
        });

        /// <summary>A MyHeritage kit's matches for the kit pages; the kit may be given as dnakit-… or D-….</summary>
        public Task<List<KSMatch>> GetMHMatchDataForGuid_KS(string kit)
            => dbConnection.QueryAsync<KSMatch>(@"
select m.matchid as Id, m.matchid as MatchId, coalesce(m.name,'') as Name,
  m.totalCM as SharedCM, m.largestCM as LargestCM, m.num_segments as NumberOfSegments,
  '' as ActualRelationship, coalesce(m.estimated_relationship,'') as CompanyRelationship,
  '' as MatchBirthYear, '' as CalculatedRelationship, coalesce(m.tree_url,'') as FamilyTree,
  coalesce(nullif(m.contact,''), m.manager, '') as Contact, coalesce(m.notes,'') as Notes, '' as ChromoBrowser,
  (select count(*) from MH_Tree t where t.treeurl = m.tree_url) as TreeCount,
  coalesce(m.match_detail_url,'') as MatchLink
from MH_Match m
where m.testid = replace(?, 'dnakit-', 'D-')
order by m.totalCM desc", kit);

        // ---- 23andMe ----

        /// <summary>One row per (profile, relative); a later capture updates the stored row.</summary>
        public Task AddOrUpdateMeAnd23W_RelativesBulk(List<MeAnd23W_Relatives> relatives) => RunInTransactionGatedAsync(c =>
        {
            foreach (var r in relatives)
            {
                var existing = c.Query<MeAnd23W_Relatives>("SELECT * FROM MeAnd23W_Relatives WHERE psid = ? AND ehid = ? LIMIT 1", r.psid, r.ehid).FirstOrDefault();
                VendorUpsert(c, existing, r);
            }
        });

        /// <summary>In-common-with pairs, merged by (id1, id2).</summary>
        public Task AddOrUpdateMeAnd23W_ICWBulk(List<MeAnd23W_ICW> rows) => RunInTransactionGatedAsync(c =>
        {
            foreach (var r in rows)
            {
                var existing = c.Query<MeAnd23W_ICW>("SELECT * FROM MeAnd23W_ICW WHERE id1 = ? AND id2 = ? LIMIT 1", r.id1, r.id2).FirstOrDefault();
                VendorUpsert(c, existing, r);
            }
        });

        /// <summary>Replaces the segments stored between the profile (ShareID1) and the relative (ShareID).</summary>
        public Task ReplaceMeAnd23W_Segments(string shareId1, string shareId, List<MeAnd23W_FIANew> rows) => RunInTransactionGatedAsync(c =>
        {
            c.Execute("DELETE FROM MeAnd23W_FIANew WHERE ShareID1 = ? AND ShareID = ?", shareId1, shareId);
            foreach (var row in rows) c.Insert(row);
        });

        /// <summary>Replaces the profile's family tree nodes.</summary>
        public Task ReplaceMeAnd23W_FamilyTree(string psid, List<MeAnd23W_FamilyTree> rows)
            => VendorReplaceForKit("DELETE FROM MeAnd23W_FamilyTree WHERE psid = ?", psid, rows);

        /// <summary>A 23andMe profile's relatives for the kit pages; shared cM from the genome fraction (× 7440).</summary>
        public Task<List<KSMatch>> Get23andMeMatchDataForGuid_KS(string psid)
            => dbConnection.QueryAsync<KSMatch>(@"
select r.ehid as Id, r.ehid as MatchId, coalesce(r.Name,'') as Name,
  round(cast(coalesce(nullif(r.DNAShared,''),'0') as float) * 7440.0, 2) as SharedCM,
  coalesce(mx.cm, 0) as LargestCM,
  cast(coalesce(nullif(r.SegmentsShared,''),'0') as int) as NumberOfSegments,
  '' as ActualRelationship, '' as CompanyRelationship, '' as MatchBirthYear, '' as CalculatedRelationship,
  '' as FamilyTree, '' as Contact, coalesce(r.Notes,'') as Notes, '' as ChromoBrowser, 0 as TreeCount,
  'https://you.23andme.com/profile/' || r.ehid || '/' as MatchLink
from MeAnd23W_Relatives r
left join (select ShareID, max(cast(nullif(GeneticDistance,'') as float)) as cm from MeAnd23W_FIANew
           where ShareID1 = ? group by ShareID) mx on mx.ShareID = r.ehid
where r.psid = ?
order by cast(coalesce(nullif(r.DNAShared,''),'0') as float) desc", psid, psid);
    }
}
