/*
 * Handles one captured JSON page of a shared-match list. It reads the test id and the compared
 * match id from the URL, stores each listed entry as a pair of Ancestry_ICW rows, and decides
 * whether to keep paging. To keep paging, it puts the next page's VisitItem in _pendingPagination
 * and pushes any older pending item back into the sorted _visitQueue. State shared across calls
 * decides the URL shape (_hasProTools, _newApiSurfaceSeen), counts repeated stale pages
 * (_icwSamePageRetries) and marks the current visit done (_currentVisit, _visitComplete). In Fast
 * mode, paging stops once a page lists a shared cM below the compared match's own cM.
 */
using DatabaseCore;
using AlnoTro.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Web;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        /// <summary>
        /// uri is the captured request and query is its query string, parsed on its own. Every
        /// exception inside is caught and logged, so the awaited task does not fault.
        /// </summary>
        private async System.Threading.Tasks.Task HandleICWList(Uri uri, string query, string jsonResponse)
        {
            // Detection runs at most once. After _hasProTools holds a value, or after the newer
            // API surface has been seen, the flag is left as it is.
            if (!_hasProTools.HasValue && !_newApiSurfaceSeen)
            {
                // A path containing "sharedMatches" in any case counts as the classic endpoint and
                // sets the flag to false; any other path sets it to true.
                bool isClassicPath = uri.AbsolutePath.Contains("sharedMatches", StringComparison.OrdinalIgnoreCase);
                _hasProTools = !isClassicPath;
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Browser, "Detected " + (_hasProTools.Value ? "Pro Tools" : "non-Pro Tools") + " subscription", "HandleICWList.ProToolsDetection");
            }
            try
            {
                // For ".../A1/with/B2.../sharedMatches?currentPage=2", the segment before "with"
                // is the test id and the one after it is the match id. If "with" is absent,
                // IndexOf returns -1, segments[-2] throws, and the outer catch logs the error.
                string[] segments = uri.ToString().Split(new char[2] { '/', '?' });
                int withIndex = Array.IndexOf(segments, "with");
                string guid = segments[withIndex - 1].ToUpper();
                Guid relGuid = Guid.Parse(segments[withIndex + 1]);
                // relGuid is parsed first, so relguid is in canonical upper-case hyphenated form
                // before it is compared with the VisitItem matchGuid values below.
                string relguid = relGuid.ToString().ToUpper();
                System.Collections.Specialized.NameValueCollection queryValues = HttpUtility.ParseQueryString(query);
                // Any real shared cM lowers this starting value. If no entry yields a cM, minCM
                // stays at 9999.
                decimal minCM = new decimal(9999);
                decimal stopCM;
                // The cached entry is keyed by the (test, match) pair, and its Item1 serves as the
                // cut-off for Fast mode.
                if (Guid.TryParse(segments[withIndex + 1], out var matchGuidValue) && Guid.TryParse(guid, out var testGuidValue) && _matches.TryGetValue((testGuidValue, matchGuidValue), out var cachedMatch))
                {
                    stopCM = cachedMatch.Item1;
                }
                else
                {
                    // With stopCM at 0, the Fast test minCM < stopCM fails for any non-negative
                    // cM, so the whole list gets paged.
                    stopCM = 0m;
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser, $"Could not resolve stopCM for ICW {uri} — match not in cache", "HandleICWList.StopCM");
                }
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Browser, $"Processing ICW List for {uri}", "HandleICWList");
                // When the guard says skip, no rows are stored, no next page is queued and the
                // visit is not marked complete.
                if (JsonBodyGuard.ShouldSkip(jsonResponse, uri, AppInsightsLogger.ServiceArea.Browser, "HandleICWList"))
                {
                    return;
                }
                object jsonObj;
                try
                {
                    // Without a target type, Newtonsoft returns a token tree, which the code below
                    // reads through dynamic.
                    jsonObj = JsonConvert.DeserializeObject(jsonResponse);
                }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Browser, $"HandleICWList: Failed to parse JSON for {uri} (length={jsonResponse?.Length}): {ex.Message}", "HandleICWList.ParseError");
                    return;
                }
                // Defaulting itemsPerPage only affects the next-page URL built from queryValues.
                if (string.IsNullOrEmpty(queryValues["itemsPerPage"]))
                {
                    queryValues["itemsPerPage"] = "50";
                }
                // A missing or non-numeric currentPage counts as page 1.
                if (!int.TryParse(queryValues["currentPage"], out var currentPage))
                {
                    currentPage = 1;
                }
                // totalPages is used only in the status text and shows as "?" when absent.
                string totalPagesText = ((dynamic)jsonObj)?.totalPages?.ToString() ?? "?";
                StatusChanged?.Invoke(this, new OperationStatusEventArgs
                {
                    Message = "Gathering ICW " + currentPage + " of " + totalPagesText + " from match page " + matchPage
                });
                bool abandonPagination = false;
                // The stale-page check applies only when the current visit is an ICW visit
                // (urlType 0) for this same match with a known expected page.
                if (_currentVisit?.urlType == 0 && string.Equals(_currentVisit.matchGuid, relguid, StringComparison.OrdinalIgnoreCase) && _currentVisit.expectedCurrentPage > 0)
                {
                    // For example, if page 3 is expected but page 2 arrives, the count under
                    // "relguid|3" goes up. On the third such response, paging is abandoned and the
                    // key is removed.
                    if (currentPage < _currentVisit.expectedCurrentPage)
                    {
                        string key = $"{relguid}|{_currentVisit.expectedCurrentPage}";
                        int attempts = (_icwSamePageRetries.TryGetValue(key, out var retries) ? (retries + 1) : 1);
                        _icwSamePageRetries[key] = attempts;
                        if (attempts >= 3)
                        {
                            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser, $"ICW for {relguid}: stuck on page {currentPage} after {attempts} attempts expecting page {_currentVisit.expectedCurrentPage} — abandoning pagination. " + $"Navigated url='{_currentVisit.url}', response uri='{uri}', proTools={_hasProTools?.ToString() ?? "null"}", "HandleICWList.StuckBail");
                            abandonPagination = true;
                            _icwSamePageRetries.Remove(key);
                        }
                        else
                        {
                            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Browser, $"ICW for {relguid}: got page {currentPage} instead of expected {_currentVisit.expectedCurrentPage} (attempt {attempts}/{3})", "HandleICWList.PageMismatch");
                        }
                    }
                    else
                    {
                        // Reaching or passing the expected page resets that page's retry count.
                        string key2 = $"{relguid}|{_currentVisit.expectedCurrentPage}";
                        _icwSamePageRetries.Remove(key2);
                    }
                }
                // A response without isLastPage counts as the last page.
                bool isLastPage = true;
                if (abandonPagination)
                {
                    isLastPage = true;
                }
                else if (((dynamic)jsonObj)?.isLastPage != null)
                {
                    // bool.TryParse writes false when the text does not parse, so an unreadable
                    // value means more pages are queued.
                    bool.TryParse(((dynamic)jsonObj).isLastPage.ToString(), out isLastPage);
                }
                if (!isLastPage)
                {
                    // Every other query parameter is carried over unchanged; only currentPage is
                    // advanced.
                    queryValues["currentPage"] = (currentPage + 1).ToString();
                    string path;
                    // A false flag selects the classic compare URL. If the newer surface has been
                    // seen, or the flag is true, the newer shared-matches path is used instead.
                    if (_hasProTools == false)
                    {
                        path = "discoveryui-matches/compare/" + guid + "/with/" + relguid + "/sharedmatches-classic";
                    }
                    else if (_newApiSurfaceSeen)
                    {
                        path = "dna/matches/" + guid + "/compare/" + relguid + "/shared-matches";
                    }
                    else if (_hasProTools.GetValueOrDefault())
                    {
                        path = "dna/matches/" + guid + "/compare/" + relguid + "/shared-matches";
                    }
                    else if (uri.AbsolutePath.Contains("sharedMatches", StringComparison.OrdinalIgnoreCase))
                    {
                        path = "discoveryui-matches/parents/list/api/matchList/" + guid + "/with/" + relguid + "/sharedMatches";
                    }
                    else
                    {
                        path = "dna/matches/" + guid + "/compare/" + relguid + "/shared-matches";
                    }
                    // expectedCurrentPage feeds the stale-page check when the next response
                    // arrives for this match.
                    VisitItem pendingPagination = new VisitItem
                    {
                        cM = stopCM,
                        url = new UriBuilder(uri)
                        {
                            Query = queryValues.ToString(),
                            Path = path
                        }.ToString(),
                        matchGuid = relguid,
                        urlType = 0,
                        expectedCurrentPage = currentPage + 1
                    };
                    // Only one pending page is held at a time. An earlier one is not dropped: it
                    // goes into _visitQueue, and when BinarySearch finds no equal item, the
                    // complement of its result gives the sorted insertion point.
                    if (_pendingPagination != null)
                    {
                        VisitItem previousPagination = _pendingPagination;
                        int i = _visitQueue.BinarySearch(previousPagination);
                        if (i < 0)
                        {
                            i = ~i;
                        }
                        _visitQueue.Insert(i, previousPagination);
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser, "Pending pagination already set for " + previousPagination.matchGuid + " — pushed to visit queue", "HandleICWList.PaginationOverwrite");
                    }
                    _pendingPagination = pendingPagination;
                }
                List<Ancestry_ICW> icwItems = new List<Ancestry_ICW>();
                // Besides gating parsing, this flag decides below whether the match may be marked
                // as gathered.
                bool matchListPresent = jsonObj != null && ((dynamic)jsonObj).matchList != null;
                if (matchListPresent)
                {
                    foreach (dynamic item in (System.Collections.IEnumerable)((dynamic)jsonObj).matchList)
                    {
                        // An entry that fails a dynamic member access or cast is skipped without
                        // logging. Rows already added for that entry stay in the list, and if the
                        // failure comes at the cM read, minCM is not lowered.
                        try
                        {
                            // When relationship.matchInCommon is absent, the four relationship
                            // fields are stored as null rather than raising an error.
                            bool hasMatchInCommon = item.relationship?.matchInCommon != null;
                            string created_date = DateTime.Now.ToString("yyyy-MM-dd");
                            // Each entry gives two rows with icwid and matchid swapped, so the
                            // pair can be found starting from either sample.
                            icwItems.Add(new Ancestry_ICW
                            {
                                icwid = item.sampleId.ToString().ToUpper(),
                                matchid = relguid,
                                meiosis = hasMatchInCommon ? (int)item.relationship.matchInCommon.meiosis : (int?)null,
                                confidence = hasMatchInCommon ? (decimal)item.relationship.matchInCommon.confidence : (decimal?)null,
                                sharedCentimorgans = hasMatchInCommon ? (decimal)item.relationship.matchInCommon.sharedCentimorgans : (decimal?)null,
                                numSharedSegments = hasMatchInCommon ? (int)item.relationship.matchInCommon.numSharedSegments : (int?)null,
                                created_date = created_date
                            });
                            icwItems.Add(new Ancestry_ICW
                            {
                                matchid = item.sampleId.ToString().ToUpper(),
                                icwid = relguid,
                                meiosis = hasMatchInCommon ? (int)item.relationship.matchInCommon.meiosis : (int?)null,
                                confidence = hasMatchInCommon ? (decimal)item.relationship.matchInCommon.confidence : (decimal?)null,
                                sharedCentimorgans = hasMatchInCommon ? (decimal)item.relationship.matchInCommon.sharedCentimorgans : (decimal?)null,
                                numSharedSegments = hasMatchInCommon ? (int)item.relationship.matchInCommon.numSharedSegments : (int?)null,
                                created_date = created_date
                            });
                            // This is the entry's shared cM as listed, and it drives the Fast
                            // cut-off.
                            decimal sharedCM = item.relationship.sharedCentimorgans;
                            minCM = Math.Min(minCM, sharedCM);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                if (icwItems.Count > 0)
                {
                    // Rows are written before any cut-off decision, so a page that ends paging
                    // still has its entries stored.
                    await _dbAdmin.AddICWItemsBulk(icwItems);
                }
                // For example, with stopCM 40, a page listing an entry at 35 cM gives minCM 35.
                // The queued next page is dropped, this page is treated as the last, and the match
                // is marked gathered.
                if (!isLastPage && ICWSetting == IcwSetting.Fast && minCM < stopCM)
                {
                    // The pending page is cleared only when it belongs to this match, so another
                    // match's queued page survives.
                    if (_pendingPagination != null && string.Equals(_pendingPagination.matchGuid, relguid, StringComparison.OrdinalIgnoreCase))
                    {
                        _pendingPagination = null;
                    }
                    isLastPage = true;
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Browser, $"Fast ICW: cancelling pagination for {relguid} (minCM={minCM} < stopCM={stopCM})", "HandleICWList.FastCutoff");
                }
                StatusChanged?.Invoke(this, new OperationStatusEventArgs
                {
                    Message = "Gathering ICW " + currentPage + " of " + totalPagesText + " from match page " + matchPage
                });
                if (isLastPage)
                {
                    // A last page without a matchList leaves the match unmarked so that it is
                    // gathered again.
                    if (!matchListPresent)
                    {
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser, "ICW response for match " + relguid + " carried no matchList — not marking ICW " + $"as gathered so the match is retried. Url='{uri}', length={jsonResponse?.Length}", "HandleICWList.NoMatchList");
                    }
                    else
                    {
                        // The match is marked gathered only once its last page, real or cut off,
                        // has been handled.
                        await _dbAdmin.UpdateAncestryICW(guid, relguid);
                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Browser, $"Completed ICW gathering for match {relguid} on page {matchPage}", "HandleICWList.Complete");
                    }
                }
                // Responses that do not belong to the current visit still store rows and queue
                // pages, but they do not complete the visit.
                bool isCurrentVisit = _currentVisit?.urlType == 0 && string.Equals(_currentVisit.matchGuid, relguid, StringComparison.OrdinalIgnoreCase);
                if (!isCurrentVisit)
                {
                    return;
                }
                // The visit counts as complete after every page. When more pages remain, the next
                // one is already waiting in _pendingPagination.
                _visitComplete = true;
                if (isLastPage)
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Browser, "Visit complete: ICW for " + relguid, "VisitComplete.ICW");
                    return;
                }
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Browser, $"Visit complete: ICW page {currentPage} for {relguid} (page {currentPage + 1} queued next)", "VisitComplete.ICWPage");
            }
            catch (Exception ex2)
            {
                AppInsightsLogger.LogError(ex2, AppInsightsLogger.ServiceArea.Browser, $"Error processing ICW for {uri}", "HandleICWList");
            }
        }
    }
}
