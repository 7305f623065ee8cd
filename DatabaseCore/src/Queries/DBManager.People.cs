using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DatabaseCore.People;

namespace DatabaseCore
{
    /// <summary>
    /// Common ancestors: the ones Ancestry shows on a match's compare page (AncestryAncestorCouple)
    /// and the ones computed from the trees (Computed_CommonAncestors / Computed_AncestorStatus).
    /// </summary>
    public partial class DBManager
    {
        /// <summary>The Ancestry kits (tests) that have at least one common-ancestor couple.</summary>
        public Task<List<Ancestry_Profiles>> GetAncestryKitsWithAncestorCouples()
            => dbConnection.QueryAsync<Ancestry_Profiles>(
                "SELECT p.* FROM Ancestry_Profiles p WHERE EXISTS " +
                "(SELECT 1 FROM AncestryAncestorCouple c WHERE c.TestGuid = p.guid COLLATE NOCASE) ORDER BY p.name");

        /// <summary>
        /// The common-ancestor couples of a kit's matches, with each match's name and DNA figures
        /// (a couple whose match row is missing keeps empty figures). Largest shared cM first.
        /// </summary>
        public Task<List<CommonAncestorMatch>> GetAncestryAncestorCouplesForKit(string testGuid)
            => dbConnection.QueryAsync<CommonAncestorMatch>(
                "SELECT c.TestGuid AS TestGuid, c.MatchGuid AS MatchGuid, " +
                "g.matchTestDisplayName AS MatchDisplayName, COALESCE(g.sharedCentimorgans, 0) AS SharedCm, " +
                "COALESCE(g.sharedSegment, d.sharedSegments, 0) AS SharedSegments, " +
                "COALESCE(g.longestSegmentCentimorgans, 0) AS LongestSegmentCm, g.groupName AS PredictedRelationship, " +
                "c.FatherDisplayName, c.FatherBirthYear, c.FatherDeathYear, c.FatherVeiled, c.FatherPotential, " +
                "c.FatherKinshipPathToSampleId, c.FatherRelationshipToSampleId, " +
                "c.FatherKinshipPathFromSampleToMatch, c.FatherRelationshipFromSampleToMatch, " +
                "c.MotherDisplayName, c.MotherBirthYear, c.MotherDeathYear, c.MotherVeiled, c.MotherPotential, " +
                "c.MotherKinshipPathToSampleId, c.MotherRelationshipToSampleId, " +
                "c.MotherKinshipPathFromSampleToMatch, c.MotherRelationshipFromSampleToMatch " +
                "FROM AncestryAncestorCouple c " +
                "LEFT JOIN Ancestry_matchGroups g ON g.testGuid = c.TestGuid COLLATE NOCASE AND g.matchGuid = c.MatchGuid COLLATE NOCASE " +
                "LEFT JOIN Ancestry_matchDetail d ON d.testGuid = c.TestGuid COLLATE NOCASE AND d.matchGuid = c.MatchGuid COLLATE NOCASE " +
                "WHERE c.TestGuid = ? COLLATE NOCASE ORDER BY SharedCm DESC",
                testGuid);

        /// <summary>The computed common ancestors of a kit, match by match, nearest generation first.</summary>
        public Task<List<Computed_CommonAncestors>> GetComputedAncestorsForKit(string kitGuid)
            => dbConnection.QueryAsync<Computed_CommonAncestors>(
                "SELECT * FROM Computed_CommonAncestors WHERE KitGuid = ? COLLATE NOCASE ORDER BY MatchGuid, Generation, Id",
                kitGuid);

        /// <summary>The last computation's status for a kit, or null when it was never computed.</summary>
        public async Task<Computed_AncestorStatus> GetComputedAncestorStatus(string kitGuid)
            => (await dbConnection.QueryAsync<Computed_AncestorStatus>(
                "SELECT * FROM Computed_AncestorStatus WHERE KitGuid = ? COLLATE NOCASE ORDER BY LastComputeDate DESC LIMIT 1",
                kitGuid)).FirstOrDefault();

        public Task<List<Computed_AncestorStatus>> GetAllComputedAncestorStatuses()
            => dbConnection.QueryAsync<Computed_AncestorStatus>("SELECT * FROM Computed_AncestorStatus ORDER BY Company, KitGuid");

