using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlnoTro.Logging;

namespace DatabaseCore
{
    /// <summary>One kit with gathered match trees, as listed on the My Trees page.</summary>
    public class KitTreeCount
    {
        public string? KitGuid { get; set; }
        public string? KitName { get; set; }
        public string? Company { get; set; }
        public int MatchTreeCount { get; set; }
        public int PersonCount { get; set; }
    }

    /// <summary>
    /// Family trees: the match trees each company's gather stores (Ancestry_matchTrees; DGTree and
    /// DGIndividual for FamilyTreeDNA and WikiTree; MH_Tree and MH_Ancestors for MyHeritage), the
    /// GEDCOM trees the user uploads (DGTree with source "gedcom"), and which tree stands for a kit
    /// (Kit_TreeAssignment).
    /// </summary>
    public partial class DBManager
    {
        private const int TreeQueryChunk = 400;

        /// <summary>
        /// The ids as given plus their upper-case forms (gathered guids are stored upper-case), so
        /// an IN list matches either spelling and can still use the column's index.
        /// </summary>
        private static List<string> IdsWithUpper(IEnumerable<string> ids)
            => (ids ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrEmpty(s))
                .SelectMany(s => new[] { s, s.ToUpperInvariant() })
                .Distinct(StringComparer.Ordinal)
                .ToList();

        /// <summary>Runs <paramref name="sqlWithIn"/> (with "{IN}" for the placeholders) over the ids in chunks.</summary>
        private async Task<List<T>> QueryByIdsAsync<T>(string sqlWithIn, List<string> ids, params object[] leadingArgs) where T : new()
        {
            var result = new List<T>();
            for (int i = 0; i < ids.Count; i += TreeQueryChunk)
            {
                var chunk = ids.Skip(i).Take(TreeQueryChunk).ToList();
                string sql = sqlWithIn.Replace("{IN}", string.Join(",", chunk.Select(_ => "?")));
                // A query naming the list more than once gets the ids once per use.
                int uses = (sqlWithIn.Length - sqlWithIn.Replace("{IN}", "").Length) / 4;
                var args = leadingArgs.Concat(Enumerable.Repeat(chunk, uses).SelectMany(c => c).Cast<object>()).ToArray();
                result.AddRange(await dbConnection.QueryAsync<T>(sql, args));
            }
            return result;
        }

        // ---- Match trees -------------------------------------------------------------------

        /// <summary>The Ancestry match-tree rows of the given matches.</summary>
        public Task<List<Ancestry_matchTrees>> GetMatchTreeForMatches(List<string> matchGuids)
            => QueryByIdsAsync<Ancestry_matchTrees>(
                "SELECT * FROM Ancestry_matchTrees WHERE matchid IN ({IN}) ORDER BY matchid, Id",
                IdsWithUpper(matchGuids));

        /// <summary>
        /// The persons of the FamilyTreeDNA-gathered trees (DGTree.matchID = the match's eKit2) of
        /// the given matches. Each row's matchid is the tree's match, so the rows group per match.
        /// </summary>
        public Task<List<DGIndividual>> GetFtdnaTreeForMatches(List<string> matchGuids)
            => QueryByIdsAsync<DGIndividual>(
                "SELECT di.Id, di.treeid, dt.matchID AS matchid, di.surname, di.given, di.birthdate, di.deathdate, " +
                "di.birthplace, di.deathplace, di.sex, di.relid, di.personId, di.fatherId, di.motherId, di.spouseId, " +
                "di.source, di.created_date, di.birthdt1, di.birthdt2, di.deathdt1, di.deathdt2 " +
                "FROM DGTree dt JOIN DGIndividual di ON di.treeid = dt.Id " +
                "WHERE dt.matchID IN ({IN}) ORDER BY dt.matchID, di.Id",
                IdsWithUpper(matchGuids));

