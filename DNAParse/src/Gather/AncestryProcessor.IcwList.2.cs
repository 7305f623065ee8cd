using CsvHelper;
using Database;
using DatabaseCore;
using AlnoTro.Logging;
using GeneGenie.Gedcom;
using GeneGenie.Gedcom.Enums;
using GeneGenie.Gedcom.Parser;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Transactions;
using System.Web;
using System.Xml.Linq;
using static Database.localDBEntities;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        private async Task HandleICWList(Uri uri, string query, string jsonResponse)
        {
            // Detect whether this user has Pro Tools from the URL family
            // Ancestry uses for the ICW endpoint: the classic
            // `sharedMatches` path means no Pro Tools.
            if (_hasProTools == null && !_newApiSurfaceSeen)
            {
                // Detection runs only while Pro Tools is still unknown and no new-API response has
                // been seen, so the first ICW response of the session decides it.
                bool isLegacyUrl = uri.AbsolutePath.Contains("sharedMatches", StringComparison.OrdinalIgnoreCase);
                _hasProTools = !isLegacyUrl;
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
                    $"Detected {(_hasProTools == true ? "Pro Tools" : "non-Pro Tools")} subscription",
                    "HandleICWList.ProToolsDetection");
            }

            try
            {
                // The URL is split on both '/' and '?' so that the GUID after "with" never carries
                // the query string. The owner GUID is the segment before "with" and the match GUID
                // is the one after it. If "with" is absent, IndexOf gives -1, and the index below
                // throws into the outer catch.
                string[] segments = uri.ToString().Split('/', '?');
                int withIndex = Array.IndexOf(segments, "with");
                // Both GUIDs are upper-cased so they compare equal to the upper-cased sampleIds
                // stored below.
                string guid = segments[withIndex - 1].ToUpper();
                Guid relGuid = Guid.Parse(segments[withIndex + 1]);
                string relguid = relGuid.ToString().ToUpper();
                NameValueCollection queryString = HttpUtility.ParseQueryString(query);
                // This starts above any real centimorgan value so the first parsed item always
                // lowers it. If no item yields a value, it stays 9999 and the fast cutoff cannot
                // fire.
                decimal minCM = 9999;
                decimal stopCM;
                // The cache key is (owner, match) and Item1 is that match's centimorgans. For
                // example, a cached 42.5 becomes the fast-mode threshold for this match's shared
                // list.
                if (Guid.TryParse(segments[withIndex + 1], out Guid tX1) && Guid.TryParse(guid, out Guid tX2)  &&  _matches.TryGetValue((tX2, tX1), out (decimal, bool, bool) tMatch))
                {
                    stopCM = tMatch.Item1;
                }
                else
                {
                    // With a threshold of 0, minCM < stopCM never holds for non-negative values,
                    // so an unresolved match is always paged to the end.
                    stopCM = 0;
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry,
                        $"Could not resolve stopCM for ICW {uri} — match not in cache", "HandleICWList.StopCM");
                }
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry, $"Processing ICW List for {uri}", "HandleICWList");
                dynamic rootObject;
                try
                {
                    rootObject = JsonConvert.DeserializeObject(jsonResponse);
                }
                catch (Exception parseEx)
                {
                    AppInsightsLogger.LogError(parseEx, AppInsightsLogger.ServiceArea.Ancestry,
                        $"HandleICWList: Failed to parse JSON for {uri} (length={jsonResponse?.Length}): {parseEx.Message}",
                        "HandleICWList.ParseError");
                    // Returning here leaves the visit incomplete and queues no next page, so the
                    // same URL is visited again.
                    return;
                }

                if (string.IsNullOrEmpty(queryString["itemsPerPage"]))
                {
                    // The page size is written back so the next-page URL built from this
                    // collection always states it explicitly.
                    queryString["itemsPerPage"] = "50";
                }

                // A missing or non-numeric currentPage is treated as page 1, so the next request
                // asks for page 2.
                if (!int.TryParse(queryString["currentPage"], out int currentPage))
                {
                    currentPage = 1;
                }
                string totalPagesText = (rootObject?.totalPages)?.ToString() ?? "?";
                StatusChanged?.Invoke(this, new OperationStatusEventArgs
                {
                    Message = $"Gathering ICW {currentPage} of {totalPagesText} from match page {matchPage}"
                });

                // Page-mismatch stuck-loop bail. If the ICW response's
                // currentPage doesn't match what we asked for, we don't
                // advance pagination (correct), but we also don't mark
                // the visit complete (the matchList is unrelated to a
                // genuine ICW response). Result: the next visit re-
                // navigates to the same URL, gets the same mismatched
                // response, and the cycle never ends. Bail out after
                // 3 consecutive mismatches at the same expected page —
                // mark the visit complete (via the isLastPage flip
                // below) and move on. The intermediate matches that
                // would have come from those pages are simply missed.
                bool forceBail = false;
                if (_currentVisit != null
                    && _currentVisit.urlType == 0
                    && string.Equals(_currentVisit.matchGuid, relguid, StringComparison.OrdinalIgnoreCase)
                    && _currentVisit.expectedCurrentPage > 0)
                {
                    // Only a page below the expected one counts as a mismatch. An equal or higher
                    // page falls to the else branch and resets the counter.
                    if (currentPage < _currentVisit.expectedCurrentPage)
                    {
                        // The key combines the match and the expected page, so retries for
                        // different pages or matches are counted separately.
                        string key = $"{relguid}|{_currentVisit.expectedCurrentPage}";
                        int attempt = _icwSamePageRetries.TryGetValue(key, out int prev) ? prev + 1 : 1;
                        _icwSamePageRetries[key] = attempt;
                        if (attempt >= 3)
                        {
                            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry,
                                $"ICW for {relguid}: stuck on page {currentPage} after {attempt} attempts "
                                + $"expecting page {_currentVisit.expectedCurrentPage} — abandoning "
                                + $"pagination. Navigated url='{_currentVisit.url}', response uri='{uri}', "
                                + $"proTools={_hasProTools?.ToString() ?? "null"}",
                                "HandleICWList.StuckBail");
                            forceBail = true;
                            // The counter is removed so a later visit to the same page starts
                            // again from attempt 1.
                            _icwSamePageRetries.Remove(key);
                        }
                        else
                        {
                            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
                                $"ICW for {relguid}: got page {currentPage} instead of expected {_currentVisit.expectedCurrentPage} (attempt {attempt}/{3})",
                                "HandleICWList.PageMismatch");
                        }
                    }
                    else
                    {
                        // Page matches the expectation — clear any
                        // accumulated retry counter so the next genuine
                        // mismatch starts fresh.
                        string key = $"{relguid}|{_currentVisit.expectedCurrentPage}";
                        _icwSamePageRetries.Remove(key);
                    }
                }

                // When the response has no isLastPage, pagination ends. When forceBail is set,
                // this default is kept, which ends pagination.
                bool isLastPage = true;

                if (!forceBail && rootObject?.isLastPage != null)
                {
                    // bool.TryParse sets the out value to false when parsing fails, so an
                    // unreadable isLastPage keeps paging rather than stopping.
                    bool.TryParse(rootObject.isLastPage.ToString(), out isLastPage);
                }

                if (!isLastPage)
                {
                    queryString["currentPage"] = (currentPage + 1).ToString();

                    // URL family choice. Only "proTools === false"
                    // (explicitly non-Pro, i.e. legacy `ancestry` site)
                    // uses the static `sharedmatches-classic` path.
                    // Otherwise the new `dna/matches/...` shape is used,
                    // except when Pro Tools is still unknown and the
                    // response URL was legacy, which is mirrored.
                    string shareUrl;
                    // `is false` does not match null, so an unknown Pro Tools state falls through
                    // to the checks below.
                    if (_hasProTools is false)
                    {
                        // Legacy ancestry site — static path works.
                        shareUrl = "discoveryui-matches/compare/" + guid + "/with/" + relguid + "/sharedmatches-classic";
                    }
                    else if (_newApiSurfaceSeen)
                    {
                        // New API front-end detected from this
                        // session's ICW. Use the new shared-matches
                        // path structure.
                        shareUrl = "dna/matches/" + guid + "/compare/" + relguid + "/shared-matches";
                    }
                    else if (_hasProTools == true)
                    {
                        // Pro Tools user, no new-API signal — use
                        // the new URL shape.
                        shareUrl = "dna/matches/" + guid + "/compare/" + relguid + "/shared-matches";
                    }
                    else if (uri.AbsolutePath.Contains("sharedMatches", StringComparison.OrdinalIgnoreCase))
                    {
                        // _hasProTools null + response URL was legacy
                        // — mirror the input URL shape.
                        shareUrl = "discoveryui-matches/parents/list/api/matchList/" + guid + "/with/" + relguid + "/sharedMatches";
                    }
                    else
                    {
                        // _hasProTools null + response URL was new —
                        // pick new shape.
                        shareUrl = "dna/matches/" + guid + "/compare/" + relguid + "/shared-matches";
                    }
                    // The scheme, host and port come from the response URI, and only the path and
                    // query are replaced.
                    UriBuilder nextPageBuilder = new UriBuilder(uri)
                    {
                        Query = queryString.ToString(),
                        Path = shareUrl
                    };
                    string nextPageUrl = nextPageBuilder.ToString();
                    // expectedCurrentPage is what the mismatch check above compares against when
                    // this page's response comes back. cM carries the threshold forward with the
                    // visit.
                    VisitItem visit = new VisitItem
                    {
                        cM = stopCM,
                        url = nextPageUrl,
                        matchGuid = relguid,
                        urlType = 0,
                        expectedCurrentPage = currentPage + 1
                    };
                    // If a pagination slot is already queued, the
                    // overwrite would silently lose that previously
                    // queued pagination. Defensive: push the existing
                    // one to the visit queue as well so it isn't
                    // dropped.
                    if (_pendingPagination != null)
                    {
                        VisitItem evicted = _pendingPagination;
                        // BinarySearch returns the bitwise complement of the insertion point when
                        // no equal item exists. Inserting there keeps _visitQueue in the order its
                        // comparer defines. An equal item already queued is not replaced, so both
                        // stay.
                        int idx = _visitQueue.BinarySearch(evicted);
                        if (idx < 0) idx = ~idx;
                        _visitQueue.Insert(idx, evicted);
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry,
                            $"Pending pagination already set for {evicted.matchGuid} — pushed to visit queue",
                            "HandleICWList.PaginationOverwrite");
                    }
                    _pendingPagination = visit;
                }

                List<Ancestry_ICW> MatchList = new List<Ancestry_ICW>();
                bool matchListPresent = rootObject?.matchList != null;
                if (matchListPresent)
                {
                    foreach (dynamic ocUser in rootObject.matchList)
                    {
                        try
                        {
                            // When matchInCommon is absent, both rows are still stored, with null
                            // meiosis, confidence, centimorgans and segments.
                            bool match = ocUser.relationship?.matchInCommon != null;

                            Ancestry_ICW icw = new Ancestry_ICW
                            {
                                icwid = (string)ocUser.sampleId.ToString().ToUpper(),
                                matchid = relguid,
                                meiosis = match ? (int)ocUser.relationship.matchInCommon.meiosis : (int?)null,
                                confidence = match ? (decimal)ocUser.relationship.matchInCommon.confidence : (decimal?)null,
                                sharedCentimorgans = match ? (decimal)ocUser.relationship.matchInCommon.sharedCentimorgans : (decimal?)null,
                                numSharedSegments = match ? (int)ocUser.relationship.matchInCommon.numSharedSegments : (int?)null,
                                created_date = DateTime.Now.ToString("yyyy-MM-dd")
                            };
                            MatchList.Add(icw);
                            // Swap (matchid,icwid) for the reverse
                            // (icwid,matchid) since the inverse edge
                            // (this match showing up on the icwid's
                            // ICW list) is also true.
                            icw = new Ancestry_ICW
                            {
                                matchid = (string)ocUser.sampleId.ToString().ToUpper(),
                                icwid = relguid,
                                meiosis = match ? (int)ocUser.relationship.matchInCommon.meiosis : (int?)null,
                                confidence = match ? (decimal)ocUser.relationship.matchInCommon.confidence : (decimal?)null,
                                sharedCentimorgans = match ? (decimal)ocUser.relationship.matchInCommon.sharedCentimorgans : (decimal?)null,
                                numSharedSegments = match ? (int)ocUser.relationship.matchInCommon.numSharedSegments : (int?)null,
                                created_date = DateTime.Now.ToString("yyyy-MM-dd")
                            };
                            MatchList.Add(icw);
                            // This reads the item's own relationship.sharedCentimorgans, not the
                            // matchInCommon value. Both rows are added before this line, so if the
                            // read fails they are kept and only minCM is left unchanged.
                            decimal minItemCM = ocUser.relationship.sharedCentimorgans;
                            minCM = Math.Min(minCM, minItemCM);
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                }

                // The bulk insert is skipped for an empty page.
                if (MatchList.Count > 0)
                {
                    await _dbAdmin.AddICWItemsBulk(MatchList);
                }

                // Fast mode short-circuit: once we've hit a page with a
                // match below the CM threshold (the server returns results
                // sorted descending by CM), abandon this match's remaining
                // pagination pages.
                if (!isLastPage && ICWSetting == IcwSetting.Fast && minCM < stopCM)
                {
                    // Clear the just-set pending pagination so the page
                    // isn't even queued.
                    if (_pendingPagination != null && string.Equals(_pendingPagination.matchGuid, relguid, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only a pending page for this same match is dropped. A pagination slot
                        // belonging to another match is left queued. For example, with stopCM 40
                        // and a page whose lowest value is 35, the next page is not requested.
                        _pendingPagination = null;
                    }
                    // Forcing the last page means the ICW is marked gathered below, even though
                    // later pages were never read.
                    isLastPage = true;
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
                        $"Fast ICW: cancelling pagination for {relguid} (minCM={minCM} < stopCM={stopCM})",
                        "HandleICWList.FastCutoff");
                }

                StatusChanged?.Invoke(this, new OperationStatusEventArgs
                {
                    Message = $"Gathering ICW {currentPage} of {totalPagesText} from match page {matchPage}"
                });

                // If this was the last page AND the response carried no
                // matchList, don't mark the ICW as gathered so the match
                // is retried instead of recording an empty ICW.
                if (isLastPage && !matchListPresent)
                {
                    // The visit is still marked complete below, so the retry depends on the
                    // match's ICW remaining ungathered rather than on revisiting this URL.
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry,
                        $"ICW response for match {relguid} carried no matchList — not marking ICW "
                        + $"as gathered so the match is retried. Url='{uri}', length={jsonResponse?.Length}",
                        "HandleICWList.NoMatchList");
                }
                else if (isLastPage)
                {
                    // This is reached on a genuine last page, a stuck-page bail, or a fast-mode
                    // cutoff, as long as a matchList was present.
                    await _dbAdmin.UpdateAncestryICW(guid, relguid);
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
                        $"Completed ICW gathering for match {relguid} on page {matchPage}",
                        "HandleICWList.Complete");
                }

                if (_currentVisit != null && _currentVisit.urlType == 0 && string.Equals(_currentVisit.matchGuid, relguid, StringComparison.OrdinalIgnoreCase))
                {
                    // The visit completes on every page of this match, not only the last. Further
                    // pages come from _pendingPagination.
                    _visitComplete = true;
                    if (!isLastPage)
                    {
                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
                            $"Visit complete: ICW page {currentPage} for {relguid} (page {currentPage + 1} queued next)",
                            "VisitComplete.ICWPage");
                    }
                    else
                    {
                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
                            $"Visit complete: ICW for {relguid}",
                            "VisitComplete.ICW");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here leaves _visitComplete unset and queues no next page.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Ancestry, $"Error processing ICW for {uri}", "HandleICWList");
            }
        }
    }
}
