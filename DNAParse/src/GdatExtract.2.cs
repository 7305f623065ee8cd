/*
 * Exports one DNA kit's stored match data from the local database into CSV files of relatives, ICW
 * pairs, chromosome segments and ancestor trees. RunForKit starts the database and picks one
 * extractor from the normalized company name. Each extractor builds SQL text with the kit key
 * quoted by Sql, and hands it to a Write method. That method queries through dbman.GdatQueryAsync,
 * writes a file named kit_label_shape.csv under ExportDir and returns its path, and the extractor
 * collects these paths in step order. Progress is reported before each step, and cancellation is
 * checked once per written row or tree.
 */
using CsvHelper;
using CsvHelper.Configuration;
using DatabaseCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DNAParse
{
    /// <summary>
    /// Keeps no state of its own beyond the header constants; dbman and ExportDir come from
    /// GatherBase, so every run works only from its arguments and the database.
    /// </summary>
    public class GdatExtract : GatherBase
    {
        /// <summary>
        /// Each header's column order must match the order of values in the string.Join of the
        /// matching writer: 18 columns here, 5 for ICWs, 7 for segments and 9 for trees.
        /// </summary>
        const string RelativeHeader = "Profile Key,Relative Key,Relative Name,Contact Name,Gender,Side,Email,Maternal Halogroup,Paternal_Halogroup,Shared cMs,Segments,Longest Segment,Family Tree URL,Profile URL,Notes,Hertiage,Family Locations,Surnames";
        const string IcwHeader = "Relative Key 1,Relative Key 2,Total cMs,Segments,Largest Segment";
        const string SegmentHeader = "Relative Key 1,Relative Key 2,Chr,Start Point,End Point,cMs,SNPs";
        const string TreeHeader = "RelativeKey,Seq,Name,GivenName,Surname,Birth Year,Birth Place,Death Year,Death Place";

        /// <summary>
        /// Passes the export directory, database name and token straight to GatherBase, which
        /// supplies the dbman and ExportDir that every extractor uses.
        /// </summary>
        public GdatExtract(string exportDir, string dbName, string token) : base(exportDir, dbName, token)
        {
        }

        /// <summary>
        /// Relies on GatherBase's parameterless constructor, so dbman and ExportDir must be usable
        /// before RunForKit is called.
        /// </summary>
        public GdatExtract()
        {
        }

        // Extract one kit's relatives / ICWs / segments / ahnentafel trees for the
        // given company into CSV files and return the generated file paths.
        // kitIdentifier is the kit's profile key; kitName prefixes every file.
        public async Task<List<string>> RunForKit(string company, string kitIdentifier, string kitName, CancellationToken token, IProgress<ProgressClass> progress = null)
        {
            // The database is started before any extractor runs, because each extractor queries
            // through dbman straight away.
            await dbman.StartDB();
            // Normalizes the name by turning null into empty, trimming, lowercasing with invariant
            // rules and removing spaces, so " My Heritage " reaches the "myheritage" case and "23
            // and Me" reaches "23andme".
            switch ((company ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", ""))
            {
                case "ancestry":
                    return await ExtractAncestry(kitIdentifier, kitName, token, progress);
                case "ftdna":
                    return await ExtractFtdna(kitIdentifier, kitName, token, progress);
                case "23andme":
                case "meand23":
                    return await Extract23andMe(kitIdentifier, kitName, token, progress);
                case "myheritage":
                    return await ExtractMyHeritage(kitIdentifier, kitName, token, progress);
                case "gedmatch":
                    return await ExtractGedmatch(kitIdentifier, kitName, token, progress);
                // A null or empty company also lands here, because it normalizes to an empty
                // string.
                default:
                    throw new NotSupportedException("GDAT extract is not supported for company '" + company + "'.");
            }
        }

        async Task<List<string>> ExtractAncestry(string kit, string kitName, CancellationToken token, IProgress<ProgressClass> progress)
        {
            List<string> written = new List<string>();
            // The kit key is quoted once as a SQL literal and reused in every query of this
            // extractor, including the subqueries.
            string k = Sql(kit);
            Report(progress, "Ancestry relatives", 1, 3);
            // The Side column takes 'P' when the paternal flag is 1, even if maternal is also 1.
            // Gender is the upper-cased first letter of the profile gender, or of the group's
            // gender when that is empty. Columns this source lacks are returned as empty strings
            // so the row still fills every RelativeRow property.
            string sqlR = "select mg.testGuid as ProfileKey,\r\n" +
                " mg.matchGuid as RelativeKey,\r\n" +
                                 " coalesce(nullif(mp.matchName,''), mg.matchTestDisplayName) as RelativeName,\r\n" +
                                 " coalesce(nullif(mp.managedName,''), nullif(mp.matchName,''), mg.matchTestAdminDisplayName) as ContactName,\r\n" +
                                 " upper(substr(coalesce(nullif(mp.displayGender,''), mg.subjectGender),1,1)) as Gender,\r\n" +
                                 " case when mg.paternal = 1 then 'P' when mg.maternal = 1 then 'M' else '?' end as Side,\r\n" +
                                 " '' as Email,\r\n" +
                                 " '' as MaternalHaplogroup,\r\n" +
                                 " '' as PaternalHaplogroup,\r\n" +
                                 " cast(coalesce(mg.sharedCentimorgans,0) as float) as SharedCM,\r\n" +
                                 " cast(coalesce(mg.sharedSegment,0) as int) as Segments,\r\n" +
                                 " cast(coalesce(mg.longestSegmentCentimorgans,0) as float) as LongestSegment,\r\n" +
                                 " '' as FamilyTreeUrl,\r\n" +
                                 " '' as ProfileUrl,\r\n" +
                                 " coalesce(mg.note,'') as Notes,\r\n" +
                                 " '' as Heritage,\r\n" +
                                 " '' as FamilyLocations,\r\n" +
                                 " '' as Surnames\r\n" +
                          " from Ancestry_matchGroups mg\r\n" +
                          " left join Ancestry_MatchProfile mp on mp.matchGuid = mg.matchGuid\r\n" +
                          " where mg.testGuid = " + k;
            // The label "Other" sets the file names for this branch, giving for example
            // kitName_Other_Relatives.csv.
            written.Add(await WriteRelatives(sqlR, kitName, "Other", token));
            Report(progress, "Ancestry ICWs", 2, 3);
            // Only ICW rows whose first id is a match of this kit are kept, and LargestSegment is
            // always written as 0.
            string sqlI = "select a.matchid as Id1,\r\n" +
                          " a.icwid as Id2,\r\n" +
                                 " cast(coalesce(a.sharedCentimorgans,0) as float) as TotalCM,\r\n" +
                                 " cast(coalesce(a.numSharedSegments,0) as int) as Segments,\r\n" +
                                 " 0 as LargestSegment\r\n" +
                          " from Ancestry_ICW a\r\n" +
                          " where a.matchid in (select matchGuid from Ancestry_matchGroups where testGuid = " + k + ")";
            written.Add(await WriteIcws(sqlI, kitName, "Other", token));
            Report(progress, "Ancestry trees", 3, 3);
            // These tree rows already carry their sequence number in relid, so they go to
            // WriteTrees as they are and are never walked.
            string sqlT = "select t.matchid as RelativeKey,\r\n" +
                          " cast(coalesce(t.relid,0) as int) as Seq,\r\n" +
                                 " trim(coalesce(t.given,'') || ' ' || coalesce(t.surname,'')) as Name,\r\n" +
                                 " coalesce(t.given,'') as GivenName,\r\n" +
                                 " coalesce(t.surname,'') as Surname,\r\n" +
                                 " coalesce(t.birthdate,'') as BirthDateRaw,\r\n" +
                                 " coalesce(t.birthplace,'') as BirthPlace,\r\n" +
                                 " coalesce(t.deathdate,'') as DeathDateRaw,\r\n" +
                                 " coalesce(t.deathplace,'') as DeathPlace\r\n" +
                          " from Ancestry_matchTrees t\r\n" +
                          " where t.matchid in (select matchGuid from Ancestry_matchGroups where testGuid = " + k + ")";
            written.Add(await WriteTrees(sqlT, kitName, "Other", token));
            return written;
        }

        async Task<List<string>> ExtractFtdna(string kit, string kitName, CancellationToken token, IProgress<ProgressClass> progress)
        {
            List<string> written = new List<string>();
            string k = Sql(kit);
            Report(progress, "FTDNA relatives", 1, 4);
            // Gender is 'F' only when Female holds 1, -1, true or yes after lowercasing; null or
            // any other value gives 'M'. SharedCM and LongestSegment prefer the float columns and
            // fall back to the plain ones, then to 0.
            string sqlR = "select fm.eKit1 as ProfileKey, fm.eKit2 as RelativeKey, coalesce(fm.Name,'') as RelativeName,\r\n" +
                                 " '' as ContactName,\r\n" +
                                 " case when lower(coalesce(fm.Female,'')) in ('1','-1','true','yes') then 'F' else 'M' end as Gender,\r\n" +
                                 " '?' as Side, coalesce(fm.Email,'') as Email,\r\n" +
                                 " coalesce(fm.mtHaplo,'') as MaternalHaplogroup, coalesce(fm.yHaplo,'') as PaternalHaplogroup,\r\n" +
                                 " cast(coalesce(fm.totalCMf, fm.totalCM, 0) as float) as SharedCM, 0 as Segments,\r\n" +
                                 " cast(coalesce(fm.longestCentimorgansf, fm.longestCentimorgans, 0) as float) as LongestSegment,\r\n" +
                                 " coalesce(fm.familyTreeUrl,'') as FamilyTreeUrl, '' as ProfileUrl, coalesce(fm.Note,'') as Notes,\r\n" +
                                 " '' as Heritage, '' as FamilyLocations, coalesce(fm.userSurnames,'') as Surnames\r\n" +
                          " from FTDNA_Matches2 fm where fm.eKit1 = " + k;
            written.Add(await WriteRelatives(sqlR, kitName, "FTDNA", token));
            Report(progress, "FTDNA segments", 2, 4);
            // A null chromosome becomes 0 here, and WriteSegments then drops that row.
            string sqlC = "select fc.eKit1 as Id1, fc.eKit2 as Id2, cast(coalesce(fc.chromosome,0) as int) as Chr,\r\n" +
                                 " cast(coalesce(fc.p1,0) as int) as StartPoint, cast(coalesce(fc.p2,0) as int) as EndPoint,\r\n" +
                                 " cast(coalesce(fc.cmfloat,0) as float) as CM, cast(coalesce(fc.snpsI,0) as int) as SNPs\r\n" +
                          " from FTDNA_Chromo2 fc where fc.eKit1 = " + k;
            written.Add(await WriteSegments(sqlC, kitName, "FTDNA", token));
            Report(progress, "FTDNA ICWs", 3, 4);
            // Distinct removes repeated pairs; all three measures are written as 0 for this
            // source.
            string sqlI = "select distinct fi.eKitMatch1 as Id1, fi.eKitMatch2 as Id2,\r\n" +
                                 " 0 as TotalCM, 0 as Segments, 0 as LargestSegment\r\n" +
                          " from FTDNA_ICW2 fi where fi.eKitKit = " + k;
            written.Add(await WriteIcws(sqlI, kitName, "FTDNA", token));
            Report(progress, "FTDNA trees", 4, 4);
            // FTDNA trees are rebuilt by walking parent links rather than read as numbered rows,
            // so this step runs its own queries.
            written.Add(await WriteFtdnaTrees(kit, kitName, token));
            return written;
        }

        async Task<List<string>> Extract23andMe(string kit, string kitName, CancellationToken token, IProgress<ProgressClass> progress)
        {
            List<string> written = new List<string>();
            string k = Sql(kit);
            Report(progress, "23andMe relatives", 1, 3);
            // nullif turns empty text into null, so an empty DNAShared or SegmentsShared casts as
            // '0' instead of failing. SharedCM is DNAShared multiplied by 7440.0. ProfileUrl is
            // filled with the psid key itself.
            string sqlR = "select r.psid as ProfileKey, r.ehid as RelativeKey, coalesce(r.Name,'') as RelativeName,\r\n" +
                                 " '' as ContactName, upper(substr(coalesce(r.Sex,''),1,1)) as Gender, '?' as Side, '' as Email,\r\n" +
                                 " coalesce(r.MaternalHaplogroup,'') as MaternalHaplogroup,\r\n" +
                                 " coalesce(r.PaternalHaplogroup,'') as PaternalHaplogroup,\r\n" +
                                 " (cast(coalesce(nullif(r.DNAShared,''),'0') as float) * 7440.0) as SharedCM,\r\n" +
                                 " cast(coalesce(nullif(r.SegmentsShared,''),'0') as int) as Segments,\r\n" +
                                 " 0 as LongestSegment,\r\n" +
                                 " '' as FamilyTreeUrl, r.psid as ProfileUrl, coalesce(r.Notes,'') as Notes,\r\n" +
                                 " coalesce(r.Ancestry,'') as Heritage, coalesce(r.FamilyLocations,'') as FamilyLocations,\r\n" +
                                 " coalesce(r.FamilySurnames,'') as Surnames\r\n" +
                          " from MeAnd23W_Relatives r where r.psid = " + k;
            written.Add(await WriteRelatives(sqlR, kitName, "23andMe", token));
            Report(progress, "23andMe segments", 2, 3);
            // Every numeric column here is stored as text, so each one passes through nullif and a
            // '0' default before its cast.
            string sqlC = "select f.ShareID1 as Id1, f.ShareID as Id2,\r\n" +
                                 " cast(coalesce(nullif(f.Chromosome,''),'0') as int) as Chr,\r\n" +
                                 " cast(coalesce(nullif(f.StartPoint,''),'0') as int) as StartPoint,\r\n" +
                                 " cast(coalesce(nullif(f.EndPoint,''),'0') as int) as EndPoint,\r\n" +
                                 " cast(coalesce(nullif(f.GeneticDistance,''),'0') as float) as CM,\r\n" +
                                 " cast(coalesce(nullif(f.SNPs,''),'0') as int) as SNPs\r\n" +
                          " from MeAnd23W_FIANew f where f.ShareID1 = " + k;
            written.Add(await WriteSegments(sqlC, kitName, "23andMe", token));
            Report(progress, "23andMe ICWs", 3, 3);
            // ICW pairs are limited to those whose first id is one of this kit's relatives.
            string sqlI = "select i.id1 as Id1, i.id2 as Id2, cast(coalesce(i.totalCM,0) as float) as TotalCM,\r\n" +
                                 " 0 as Segments, 0 as LargestSegment\r\n" +
                          " from MeAnd23W_ICW i\r\n" +
                          " where i.id1 in (select ehid from MeAnd23W_Relatives where psid = " + k + ")";
            written.Add(await WriteIcws(sqlI, kitName, "23andMe", token));
            return written;
        }

        async Task<List<string>> ExtractMyHeritage(string kit, string kitName, CancellationToken token, IProgress<ProgressClass> progress)
        {
            List<string> written = new List<string>();
            string k = Sql(kit);
            Report(progress, "MyHeritage relatives", 1, 4);
            // The match's manager becomes ContactName, and the tree and person URLs are copied as
            // they are.
            string sqlR = "select m.testid as ProfileKey, m.matchid as RelativeKey, coalesce(m.name,'') as RelativeName,\r\n" +
                                 " coalesce(m.manager,'') as ContactName, upper(substr(coalesce(m.gender,''),1,1)) as Gender,\r\n" +
                                 " '?' as Side, '' as Email, '' as MaternalHaplogroup, '' as PaternalHaplogroup,\r\n" +
                                 " cast(coalesce(m.totalCM,0) as float) as SharedCM, cast(coalesce(m.num_segments,0) as int) as Segments,\r\n" +
                                 " cast(coalesce(m.largestCM,0) as float) as LongestSegment,\r\n" +
                                 " coalesce(m.tree_url,'') as FamilyTreeUrl, coalesce(m.person_url,'') as ProfileUrl,\r\n" +
                                 " coalesce(m.notes,'') as Notes, '' as Heritage, '' as FamilyLocations,\r\n" +
                                 " coalesce(m.surnames,'') as Surnames\r\n" +
                          " from MH_Match m where m.testid = " + k;
            written.Add(await WriteRelatives(sqlR, kitName, "MyHeritage", token));
            Report(progress, "MyHeritage segments", 2, 4);
            string sqlC = "select mc.guid1 as Id1, mc.guid2 as Id2, cast(coalesce(mc.chromosome,0) as int) as Chr,\r\n" +
                                 " cast(coalesce(mc.start,0) as int) as StartPoint, cast(coalesce(mc.end,0) as int) as EndPoint,\r\n" +
                                 " cast(coalesce(mc.cm,0) as float) as CM, cast(coalesce(mc.snps,0) as int) as SNPs\r\n" +
                          " from MH_Chromo mc where mc.guid1 = " + k;
            written.Add(await WriteSegments(sqlC, kitName, "MyHeritage", token));
            Report(progress, "MyHeritage ICWs", 3, 4);
            // Segments is taken from triSegments; LargestSegment is always 0.
            string sqlI = "select i.id1 as Id1, i.id2 as Id2, cast(coalesce(i.totalCM,0) as float) as TotalCM,\r\n" +
                                 " cast(coalesce(i.triSegments,0) as int) as Segments, 0 as LargestSegment\r\n" +
                          " from MH_ICW i\r\n" +
                          " where i.id1 in (select matchid from MH_Match where testid = " + k + ")";
            written.Add(await WriteIcws(sqlI, kitName, "MyHeritage", token));
            Report(progress, "MyHeritage trees", 4, 4);
            written.Add(await WriteMyHeritageTrees(kit, kitName, token));
            return written;
        }

        async Task<List<string>> ExtractGedmatch(string kit, string kitName, CancellationToken token, IProgress<ProgressClass> progress)
        {
            List<string> written = new List<string>();
            string k = Sql(kit);
            Report(progress, "GedMatch relatives", 1, 3);
            // GM_Kit is collapsed to one row per kit_num with max() before the join. Several kit
            // rows for the same kitb therefore cannot multiply a match row, though the chosen
            // name, sex and email can come from different source rows.
            string sqlR = "select m.kita as ProfileKey, m.kitb as RelativeKey, coalesce(k.name,'') as RelativeName,\r\n" +
                                 " '' as ContactName, upper(substr(coalesce(k.sex,''),1,1)) as Gender, '?' as Side,\r\n" +
                                 " coalesce(k.email,'') as Email, coalesce(k.mtHaplo,'') as MaternalHaplogroup,\r\n" +
                                 " coalesce(k.YHaplo,'') as PaternalHaplogroup,\r\n" +
                                 " cast(coalesce(m.shared,0) as float) as SharedCM, 0 as Segments,\r\n" +
                                 " cast(coalesce(m.largest,0) as float) as LongestSegment,\r\n" +
                                 " '' as FamilyTreeUrl, '' as ProfileUrl, '' as Notes, '' as Heritage,\r\n" +
                                 " '' as FamilyLocations, '' as Surnames\r\n" +
                          " from GM_Match m\r\n" +
                          " left join (select kit_num, max(name) as name, max(sex) as sex, max(email) as email,\r\n" +
                                    " max(mtHaplo) as mtHaplo, max(YHaplo) as YHaplo\r\n" +
                             " from GM_Kit group by kit_num) k on k.kit_num = m.kitb\r\n" +
                          " where m.kita = " + k;
            written.Add(await WriteRelatives(sqlR, kitName, "GedMatch", token));
            Report(progress, "GedMatch segments", 2, 3);
            string sqlC = "select distinct s.kita as Id1, s.kitb as Id2, cast(coalesce(s.chromosome,0) as int) as Chr,\r\n" +
                                 " cast(coalesce(s.p1,0) as int) as StartPoint, cast(coalesce(s.p2,0) as int) as EndPoint,\r\n" +
                                 " cast(coalesce(s.cm,0) as float) as CM, cast(coalesce(s.snps,0) as int) as SNPs\r\n" +
                          " from GM_Segment s where s.kita = " + k;
            written.Add(await WriteSegments(sqlC, kitName, "GedMatch", token));
            Report(progress, "GedMatch ICWs", 3, 3);
            // Both ids of a pair must be matches of this kit, so ICWs that point outside the kit's
            // own match list are left out.
            string sqlI = "select distinct gi.kita as Id1, gi.kitb as Id2, cast(coalesce(gi.totalCM,0) as float) as TotalCM,\r\n" +
                                 " 0 as Segments, 0 as LargestSegment\r\n" +
                          " from GM_ICW gi\r\n" +
                          " where gi.kita in (select kitb from GM_Match where kita = " + k + ")\r\n" +
                            " and gi.kitb in (select kitb from GM_Match where kita = " + k + ")";
            written.Add(await WriteIcws(sqlI, kitName, "GedMatch", token));
            return written;
        }

        /// <summary>
        /// Finds the tree linked to each match, loads every person of those trees in one query,
        /// then numbers each match's ancestors from the tree's base person.
        /// </summary>
        async Task<string> WriteFtdnaTrees(string kit, string kitName, CancellationToken token)
        {
            string k = Sql(kit);
            // The tree id is recovered by stripping a fixed URL prefix from familyTreeUrl and
            // comparing it with DGTree.treeid. Matches without a URL, or whose tree is not stored,
            // produce no TreeMeta.
            List<TreeMeta> trees = await dbman.GdatQueryAsync<TreeMeta>(
                "select dt.id as TreeKey, fm.eKit2 as RelativeKey, coalesce(dt.basePersonId,'') as RootPersonId\r\n" +
                         " from FTDNA_Matches2 fm\r\n" +
                         " inner join DGTree dt\r\n" +
                            " on dt.treeid = replace(fm.familyTreeUrl,'https://tree.familytreedna.com/?sharedView=','')\r\n" +
                           " and dt.source = 'FTDNA'\r\n" +
                         " where fm.eKit1 = " + k + " and ifnull(fm.familyTreeUrl,'') <> ''");
            List<TreeRow> rows = new List<TreeRow>();
            if (trees.Count > 0)
            {
                // Keys are quoted and deduplicated for the IN list, so keys 5, 5 and 7 give
                // '5','7'.
                string ids = string.Join(",", trees.Select(t => Sql(t.TreeKey)).Distinct());
                List<PersonNode> persons = await dbman.GdatQueryAsync<PersonNode>(
                    "select treeid as TreeKey, personId as PersonId, coalesce(given,'') as GivenName,\r\n" +
                              " coalesce(surname,'') as Surname, coalesce(birthdate,'') as BirthDateRaw,\r\n" +
                              " coalesce(birthplace,'') as BirthPlace, coalesce(deathdate,'') as DeathDateRaw,\r\n" +
                              " coalesce(deathplace,'') as DeathPlace, coalesce(fatherId,'') as FatherId,\r\n" +
                              " coalesce(motherId,'') as MotherId\r\n" +
                       " from DGIndividual where source = 'FTDNA' and treeid in (" + ids + ")");
                // The outer map uses default ordinal keys, and each inner map looks up PersonId
                // case-insensitively. ToDictionary throws if one tree holds two persons whose ids
                // are equal ignoring case.
                Dictionary<string, Dictionary<string, PersonNode>> byTree = persons
                    .GroupBy(p => p.TreeKey)
                    .ToDictionary(grp => grp.Key, grp => grp.ToDictionary(p => p.PersonId, p => p, StringComparer.OrdinalIgnoreCase));
                foreach (TreeMeta tm in trees)
                {
                    token.ThrowIfCancellationRequested();
                    // A tree with no loaded persons is skipped, and the match gets no rows.
                    if (byTree.TryGetValue(tm.TreeKey, out Dictionary<string, PersonNode> map))
                        WalkAhnentafel(map, tm.RootPersonId, 1, tm.RelativeKey, rows);
                }
            }
            // The file is always written, with only the header when no tree was found or walked.
            string path = OutPath(kitName, "FTDNA", "Trees");
            WriteTreeFile(rows, path, token);
            return path;
        }

        /// <summary>
        /// Walks each match's MyHeritage pedigree, starting from the person id embedded in the
        /// match's person URL.
        /// </summary>
        async Task<string> WriteMyHeritageTrees(string kit, string kitName, CancellationToken token)
        {
            string k = Sql(kit);
            // TreeKey is filled with matchid only to complete the TreeMeta shape; this method
            // never reads it.
            List<TreeMeta> matches = await dbman.GdatQueryAsync<TreeMeta>(
                "select matchid as RelativeKey, coalesce(person_url,'') as RootPersonId, matchid as TreeKey\r\n" +
                         " from MH_Match where testid = " + k + " and ifnull(person_url,'') <> ''");
            List<TreeRow> rows = new List<TreeRow>();
            if (matches.Count > 0)
            {
                // Loads the ancestors of every tree linked to any of this kit's matches in one
                // query; no tree key is selected.
                List<PersonNode> persons = await dbman.GdatQueryAsync<PersonNode>(
                    "select a.personId as PersonId, coalesce(a.given,'') as GivenName,\r\n" +
                              " coalesce(a.surname,'') as Surname, coalesce(a.birthdate,'') as BirthDateRaw,\r\n" +
                              " coalesce(a.birthplace,'') as BirthPlace, coalesce(a.deathdate,'') as DeathDateRaw,\r\n" +
                              " coalesce(a.deathplace,'') as DeathPlace, coalesce(a.fatherId,'') as FatherId,\r\n" +
                              " coalesce(a.motherId,'') as MotherId\r\n" +
                       " from MH_Ancestors a\r\n" +
                       " inner join MH_Tree t on a.treeid = t.id\r\n" +
                       " inner join MH_Match m on m.tree_url = t.treeurl\r\n" +
                       " where m.testid = " + k);
                // All trees share one map keyed by person id, compared case-insensitively. A later
                // person with the same id replaces the earlier one, and persons without an id are
                // dropped.
                Dictionary<string, PersonNode> map = new Dictionary<string, PersonNode>(StringComparer.OrdinalIgnoreCase);
                foreach (PersonNode p in persons)
                    if (!string.IsNullOrEmpty(p.PersonId))
                        map[p.PersonId] = p;
                foreach (TreeMeta tm in matches)
                {
                    token.ThrowIfCancellationRequested();
                    // An empty root id, from a blank URL, skips the match.
                    string rootId = ParseMhPersonId(tm.RootPersonId);
                    if (!string.IsNullOrEmpty(rootId))
                        WalkAhnentafel(map, rootId, 1, tm.RelativeKey, rows);
                }
            }
            string path = OutPath(kitName, "MyHeritage", "Trees");
            WriteTreeFile(rows, path, token);
            return path;
        }

        /// <summary>
        /// Writes rows in ahnentafel numbering, depth first: the person at seq, then the father's
        /// line at seq*2, then the mother's line at seq*2+1. For example, root 1 has father 2 and
        /// mother 3, the father's parents are 4 and 5, and the mother's mother is 7.
        /// </summary>
        static void WalkAhnentafel(Dictionary<string, PersonNode> map, string personId, int seq, string relativeKey, List<TreeRow> outRows)
        {
            // Because seq doubles on each generation, the 25000 cap ends every branch. Generation
            // 15 (seq 16384 to 32767) is written only up to 25000, and nothing deeper, so even a
            // parent link that loops back to a descendant cannot recurse forever.
            if (seq <= 0 || seq > 25000 || string.IsNullOrEmpty(personId)) return;
            // An id missing from the map ends that branch silently, with no row written.
            if (!map.TryGetValue(personId, out PersonNode node)) return;
            // The escaped "&lt;Private&gt;" marker is removed from the given name.
            string given = (node.GivenName ?? "").Replace("&lt;Private&gt;", "").Trim();
            string surname = (node.Surname ?? "").Trim();
            string name = (given + " " + surname).Trim();
            // A person whose given name and surname are both empty after trimming is written as
            // "Private".
            if (name.Length == 0) name = "Private";
            outRows.Add(new TreeRow {
                RelativeKey = relativeKey, Seq = seq, Name = name,
                GivenName = given, Surname = surname,
                BirthDateRaw = node.BirthDateRaw, BirthPlace = node.BirthPlace,
                DeathDateRaw = node.DeathDateRaw, DeathPlace = node.DeathPlace
            });
            WalkAhnentafel(map, node.FatherId, seq * 2, relativeKey, outRows);
            WalkAhnentafel(map, node.MotherId, seq * 2 + 1, relativeKey, outRows);
        }

        static string ParseMhPersonId(string personUrl)
        {
            // Null or whitespace gives an empty id, which makes the caller skip that match.
            if (string.IsNullOrWhiteSpace(personUrl)) return string.Empty;
            // A URL without the prefix is kept whole and is only cut to length.
            string id = personUrl.Replace("https://www.myheritage.com/pedigree-tree-", "");
            // Keeps at most the first 17 characters; shorter ids are returned unchanged.
            return id.Length > 17 ? id.Substring(0, 17) : id;
        }

        /// <summary>
        /// Writes the tree header and one line per row, converting the raw birth and death dates to
        /// years only at this point.
        /// </summary>
        void WriteTreeFile(List<TreeRow> rows, string path, CancellationToken token)
        {
            // Cancelling throws out of the loop, but the using block still closes the writer, so
            // the file keeps the header and the rows already written.
            using (StreamWriter writer = NewWriter(path))
            {
                writer.WriteLine(TreeHeader);
                foreach (TreeRow r in rows)
                {
                    token.ThrowIfCancellationRequested();
                    // A date with no readable four-digit year is written as 0.
                    writer.WriteLine(string.Join(",", new string[]{ Csv(r.RelativeKey), Num0(r.Seq), Csv(r.Name), Csv(r.GivenName),
                        Csv(r.Surname), Num0(ExtractYear(r.BirthDateRaw)), Csv(r.BirthPlace), Num0(ExtractYear(r.DeathDateRaw)), Csv(r.DeathPlace)}));
                }
            }
        }

        /// <summary>
        /// Loads every result row into memory before opening the file, then writes the header and
        /// one line per relative.
        /// </summary>
        async Task<string> WriteRelatives(string sql, string kitName, string label, CancellationToken token)
        {
            List<RelativeRow> rows = await dbman.GdatQueryAsync<RelativeRow>(sql);
            string path = OutPath(kitName, label, "Relatives");
            using (StreamWriter writer = NewWriter(path))
            {
                writer.WriteLine(RelativeHeader);
                foreach (RelativeRow r in rows)
                {
                    token.ThrowIfCancellationRequested();
                    // Notes are flattened to one line, and the location and surname fields become
                    // semicolon lists. Because commas are turned into semicolons, those list
                    // fields usually need no quoting.
                    writer.WriteLine(string.Join(",", new string[]{
                        Csv(r.ProfileKey), Csv(r.RelativeKey), Csv(r.RelativeName), Csv(r.ContactName), Csv(r.Gender), Csv(r.Side),
                        Csv(r.Email), Csv(r.MaternalHaplogroup), Csv(r.PaternalHaplogroup), Num1(r.SharedCM), Num0(r.Segments),
                        Num1(r.LongestSegment), Csv(r.FamilyTreeUrl), Csv(r.ProfileUrl), Csv(CleanNotes(r.Notes)),
                        Csv(r.Heritage), Csv(SemicolonList(r.FamilyLocations)), Csv(SemicolonList(r.Surnames))}));
                }
            }
            return path;
        }

        /// <summary>
        /// Same flow as WriteRelatives for the five ICW columns.
        /// </summary>
        async Task<string> WriteIcws(string sql, string kitName, string label, CancellationToken token)
        {
            List<IcwRow> rows = await dbman.GdatQueryAsync<IcwRow>(sql);
            string path = OutPath(kitName, label, "ICWs");
            using (StreamWriter writer = NewWriter(path))
            {
                writer.WriteLine(IcwHeader);
                foreach (IcwRow r in rows)
                {
                    token.ThrowIfCancellationRequested();
                    writer.WriteLine(string.Join(",", new string[]{Csv(r.Id1), Csv(r.Id2), Num1(r.TotalCM), Num0(r.Segments), Num1(r.LargestSegment)}));
                }
            }
            return path;
        }

        /// <summary>
        /// Same flow as WriteRelatives for segments, with one filter on the chromosome.
        /// </summary>
        async Task<string> WriteSegments(string sql, string kitName, string label, CancellationToken token)
        {
            List<SegmentRow> rows = await dbman.GdatQueryAsync<SegmentRow>(sql);
            string path = OutPath(kitName, label, "Segments");
            using (StreamWriter writer = NewWriter(path))
            {
                writer.WriteLine(SegmentHeader);
                foreach (SegmentRow r in rows)
                {
                    token.ThrowIfCancellationRequested();
                    // Rows with a chromosome of 0 or less are left out; this includes rows whose
                    // chromosome was null or empty and was defaulted to 0 in SQL.
                    if (r.Chr > 0)
                        writer.WriteLine(string.Join(",", new string[]{Csv(r.Id1), Csv(r.Id2), Num0(r.Chr), Num0(r.StartPoint),
                            Num0(r.EndPoint), Num1(r.CM), Num0(r.SNPs)}));
                }
            }
            return path;
        }

        /// <summary>
        /// Used for tree rows that already carry their numbering, as the Ancestry query supplies
        /// them.
        /// </summary>
        async Task<string> WriteTrees(string sql, string kitName, string label, CancellationToken token)
        {
            List<TreeRow> rows = await dbman.GdatQueryAsync<TreeRow>(sql);
            string path = OutPath(kitName, label, "Trees");
            WriteTreeFile(rows, path, token);
            return path;
        }

        StreamWriter NewWriter(string path)
        {
            // FileMode.Create replaces any existing file at the path, and the UTF-8 encoding is
            // built without a byte-order mark.
            return new StreamWriter(new FileStream(path, FileMode.Create), new UTF8Encoding(false));
        }

        string OutPath(string kitName, string label, string shape)
        {
            // A blank kit name becomes "Kit". Kit "Jane" with label "FTDNA" and shape "Segments"
            // gives the name cleaned by FileUtils.CleanFileName plus "_FTDNA_Segments.csv".
            string file = FileUtils.CleanFileName(string.IsNullOrWhiteSpace(kitName) ? "Kit" : kitName)
                          + "_" + label + "_" + shape + ".csv";
            return Path.Combine(ExportDir, file);
        }

        /// <summary>
        /// Null or empty values become an empty field. Others are quoted only when they contain a
        /// comma, quote, CR or LF.
        /// </summary>
        static string Csv(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Quoting wraps the value and doubles inner quotes, so a"b,c becomes "a""b,c".
            if (value.IndexOf(',') >= 0 || value.IndexOf('"') >= 0 || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// Always prints one decimal with '.', for example 12.34 gives 12.3 and 0 gives 0.0. The
        /// invariant culture keeps a comma-decimal locale from adding field separators.
        /// </summary>
        static string Num1(double v) { return v.ToString("0.0", CultureInfo.InvariantCulture); }

        /// <summary>
        /// The invariant culture keeps locale formatting out of whole numbers.
        /// </summary>
        static string Num0(int v) { return v.ToString(CultureInfo.InvariantCulture); }

        // Flatten notes to a single line so they fit one CSV row
        // (newlines would otherwise break the CSV row).
        static string CleanNotes(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // "a\r\nb" becomes "a; b": CR is removed and each LF becomes "; ".
            return s.Replace("\r", "").Replace("\n", "; ").Trim();
        }

        // Turn newline/comma/semicolon separated text into a semicolon list.
        static string SemicolonList(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            // Every separator becomes a semicolon, and empty pieces are dropped after trimming.
            // For example, "Smith, Jones\nBrown;;" gives "Smith;Jones;Brown".
            string[] parts = s.Replace('\n', ';').Replace('\r', ';').Replace(',', ';').Split(';');
            List<string> items = new List<string>();
            foreach (string part in parts)
            {
                string t = part.Trim();
                if (t.Length > 0) items.Add(t);
            }
            return string.Join(";", items);
        }

        // 4-digit year from a raw genealogy date (birthdate/deathdate), 0 if none.
        static int ExtractYear(string date)
        {
            if (string.IsNullOrWhiteSpace(date)) return 0;
            // Words are checked from last to first, so "1850 to 1855" gives 1855, and "abt. 1900"
            // gives 1900.
            string[] words = date.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = words.Length - 1; i >= 0; i--)
            {
                // Non-digits are stripped inside each word, so "c1850s" gives 1850. "3/4/1901"
                // gives "341901", which is not four digits, so the fallback below returns 1901.
                string digits = new string(words[i].Where(char.IsDigit).ToArray());
                if (digits.Length == 4 && int.TryParse(digits, out int y)) return y;
            }
            // The fallback turns every non-digit into a space and accepts a 4-digit run.
            // Punctuation between numbers separates them, so "1875-1880" gives 1875.
            string all = new string(date.Select(ch => char.IsDigit(ch) ? ch : ' ').ToArray());
            foreach (string w in all.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (w.Length == 4 && int.TryParse(w, out int y) ) return y;
            return 0;
        }

        /// <summary>
        /// Wraps the value in single quotes and doubles any inner quote, so O'Neil becomes
        /// 'O''Neil'; null becomes ''.
        /// </summary>
        static string Sql(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Does nothing when no progress sink was given; cnt and tot are the extractor's step
        /// number and total step count.
        /// </summary>
        static void Report(IProgress<ProgressClass> progress, string message, int cnt, int tot)
        {
            if (progress != null)
                progress.Report(new ProgressClass { message = message, cnt = cnt, tot = tot });
        }

        /// <summary>
        /// Each relatives query gives its columns aliases that equal these property names, so every
        /// source fills the same shape.
        /// </summary>
        class RelativeRow
        {
            public string ProfileKey { get; set; }
            public string RelativeKey { get; set; }
            public string RelativeName { get; set; }
            public string ContactName { get; set; }
            public string Gender { get; set; }
            public string Side { get; set; }
            public string Email { get; set; }
            public string MaternalHaplogroup { get; set; }
            public string PaternalHaplogroup { get; set; }
            public double SharedCM { get; set; }
            public int Segments { get; set; }
            public double LongestSegment { get; set; }
            public string FamilyTreeUrl { get; set; }
            public string ProfileUrl { get; set; }
            public string Notes { get; set; }
            public string Heritage { get; set; }
            public string FamilyLocations { get; set; }
            public string Surnames { get; set; }
        }

        /// <summary>
        /// Filled by the ICW queries through their Id1, Id2, TotalCM, Segments and LargestSegment
        /// aliases.
        /// </summary>
        class IcwRow
        {
            public string Id1 { get; set; }
            public string Id2 { get; set; }
            public double TotalCM { get; set; }
            public int Segments { get; set; }
            public double LargestSegment { get; set; }
        }

        /// <summary>
        /// Chr, StartPoint, EndPoint and SNPs arrive already cast to integers, and CM as a float,
        /// by each segment query.
        /// </summary>
        class SegmentRow
        {
            public string Id1 { get; set; }
            public string Id2 { get; set; }
            public int Chr { get; set; }
            public int StartPoint { get; set; }
            public int EndPoint { get; set; }
            public double CM { get; set; }
            public int SNPs { get; set; }
        }

        /// <summary>
        /// Used both as a query result for Ancestry trees and as the output of WalkAhnentafel.
        /// Dates stay raw until WriteTreeFile extracts the year.
        /// </summary>
        class TreeRow
        {
            public string RelativeKey { get; set; }
            public int Seq { get; set; }
            public string Name { get; set; }
            public string GivenName { get; set; }
            public string Surname { get; set; }
            public string BirthDateRaw { get; set; }
            public string BirthPlace { get; set; }
            public string DeathDateRaw { get; set; }
            public string DeathPlace { get; set; }
        }

        /// <summary>
        /// One entry per match to walk: RelativeKey labels the output rows, and RootPersonId is
        /// where the walk starts. For MyHeritage, RootPersonId holds a URL that is parsed later.
        /// </summary>
        class TreeMeta
        {
            public string TreeKey { get; set; }
            public string RelativeKey { get; set; }
            public string RootPersonId { get; set; }
        }

        /// <summary>
        /// FatherId and MotherId are the links WalkAhnentafel follows. TreeKey is selected only by
        /// the FTDNA query, where it groups persons by tree.
        /// </summary>
        class PersonNode
        {
            public string TreeKey { get; set; }
            public string PersonId { get; set; }
            public string GivenName { get; set; }
            public string Surname { get; set; }
            public string BirthDateRaw { get; set; }
            public string BirthPlace { get; set; }
            public string DeathDateRaw { get; set; }
            public string DeathPlace { get; set; }
            public string FatherId { get; set; }
            public string MotherId { get; set; }
        }
    }
}