        /// <summary>
        /// The persons of the MyHeritage trees of the given matches: through the match's tree_url
        /// (MH_Match → MH_Tree → MH_Ancestors) or the person row's own matchid.
        /// </summary>
        public Task<List<MH_Ancestors>> GetMHTreeForMatches(List<string> matchGuids)
            => QueryByIdsAsync<MH_Ancestors>(
                "SELECT DISTINCT a.Id, a.treeid, coalesce(mm.matchid, a.matchid) AS matchid, a.personId, a.relid, a.given, a.surname, " +
                "a.gender, a.birthdate, a.birthplace, a.deathdate, a.deathplace, a.fatherId, a.motherId " +
                "FROM MH_Ancestors a " +
                "LEFT JOIN MH_Tree t ON t.Id = a.treeid " +
                "LEFT JOIN MH_Match mm ON mm.tree_url = t.treeurl AND mm.matchid IN ({IN}) " +
                "WHERE mm.matchid IS NOT NULL OR a.matchid IN ({IN}) ORDER BY 3, a.Id",
                IdsWithUpper(matchGuids));

        /// <summary>
        /// The persons of the WikiTree trees (DGTree source "WikiTree", matchID = the WikiTree name
        /// id) of the given GEDmatch match kits; each row's matchid is the match kit number.
        /// </summary>
        public Task<List<DGIndividual>> GetGedmatchWikiTreeForMatches(List<string> matchGuids)
            => QueryByIdsAsync<DGIndividual>(
                "SELECT DISTINCT di.Id, di.treeid, k.kit_num AS matchid, di.surname, di.given, di.birthdate, di.deathdate, " +
                "di.birthplace, di.deathplace, di.sex, di.relid, di.personId, di.fatherId, di.motherId, di.spouseId, " +
                "di.source, di.created_date, di.birthdt1, di.birthdt2, di.deathdt1, di.deathdt2 " +
                "FROM GM_Kit k " +
                "JOIN DGTree dt ON dt.matchID = k.WTNameID AND dt.source = 'WikiTree' " +
                "JOIN DGIndividual di ON di.treeid = dt.Id AND di.source = 'WikiTree' " +
                "WHERE ifnull(k.WTNameID, '') <> '' AND k.kit_num IN ({IN}) ORDER BY k.kit_num, di.Id",
                IdsWithUpper(matchGuids));

        /// <summary>The kit owner's own Ancestry tree (stored in Ancestry_matchTrees under the kit's test guid).</summary>
        public Task<List<Ancestry_matchTrees>> GetOwnAncestryTree(string kitGuid)
            => GetMatchTreeForMatches(new List<string> { kitGuid });

        /// <summary>The Ancestry match trees of all of a kit's matches.</summary>
        public Task<List<Ancestry_matchTrees>> GetMatchTreeDataForKit(string kitGuid)
            => dbConnection.QueryAsync<Ancestry_matchTrees>(
                "SELECT t.* FROM Ancestry_matchTrees t " +
                "WHERE t.matchid IN (SELECT m.matchGuid FROM Ancestry_matchGroups m WHERE m.testGuid = ? COLLATE NOCASE) " +
                "ORDER BY t.matchid, t.Id",
                kitGuid);

        /// <summary>The Ancestry match trees of every kit's matches (the kits' own trees left out).</summary>
        public Task<List<Ancestry_matchTrees>> GetMatchTreeData()
            => dbConnection.QueryAsync<Ancestry_matchTrees>(
                "SELECT t.* FROM Ancestry_matchTrees t " +
                "WHERE t.matchid IN (SELECT m.matchGuid FROM Ancestry_matchGroups m) " +
                "AND t.matchid NOT IN (SELECT m.testGuid FROM Ancestry_matchGroups m WHERE m.testGuid IS NOT NULL) " +
                "ORDER BY t.matchid, t.Id");

        /// <summary>The FamilyTreeDNA-gathered trees of all of a kit's matches (FTDNA_Matches2.eKit1 = the kit).</summary>
        public Task<List<DGIndividual>> GetFtdnaTreeDataForKit(string kitGuid)
            => dbConnection.QueryAsync<DGIndividual>(
                "SELECT di.Id, di.treeid, dt.matchID AS matchid, di.surname, di.given, di.birthdate, di.deathdate, " +
                "di.birthplace, di.deathplace, di.sex, di.relid, di.personId, di.fatherId, di.motherId, di.spouseId, " +
                "di.source, di.created_date, di.birthdt1, di.birthdt2, di.deathdt1, di.deathdt2 " +
                "FROM DGTree dt JOIN DGIndividual di ON di.treeid = dt.Id " +
                "WHERE dt.matchID IN (SELECT fm.eKit2 FROM FTDNA_Matches2 fm WHERE fm.eKit1 = ?) " +
                "ORDER BY dt.matchID, di.Id",
                kitGuid);

