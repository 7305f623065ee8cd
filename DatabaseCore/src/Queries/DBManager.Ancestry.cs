using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using SQLite;

namespace DatabaseCore
{
    /// <summary>
    /// The Ancestry gatherers' reads and writes (AncestryProcessor in the browser, GatherAncestry
    /// over HTTP), the gather history rows every gatherer keeps (GatherBase), and StartDB.
    /// Guids are stored upper case; the ones handed in are upper-cased first. Run dates
    /// (treeRunDate, icwRunDate, matchRunDate) are "yyyy-MM-dd".
    /// </summary>
    public partial class DBManager
    {
        private bool ancDbStarted;

        /// <summary>The sign-in the gathered tree rows are stamped with (Ancestry_matchTrees.loginUsername).</summary>
        public string Username { get; set; }

        /// <summary>
        /// Makes sure the database opened for this manager is open and has every table and index
        /// (InitDB with migration). The migration runs once per manager.
        /// </summary>
        public async Task StartDB()
        {
            if (ancDbStarted && dbConnection != null) return;
            if (DatabasePath == null)
                throw new InvalidOperationException("StartDB: no database has been opened.");
            ancDbStarted = await InitDB(Path.GetFileName(DatabasePath), true);
        }

        // ---- Gather_History ---------------------------------------------------------------------

        /// <summary>Adds the history row of a gather that has been asked for; h.Id is set.</summary>
        public Task InsertGatherHistory(Gather_History h) => dbConnection.InsertAsync(h);

        public Task UpdateGatherHistory(Gather_History h) => dbConnection.UpdateAsync(h);

        /// <summary>
        /// Closes a gather's history row: the kit's summary is brought up to date and its counts
        /// (matches, ICW, chromosome segments, trees) and, for Ancestry, the cM range of its
        /// matches are stored with the row.
        /// </summary>
        public async Task FinalizeGatherHistory(Gather_History h)
        {
            // GatherAncestry names its company "ANCESTRY"; the kit summary knows it as "Ancestry".
            bool ancestry = string.Equals(h.company, "Ancestry", StringComparison.OrdinalIgnoreCase);
            await UpdateKitSummary(ancestry ? "Ancestry" : h.company, ancestry ? AncUp(h.kitIdentifier) : h.kitIdentifier);
            var summary = (await dbConnection.QueryAsync<DNA_KitSummary>(
                "select * from DNA_KitSummary where KitIdentifier = ? collate nocase", h.kitIdentifier ?? "")).FirstOrDefault();
            if (summary != null)
            {
                h.metricMatchCount = summary.MatchCount;
                h.metricICWCount = summary.ICWCount;
                h.metricChromoCount = summary.ChromosomeCount;
                h.metricTreeCount = summary.TreeCount;
            }
            if (ancestry)
            {
                var range = (await dbConnection.QueryAsync<AncCmRange>(
                    "select min(sharedCentimorgans) as MinCM, max(sharedCentimorgans) as MaxCM from Ancestry_matchGroups where testGuid = ?",
                    AncUp(h.kitIdentifier))).FirstOrDefault();
                if (range?.MinCM != null)
                {
                    h.metricMinCM = range.MinCM.Value;
                    h.metricMaxCM = range.MaxCM.Value;
                }
            }
            await dbConnection.UpdateAsync(h);
        }

        private class AncCmRange
        {
            public decimal? MinCM { get; set; }
            public decimal? MaxCM { get; set; }
        }

        // ---- kits and profiles --------------------------------------------------------------------

        /// <summary>Adds a test of the account, or renames the one stored under its guid (its treeId is kept).</summary>
        public Task AddAncestryProfile(Ancestry_Profiles profile) => RunInTransactionGatedAsync(c =>
        {
            profile.guid = AncUp(profile.guid);
            var existing = c.Query<Ancestry_Profiles>("select * from Ancestry_Profiles where guid = ?", profile.guid).FirstOrDefault();
            if (existing == null)
            {
                c.Insert(profile);
                return;
            }
            if (!string.IsNullOrEmpty(profile.name)) existing.name = profile.name;
            if (!string.IsNullOrEmpty(profile.treeId)) existing.treeId = profile.treeId;
            c.Update(existing);
            profile.Id = existing.Id;
        });

