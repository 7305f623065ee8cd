/*
 * Writes one set of CSV files for a single kit from the local database. RunForKit awaits
 * dbman.StartDB, normalizes the company text and hands off to one per-vendor extractor. Each
 * extractor builds SQL with the kit value quoted by Sql and passes it to shared writers
 * (WriteRelatives, WriteIcws, WriteSegments). Those writers run the query through
 * dbman.GdatQueryAsync, map the result columns onto the private row classes, and write a header
 * plus one CSV line per row to a path built by OutPath. Tree files come either from
 * AncestryPedigree.Resolve or from WalkAhnentafel over parent ids. Progress is reported before
 * each step, and the list of written paths comes back in step order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;

namespace DNAParse
{
    // Writes one .gdat CSV bundle per company (and platform, where the vendor has two)
    // from a single imported test.
    public class GdatExtract : GatherBase
    {
        /// <summary>
        /// WriteRelatives writes its 18 fields in this same order. The header text is written
        /// exactly as it stands here.
        /// </summary>
        private const string RelativeHeader = "Profile Key,Relative Key,Relative Name,Contact Name,Gender,Side,Email,Maternal Halogroup,Paternal_Halogroup,Shared cMs,Segments,Longest Segment,Family Tree URL,Profile URL,Notes,Hertiage,Family Locations,Surnames";
        /// <summary>
        /// The five columns match the field order written by WriteIcws.
        /// </summary>
        private const string IcwHeader = "Relative Key 1,Relative Key 2,Total cMs,Segments,Largest Segment";
        /// <summary>
        /// The seven columns match the field order written by WriteSegments.
        /// </summary>
        private const string SegmentHeader = "Relative Key 1,Relative Key 2,Chr,Start Point,End Point,cMs,SNPs";
        /// <summary>
        /// Birth Year and Death Year hold the result of ExtractYear, which writes 0 when no year is
        /// found. Seq is the Ahnentafel number from WalkAhnentafel, or the parsed relid for
        /// Ancestry.
        /// </summary>
        private const string TreeHeader = "RelativeKey,Seq,Name,GivenName,Surname,Birth Year,Birth Place,Death Year,Death Place";

        /// <summary>
        /// Passes all three arguments unchanged to GatherBase. dbman and ExportDir, used throughout
        /// this class, come from that base.
        /// </summary>
        public GdatExtract(string exportDir, string dbName, string token) : base(exportDir, dbName, token)
        {
        }

        public GdatExtract()
        {
        }

        /// <summary>
        /// kitIdentifier is only spliced into SQL filters, and kitName is only used to build file
        /// names. The returned list holds the path of every file written, in the order the steps
        /// ran.
        /// </summary>
        public async Task<List<string>> RunForKit(string company, string kitIdentifier, string kitName,
            CancellationToken token, IProgress<ProgressClass>? progress = null)
        {
            // StartDB is awaited before the switch, so it also runs when the company turns out to
            // be unsupported.
            await dbman.StartDB();

            // Matching ignores surrounding spaces, inner spaces and case, so " My Heritage "
            // selects the myheritage branch. A null company becomes empty, reaches the default
            // case and throws with the original value in the message.
            switch ((company ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", ""))
            {
                case "ancestry":
                    return await ExtractAncestry(kitIdentifier, kitName, token, progress);
                case "ftdna":
                    return await ExtractFtdna(kitIdentifier, kitName, token, progress);
                // Both spellings lead to the same extractor.
                case "23andme":
                case "meand23":
                    return await Extract23andMe(kitIdentifier, kitName, token, progress);
                case "myheritage":
                    return await ExtractMyHeritage(kitIdentifier, kitName, token, progress);
                case "gedmatch":
                    return await ExtractGedmatch(kitIdentifier, kitName, token, progress);
                default:
                    throw new NotSupportedException($"GDAT extract is not supported for company '{company}'.");
            }
        }

        /// <summary>
        /// Writes three files (relatives, ICWs, trees), all with the file label "Other" rather than
        /// a vendor label.
        /// </summary>
        private async Task<List<string>> ExtractAncestry(string kit, string kitName, CancellationToken token,
            IProgress<ProgressClass>? progress)
        {
            var written = new List<string>();
            // k is the kit wrapped in single quotes with any inner quotes doubled, ready to splice
            // into the filters below.
            var k = Sql(kit);

            Report(progress, "Ancestry relatives", 1, 3);
            var relativesSql = AncestryRelativesSql(kit);
            written.Add(await WriteRelatives(relativesSql, kitName, "Other", token));

            Report(progress, "Ancestry ICWs", 2, 3);
            // The subquery keeps only ICW rows whose first match belongs to this test. Null cM and
            // segment counts become 0, and LargestSegment is always 0.
            var icwSql = "select a.matchid as Id1,\n                         a.icwid as Id2,\n                         cast(coalesce(a.sharedCentimorgans,0) as float) as TotalCM,\n                         cast(coalesce(a.numSharedSegments,0) as int) as Segments,\n                         0 as LargestSegment\n                  from Ancestry_ICW a\n                  where a.matchid in (select matchGuid from Ancestry_matchGroups where testGuid = " + k + ")";
            written.Add(await WriteIcws(icwSql, kitName, "Other", token));

            Report(progress, "Ancestry trees", 3, 3);
            var treeRowsSql = "select t.* from Ancestry_matchTrees t\n                      where t.matchid in (select matchGuid from Ancestry_matchGroups where testGuid = " + k + ")";
            // The raw tree rows are passed through AncestryPedigree.Resolve, and the fields of its
            // output are mapped into TreeRow below.
            var rawTrees = await dbman.GdatQueryAsync<Ancestry_matchTrees>(treeRowsSql);
            var rows = AncestryPedigree.Resolve(rawTrees)
                .Select(t =>
                {
                    // When relid is null or not an integer, TryParse leaves seq at 0, but the row
                    // is still written.
                    int.TryParse(t.relid?.Trim(), out var seq);
                    return new TreeRow
                    {
                        RelativeKey = t.matchid,
                        Seq = seq,
                        Name = $"{t.given} {t.surname}".Trim(),
                        GivenName = t.given ?? string.Empty,
                        Surname = t.surname ?? string.Empty,
                        BirthDateRaw = t.birthdate ?? string.Empty,
                        BirthPlace = t.birthplace ?? string.Empty,
                        DeathDateRaw = t.deathdate ?? string.Empty,
                        DeathPlace = t.deathplace ?? string.Empty
                    };
                })
                .ToList();
            // The tree file is written synchronously once all rows are built, and its path is
            // added last.
            var treePath = OutPath(kitName, "Other", "Trees");
            WriteTreeFile(rows, treePath, token);
            written.Add(treePath);

            return written;
        }

        /// <summary>
        /// Column aliases match the RelativeRow property names. Left joins keep matches that have
        /// no profile, detail or tree row. nullif turns empty strings into null so coalesce falls
        /// through to the next source. Side is P when paternal is 1, otherwise M when maternal is
        /// 1, otherwise ?, so paternal wins when both flags are set. When TreeId is empty,
        /// concatenating with null gives null, and the tree URL falls back to an empty string. The
        /// profile URL falls back the same way.
        /// </summary>
        internal static string AncestryRelativesSql(string kit)
        {
            return "select mg.testGuid as ProfileKey,\n                         mg.matchGuid as RelativeKey,\n                         coalesce(nullif(mp.matchName,''), mg.matchTestDisplayName) as RelativeName,\n                         coalesce(nullif(mp.managedName,''), nullif(mp.matchName,''), mg.matchTestAdminDisplayName) as ContactName,\n                         upper(substr(coalesce(nullif(mp.displayGender,''), mg.subjectGender),1,1)) as Gender,\n                         case when mg.paternal = 1 then 'P' when mg.maternal = 1 then 'M' else '?' end as Side,\n                         '' as Email,\n                         '' as MaternalHaplogroup,\n                         '' as PaternalHaplogroup,\n                         cast(coalesce(mg.sharedCentimorgans,0) as float) as SharedCM,\n                         cast(coalesce(mg.sharedSegment,0) as int) as Segments,\n                         cast(coalesce(mg.longestSegmentCentimorgans,0) as float) as LongestSegment,\n                         coalesce(nullif(mg.matchTreeId,''),\n                                  'https://www.ancestry.com/family-tree/tree/' || nullif(td.TreeId,'') || '/family/pedigree',\n                                  '') as FamilyTreeUrl,\n                         coalesce('https://www.ancestry.com/account/profile/' ||\n                                  coalesce(nullif(mp.managedUcdmid,''), nullif(md.matchTestAdminUcdmId,'')),\n                                  '') as ProfileUrl,\n                         coalesce(mg.note,'') as Notes,\n                         '' as Heritage,\n                         '' as FamilyLocations,\n                         '' as Surnames\n                  from Ancestry_matchGroups mg\n                  left join Ancestry_MatchProfile mp on mp.matchGuid = mg.matchGuid\n                  left join Ancestry_matchDetail md on md.matchGuid = mg.matchGuid and md.testGuid = mg.testGuid\n                  left join Ancestry_TreeData td on td.TestGuid = mg.matchGuid\n                  where mg.testGuid = " + Sql(kit);
        }

        /// <summary>
        /// Writes four files under the label FTDNA: relatives, segments, ICWs and trees.
        /// </summary>
        private async Task<List<string>> ExtractFtdna(string kit, string kitName, CancellationToken token,
            IProgress<ProgressClass>? progress)
        {
            var written = new List<string>();
            var k = Sql(kit);

            Report(progress, "FTDNA relatives", 1, 4);
            // Gender is F only when Female, lowercased, is 1, -1, true or yes. Any other value,
            // including empty, gives M. Segments is always 0.
            var relativesSql = "select fm.eKit1 as ProfileKey, fm.eKit2 as RelativeKey, coalesce(fm.Name,'') as RelativeName,\n                         '' as ContactName,\n                         case when lower(coalesce(fm.Female,'')) in ('1','-1','true','yes') then 'F' else 'M' end as Gender,\n                         '?' as Side, coalesce(fm.Email,'') as Email,\n                         coalesce(fm.mtHaplo,'') as MaternalHaplogroup, coalesce(fm.yHaplo,'') as PaternalHaplogroup,\n                         -- nullif(...,0) so a legacy row whose NOT NULL float column is 0 still\n                         -- falls through to the legacy text column, instead of extracting as\n                         -- 0 cM (DNA-21; same shape as FtdnaVendor.ReadRelatives).\n                         cast(coalesce(nullif(fm.totalCMf, 0), fm.totalCM, 0) as float) as SharedCM, 0 as Segments,\n                         cast(coalesce(nullif(fm.longestCentimorgansf, 0), fm.longestCentimorgans, 0) as float) as LongestSegment,\n                         coalesce(fm.familyTreeUrl,'') as FamilyTreeUrl, '' as ProfileUrl, coalesce(fm.Note,'') as Notes,\n                         '' as Heritage, '' as FamilyLocations, coalesce(fm.userSurnames,'') as Surnames\n                  from FTDNA_Matches2 fm where fm.eKit1 = " + k;
            written.Add(await WriteRelatives(relativesSql, kitName, "FTDNA", token));

            Report(progress, "FTDNA segments", 2, 4);
            // A null chromosome becomes 0, and WriteSegments then drops that row.
            var segmentsSql = "select fc.eKit1 as Id1, fc.eKit2 as Id2, cast(coalesce(fc.chromosome,0) as int) as Chr,\n                         cast(coalesce(fc.p1,0) as int) as StartPoint, cast(coalesce(fc.p2,0) as int) as EndPoint,\n                         cast(coalesce(fc.cmfloat,0) as float) as CM, cast(coalesce(fc.snpsI,0) as int) as SNPs\n                  from FTDNA_Chromo2 fc where fc.eKit1 = " + k;
            written.Add(await WriteSegments(segmentsSql, kitName, "FTDNA", token));

            Report(progress, "FTDNA ICWs", 3, 4);
            // distinct removes repeated pairs. All cM and segment values are 0 because only the
            // pairing is exported.
            var icwSql = "select distinct fi.eKitMatch1 as Id1, fi.eKitMatch2 as Id2,\n                         0 as TotalCM, 0 as Segments, 0 as LargestSegment\n                  from FTDNA_ICW2 fi where fi.eKitKit = " + k;
            written.Add(await WriteIcws(icwSql, kitName, "FTDNA", token));

            Report(progress, "FTDNA trees", 4, 4);
            // Trees are built separately because they need a graph walk over DGIndividual rather
            // than one flat query.
            written.Add(await WriteFtdnaTrees(kit, kitName, token));

            return written;
        }
        /// <summary>
        /// Writes three files under the label 23andMe: relatives, segments and ICWs. This branch
        /// writes no tree file.
        /// </summary>
        private async Task<List<string>> Extract23andMe(string kit, string kitName, CancellationToken token,
            IProgress<ProgressClass>? progress)
        {
            var written = new List<string>();
            var k = Sql(kit);

            Report(progress, "23andMe relatives", 1, 3);
            // Blank DNAShared becomes '0' before the cast, and the value is multiplied by 7440.0,
            // so '0.01' gives 74.4 in SharedCM. ProfileUrl carries the raw psid value.
            // LongestSegment is always 0.
            var relativesSql = "select r.psid as ProfileKey, r.ehid as RelativeKey, coalesce(r.Name,'') as RelativeName,\n                         '' as ContactName, upper(substr(coalesce(r.Sex,''),1,1)) as Gender, '?' as Side, '' as Email,\n                         coalesce(r.MaternalHaplogroup,'') as MaternalHaplogroup,\n                         coalesce(r.PaternalHaplogroup,'') as PaternalHaplogroup,\n                         (cast(coalesce(nullif(r.DNAShared,''),'0') as float) * 7440.0) as SharedCM,\n                         cast(coalesce(nullif(r.SegmentsShared,''),'0') as int) as Segments,\n                         0 as LongestSegment,\n                         '' as FamilyTreeUrl, r.psid as ProfileUrl, coalesce(r.Notes,'') as Notes,\n                         coalesce(r.Ancestry,'') as Heritage, coalesce(r.FamilyLocations,'') as FamilyLocations,\n                         coalesce(r.FamilySurnames,'') as Surnames\n                  from MeAnd23W_Relatives r where r.psid = " + k;
            written.Add(await WriteRelatives(relativesSql, kitName, "23andMe", token));

            Report(progress, "23andMe segments", 2, 3);
            // Each text column is mapped from blank to '0' before its numeric cast, so empty
            // fields export as 0. A row whose chromosome ends up as 0 is skipped by WriteSegments.
            var segmentsSql = "select f.ShareID1 as Id1, f.ShareID as Id2,\n                         cast(coalesce(nullif(f.Chromosome,''),'0') as int) as Chr,\n                         cast(coalesce(nullif(f.StartPoint,''),'0') as int) as StartPoint,\n                         cast(coalesce(nullif(f.EndPoint,''),'0') as int) as EndPoint,\n                         cast(coalesce(nullif(f.GeneticDistance,''),'0') as float) as CM,\n                         cast(coalesce(nullif(f.SNPs,''),'0') as int) as SNPs\n                  from MeAnd23W_FIANew f where f.ShareID1 = " + k;
            written.Add(await WriteSegments(segmentsSql, kitName, "23andMe", token));

            Report(progress, "23andMe ICWs", 3, 3);
            // totalCM is used when present, otherwise percent_shared times 7440, otherwise 0. Only
            // rows whose id1 is a relative of this profile are kept.
            var icwSql = "select i.id1 as Id1, i.id2 as Id2, cast(coalesce(i.totalCM, i.percent_shared * 7440, 0) as float) as TotalCM,\n                         0 as Segments, 0 as LargestSegment\n                  from MeAnd23W_ICW i\n                  where i.id1 in (select ehid from MeAnd23W_Relatives where psid = " + k + ")";
            written.Add(await WriteIcws(icwSql, kitName, "23andMe", token));

            return written;
        }

        /// <summary>
        /// Writes four files under the label MyHeritage: relatives, segments, ICWs and trees.
        /// </summary>
        private async Task<List<string>> ExtractMyHeritage(string kit, string kitName, CancellationToken token,
            IProgress<ProgressClass>? progress)
        {
            var written = new List<string>();
            var k = Sql(kit);

            Report(progress, "MyHeritage relatives", 1, 4);
            // The manager column fills ContactName. Side is always ? and the haplogroups are
            // always blank.
            var relativesSql = "select m.testid as ProfileKey, m.matchid as RelativeKey, coalesce(m.name,'') as RelativeName,\n                         coalesce(m.manager,'') as ContactName, upper(substr(coalesce(m.gender,''),1,1)) as Gender,\n                         '?' as Side, '' as Email, '' as MaternalHaplogroup, '' as PaternalHaplogroup,\n                         cast(coalesce(m.totalCM,0) as float) as SharedCM, cast(coalesce(m.num_segments,0) as int) as Segments,\n                         cast(coalesce(m.largestCM,0) as float) as LongestSegment,\n                         coalesce(m.tree_url,'') as FamilyTreeUrl, coalesce(m.person_url,'') as ProfileUrl,\n                         coalesce(m.notes,'') as Notes, '' as Heritage, '' as FamilyLocations,\n                         coalesce(m.surnames,'') as Surnames\n                  from MH_Match m where m.testid = " + k;
            written.Add(await WriteRelatives(relativesSql, kitName, "MyHeritage", token));

            Report(progress, "MyHeritage segments", 2, 4);
            var segmentsSql = "select mc.guid1 as Id1, mc.guid2 as Id2, cast(coalesce(mc.chromosome,0) as int) as Chr,\n                         cast(coalesce(mc.start,0) as int) as StartPoint, cast(coalesce(mc.end,0) as int) as EndPoint,\n                         cast(coalesce(mc.cm,0) as float) as CM, cast(coalesce(mc.snps,0) as int) as SNPs\n                  from MH_Chromo mc where mc.guid1 = " + k;
            written.Add(await WriteSegments(segmentsSql, kitName, "MyHeritage", token));

            Report(progress, "MyHeritage ICWs", 3, 4);
            // triSegments fills the Segments column, and LargestSegment is always 0.
            var icwSql = "select i.id1 as Id1, i.id2 as Id2, cast(coalesce(i.totalCM,0) as float) as TotalCM,\n                         cast(coalesce(i.triSegments,0) as int) as Segments, 0 as LargestSegment\n                  from MH_ICW i\n                  where i.id1 in (select matchid from MH_Match where testid = " + k + ")";
            written.Add(await WriteIcws(icwSql, kitName, "MyHeritage", token));

            Report(progress, "MyHeritage trees", 4, 4);
            written.Add(await WriteMyHeritageTrees(kit, kitName, token));

            return written;
        }

        /// <summary>
        /// Writes three files under the label GedMatch: relatives, segments and ICWs. This branch
        /// writes no tree file.
        /// </summary>
        private async Task<List<string>> ExtractGedmatch(string kit, string kitName, CancellationToken token,
            IProgress<ProgressClass>? progress)
        {
            var written = new List<string>();
            var k = Sql(kit);

            Report(progress, "GedMatch relatives", 1, 3);
            // GM_Kit is collapsed to one row per kit_num, so several kit rows cannot multiply a
            // match. max is taken per column independently, so name, sex and email may come from
            // different rows. Segments is always 0.
            var relativesSql = "select m.kita as ProfileKey, m.kitb as RelativeKey, coalesce(k.name,'') as RelativeName,\n                         '' as ContactName, upper(substr(coalesce(k.sex,''),1,1)) as Gender, '?' as Side,\n                         coalesce(k.email,'') as Email, coalesce(k.mtHaplo,'') as MaternalHaplogroup,\n                         coalesce(k.YHaplo,'') as PaternalHaplogroup,\n                         cast(coalesce(m.shared,0) as float) as SharedCM, 0 as Segments,\n                         cast(coalesce(m.largest,0) as float) as LongestSegment,\n                         '' as FamilyTreeUrl, '' as ProfileUrl, '' as Notes, '' as Heritage,\n                         '' as FamilyLocations, '' as Surnames\n                  from GM_Match m\n                  left join (select kit_num, max(name) as name, max(sex) as sex, max(email) as email,\n                                    max(mtHaplo) as mtHaplo, max(YHaplo) as YHaplo\n                             from GM_Kit group by kit_num) k on k.kit_num = m.kitb\n                  where m.kita = " + k;
            written.Add(await WriteRelatives(relativesSql, kitName, "GedMatch", token));

            Report(progress, "GedMatch segments", 2, 3);
            // distinct drops segment rows that are exact repeats.
            var segmentsSql = "select distinct s.kita as Id1, s.kitb as Id2, cast(coalesce(s.chromosome,0) as int) as Chr,\n                         cast(coalesce(s.p1,0) as int) as StartPoint, cast(coalesce(s.p2,0) as int) as EndPoint,\n                         cast(coalesce(s.cm,0) as float) as CM, cast(coalesce(s.snps,0) as int) as SNPs\n                  from GM_Segment s where s.kita = " + k;
            written.Add(await WriteSegments(segmentsSql, kitName, "GedMatch", token));

            Report(progress, "GedMatch ICWs", 3, 3);
            // Both kits of a pair must be matches of this kit, so the ICW file only links
            // relatives already in the relatives file.
            var icwSql = "select distinct gi.kita as Id1, gi.kitb as Id2, cast(coalesce(gi.totalCM,0) as float) as TotalCM,\n                         0 as Segments, 0 as LargestSegment\n                  from GM_ICW gi\n                  where gi.kita in (select kitb from GM_Match where kita = " + k + ")\n                    and gi.kitb in (select kitb from GM_Match where kita = " + k + ")";
            written.Add(await WriteIcws(icwSql, kitName, "GedMatch", token));

            return written;
        }

        /// <summary>
        /// First loads one root per relative, then loads every person of the referenced trees in
        /// one query, groups them by tree, and walks each relative's tree from its root.
        /// </summary>
        private async Task<string> WriteFtdnaTrees(string kit, string kitName, CancellationToken token)
        {
            var k = Sql(kit);

            // FTDNA relatives carry a shared tree link on FTDNA_Matches2.familyTreeUrl; the matching
            // DGTree row (source='FTDNA') holds the tree itself.
            var trees = await dbman.GdatQueryAsync<TreeMeta>(
                "select dt.id as TreeKey, fm.eKit2 as RelativeKey, coalesce(dt.basePersonId,'') as RootPersonId\n                  from FTDNA_Matches2 fm\n                  inner join DGTree dt\n                     on dt.treeid = replace(fm.familyTreeUrl,'https://tree.familytreedna.com/?sharedView=','')\n                    and dt.source = 'FTDNA'\n                  where fm.eKit1 = " + k + " and ifnull(fm.familyTreeUrl,'') <> ''");

            var rows = new List<TreeRow>();
            // With no trees, the rows list stays empty, but the file is still written with its
            // header and its path is returned.
            if (trees.Count > 0)
            {
                // Several relatives can share one tree, so the quoted keys are deduplicated before
                // they form the IN list.
                var treeKeys = string.Join(",", trees.Select(t => Sql(t.TreeKey)).Distinct());
                var nodes = await dbman.GdatQueryAsync<PersonNode>(
                    "select treeid as TreeKey, personId as PersonId, coalesce(given,'') as GivenName,\n                             coalesce(surname,'') as Surname, coalesce(birthdate,'') as BirthDateRaw,\n                             coalesce(birthplace,'') as BirthPlace, coalesce(deathdate,'') as DeathDateRaw,\n                             coalesce(deathplace,'') as DeathPlace, coalesce(fatherId,'') as FatherId,\n                             coalesce(motherId,'') as MotherId\n                      from DGIndividual where source = 'FTDNA' and treeid in (" + treeKeys + ")");
                // The person map ignores case in ids. Two nodes of one tree whose ids repeat, or
                // differ only by case, make ToDictionary throw.
                var byTree = nodes.GroupBy(p => p.TreeKey).ToDictionary(
                    g => g.Key,
                    g => g.ToDictionary(p => p.PersonId, p => p, StringComparer.OrdinalIgnoreCase));

                foreach (var tree in trees)
                {
                    token.ThrowIfCancellationRequested();
                    // A tree with no DGIndividual rows adds no rows for that relative.
                    if (!byTree.TryGetValue(tree.TreeKey, out var map)) continue;
                    // The root person starts at Ahnentafel number 1.
                    WalkAhnentafel(map, tree.RootPersonId, 1, tree.RelativeKey, rows);
                }
            }

            var path = OutPath(kitName, "FTDNA", "Trees");
            WriteTreeFile(rows, path, token);
            return path;
        }

        /// <summary>
        /// Roots come from each match's person_url. The people of every tree linked to this test's
        /// matches are merged into a single map keyed by person id.
        /// </summary>
        private async Task<string> WriteMyHeritageTrees(string kit, string kitName, CancellationToken token)
        {
            var k = Sql(kit);

            // The tree is reached through the match's person_url matching a person in MH_Ancestors.
            var matches = await dbman.GdatQueryAsync<TreeMeta>(
                "select matchid as RelativeKey, coalesce(person_url,'') as RootPersonId, matchid as TreeKey\n                  from MH_Match where testid = " + k + " and ifnull(person_url,'') <> ''");

            var rows = new List<TreeRow>();
            if (matches.Count > 0)
            {
                // TreeKey is not selected here, so nodes are not separated by tree. The lookup
                // relies on person ids alone.
                var nodes = await dbman.GdatQueryAsync<PersonNode>(
                    "select a.personId as PersonId, coalesce(a.given,'') as GivenName,\n                             coalesce(a.surname,'') as Surname, coalesce(a.birthdate,'') as BirthDateRaw,\n                             coalesce(a.birthplace,'') as BirthPlace, coalesce(a.deathdate,'') as DeathDateRaw,\n                             coalesce(a.deathplace,'') as DeathPlace, coalesce(a.fatherId,'') as FatherId,\n                             coalesce(a.motherId,'') as MotherId\n                      from MH_Ancestors a\n                      inner join MH_Tree t on a.treeid = t.id\n                      inner join MH_Match m on m.tree_url = t.treeurl\n                      where m.testid = " + k);
                var map = new Dictionary<string, PersonNode>(StringComparer.OrdinalIgnoreCase);
                foreach (var node in nodes)
                {
                    // A repeated id overwrites the earlier node instead of throwing, and nodes
                    // with empty ids are left out.
                    if (!string.IsNullOrEmpty(node.PersonId)) map[node.PersonId] = node;
                }

                foreach (var match in matches)
                {
                    token.ThrowIfCancellationRequested();
                    // Converts the stored URL into the id form used as keys in the map.
                    var rootId = ParseMhPersonId(match.RootPersonId);
                    // Matches whose URL yields no id are skipped and contribute no tree rows.
                    if (string.IsNullOrEmpty(rootId)) continue;
                    WalkAhnentafel(map, rootId, 1, match.RelativeKey, rows);
                }
            }

            var path = OutPath(kitName, "MyHeritage", "Trees");
            WriteTreeFile(rows, path, token);
            return path;
        }

        // Ahnentafel walk (child = seq, father = 2*seq, mother = 2*seq+1), capped so malformed
        // trees cannot loop forever.
        private static void WalkAhnentafel(Dictionary<string, PersonNode> map, string personId, int seq,
            string relativeKey, List<TreeRow> outRows)
        {
            // seq doubles with each generation, so the cap also ends any cycle in parent links.
            // The root is 1, generation 14 starts at 16384, and the walk stops partway through
            // that generation, at 25000. The seq <= 0 check also catches a negative number.
            if (seq <= 0 || seq > 25000) return;
            if (string.IsNullOrEmpty(personId)) return;
            // A parent id that is missing from the map ends that branch silently, with no
            // placeholder row.
            if (!map.TryGetValue(personId, out var p)) return;

            // The literal "&lt;Private&gt;" is removed from the given name only. A person left
            // with no name is written as "Private", but GivenName and Surname stay empty.
            var given = (p.GivenName ?? string.Empty).Replace("&lt;Private&gt;", "").Trim();
            var surname = (p.Surname ?? string.Empty).Trim();
            var name = $"{given} {surname}".Trim();
            if (name.Length == 0) name = "Private";

            // Rows are appended in preorder: the person first, then the whole father line, then
            // the mother line. So 1, 2, 4, 8 come before 5, and the file is not sorted by seq.
            outRows.Add(new TreeRow
            {
                RelativeKey = relativeKey,
                Seq = seq,
                Name = name,
                GivenName = given,
                Surname = surname,
                BirthDateRaw = p.BirthDateRaw,
                BirthPlace = p.BirthPlace,
                DeathDateRaw = p.DeathDateRaw,
                DeathPlace = p.DeathPlace
            });

            // The father gets 2*seq and the mother 2*seq+1, so from seq 3 they are 6 and 7.
            WalkAhnentafel(map, p.FatherId, seq * 2, relativeKey, outRows);
            WalkAhnentafel(map, p.MotherId, seq * 2 + 1, relativeKey, outRows);
        }

        /// <summary>
        /// Removes the fixed pedigree-tree URL prefix wherever it occurs, then keeps at most the
        /// first 17 characters. A value without that prefix is cut to its first 17 characters as
        /// is.
        /// </summary>
        private static string ParseMhPersonId(string? personUrl)
        {
            if (string.IsNullOrWhiteSpace(personUrl)) return string.Empty;
            var rest = personUrl.Replace("https://www.myheritage.com/pedigree-tree-", "");
            return rest.Length > 17 ? rest.Substring(0, 17) : rest;
        }

        /// <summary>
        /// The header is always written, even for an empty list. Dates stay raw in TreeRow and are
        /// reduced to years only here.
        /// </summary>
        private void WriteTreeFile(List<TreeRow> rows, string path, CancellationToken token)
        {
            using var writer = NewWriter(path);
            writer.WriteLine(TreeHeader);
            foreach (var r in rows)
            {
                // On cancellation this throws between rows. The using declaration still disposes
                // the writer, so the header and earlier rows remain in the file.
                token.ThrowIfCancellationRequested();
                writer.WriteLine(string.Join(",", new[]
                {
                    Csv(r.RelativeKey),
                    Num0(r.Seq),
                    Csv(r.Name),
                    Csv(r.GivenName),
                    Csv(r.Surname),
                    Num0(ExtractYear(r.BirthDateRaw)),
                    Csv(r.BirthPlace),
                    Num0(ExtractYear(r.DeathDateRaw)),
                    Csv(r.DeathPlace)
                }));
            }
        }

        /// <summary>
        /// The full query result is read before the file is opened, so a failing query does not
        /// create or truncate the output file. Notes are flattened by CleanNotes, locations and
        /// surnames are normalized by SemicolonList, and every text field goes through Csv.
        /// </summary>
        private async Task<string> WriteRelatives(string sql, string kitName, string label, CancellationToken token)
        {
            var data = await dbman.GdatQueryAsync<RelativeRow>(sql);
            var path = OutPath(kitName, label, "Relatives");
            using var writer = NewWriter(path);
            writer.WriteLine(RelativeHeader);
            foreach (var r in data)
            {
                token.ThrowIfCancellationRequested();
                writer.WriteLine(string.Join(",", new[]
                {
                    Csv(r.ProfileKey),
                    Csv(r.RelativeKey),
                    Csv(r.RelativeName),
                    Csv(r.ContactName),
                    Csv(r.Gender),
                    Csv(r.Side),
                    Csv(r.Email),
                    Csv(r.MaternalHaplogroup),
                    Csv(r.PaternalHaplogroup),
                    Num1(r.SharedCM),
                    Num0(r.Segments),
                    Num1(r.LongestSegment),
                    Csv(r.FamilyTreeUrl),
                    Csv(r.ProfileUrl),
                    Csv(CleanNotes(r.Notes)),
                    Csv(r.Heritage),
                    Csv(SemicolonList(r.FamilyLocations)),
                    Csv(SemicolonList(r.Surnames))
                }));
            }
            return path;
        }

        private async Task<string> WriteIcws(string sql, string kitName, string label, CancellationToken token)
        {
            // Same pattern as WriteRelatives: query first, then write the header and one line per
            // row. cM values are written with one decimal.
            var data = await dbman.GdatQueryAsync<IcwRow>(sql);
            var path = OutPath(kitName, label, "ICWs");
            using var writer = NewWriter(path);
            writer.WriteLine(IcwHeader);
            foreach (var r in data)
            {
                token.ThrowIfCancellationRequested();
                writer.WriteLine(string.Join(",", new[]
                {
                    Csv(r.Id1),
                    Csv(r.Id2),
                    Num1(r.TotalCM),
                    Num0(r.Segments),
                    Num1(r.LargestSegment)
                }));
            }
            return path;
        }

        private async Task<string> WriteSegments(string sql, string kitName, string label, CancellationToken token)
        {
            // Same pattern as WriteRelatives, but some rows are filtered out below.
            var data = await dbman.GdatQueryAsync<SegmentRow>(sql);
            var path = OutPath(kitName, label, "Segments");
            using var writer = NewWriter(path);
            writer.WriteLine(SegmentHeader);
            foreach (var r in data)
            {
                token.ThrowIfCancellationRequested();
                // Rows whose chromosome came through as 0 or less are skipped. The extractors
                // coalesce null or blank chromosomes to 0, so those rows end up here.
                if (r.Chr <= 0) continue;
                writer.WriteLine(string.Join(",", new[]
                {
                    Csv(r.Id1),
                    Csv(r.Id2),
                    Num0(r.Chr),
                    Num0(r.StartPoint),
                    Num0(r.EndPoint),
                    Num1(r.CM),
                    Num0(r.SNPs)
                }));
            }
            return path;
        }

        /// <summary>
        /// The query must alias its columns to TreeRow property names and return dates as raw
        /// strings. The rows then go through the same tree writer as the other vendors.
        /// </summary>
        private async Task<string> WriteTrees(string sql, string kitName, string label, CancellationToken token)
        {
            var data = await dbman.GdatQueryAsync<TreeRow>(sql);
            var path = OutPath(kitName, label, "Trees");
            WriteTreeFile(data, path, token);
            return path;
        }

        private StreamWriter NewWriter(string path)
        {
            // FileMode.Create truncates any existing file with the same name. UTF8Encoding(false)
            // writes no byte-order mark.
            return new StreamWriter(new FileStream(path, FileMode.Create), new UTF8Encoding(false));
        }

        private string OutPath(string kitName, string label, string shape)
        {
            // A blank kit name becomes "Kit" before cleaning. With label FTDNA and shape Segments,
            // the file name is the cleaned kit name followed by _FTDNA_Segments.csv. Running the
            // same kit twice overwrites its files.
            var safeKit = FileUtils.CleanFileName(string.IsNullOrWhiteSpace(kitName) ? "Kit" : kitName);
            return Path.Combine(ExportDir, $"{safeKit}_{label}_{shape}.csv");
        }

        private static string Csv(string? value)
        {
            // Null and empty values both become an empty field.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // A value is quoted only when it contains a comma, a double quote, CR or LF. Inner
            // quotes are doubled, so a"b,c becomes "a""b,c".
            if (value.IndexOf(',') >= 0 || value.IndexOf('"') >= 0 || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0)
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }

        /// <summary>
        /// The invariant culture always gives a decimal point. The "0.0" format rounds to one
        /// place, so 12.345 becomes "12.3" and 0 becomes "0.0".
        /// </summary>
        private static string Num1(double v) => v.ToString("0.0", CultureInfo.InvariantCulture);
        /// <summary>
        /// Integers are written with the invariant culture.
        /// </summary>
        private static string Num0(int v) => v.ToString(CultureInfo.InvariantCulture);

        private static string CleanNotes(string? s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // CR is removed and each LF becomes "; ", so "a\r\nb" becomes "a; b". Commas that
            // remain are quoted later by Csv.
            return s.Replace("\r", "").Replace("\n", "; ").Trim();
        }

        private static string SemicolonList(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            // Newlines, CRs and commas all act as separators. "Smith, Jones\n\nBrown" becomes
            // "Smith;Jones;Brown" once empty pieces are dropped.
            var parts = s.Replace('\n', ';').Replace('\r', ';').Replace(',', ';').Split(';');
            var clean = new List<string>();
            foreach (var p in parts)
            {
                var t = p.Trim();
                if (t.Length > 0) clean.Add(t);
            }
            return string.Join(";", clean);
        }

        /// <summary>
        /// Scans whitespace-separated tokens from last to first and returns the first token with
        /// exactly four digits. For example, "12 Mar 1850" gives 1850 and "abt.1850" gives 1850.
        /// Failing that, every non-digit separates numbers and the first 4-digit run is taken, so
        /// "1850-03-12" gives 1850 and "1875-1880" gives 1875. No date, or no 4-digit run, gives 0.
        /// </summary>
        private static int ExtractYear(string? date)
        {
            if (string.IsNullOrWhiteSpace(date)) return 0;
            var parts = date.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            for (var i = parts.Length - 1; i >= 0; i--)
            {
                // All digits inside a token are joined, so "12/03/1850" gives eight digits and
                // fails here. Because tokens are scanned from the end, "1850 to 1860" gives 1860.
                var digits = new string(parts[i].Where(char.IsDigit).ToArray());
                if (digits.Length == 4 && int.TryParse(digits, out var y)) return y;
            }
            // In the fallback, "12/03/1850" splits into 12, 03 and 1850, and 1850 is returned. A
            // three-digit year such as "950" still gives 0.
            var all = new string(date.Select(ch => char.IsDigit(ch) ? ch : ' ').ToArray());
            foreach (var p in all.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (p.Length == 4 && int.TryParse(p, out var y)) return y;
            }
            return 0;
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles any inner quote, so ab'c becomes 'ab''c'. A
        /// null value becomes ''.
        /// </summary>
        private static string Sql(string value) => "'" + (value ?? string.Empty).Replace("'", "''") + "'";

        /// <summary>
        /// The extractors alias their SQL columns to these property names so that GdatQueryAsync
        /// can fill them. Null text fields are written as empty by Csv.
        /// </summary>
        private class RelativeRow
        {
            public string? ProfileKey { get; set; }
            public string? RelativeKey { get; set; }
            public string? RelativeName { get; set; }
            public string? ContactName { get; set; }
            public string? Gender { get; set; }
            public string? Side { get; set; }
            public string? Email { get; set; }
            public string? MaternalHaplogroup { get; set; }
            public string? PaternalHaplogroup { get; set; }
            public double SharedCM { get; set; }
            public int Segments { get; set; }
            public double LongestSegment { get; set; }
            public string? FamilyTreeUrl { get; set; }
            public string? ProfileUrl { get; set; }
            public string? Notes { get; set; }
            public string? Heritage { get; set; }
            public string? FamilyLocations { get; set; }
            public string? Surnames { get; set; }
        }

        /// <summary>
        /// Filled from the ICW queries, which use the aliases Id1, Id2, TotalCM, Segments and
        /// LargestSegment.
        /// </summary>
        private class IcwRow
        {
            public string? Id1 { get; set; }
            public string? Id2 { get; set; }
            public double TotalCM { get; set; }
            public int Segments { get; set; }
            public double LargestSegment { get; set; }
        }

        /// <summary>
        /// Chr at 0 or below marks a row that WriteSegments skips.
        /// </summary>
        private class SegmentRow
        {
            public string? Id1 { get; set; }
            public string? Id2 { get; set; }
            public int Chr { get; set; }
            public int StartPoint { get; set; }
            public int EndPoint { get; set; }
            public double CM { get; set; }
            public int SNPs { get; set; }
        }

        /// <summary>
        /// Holds tree rows from the Ancestry mapping, from WriteTrees and from WalkAhnentafel.
        /// Dates stay as raw text until WriteTreeFile extracts the year.
        /// </summary>
        private class TreeRow
        {
            public string? RelativeKey { get; set; }
            public int Seq { get; set; }
            public string? Name { get; set; }
            public string? GivenName { get; set; }
            public string? Surname { get; set; }
            public string? BirthDateRaw { get; set; }
            public string? BirthPlace { get; set; }
            public string? DeathDateRaw { get; set; }
            public string? DeathPlace { get; set; }
        }

        /// <summary>
        /// In the FTDNA query, TreeKey is the DGTree id and RootPersonId is a person id. In the
        /// MyHeritage query, TreeKey is the matchid and RootPersonId holds the person URL until
        /// ParseMhPersonId turns it into an id.
        /// </summary>
        private class TreeMeta
        {
            public string? TreeKey { get; set; }
            public string? RelativeKey { get; set; }
            public string? RootPersonId { get; set; }
        }

        /// <summary>
        /// FatherId and MotherId are looked up in the same map as PersonId. An empty or unknown id
        /// ends that branch of the walk.
        /// </summary>
        private class PersonNode
        {
            public string? TreeKey { get; set; }
            public string? PersonId { get; set; }
            public string? GivenName { get; set; }
            public string? Surname { get; set; }
            public string? BirthDateRaw { get; set; }
            public string? BirthPlace { get; set; }
            public string? DeathDateRaw { get; set; }
            public string? DeathPlace { get; set; }
            public string? FatherId { get; set; }
            public string? MotherId { get; set; }
        }

        /// <summary>
        /// Does nothing when no progress sink is given. cnt and tot give the step number and the
        /// step count of the current extractor, for example 2 of 4.
        /// </summary>
        private static void Report(IProgress<ProgressClass>? progress, string message, int cnt, int tot)
        {
            progress?.Report(new ProgressClass { message = message, cnt = cnt, tot = tot });
        }
    }
}
