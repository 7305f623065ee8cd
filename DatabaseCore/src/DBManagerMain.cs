/*
 * Computes per-kit statistics for several DNA testing providers (match, ICW, chromosome, surname,
 * ancestor and tree counts) with aggregate SQL over each provider's own tables, and keeps them in
 * the DNA_KitSummary rollup table. KSLoadKits computes every kit at once. RebuildAllKitSummaries
 * feeds that result into a full rewrite of the rollup, and UpdateKitSummary refreshes one kit's
 * row after an import. KSLoadKitsFromRollup reads the rollup and falls back to KSLoadKits when the
 * table is empty or the read fails. The static helpers build escaped literals and name-filter
 * fragments that are spliced into queries such as the one in KSLoadSurnames. In every public
 * method an OperationCanceledException is rethrown, while other exceptions are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlnoTro.Logging;

namespace DatabaseCore
{
    public partial class DBManager
    {
        /// <summary>
        /// Loads kit summary data
        /// </summary>
        /// <returns>List of KSKit objects</returns>
        public async Task<List<KSKit>> KSLoadKits(bool rethrow = false)
        {
            // The result is assembled in stages. Ancestry rows come first from their own query,
            // with ICW counts merged in from a second one. The other four providers follow in one
            // UNION query, and LivingDNA/Genomelink rows are appended last, so the list is ordered
            // by provider group rather than sorted.
            try
            {
                // Ancestry ICW counts come from a separate query and are merged into the kit rows below.
                var ancestryQuery = @"
                    select 'Ancestry' as Company, p.name as KitName, m.testguid as KitIdentifier,
                        count(distinct t.Surname) as SurnameCount,
                        count(distinct t.personId) as AncestorCount,
                        count(distinct t.matchid) as TreeCount,
                        count(distinct m.matchguid) as MatchCount,
                        0 as ICWCount,
                        0 as ChromosomeCount
                    from DNA_Kits p
                    inner join Ancestry_matchGroups m on m.testguid = p.guid
                    left join Ancestry_matchTrees t on t.matchid = m.matchGuid
                    where p.company = 'Ancestry'
                    group by m.testGuid";

                // ICW count for Ancestry kits, counted per owning kit via the matchGroups join.
                var ancestryQuery2 = @"
                    select m.testguid as KitIdentifier, count(i.icwid) as ICWCount
                    from Ancestry_matchGroups m
                    inner join Ancestry_ICW i on i.matchid = m.matchGuid
                    group by m.testGuid";

                // Because of the inner join on DNA_Kits with company 'Ancestry', only Ancestry
                // kits registered in DNA_Kits that have at least one match group appear. The query
                // groups by testGuid, giving one row per kit with ICWCount and ChromosomeCount
                // both fixed at 0 for now.
                var ancestryKits = await dbConnection.QueryAsync<KSKit>(ancestryQuery);
                // Yields one row per testguid that has at least one ICW link. Only KitIdentifier
                // and ICWCount are mapped into each KSKit, and the other fields keep their
                // defaults.
                var ancestryICWByKit = await dbConnection.QueryAsync<KSKit>(ancestryQuery2);
                // Lookup from kit identifier to ICW count. A Dictionary's default string comparer
                // is case-sensitive, so both queries must produce the identifier with identical
                // casing for a merge to happen.
                var icwByKit = new Dictionary<string, int>();
                // Because the query groups by testGuid, each identifier should occur once. If it
                // did repeat, the indexer assignment would keep the last value rather than throw.
                foreach (var icwRow in ancestryICWByKit)
                {
                    // Rows with a null identifier are skipped because a null key would make the
                    // Dictionary indexer throw.
                    if (icwRow.KitIdentifier != null) icwByKit[icwRow.KitIdentifier] = icwRow.ICWCount;
                }
                // Kits missing from the ICW lookup keep the 0 that the first query returned.
                foreach (var kit in ancestryKits)
                {
                    // For example, if kit "abc" has 12 ICW rows across its matches,
                    // icwByKit["abc"] is 12 and that kit's ICWCount changes from 0 to 12.
                    if (kit.KitIdentifier != null && icwByKit.TryGetValue(kit.KitIdentifier, out var icw))
                    {
                        // The change is made to the KSKit object held in ancestryKits, so the
                        // merged value goes out with the returned list.
                        kit.ICWCount = icw;
                    }
                }

                // Each UNION branch starts from a per-kit match count subquery m and left-joins
                // the other counts, so every kit with at least one match yields a row and absent
                // counts become 0 through ifnull. UNION removes duplicate rows, but the literal
                // Company column differs between branches, so rows from different providers never
                // merge. KitName comes from a left join and can be null when the kit has no
                // DNA_Kits or GM_Kit row. For 23andMe, TreeCount is 1 when any named ancestor
                // exists and 0 otherwise, and ChromosomeCount counts distinct ShareID1 values
                // rather than rows.
                var query = @"
                    select 'FTDNA' as Company, k.name as KitName, m.ekit1 as KitIdentifier,
                        ifnull(t.SurnameCount, 0) as SurnameCount,
                        ifnull(t.AncestorCount, 0) as AncestorCount,
                        ifnull(t.TreeCount, 0) as TreeCount,
                        m.MatchCount,
                        ifnull(i.ICWCount, 0) as ICWCount,
                        ifnull(c.ChromosomeCount, 0) as ChromosomeCount
                    from (
                        select ekit1, count(distinct id) as MatchCount
                        from FTDNA_Matches2 group by ekit1
                    ) m
                    left join DNA_Kits k on k.guid = m.ekit1
                    left join (
                        -- Distinct surnames/ancestors/trees across ALL trees linked to the kit's matches
                        -- (DGTree.matchID = the match's eKit2). No source filter: includes both FTDNA-native
                        -- and MyHeritage trees, matching the KSLoadSurnames/KSLoadAncestors search.
                        select fm.ekit1,
                            count(distinct upper(di.surname)) as SurnameCount,
                            count(distinct di.id) as AncestorCount,
                            count(distinct dt.id) as TreeCount
                        from FTDNA_Matches2 fm
                        inner join DGTree dt on dt.matchID = fm.eKit2
                        inner join DGIndividual di on di.treeid = dt.id
                        where ifnull(di.surname, ' ') > ' '
                        group by fm.ekit1
                    ) t on m.ekit1 = t.ekit1
                    left join (
                        select mc.ekit1, count(*) as ChromosomeCount
                        from FTDNA_matches2 mc
                        inner join FTDNA_Chromo2 cc on mc.ekit1 = cc.ekit1 and mc.ekit2 = cc.ekit2
                        group by mc.ekit1
                    ) c on m.ekit1 = c.ekit1
                    left join (
                        select eKitKit, count(*) as ICWCount
                        from FTDNA_ICW2 group by eKitKit
                    ) i on m.ekit1 = i.eKitKit

                    UNION

                    select 'MyHeritage' as Company, k.name as KitName, m.testid as KitIdentifier,
                        ifnull(ta.SurnameCount, 0) as SurnameCount,
                        ifnull(ta.AncestorCount, 0) as AncestorCount,
                        ifnull(ta.TreeCount, 0) as TreeCount,
                        m.MatchCount,
                        ifnull(i.ICWCount, 0) as ICWCount,
                        ifnull(c.ChromosomeCount, 0) as ChromosomeCount
                    from (
                        select testid, count(distinct matchid) as MatchCount
                        from MH_Match group by testid
                    ) m
                    left join DNA_Kits k on m.testid = replace(k.guid,'dnakit-','D-') and k.company='MyHeritage'
                    left join (
                        select mm.testid,
                            count(distinct a.surname) as SurnameCount,
                            count(distinct a.id) as AncestorCount,
                            count(distinct t.id) as TreeCount
                        from MH_Match mm
                        inner join MH_Tree t on mm.tree_url = t.treeurl
                        inner join MH_Ancestors a on t.id = a.treeid
                        group by mm.testid
                    ) ta on m.testid = ta.testid
                    left join (
                        select guid1, count(*) as ChromosomeCount
                        from MH_Chromo group by guid1
                    ) c on m.testid = c.guid1
                    left join (
                        select mm.testid, count(*) as ICWCount
                        from MH_Match mm
                        inner join MH_ICW i on mm.matchid = i.id1
                        group by mm.testid
                    ) i on m.testid = i.testid

                    UNION

                    select '23andMe' as Company, k.name as KitName, m.psid as KitIdentifier,
                        ifnull(t.SurnameCount, 0) as SurnameCount,
                        ifnull(t.AncestorCount, 0) as AncestorCount,
                        CASE WHEN ifnull(t.AncestorCount, 0) > 0 THEN 1 ELSE 0 END as TreeCount,
                        m.MatchCount,
                        ifnull(i.ICWCount, 0) as ICWCount,
                        ifnull(c.ChromosomeCount, 0) as ChromosomeCount
                    from (
                        select psid, count(distinct ehid) as MatchCount
                        from MeAnd23W_Relatives group by psid
                    ) m
                    left join DNA_Kits k on k.guid = m.psid
                    left join (
                        select psid,
                            count(distinct last_name) as SurnameCount,
                            count(distinct node_id) as AncestorCount
                        from MeAnd23W_FamilyTree
                        where ifnull(last_name, ' ') > ' '
                        group by psid
                    ) t on m.psid = t.psid
                    left join (
                        select id1, count(*) as ICWCount
                        from MeAnd23W_ICW group by id1
                    ) i on m.psid = i.id1
                    left join (
                        select ShareID, count(distinct ShareID1) as ChromosomeCount
                        from MeAnd23W_FIANew group by ShareID
                    ) c on m.psid = c.ShareID

                    UNION

                    select 'Gedmatch' as Company, k2.name as KitName, m.kita as KitIdentifier,
                        ifnull(ca.SurnameCount, 0) as SurnameCount,
                        ifnull(ca.AncestorCount, 0) as AncestorCount,
                        ifnull(ca.TreeCount, 0) as TreeCount,
                        m.MatchCount,
                        ifnull(i.ICWCount, 0) as ICWCount,
                        ifnull(c.ChromosomeCount, 0) as ChromosomeCount
                    from (
                        select kita, count(distinct kitb) as MatchCount
                        from GM_Match group by kita
                    ) m
                    left join GM_Kit k2 on k2.kit_num = m.kita
                    left join (
                        select gm.kita as kita,
                            count(distinct upper(di.surname)) as SurnameCount,
                            count(distinct di.Id) as AncestorCount,
                            count(distinct dt.Id) as TreeCount
                        from GM_Match gm
                        inner join GM_Kit gk on gk.kit_num = gm.kitb
                        inner join DGTree dt on dt.matchID = gk.WTNameID and dt.source = 'WikiTree'
                        inner join DGIndividual di on di.treeid = dt.Id and di.source = 'WikiTree'
                        where ifnull(di.surname, ' ') > ' '
                        group by gm.kita
                    ) ca on m.kita = ca.kita
                    left join (
                        select kita, count(*) as ChromosomeCount
                        from GM_Segment group by kita
                    ) c on m.kita = c.kita
                    left join (
                        -- GM_ICW rows store match-pair edges (kita=sourceMatch, kitb=targetMatch);
                        -- neither column is the user's kit. Attribute each edge to a user kit by
                        -- joining both endpoints against GM_Match (per-user matches list).
                        select ma.kita as kita, count(*) as ICWCount
                        from GM_ICW gi
                        inner join GM_Match ma on ma.kitb = gi.kita
                        inner join GM_Match mb on mb.kita = ma.kita and mb.kitb = gi.kitb
                        group by ma.kita
                    ) i on m.kita = i.kita
                ";

                // Returns one row per kit for FTDNA, MyHeritage, 23andMe and Gedmatch.
                var kits = await dbConnection.QueryAsync<KSKit>(query);
                // The Ancestry list is reused as the combined result list, which is why Ancestry
                // rows come first.
                ancestryKits.AddRange(kits);
                // Null is passed here, whereas UpdateKitSummary passes one identifier. Only match,
                // ICW and chromosome counts are copied, so SurnameCount, AncestorCount and
                // TreeCount keep their KSKit default values for these rows.
                foreach (var s in await LoadLivingDnaGenomelinkKits(null))
                    ancestryKits.Add(new KSKit { Company = s.Company, KitName = s.KitName, KitIdentifier = s.KitIdentifier, MatchCount = s.MatchCount, ICWCount = s.ICWCount, ChromosomeCount = s.ChromosomeCount });
                // All rows from every provider group end up in the one returned list.
                return ancestryKits;
            }
            // Cancellation must propagate.
            catch (OperationCanceledException)
            {
                // The exception is rethrown unchanged with its original stack.
                throw;
            }
            catch (Exception ex)
            {
                // Any failure other than cancellation is logged and yields an empty list, except
                // during a rebuild, where it is rethrown.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, "Error loading kit summaries", "KSLoadKits");
                // RebuildAllKitSummaries sets rethrow. If a failed load returned an empty list
                // there instead, the rebuild would delete every rollup row and insert none.
                if (rethrow) throw;
                // Callers that display kits get an empty list rather than an exception, so an
                // error looks like "no kits" apart from the log entry.
                return new List<KSKit>(); // Return empty list on error
            }
        }

        /// <summary>
        /// Loads kit summary data from the DNA_KitSummary rollup table (fast path)
        /// Falls back to KSLoadKits() if the rollup table is empty
        /// </summary>
        public async Task<List<KSKit>> KSLoadKitsFromRollup()
        {
            // This path reads precomputed rows rather than running the aggregate SQL, which is the
            // cost KSLoadKits pays on every call.
            try
            {
                // Rows with MatchCount 0 are excluded, and the SQL orders the rest by Company and
                // then KitName. That ordering differs from KSLoadKits, which returns rows grouped
                // by provider in query order.
                var summaries = await dbConnection.QueryAsync<DNA_KitSummary>(
                    "SELECT * FROM DNA_KitSummary WHERE MatchCount > 0 ORDER BY Company, KitName");

                // A table that has rows but none with MatchCount above 0 also counts as empty here
                // and triggers the fallback.
                if (!summaries.Any())
                {
                    // Rollup table is empty, fall back to full query
                    System.Console.WriteLine("Rollup table empty, falling back to full query. Consider running RebuildAllKitSummaries()");
                    // The fallback uses KSLoadKits' default rethrow of false, so a failure there
                    // yields an empty list rather than an exception. Nothing is written back to
                    // the rollup on this path.
                    return await KSLoadKits();
                }

                // Copies every count and LastUpdated into a KSKit. The rollup is the only path
                // that fills LastUpdated, since KSLoadKits never sets it.
                return summaries.Select(s => new KSKit
                {
                    Company = s.Company,
                    KitIdentifier = s.KitIdentifier,
                    KitName = s.KitName,
                    MatchCount = s.MatchCount,
                    ICWCount = s.ICWCount,
                    ChromosomeCount = s.ChromosomeCount,
                    SurnameCount = s.SurnameCount,
                    AncestorCount = s.AncestorCount,
                    TreeCount = s.TreeCount,
                    LastUpdated = s.LastUpdated
                }).ToList();
            }
            // Cancellation must propagate; other failures are logged before falling back to the full query.
            catch (OperationCanceledException)
            {
                // The exception is rethrown unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // The error is logged at info level with only the message, so the stack trace is
                // not recorded here.
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DatabaseOperation, "Error loading from rollup table: " + ex.Message + ", falling back to full query", "KSLoadKitsFromRollup");
                // Any read failure, such as the table not existing, degrades to the full aggregate
                // query.
                return await KSLoadKits();
            }
        }

        /// <summary>
        /// Updates the summary stats for a specific kit after its import completes
        /// </summary>
        public async Task UpdateKitSummary(string company, string kitIdentifier)
        {
            // Recomputes one kit with the same per-provider SQL as KSLoadKits, filtered to that
            // kit, and writes the row with InsertOrReplaceAsync. A kit with no matches yields no
            // row, and its existing rollup row, if any, is left as it was.
            try
            {
                // A null identifier becomes "" so that Replace and the later string concatenation
                // do not throw.
                kitIdentifier = kitIdentifier ?? "";
                // Single quotes are doubled for the SQL string literals; for example, O'Brien
                // becomes O''Brien.
                var escaped = kitIdentifier.Replace("'", "''");

                // Ancestry gets a separate path because its ICW count needs a second query,
                // mirroring KSLoadKits.
                if (company == "Ancestry")
                {
                    // Unlike KSLoadKits, this query left-joins DNA_Kits, so an unregistered kit
                    // still gets a row, with KitName falling back to the testguid. The where
                    // clause restricts the query to one kit, so it returns at most one group.
                    var ancestryQuery = $@"
                        select 'Ancestry' as Company, ifnull(k.name, m.testguid) as KitName, m.testguid as KitIdentifier,
                            count(distinct t.Surname) as SurnameCount,
                            count(distinct t.personId) as AncestorCount,
                            count(distinct t.matchid) as TreeCount,
                            count(distinct m.matchguid) as MatchCount,
                            0 as ICWCount,
                            0 as ChromosomeCount,
                            datetime('now') as LastUpdated
                        from Ancestry_matchGroups m
                        left join DNA_Kits k on k.guid = m.testguid and k.company = 'Ancestry'
                        left join Ancestry_matchTrees t on t.matchid = m.matchGuid
                        where m.testguid = '{escaped}'
                        group by m.testGuid";

                    // The Ancestry ICW count is read by its own query and set on the summary afterwards.
                    var ancestryICWQuery = $@"
                        select count(i.icwid)
                        from Ancestry_matchGroups m
                        inner join Ancestry_ICW i on i.matchid = m.matchGuid
                        where m.testguid = '{escaped}'";

                    // Each result row is mapped onto the DNA_KitSummary columns, including the
                    // LastUpdated text from datetime('now').
                    var ancestryKits = await dbConnection.QueryAsync<DNA_KitSummary>(ancestryQuery);
                    // If the kit has no match groups, the grouped query returns no rows and
                    // summary is null.
                    var summary = ancestryKits.FirstOrDefault();
                    // Nothing is written when the kit has no match groups.
                    if (summary != null)
                    {
                        // count() with no matching rows returns 0, so the scalar is always an
                        // integer and never null.
                        summary.ICWCount = await dbConnection.ExecuteScalarAsync<int>(ancestryICWQuery);
                        // INSERT OR REPLACE overwrites any existing row that has the same primary
                        // key, or adds a new one.
                        await dbConnection.InsertOrReplaceAsync(summary);
                    }
                    // Returning here keeps the Ancestry branch from falling through to the switch
                    // below.
                    return;
                }

                // Each branch is the matching KSLoadKits UNION branch with '{escaped}' filters
                // added inside every subquery, so only this kit is aggregated. The Gedmatch branch
                // additionally falls back to the kit number for KitName. Any other company,
                // including LivingDNA and Genomelink, maps to null.
                string? query = company switch
                {
                    "FTDNA" => $@"
                        select 'FTDNA' as Company, k.name as KitName, m.ekit1 as KitIdentifier,
                            ifnull(t.SurnameCount, 0) as SurnameCount,
                            ifnull(t.AncestorCount, 0) as AncestorCount,
                            ifnull(t.TreeCount, 0) as TreeCount,
                            m.MatchCount,
                            ifnull(i.ICWCount, 0) as ICWCount,
                            ifnull(c.ChromosomeCount, 0) as ChromosomeCount,
                            datetime('now') as LastUpdated
                        from (
                            select ekit1, count(distinct id) as MatchCount
                            from FTDNA_Matches2 where ekit1 = '{escaped}' group by ekit1
                        ) m
                        left join DNA_Kits k on k.guid = m.ekit1
                        left join (
                            -- Distinct counts across ALL trees linked to the kit's matches (matchID = eKit2),
                            -- both FTDNA-native and MyHeritage — matches the search queries and KSLoadKits.
                            select fm.ekit1,
                                count(distinct upper(di.surname)) as SurnameCount,
                                count(distinct di.id) as AncestorCount,
                                count(distinct dt.id) as TreeCount
                            from FTDNA_Matches2 fm
                            inner join DGTree dt on dt.matchID = fm.eKit2
                            inner join DGIndividual di on di.treeid = dt.id
                            where fm.ekit1 = '{escaped}' and ifnull(di.surname, ' ') > ' '
                            group by fm.ekit1
                        ) t on m.ekit1 = t.ekit1
                        left join (
                            select mc.ekit1, count(*) as ChromosomeCount
                            from FTDNA_matches2 mc
                            inner join FTDNA_Chromo2 cc on mc.ekit1 = cc.ekit1 and mc.ekit2 = cc.ekit2
                            where mc.ekit1 = '{escaped}'
                            group by mc.ekit1
                        ) c on m.ekit1 = c.ekit1
                        left join (
                            select eKitKit, count(*) as ICWCount
                            from FTDNA_ICW2 where eKitKit = '{escaped}' group by eKitKit
                        ) i on m.ekit1 = i.eKitKit",

                    "MyHeritage" => $@"
                        select 'MyHeritage' as Company, k.name as KitName, m.testid as KitIdentifier,
                            ifnull(ta.SurnameCount, 0) as SurnameCount,
                            ifnull(ta.AncestorCount, 0) as AncestorCount,
                            ifnull(ta.TreeCount, 0) as TreeCount,
                            m.MatchCount,
                            ifnull(i.ICWCount, 0) as ICWCount,
                            ifnull(c.ChromosomeCount, 0) as ChromosomeCount,
                            datetime('now') as LastUpdated
                        from (
                            select testid, count(distinct matchid) as MatchCount
                            from MH_Match where testid = '{escaped}' group by testid
                        ) m
                        left join DNA_Kits k on m.testid = replace(k.guid,'dnakit-','D-') and k.company='MyHeritage'
                        left join (
                            select mm.testid,
                                count(distinct a.surname) as SurnameCount,
                                count(distinct a.id) as AncestorCount,
                                count(distinct t.id) as TreeCount
                            from MH_Match mm
                            inner join MH_Tree t on mm.tree_url = t.treeurl
                            inner join MH_Ancestors a on t.id = a.treeid
                            where mm.testid = '{escaped}'
                            group by mm.testid
                        ) ta on m.testid = ta.testid
                        left join (
                            select guid1, count(*) as ChromosomeCount
                            from MH_Chromo where guid1 = '{escaped}' group by guid1
                        ) c on m.testid = c.guid1
                        left join (
                            select mm.testid, count(*) as ICWCount
                            from MH_Match mm
                            inner join MH_ICW i on mm.matchid = i.id1
                            where mm.testid = '{escaped}'
                            group by mm.testid
                        ) i on m.testid = i.testid",

                    "23andMe" => $@"
                        select '23andMe' as Company, k.name as KitName, m.psid as KitIdentifier,
                            ifnull(t.SurnameCount, 0) as SurnameCount,
                            ifnull(t.AncestorCount, 0) as AncestorCount,
                            CASE WHEN ifnull(t.AncestorCount, 0) > 0 THEN 1 ELSE 0 END as TreeCount,
                            m.MatchCount,
                            ifnull(i.ICWCount, 0) as ICWCount,
                            ifnull(c.ChromosomeCount, 0) as ChromosomeCount,
                            datetime('now') as LastUpdated
                        from (
                            select psid, count(distinct ehid) as MatchCount
                            from MeAnd23W_Relatives where psid = '{escaped}' group by psid
                        ) m
                        left join DNA_Kits k on k.guid = m.psid
                        left join (
                            select psid,
                                count(distinct last_name) as SurnameCount,
                                count(distinct node_id) as AncestorCount
                            from MeAnd23W_FamilyTree
                            where ifnull(last_name, ' ') > ' ' and psid = '{escaped}'
                            group by psid
                        ) t on m.psid = t.psid
                        left join (
                            select id1, count(*) as ICWCount
                            from MeAnd23W_ICW where id1 = '{escaped}' group by id1
                        ) i on m.psid = i.id1
                        left join (
                            select ShareID, count(distinct ShareID1) as ChromosomeCount
                            from MeAnd23W_FIANew where ShareID = '{escaped}' group by ShareID
                        ) c on m.psid = c.ShareID",

                    "Gedmatch" => $@"
                        select 'Gedmatch' as Company, ifnull(k.name, m.kita) as KitName, m.kita as KitIdentifier,
                            ifnull(ca.SurnameCount, 0) as SurnameCount,
                            ifnull(ca.AncestorCount, 0) as AncestorCount,
                            ifnull(ca.TreeCount, 0) as TreeCount,
                            m.MatchCount,
                            ifnull(i.ICWCount, 0) as ICWCount,
                            ifnull(c.ChromosomeCount, 0) as ChromosomeCount,
                            datetime('now') as LastUpdated
                        from (
                            select kita, count(distinct kitb) as MatchCount
                            from GM_Match where kita = '{escaped}' group by kita
                        ) m
                        left join GM_Kit k on k.kit_num = m.kita
                        left join (
                            select gm.kita as kita,
                                count(distinct upper(di.surname)) as SurnameCount,
                                count(distinct di.Id) as AncestorCount,
                                count(distinct dt.Id) as TreeCount
                            from GM_Match gm
                            inner join GM_Kit gk on gk.kit_num = gm.kitb
                            inner join DGTree dt on dt.matchID = gk.WTNameID and dt.source = 'WikiTree'
                            inner join DGIndividual di on di.treeid = dt.Id and di.source = 'WikiTree'
                            where ifnull(di.surname, ' ') > ' ' and gm.kita = '{escaped}'
                            group by gm.kita
                        ) ca on m.kita = ca.kita
                        left join (
                            select kita, count(*) as ChromosomeCount
                            from GM_Segment where kita = '{escaped}' group by kita
                        ) c on m.kita = c.kita
                        left join (
                            select ma.kita as kita, count(*) as ICWCount
                            from GM_ICW gi
                            inner join GM_Match ma on ma.kitb = gi.kita
                            inner join GM_Match mb on mb.kita = ma.kita and mb.kitb = gi.kitb
                            where ma.kita = '{escaped}'
                            group by ma.kita
                        ) i on m.kita = i.kita",

                    _ => null
                };
                // These two providers have no SQL in the switch, so they are handled through the
                // shared loader and return early.
                if (company == "LivingDNA" || company == "Genomelink")
                {
                    // Only rows whose Company matches the requested one are written, so a row for
                    // the other provider returned for the same identifier is not stored.
                    foreach (var row in await LoadLivingDnaGenomelinkKits(kitIdentifier))
                        if (row.Company == company) await dbConnection.InsertOrReplaceAsync(row);
                    // Returning here skips the null-query check below, which would otherwise do
                    // nothing for these companies.
                    return;
                }
                // An unrecognised company leaves query null, and the method returns without
                // writing anything or logging.
                if (query != null)
                {
                    // Because of the per-kit where filters and grouping, this returns zero or one
                    // row.
                    var rows = await dbConnection.QueryAsync<DNA_KitSummary>(query);
                    // There is no row when the kit has no matches in that provider's match table.
                    var summary = rows.FirstOrDefault();
                    // A missing row leaves any existing summary row untouched rather than deleting
                    // it.
                    if (summary != null)
                    {
                        // The existing row for this kit is replaced, provided the table's primary
                        // key identifies it.
                        await dbConnection.InsertOrReplaceAsync(summary);
                    }
                }
            }
            // Cancellation must propagate; other failures are logged.
            catch (OperationCanceledException)
            {
                // The exception is rethrown unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are only logged at info level and swallowed, so the caller cannot
                // tell whether the summary was written.
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DatabaseOperation, "Error updating kit summary for " + company + "/" + kitIdentifier + ": " + ex.Message, "UpdateKitSummary");
            }
        }

        /// <summary>
        /// Rebuilds the entire DNA_KitSummary rollup table from scratch
        /// Call this once to populate the table, or anytime you need a full refresh
        /// </summary>
        public async Task RebuildAllKitSummaries()
        {
            // Recomputes every kit and replaces the rollup table contents with the result.
            try
            {
                // With rethrow set, a failed load jumps straight to the catch below before the
                // table is touched, so existing rollup rows are kept.
                var kits = await KSLoadKits(rethrow: true);
                // The delete and the inserts run together in one gated transaction.
                await RunInTransactionGatedAsync(dbConn =>
                {
                    // Every row is cleared, so kits that no longer have matches do not keep stale
                    // summaries.
                    dbConn.Execute("DELETE FROM DNA_KitSummary");
                    // Computed once, so every row in the rebuild shares one timestamp. The value
                    // is local wall-clock time in the same text layout that SQLite's datetime()
                    // produces.
                    var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // Uses the synchronous Insert on dbConn, the connection handed to the
                    // callback, not the async dbConnection field.
                    foreach (var kit in kits)
                    {
                        // KitName can be null for kits that have no DNA_Kits or GM_Kit row.
                        // LivingDNA and Genomelink rows carry zero surname, ancestor and tree
                        // counts, as set in KSLoadKits.
                        var summary = new DNA_KitSummary
                        {
                            KitIdentifier = kit.KitIdentifier,
                            Company = kit.Company,
                            KitName = kit.KitName,
                            MatchCount = kit.MatchCount,
                            ICWCount = kit.ICWCount,
                            ChromosomeCount = kit.ChromosomeCount,
                            SurnameCount = kit.SurnameCount,
                            AncestorCount = kit.AncestorCount,
                            TreeCount = kit.TreeCount,
                            LastUpdated = now
                        };
                        // The rows are plain inserts rather than INSERT OR REPLACE, relying on the
                        // delete above having emptied the table first.
                        dbConn.Insert(summary);
                    }
                });
            }
            // Cancellation must propagate.
            catch (OperationCanceledException)
            {
                // The exception is rethrown unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // This catch also receives exceptions thrown inside the transaction callback, not
                // only those from the load.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, "Error rebuilding kit summaries", "RebuildAllKitSummaries");
                // A failed rebuild is logged and not rethrown.
            }
        }

        /// <summary>
        /// Escapes single quotes in a literal spliced into a query. Null becomes an empty string.
        /// </summary>
        private static string SqlLit(string? v) => (v ?? string.Empty).Replace("'", "''");

        /// <summary>
        /// Filter that drops rows whose given name is empty, '?', or a placeholder
        /// such as PRIVATE, LIVING or UNKNOWN (angle brackets, plain or HTML-encoded, are ignored).
        /// </summary>
        private static string PersonNameFilter(string givenCol)
            => " and trim(coalesce(" + givenCol + ",'')) <> '' and trim(" + givenCol + ") <> '?'"
               + " and replace(replace(replace(replace(upper(trim(" + givenCol + ")),'&LT;',''),'&GT;',''),'<',''),'>','') not in ('PRIVATE','LIVING','UNKNOWN')";

        // Upper-cases a given-name column and strips periods.
        private static string NormGiven(string col)
            => "replace(upper(" + col + "),'.','')";

        // Upper-cases a surname column and strips apostrophes.
        private static string NormSurname(string col)
            => "replace(upper(" + col + "),'''','')";

        /// <summary>
        /// Builds an equality predicate on an escaped literal, or "IS NULL" when the value is missing.
        /// </summary>
        private static string DateEq(string col, string? val, bool isNull)
        {
            // The isNull flag alone decides the form, not val. If isNull is false and val is null,
            // SqlLit turns val into "" and the predicate becomes col = ''. For example,
            // DateEq("d.birth", "1850", false) gives d.birth = '1850'.
            if (!isNull)
                return col + " = '" + SqlLit(val) + "'";
            // A plain '=' comparison never matches NULL in SQL, so a missing value needs IS NULL
            // to find rows where the column is empty.
            return col + " IS NULL";
        }

        /// <summary>
        /// KeyStats per-kit surnames: for a kit, every distinct surname with the number of
        /// distinct given names and trees carrying it, most frequent first.
        /// Returns an empty list for an unknown company or on error.
        /// </summary>
        public async Task<List<KSSurname>> KSLoadSurnames(string Company, string KitIdentifier)
        {
            // Each provider branch joins the kit's matches to their tree individuals, keeps rows
            // with a surname and a usable given name, and groups by upper-cased surname. For
            // example, Smith and SMITH form one row. With a bare column in a grouped query, SQLite
            // takes the displayed Surname from one of that group's rows.
            try
            {
                // NameCount counts distinct upper-cased given names and TreeCount counts distinct
                // trees. Ancestry counts matchTreeId, FTDNA includes trees of any source, and
                // Gedmatch uses only WikiTree trees and individuals reached through
                // GM_Kit.WTNameID. PersonNameFilter starts with " and ", so it is appended after
                // the kit condition. The "var g when" arm behaves like a constant match on
                // "Gedmatch".
                string? query = Company switch
                {
                    "Ancestry" => "select t.Surname, "
                        + "count(distinct upper(t.Given)) as NameCount, "
                        + "count(distinct m.matchTreeId) as TreeCount "
                        + " from Ancestry_matchGroups m "
                        + "join Ancestry_matchTrees t on t.matchid = m.matchGuid "
                        + "where ifnull(t.Surname, ' ') > ' ' "
                        + "and m.testguid = '" + SqlLit(KitIdentifier) + "'" + PersonNameFilter("t.Given")
                        + " group by upper(t.Surname)"
                        + " ORDER BY NameCount DESC, TreeCount DESC",
                    // FTDNA keys per-provider matches by ekit1.
                    "FTDNA" => "select di.surname as Surname, "
                           + "count(distinct upper(di.given)) as NameCount, "
                           + "count(distinct dt.id) as TreeCount "
                           + "from FTDNA_Matches2 fm "
                           + "inner join DGTree dt on dt.matchID = fm.eKit2 "
                           + "inner join DGIndividual di on di.treeid = dt.id "
                           + "where ifnull(di.surname, ' ') > ' ' and fm.ekit1 = '" + SqlLit(KitIdentifier) + "'" + PersonNameFilter("di.given")
                           + " group by upper(di.surname)"
                           + " ORDER BY NameCount DESC, TreeCount DESC",
                    // MyHeritage keys per-provider matches by testid.
                    "MyHeritage" => "select a.surname as Surname, "
                        + "count(distinct upper(a.given)) as NameCount, "
                        + "count(distinct t.id) as TreeCount "
                        + "from MH_Match m INNER JOIN MH_Tree t on m.tree_url = t.treeurl "
                        + "INNER JOIN MH_Ancestors a on t.id = a.treeid "
                        + "where ifnull(a.surname, ' ') > ' ' and m.testid = '" + SqlLit(KitIdentifier) + "'" + PersonNameFilter("a.given")
                        + " group by upper(a.surname)"
                        + " ORDER BY NameCount DESC, TreeCount DESC",
                    var g when g == "Gedmatch" =>
                        "select di.surname as Surname, "
                        + "count(distinct upper(di.given)) as NameCount, "
                        + "count(distinct dt.Id) as TreeCount "
                        + "from GM_Match m "
                        + "inner join GM_Kit k on k.kit_num = m.kitb "
                        + "inner join DGTree dt on dt.matchID = k.WTNameID and dt.source = 'WikiTree' "
                        + "inner join DGIndividual di on di.treeid = dt.Id and di.source = 'WikiTree' "
                        + "where ifnull(di.surname, ' ') > ' ' and m.kita = '" + SqlLit(KitIdentifier) + "'" + PersonNameFilter("di.given")
                        + " group by upper(di.surname)"
                        + " ORDER BY NameCount DESC, TreeCount DESC",
                    _ => null,
                };
                // A null query, meaning an unsupported company such as 23andMe or LivingDNA, falls
                // through to the empty list at the end.
                if (query != null)
                {
                    // QueryAsync already returns a List, so the result is returned as it is.
                    return await dbConnection.QueryAsync<KSSurname>(query);
                }
            }
            // Cancellation must propagate.
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Only the message is used as the log text, with "DatabaseOperation" as the
                // operation name. The method then returns an empty list instead of rethrowing.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, "DatabaseOperation");
            }
            // Reached both for an unsupported company and after a logged error, so callers cannot
            // tell these cases apart from a kit that simply has no surnames.
            return new List<KSSurname>();
        }
    }
}