        /// <summary>Records the kit holder's own tree on the kit's profile (adding the profile if missing).</summary>
        public Task AncestryUpdateProfileTreeId(string kitGuid, string treeId)
            => AddAncestryProfile(new Ancestry_Profiles { guid = kitGuid, treeId = treeId });

        /// <summary>An Ancestry sign-in recorded by the old HTTP client.</summary>
        public Task AddAncestry_kit(Ancestry_Kit kit) => dbConnection.InsertAsync(kit);

        // ---- matches ------------------------------------------------------------------------------

        /// <summary>
        /// Stores a match of a kit. A match not stored before is added and null is returned. A
        /// stored one is refreshed with the values the new row carries (an empty name, photo or
        /// id, an unset number or a null mark keeps the stored value; its run dates are kept) and
        /// the stored row is returned.
        /// </summary>
        public async Task<Ancestry_matchGroups> AddGroupItem(Ancestry_matchGroups item)
        {
            item.testGuid = AncUp(item.testGuid);
            item.matchGuid = AncUp(item.matchGuid);
            Ancestry_matchGroups stored = null;
            await RunInTransactionGatedAsync(c =>
            {
                var existing = c.Query<Ancestry_matchGroups>(
                    "select * from Ancestry_matchGroups where testGuid = ? and matchGuid = ?", item.testGuid, item.matchGuid).FirstOrDefault();
                if (existing == null)
                {
                    c.Insert(item);
                    return;
                }
                existing.matchTestDisplayName = VendorPick(item.matchTestDisplayName, existing.matchTestDisplayName);
                existing.matchTestAdminDisplayName = VendorPick(item.matchTestAdminDisplayName, existing.matchTestAdminDisplayName);
                existing.matchTestAdminUcdmId = VendorPick(item.matchTestAdminUcdmId, existing.matchTestAdminUcdmId);
                existing.subjectGender = VendorPick(item.subjectGender, existing.subjectGender);
                existing.userPhoto = VendorPick(item.userPhoto, existing.userPhoto);
                existing.lastLoggedInDate = VendorPick(item.lastLoggedInDate, existing.lastLoggedInDate);
                existing.groupName = VendorPick(item.groupName, existing.groupName);
                existing.confidence = item.confidence ?? existing.confidence;
                if (item.sharedCentimorgans > 0) existing.sharedCentimorgans = item.sharedCentimorgans;
                existing.totalSharedCentimorgans = item.totalSharedCentimorgans ?? existing.totalSharedCentimorgans;
                existing.longestSegmentCentimorgans = item.longestSegmentCentimorgans ?? existing.longestSegmentCentimorgans;
                existing.sharedSegment = item.sharedSegment ?? existing.sharedSegment;
                existing.meiosisValue = item.meiosisValue ?? existing.meiosisValue;
                if (item.paternal || item.maternal)
                {
                    existing.paternal = item.paternal;
                    existing.maternal = item.maternal;
                }
                existing.parentCluster = VendorPick(item.parentCluster, existing.parentCluster);
                existing.starred = item.starred ?? existing.starred;
                existing.viewed = item.viewed ?? existing.viewed;
                existing.note = item.note ?? existing.note;
                existing.hasHint = item.hasHint ?? existing.hasHint;
                existing.matchTreeId = VendorPick(item.matchTreeId, existing.matchTreeId);
                existing.treeId = VendorPick(item.treeId, existing.treeId);
                existing.matchTreeIsPrivate = VendorPick(item.matchTreeIsPrivate, existing.matchTreeIsPrivate);
                existing.matchTreeNodeCount = item.matchTreeNodeCount ?? existing.matchTreeNodeCount;
                existing.created_date = VendorPick(item.created_date, existing.created_date);
                c.Update(existing);
                item.Id = existing.Id;
                stored = existing;
            });
            return stored;
        }