        /// <summary>
        /// The kit's matches with their shared cM and the number of persons of each match's gathered
        /// tree, from the company's own tables: Ancestry_matchGroups/Ancestry_matchTrees,
        /// FTDNA_Matches2 with DGTree/DGIndividual, MH_Match/MH_Ancestors, and GM_Match with the
        /// WikiTree trees of the match kits. 23andMe keeps no match trees, so it has none.
        /// </summary>
        public Task<List<CommonAncestorMatchInfo>> GetCommonAncestorMatchInfo(string kitGuid, string company)
        {
            string sql;
            object[] args = { kitGuid };
            if (string.Equals(company, "23andMe", StringComparison.OrdinalIgnoreCase))
                return Task.FromResult(new List<CommonAncestorMatchInfo>());

            if (string.Equals(company, "FTDNA", StringComparison.OrdinalIgnoreCase))
            {
                sql = "SELECT m.eKit2 AS MatchGuid, max(m.Name) AS DisplayName, max(m.totalCMf) AS SharedCm, " +
                      "(SELECT count(*) FROM DGIndividual di JOIN DGTree dt ON di.treeid = dt.Id WHERE dt.matchID = m.eKit2) AS TreeNodeCount " +
                      "FROM FTDNA_Matches2 m WHERE m.eKit1 = ? GROUP BY m.eKit2";
            }
            else if (string.Equals(company, "MyHeritage", StringComparison.OrdinalIgnoreCase))
            {
                // MH_Match keeps the kit as "D-…", DNA_Kits as "dnakit-…". A match's tree is reached
                // through its tree_url or the persons' own matchid.
                sql = "SELECT m.matchid AS MatchGuid, m.name AS DisplayName, m.totalCM AS SharedCm, " +
                      "(SELECT count(*) FROM MH_Ancestors a WHERE a.matchid = m.matchid " +
                      " OR a.treeid IN (SELECT t.Id FROM MH_Tree t WHERE t.treeurl = m.tree_url)) AS TreeNodeCount " +
                      "FROM (SELECT matchid, max(name) AS name, max(totalCM) AS totalCM, max(tree_url) AS tree_url FROM MH_Match " +
                      "WHERE testid = ? OR testid = replace(?, 'dnakit-', 'D-') GROUP BY matchid) m";
                args = new object[] { kitGuid, kitGuid };
            }
            else if (string.Equals(company, "GEDmatch", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(company, "Genesis", StringComparison.OrdinalIgnoreCase))
            {
                sql = "SELECT m.kitb AS MatchGuid, k.name AS DisplayName, m.shared AS SharedCm, " +
                      "(SELECT count(*) FROM DGIndividual di JOIN DGTree dt ON di.treeid = dt.Id " +
                      " WHERE dt.source = 'WikiTree' AND di.source = 'WikiTree' AND dt.matchID = k.WTNameID) AS TreeNodeCount " +
                      "FROM (SELECT kitb, max(shared) AS shared FROM GM_Match WHERE kita = ? GROUP BY kitb) m " +
                      "LEFT JOIN (SELECT kit_num, max(name) AS name, max(WTNameID) AS WTNameID FROM GM_Kit GROUP BY kit_num) k " +
                      "ON k.kit_num = m.kitb";
            }
            else
            {
                sql = "SELECT g.matchGuid AS MatchGuid, max(g.matchTestDisplayName) AS DisplayName, max(g.sharedCentimorgans) AS SharedCm, " +
                      "(SELECT count(*) FROM Ancestry_matchTrees t WHERE t.matchid = g.matchGuid COLLATE NOCASE) AS TreeNodeCount " +
                      "FROM Ancestry_matchGroups g WHERE g.testGuid = ? COLLATE NOCASE GROUP BY g.matchGuid";
            }
            return dbConnection.QueryAsync<CommonAncestorMatchInfo>(sql, args);
        }

        /// <summary>
        /// The kit's GEDmatch matches whose kit has a WikiTree profile (numeric id or name id), with
        /// the match kit's name. Largest shared cM first.
        /// </summary>
        public Task<List<GmMatchWithWikiTree>> GetGedMatchMatchesWithWikiTree(string kitGuid)
            => dbConnection.QueryAsync<GmMatchWithWikiTree>(
                "SELECT m.kitb AS kitb, max(k.WTId) AS WTId, max(k.WTNameID) AS WTNameID, max(k.name) AS KitName " +
                "FROM GM_Match m JOIN GM_Kit k ON k.kit_num = m.kitb " +
                "WHERE m.kita = ? AND (k.WTId > 0 OR ifnull(k.WTNameID, '') <> '') " +
                "GROUP BY m.kitb ORDER BY max(m.shared) DESC",
                kitGuid);
    }
}
