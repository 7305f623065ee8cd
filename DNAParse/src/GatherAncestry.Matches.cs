/*
 * Collects the DNA match list for one test kit and stores each match whose shared centimorgans
 * fall within the configured range. A counts request sizes the paging; if it fails, a guess of 500
 * pages and 50000 matches is used and enlarged as needed. Each page is fetched with the bookmark
 * from the previous page, then one tree request is made for all match ids on that page, and
 * matches and tree entries are paired by position. Both requests retry with growing random delays.
 * Paging stops on the last page, on an empty page, or once shared centimorgans drop below the
 * minimum, and GatherMatchesEnd runs whether the loop succeeds, fails or is cancelled.
 */
using DatabaseCore;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static DNAParse.GatherBase;

namespace DNAParse
{
    public partial class GatherAncestry : GatherBase
    {
        /// <summary>
        /// Needs the database started and GatherMatchesStart run before any request; cancellation
        /// through token is rethrown from every retry loop and from each match.
        /// </summary>
        public override async Task GatherMatches(string guid, System.Threading.CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            // Setup
            await dbman.StartDB();

            // The three templates below are filled with the kit guid here; PAGENUM and DGIDS are
            // left in place and substituted on every page.
            await GatherMatchesStart(guid, token, progressReport);

            // Request URIs
            string countsURI = AncestryResource.A2Counts.Replace("TESTKITGUID", guid).Replace("TESTGROUPS", "");
            string listURI = AncestryResource.A2Matches.Replace("TESTKITGUID", guid);
            string treesURI = AncestryResource.A2TreeList.Replace("TESTKITGUID", guid);

            // Get counts
            JObject Json = null;
            dynamic resultsJson = null;
            // maxPages is only an upper bound: it is lowered to the current page when the site
            // reports no more matches and raised by 100 when more remain.
            int maxPages = 1;
            int ctr = 0;
            decimal sharedCM = 0;
            int totalMatches = 50000;
            // Set when the counts request failed, meaning totalMatches is a guess that is
            // recomputed whenever maxPages grows.
            bool fakemax = false;

            try
            {
                var response = await DoHttpRequest(countsURI, true, token);

                // An authorization failure ends the method before paging begins, so
                // GatherMatchesEnd is not reached on this path.
                if (response.Equals("403") || response.Equals("401"))
                {
                    return;
                }

                Json = JObject.Parse(response);
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // A failed or unparseable counts response is not fatal; it switches to the guessed
                // limits below.
                Json = null;
            }

            if (Json == null)
            {
                maxPages = 500;
                totalMatches = 50000;
                fakemax = true;
            }
            else
            {
                // Integer division plus one, so an "all" count of 250 gives 250 / 100 + 1 = 3
                // pages.
                maxPages = (int)Json["all"] / 100 + 1;
                totalMatches = (int)Json["all"];
                fakemax = false;
            }

            // Results
            string matchBookmark = string.Empty;

            try
            {
                // Get Matches
                for (int i = 1; i <= maxPages; i++)
                {
                    token.ThrowIfCancellationRequested();

                    // Cleared so a failure on this page cannot reuse the previous page's parsed
                    // data.
                    Json = null;

                    // err both scales the retry delay and counts attempts; it starts at 1 for each
                    // request.
                    int err = 1;

                    while (true)
                    {
                        token.ThrowIfCancellationRequested();

                        try
                        {
                            // Page 1 uses an empty bookmark; later pages get the page number
                            // followed by "&bookmarkdata=..." built from the previous response.
                            var response = await DoHttpRequest(listURI.Replace("PAGENUM", i.ToString() + matchBookmark), true, token);

                            // The same text is parsed twice: the JObject supplies bookmarkData,
                            // and the dynamic object is walked for match groups.
                            Json = JObject.Parse(response);
                            resultsJson = JsonConvert.DeserializeObject(response);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch
                        {
                            Json = null;
                        }

                        if (Json == null)
                        {
                            // The delay grows with err: the first failure waits 5–10 seconds and
                            // the second 10–20 seconds, and the wait can be cancelled through
                            // token.
                            await Task.Delay(rdm.Next(5000 * err, 10000 * err), token);
                        }

                        if (Json == null)
                        {
                            err++;
                            // Retries continue while err is at most 15; at 16 the loop gives up
                            // and the check below throws for this page.
                            if (err <= 15)
                            {
                                continue;
                            }
                            break;
                        }

                        break;
                    }

                    if (err >= 15)
                    {
                        throw new Exception(string.Format("Could not parse data on page {0}.", i));
                    }

                    // The bookmark JSON is made URL-friendly by encoding quotes as %22 and
                    // stripping line breaks and spaces, then kept for the next page request.
                    matchBookmark = "&bookmarkdata=" + Json["bookmarkData"].ToString().Replace("\"", "%22").Replace("\r", "").Replace("\n", "").Replace(" ", "");

                    // Get Trees
                    string dnaIds = string.Empty;

                    // Builds a comma-separated list of quoted match guids across all groups, e.g.
                    // ,"a","b"; Substring(1) below trims the leading comma to "a","b".
                    foreach (var gi in resultsJson.matchGroups)
                    {
                        token.ThrowIfCancellationRequested();

                        foreach (var res in gi.matches)
                        {
                            dnaIds += ",\"" + res.testGuid + "\"";
                        }
                    }

                    // A page with no matches ends paging.
                    if (dnaIds == string.Empty)
                    {
                        break;
                    }

                    dnaIds = dnaIds.Substring(1);
                    err = 1;

                    dynamic treeJson;

                    // The tree lookup uses the same retry and backoff scheme as the page request.
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();

                        try
                        {
                            var response = string.Empty;
                            response = await DoHttpRequest(treesURI.Replace("DGIDS", dnaIds), true, token);

                            treeJson = JsonConvert.DeserializeObject(response);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch
                        {
                            treeJson = null;
                        }

                        if (treeJson == null)
                        {
                            await Task.Delay(rdm.Next(5000 * err, 10000 * err), token);
                        }

                        if (treeJson == null)
                        {
                            err++;
                            if (err <= 15)
                            {
                                continue;
                            }
                            break;
                        }

                        break;
                    }

                    if (err >= 15)
                    {
                        throw new Exception(string.Format("Could not parse trees on page {0}.", i));
                    }

                    // tro indexes treeJson and is advanced once per match, before the range
                    // checks, so it keeps the same order as the ids sent in the tree request even
                    // when a match is skipped.
                    int tro = -1;

                    foreach (var cl in resultsJson.matchGroups)
                    {
                        token.ThrowIfCancellationRequested();

                        foreach (var r in cl.matches)
                        {
                            // A non-cancellation failure while handling one match drops that match
                            // and moves on; cancellation still propagates.
                            try
                            {
                                token.ThrowIfCancellationRequested();

                                sharedCM = (decimal)r.relationship.sharedCentimorgans;

                                tro++;
                                // Progress counts every match read, including those later skipped
                                // for being out of range.
                                await UpdateProgress(token, progressReport, ++ctr, totalMatches, string.Format("Gathering matches — {0:N1}cM", sharedCM));

                                if (sharedCM < mincM)
                                {
                                    // Leaves only the current group's matches; the page loop also
                                    // stops after this page, because the check at its end sees the
                                    // last value read.
                                    break;
                                }

                                if (sharedCM > maxcM)
                                {
                                    // A match above the maximum is skipped but still counted and
                                    // still advances tro.
                                    continue;
                                }

                                Ancestry_matchGroups mG = new Ancestry_matchGroups();

                                mG.testGuid = guid;
                                mG.matchGuid = (string)r.testGuid;
                                // Null names become empty; newlines become the literal text \n,
                                // carriage returns and double quotes are removed, and the note is
                                // cleaned the same way.
                                mG.matchTestDisplayName = ((string)r.displayName ?? string.Empty).Replace("\n", "\\n").Replace("\r", "").Replace("\"", "");
                                mG.matchTestAdminDisplayName = ((string)r.adminDisplayName ?? string.Empty).Replace("\n", "\\n").Replace("\r", "").Replace("\"", "");

                                try
                                {
                                    // Confidence and segment count are optional, and a failed
                                    // conversion leaves the record's default.
                                    mG.confidence = (float)r.relationship.confidence;
                                }
                                catch { }

                                mG.sharedCentimorgans = sharedCM;

                                try
                                {
                                    mG.sharedSegment = (int)r.relationship.sharedSegments;
                                }
                                catch { }

                                mG.starred = (string)r.starred;
                                mG.viewed = (string)r.viewed;

                                if (r.note != null)
                                {
                                    mG.note = ((string)r.note).Replace("\n", "\\n").Replace("\r", "").Replace("\"", "");
                                }
                                else
                                {
                                    mG.note = string.Empty;
                                }

                                if (r.userPhoto != null)
                                {
                                    mG.userPhoto = (string)r.userPhoto;
                                }
                                else
                                {
                                    mG.userPhoto = string.Empty;
                                }

                                try
                                {
                                    mG.matchTestAdminUcdmId = r.userId;
                                }
                                catch { }

                                try
                                {
                                    // A failure anywhere in this tree block leaves the remaining
                                    // tree fields unset but still saves the match.
                                    if (treeJson[tro].privateTree != null)
                                    {
                                        mG.matchTreeIsPrivate = treeJson[tro].privateTree.ToString();
                                    }
                                    else
                                    {
                                        mG.matchTreeIsPrivate = string.Empty;
                                    }

                                    try
                                    {
                                        if (treeJson[tro].testGuid != null && treeJson[tro].testGuid.ToString().Length > 1)
                                        {
                                            mG.matchTreeId = "https://www.ancestry.com/family-tree/tree/" + treeJson[tro].testGuid;
                                        }
                                        else
                                        {
                                            mG.matchTreeId = string.Empty;
                                        }
                                    }
                                    catch { }

                                    try
                                    {
                                        // This block runs after the testGuid one, so its result
                                        // decides matchTreeId: a URL from treeId, or empty when
                                        // treeId is missing or no longer than one character.
                                        if (treeJson[tro].treeId != null && treeJson[tro].treeId.ToString().Length > 1)
                                        {
                                            mG.matchTreeId = "https://www.ancestry.com/family-tree/tree/" + treeJson[tro].treeId;
                                            mG.treeId = treeJson[tro].treeId;
                                        }
                                        else
                                        {
                                            mG.matchTreeId = string.Empty;
                                        }
                                    }
                                    catch { }

                                    if (treeJson[tro].treeSize != null)
                                    {
                                        mG.matchTreeNodeCount = treeJson[tro].treeSize;
                                    }
                                }
                                catch { }

                                try
                                {
                                    // Each side is true if either of its two flags is true; if a
                                    // flag is missing, the cast throws and the flags not yet set
                                    // keep their defaults.
                                    mG.paternal = (bool)r.paternal || (bool)r.fathersSide;
                                    mG.maternal = (bool)r.maternal || (bool)r.mothersSide;
                                }
                                catch { }

                                if (r.parentalMatch != null)
                                {
                                    if (r.parentalMatch.autoCluster != null)
                                    {
                                        // The auto-cluster value is kept unless it is "blocked",
                                        // compared without regard to case.
                                        if (!string.Equals((string)r.parentalMatch.autoCluster, "blocked", StringComparison.OrdinalIgnoreCase))
                                        {
                                            mG.parentCluster = r.parentalMatch.autoCluster;
                                        }
                                    }
                                }

                                mG.created_date = r.createdDate;

                                try
                                {
                                    // A failure while reading tags abandons the remaining tags but
                                    // does not stop the match being saved.
                                    var tags = r.tags;

                                    foreach (var t in tags)
                                    {
                                        token.ThrowIfCancellationRequested();

                                        string tag = t.ToString();

                                        // Tags maps a raw tag to the stored name; tags not in the
                                        // map are skipped.
                                        if (!Tags.TryGetValue(t.ToString(), out tag))
                                        {
                                            continue;
                                        }

                                        DNA_Tag dt = new DNA_Tag();

                                        dt.name = tag;
                                        dt.matchguid = mG.matchGuid;
                                        dt.testguid = mG.testGuid;
                                        dt.company = Company;
                                        // The tag is stamped with the local date when it is
                                        // gathered, in yyyy-MM-dd form.
                                        dt.created_date = DateTime.Now.ToString("yyyy-MM-dd");

                                        await dbman.Add_DNATag(dt);
                                    }
                                }
                                catch { }

                                // Save Record
                                dbMutex.WaitOne();
                                // Saves under dbMutex; the mutex is released even if AddGroupItem
                                // throws, before the catch moves on to the next match.
                                try
                                {
                                    await dbman.AddGroupItem(mG);
                                }
                                finally
                                {
                                    dbMutex.ReleaseMutex();
                                }

                                // Called with the kit guid and this match's guid only after the
                                // record has been saved.
                                GatherAdditional(guid, r.testGuid.ToString());
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception exN) { continue; }
                            catch { continue; }
                        }
                    }

                    // A missing bookmarkData or moreMatchesAvailable counts as no more matches.
                    bool moreMatches = (bool?)resultsJson?.bookmarkData?.moreMatchesAvailable ?? false;

                    if (!moreMatches)
                    {
                        // Lowering the bound to the current page makes this the last iteration.
                        maxPages = i;
                    }

                    if (i == maxPages && moreMatches)
                    {
                        // Extends the bound when the last expected page still reports more; with
                        // guessed limits 500 pages become 600 and the progress total becomes 600 *
                        // 100 = 60000.
                        maxPages = maxPages + 100;

                        if (fakemax)
                        {
                            totalMatches = maxPages * 100;
                        }
                    }

                    // sharedCM holds the last match read on this page, so paging stops once it
                    // falls below the minimum.
                    if (sharedCM < mincM)
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception eM)
            {
                // Page failures and other errors are appended to AncestryError.txt in ExportDir
                // with message, inner message and stack trace, then rethrown.
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                {
                    sw.WriteLine("Error gathering Ancestry matches — " + eM.Message + " / " + eM.InnerException?.Message + " / " + eM.StackTrace);
                }

                throw;
            }
            finally
            {
                // Runs on success, on error and on cancellation, but only for exits after the
                // counts request.
                await GatherMatchesEnd();
            }
        }
    }
}