        /// <summary>
        /// Sets a match's DNA figures (total and longest segment cM, and confidence and shared cM
        /// when given); a figure of 0 or less is not supplied and keeps the stored one. Returns
        /// the number of rows changed (0 when the match is not stored yet).
        /// </summary>
        public Task<int> UpdateGroupItem(string testGuid, string matchGuid, decimal totalCM, decimal longestCM,
            decimal? confidence = null, decimal? sharedCM = null)
            => dbConnection.ExecuteAsync(
                "update Ancestry_matchGroups set " +
                "totalSharedCentimorgans = case when ? > 0 then ? else totalSharedCentimorgans end, " +
                "longestSegmentCentimorgans = case when ? > 0 then ? else longestSegmentCentimorgans end, " +
                "confidence = case when ? > 0 then ? else confidence end, " +
                "sharedCentimorgans = case when ? > 0 then ? else sharedCentimorgans end " +
                "where testGuid = ? and matchGuid = ?",
                (double)totalCM, (double)totalCM, (double)longestCM, (double)longestCM,
                (double)(confidence ?? 0), (double)(confidence ?? 0), (double)(sharedCM ?? 0), (double)(sharedCM ?? 0),
                AncUp(testGuid), AncUp(matchGuid));

        /// <summary>The shared cM stored for a match of the kit, 0 when the match is not stored.</summary>
        public Task<decimal> GetMatchSharedCm(string testGuid, string matchGuid)
            => dbConnection.ExecuteScalarAsync<decimal>(
                "select sharedCentimorgans from Ancestry_matchGroups where testGuid = ? and matchGuid = ?", AncUp(testGuid), AncUp(matchGuid));

        /// <summary>
        /// The kit's relationship data for a match: the relationship label (an empty one keeps the
        /// stored label), the parent side and the percent of DNA shared.
        /// </summary>
        public Task UpdateRelationshipData(string testGuid, string matchGuid, string assignment, bool isPaternal, bool isMaternal, int percentDna)
            => dbConnection.ExecuteAsync(
                "update Ancestry_matchGroups set groupName = case when ? <> '' then ? else groupName end, " +
                "paternal = ?, maternal = ?, percentDna = ? where testGuid = ? and matchGuid = ?",
                assignment ?? "", assignment ?? "", isPaternal, isMaternal, percentDna, AncUp(testGuid), AncUp(matchGuid));

        /// <summary>Replaces the relationship predictions stored for a match of the kit.</summary>
        public Task AddRelationshipPredictions(string testGuid, string matchGuid, List<Ancestry_RelationshipPredictions> predictions)
            => RunInTransactionGatedAsync(c =>
            {
                c.Execute("delete from Ancestry_RelationshipPredictions where testGuid = ? and matchGuid = ?", AncUp(testGuid), AncUp(matchGuid));
                foreach (var p in predictions)
                {
                    p.testGuid = AncUp(p.testGuid);
                    p.matchGuid = AncUp(p.matchGuid);
                    c.Insert(p);
                }
            });

        /// <summary>
        /// Applies the match-tags answers of a kit: each match's viewed, starred and note; and,
        /// when its tag names are known, its user tags (the kit's user tag names) become exactly
        /// those names. A match whose tag names are null keeps its stored tags.
        /// </summary>
        public Task ApplyAncestryMatchTags(string kitGuid, List<AncestryMatchTagState> states, List<string> userTagNames)
            => RunInTransactionGatedAsync(c =>
            {
                string kit = AncUp(kitGuid);
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                foreach (var st in states)
                {
                    string match = AncUp(st.MatchGuid);
                    c.Execute("update Ancestry_matchGroups set viewed = ?, starred = ?, note = ? where testGuid = ? and matchGuid = ?",
                        st.Viewed ? "True" : "False", st.Starred ? "True" : "False", st.Note ?? "", kit, match);
                    if (st.TagNames == null) continue;
                    var names = (userTagNames ?? new List<string>()).Concat(st.TagNames).Distinct().ToList();
                    if (names.Count > 0)
                    {
                        var args = new List<object> { kit, match };
                        args.AddRange(names);
                        c.Execute("delete from DNA_Tag where company = 'Ancestry' and testguid = ? and matchguid = ? and name in (" +
                            string.Join(",", names.Select(_ => "?")) + ")", args.ToArray());
                    }
                    foreach (var name in st.TagNames.Distinct())
                        c.Insert(new DNA_Tag { company = "Ancestry", testguid = kit, matchguid = match, name = name, created_date = today });
                }
            });

