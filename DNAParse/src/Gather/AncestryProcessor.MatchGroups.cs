using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HtmlAgilityPack;
using DatabaseCore;
using AlnoTro.Logging;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        private async Task HandleMatchesList(Uri uri, string query, string jsonResponse)
        {
            // This endpoint returns match groups.
            string[] parts = uri.ToString().Split('/');
            string guid = parts[6].ToUpper();

            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.PAGE_SCAN, $"Processing Matches List for {uri}", "HandleMatchesList");

            var qs = ExtractQueryParameters(query);

            // First check to see if there is relationguid querystring variable.  if so, this query is asking for list of icws first
            JObject json = JObject.Parse(jsonResponse);

            dynamic matchesObject = JsonConvert.DeserializeObject(jsonResponse);

            // If there are ICW Comparison Relations
            if (qs.TryGetValue("relationguid", out string relguid) && relguid != null && matchesObject != null)
            {

                // First level is the group the icw mathced is listed in.
                relguid = Guid.Parse(relguid).ToString();
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.PAGE_SCAN, "Processing ICW List for " + relguid, "HandleMatchesList.ICW");

                foreach (dynamic matches in matchesObject.matchGroups)
                {
                    if (matches.matches != null)
                    {
                        // second level is the matches that made up the ICW 
                        foreach (dynamic match in matches.matches)
                        {
                            // Each match is wrapped separately so one bad row does not stop the
                            // rest. The pair is written in both directions so a lookup from either
                            // test finds it.
                            try
                            {
                                // this represents the matchid that has matches in relguid
                                Ancestry_ICW item = new Ancestry_ICW();
                                // relguid was normalised by Guid.Parse into hyphenated form.
                                // Upper-casing keeps it in the same form as the other stored
                                // guids.
                                item.icwid = relguid.ToUpper();
                                item.matchid = match.testGuid.ToString().ToUpper();
                                // A date-only local string, so every row written on the same day
                                // carries the same created_date.
                                item.created_date = DateTime.Now.ToString("yyyy-MM-dd");
                                await _dbAdmin.AddICWtem(item);

                                // this represents the relguid that has matches in matchid 
                                item = new Ancestry_ICW();
                                item.matchid = relguid.ToUpper();
                                item.icwid = match.testGuid.ToString().ToUpper();
                                item.created_date = DateTime.Now.ToString("yyyy-MM-dd");
                                await _dbAdmin.AddICWtem(item);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }

                }
                // This runs once, after every group has been processed, even if some individual
                // inserts failed.
                await _dbAdmin.UpdateAncestryICW(guid, relguid);
            }
            else
            {
                // match groups can be hierarchal (2 levels only) so we need to discover both levels to get complete picture of matches.

                if (matchesObject != null)
                {
                    // Individual min/max trackers, reset per page-scan so emitted filter-info reflects this page only.
                    long minCreatedDate = long.MaxValue;
                    // These sentinels mean "nothing seen yet". The checks before emitting filter
                    // info test for them still being untouched.
                    long maxCreatedDate = long.MinValue;
                    decimal minCM = decimal.MaxValue;
                    decimal maxCM = decimal.MinValue;

                    foreach (dynamic matches in matchesObject.matchGroups)
                    {
                        matches.matches.ToObject<List<object>>();

                        // Extract all other matches (as these are an array of matches, we need to iterate through each match)
                        foreach (dynamic match in matches.matches)
                        {

                            // This cast is not inside a try. A match without a numeric
                            // sharedCentimorgans ends processing of the whole page, and later
                            // matches are not stored.
                            decimal cm = (decimal)match.relationship.sharedCentimorgans;
                            if( cm < minCM )
                            {
                                minCM = cm;
                            }
                            if( cm > maxCM)
                            {
                                maxCM = cm;
                            }

                            Ancestry_matchGroups dbItem = new Ancestry_matchGroups();
                            dbItem.testGuid = guid;
                            dbItem.matchGuid = ((string)match.testGuid).ToUpper();
                            // Newlines become a literal backslash-n, carriage returns are dropped
                            // and double quotes are removed. For example, a name "Ann \"Jo\"" on
                            // one line and "Smith" on the next becomes Ann Jo\nSmith.
                            dbItem.matchTestDisplayName = ((string)match.displayName ?? string.Empty).Replace("\n", "\\n").Replace("\r", "").Replace("\"", "");
                            dbItem.matchTestAdminDisplayName = ((string)match.adminDisplayName ?? string.Empty).Replace("\n", "\\n").Replace("\r", "").Replace("\"", "");

                            // A missing or null value leaves the field at its default instead of
                            // failing the match.
                            try { dbItem.confidence = (float)match.relationship.confidence; } catch { }
                            dbItem.sharedCentimorgans = cm;

                            try { dbItem.sharedSegment = (int)match.relationship.sharedSegments; } catch { }
                            dbItem.starred = (string)match.starred;
                            dbItem.viewed = (string)match.viewed;
                            if (match.note != null)
                            {
                                dbItem.note = ((string)match.note).Replace("\n", "\\n").Replace("\r", "").Replace("\"", "");
                            }
                            else
                            {
                                dbItem.note = string.Empty;
                            }
                            if (match.userPhoto != null)
                            {
                                dbItem.userPhoto = (string)match.userPhoto;
                            }
                            else
                            {
                                dbItem.userPhoto = string.Empty;
                            }
                            try { dbItem.matchTestAdminUcdmId = match.userId; } catch { }
                            // If the gender assignment throws, parentCluster is left unset for
                            // this match. A meiosis failure is caught separately and does not
                            // affect it.
                            try
                            {
                                try { dbItem.meiosisValue = (int)match.relationship.meiosis; } catch { }
                                dbItem.subjectGender = match.gender;
                                string parentCluster = match.parentCluster;
                                // Guard empty / "blocked" -- we'd rather have NULL than
                                // a literal "blocked" that no cluster lookup will ever match.
                                if (!string.IsNullOrEmpty(parentCluster)
                                    && !string.Equals(parentCluster, "blocked", StringComparison.OrdinalIgnoreCase))
                                {
                                    dbItem.parentCluster = parentCluster;
                                }
                            }
                            catch
                            {
                            }
                            dbItem.created_date = match.createdDate;

                            // Track running extremes from createdDate so a date range can be
                            // reported when the current scan page is sorted by DATE.
                            try
                            {
                                long createdDateLong = (long)match.createdDate;
                                // Only positive dates count. A zero or missing createdDate would
                                // otherwise pull the reported minimum down to zero.
                                if (createdDateLong > 0)
                                {
                                    if (createdDateLong < minCreatedDate) minCreatedDate = createdDateLong;
                                    if (createdDateLong > maxCreatedDate) maxCreatedDate = createdDateLong;
                                }
                            }
                            catch
                            {
                            }

                            // Will return "tag.id":"datetime where the id is the tag"
                            // Use the tag lookup to identify the dna tags as users can have multiple
                            try
                            {
                                // Tags arrive either as an object keyed by tag id or as an array
                                // of ids. Ids missing from _tags are skipped. One failure ends tag
                                // handling for this match only.
                                JToken tags = match.tags as JToken;
                                if (tags != null && (tags.Type == JTokenType.Object || tags.Type == JTokenType.Array))
                                {
                                    foreach (JToken tagToken in tags)
                                    {
                                        string tagId;
                                        if (tagToken is JProperty prop)
                                        {
                                            tagId = prop.Name;
                                        }
                                        else
                                        {
                                            tagId = tagToken.ToString();
                                        }

                                        if (_tags.TryGetValue(tagId, out var tagName))
                                        {
                                            // Add to database
                                            DNA_Tag dbTag = new DNA_Tag
                                            {
                                                name = tagName,
                                                matchguid = dbItem.matchGuid,
                                                testguid = dbItem.testGuid,
                                                company = "Ancestry",
                                                created_date = DateTime.Now.ToString("yyyy-MM-dd")
                                            };

                                            await _dbAdmin.Add_DNATag(dbTag);
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }

                            // Only the group insert runs under dbMutex. The tag and ICW writes in
                            // this method are not serialised by it.
                            await Task.Run(() =>
                            {
                                dbMutex.WaitOne();
                                try { _dbAdmin.AddGroupItem(dbItem).GetAwaiter().GetResult(); }
                                finally { dbMutex.ReleaseMutex(); }
                            });

                            // If we have parsed a valid kit guid and match guid, queue the visits
                            // this match still needs (if the match is not already known).
                            if (Guid.TryParse(guid, out Guid kitId))
                            {
                                Guid.TryParse(dbItem.matchGuid, out Guid matchGuid);

                                // Queue this match if tree, match or ICW data is still pending for it.
                                // The helpers honour ForceRefresh and RefreshDaysThreshold.
                                if (!_matches.ContainsKey((kitId, matchGuid)))
                                {
                                    bool needsTree = await _dbAdmin.AncestryNeedTree(matchGuid.ToString(), ForceRefresh, RefreshDaysThreshold);
                                    // The ICW need is still looked up in the database, but it is
                                    // forced false when ICWSetting is None, so no ICW visit is
                                    // queued.
                                    bool needsIcw = await _dbAdmin.AncestryNeedICW(kitId.ToString(), matchGuid.ToString(), ForceRefresh, RefreshDaysThreshold)
                                                     && ICWSetting != IcwSetting.None;
                                    bool needsMatch = await _dbAdmin.AncestryNeedMatch(kitId.ToString(), matchGuid.ToString(), ForceRefresh, RefreshDaysThreshold);
                                    if (needsMatch || needsTree || needsIcw)
                                    {
                                        // The cM is stored with the flags so later steps can use
                                        // the same ordering value the queue uses.
                                        _matches[(kitId, matchGuid)] = (dbItem.sharedCentimorgans, needsTree, needsIcw);

                                        // Queue adds only happen while the processor is running.
                                        if (needsTree || needsMatch)
                                        {
                                            // Tree and match data both come from the compare page,
                                            // so a single urlType 2 visit covers either need.
                                            VisitItem item = new VisitItem
                                            {
                                                cM = dbItem.sharedCentimorgans,
                                                url = $"https://www.ancestry.com/discoveryui-matches/compare/{kitId}/with/{matchGuid}",
                                                matchGuid = matchGuid.ToString(),
                                                urlType = 2,
                                            };
                                            // Insert at the sorted position so the queue keeps its order.
                                            int ins = _visitQueue.BinarySearch(item);
                                            if (ins < 0) ins = ~ins;
                                            // The position is still computed when the processor is
                                            // stopped, but the insert is skipped, so a stopped
                                            // scan stores data without growing the queue.
                                            if (_isRunning) _visitQueue.Insert(ins, item);
                                        }
                                        if (needsIcw)
                                        {
                                            VisitItem item = new VisitItem
                                            {
                                                cM = dbItem.sharedCentimorgans,
                                                url = BuildIcwUrl(kitId, matchGuid),
                                                matchGuid = matchGuid.ToString(),
                                                urlType = 0,
                                            };
                                            int ins = _visitQueue.BinarySearch(item);
                                            if (ins < 0) ins = ~ins;
                                            if (_isRunning) _visitQueue.Insert(ins, item);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Emit page-level filter info: the createdDate range when the page is sorted by DATE.
                    string sortedQuery = _currentFilter ?? query;
                    var sortedQs = HttpUtility.ParseQueryString(sortedQuery);
                    string activeSort = sortedQs["sort"];
                    // A date range is emitted only if the active sort is DATE and at least one
                    // positive createdDate was seen. Otherwise the cM range is used, which exists
                    // whenever the page held at least one match. An empty page emits nothing.
                    if (string.Equals(activeSort, "DATE", StringComparison.OrdinalIgnoreCase)
                        && minCreatedDate < long.MaxValue && maxCreatedDate > long.MinValue)
                    {
                        EmitFilterInfo(sortedQuery, FormatDateRange(minCreatedDate, maxCreatedDate));
                    }
                    else if (minCM < decimal.MaxValue && maxCM > decimal.MinValue)
                    {
                        // Otherwise emit the cM range seen on the current page.
                        EmitFilterInfo(sortedQuery, FormatCmRange(minCM, maxCM));
                    }
                }
            }
        }
    }
}
