/*
 * Exports a test kit's stored matches, shared matches and match trees from the local database to
 * CSV files, adds an existing tag to a list of matches through HTTP requests, clears selected
 * kinds of stored data, and uploads matches and shared-match rows in batches of 200 through
 * GFDirect. Each database path first awaits dbman.StartDB before it queries or clears. RunReports
 * drives the three report methods in order. Each report builds its SQL from a fixed query plus a
 * test-guid condition and optional centimorgan bounds, then hands it to dbman.ExportToCSVfile.
 * AddExistingTag scrapes a token from the first match page and places it into every tag request.
 * SyncToGF opens an upload, sends chunks, marks each sent row as synced, and ends the upload in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using ElvoNo.CLM3D;
using Newtonsoft.Json.Linq;
namespace DNAParse
{
    public partial class GatherAncestry : GatherBase
    {
        /// <summary>
        /// Clears one kind of stored data for the kit named by guid. clearType must match one of
        /// the four labels exactly; any other value, null included, clears nothing. Any exception,
        /// whether from StartDB or a clear call, is caught and discarded, so the caller gets no
        /// sign of failure.
        /// </summary>
        public async Task Reset(string guid, string clearType)
        {
            try
            {
                await dbman.StartDB();
                switch (clearType)
                {
                    case "Segment Info":
                        await dbman.AncestryClearSegmentInfo(guid);
                        break;
                    case "ICW":
                        await dbman.AncestryClearICW(guid);
                        break;
                    case "Tree":
                        await dbman.AncestryClearTrees(guid);
                        break;
                    case "Ethnicity":
                        await dbman.AncestryClearMatchEthnicity(guid);
                        break;
                }
            }
            catch{}
        }

        /// <summary>
        /// Tags each match in matchIDs with tagid and returns true only when every request
        /// succeeds. Requests are spaced five seconds apart, and progress is reported after each
        /// one. Cancellation is rethrown. The first failed tag request writes its exception to
        /// AncestryTagError.txt and returns false at once, so later matches stay untagged.
        /// </summary>
        public async Task<bool> AddExistingTag(string guid, List<string> matchIDs, string tagid, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            string relic = string.Empty;
            string response = null;
            // The do-while test reads cntTry before decrementing it, so a start of 1 allows two
            // fetch attempts: the test sees 1, continues, then sees 0 and stops.
            int cntTry = 1;
            try
            {
                // relic starts empty, so the token fetch always runs before any tag request.
                if (relic == string.Empty)
                {
                    do
                    {
                        // Cancellation is checked at the start of each attempt, and the
                        // OperationCanceledException catch below rethrows it instead of retrying.
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            // Fetches page 1 of the kit's match list and writes the raw response
                            // to XPID.txt in ExportDir before parsing it; that file is removed
                            // further down only when a token was obtained.
                            response = await DoHttpRequest(AncestryResource.MatchPage.Replace("TESTKITGUID", guid).Replace("PAGENUM", "1"), true, token);
                            using (var sw = new StreamWriter(Path.Combine(ExportDir, "XPID.txt")))
                            {
                                sw.WriteLine("XPID Response is");
                                sw.Write(response);
                            }
                            // The token is the text that starts one character after "xpid:" and
                            // runs up to the next double quote. For xpid:"abc", offset + 6 points
                            // at a, and cutting at the following quote leaves abc. A match at
                            // position 0 counts as not found, because the test is offset > 0.
                            int offset = response.IndexOf("xpid:");
                            if (offset > 0)
                            {
                                relic = response.Substring(offset + 6);
                                relic = relic.Substring(0, relic.IndexOf("\""));
                                // An empty token, where the quote directly follows, clears
                                // response so that the loop tries again after a 25 to 30 second
                                // wait.
                                if (relic.Length <= 0)
                                {
                                    response = null;
                                    await Task.Delay(rdm.Next(25000, 30000), token);
                                }
                            }
                            else
                                response = null;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception Ex)
                        {
                            // Any failure other than cancellation clears response and waits 25 to
                            // 30 seconds before the next attempt. This includes a null response,
                            // or a missing closing quote that makes Substring throw.
                            response = null;
                            await Task.Delay(rdm.Next(25000, 30000), token);
                        }
                        // A non-null response here means a non-empty token was parsed, so the
                        // remaining attempts are skipped.
                        if (response != null)
                            break;
                    }
                    while (cntTry-- > 0);
                    // response is still set only when an attempt broke out of the loop with a
                    // value. Any other exit leaves it null, which sets relic to null.
                    if(response == null)
                        relic = null;
                    // When no token was obtained, XPID.txt is left in place and relic is null.
                    // String.Replace with a null replacement removes XNEWRELIC from each tag URL.
                    if (relic != null)
                        try { File.Delete(Path.Combine(ExportDir, "XPID.txt")); } catch { }
                }
                // tot counts successful requests, and the percentage uses float division: 3 of 8
                // matches reports 37.5.
                int tot = 0;
                foreach (string matchid in matchIDs)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // The kit guid, the match id, the tag id and the scraped token are
                        // substituted into the AddExistingTag URL template.
                        response = await DoHttpRequest(AncestryResource.AddExistingTag.Replace("TESTKITGUID", guid).Replace("MATCHKITGUID", matchid).Replace("TAGID", tagid).Replace("XNEWRELIC", relic), true, token);
                        tot++;
                        progressReport.Report(new ProgressClass() { percent = ((float) tot / (float) matchIDs.Count) * 100f, message = " added ", cnt = tot, tot = matchIDs.Count});
                        // The five-second delay follows every request, the last one included, and
                        // it ends early with an exception if the token is cancelled.
                        await Task.Delay(5 * 1000, token);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // The log is opened in append mode, so entries from earlier runs remain in
                        // the file.
                        using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "AncestryTagError.txt"), true))
                        {
                            sw.WriteLine($"Error adding Ancestry tag — {ex.Message} / {ex.InnerException?.Message} / {ex.StackTrace}");
                        }
                        return false;
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { return false; }
            // Only a run that tagged every match reaches this line. Cancellation is rethrown and
            // other errors return false.
            return true;
        }

        /// <summary>
        /// Writes the match report, then the shared-match report if RunICW is set, then the tree
        /// report if RunTree is set. tot is the number of reports to run, from 1 to 3, and cnt is
        /// the number already finished. With both flags set, progress shows 0 of 3, 1 of 3 and 2 of
        /// 3, with percent fixed at 0. Each report logs its own errors, so a failed report does not
        /// stop the next one; only cancellation propagates.
        /// </summary>
        public async Task RunReports(string guid, CancellationToken token, IProgress<ProgressClass> progressReport, string fileName, decimal minCm, decimal maxCm, string filter = null)
        {
            int cur = 0;
            int tot = 1;
            if (RunICW) tot++;
            if (RunTree) tot++;
            progressReport.Report(new ProgressClass(){ percent = 0f, message = "matches", cnt = cur++, tot = tot});
            await RunReportMatch(fileName, guid, token, minCm, maxCm, filter);
            if (RunICW)
            {
                progressReport.Report(new ProgressClass() {percent = 0f, message = "ICW", cnt = cur++, tot = tot});
                await RunReportICW(fileName, guid, token, minCm, maxCm, filter);
            }
            if (RunTree)
            {
                progressReport.Report(new ProgressClass() {percent = 0f, message = "tree", cnt = cur++, tot = tot});
                await RunReportTree(fileName, guid, token, minCm, maxCm, filter);
            }
        }
        /// <summary>
        /// Exports one CSV row per stored match of the kit to &lt;fileName&gt;_Ancestry_m.csv in
        /// ExportDir, shaped by the AncestryMatch row type.
        /// </summary>
        public async Task RunReportMatch(string fileName, string guid, CancellationToken token, decimal minCm, decimal maxCm, string filter)
        {
            try
            {
                await dbman.StartDB();
                // guid is placed inside a double-quoted SQL literal, so each embedded double quote
                // is doubled to keep it part of the value.
                guid = guid?.Replace("\"", "\"\"");
                #region sql
                // Left joins keep matches that lack profile, detail, ethnicity or tree rows, and
                // coalesce prefers the profile's names and photo over the match-group columns.
                // sharedSegments falls back to the detail table when the group's own count is null
                // or zero. The ethnicity subquery folds each match's regions into one string such
                // as "Region A (40%), Region B (10%)", using the region key when there is no
                // display name.
                string sql = $"select mg.testguid as testid, mg.matchguid as matchid,\r\n" +
                    $"                       coalesce(mp.matchName, mg.matchTestDisplayName) as name,\r\n" +
                    $"                       coalesce(mp.managedName, mp.matchName, mg.matchTestAdminDisplayName) as admin,\r\n" +
                    $"                       matchTreeNodeCount as people,\r\n" +
                    $"                       groupName as range, confidence, sharedCentimorgans as sharedCM, case when ifnull(mg.sharedSegment, 0) = 0 then md.sharedSegments else mg.sharedSegment end as sharedSegments, lastLoggedInDate as lastlogin, starred, viewed,\r\n" +
                    $"                       matchTreeIsPrivate as pprivate,\r\n" +
                    $"                       hasHint as hint, '' as archived, note,\r\n" +
                    $"                       coalesce(mp.photoUrl, mg.userPhoto) as imageurl,\r\n" +
                    $"                       'https://www.ancestry.com/account/profile/' || coalesce(mp.managedUcdmid, md.matchTestAdminUcdmId) as profileurl,\r\n" +
                    $"                       coalesce(matchTreeId, 'https://www.ancestry.com/family-tree/tree/' || mt.treeid || '/family/pedigree') as treeurl, mg.created_date as scanned, md.matchMemberSinceYear as membersince,\r\n" +
                    $"                       me.ethnicregions as ethnicregions, '' as ethnictraceregions, 'https://www.ancestry.com/discoveryui-matches/compare/' || mg.testguid || '/with/' || mg.matchguid as matchurl,\r\n" +
                    $"                       coalesce(totalSharedCentimorgans, sharedCentimorgans) as totalSharedCM, longestSegmentCentimorgans as longestSegmentCM\r\n" +
                    $"                       from ancestry_matchgroups mg\r\n" +
                    $"                       left join Ancestry_MatchProfile mp on mp.matchGuid = mg.matchguid\r\n" +
                    $"                       left join (select mer.matchGuid as matchGuid,\r\n" +
                    $"                                         group_concat(coalesce(er.regionDisplayName, mer.regionKey) || ' (' || mer.percent || '%)', ', ') as ethnicregions\r\n" +
                    $"                                  from Ancestry_MatchEthnicityRegion mer\r\n" +
                    $"                                  left join Ancestry_EthnicityRegion er on er.regionKey = mer.regionKey\r\n" +
                    $"                                  group by mer.matchGuid) me on mg.matchguid = me.matchGuid\r\n" +
                    $"                       left join ancestry_matchdetail md on mg.matchguid = md.matchguid and mg.testGuid = md.testGuid\r\n" +
                    $"                       left join Ancestry_TreeData mt on mg.matchguid = mt.testGuid";
                #endregion
                // Only this kit's rows are selected, and the filter and centimorgan clauses below
                // are appended with "and".
                sql = $"{sql} where mg.testguid = \"{guid}\"";
                // An unrecognized filter adds nothing, and "all" adds only a space. "close",
                // "starred", "ignore" and "new" each add the same condition excluding
                // DISTANT_COUSIN, while "DISTANT" keeps only that group.
                if (!string.IsNullOrEmpty(filter))
                {
                    switch (filter)
                    {
                        case "all":
                            sql = $"{sql} ";
                            break;
                        case "close":
                            sql = $"{sql} and groupName <> \"DISTANT_COUSIN\"";
                            break;
                        case "DISTANT":
                            sql = $"{sql} and groupName = \"DISTANT_COUSIN\"";
                            break;
                        case "starred":
                            sql = $"{sql} and groupName <> \"DISTANT_COUSIN\"";
                            break;
                        case "ignore":
                            sql = $"{sql} and groupName <> \"DISTANT_COUSIN\"";
                            break;
                        case "new":
                            sql = $"{sql} and groupName <> \"DISTANT_COUSIN\"";
                            break;
                    }
                }
                // A minCm of 0 or less, or a maxCm of 99999 or more, leaves that side unbounded.
                // The values are written with the invariant culture, so 7.5 keeps its decimal
                // point even where the current culture uses a comma.
                if (minCm > 0)
                    sql = $"{sql} and sharedCentimorgans >= {minCm.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                if (maxCm < 99999)
                    sql = $"{sql} and sharedCentimorgans <= {maxCm.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                // The strongest matches come first, and ties on shared centimorgans are ordered by
                // confidence, highest first.
                sql = $"{sql} order by sharedCentimorgans desc, confidence desc";
                // CleanFileName is applied to the caller's name before the fixed suffix is added.
                string mFile = Path.Combine(ExportDir, $"{FileUtils.CleanFileName(fileName)}_Ancestry_m.csv");
                await dbman.ExportToCSVfile<AncestryMatch>(mFile, sql, token);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Errors other than cancellation are appended to AncestryError.txt and not
                // rethrown, so RunReports goes on to the next report.
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                {
                    sw.WriteLine($"Error creating Ancestry match report — {ex.Message} / {ex.InnerException?.Message} / {ex.StackTrace}");
                }
            }
        }
        /// <summary>
        /// Exports shared-match pairs for the kit to &lt;fileName&gt;_Ancestry_ICW.csv. Each row
        /// pairs a match with a shared match and takes names from the profile table where present,
        /// falling back to the match-group rows.
        /// </summary>
        public async Task RunReportICW(string fileName, string guid, CancellationToken token, decimal minCm, decimal maxCm, string filter)
        {
            try
            {
                await dbman.StartDB();
                guid = guid?.Replace("\"", "\"\"");
                #region sql
                // The first branch of the derived table takes every stored pair as matchid to
                // icwid, for matches of this kit within the centimorgan bounds.
                string sql = $"select distinct mgm.matchid, mgm.matchname, mgm.matchadmin, mgm.icwid,\r\n" +
                         $"                             coalesce(mp_icw.matchName, mgi.matchtestdisplayname) as icwname,\r\n" +
                         $"                             coalesce(mp_icw.managedName, mp_icw.matchName, mgi.matchtestadmindisplayname) as icwadmin,\r\n" +
                         $"                             'Ancestry' as Source, mgm.sharedCentimorgans, mgm.confidence, mgm.numSharedSegments\r\n" +
                         $"                      from\r\n" +
                         $"                          (select distinct matchid,\r\n" +
                         $"                                  coalesce(mp.matchName, mgm.matchtestdisplayname) as matchname,\r\n" +
                         $"                                  coalesce(mp.managedName, mp.matchName, mgm.matchtestadmindisplayname) as matchadmin,\r\n" +
                         $"                                  icwid, a1.sharedCentimorgans, a1.confidence, a1.numSharedSegments\r\n" +
                         $"	                       from Ancestry_ICW a1\r\n" +
                         $"	                       inner join ancestry_matchgroups mgm on mgm.matchguid = a1.matchid\r\n" +
                         $"	                       left join Ancestry_MatchProfile mp on mp.matchGuid = mgm.matchguid\r\n" +
                         $"	                       where mgm.testguid = \"{guid}\" ";
                if (minCm > 0)
                    sql = $"{sql} and mgm.sharedCentimorgans >= {minCm.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                if (maxCm < 99999)
                    sql = $"{sql} and mgm.sharedCentimorgans <= {maxCm.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

                // The union adds each stored pair with its two ends swapped, but only when the
                // reverse pair is not stored: the left join to a3 looks for the mirrored row, and
                // "a3.matchid is null" keeps pairs without one. A stored A to B with no B to A row
                // therefore yields both A to B and B to A.
                sql = $"{sql} union\r\n" +
                    $"                                select distinct a2.icwid,\r\n" +
                    $"                                       coalesce(mp2.matchName, mgm2.matchtestdisplayname) as matchname,\r\n" +
                    $"                                       coalesce(mp2.managedName, mp2.matchName, mgm2.matchtestadmindisplayname) as matchadmin,\r\n" +
                    $"                                       a2.matchid, a2.sharedCentimorgans, a2.confidence, a2.numSharedSegments\r\n" +
                    $"                                from Ancestry_ICW a2\r\n" +
                    $"                                left join Ancestry_ICW a3 on a2.matchid = a3.icwid and a2.icwid = a3.matchid\r\n" +
                    $"                                INNER JOIN ancestry_matchgroups mgm2 on mgm2.matchguid = a2.icwid\r\n" +
                    $"                                left join Ancestry_MatchProfile mp2 on mp2.matchGuid = mgm2.matchguid\r\n" +
                    $"                            where a3.matchid is null and mgm2.testguid = \"{guid}\"";
                if (minCm > 0)
                    sql = $"{sql} and mgm2.sharedCentimorgans >= {minCm.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                if (maxCm < 99999)
                    sql = $"{sql} and mgm2.sharedCentimorgans <= {maxCm.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                // The derived table is named mgm, and the shared match's own match-group row for
                // this kit is joined as mgi to supply its names. The left join keeps pairs whose
                // shared match has no such row.
                sql = $"{sql}) mgm\r\n" +
                      $"                            LEFT join ancestry_matchgroups mgi on mgm.icwid = mgi.matchguid and mgi.testguid=\"{guid}\"";
                // Centimorgan conditions appended after this join become part of its on clause.
                // They limit which profile rows are joined rather than removing output rows.
                sql = $"{sql} LEFT join Ancestry_MatchProfile mp_icw on mp_icw.matchGuid = mgi.matchguid";
                if (minCm > 0)
                    sql = $"{sql} and mgi.sharedCentimorgans >= {minCm.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                if (maxCm < 99999)
                    sql = $"{sql} and mgi.sharedCentimorgans <= {maxCm.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                // Rows are ordered by the pair's shared centimorgans, highest first, then by the
                // shared match's own value in ascending order.
                sql = $"{sql} order by mgm.sharedCentimorgans desc, mgi.sharedCentimorgans";
                #endregion
                string iFile = Path.Combine(ExportDir, $"{FileUtils.CleanFileName(fileName)}_Ancestry_ICW.csv");
                await dbman.ExportToCSVfile<AncestryICW>(iFile, sql, token);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                {
                    sw.WriteLine($"Error creating Ancestry ICW report — {ex.Message} / {ex.InnerException?.Message} / {ex.StackTrace}");
                }
            }
            // StartDB is awaited once more after the export, whether or not it succeeded.
            // Cancellation skips this call, because its exception leaves the method first.
            await dbman.StartDB();
        }
        /// <summary>
        /// Exports the stored tree people of each match of the kit to
        /// &lt;fileName&gt;_Ancestry_trees.csv, one row per tree person, with the match's names
        /// joined in.
        /// </summary>
        public async Task RunReportTree(string fileName, string guid, CancellationToken token, decimal minCm, decimal maxCm, string filter)
        {
            try
            {
                await dbman.StartDB();
                guid = guid?.Replace("\"", "\"\"");
                #region sql
                // The inner join drops matches that have no stored tree rows, and matchguid is
                // filled only on rows whose relid is 1.
                string sql = $"select mg.testguid as testid, mt.matchid,\r\n" +
                        $"                             coalesce(mp.matchName, mg.matchTestDisplayName) as name,\r\n" +
                        $"                             coalesce(mp.managedName, mp.matchName, mg.matchTestAdminDisplayName) as admin,\r\n" +
                        $"                             surname,given,birthdate,deathdate,birthplace,deathplace,relid,source,personid,fatherid,motherid,case when relid=1 then mt.matchid else '' end as matchguid\r\n" +
                        $"                      from ancestry_matchgroups mg\r\n" +
                        $"                      inner join ancestry_matchtrees mt on mg.matchguid = mt.matchid\r\n" +
                        $"                      left join Ancestry_MatchProfile mp on mp.matchGuid = mg.matchguid";
                #endregion
                // Uses the same kit condition and centimorgan bounds as the match report, applied
                // to the match-group row; no ordering is added.
                sql = $"{sql} where mg.testguid = \"{guid}\" ";
                if (minCm > 0)
                    sql = $"{sql} and mg.sharedCentimorgans >= {minCm.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                if (maxCm < 99999)
                    sql = $"{sql} and mg.sharedCentimorgans <= {maxCm.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                string tFile = Path.Combine(ExportDir, $"{FileUtils.CleanFileName(fileName)}_Ancestry_trees.csv");
                await dbman.ExportToCSVfile<AncestryTree>(tFile, sql, token);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                {
                    sw.WriteLine($"Error creating Ancestry tree report — {ex.Message} / {ex.InnerException?.Message} / {ex.StackTrace}");
                }
            }
        }
        /// <summary>
        /// Uploads the kit's matches, and with includeICW its shared-match rows, through GFDirect
        /// in chunks of 200 under one upload id. Each row is marked as synced after its chunk is
        /// sent. Cancellation is rethrown, while other errors stop the upload without being
        /// reported.
        /// </summary>
        public async Task SyncToGF(string guid, string GFToken, CancellationToken token, IProgress<ProgressClass> progressReport, decimal minCm, decimal maxCm, bool includeICW)
        {
            // The upload is opened before the try block, so a failure here propagates to the
            // caller and EndSynctoGF is not called.
            string UserUploadID = await GFDirect.BeginSynctoGF(GFToken, "AlnoTro Ancestry", guid);
            try
            {
                // All match rows for the guid are loaded before any chunk is sent.
                await dbman.StartDB();
                List<Ancestry_matchGroups> matches = await dbman.GetAncestryMatchDataForGuid(guid);
                // chunks is the number of 200-row batches, rounded up: 450 matches give 3 chunks
                // of 200, 200 and 50, and 0 matches give 0 chunks, so nothing is sent.
                int chunks = (int)Math.Ceiling(matches.Count / 200d);
                for (int i = 0; i < chunks; i++)
                {
                    token.ThrowIfCancellationRequested();
                    // The progress object is built before the chunk is sent but reported after it,
                    // and its percent counts only the earlier chunks: the third of 3 chunks
                    // reports 66.7 percent with cnt 3.
                    ProgressClass pc = new ProgressClass() {percent = (((float) i) / ((float) chunks)) * 100f, message = " match pages ", cnt = i+1, tot = chunks};
                    List<object> curChunk = new List<object>();
                    for (int j = 0; j < 200; j++)
                    {
                        // This bound check trims the last chunk to the rows that remain.
                        if (((i * 200) + j) < matches.Count)
                        {
                            curChunk.Add(matches[(i * 200) + j]);
                        }
                    }
                    // Rows are marked as synced only after this call returns. If it throws, the
                    // catch below ends the loop and this chunk's rows stay unmarked.
                    object ret = await GFDirect.SyncToGF(GFToken, UserUploadID, curChunk);
                    for (int j = 0; j < 200; j++)
                    {
                        if (((i * 200) + j) < matches.Count)
                        {
                            // Each row is marked with its own database call, so a failure partway
                            // through leaves the earlier rows of the chunk marked.
                            await dbman.AncestryMatchGF_Sync((matches[(i * 200) + j]).Id);
                        }
                    }
                    progressReport.Report(pc);
                }
                if (includeICW)
                {
                    // Shared-match rows use the same chunking and marking. Their Id is nullable,
                    // and a null Id makes .Value throw, which ends the sync through the catch
                    // below.
                    List<Ancestry_ICW> icw = await dbman.GetAncestryICWDataForGuid(guid);
                    chunks = (int)Math.Ceiling(icw.Count/200d);
                    for (int i = 0; i < chunks; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        ProgressClass pc = new ProgressClass() { percent = (((float)i) / ((float)chunks)) * 100f, message = " ICW pages ", cnt = i + 1, tot = chunks };
                        List<object> curChunk = new List<object>();
                        for (int j = 0; j < 200; j++)
                        {
                            if (((i * 200) + j) < icw.Count)
                            {
                                curChunk.Add(icw[(i * 200) + j]);
                            }
                        }
                        object ret = await GFDirect.SyncToGF(GFToken, UserUploadID, curChunk);
                        for (int j = 0; j < 200; j++)
                        {
                            if (((i * 200) + j) < icw.Count)
                            {
                                await dbman.AncestryICWGF_Sync((icw[(i * 200) + j]).Id.Value);
                            }
                        }
                        progressReport.Report(pc);
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch{}
            finally
            {
                // Runs after success, after a swallowed error or after cancellation, ending the
                // upload that was opened above.
                await GFDirect.EndSynctoGF(GFToken, UserUploadID);
            }
        }
    }
}