        /// <summary>Marks the kit's matches that Ancestry lists as having common ancestors (hasHint).</summary>
        public Task SetAncestryCommonAncestorFlags(string testGuid, List<string> matchGuids)
            => RunInTransactionGatedAsync(c =>
            {
                foreach (var m in matchGuids)
                    c.Execute("update Ancestry_matchGroups set hasHint = 1 where testGuid = ? and matchGuid = ?", AncUp(testGuid), AncUp(m));
            });

        /// <summary>The match has been visited for its DNA details today.</summary>
        public Task UpdateAncestryMatch(string testGuid, string matchGuid)
            => dbConnection.ExecuteAsync("update Ancestry_matchGroups set matchRunDate = ? where testGuid = ? and matchGuid = ?",
                AncToday, AncUp(testGuid), AncUp(matchGuid));

        /// <summary>The match's shared matches (ICW) have been gathered today.</summary>
        public Task UpdateAncestryICW(string testGuid, string matchGuid)
            => dbConnection.ExecuteAsync("update Ancestry_matchGroups set icwRunDate = ? where testGuid = ? and matchGuid = ?",
                AncToday, AncUp(testGuid), AncUp(matchGuid));

        /// <summary>The match's tree has been gathered today (for every kit it matches).</summary>
        public Task UpdateAncestryTree(string matchGuid)
            => dbConnection.ExecuteAsync("update Ancestry_matchGroups set treeRunDate = ? where matchGuid = ?", AncToday, AncUp(matchGuid));

        /// <summary>The match's linked tree: its id and the link to it (at the linked person when known).</summary>
        public Task UpdateAncestryMatchTreeId(string matchGuid, string treeId, string linkedPersonId)
            => dbConnection.ExecuteAsync("update Ancestry_matchGroups set treeId = ?, matchTreeId = ? where matchGuid = ?",
                treeId,
                "https://www.ancestry.com/family-tree/tree/" + treeId +
                    (string.IsNullOrEmpty(linkedPersonId) ? "" : "/family?cfpid=" + linkedPersonId),
                AncUp(matchGuid));

        /// <summary>The kit's matches, strongest first.</summary>
        public Task<List<Ancestry_matchGroups>> GetAncestryMatchDataForGuid(string guid)
            => dbConnection.QueryAsync<Ancestry_matchGroups>(
                "select * from Ancestry_matchGroups where testGuid = ? order by sharedCentimorgans desc", AncUp(guid));

        /// <summary>
        /// The kit's matches for the match search, strongest first. A non-empty name filter keeps
        /// the matches whose name contains it, a non-empty relationship filter the ones with that
        /// relationship label.
        /// </summary>
        public Task<List<KSMatch>> GetAncestryMatchDataForGuid(string guid, string nameFilter, string relationshipFilter)
            => dbConnection.QueryAsync<KSMatch>(@"
                select mg.matchGuid as Id, mg.matchGuid as MatchId,
                    coalesce(nullif(mp.matchName, ''), mg.matchTestDisplayName, '') as Name,
                    mg.sharedCentimorgans as SharedCM,
                    coalesce(mg.longestSegmentCentimorgans, 0) as LargestCM,
                    coalesce(mg.sharedSegment, 0) as NumberOfSegments,
                    '' as ActualRelationship, mg.groupName as CompanyRelationship,
                    coalesce(nullif(mg.matchTreeId, ''), 'https://www.ancestry.com/family-tree/tree/' || nullif(td.TreeId, '') || '/family/pedigree') as FamilyTree,
                    'https://www.ancestry.com/account/profile/' || nullif(coalesce(mp.managedUcdmid, mg.matchTestAdminUcdmId), '') as Contact,
                    mg.note as Notes,
                    (select count(distinct t.matchid) from Ancestry_matchTrees t where t.matchid = mg.matchGuid) as TreeCount,
                    'https://www.ancestry.com/discoveryui-matches/compare/' || mg.testGuid || '/with/' || mg.matchGuid as MatchLink
                from Ancestry_matchGroups mg
                left join Ancestry_MatchProfile mp on mp.matchGuid = mg.matchGuid
                left join Ancestry_TreeData td on td.TestGuid = mg.matchGuid
                where mg.testGuid = ?
                  and (? = '' or coalesce(nullif(mp.matchName, ''), mg.matchTestDisplayName) like '%' || ? || '%')
                  and (? = '' or mg.groupName = ?)
                order by mg.sharedCentimorgans desc",
                AncUp(guid), nameFilter ?? "", nameFilter ?? "", relationshipFilter ?? "", relationshipFilter ?? "");

