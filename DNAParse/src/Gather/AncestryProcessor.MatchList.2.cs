/*
 * Handles one captured page of the match-list JSON for a DNA kit. It checks that the page belongs
 * to the kit being gathered and is not a late repeat, then saves resume progress and stores each
 * match's relationship data and tags through _dbAdmin. It also queues follow-up browser visits for
 * comparison, shared-match and ethnicity pages in _visitQueue and puts the next page URL in
 * _indexQueue. Calls are serialized by _matchListSemaphore, and the paging state matchPage,
 * matchTotalPages, _currentFilter and _matchListStaleRetries carries over from one call to the
 * next. A page that keeps coming back older than matchPage stops the gather through the state
 * machine.
 */
using CsvHelper;
using CsvHelper.Configuration;
using DatabaseCore;
using DNAConnection;
using AlnoTro.Logging;
using DotNetBrowser;
using DotNetBrowser.Events;
using DotNetBrowser.Handlers;
using DotNetBrowser.Ui;
using GFWeb;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel.Channels;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using static System.Collections.Specialized.BitVector32;
using static System.Net.WebRequestMethods;
using static DNAParse.Gather.ImportWorker;

namespace DNAParse.Gather {
    public partial class AncestryProcessor : IBrowserProcessor
    {
        /// <summary>
        /// The kit id is read from the sixth non-empty segment of uri's path, and query is the
        /// request's query string. A path with fewer segments throws; the finally block still
        /// releases the semaphore and decrements the counter before the exception leaves the
        /// method.
        /// </summary>
        private async Task HandleMatchList(Uri uri, string query, string jsonResponse)
        {
            // Increment before awaiting the semaphore so pending work is visible
            // while this task is still queued.
            Interlocked.Increment(ref _matchListPending);
            // Every exit path below, including the early returns, passes through the finally block
            // that releases this semaphore, so a returned page cannot leave later pages waiting
            // forever.
            await _matchListSemaphore.WaitAsync();
            // Set only after the wait succeeds, so the flag is true only while this call is doing
            // the work, not while it is queued.
            _processingMatchList = true;

            try
            {
                // Sentinel for "total unknown". It stays at this value when the response has no
                // usable totalPages, and the status message check further down tests for it.
                int pages = 999999;
                // Defaults to 1 when the response has no readable currentPage. With matchPage
                // already past 1, such a response is then treated as stale.
                int currentPages = 1;

                var paths = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // Upper-cased so it matches the upper-cased match GUIDs and the kit keys stored
                // with each row.
                var guid = paths[5].ToUpper();

                // Ignore match-list responses that belong to a kit other than the one being gathered.
                if (_selectedKitGuid.HasValue && Guid.TryParse(guid, out var responseKitGuid)
                    && responseKitGuid != _selectedKitGuid.Value)
                {
                    // Only responses whose segment parses as a GUID can be rejected here. A
                    // non-GUID segment, or no selected kit, lets the page through.
                    AppInsightsLogger.LogInfo(
                        AppInsightsLogger.ServiceArea.BrowserProcessing,
                        $"Ignoring match list for kit {responseKitGuid} (gathering {_selectedKitGuid.Value})",
                        "HandleMatchList.KitMismatch");
                    return;
                }

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserProcessing, $"Processing Matches List for {uri}", "HandleMatchList");

                var queryParams = HttpUtility.ParseQueryString(query);
                if (string.IsNullOrEmpty(queryParams["itemsPerPage"]))
                {
                    // Fills in a default when the request did not carry a page size.
                    queryParams["itemsPerPage"] = "50";
                }

                dynamic match;
                try
                {
                    // Validate JSON before deserializing — errors here indicate malformed responses
                    JObject.Parse(jsonResponse);
                    // JObject.Parse throws on anything that is not a JSON object, so an array or
                    // truncated body ends in the catch block below rather than reaching the
                    // dynamic field accesses.
                    match = JsonConvert.DeserializeObject(jsonResponse);
                }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.BrowserProcessing,
                        $"HandleMatchList: Failed to parse JSON for page (length={jsonResponse?.Length}): {ex.Message}",
                        "HandleMatchList.ParseError");