        /// <summary>
        /// The kit's matches that have a gathered tree, for the company's own tables: FTDNA
        /// (DGTree by eKit2), MyHeritage (MH_Tree by tree_url, or MH_Ancestors by matchid), GEDmatch
        /// (WikiTree tree of the match kit), otherwise Ancestry (Ancestry_matchTrees).
        /// </summary>
        public Task<List<string>> GetMatchGuidsWithTreeDataForKit(string kitGuid, string company)
        {
            if (string.Equals(company, "FTDNA", StringComparison.OrdinalIgnoreCase))
                return QueryStringsAsync(
                    "SELECT DISTINCT fm.eKit2 AS Value FROM FTDNA_Matches2 fm WHERE fm.eKit1 = ? AND EXISTS " +
                    "(SELECT 1 FROM DGTree dt JOIN DGIndividual di ON di.treeid = dt.Id WHERE dt.matchID = fm.eKit2)",
                    kitGuid);
            if (string.Equals(company, "MyHeritage", StringComparison.OrdinalIgnoreCase))
                return QueryStringsAsync(
                    "SELECT DISTINCT m.matchid AS Value FROM MH_Match m WHERE (m.testid = ? OR m.testid = replace(?, 'dnakit-', 'D-')) AND (" +
                    "EXISTS (SELECT 1 FROM MH_Tree t JOIN MH_Ancestors a ON a.treeid = t.Id WHERE t.treeurl = m.tree_url) " +
                    "OR EXISTS (SELECT 1 FROM MH_Ancestors a WHERE a.matchid = m.matchid))",
                    kitGuid, kitGuid);
            if (string.Equals(company, "GEDmatch", StringComparison.OrdinalIgnoreCase)
                || string.Equals(company, "Genesis", StringComparison.OrdinalIgnoreCase))
                return QueryStringsAsync(
                    "SELECT DISTINCT m.kitb AS Value FROM GM_Match m JOIN GM_Kit k ON k.kit_num = m.kitb " +
                    "WHERE m.kita = ? AND ifnull(k.WTNameID, '') <> '' AND EXISTS " +
                    "(SELECT 1 FROM DGTree dt JOIN DGIndividual di ON di.treeid = dt.Id " +
                    " WHERE dt.source = 'WikiTree' AND dt.matchID = k.WTNameID)",
                    kitGuid);
            return QueryStringsAsync(
                "SELECT DISTINCT m.matchGuid AS Value FROM Ancestry_matchGroups m WHERE m.testGuid = ? COLLATE NOCASE AND EXISTS " +
                "(SELECT 1 FROM Ancestry_matchTrees t WHERE t.matchid = m.matchGuid)",
                kitGuid);
        }

        private class StringRow
        {
            public string? Value { get; set; }
        }

        /// <summary>Runs a query whose one column is named Value.</summary>
        private async Task<List<string>> QueryStringsAsync(string sql, params object[] args)
        {
            var rows = await dbConnection.QueryAsync<StringRow>(sql, args);
            return rows.Where(r => !string.IsNullOrEmpty(r.Value)).Select(r => r.Value!).ToList();
        }