        /// <summary>The match row with that Id has been sent to the kit portal.</summary>
        public Task AncestryMatchGF_Sync(int id) => dbConnection.ExecuteAsync("update Ancestry_matchGroups set sync = 'Y' where Id = ?", id);

        // ---- what still needs gathering ---------------------------------------------------------

        /// <summary>The match's tree is due: forced, never gathered, or gathered more than <paramref name="days"/> days ago.</summary>
        public async Task<bool> AncestryNeedTree(string matchGuid, bool forceRefresh, int days)
            => forceRefresh || AncIsDue(await dbConnection.ExecuteScalarAsync<string>(
                "select max(treeRunDate) from Ancestry_matchGroups where matchGuid = ?", AncUp(matchGuid)), days);

        /// <summary>The match's shared matches are due: forced, never gathered, or gathered more than <paramref name="days"/> days ago.</summary>
        public async Task<bool> AncestryNeedICW(string testGuid, string matchGuid, bool forceRefresh, int days)
            => forceRefresh || AncIsDue(await dbConnection.ExecuteScalarAsync<string>(
                "select icwRunDate from Ancestry_matchGroups where testGuid = ? and matchGuid = ?", AncUp(testGuid), AncUp(matchGuid)), days);

        /// <summary>The match's details are due: forced, never visited, or visited more than <paramref name="days"/> days ago.</summary>
        public async Task<bool> AncestryNeedMatch(string testGuid, string matchGuid, bool forceRefresh, int days)
            => forceRefresh || AncIsDue(await dbConnection.ExecuteScalarAsync<string>(
                "select matchRunDate from Ancestry_matchGroups where testGuid = ? and matchGuid = ?", AncUp(testGuid), AncUp(matchGuid)), days);

        /// <summary>No ethnicity region is stored for the match yet.</summary>
        public async Task<bool> AncestryNeedEthnicity(string matchGuid)
            => await dbConnection.ExecuteScalarAsync<int>(
                "select count(*) from Ancestry_MatchEthnicityRegion where matchGuid = ?", AncUp(matchGuid)) == 0;

        /// <summary>The match's segment figures (total and longest segment cM) are not stored yet.</summary>
        public async Task<bool> AncestryNeedSegmentInfo(string testGuid, string matchGuid)
            => await dbConnection.ExecuteScalarAsync<int>(
                "select count(*) from Ancestry_matchGroups where testGuid = ? and matchGuid = ? and longestSegmentCentimorgans is not null",
                AncUp(testGuid), AncUp(matchGuid)) == 0;

        private static bool AncIsDue(string runDate, int days)
        {
            if (string.IsNullOrEmpty(runDate)) return true;
            if (!DateTime.TryParse(runDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var run)) return true;
            return (DateTime.Now - run).TotalDays > days;
        }

        // ---- clearing a kit's gathered data ---------------------------------------------------------

        public Task AncestryClearSegmentInfo(string testGuid)
            => dbConnection.ExecuteAsync("update Ancestry_matchGroups set totalSharedCentimorgans = null, longestSegmentCentimorgans = null where testGuid = ?", AncUp(testGuid));

