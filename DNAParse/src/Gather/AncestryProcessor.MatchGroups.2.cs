/*
 * Stores one page of Ancestry match-list JSON, received with its request URI and query string, and
 * queues follow-up visits for ordinary match pages. A relationguid query parameter marks the page
 * as an in-common-with list for that relation. In that case each listed match is linked to the
 * relation in ICW rows, and the relation's ICW scan date is then updated. Otherwise each match
 * becomes a match-group row plus tag rows, and matches that the database reports as needing tree,
 * ICW or match work are recorded in _matches and inserted into the sorted _visitQueue. Afterwards
 * the page's shared-cM or creation-date range is reported against the current filter through
 * EmitFilterInfo.
 */
using DatabaseCore;
using AlnoTro.Logging;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        /// <summary>
        /// Takes the kit id from the URI path and chooses the ICW or match-group branch from the
        /// query. The range note at the end is emitted only in the match-group branch.
        /// </summary>
        private async Task HandleMatchesList(Uri uri, string query, string jsonResponse)
        {
            string[] segments = uri.ToString().Split('/');
            string guid = segments[6].ToUpper();
            List<Ancestry_matchGroups> itemsToStore = new List<Ancestry_matchGroups>();
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry, $"Processing Matches List for {uri}", "HandleMatchesList");

            var queryParameters = ExtractQueryParameters(query);

            JObject json = JObject.Parse(jsonResponse);
            dynamic jsonList = JsonConvert.DeserializeObject(jsonResponse);

            // Track min/max across batches for this matches page
            long minCreatedDate = long.MaxValue;
            long maxCreatedDate = long.MinValue;
            // These start at the opposite extremes so that the first real value replaces both. A
            // bound still at its sentinel later means that no value was seen, which is what the
            // checks before EmitFilterInfo test.
            decimal minCM = decimal.MaxValue;
            decimal maxCM = decimal.MinValue;

            Ancestry_ICW itemToStore;
            
            // The relation id is normalised with Guid.Parse and then uppercased when stored. A
            // value that is not a GUID throws here, before any ICW row is written.
            if (queryParameters.TryGetValue("relationguid", out string relguid) && relguid is not null && jsonList is not null)
            {
                relguid = Guid.Parse(relguid).ToString();
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry, "Processing ICW List for " + relguid, "HandleMatchesList.ICW");
                foreach (var item in jsonList.matchGroups)
                {
                    // Groups without a matches array are skipped in this branch.
                    if (item.matches != null)
                    {
                        foreach (var ancestryMatch in item.matches)
                        {
                            try
                            {
                                // Each pair is written twice, once in each direction, with today's
                                // local date. Errors are swallowed per match, so a failed second
                                // write can leave only one direction stored while the loop
                                // continues.
                                itemToStore = new Ancestry_ICW();
                                itemToStore.icwid = relguid.ToUpper();
                                itemToStore.matchid = ancestryMatch.testGuid.ToString().ToUpper();
                                itemToStore.created_date = DateTime.Now.ToString("yyyy-MM-dd");
                                await _dbAdmin.AddICWtem(itemToStore);

                                itemToStore = new Ancestry_ICW();
                                itemToStore.matchid = relguid.ToUpper();
                                itemToStore.icwid = ancestryMatch.testGuid.ToString().ToUpper(); ;
                                itemToStore.created_date = DateTime.Now.ToString("yyyy-MM-dd");
                                await _dbAdmin.AddICWtem(itemToStore);
                            }
                            catch (Exception) { }
                        }
                    }
                }
                // Update ICW scan date after processing the full ICW list
                await _dbAdmin.UpdateAncestryICW(guid, relguid);
            }
            else if (jsonList is not null)
            {
                foreach (var item in jsonList.matchGroups)
                {
                    item.matches.ToObject<List<object>>();

                    // Unlike the ICW branch, this loop has no null check on matches.
                    foreach (var ancestryMatch in item.matches)
                    {
                        // This read sits outside any try block, so its failures are not swallowed
                        // the way the optional fields below are. Its value feeds both the row and
                        // the page's cM range.
                        decimal cm = (decimal)ancestryMatch.relationship.sharedCentimorgans;
                        if (cm < minCM) minCM = cm;
                        if (cm > maxCM) maxCM = cm;
                        Ancestry_matchGroups dbItem = new Ancestry_matchGroups
                        {
                            testGuid = guid,
                            matchGuid = ((string)ancestryMatch.testGuid).ToUpper(),
                            matchTestDisplayName = ((string)ancestryMatch.displayName ?? string.Empty).Replace("\n", "\\n").Replace("\r", "").Replace("\"", ""),
                            matchTestAdminDisplayName = ((string)ancestryMatch.adminDisplayName ?? string.Empty).Replace("\n", "\\n").Replace("\r", "").Replace("\"", "")
                        };

                        try
                        {
                            // Confidence and segment count are optional: if a value is missing or
                            // cannot be cast, the field keeps its default and processing
                            // continues.
                            dbItem.confidence = (float)ancestryMatch.relationship.confidence;
                        } catch { }

                        dbItem.sharedCentimorgans = cm;

                        try
                        {
                            dbItem.sharedSegment = (int)ancestryMatch.relationship.sharedSegments;
                        } catch { }

                        dbItem.starred = (string)ancestryMatch.starred;
                        dbItem.viewed = (string)ancestryMatch.viewed;

                        // Note text gets the same newline and quote cleanup as the display names,
                        // and a missing note becomes an empty string.
                        if (ancestryMatch.note != null)
                        {
                            dbItem.note = ((string)ancestryMatch.note).Replace("\n", "\\n").Replace("\r", "").Replace("\"", "");
                        }
                        else
                        {
                            dbItem.note = string.Empty;
                        }

                        if (ancestryMatch.userPhoto != null)
                        {
                            dbItem.userPhoto = (string)ancestryMatch.userPhoto;
                        }
                        else
                        {
                            dbItem.userPhoto = string.Empty;
                        }
                        
                        try
                        {
                            dbItem.matchTestAdminUcdmId = (string)ancestryMatch.userId;
                        } catch { }

                        try
                        {
                            // The inner try lets a bad meiosis value fail alone without skipping
                            // gender and cluster. A failure reading gender, however, skips the
                            // cluster assignment.
                            try
                            {
                                dbItem.meiosisValue = (int)ancestryMatch.relationship.meiosis;
                            }
                            catch
                            {
                            }

                            dbItem.subjectGender = (string)ancestryMatch.gender;

                            string clusterValue = (string)ancestryMatch.parentCluster;
                            // An empty cluster or "blocked" (any case) is not stored, and
                            // parentCluster keeps its default.
                            if (!string.IsNullOrEmpty(clusterValue) &&
                                !string.Equals(clusterValue, "blocked", StringComparison.OrdinalIgnoreCase))
                            {
                                dbItem.parentCluster = clusterValue;
                            }
                        } catch {}
                        
                        // The raw createdDate text is stored unchanged. Only a numeric reading
                        // above zero takes part in the range. For example, the values 1700, 1500
                        // and 0 give a min of 1500 and a max of 1700, with the 0 ignored.
                        dbItem.created_date = ((string)ancestryMatch.createdDate);
                        try
                        {
                            long createdDateVal = (long)ancestryMatch.createdDate;
                            if (createdDateVal > 0)
                            {
                                if (createdDateVal < minCreatedDate) minCreatedDate = createdDateVal;
                                if (createdDateVal > maxCreatedDate) maxCreatedDate = createdDateVal;
                            }
                        } catch { }
                        try
                        {
                            // For an object, each property name is the slug, and for an array each
                            // element's text is the slug. Only slugs found in _tags produce a
                            // DNA_Tag row, named with the mapped text. A failure stops the
                            // remaining tags for this match but not the match itself.
                            var tags = ancestryMatch.tags as JToken;
                            if (tags != null)
                            {
                                // Handle both array and object shapes when present.
                                if (tags.Type == JTokenType.Array || tags.Type == JTokenType.Object)
                                {
                                    foreach (var tagEntry in tags)
                                    {
                                        string slug;
                                        if (tagEntry is JProperty objectTag)
                                        {
                                            slug = objectTag.Name;
                                        }
                                        else
                                        {
                                            slug = tagEntry.ToString();
                                        }

                                        string text;
                                        if (_tags.TryGetValue(slug, out text))
                                        {
                                            DatabaseCore.DNA_Tag tag = new DatabaseCore.DNA_Tag()
                                            {
                                                name = text,
                                                matchguid = dbItem.matchGuid,
                                                testguid = dbItem.testGuid,
                                                company = "Ancestry",
                                                created_date = DateTime.Now.ToString("yyyy-MM-dd"),
                                            };
                                            await _dbAdmin.Add_DNATag(tag);
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                        // The mutex is taken only around the group write, so group rows are
                        // written one at a time, while tag and ICW writes above run unguarded. The
                        // mutex is released even if AddGroupItem throws.
                        dbMutex.WaitOne();
                        try
                        {
                            await _dbAdmin.AddGroupItem(dbItem);
                        }
                        finally
                        {
                            dbMutex.ReleaseMutex();
                        }

                        // Visits are scheduled only when the kit id parses as a GUID. _matches is
                        // keyed by kit and match, so a match already recorded in it is neither
                        // re-checked nor re-queued when it appears on a later page.
                        if (Guid.TryParse(guid, out Guid kitId))
                        {
                            Guid.TryParse(dbItem.matchGuid, out Guid matchGuid);

                            if (!_matches.ContainsKey((kitId, matchGuid)))
                            {
                                // Per-feature staleness filtering: check whether this match still needs
                                // tree and/or ICW work, and whether match data itself is stale.
                                bool needsTree = await _dbAdmin.AncestryNeedTree(matchGuid.ToString(), ForceRefresh, RefreshDaysThreshold);
                                // The database check runs before the ICWSetting test. With ICW set
                                // to None the call still happens, but needsIcw is always false.
                                bool needsIcw = await _dbAdmin.AncestryNeedICW(kitId.ToString(), matchGuid.ToString(), ForceRefresh, RefreshDaysThreshold)
                                                && ICWSetting != IcwSetting.None;

                                bool needsMatch = await _dbAdmin.AncestryNeedMatch(kitId.ToString(), matchGuid.ToString(), ForceRefresh, RefreshDaysThreshold);

                                if (needsMatch || needsTree || needsIcw)
                                {
                                    // The entry is recorded even when _isRunning is false and
                                    // nothing is queued. Later pages will therefore skip this
                                    // match too.
                                    _matches[(kitId, matchGuid)] = (dbItem.sharedCentimorgans, needsTree, needsIcw);

                                    if (needsTree || needsMatch)
                                    {
                                        VisitItem treeItem = new VisitItem
                                        {
                                            cM = dbItem.sharedCentimorgans,
                                            url = $"https://www.ancestry.com/discoveryui-matches/compare/{kitId}/with/{matchGuid}",
                                            matchGuid = matchGuid.ToString(),
                                            urlType = 2
                                        };

                                        // BinarySearch presumes _visitQueue is already sorted by
                                        // VisitItem's comparison. A negative result is the
                                        // complement of the insertion point, so -3 becomes index 2
                                        // and the list stays ordered. The compare page is queued
                                        // with urlType 2 when tree or match data needs work.
                                        int treeInsertIndex = _visitQueue.BinarySearch(treeItem);
                                        if (treeInsertIndex < 0) treeInsertIndex = ~treeInsertIndex;
                                        if (_isRunning)
                                        {
                                            _visitQueue.Insert(treeInsertIndex, treeItem);
                                        }
                                    }

                                    if (needsIcw)
                                    {
                                        // An ICW visit uses urlType 0 and is inserted by the same
                                        // sorted-insert rule as the compare page.
                                        VisitItem icwItem = new VisitItem
                                        {
                                            cM = dbItem.sharedCentimorgans,
                                            url = BuildIcwUrl(kitId, matchGuid),
                                            matchGuid = matchGuid.ToString(),
                                            urlType = 0
                                        };

                                        int icwInsertIndex = _visitQueue.BinarySearch(icwItem);
                                        if (icwInsertIndex < 0) icwInsertIndex = ~icwInsertIndex;

                                        if (_isRunning)
                                        {
                                            _visitQueue.Insert(icwInsertIndex, icwItem);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Emit a range note on whichever filter this batch belongs to.
                // For date-sorted batches, emit date range using createdDate fields.
                // For match-filter batches, emit cM range using sharedCentimorgans fields.
                // Use the current filter URL, falling back to the query.
                string filterUrlForNote = _currentFilter ?? query;
                var filterParams = System.Web.HttpUtility.ParseQueryString(filterUrlForNote);
                // A sort value of DATE, in any case, selects the date range. If that batch has no
                // positive creation dates, the cM range is used instead, and if neither range has
                // data, no note is emitted.
                bool isDateBatch = string.Equals(filterParams["sort"], "DATE", StringComparison.OrdinalIgnoreCase);
                bool hasCmData = minCM != decimal.MaxValue && maxCM != decimal.MinValue;

                if (isDateBatch && minCreatedDate != long.MaxValue && maxCreatedDate != long.MinValue)
                {
                    EmitFilterInfo(filterUrlForNote, FormatDateRange(minCreatedDate, maxCreatedDate));
                }
                else if (hasCmData)
                {
                    // For example, cM values of 45.2, 120 and 8 give FormatCmRange a range of 8 to
                    // 120.
                    EmitFilterInfo(filterUrlForNote, FormatCmRange(minCM, maxCM));
                }
            }

        }
    }
}