        /// <summary>
        /// Kits whose matches have gathered trees: per kit, how many match trees and persons. Kits of
        /// Ancestry, FTDNA (FTDNA and MyHeritage trees on DGTree), MyHeritage and GEDmatch (WikiTree).
        /// </summary>
        public async Task<List<KitTreeCount>> GetKitsWithTreeCounts()
        {
            string[] perCompany =
            {
                @"
                SELECT 'Ancestry' AS Company, m.testGuid AS KitGuid,
                    coalesce((SELECT max(p.name) FROM Ancestry_Profiles p WHERE p.guid = m.testGuid COLLATE NOCASE),
                             (SELECT max(k.name) FROM DNA_Kits k WHERE k.guid = m.testGuid COLLATE NOCASE), m.testGuid) AS KitName,
                    count(DISTINCT t.matchid) AS MatchTreeCount, count(t.Id) AS PersonCount
                FROM (SELECT DISTINCT testGuid, matchGuid FROM Ancestry_matchGroups) m
                JOIN Ancestry_matchTrees t ON t.matchid = m.matchGuid
                GROUP BY m.testGuid",
                @"
                SELECT 'FTDNA' AS Company, m.eKit1 AS KitGuid,
                    coalesce((SELECT max(k.name) FROM DNA_Kits k WHERE k.guid = m.eKit1), m.eKit1) AS KitName,
                    count(DISTINCT dt.Id) AS MatchTreeCount, count(di.Id) AS PersonCount
                FROM (SELECT DISTINCT eKit1, eKit2 FROM FTDNA_Matches2) m
                JOIN DGTree dt ON dt.matchID = m.eKit2
                JOIN DGIndividual di ON di.treeid = dt.Id
                GROUP BY m.eKit1",
                @"
                SELECT 'MyHeritage' AS Company, m.testid AS KitGuid,
                    coalesce((SELECT max(k.name) FROM DNA_Kits k WHERE replace(k.guid, 'dnakit-', 'D-') = m.testid AND k.company = 'MyHeritage'), m.testid) AS KitName,
                    count(DISTINCT t.Id) AS MatchTreeCount, count(a.Id) AS PersonCount
                FROM (SELECT DISTINCT testid, tree_url FROM MH_Match WHERE ifnull(tree_url, '') <> '') m
                JOIN MH_Tree t ON t.treeurl = m.tree_url
                JOIN MH_Ancestors a ON a.treeid = t.Id
                GROUP BY m.testid",
                @"
                SELECT 'GEDmatch' AS Company, m.kita AS KitGuid,
                    coalesce((SELECT max(k.name) FROM GM_Kit k WHERE k.kit_num = m.kita), m.kita) AS KitName,
                    count(DISTINCT dt.Id) AS MatchTreeCount, count(di.Id) AS PersonCount
                FROM (SELECT DISTINCT gm.kita, gk.WTNameID FROM GM_Match gm JOIN GM_Kit gk ON gk.kit_num = gm.kitb
                      WHERE ifnull(gk.WTNameID, '') <> '') m
                JOIN DGTree dt ON dt.matchID = m.WTNameID AND dt.source = 'WikiTree'
                JOIN DGIndividual di ON di.treeid = dt.Id AND di.source = 'WikiTree'
                GROUP BY m.kita"
            };

            // Each company is asked on its own, so a company whose tables are missing only drops
            // its own kits.
            var result = new List<KitTreeCount>();
            foreach (var part in perCompany)
            {
                try
                {
                    result.AddRange(await dbConnection.QueryAsync<KitTreeCount>(part));
                }
                catch (SQLite.SQLiteException ex)
                {
                    AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, nameof(GetKitsWithTreeCounts));
                }
            }
            return result.Where(k => k.MatchTreeCount > 0).OrderBy(k => k.Company).ThenBy(k => k.KitName).ToList();
        }

        // ---- GEDCOM trees --------------------------------------------------------------------

        /// <summary>The uploaded GEDCOM trees (DGTree rows with source "gedcom"), by name.</summary>
        public Task<List<DGTree>> GetGedcomTrees()
            => dbConnection.QueryAsync<DGTree>(
                "SELECT * FROM DGTree WHERE source = ? COLLATE NOCASE ORDER BY name COLLATE NOCASE, Id", "gedcom");

        public Task<List<DGIndividual>> GetGedcomPersonsForTree(int treeId)
            => dbConnection.QueryAsync<DGIndividual>("SELECT * FROM DGIndividual WHERE treeid = ? ORDER BY Id", treeId);

        public Task<int> GetGedcomPersonCount(int treeId)
            => dbConnection.ExecuteScalarAsync<int>("SELECT count(*) FROM DGIndividual WHERE treeid = ?", treeId);

        /// <summary>Stores a tree row and returns its new Id, which its persons carry as treeid.</summary>
        public async Task<int> InsertGedcomTree(DGTree tree)
        {
            if (tree.CreateDate == default) tree.CreateDate = DateTime.Now;
            if (tree.UpdateDate == default) tree.UpdateDate = tree.CreateDate;
            await dbConnection.InsertAsync(tree);
            return tree.Id;
        }

        /// <summary>Stores the persons of a tree in one transaction.</summary>
        public async Task<int> InsertGedcomPersons(List<DGIndividual> persons)
        {
            if (persons == null || persons.Count == 0) return 0;
            int n = 0;
            await RunInTransactionGatedAsync(c => n = c.InsertAll(persons, runInTransaction: false));
            return n;
        }

