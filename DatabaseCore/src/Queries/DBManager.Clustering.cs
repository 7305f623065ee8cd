using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DatabaseCore
{
    /// <summary>A match pair's count of matched segments, for WIC clustering.</summary>
    public class WicIcwSegmentRow
    {
        public string? MatchID { get; set; }
        public string? ICWID { get; set; }
        public int Segments { get; set; }
    }

    /// <summary>A match's Y-DNA and mtDNA haplogroups as the vendor reported them.</summary>
    public class WicHaplogroupRow
    {
        public string? MatchID { get; set; }
        public string? YHaplogroup { get; set; }
        public string? MtHaplogroup { get; set; }
    }

    /// <summary>
    /// The clustering, chromosome-matrix and chromosome-browser reads: each vendor's match, shared
    /// match (ICW), segment and tree tables turned into the CL_*, CMA_* and CB_* shapes for one
    /// kit. The kit id is the kit's query key: Ancestry testGuid, FTDNA eKit1 (the kit's id3),
    /// MyHeritage testid ("D-..."), 23andMe psid, GEDmatch kita, LivingDNA barcode, Genomelink
    /// ownerUserId. Company names are matched ignoring case; an unknown company has no data.
    /// </summary>
    public partial class DBManager
    {
        /// <summary>One vendor's SQL. Each statement takes the kit id as its one parameter (?1).</summary>
        private sealed class ClusterSource
        {
            /// <summary>Match rows (CL_Match columns plus KitKey); {0} is the row filter.</summary>
            public string Matches = "";
            /// <summary>SQL expressions for the kit and match keys of a match row.</summary>
            public string KitColumn = "", MatchColumn = "";
            /// <summary>ICW pairs as stored: MatchID, ICWID, ICWSharedCM, Segments.</summary>
            public string? Icws;
            /// <summary>Segments with the kit: KitID (the match), Chromosome, Start, End, cM, SNPS.</summary>
            public string? Chromos;
            /// <summary>Tree persons of the kit's matches, in CL_Ancestor columns.</summary>
            public string? Ancestors;
            /// <summary>MatchID, YHaplogroup, MtHaplogroup.</summary>
            public string? Haplogroups;
        }

        /// <summary>An ICW pair with the matched-segment count.</summary>
        private sealed class ClusterIcwRow
        {
            public string? MatchID { get; set; }
            public string? ICWID { get; set; }
            public decimal ICWSharedCM { get; set; }
            public int Segments { get; set; }
        }

        /// <summary>A match row with the kit it belongs to.</summary>
        private sealed class ClusterMatchRow : CL_Match
        {
            public string? KitKey { get; set; }
        }

        /// <summary>The CL_Ancestor columns of a tree-person table under alias <paramref name="a"/>.</summary>
        private static string AncestorColumns(string a) =>
            $"{a}.surname as Surname, {a}.given as Given, {a}.birthdate as BirthDate, {a}.birthplace as BirthPlace, " +
            $"{a}.deathdate as DeathDate, {a}.deathplace as DeathPlace, {a}.fatherId as FatherId, {a}.motherId as MotherId, " +
            $"{a}.personId as PersonId, cast(coalesce(nullif({a}.relid,''),'0') as integer) as RelId";

        private static readonly ClusterSource AncestrySource = new ClusterSource
        {
            KitColumn = "mg.testGuid",
            MatchColumn = "mg.matchGuid",
            Matches = @"
select mg.testGuid as KitKey, mg.matchGuid as MatchID,
  coalesce(nullif(mp.matchName,''), mg.matchTestDisplayName) as Name,
  coalesce(nullif(mp.managedName,''), nullif(mp.matchName,''), mg.matchTestAdminDisplayName) as Admin,
  mg.sharedCentimorgans as SharedCM,
  coalesce(nullif(mg.matchTreeId,''), case when ifnull(mt.treeid,'') <> '' then 'https://www.ancestry.com/family-tree/tree/' || mt.treeid || '/family/pedigree' end, '') as TreeURL,
  'https://www.ancestry.com/discoveryui-matches/compare/' || mg.testGuid || '/with/' || mg.matchGuid as MatchURL,
  case when lower(ifnull(mg.matchTreeIsPrivate,'')) in ('true','1') then 'True' else 'False' end as TreePrivate,
  mg.note as Notes,
  coalesce(nullif(mg.sharedSegment,0), md.sharedSegments, 0) as SharedSegments,
  coalesce(mg.longestSegmentCentimorgans,0) as LongestBlock,
  coalesce(mg.matchTreeNodeCount,0) as TreeSize,
  case when lower(ifnull(mg.starred,'')) in ('true','1') then 'True' else 'False' end as Starred,
  case when mg.hasHint = 1 then 'True' else 'False' end as HasHint,
  mg.paternal as Paternal, mg.maternal as Maternal
from Ancestry_matchGroups mg
left join (select matchGuid, max(matchName) as matchName, max(managedName) as managedName
           from Ancestry_MatchProfile group by matchGuid) mp on mp.matchGuid = mg.matchGuid
left join (select testGuid, matchGuid, max(sharedSegments) as sharedSegments
           from Ancestry_matchDetail group by testGuid, matchGuid) md on md.matchGuid = mg.matchGuid and md.testGuid = mg.testGuid
left join (select testGuid, max(treeid) as treeid from Ancestry_TreeData group by testGuid) mt on mt.testGuid = mg.matchGuid
where {0}",
            Icws = @"
select a.matchid as MatchID, a.icwid as ICWID, coalesce(a.sharedCentimorgans,0) as ICWSharedCM,
  coalesce(a.numSharedSegments,0) as Segments
from Ancestry_ICW a
where a.matchid in (select matchGuid from Ancestry_matchGroups where testGuid = ?1)",
            Ancestors = @"
select t.matchid as MatchID, " + AncestorColumns("t") + @"
from Ancestry_matchTrees t
where t.matchid in (select matchGuid from Ancestry_matchGroups where testGuid = ?1)",
        };

        private const string FtdnaTreeUrlPrefix = "'https://tree.familytreedna.com/?sharedView='";

        private static readonly ClusterSource FtdnaSource = new ClusterSource
        {
            KitColumn = "fm.eKit1",
            MatchColumn = "fm.eKit2",
            Matches = @"
select fm.eKit1 as KitKey, fm.eKit2 as MatchID, fm.Name as Name, '' as Admin,
  cast(coalesce(nullif(fm.totalCMf,0), fm.totalCM, 0) as real) as SharedCM,
  coalesce(fm.familyTreeUrl,'') as TreeURL, '' as MatchURL, 'False' as TreePrivate, fm.Note as Notes,
  (select count(*) from FTDNA_Chromo2 fc where fc.eKit1 = fm.eKit1 and fc.eKit2 = fm.eKit2 and fc.chromosome > 0) as SharedSegments,
  cast(coalesce(nullif(fm.longestCentimorgansf,0), fm.longestCentimorgans, 0) as real) as LongestBlock,
  0 as TreeSize, 'False' as Starred, 'False' as HasHint, 0 as Paternal, 0 as Maternal
from FTDNA_Matches2 fm
where {0}",
            Icws = @"
select distinct fi.eKitMatch1 as MatchID, fi.eKitMatch2 as ICWID, 0 as ICWSharedCM, 0 as Segments
from FTDNA_ICW2 fi where fi.eKitKit = ?1",
            Chromos = @"
select fc.eKit2 as KitID, fc.chromosome as Chromosome, fc.p1 as Start, fc.p2 as ""End"", fc.cmfloat as cM, fc.snpsI as SNPS
from FTDNA_Chromo2 fc where fc.eKit1 = ?1 and fc.chromosome > 0",
            // A match's FamilyFinder tree is used when it has one, otherwise its newest MyHeritage tree.
            Ancestors = @"
select fm.eKit2 as MatchID, " + AncestorColumns("di") + @"
from FTDNA_Matches2 fm
inner join DGTree dt on dt.treeid = replace(fm.familyTreeUrl," + FtdnaTreeUrlPrefix + @",'') and dt.source = 'FTDNA'
inner join DGIndividual di on di.treeid = dt.id
where fm.eKit1 = ?1 and ifnull(fm.familyTreeUrl,'') <> ''
union all
select fm.eKit2 as MatchID, " + AncestorColumns("di") + @"
from FTDNA_Matches2 fm
inner join DGTree dt on dt.id = (select max(d2.id) from DGTree d2 where d2.matchID = fm.eKit2 and d2.source = 'MyHeritage')
inner join DGIndividual di on di.treeid = dt.id
where fm.eKit1 = ?1
  and not exists (select 1 from DGTree d3 where d3.source = 'FTDNA' and ifnull(fm.familyTreeUrl,'') <> ''
                  and d3.treeid = replace(fm.familyTreeUrl," + FtdnaTreeUrlPrefix + @",''))",
            Haplogroups = @"
select fm.eKit2 as MatchID, fm.yHaplo as YHaplogroup, fm.mtHaplo as MtHaplogroup
from FTDNA_Matches2 fm where fm.eKit1 = ?1",
        };

        private static readonly ClusterSource MyHeritageSource = new ClusterSource
        {
            KitColumn = "m.testid",
            MatchColumn = "m.matchid",
            Matches = @"
select m.testid as KitKey, m.matchid as MatchID, m.name as Name, coalesce(m.manager,'') as Admin,
  m.totalCM as SharedCM, coalesce(m.tree_url,'') as TreeURL, coalesce(m.match_detail_url,'') as MatchURL,
  'False' as TreePrivate, m.notes as Notes, m.num_segments as SharedSegments,
  coalesce(nullif(m.largestCM,0), (select max(c.cm) from MH_Chromo c where c.guid1 = m.testid and c.guid2 = m.matchid), 0) as LongestBlock,
  m.tree_size as TreeSize, 'False' as Starred, 'False' as HasHint, 0 as Paternal, 0 as Maternal
from MH_Match m
where {0}",
            Icws = @"
select i.id1 as MatchID, i.id2 as ICWID, coalesce(i.totalCM,0) as ICWSharedCM, coalesce(i.triSegments,0) as Segments
from MH_ICW i where i.id1 in (select matchid from MH_Match where testid = ?1)",
            Chromos = @"
select c.guid2 as KitID, c.chromosome as Chromosome, c.start as Start, c.""end"" as ""End"", c.cm as cM, c.snps as SNPS
from MH_Chromo c where c.guid1 = ?1",
            Ancestors = @"
select m.matchid as MatchID, " + AncestorColumns("a") + @"
from MH_Ancestors a
inner join MH_Tree t on a.treeid = t.id
inner join MH_Match m on m.tree_url = t.treeurl
where m.testid = ?1",
        };

        private static readonly ClusterSource TwentyThreeAndMeSource = new ClusterSource
        {
            KitColumn = "r.psid",
            MatchColumn = "r.ehid",
            // DNAShared is a fraction of the genome; 7440 cM is the genome length used throughout.
            Matches = @"
select r.psid as KitKey, r.ehid as MatchID, r.Name as Name, '' as Admin,
  cast(coalesce(nullif(r.DNAShared,''),'0') as real) * 7440.0 as SharedCM,
  '' as TreeURL, '' as MatchURL, 'False' as TreePrivate, r.Notes as Notes,
  cast(coalesce(nullif(r.SegmentsShared,''),'0') as integer) as SharedSegments,
  coalesce((select max(cast(nullif(f.GeneticDistance,'') as real)) from MeAnd23W_FIANew f
            where f.ShareID1 = r.psid and f.ShareID = r.ehid), 0) as LongestBlock,
  0 as TreeSize, 'False' as Starred, 'False' as HasHint, 0 as Paternal, 0 as Maternal
from MeAnd23W_Relatives r
where {0}",
            Icws = @"
select i.id1 as MatchID, i.id2 as ICWID, coalesce(i.totalCM, i.percent_shared * 7440.0, 0) as ICWSharedCM, 0 as Segments
from MeAnd23W_ICW i where i.id1 in (select ehid from MeAnd23W_Relatives where psid = ?1)",
            Chromos = @"
select f.ShareID as KitID,
  cast(coalesce(nullif(f.Chromosome,''),'0') as integer) as Chromosome,
  cast(coalesce(nullif(f.StartPoint,''),'0') as real) as Start,
  cast(coalesce(nullif(f.EndPoint,''),'0') as real) as ""End"",
  cast(coalesce(nullif(f.GeneticDistance,''),'0') as real) as cM,
  cast(coalesce(nullif(f.SNPs,''),'0') as real) as SNPS
from MeAnd23W_FIANew f where f.ShareID1 = ?1",
            Haplogroups = @"
select r.ehid as MatchID, r.PaternalHaplogroup as YHaplogroup, r.MaternalHaplogroup as MtHaplogroup
from MeAnd23W_Relatives r where r.psid = ?1",
        };

        private static readonly ClusterSource GedmatchSource = new ClusterSource
        {
            KitColumn = "m.kita",
            MatchColumn = "m.kitb",
            Matches = @"
select m.kita as KitKey, m.kitb as MatchID,
  coalesce((select max(k.name) from GM_Kit k where k.kit_num = m.kitb), m.kitb) as Name, '' as Admin,
  m.shared as SharedCM,
  coalesce((select 'https://www.wikitree.com/wiki/' || max(k.WTNameID) from GM_Kit k
            where k.kit_num = m.kitb and ifnull(k.WTNameID,'') <> ''), '') as TreeURL,
  '' as MatchURL, 'False' as TreePrivate, '' as Notes,
  (select count(*) from GM_Segment s where s.kita = m.kita and s.kitb = m.kitb) as SharedSegments,
  m.largest as LongestBlock, 0 as TreeSize, 'False' as Starred, 'False' as HasHint, 0 as Paternal, 0 as Maternal
from GM_Match m
where {0}",
            // GM_ICW rows are pairs of matches; both ends must be matches of the kit.
            Icws = @"
select distinct gi.kita as MatchID, gi.kitb as ICWID, coalesce(gi.totalCM,0) as ICWSharedCM, 0 as Segments
from GM_ICW gi
where gi.kita in (select kitb from GM_Match where kita = ?1)
  and gi.kitb in (select kitb from GM_Match where kita = ?1)",
            Chromos = @"
select distinct s.kitb as KitID, s.chromosome as Chromosome, s.p1 as Start, s.p2 as ""End"", s.cm as cM, s.snps as SNPS
from GM_Segment s where s.kita = ?1",
            Ancestors = @"
select gm.kitb as MatchID, " + AncestorColumns("di") + @"
from GM_Match gm
inner join DGTree dt on dt.source = 'WikiTree'
  and dt.matchID in (select gk.WTNameID from GM_Kit gk where gk.kit_num = gm.kitb)
inner join DGIndividual di on di.treeid = dt.Id and di.source = 'WikiTree'
where gm.kita = ?1",
            Haplogroups = @"
select m.kitb as MatchID, max(k.YHaplo) as YHaplogroup, max(k.mtHaplo) as MtHaplogroup
from GM_Match m inner join GM_Kit k on k.kit_num = m.kitb
where m.kita = ?1 group by m.kitb",
        };

        private static readonly ClusterSource LivingDnaSource = new ClusterSource
        {
            KitColumn = "m.barcode",
            MatchColumn = "m.matchBarcode",
            Matches = @"
select m.barcode as KitKey, m.matchBarcode as MatchID, m.Name as Name, '' as Admin,
  coalesce(m.dnaShared,0) as SharedCM, '' as TreeURL,
  'https://my.livingdna.com/family-matching/profile/' || m.matchBarcode as MatchURL,
  'False' as TreePrivate, '' as Notes, coalesce(m.segmentCount,0) as SharedSegments,
  coalesce(m.sharedSegment,0) as LongestBlock, 0 as TreeSize, 'False' as Starred, 'False' as HasHint,
  0 as Paternal, 0 as Maternal
from LivingDNA_Matches m
where ifnull(m.matchBarcode,'') <> '' and {0}",
            Chromos = @"
select m.matchBarcode as KitID, s.chromosome as Chromosome, s.bpStart as Start, s.bpStop as ""End"",
  coalesce(s.cmStop,0) - coalesce(s.cmStart,0) as cM, 0 as SNPS
from LivingDNA_Segments s inner join LivingDNA_Matches m on m.rel_id = s.rel_id
where m.barcode = ?1 and ifnull(m.matchBarcode,'') <> ''",
            Haplogroups = @"
select m.matchBarcode as MatchID, m.yHaplogroup as YHaplogroup, m.mtHaplogroup as MtHaplogroup
from LivingDNA_Matches m where m.barcode = ?1 and ifnull(m.matchBarcode,'') <> ''",
        };

        private static readonly ClusterSource GenomelinkSource = new ClusterSource
        {
            KitColumn = "g.ownerUserId",
            MatchColumn = "g.userId",
            Matches = @"
select cast(g.ownerUserId as text) as KitKey, cast(g.userId as text) as MatchID, g.Name as Name, '' as Admin,
  coalesce(g.sharedCM,0) as SharedCM, '' as TreeURL, '' as MatchURL, 'False' as TreePrivate, '' as Notes,
  0 as SharedSegments, 0 as LongestBlock, 0 as TreeSize, 'False' as Starred, 'False' as HasHint,
  0 as Paternal, 0 as Maternal
from Genomelink_Matches g
where g.userId is not null and {0}",
            Icws = @"
select cast(g.matchUserId as text) as MatchID, cast(g.icwUserId as text) as ICWID, coalesce(g.sharedCM,0) as ICWSharedCM, 0 as Segments
from Genomelink_ICW g where g.ownerUserId = ?1 and g.icwUserId is not null",
        };

        private static ClusterSource? SourceFor(string company)
        {
            switch ((company ?? "").Replace(" ", "").ToLowerInvariant())
            {
                case "ancestry": return AncestrySource;
                case "ftdna":
                case "familytreedna": return FtdnaSource;
                case "myheritage": return MyHeritageSource;
                case "23andme":
                case "meand23": return TwentyThreeAndMeSource;
                case "gedmatch": return GedmatchSource;
                case "livingdna": return LivingDnaSource;
                case "genomelink": return GenomelinkSource;
                default: return null;
            }
        }

        /// <summary>All of a kit's matches (first row per match id kept).</summary>
        private async Task<List<ClusterMatchRow>> ClusterMatchesForKit(ClusterSource source, string kitId)
        {
            var rows = await dbConnection.QueryAsync<ClusterMatchRow>(
                string.Format(source.Matches, source.KitColumn + " = ?1"), kitId);
            var seen = new HashSet<string>();
            return rows.Where(r => r.MatchID != null && seen.Add(r.MatchID)).ToList();
        }

        /// <summary>
        /// The surnames of a filter such as <c>Smith, Jones</c> or the quoted list
        /// <c>'smith','o''neil'</c>, lower-cased.
        /// </summary>
        private static HashSet<string> ParseSurnameFilter(string surnameFilter)
        {
            var names = new HashSet<string>();
            foreach (var part in (surnameFilter ?? "").Split(','))
            {
                var name = part.Trim();
                if (name.Length >= 2 && name[0] == '\'' && name[name.Length - 1] == '\'')
                    name = name.Substring(1, name.Length - 2).Replace("''", "'");
                name = name.Trim().ToLowerInvariant();
                if (name.Length > 0) names.Add(name);
            }
            return names;
        }

        private async Task<List<CL_Ancestor>> ClusterAncestorsForKit(ClusterSource source, string kitId)
        {
            return source.Ancestors == null
                ? new List<CL_Ancestor>()
                : await dbConnection.QueryAsync<CL_Ancestor>(source.Ancestors, kitId);
        }

        /// <summary>
        /// The kit's matches with shared cM in [minCm, maxCm]. A non-empty surname filter keeps
        /// only matches whose tree holds a person with one of the surnames.
        /// </summary>
        public async Task<List<CL_Match>> GetCLMatch(string kitId, string company, decimal minCm, decimal maxCm, string surnameFilter)
        {
            var source = SourceFor(company);
            if (source == null) return new List<CL_Match>();
            var matches = (await ClusterMatchesForKit(source, kitId))
                .Where(m => m.SharedCM >= minCm && m.SharedCM <= maxCm)
                .ToList<CL_Match>();

            var surnames = ParseSurnameFilter(surnameFilter);
            if (surnames.Count > 0)
            {
                var withSurname = new HashSet<string>((await ClusterAncestorsForKit(source, kitId))
                    .Where(a => a.MatchID != null && surnames.Contains((a.Surname ?? "").Trim().ToLowerInvariant()))
                    .Select(a => a.MatchID!));
                matches = matches.Where(m => withSurname.Contains(m.MatchID!)).ToList();
            }
            foreach (var m in matches) m.BuildAdminName();
            return matches;
        }

        /// <summary>
        /// Tree persons of the kit's matches in [minCm, maxCm] (of the matches GetCLMatch returns
        /// for the same filter).
        /// </summary>
        public async Task<List<CL_Ancestor>> GetCLAncestor(string kitId, string company, decimal minCm, decimal maxCm, string surnameFilter)
        {
            var source = SourceFor(company);
            if (source == null || source.Ancestors == null) return new List<CL_Ancestor>();
            var matchIds = new HashSet<string>((await GetCLMatch(kitId, company, minCm, maxCm, surnameFilter)).Select(m => m.MatchID!));
            return (await ClusterAncestorsForKit(source, kitId))
                .Where(a => a.MatchID != null && matchIds.Contains(a.MatchID))
                .ToList();
        }

        /// <summary>
        /// The kit's shared-match pairs, each stored pair also read the other way round when that
        /// direction is not stored itself; a pair is kept when its first match (MatchID) is a
        /// match of the kit inside [minCm, maxCm]. With <paramref name="bothInRange"/> the
        /// second match must be one too.
        /// </summary>
        private async Task<List<ClusterIcwRow>> ClusterIcwsInRange(ClusterSource source, string kitId, decimal minCm, decimal maxCm, bool bothInRange)
        {
            if (source.Icws == null) return new List<ClusterIcwRow>();
            var cmById = (await ClusterMatchesForKit(source, kitId)).ToDictionary(m => m.MatchID!, m => m.SharedCM);
            bool InRange(string? id) => id != null && cmById.TryGetValue(id, out var cm) && cm >= minCm && cm <= maxCm;

            var stored = await dbConnection.QueryAsync<ClusterIcwRow>(source.Icws, kitId);
            var storedPairs = new HashSet<(string?, string?)>(stored.Select(r => (r.MatchID, r.ICWID)));
            var result = new List<ClusterIcwRow>();
            foreach (var r in stored)
            {
                if (InRange(r.MatchID) && (!bothInRange || InRange(r.ICWID)))
                    result.Add(r);
            }
            foreach (var r in stored)
            {
                if (!storedPairs.Contains((r.ICWID, r.MatchID)) && InRange(r.ICWID) && (!bothInRange || InRange(r.MatchID)))
                    result.Add(new ClusterIcwRow { MatchID = r.ICWID, ICWID = r.MatchID, ICWSharedCM = r.ICWSharedCM, Segments = r.Segments });
            }
            return result;
        }

        /// <summary>Shared-match pairs whose first match is in [minCm, maxCm].</summary>
        public async Task<List<CL_ICW>> GetCLICW(string kitId, decimal minCm, decimal maxCm, string company)
        {
            var source = SourceFor(company);
            if (source == null) return new List<CL_ICW>();
            return (await ClusterIcwsInRange(source, kitId, minCm, maxCm, false))
                .Select(r => new CL_ICW { MatchID = r.MatchID, ICWID = r.ICWID, ICWSharedCM = r.ICWSharedCM })
                .ToList();
        }

        /// <summary>Shared-match pairs whose two matches are both in [minCm, maxCm]; SharedCM is null when unknown.</summary>
        public async Task<List<CMA_ICW>> GetCMAICW(string kitId, decimal minCm, decimal maxCm, string company)
        {
            var source = SourceFor(company);
            if (source == null) return new List<CMA_ICW>();
            return (await ClusterIcwsInRange(source, kitId, minCm, maxCm, true))
                .Select(r => new CMA_ICW { MatchID = r.MatchID, ICWID = r.ICWID, SharedCM = r.ICWSharedCM > 0 ? r.ICWSharedCM : null })
                .ToList();
        }

        /// <summary>Whether the kit has any shared-match pair stored, whatever the cM.</summary>
        public async Task<bool> HasAnyCLICW(string kitId, string company)
        {
            var source = SourceFor(company);
            if (source?.Icws == null) return false;
            return await dbConnection.ExecuteScalarAsync<int>("select exists(" + source.Icws + ")", kitId) == 1;
        }

        /// <summary>The same check as <see cref="HasAnyCLICW"/>, for the chromosome-matrix page.</summary>
        public Task<bool> HasAnyCMAICW(string kitId, string company) => HasAnyCLICW(kitId, company);

        /// <summary>All of the kit's matches (the caller filters by cM).</summary>
        public async Task<List<CMA_Match>> GetCMAMatch(string kitId, string company)
        {
            var source = SourceFor(company);
            if (source == null) return new List<CMA_Match>();
            var result = (await ClusterMatchesForKit(source, kitId)).Select(m => new CMA_Match
            {
                MatchID = m.MatchID,
                Name = m.Name,
                SharedCM = m.SharedCM,
                TreeURL = m.TreeURL,
                MatchURL = m.MatchURL,
                TreePrivate = m.TreePrivate,
                Admin = m.Admin,
            }).ToList();
            foreach (var m in result) m.BuildAdminName();
            return result;
        }

        /// <summary>
        /// Segments the kit shares with its matches in [minCm, maxCm]; KitID is the match's id.
        /// Vendors without segment data give none.
        /// </summary>
        public async Task<List<CMA_Chromo>> GetCMAChromo(string kitId, string company, decimal minCm, decimal maxCm)
        {
            var source = SourceFor(company);
            if (source?.Chromos == null) return new List<CMA_Chromo>();
            var inRange = new HashSet<string>((await ClusterMatchesForKit(source, kitId))
                .Where(m => m.SharedCM >= minCm && m.SharedCM <= maxCm)
                .Select(m => m.MatchID!));
            return (await dbConnection.QueryAsync<CMA_Chromo>(source.Chromos, kitId))
                .Where(c => c.KitID != null && inRange.Contains(c.KitID))
                .ToList();
        }

        /// <summary>Matched-segment counts of the kit's shared-match pairs, as stored.</summary>
        public async Task<List<WicIcwSegmentRow>> GetWicIcwSegments(string kitId, string company)
        {
            var source = SourceFor(company);
            if (source?.Icws == null) return new List<WicIcwSegmentRow>();
            return (await dbConnection.QueryAsync<ClusterIcwRow>(source.Icws, kitId))
                .Where(r => r.Segments > 0)
                .Select(r => new WicIcwSegmentRow { MatchID = r.MatchID, ICWID = r.ICWID, Segments = r.Segments })
                .ToList();
        }

        /// <summary>The haplogroups the vendor reports for the kit's matches (raw; may be blank).</summary>
        public async Task<List<WicHaplogroupRow>> GetWicHaplogroups(string kitId, string company)
        {
            var source = SourceFor(company);
            if (source?.Haplogroups == null) return new List<WicHaplogroupRow>();
            return await dbConnection.QueryAsync<WicHaplogroupRow>(source.Haplogroups, kitId);
        }

        /// <summary>
        /// The given matches (by the vendor's match id) with the segments each shares with its
        /// kit, for the chromosome browser. A match listed under several kits comes once per kit.
        /// </summary>
        public async Task<List<CB_Match>> GetCBMatches(string company, List<string> matchIds)
        {
            var result = new List<CB_Match>();
            var source = SourceFor(company);
            var ids = (matchIds ?? new List<string>()).Where(i => !string.IsNullOrEmpty(i)).Distinct().ToList();
            if (source == null || ids.Count == 0) return result;

            var placeholders = string.Join(",", ids.Select((_, i) => "?" + (i + 1)));
            var rows = await dbConnection.QueryAsync<ClusterMatchRow>(
                string.Format(source.Matches, source.MatchColumn + " in (" + placeholders + ")"), ids.Cast<object>().ToArray());

            var segmentsByKit = new Dictionary<string, List<CMA_Chromo>>();
            foreach (var row in rows.GroupBy(r => (r.KitKey, r.MatchID)).Select(g => g.First()))
            {
                var chromo = new List<CB_Chromo>();
                if (source.Chromos != null && row.KitKey != null)
                {
                    if (!segmentsByKit.TryGetValue(row.KitKey, out var kitSegments))
                        segmentsByKit[row.KitKey] = kitSegments = await dbConnection.QueryAsync<CMA_Chromo>(source.Chromos, row.KitKey);
                    chromo = kitSegments.Where(c => c.KitID == row.MatchID)
                        .OrderBy(c => c.Chromosome).ThenBy(c => c.Start)
                        .Select(c => new CB_Chromo
                        {
                            Chromosome = c.Chromosome,
                            Start = (float)c.Start,
                            End = (float)c.End,
                            cM = (float)c.cM,
                            SNPs = (float)c.SNPS,
                        }).ToList();
                }
                result.Add(new CB_Match
                {
                    KitID = row.MatchID,
                    Name = row.Name,
                    SharedcM = (float)row.SharedCM,
                    TreeURL = row.TreeURL,
                    MatchURL = row.MatchURL,
                    Admin = row.Admin,
                    Chromo = chromo,
                });
            }
            return result;
        }
    }
}
