/*
 * Reads the FTDNA_* tables of a gather into vendor-neutral rows, with every query scoped to a kit
 * through eKit1 (or eKitKit for in-common-with rows). Relatives, segments and ICW pairs come from
 * direct queries. Trees come from the optional DGTree and DGIndividual tables in three steps: each
 * match is mapped to one tree, the persons of those trees are loaded in batches, and each tree's
 * pedigree is walked with WalkAhnentafel from its base person. Fingerprint repeats the same
 * scoping, including the two-way tree mapping, in its parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static DNAParse.Gather.GdatPush;
using SQLite;

namespace DNAParse.Gather
{
    /// <summary>FamilyTreeDNA vendor adapter.</summary>
    public sealed class FtdnaVendor : VendorSpec
    {
        /// <summary>Displayed vendor name.</summary>
        public override string Name => "FTDNA";

        /// <summary>Source code of the vendor.</summary>
        public override int SourceCode => 2;

        /// <summary>Tables the vendor's read path requires.</summary>
        protected override string[] RequiredTables => new[] { "FTDNA_Matches2", "FTDNA_Chromo2", "FTDNA_ICW2" };

        /// <inheritdoc />
        public override string Fingerprint(SQLiteConnection gather, string kitKey)
        {
            // Both tree parts are computed only when both DG tables exist; otherwise each is "-".
            bool dg = TableExists(gather, "DGTree") && TableExists(gather, "DGIndividual");
            // The tree scopes use the numbered parameter ?1 twice in one condition, so the single
            // kitKey argument binds both halves of the union.
            return string.Join("|", new[]
            {
                "seg1",
                CountAndMax(gather, "FTDNA_Matches2", "eKit1 = ?", kitKey),
                CountAndMax(gather, "FTDNA_Chromo2", "eKit1 = ?", kitKey),
                CountAndMax(gather, "FTDNA_ICW2", "eKitKit = ?", kitKey),
                // Tree/individual scoping mirrors the read path: trees are joined to
                // FTDNA_Matches2 on the FTDNA treeid or on the MyHeritage match id.
                dg ? CountAndMax(gather, "DGTree", "id in (select dt.id from DGTree dt join FTDNA_Matches2 fm\n   on dt.treeid = replace(fm.familyTreeUrl,'https://tree.familytreedna.com/?sharedView=','') and dt.source = 'FTDNA'\n where fm.eKit1 = ?1 and ifnull(fm.familyTreeUrl,'') <> ''\n union select dt.id from DGTree dt join FTDNA_Matches2 fm on dt.matchID = fm.eKit2 and dt.source = 'MyHeritage'\n where fm.eKit1 = ?1)", kitKey) : "-",
                dg ? CountAndMax(gather, "DGIndividual", "treeid in (select dt.id from DGTree dt join FTDNA_Matches2 fm\n   on dt.treeid = replace(fm.familyTreeUrl,'https://tree.familytreedna.com/?sharedView=','') and dt.source = 'FTDNA'\n where fm.eKit1 = ?1 and ifnull(fm.familyTreeUrl,'') <> ''\n union select dt.id from DGTree dt join FTDNA_Matches2 fm on dt.matchID = fm.eKit2 and dt.source = 'MyHeritage'\n where fm.eKit1 = ?1)", kitKey) : "-",
            });
        }

        /// <inheritdoc />
        public override List<KitInfo> ListKits(SQLiteConnection gather)
        {
            // Kits are the distinct non-blank eKit1 values. No name table is read, so the kit key
            // also serves as the kit name.
            var raw = gather.Query<KitKeyRow>("SELECT DISTINCT eKit1 AS K FROM FTDNA_Matches2 WHERE ifnull(eKit1,'') <> ''");
            return raw.Select(k => new KitInfo { KitKey = k.K ?? "", KitName = k.K ?? "" }).ToList();
        }

        /// <inheritdoc />
        public override List<RelativeRow> ReadRelatives(SQLiteConnection gather, string kitKey)
        {
            // Gender is 'F' only for the listed spellings of Female and 'M' for every other value,
            // including blank. Side is always '?'. Segments is a correlated count per match over
            // the FTDNA_Chromo2 rows with a chromosome above 0. For example, rows on chromosomes
            // 0, 7 and 12 count as 2.
            return gather.Query<RelativeRow>(@"
select fm.eKit2 as RelativeKey, coalesce(fm.Name,'') as RelativeName, '' as ContactName,
  case when lower(coalesce(fm.Female,'')) in ('1','-1','true','yes') then 'F' else 'M' end as Gender,
  '?' as Side, coalesce(fm.Email,'') as Email, coalesce(fm.mtHaplo,'') as MaternalHaplogroup,
  coalesce(fm.yHaplo,'') as PaternalHaplogroup,
  -- totalCMf and longestCentimorgansf are non-nullable decimals in the sqlite-net model, so the
  -- columns are NOT NULL and a row gathered before the float columns were being filled in holds
  -- 0, never NULL. A plain coalesce never reaches the legacy text column, so such a match pushed
  -- as 0 cM. nullif(...,0) makes the fallback reachable (DNA-21).
  cast(coalesce(nullif(fm.totalCMf, 0), fm.totalCM, 0) as float) as SharedCM,
  -- Chromosome 0 rows are not written as segments (see ReadSegments' caller), so they are not counted (#186).
  (select count(*) from FTDNA_Chromo2 fc where fc.eKit1 = fm.eKit1 and fc.eKit2 = fm.eKit2
     and cast(coalesce(fc.chromosome,0) as int) > 0) as Segments,
  cast(coalesce(nullif(fm.longestCentimorgansf, 0), fm.longestCentimorgans, 0) as float) as LongestSegment,
  coalesce(fm.Note,'') as Notes, coalesce(fm.userSurnames,'') as Surnames,
  coalesce(fm.familyTreeUrl,'') as TreeUrl
from FTDNA_Matches2 fm where fm.eKit1 = ?", kitKey);
        }

        /// <inheritdoc />
        public override List<SegmentRow> ReadSegments(SQLiteConnection gather, string kitKey) =>
            gather.Query<SegmentRow>(@"
select fc.eKit2 as Id2, cast(coalesce(fc.chromosome,0) as int) as Chr,
  cast(coalesce(fc.p1,0) as int) as StartPoint, cast(coalesce(fc.p2,0) as int) as EndPoint,
  cast(coalesce(fc.cmfloat,0) as float) as CM, cast(coalesce(fc.snpsI,0) as int) as SNPs
from FTDNA_Chromo2 fc where fc.eKit1 = ?", kitKey);

        /// <inheritdoc />
        public override List<IcwRow> ReadIcws(SQLiteConnection gather, string kitKey) =>
            gather.Query<IcwRow>(@"
select distinct fi.eKitMatch1 as Id1, fi.eKitMatch2 as Id2, 0 as TotalCM, 0 as Segments
from FTDNA_ICW2 fi where fi.eKitKit = ?", kitKey);

        /// <inheritdoc />
        public override List<TreeRow> ReadTrees(SQLiteConnection gather, string kitKey, Action<string> log)
        {
            // The list is returned empty when the DG tables are absent or no match maps to a tree.
            var output = new List<TreeRow>();

            var dg = TableExists(gather, "DGTree") && TableExists(gather, "DGIndividual");
            if (!dg)
                return output;

            // An FTDNA relative links to a DGTree either via the FamilyFinder tree
            // (matched on the FTDNA treeid) or via a MyHeritage tree (matched on the
            // match id).
            var ffTrees = gather.Query<TreeMeta>(@"
select dt.id as TreeKey, fm.eKit2 as RelativeKey, coalesce(dt.basePersonId,'') as RootPersonId
from FTDNA_Matches2 fm
inner join DGTree dt
   on dt.treeid = replace(fm.familyTreeUrl,'https://tree.familytreedna.com/?sharedView=','')
  and dt.source = 'FTDNA'
where fm.eKit1 = ? and ifnull(fm.familyTreeUrl,'') <> ''", kitKey);
            // FamilyFinder claims a match first; unclaimed matches use the newest MyHeritage tree.
            var ffClaimed = new HashSet<string>(ffTrees.Select(t => t.RelativeKey ?? ""), StringComparer.Ordinal);
            // The second query takes max(dt.id) per match. Under SQLite's bare-column rule for
            // max, basePersonId comes from that same newest row. The Where keeps a row only when
            // HashSet.Add succeeds, so matches already mapped through the first query are dropped,
            // and all first-query rows stay ahead in the list.
            ffTrees.AddRange(gather.Query<TreeMeta>(@"
select max(dt.id) as TreeKey, fm.eKit2 as RelativeKey, coalesce(dt.basePersonId,'') as RootPersonId
from FTDNA_Matches2 fm
inner join DGTree dt on dt.matchID = fm.eKit2 and dt.source = 'MyHeritage'
where fm.eKit1 = ?
group by fm.eKit2", kitKey).Where(t => ffClaimed.Add(t.RelativeKey ?? "")));
            if (ffTrees.Count == 0)
                return output;

            // Load only the persons of the trees we need (bounded IN lists), once, and let
            // every relative walk off the same per-tree dictionary.
            var keys = ffTrees.Select(t => t.TreeKey).Distinct().ToList();
            var persons = new List<PersonNodeWithTree>();
            // Tree ids go into the IN list in chunks of 400. For example, 950 trees give three
            // queries of 400, 400 and 150 ids. The ids are ints, so they are written into the SQL
            // text without quoting.
            foreach (var chunk in ChunkKeys(keys, 400))
            {
                var inList = string.Join(",", chunk);
                persons.AddRange(gather.Query<PersonNodeWithTree>($@"
select treeid as TreeKey, personId as PersonId, coalesce(given,'') as GivenName,
       coalesce(surname,'') as Surname, coalesce(birthdate,'') as BirthDateRaw,
       coalesce(birthplace,'') as BirthPlace, coalesce(deathdate,'') as DeathDateRaw,
       coalesce(deathplace,'') as DeathPlace, coalesce(fatherId,'') as FatherId,
       coalesce(motherId,'') as MotherId
from DGIndividual where source in ('FTDNA','MyHeritage') and treeid in ({inList})"));
            }
            // Persons are grouped first by tree, then by PersonId ignoring case. Blank ids are
            // dropped, and within a tree the first row read for an id wins. Keeping trees apart
            // means the same PersonId in two trees cannot mix their walks.
            Dictionary<int, Dictionary<string, PersonNode>> treeNodes = persons
                .GroupBy(p => p.TreeKey)
                .ToDictionary(
                    grp => grp.Key,
                    grp => grp.Where(p => !string.IsNullOrEmpty(p.PersonId))
                        .GroupBy(p => p.PersonId!, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => (PersonNode)g.First(), StringComparer.OrdinalIgnoreCase));

            // Each mapped match walks its own tree from the root person with starting number 1. A
            // tree id with no loaded persons is skipped and adds nothing to the output.
            foreach (var m in ffTrees)
            {
                if (treeNodes.TryGetValue(m.TreeKey, out var nodes))
                    WalkAhnentafel(nodes, m.RootPersonId, 1, m.RelativeKey, output);
            }
            return output;
        }

        /// <summary>
        /// Yields consecutive slices of at most size items, the last possibly shorter. An empty key
        /// list yields no slice, so no query is built with an empty IN list.
        /// </summary>
        private static IEnumerable<List<int>> ChunkKeys(IReadOnlyList<int> items, int size)
        {
            for (int i = 0; i < items.Count; i += size)
                yield return items.Skip(i).Take(size).ToList();
        }

        /// <summary>
        /// Mapping target for the one-column kit query, filled from the alias K.
        /// </summary>
        private sealed class KitKeyRow
        {
            public string? K { get; set; }
        }

        /// <summary>
        /// One match-to-tree mapping. TreeKey is the DGTree row id used to find the tree's persons,
        /// and RootPersonId is the base person the walk starts from, '' when absent.
        /// </summary>
        private sealed class TreeMeta
        {
            public int TreeKey { get; set; }
            public string? RelativeKey { get; set; }
            public string? RootPersonId { get; set; }
        }

        /// <summary>
        /// Carries the tree id alongside each person so one batched query can serve many trees and
        /// be split per tree afterwards.
        /// </summary>
        private sealed class PersonNodeWithTree : PersonNode
        {
            public int TreeKey { get; set; }
        }
    }
}