        /// <summary>Deletes a tree row, all its persons and the kits' assignments of it.</summary>
        public async Task DeleteGedcomTree(int treeId)
        {
            await RunInTransactionGatedAsync(c =>
            {
                c.Execute("DELETE FROM DGIndividual WHERE treeid = ?", treeId);
                c.Execute("DELETE FROM DGTree WHERE Id = ?", treeId);
                c.Execute("DELETE FROM Kit_TreeAssignment WHERE TreeSource = 'GEDCOM' AND TreeId = ?", treeId);
            });
        }

        // ---- Tree assignments ----------------------------------------------------------------

        public Task<List<Kit_TreeAssignment>> GetAllTreeAssignments()
            => dbConnection.QueryAsync<Kit_TreeAssignment>("SELECT * FROM Kit_TreeAssignment ORDER BY Company, KitGuid");

        /// <summary>The tree assigned to a kit, or null.</summary>
        public async Task<Kit_TreeAssignment> GetTreeAssignmentForKit(string kitGuid)
            => (await dbConnection.QueryAsync<Kit_TreeAssignment>(
                "SELECT * FROM Kit_TreeAssignment WHERE KitGuid = ? COLLATE NOCASE ORDER BY Id DESC LIMIT 1", kitGuid))
               .FirstOrDefault();

        /// <summary>
        /// Makes the tree stand for the kit, replacing any earlier assignment of the kit: a GEDCOM
        /// tree (treeSource "GEDCOM", treeId = DGTree.Id) or another kit's trees (treeSource = that
        /// kit's company, sourceKitGuid = that kit).
        /// </summary>
        public async Task AssignTreeToKit(string kitGuid, string company, string treeSource, int treeId, string? sourceKitGuid, string? notes)
        {
            var row = new Kit_TreeAssignment
            {
                KitGuid = kitGuid,
                Company = company,
                TreeSource = treeSource,
                TreeId = treeId,
                SourceKitGuid = sourceKitGuid,
                Notes = notes
            };
            await RunInTransactionGatedAsync(c =>
            {
                c.Execute("DELETE FROM Kit_TreeAssignment WHERE KitGuid = ? COLLATE NOCASE", kitGuid);
                c.Insert(row);
            });
        }

        public Task<int> RemoveTreeAssignment(string kitGuid)
            => dbConnection.ExecuteAsync("DELETE FROM Kit_TreeAssignment WHERE KitGuid = ? COLLATE NOCASE", kitGuid);

        // ---- Key stats: persons of a kit's match trees -------------------------------------