        /// <summary>Removes the shared matches of the kit's matches, so they are gathered again.</summary>
        public Task AncestryClearICW(string testGuid) => RunInTransactionGatedAsync(c =>
        {
            c.Execute("delete from Ancestry_ICW where matchid in (select matchGuid from Ancestry_matchGroups where testGuid = ?)", AncUp(testGuid));
            c.Execute("update Ancestry_matchGroups set icwRunDate = null where testGuid = ?", AncUp(testGuid));
        });

        /// <summary>Removes the trees of the kit's matches, so they are gathered again.</summary>
        public Task AncestryClearTrees(string testGuid) => RunInTransactionGatedAsync(c =>
        {
            c.Execute("delete from Ancestry_matchTrees where matchid in (select matchGuid from Ancestry_matchGroups where testGuid = ?)", AncUp(testGuid));
            c.Execute("update Ancestry_matchGroups set treeRunDate = null where testGuid = ?", AncUp(testGuid));
        });

        public Task AncestryClearMatchEthnicity(string testGuid)
            => dbConnection.ExecuteAsync("delete from Ancestry_MatchEthnicityRegion where matchGuid in (select matchGuid from Ancestry_matchGroups where testGuid = ?)", AncUp(testGuid));

        // ---- shared matches (ICW) -------------------------------------------------------------------

        /// <summary>Stores a shared-match pair; a pair already stored takes the figures the new row carries.</summary>
        public Task AddICWtem(Ancestry_ICW icw) => RunInTransactionGatedAsync(c => AncMergeIcw(c, icw));

        public Task AddICWItemsBulk(List<Ancestry_ICW> items) => RunInTransactionGatedAsync(c =>
        {
            foreach (var icw in items) AncMergeIcw(c, icw);
        });

        private static void AncMergeIcw(SQLiteConnection c, Ancestry_ICW icw)
        {
            icw.matchid = AncUp(icw.matchid);
            icw.icwid = AncUp(icw.icwid);
            var existing = c.Query<Ancestry_ICW>("select * from Ancestry_ICW where matchid = ? and icwid = ?", icw.matchid, icw.icwid).FirstOrDefault();
            if (existing == null)
            {
                icw.Id = null;
                c.Insert(icw);
                return;
            }
            existing.meiosis = icw.meiosis ?? existing.meiosis;
            existing.confidence = icw.confidence ?? existing.confidence;
            existing.sharedCentimorgans = icw.sharedCentimorgans ?? existing.sharedCentimorgans;
            existing.numSharedSegments = icw.numSharedSegments ?? existing.numSharedSegments;
            c.Update(existing);
        }

        /// <summary>The shared-match rows of the kit's matches.</summary>
        public Task<List<Ancestry_ICW>> GetAncestryICWDataForGuid(string guid)
            => dbConnection.QueryAsync<Ancestry_ICW>(
                "select * from Ancestry_ICW where matchid in (select matchGuid from Ancestry_matchGroups where testGuid = ?)", AncUp(guid));

        public Task AncestryICWGF_Sync(int id) => dbConnection.ExecuteAsync("update Ancestry_ICW set sync = 'Y' where Id = ?", id);

        // ---- trees ----------------------------------------------------------------------------------

        /// <summary>Stores one person of a match's tree; the person already stored for the match is updated.</summary>
        public Task AddMatchTreeItem(Ancestry_matchTrees person) => AddMatchTreeItems(new List<Ancestry_matchTrees> { person });

        /// <summary>
        /// Stores the people of a tree. A person already stored for the match is updated; a person
        /// met twice in the list (pedigree collapse) keeps its first position.
        /// </summary>
        public Task AddMatchTreeItems(List<Ancestry_matchTrees> people) => RunInTransactionGatedAsync(c =>
        {
            var seen = new HashSet<(string, string)>();
            foreach (var p in people)
            {
                p.matchid = AncUp(p.matchid);
                if (p.personId != null && !seen.Add((p.matchid, p.personId))) continue;
                var existing = p.personId == null ? null : c.Query<Ancestry_matchTrees>(
                    "select * from Ancestry_matchTrees where matchid = ? and personId = ?", p.matchid, p.personId).FirstOrDefault();
                if (existing == null)
                {
                    p.Id = null;
                    c.Insert(p);
                }
                else
                {
                    p.Id = existing.Id;
                    c.Update(p);
                }
            }
        });