                    int parseErrorPage;
                    if (!int.TryParse(queryParams["currentPage"], out parseErrorPage))
                    {
                        // When the failed request has no readable currentPage, the last accepted
                        // page stands in for it.
                        parseErrorPage = matchPage;
                    }

                    // Skips past the unreadable page so one bad response does not stall the crawl.
                    // For example, page 4 of 10 failing queues page 5. On the last page nothing is
                    // queued. Unlike the normal path below, no duplicate check is made against
                    // _indexQueue.
                    if (parseErrorPage < matchTotalPages)
                    {
                        if (_selectedKitGuid.HasValue)
                        {
                            _indexQueue.Add(BuildNextMatchPageUrl(parseErrorPage + 1));
                        }
                    }
                    return;
                }

                if (match is not null)
                {
                    // matchPage only ever moves forward. Any readable currentPage resets
                    // _pageRetryCount, and a page at or past matchPage also clears the stale
                    // counters. A missing or non-numeric field is swallowed and leaves
                    // currentPages at 1.
                    try { currentPages = match.currentPage; if (currentPages >= matchPage) { matchPage = currentPages; _matchListStaleRetries.Clear(); } _pageRetryCount = 0; } catch { }
                    // A missing totalPages leaves matchTotalPages at its previous value, and pages
                    // stays at the sentinel.
                    try { pages = match.totalPages; matchTotalPages = pages; } catch { }

                    // Stale response guard — reject responses for pages we're no longer waiting for,
                    // so a late or duplicate response doesn't reset matchPage backwards or get processed twice.
                    if (currentPages < matchPage)
                    {
                        // Repeats are counted only while a gather is running, so old pages
                        // arriving while idle never trigger a stop.
                        if (_isRunning)
                        {
                            // Counted per page number. For example, page 3 arriving three times
                            // while matchPage is 5 gives attempts 1, 2 and 3, and the third
                            // arrival stops the gather.
                            var attempts = _matchListStaleRetries.TryGetValue(currentPages, out var prev) ? prev + 1 : 1;
                            _matchListStaleRetries[currentPages] = attempts;
                            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserProcessing,
                                $"Ignoring stale match page {currentPages} (current matchPage={matchPage}, attempt {attempts}/3)",
                                "HandleMatchList.StaleResponse");
                            if (attempts >= 3)
                            {
                                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserProcessing,
                                    $"Match list stuck: page {currentPages} returned {attempts} times while expecting page {matchPage}+ — stopping gather",
                                    "HandleMatchList.StuckBail");
                                // Cleared so a later gather starts with fresh counts.
                                _matchListStaleRetries.Clear();
                                // Set before firing Stop so the visit-queue inserts below, and any
                                // code that reads the flag, see the gather as stopped.
                                _isRunning = false;
                                await _stateMachine.FireAsync(Trigger.Stop);
                            }
                        }
                        else
                        {
                            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserProcessing,
                                $"Ignoring stale match page {currentPages} (current matchPage={matchPage}, idle — not counted)",
                                "HandleMatchList.StaleResponseIdle");
                        }
                        return;
                    }

                    // Save resume state as soon as a page is confirmed current, so Stop
                    // captures progress even if we haven't advanced matchPage yet this cycle
                    if (matchPage > 0 && matchTotalPages > 0)
                    {
                        // Rewrites only currentPage in the locked filter and keeps its other
                        // parameters. A null filter starts from an empty query. For example,
                        // "?sort=DATE&currentPage=3" becomes "?sort=DATE&currentPage=7".
                        var resumeParams = HttpUtility.ParseQueryString(_currentFilter ?? "");
                        resumeParams["currentPage"] = matchPage.ToString();
                        _currentFilter = "?" + resumeParams.ToString();
                        // Listeners are told after _currentFilter already holds the new page, so
                        // what they save points at the page now being processed.
                        ResumeStateSaved?.Invoke(this, EventArgs.Empty);
                    }

                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserProcessing,
                        $"Processing match page {currentPages} of {pages} for kit {guid}",
                        "HandleMatchList.PageProcessed");

                    if (!_dnaSubnavFetched)
                    {
                        // The flag is set before the request is raised, so the subnav page is
                        // requested once however many pages follow.
                        _dnaSubnavFetched = true;
                        RequestBrowserAction?.Invoke(this, new() { Action = BrowserAction.Background, Url = AncestryDnaSubnavTestsUrl });
                    }

                    // A sentinel total means the response gave no page count, so only the current
                    // page is shown.
                    if (pages == 999999)
                    {
                        StatusChanged?.Invoke(this, new() { Message = $"Processing Match Page {currentPages}" });
                    }
                    else
                    {
                        StatusChanged?.Invoke(this, new() { Message = $"Processing Match Page {currentPages} of {pages}" });
                    }

                    // These start at their opposite extremes. If no match supplies a value, they
                    // stay there, and the range checks at the end see that and emit nothing.
                    long minCreatedDate = long.MaxValue;
                    long maxCreatedDate = long.MinValue;
                    decimal minCM = decimal.MaxValue;
                    decimal maxCM = decimal.MinValue;

                    var sw = Stopwatch.StartNew();
                    // Per-stage timings and counts are reported only in the timing log after the
                    // loop.
                    long tagsMs = 0, addGroupMs = 0, needCheckMs = 0;
                    int matchCount = 0, skippedCount = 0;

                    // Returning here also skips queuing the next page. Status and resume state
                    // have already been updated for this page.
                    if (match.matchList == null)
                    {
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserProcessing,
                            $"HandleMatchList: page {currentPages} returned with null matchList — skipping",
                            "HandleMatchList.NullMatchList");
                        return;
                    }

                    foreach (var m in match.matchList)
                    {
                        try
                        {
                            decimal dCentimorgans;
                            try
                            {
                                // A match without a readable shared cM value is counted as skipped
                                // and not stored, because cM drives the ranges, the plausibility
                                // check and the visit ordering.
                                dCentimorgans = (decimal)m.relationship.sharedCentimorgans;
                            }
                            catch
                            {
                                skippedCount++;
                                continue;
                            }

                            if (dCentimorgans < minCM) minCM = dCentimorgans;
                            if (dCentimorgans > maxCM) maxCM = dCentimorgans;

                            // A null sampleId makes ToUpper throw. The catch at the bottom of the
                            // loop then logs the match and moves on to the next one.
                            var dbItem = new Ancestry_matchGroups
                            {
                                testGuid = guid,
                                matchGuid = ((string)m.sampleId).ToUpper(),
                                matchTestDisplayName = string.Empty,
                                matchTestAdminDisplayName = string.Empty
                            };

                            // Confidence, segment count and meiosis are optional. A missing value
                            // leaves the property at whatever Ancestry_matchGroups gives it by
                            // default.
                            try { dbItem.confidence = (float)m.relationship.confidence; } catch { }
                            dbItem.sharedCentimorgans = dCentimorgans;
                            try { dbItem.sharedSegment = (int)m.relationship.numSharedSegments; } catch { }

                            if (m.tags != null)
                            {
                                // Flags are stored as the strings "True" and "False", not as
                                // booleans. When there are no tags, the else branch stores "False"
                                // for both.
                                dbItem.viewed = m.tags.ContainsKey("1") ? "True" : "False";
                                dbItem.starred = m.tags.ContainsKey("2") ? "True" : "False";
                                // The JObject indexer returns null for an absent key, so a missing
                                // key gives an empty note instead of throwing.
                                dbItem.note = m.tags["3"] != null
                                    ? m.tags["3"].ToString()
                                    : string.Empty;

                                if (m.tags.ContainsKey("5"))
                                {
                                    string kinCode = m.tags["5"].ToString();
                                    try
                                    {
                                        string groupName = null;
                                        // Lookup order: the _kin dictionary first, then
                                        // ParseKinshipCode. If parsing returns the code unchanged,
                                        // the raw code is logged and kept as the label. A blank
                                        // code that is not in the dictionary leaves groupName
                                        // null.
                                        if (_kin.ContainsKey(kinCode))
                                        {
                                            groupName = _kin[kinCode];
                                        }
                                        else if (!string.IsNullOrWhiteSpace(kinCode))
                                        {
                                            string parsedKin = ParseKinshipCode(kinCode);
                                            if (parsedKin != kinCode)
                                            {
                                                groupName = parsedKin;
                                            }
                                            else
                                            {
                                                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserProcessing,
                                                    $"Kinship code '{kinCode}' not found in dictionary and couldn't be parsed (dict size: {_kin.Count})",
                                                    "HandleMatchList.Kinship");
                                                groupName = kinCode;
                                            }
                                        }
                                        // A label that IsRelationshipLabelPlausible rejects for
                                        // this cM value is dropped, and groupName keeps its
                                        // default.
                                        if (groupName != null && IsRelationshipLabelPlausible(groupName, dbItem.sharedCentimorgans))
                                            dbItem.groupName = groupName;
                                    }
                                    catch (Exception ex)
                                    {
                                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserProcessing,
                                            "Error looking up kinship code '" + kinCode + "': " + ex.Message,
                                            "HandleMatchList.Kinship");
                                        // On a lookup exception the raw code is stored as is,
                                        // without the plausibility check.
                                        dbItem.groupName = kinCode;
                                    }
                                }

                                // Only the presence of keys "6" and "7" is tested. Their values
                                // are ignored.
                                dbItem.paternal = m.tags.ContainsKey("6") ? true : false;
                                dbItem.maternal = m.tags.ContainsKey("7") ? true : false;
                            }
                            else
                            {
                                dbItem.starred = "False";
                                dbItem.viewed = "False";
                            }

                            dbItem.userPhoto = string.Empty;
                            dbItem.matchTestAdminUcdmId = string.Empty;
                            dbItem.subjectGender = string.Empty;

                            try { dbItem.meiosisValue = (int)m.relationship.meiosis; } catch { }

                            string parentCluster = (string)m.matchClusterCode;
                            // Empty cluster codes and the value "blocked", in any letter case, are
                            // not stored.
                            if (!string.IsNullOrEmpty(parentCluster) && !string.Equals(parentCluster, "blocked", StringComparison.OrdinalIgnoreCase))
                                dbItem.parentCluster = parentCluster;
                            // The raw value is stored as is, while only positive values that
                            // convert to long widen the date range used for the filter summary.
                            dbItem.created_date = m.createdDate;
                            try
                            {
                                long createdMs = (long)m.createdDate;
                                if (createdMs > 0)
                                {
                                    if (createdMs < minCreatedDate) minCreatedDate = createdMs;
                                    if (createdMs > maxCreatedDate) maxCreatedDate = createdMs;
                                }
                            }
                            catch { }

                            // Persist tags to dna_tag table
                            long tagStart = sw.ElapsedMilliseconds;
                            try
                            {
                                // Tags may come as an object, where property names are the keys,
                                // or as an array, where each element's text is the key. Only keys
                                // found in _tags are saved, each with today's date. Any failure is
                                // swallowed so the match row is still added.
                                dynamic tagsDyn = m.tags;
                                if (tagsDyn is Newtonsoft.Json.Linq.JToken jt &&
                                    (jt.Type == Newtonsoft.Json.Linq.JTokenType.Object || jt.Type == Newtonsoft.Json.Linq.JTokenType.Array))
                                {
                                    foreach (var tagToken in (IEnumerable<Newtonsoft.Json.Linq.JToken>)jt)
                                    {
                                        string tagKey = tagToken is Newtonsoft.Json.Linq.JProperty tp ? tp.Name : tagToken.ToString();
                                        if (_tags.TryGetValue(tagKey, out string tagName))
                                        {
                                            await _dbAdmin.Add_DNATag(new DNA_Tag
                                            {
                                                name = tagName,
                                                matchguid = dbItem.matchGuid,
                                                testguid = dbItem.testGuid,
                                                company = "Ancestry",
                                                created_date = DateTime.Now.ToString("yyyy-MM-dd")
                                            });
                                        }
                                    }
                                }
                            }
                            catch { }
                            tagsMs += sw.ElapsedMilliseconds - tagStart;

                            long addStart = sw.ElapsedMilliseconds;
                            // The returned record is treated as the existing row. Null means the
                            // match is new, and the run dates of an existing row decide below
                            // which visits are needed.
                            var founditem = await _dbAdmin.AddGroupItem(dbItem);
                            addGroupMs += sw.ElapsedMilliseconds - addStart;
                            matchCount++;

                            // Create visit URLs for demand gathering
                            if (Guid.TryParse(guid, out var kitGuids))
                            {
                                var visitKit = _selectedKitGuid ?? kitGuids;
                                // A match id that does not parse leaves parsedMatchGuid as
                                // Guid.Empty, and that value is used in the key and the URLs.
                                Guid.TryParse(dbItem.matchGuid, out Guid parsedMatchGuid);
                                // Keys already in _matches were queued earlier, so each kit and
                                // match pair gets visits at most once. The row has still been
                                // updated above, and the skip counter counts it.
                                if (_matches.ContainsKey((visitKit, parsedMatchGuid)))
                                {
                                    skippedCount++;
                                    continue;
                                }

                                // Check what data already exists before queuing visits.
                                long t1 = sw.ElapsedMilliseconds;
                                bool needsTree, needsIcw, needsMatch, needsEthnicity;
                                if (founditem is null)
                                {
                                    // New match - needs both tree and match list comparison
                                    needsTree = Tree;
                                    // New matches and forced refreshes request every enabled kind
                                    // of visit. The comparison visit follows the Tree setting.
                                    needsIcw = ICWSetting != IcwSetting.None;
                                    needsMatch = Tree;
                                    needsEthnicity = Ethnicity;
                                }
                                else if (ForceRefresh)
                                {
                                    // Force refresh - queue everything regardless of age
                                    needsTree = Tree;
                                    needsIcw = ICWSetting != IcwSetting.None;
                                    needsMatch = Tree;
                                    needsEthnicity = Ethnicity;
                                }
                                else
                                {
                                    // Check age of existing data
                                    bool treeExpired = !string.IsNullOrEmpty(founditem.treeRunDate)
                                        ? DateTime.TryParse(founditem.treeRunDate, out var tRun) && (DateTime.Now - tRun).TotalDays > RefreshDaysThreshold
                                        : true;
                                    bool icwExpired = !string.IsNullOrEmpty(founditem.icwRunDate)
                                        ? DateTime.TryParse(founditem.icwRunDate, out var iRun) && (DateTime.Now - iRun).TotalDays > RefreshDaysThreshold
                                        : true;
                                    bool matchExpired = !string.IsNullOrEmpty(founditem.matchRunDate)
                                        ? DateTime.TryParse(founditem.matchRunDate, out var mRun) && (DateTime.Now - mRun).TotalDays > RefreshDaysThreshold
                                        : true;

                                    needsTree = treeExpired && Tree
                                        ? await _dbAdmin.AncestryNeedTree(parsedMatchGuid.ToString(), false, RefreshDaysThreshold)
                                        : false;
                                    needsIcw = icwExpired && ICWSetting != IcwSetting.None;
                                    needsMatch = matchExpired && Tree;
                                    // Ethnicity ignores run dates and asks the database directly.
                                    needsEthnicity = Ethnicity
                                        ? await _dbAdmin.AncestryNeedEthnicity(parsedMatchGuid.ToString())
                                        : false;
                                }
                                long t2 = sw.ElapsedMilliseconds;
                                needCheckMs += t2 - t1;

                                if (needsMatch || needsTree || needsIcw || needsEthnicity)
                                {
                                    // The pair is recorded whenever any visit is needed, even if
                                    // _isRunning is false and nothing gets inserted, so later
                                    // pages skip it either way.
                                    _matches[(visitKit, parsedMatchGuid)] = (dbItem.sharedCentimorgans, needsTree, needsIcw);

                                    if (needsTree || needsMatch)
                                    {
                                        var matchListVisit = new VisitItem
                                        {
                                            cM = dbItem.sharedCentimorgans,
                                            url = $"https://www.ancestry.com/discoveryui-matches/compare/{visitKit}/with/{parsedMatchGuid}",
                                            matchGuid = parsedMatchGuid.ToString(),
                                            urlType = 2 // MatchList
                                        };
                                        // BinarySearch returns the bitwise complement of the
                                        // insertion point when no equal item exists. Inserting
                                        // there keeps _visitQueue in the order of VisitItem's
                                        // comparison, provided the list was already in that order.
                                        int matchInsertIndex = _visitQueue.BinarySearch(matchListVisit);
                                        if (matchInsertIndex < 0) matchInsertIndex = ~matchInsertIndex;
                                        // The index is found even when stopped, but inserts happen
                                        // only while running, so a stop during the loop ends
                                        // queuing.
                                        if (_isRunning)
                                        {
                                            _visitQueue.Insert(matchInsertIndex, matchListVisit);
                                        }
                                    }

                                    if (needsIcw)
                                    {
                                        // The shared-match URL comes from BuildIcwUrl, while the
                                        // other two visit URLs are built inline from the same kit
                                        // and match ids.
                                        var icwUrl = BuildIcwUrl(visitKit, parsedMatchGuid);
                                        var icwVisit = new VisitItem
                                        {
                                            cM = dbItem.sharedCentimorgans,
                                            url = icwUrl,
                                            matchGuid = parsedMatchGuid.ToString(),
                                            urlType = 0 // ICW
                                        };
                                        int icwInsertIndex = _visitQueue.BinarySearch(icwVisit);
                                        if (icwInsertIndex < 0) icwInsertIndex = ~icwInsertIndex;
                                        if (_isRunning)
                                        {
                                            _visitQueue.Insert(icwInsertIndex, icwVisit);
                                        }
                                    }

                                    if (needsEthnicity)
                                    {
                                        var ethnicityVisit = new VisitItem
                                        {
                                            cM = dbItem.sharedCentimorgans,
                                            url = $"https://www.ancestry.com/discoveryui-matches/compare/{visitKit}/with/{parsedMatchGuid}/ethnicity",
                                            matchGuid = parsedMatchGuid.ToString(),
                                            urlType = 1 // Ethnicity
                                        };
                                        int ethnicityInsertIndex = _visitQueue.BinarySearch(ethnicityVisit);
                                        if (ethnicityInsertIndex < 0) ethnicityInsertIndex = ~ethnicityInsertIndex;
                                        if (_isRunning)
                                        {
                                            _visitQueue.Insert(ethnicityInsertIndex, ethnicityVisit);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one match is logged with its sample id and does not
                            // abandon the rest of the page.
                            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.BrowserProcessing,
                                $"Error Processing Match {m.sampleId}", "ProcessMatchList");
                        }
                    }

                    sw.Stop();
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserProcessing,
                        $"HandleMatchList page {currentPages}: {matchCount} matches in {sw.ElapsedMilliseconds}ms " +
                        $"(tags={tagsMs}ms, addGroup={addGroupMs}ms, needChecks={needCheckMs}ms, skipped={skippedCount})",
                        "HandleMatchList.Timing");

                    // Prefer the filter already locked in for this crawl over the response's query
                    // string; fall back to the response query string only when _currentFilter is null.
                    var filterQuery = _currentFilter ?? query;
                    // With sort=DATE and at least one positive created date, the summary is a date
                    // range. Otherwise the cM range is used, for example 20.5 to 90 cM. When
                    // neither range got a value, nothing is emitted.
                    if (string.Equals(HttpUtility.ParseQueryString(filterQuery)["sort"], "DATE", StringComparison.OrdinalIgnoreCase)
                        && minCreatedDate < long.MaxValue && maxCreatedDate > long.MinValue)
                    {
                        EmitFilterInfo(filterQuery, FormatDateRange(minCreatedDate, maxCreatedDate));
                    }
                    else if (minCM < decimal.MaxValue && maxCM > decimal.MinValue)
                    {
                        EmitFilterInfo(filterQuery, FormatCmRange(minCM, maxCM));
                    }
                }

                // This is the page number the request asked for, not the response's currentPage.
                // It is used only for the last-page fallback and the log messages.
                if (!int.TryParse(queryParams["currentPage"], out int apiCurrentPage))
                {
                    apiCurrentPage = 1;
                }

                // Defaults to true, so a null response never queues another page.
                bool isLastPage = true;
                if (match?.isLastPage != null)
                {
                    // The JSON boolean's text form is "True" or "False", which bool.TryParse
                    // accepts. Other text falls back to comparing page numbers, for example page
                    // 10 of 10 counts as last.
                    if (!bool.TryParse(match.isLastPage.ToString(), out isLastPage))
                    {
                        isLastPage = apiCurrentPage >= matchTotalPages;
                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserProcessing,
                            $"isLastPage not parseable (value='{match.isLastPage}'), falling back to page comparison: {apiCurrentPage}/{matchTotalPages}",
                            "HandleMatchList.IsLastPageFallback");
                    }
                }
                else
                {
                    isLastPage = apiCurrentPage >= matchTotalPages;
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserProcessing,
                        $"isLastPage field missing, falling back to page comparison: {apiCurrentPage}/{matchTotalPages}",
                        "HandleMatchList.IsLastPageFallback");
                }

                // Next pages are queued only when a kit is selected. Unselected crawls end after
                // this page.
                if (!isLastPage && _selectedKitGuid.HasValue)
                {
                    // Use the locked-in filter for the next URL so pagination doesn't drift.
                    if (!string.Equals(HttpUtility.ParseQueryString(query)["sort"], HttpUtility.ParseQueryString(_currentFilter ?? "")["sort"], StringComparison.OrdinalIgnoreCase))
                    {
                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserProcessing,
                            $"Next page {matchPage + 1}: response query differed from locked filter " +
                            $"(response='{query}', filter='{_currentFilter}') — using locked filter",
                            "HandleMatchList.NextPage");
                    }

                    // Queue next page of matches
                    string nextUrl = BuildNextMatchPageUrl(matchPage + 1);

                    // Avoids queuing the same page twice when a response is handled more than
                    // once.
                    if (!_indexQueue.Contains(nextUrl))
                    {
                        _indexQueue.Add(nextUrl);
                    }
                }
                else
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserProcessing,
                        $"Completed all match pages ({apiCurrentPage} of {matchTotalPages}) for kit {guid}",
                        "HandleMatchList.Complete");
                }

                // Fast pagination: all matches on this page already processed, no browser visits needed.
                if (_visitQueue.Count == 0 && _pendingPagination == null && !isLastPage)
                {
                    _matchPageProcessedNoVisits = true;
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserProcessing,
                        $"Match page {apiCurrentPage} processed with no visits needed — fast pagination enabled",
                        "HandleMatchList.FastPagination");
                }
            }
            finally
            {
                // The flag is cleared before the semaphore is released, so the next waiting call
                // sets it again for its own page.
                _processingMatchList = false;
                _matchListSemaphore.Release();
                // Decremented last, so the counter covers this call until its semaphore slot has
                // been given back.
                Interlocked.Decrement(ref _matchListPending);
            }
        }
    }
}