        /// <summary>
        /// One row per person of the kit's match trees, in a shape common to all companies: the
        /// tree (TreeKey, TreeLink, NodeCount), its match (MatchName, MatchLink, cM) and the
        /// person's names, dates and places. Null for an unknown company. The query takes the kit
        /// identifier as parameter(s) (see <see cref="KitArgs"/>).
        /// </summary>
        private static string KSTreePersons(string company)
        {
            switch ((company ?? string.Empty).ToUpperInvariant())
            {
                case "ANCESTRY":
                    return "SELECT m.matchGuid AS TreeKey, coalesce(m.matchTestDisplayName, m.matchGuid) AS MatchName, " +
                           "coalesce(m.matchTreeId, 'https://www.ancestry.com/family-tree/tree/' || td.TreeId || '/family/pedigree') AS TreeLink, " +
                           "'https://www.ancestry.com/discoveryui-matches/compare/' || m.testGuid || '/with/' || m.matchGuid AS MatchLink, " +
                           "m.sharedCentimorgans AS cM, " +
                           "(SELECT count(*) FROM Ancestry_matchTrees n WHERE n.matchid = m.matchGuid) AS NodeCount, " +
                           "t.given AS given, t.surname AS surname, t.birthdate AS birthdate, t.deathdate AS deathdate, " +
                           "t.birthplace AS birthplace, t.deathplace AS deathplace " +
                           "FROM (SELECT testGuid, matchGuid, max(matchTestDisplayName) AS matchTestDisplayName, max(matchTreeId) AS matchTreeId, " +
                           "      max(sharedCentimorgans) AS sharedCentimorgans FROM Ancestry_matchGroups WHERE testGuid = ? COLLATE NOCASE " +
                           "      GROUP BY testGuid, matchGuid) m " +
                           "JOIN Ancestry_matchTrees t ON t.matchid = m.matchGuid " +
                           "LEFT JOIN (SELECT TestGuid, max(TreeId) AS TreeId FROM Ancestry_TreeData GROUP BY TestGuid) td ON td.TestGuid = m.matchGuid";
                case "FTDNA":
                    return "SELECT CAST(dt.Id AS TEXT) AS TreeKey, coalesce(fm.Name, trim(ifnull(fm.FirstName,'') || ' ' || ifnull(fm.LastName,''))) AS MatchName, " +
                           "dt.treeurl AS TreeLink, NULL AS MatchLink, fm.totalCMf AS cM, " +
                           "(SELECT count(*) FROM DGIndividual n WHERE n.treeid = dt.Id) AS NodeCount, " +
                           "di.given AS given, di.surname AS surname, di.birthdate AS birthdate, di.deathdate AS deathdate, " +
                           "di.birthplace AS birthplace, di.deathplace AS deathplace " +
                           "FROM (SELECT eKit2, max(Name) AS Name, max(FirstName) AS FirstName, max(LastName) AS LastName, max(totalCMf) AS totalCMf " +
                           "      FROM FTDNA_Matches2 WHERE eKit1 = ? GROUP BY eKit2) fm " +
                           "JOIN DGTree dt ON dt.matchID = fm.eKit2 " +
                           "JOIN DGIndividual di ON di.treeid = dt.Id";
                case "MYHERITAGE":
                    return "SELECT CAST(t.Id AS TEXT) AS TreeKey, m.name AS MatchName, t.treeurl AS TreeLink, " +
                           "coalesce(m.match_detail_url, m.person_url) AS MatchLink, m.totalCM AS cM, " +
                           "(SELECT count(*) FROM MH_Ancestors n WHERE n.treeid = t.Id) AS NodeCount, " +
                           "a.given AS given, a.surname AS surname, a.birthdate AS birthdate, a.deathdate AS deathdate, " +
                           "a.birthplace AS birthplace, a.deathplace AS deathplace " +
                           "FROM (SELECT tree_url, max(name) AS name, max(match_detail_url) AS match_detail_url, max(person_url) AS person_url, " +
                           "      max(totalCM) AS totalCM FROM MH_Match WHERE (testid = ? OR testid = replace(?, 'dnakit-', 'D-')) " +
                           "      AND ifnull(tree_url, '') <> '' GROUP BY tree_url) m " +
                           "JOIN MH_Tree t ON t.treeurl = m.tree_url " +
                           "JOIN MH_Ancestors a ON a.treeid = t.Id";
                case "GEDMATCH":
                case "GENESIS":
                    return "SELECT CAST(dt.Id AS TEXT) AS TreeKey, coalesce(k.name, m.kitb) AS MatchName, dt.treeurl AS TreeLink, " +
                           "NULL AS MatchLink, m.shared AS cM, " +
                           "(SELECT count(*) FROM DGIndividual n WHERE n.treeid = dt.Id) AS NodeCount, " +
                           "di.given AS given, di.surname AS surname, di.birthdate AS birthdate, di.deathdate AS deathdate, " +
                           "di.birthplace AS birthplace, di.deathplace AS deathplace " +
                           "FROM (SELECT kitb, max(shared) AS shared FROM GM_Match WHERE kita = ? GROUP BY kitb) m " +
                           "JOIN (SELECT kit_num, max(name) AS name, max(WTNameID) AS WTNameID FROM GM_Kit GROUP BY kit_num) k ON k.kit_num = m.kitb " +
                           "JOIN DGTree dt ON dt.matchID = k.WTNameID AND dt.source = 'WikiTree' " +
                           "JOIN DGIndividual di ON di.treeid = dt.Id AND di.source = 'WikiTree'";
                default:
                    return null;
            }
        }

        /// <summary>The kit identifier once per "?" of the company's <see cref="KSTreePersons"/> query.</summary>
        private static List<object> KitArgs(string company, string kitIdentifier)
            => string.Equals(company, "MyHeritage", StringComparison.OrdinalIgnoreCase)
                ? new List<object> { kitIdentifier, kitIdentifier }
                : new List<object> { kitIdentifier };