        /// <summary>The kit holder's own tree is stored (under the kit's guid).</summary>
        public async Task<bool> HasUserTree(string kitGuid)
            => await dbConnection.ExecuteScalarAsync<int>("select count(*) from Ancestry_matchTrees where matchid = ?", AncUp(kitGuid)) > 0;

        /// <summary>The linked tree of a test (the match's guid).</summary>
        public Task AncestryUpdateTreeId(string testGuid, string treeId) => RunInTransactionGatedAsync(c => AncMergeTreeData(c, testGuid, treeId));

        /// <summary>Tree details of matches, as the list page's tree request gives them (see AncestrySaveTreeData2Async).</summary>
        public Task AncestrySaveTreeDataAsync(object data) => AncestrySaveTreeData2Async(data?.ToString());

        /// <summary>
        /// Stores the linked tree of each match in a tree-details response: an array of entries
        /// each naming its match (testGuid or sampleId) and treeId, or an object keyed by match
        /// guid whose values carry the treeId. Entries without a tree are skipped.
        /// </summary>
        public Task AncestrySaveTreeData2Async(string json)
        {
            var trees = new List<(string, string)>();
            if (string.IsNullOrWhiteSpace(json)) return Task.CompletedTask;
            using (var doc = JsonDocument.Parse(json))
            {
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Array)
                {
                    foreach (var e in root.EnumerateArray())
                        if (e.ValueKind == JsonValueKind.Object)
                            trees.Add((AncJsonText(e, "testGuid") ?? AncJsonText(e, "sampleId"), AncJsonText(e, "treeId")));
                }
                else if (root.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in root.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.Object && Guid.TryParse(p.Name, out _))
                            trees.Add((p.Name, AncJsonText(p.Value, "treeId")));
                }
            }
            trees.RemoveAll(t => string.IsNullOrEmpty(t.Item1) || string.IsNullOrEmpty(t.Item2));
            if (trees.Count == 0) return Task.CompletedTask;
            return RunInTransactionGatedAsync(c =>
            {
                foreach (var (guid, treeId) in trees) AncMergeTreeData(c, guid, treeId);
            });
        }

        private static string AncJsonText(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var v)) return null;
            return v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.GetRawText(),
                _ => null
            };
        }

        private static void AncMergeTreeData(SQLiteConnection c, string testGuid, string treeId)
        {
            string guid = AncUp(testGuid);
            if (c.Execute("update Ancestry_TreeData set TreeId = ? where TestGuid = ?", treeId, guid) == 0)
                c.Insert(new Ancestry_TreeData { TestGuid = guid, TreeId = treeId });
        }

        // ---- match extras -----------------------------------------------------------------------------

        /// <summary>Adds a match's profile (names, gender, photo, manager), or replaces the one stored for it.</summary>
        public Task UpsertAncestryMatchProfile(Ancestry_MatchProfile row) => RunInTransactionGatedAsync(c =>
        {
            row.matchGuid = AncUp(row.matchGuid);
            var existing = c.Query<Ancestry_MatchProfile>("select * from Ancestry_MatchProfile where matchGuid = ?", row.matchGuid).FirstOrDefault();
            if (existing == null)
            {
                c.Insert(row);
                return;
            }
            row.Id = existing.Id;
            c.Update(row);
        });

        /// <summary>Adds a common-ancestor couple of a match, or replaces the one stored for the kit and match.</summary>
        public Task SaveAncestryAncestorCoupleAsync(AncestryAncestorCouple couple) => RunInTransactionGatedAsync(c =>
        {
            couple.TestGuid = AncUp(couple.TestGuid);
            couple.MatchGuid = AncUp(couple.MatchGuid);
            var existing = c.Query<AncestryAncestorCouple>("select * from AncestryAncestorCouple where TestGuid = ? and MatchGuid = ?",
                couple.TestGuid, couple.MatchGuid).FirstOrDefault();
            if (existing == null)
            {
                c.Insert(couple);
                return;
            }
            couple.Id = existing.Id;
            c.Update(couple);
        });

        /// <summary>
        /// Stores the ethnicity regions named in a comparison (a region already stored takes the
        /// new names) and replaces the match's region shares.
        /// </summary>
        public Task AddMatchEthnicity(string matchGuid, List<Ancestry_EthnicityRegion> regions, List<Ancestry_MatchEthnicityRegion> matchRegions)
            => RunInTransactionGatedAsync(c =>
            {
                foreach (var r in regions)
                {
                    var existing = c.Query<Ancestry_EthnicityRegion>("select * from Ancestry_EthnicityRegion where regionKey = ?", r.regionKey).FirstOrDefault();
                    if (existing == null)
                    {
                        c.Insert(r);
                        continue;
                    }
                    r.Id = existing.Id;
                    c.Update(r);
                }
                c.Execute("delete from Ancestry_MatchEthnicityRegion where matchGuid = ?", AncUp(matchGuid));
                foreach (var m in matchRegions)
                {
                    m.matchGuid = AncUp(m.matchGuid);
                    c.Insert(m);
                }
            });

        /// <summary>A region code and its display name from the site's resource bundle; a known code takes the new name.</summary>
        public Task AddAncestryEthnicityRegion(Ancestry_Ethnicity region) => RunInTransactionGatedAsync(c =>
        {
            if (c.Execute("update Ancestry_Ethnicity set value = ? where code = ?", region.value, region.code) == 0)
                c.Insert(region);
        });

        /// <summary>Replaces the journeys the kit shares with a match.</summary>
        public Task AddSharedJourneys(string testGuid, string matchGuid, List<Ancestry_SharedJourneys> journeys)
            => RunInTransactionGatedAsync(c =>
            {
                c.Execute("delete from Ancestry_SharedJourneys where testGuid = ? and matchGuid = ?", AncUp(testGuid), AncUp(matchGuid));
                foreach (var j in journeys)
                {
                    j.testGuid = AncUp(j.testGuid);
                    j.matchGuid = AncUp(j.matchGuid);
                    c.Insert(j);
                }
            });

        /// <summary>The Id of the birth location with that name, adding it (with its coordinates) when new.</summary>
        public async Task<int> GetOrCreateLocationAsync(string name, string coords)
        {
            int id = 0;
            await RunInTransactionGatedAsync(c =>
            {
                var existing = c.Query<Ancestry_Locations>("select * from Ancestry_Locations where locationName = ?", name).FirstOrDefault();
                if (existing != null)
                {
                    id = existing.Id;
                    return;
                }
                var location = new Ancestry_Locations { locationName = name, coords = coords };
                c.Insert(location);
                id = location.Id;
            });
            return id;
        }

        /// <summary>A birth location the kit's and the match's trees share; the row already stored for it is updated.</summary>
        public Task AddSharedBirthLocationAsync(Ancestry_SharedBirthLocations row) => RunInTransactionGatedAsync(c =>
        {
            row.testGuid = AncUp(row.testGuid);
            row.matchGuid = AncUp(row.matchGuid);
            var existing = c.Query<Ancestry_SharedBirthLocations>(
                "select * from Ancestry_SharedBirthLocations where testGuid = ? and matchGuid = ? and locationId = ?",
                row.testGuid, row.matchGuid, row.locationId).FirstOrDefault();
            if (existing == null)
            {
                c.Insert(row);
                return;
            }
            row.Id = existing.Id;
            c.Update(row);
        });

        // ---- helpers ----------------------------------------------------------------------------------

        private static string AncToday => DateTime.Now.ToString("yyyy-MM-dd");

        private static string AncUp(string guid) => guid?.ToUpperInvariant();
    }
}