        /// <summary>
        /// The distinct persons with the given surname (ignoring case) in the kit's match trees, one
        /// row per given name and dates, with the number of trees holding them; most trees first.
        /// </summary>
        public async Task<List<KSName>> KSLoadNames(string Company, string KitIdentifier, string Surname)
        {
            string src = KSTreePersons(Company);
            if (src == null) return new List<KSName>();
            var args = KitArgs(Company, KitIdentifier);
            args.Add(Surname ?? string.Empty);
            try
            {
                return await dbConnection.QueryAsync<KSName>(
                    "SELECT max(p.given) AS Name, max(p.surname) AS Surname, p.birthdate AS BirthDate, p.deathdate AS DeathDate, " +
                    "max(p.birthplace) AS BirthPlace, max(p.deathplace) AS DeathPlace, count(DISTINCT p.TreeKey) AS TreeCount " +
                    "FROM (" + src + ") p WHERE upper(p.surname) = upper(?)" + PersonNameFilter("p.given") +
                    " GROUP BY " + NormGiven("p.given") + ", p.birthdate, p.deathdate " +
                    "ORDER BY TreeCount DESC, Name",
                    args.ToArray());
            }
            catch (SQLite.SQLiteException ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, nameof(KSLoadNames));
                return new List<KSName>();
            }
        }

        /// <summary>
        /// Every distinct person (surname, given name and dates) in the kit's match trees, with the
        /// number of trees holding them; most trees first.
        /// </summary>
        public async Task<List<KSName>> KSLoadAncestors(string Company, string KitIdentifier)
        {
            string src = KSTreePersons(Company);
            if (src == null) return new List<KSName>();
            try
            {
                return await dbConnection.QueryAsync<KSName>(
                    "SELECT max(p.given) AS Name, max(p.surname) AS Surname, p.birthdate AS BirthDate, p.deathdate AS DeathDate, " +
                    "max(p.birthplace) AS BirthPlace, max(p.deathplace) AS DeathPlace, count(DISTINCT p.TreeKey) AS TreeCount " +
                    "FROM (" + src + ") p WHERE ifnull(p.surname, ' ') > ' '" + PersonNameFilter("p.given") +
                    " GROUP BY " + NormSurname("p.surname") + ", " + NormGiven("p.given") + ", p.birthdate, p.deathdate " +
                    "ORDER BY TreeCount DESC, Surname, Name",
                    KitArgs(Company, KitIdentifier).ToArray());
            }
            catch (SQLite.SQLiteException ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, nameof(KSLoadAncestors));
                return new List<KSName>();
            }
        }

        /// <summary>
        /// The kit's match trees holding the person: same surname (apostrophes ignored) and given
        /// name (periods ignored), and the same birth and death dates (a missing date matches a
        /// missing one). One row per tree, largest shared cM first.
        /// </summary>
        public async Task<List<KSTree>> KSLoadTrees(string Company, string KitIdentifier, KSName name)
        {
            string src = KSTreePersons(Company);
            if (src == null || name == null) return new List<KSTree>();
            var args = KitArgs(Company, KitIdentifier);
            args.AddRange(new object[] { name.Surname ?? string.Empty, name.Name ?? string.Empty,
                name.BirthDate, name.BirthDate, name.DeathDate, name.DeathDate });
            try
            {
                return await dbConnection.QueryAsync<KSTree>(
                    "SELECT max(p.MatchName) AS MatchName, trim(ifnull(max(p.given), '') || ' ' || ifnull(max(p.surname), '')) AS TreeName, " +
                    "max(p.TreeLink) AS TreeLink, max(p.MatchLink) AS MatchLink, max(p.cM) AS cM, CAST(max(p.NodeCount) AS TEXT) AS NodeCount " +
                    "FROM (" + src + ") p " +
                    "WHERE " + NormSurname("p.surname") + " = " + NormSurname("?") + " AND " + NormGiven("p.given") + " = " + NormGiven("?") +
                    " AND ((? IS NULL AND p.birthdate IS NULL) OR p.birthdate = ?)" +
                    " AND ((? IS NULL AND p.deathdate IS NULL) OR p.deathdate = ?)" +
                    " GROUP BY p.TreeKey ORDER BY max(p.cM) DESC",
                    args.ToArray());
            }
            catch (SQLite.SQLiteException ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DatabaseOperation, ex.Message, nameof(KSLoadTrees));
                return new List<KSTree>();
            }
        }
    }
}
