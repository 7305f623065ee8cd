/*
 * Turns intercepted browser traffic into gathered Ancestry DNA data and picks the next page for
 * the browser to load. ProcessResponse buffers response bytes per URL in _ajaxRequests for the
 * endpoints of interest. ProcessRequestCompleted then handles the status code (rate limits, 303
 * redirects, retries of failed match pages), watches for Pro Tools entitlements and challenge
 * pages, and passes finished bodies to ProcessUrl, which trims concatenated JSON, maps rebuilt-API
 * URLs to legacy ones and dispatches by path. GetNextUrl draws from pending pagination, then the
 * visit queue, then the index queue. The in-flight counter, current visit, selected kit and state
 * machine are shared across these paths.
 */
using AlnoTro.Logging;
using Logging = AlnoTro.Logging;
using CsvHelper;
using System;
using System.Threading.Tasks;
using System.Reactive.Subjects;
using System.Reactive;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static DNAParse.Gather.Utility;
using System.Linq;
using DatabaseCore;
using System.Collections.Generic;
using System.Web;
using DNAParse.State;
using System.Numerics;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        /// <summary>
        /// Legacy match-list URL most recently re-queued after a 5xx, and how many consecutive
        /// failures it has had; a failure on a different URL restarts the count at 1.
        /// </summary>
        private string _lastRetriedListUrl;
        private int _listRetryCount;

        // Captures the kit GUID from a kit-bearing page URL. Kit switches are blocked while a gather is running.
        private async Task CaptureKitGuid(string url)
        {
            // The Uri constructor throws on a relative or malformed URL; of the callers here, only
            // ProcessUrl wraps the call in a try block.
            var uri = new Uri(url);
            TruncatePath(uri.AbsolutePath);
            string[] split = url.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            Guid newGuid;
            // If that segment is missing or is not a GUID, nothing changes: the filter, the kit
            // and the subject all stay as they were.
            if (split.Length >= 5 && Guid.TryParse(split[4].Split(new char[] { '?' }, StringSplitOptions.None)[0].ToUpper(), out newGuid))
            {
                // While a gather runs with a kit already selected, every captured GUID is ignored;
                // a different one is logged as a blocked switch, and the same one returns early
                // without touching the filter, the database or the subject.
                if (_isRunning && _selectedKitGuid.HasValue)
                {
                    if (newGuid != _selectedKitGuid.Value)
                    {
                        Logging.AppInsightsLogger.LogWarning(Logging.AppInsightsLogger.ServiceArea.Gather, $"Blocked kit switch during active gather: {_selectedKitGuid.Value} → {newGuid}", "CaptureKitGuid.BlockedSwitch");
                    }
                    return;
                }

                // The filter is kept only when all four conditions hold: the URL has no query, it
                // names the already selected kit, it is not a kit-bearing page URL, and a filter
                // is already stored. A kit-bearing page URL therefore always replaces the filter,
                // even with an empty query.
                bool isSameKitOurFilter = _selectedKitGuid.HasValue && newGuid == _selectedKitGuid.Value;
                bool preserveFilter = string.IsNullOrEmpty(uri.Query) && isSameKitOurFilter
                    && !IsKitBearingPageUrl(url)
                    && !string.IsNullOrEmpty(_currentFilter);

                if (!preserveFilter)
                {
                    // An empty query stores an empty filter, which EmitFilterInfo reports as "All
                    // Matches". EmitFilterInfo runs before _selectedKitGuid is updated, so the
                    // bracketed kit prefix it adds reflects the kit selected before this call, or
                    // is absent on the first capture.
                    _currentFilter = uri.Query;
                    EmitFilterInfo(uri.Query);
                }
                else
                {
                    Logging.AppInsightsLogger.LogInfo(Logging.AppInsightsLogger.ServiceArea.Gather,
                        $"Keeping filter '{_currentFilter}' while browsing {uri.AbsolutePath} (no query to replace it with)",
                        "CaptureKitGuid.PreserveFilter");
                }

                _selectedKitGuid = newGuid;
                // The uppercase form of the GUID is the key for the database lookup, the stub row
                // and the value pushed to selectedKitIdentifier.
                string selectedId = newGuid.ToString().ToUpper();

                // A failed lookup or insert is only logged. The kit is still selected and
                // published even when no database row exists for it.
                try
                {
                    var existing = await _dbAdmin.GetKitByGuid("Ancestry", selectedId);
                    if (existing == null)
                    {
                        // Inserts a placeholder row whose name is the GUID itself, and only when
                        // the lookup found no Ancestry kit with this GUID, so later captures of a
                        // known kit do not insert again.
                        await _dbAdmin.Add_DNAKit(new DNA_Kits
                        {
                            company = "Ancestry",
                            guid = selectedId,
                            name = selectedId,
                            created_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        });
                    }
                }
                catch (Exception ex)
                {
                    Logging.AppInsightsLogger.LogError(ex, Logging.AppInsightsLogger.ServiceArea.Gather, "CaptureKitGuid: stub-insert failed for " + selectedId, "CaptureKitGuid.StubInsert");
                }

                // Published on every capture that reaches this point, including repeats of the
                // same kit while no gather is running.
                selectedKitIdentifier.OnNext(selectedId);
            }
        }

        /// <summary>
        /// Returns true for tracking, advertising and other third-party URLs that the processor
        /// ignores. Matching is a plain case-sensitive substring search over the whole URL, query
        /// included. Broad entries such as "analytics" or "dev." therefore also exclude any
        /// ancestry URL that merely contains them.
        /// </summary>
        private static bool IsFilteredUrl(string url)
        {
            string[] filters =
            {
                "omtrdc.net", "www.googleapis.com", "adservice.google.com", "bam.nr-data.net",
                "q.quora.com", "analytics.google.com", "google-analytics.com", "facebook",
                "doubleclick.net", "ube-torrent", "ct.pinterist.com", "bat.bing", "mediasvc",
                "analytics", "api.map", "dev.", "qualtrics.com", "api/media/retrieval"
            };
            foreach (var filter in filters)
            {
                if (url.Contains(filter) || url.StartsWith("https://" + filter) || url.StartsWith("https://www." + filter))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// URLs whose error responses the HTTP error branch of ProcessRequestCompleted does not
        /// log. They are still removed from buffering and counted off like any other error.
        /// </summary>
        private static bool IsNoiseErrorUrl(string url)
        {
            return url.Contains("checkout") || url.Contains("security/csrf") || url.Contains("csrfToken") ||
                   url.Contains("manifest.webmanifest");
        }

        /// <summary>
        /// Handles the end of one browser request. It relies on ProcessResponse having buffered the
        /// body into _ajaxRequests beforehand. Each status branch returns early, so at most one of
        /// the 429, 303 and error paths runs.
        /// </summary>
        private async Task ProcessRequestCompleted(BrowserRequestEventArgs args)
        {
            int responseCode = args.ResponseCode;
            string url = args.Url;

            // Ignored URLs return before any counter changes, so they never decrement
            // _inFlightRequests.
            if (IsFilteredUrl(url)) return;

            // Handle 429 rate limiting
            if (responseCode == 429)
            {
                // Route through the gated handler only while the crawl is actually running.
                // When nothing is running, there's nothing to gate.
                if (_isRunning)
                {
                    // For a 429, this method itself neither removes the buffered entry nor
                    // decrements _inFlightRequests.
                    await Handle429(args, "ProcessRequestCompleted");
                }
                else
                {
                    await HandleRateLimitOutsideGather(url);
                }
                return;
            }

            if (responseCode == 303)
            {
                // Location is read from the response headers only for the log; "(unknown)" covers
                // missing headers or a missing key.
                string location = (args.Headers != null && args.Headers.TryGetValue("Location", out string loc)) ? loc : "(unknown)";
                Logging.AppInsightsLogger.LogWarning(Logging.AppInsightsLogger.ServiceArea.Gather,
                    $"HTTP 303 See Other for {url} → Location: {location}",
                    "ProcessRequestCompleted");
                // The buffered entry is dropped here. _inFlightRequests is decremented only below,
                // when the 303 belongs to the current visit.
                _ajaxRequests.Remove(url);

                // 303 on the shared-matches API (rebuilt or legacy) = non-Pro Tools subscription.
                if (url.IndexOf("sharedMatches", StringComparison.OrdinalIgnoreCase) >= 0
                    || url.IndexOf("matchesofmatches", StringComparison.OrdinalIgnoreCase) >= 0
                    || (IsNewApiUrl(url) && url.IndexOf("/matches/with/", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    // Captured before _hasProTools may change. The flag is three-valued: null
                    // means unknown and becomes false here; true means a list page showed the
                    // entitlement, so this redirect is logged as an anomaly; an existing false is
                    // left alone and re-queuing still proceeds.
                    bool priorPTDetected = _hasProTools == true;
                    if (_hasProTools == null)
                    {
                        _hasProTools = false;
                        Logging.AppInsightsLogger.LogInfo(Logging.AppInsightsLogger.ServiceArea.Gather,
                            "303 on shared-matches API — inferring non-Pro Tools subscription",
                            "ProcessRequestCompleted.303Detect");
                    }
                    else if (priorPTDetected)
                    {
                        Logging.AppInsightsLogger.LogWarning(Logging.AppInsightsLogger.ServiceArea.Gather,
                            "303 on shared-matches API for kit already detected as Pro Tools — skipping re-queue to avoid loop",
                            "ProcessRequestCompleted.303Anomaly");
                    }

                    // Complete visit so ICW can proceed, and re-queue to classic flow
                    if (_currentVisit != null && !string.IsNullOrEmpty(_currentVisit.matchGuid) &&
                        url.IndexOf(_currentVisit.matchGuid, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // This 303 returns before the success path, so the in-flight counter is
                        // decremented here instead, clamped at 0.
                        _visitComplete = true;
                        _inFlightRequests = Math.Max(0, _inFlightRequests - 1);

                        // With Pro Tools already confirmed, the match is recorded in
                        // _proToolsSkippedMatches and not re-queued, so a redirecting endpoint
                        // cannot loop.
                        if (priorPTDetected)
                        {
                            // Pro Tools was already confirmed — remember this match so it stays
                            // flagged as needing upgrade instead of being re-queued.
                            _proToolsSkippedMatches.Add(_currentVisit.matchGuid);
                        }
                        else if (_selectedKitGuid.HasValue && Guid.TryParse(_currentVisit.matchGuid, out Guid matchGuidVal))
                        {
                            // The retry keeps the visit's cM and match GUID but points at the URL
                            // built by BuildIcwUrl from the selected kit, with urlType 0.
                            var requeued = new VisitItem
                            {
                                cM = _currentVisit.cM,
                                url = this.BuildIcwUrl(_selectedKitGuid.Value, matchGuidVal),
                                matchGuid = _currentVisit.matchGuid,
                                urlType = 0
                            };
                            // BinarySearch returns the bitwise complement of the insertion point
                            // when no equal item exists, and ~ turns it back into the index that
                            // keeps _visitQueue sorted (for example, -3 becomes 2). An equal item
                            // yields its own index, and the retry goes beside it.
                            var reinsertAt = _visitQueue.BinarySearch(requeued);
                            if (reinsertAt < 0) reinsertAt = ~reinsertAt;
                            // Outside a running gather the item is not inserted, though the log
                            // line below is still written.
                            if (_isRunning)
                            {
                                _visitQueue.Insert(reinsertAt, requeued);
                            }
                            Logging.AppInsightsLogger.LogInfo(Logging.AppInsightsLogger.ServiceArea.Gather,
                                "303 on shared-matches API — switching to classic flow, re-queued " + _currentVisit.matchGuid,
                                "ProcessRequestCompleted.303Requeue");
                        }
                    }
                }
                return;
            }

            // Handle HTTP error responses
            if (responseCode >= 300 && responseCode != 0)
            {
                _ajaxRequests.Remove(url);
                _inFlightRequests = Math.Max(0, _inFlightRequests - 1);
                // 304 responses and noise URLs are counted off without a warning.
                if (responseCode != 303 && responseCode != 304 && !IsNoiseErrorUrl(url))
                {
                    Logging.AppInsightsLogger.LogWarning(Logging.AppInsightsLogger.ServiceArea.Gather, $"HTTP {responseCode} for {url}", "ProcessRequestCompleted.HttpError");
                }

                // Legacy match-list pages are retried by URL. For example, the same URL failing
                // four times in a row is re-queued after failures 1, 2 and 3; the fourth logs
                // "after 3 retries" and drops it. Re-queued URLs go to the end of _indexQueue,
                // behind URLs already waiting.
                if (responseCode >= 500 && url.Contains("discoveryui-matches") && url.Contains("matchList"))
                {
                    if (_lastRetriedListUrl == url)
                        _listRetryCount++;
                    else
                    {
                        _lastRetriedListUrl = url;
                        _listRetryCount = 1;
                    }

                    if (_listRetryCount <= 3)
                    {
                        _indexQueue.Add(url);
                        Logging.AppInsightsLogger.LogInfo(Logging.AppInsightsLogger.ServiceArea.Gather,
                            $"Re-queued match list URL after HTTP {responseCode}: {url}",
                            "ProcessRequestCompleted.Requeue");
                    }
                    else
                    {
                        Logging.AppInsightsLogger.LogWarning(Logging.AppInsightsLogger.ServiceArea.Gather,
                            $"Match list URL still failing with HTTP {responseCode} after {_listRetryCount - 1} retries — giving up on it: {url}",
                            "ProcessRequestCompleted.RequeueExhausted");
                    }
                }
                else if (responseCode >= 500 && IsNewApiMatchListUrl(url) && _selectedKitGuid.HasValue)
                {
                    // Rebuilt-surface match page failure: retry the same page up to 3 times,
                    // then give up on that page.
                    int resolvedPage;
                    // The page number comes from the currentPage query parameter. When it is
                    // missing, unparsable or below 1, the current matchPage is used, or 1 if that
                    // is not positive.
                    if (!int.TryParse(HttpUtility.ParseQueryString(new Uri(url).Query)["currentPage"], out resolvedPage) || resolvedPage < 1)
                        resolvedPage = matchPage > 0 ? matchPage : 1;

                    // Uses the same consecutive-failure scheme as the legacy list, keyed by page
                    // number instead of URL. The retry URL is rebuilt for that page rather than
                    // reusing the failed URL.
                    if (_lastRetriedPage == resolvedPage)
                        _pageRetryCount++;
                    else
                    {
                        _lastRetriedPage = resolvedPage;
                        _pageRetryCount = 1;
                    }

                    if (_pageRetryCount <= 3)
                    {
                        _indexQueue.Add(BuildNextMatchPageUrl(resolvedPage));
                        Logging.AppInsightsLogger.LogInfo(Logging.AppInsightsLogger.ServiceArea.Gather, $"Re-queued rebuilt-surface match page {resolvedPage} after HTTP {responseCode} (attempt {_pageRetryCount}/3)", "ProcessRequestCompleted.Requeue");
                    }
                    else
                    {
                        Logging.AppInsightsLogger.LogWarning(Logging.AppInsightsLogger.ServiceArea.Gather, $"Rebuilt-surface match page {resolvedPage} still failing with HTTP {responseCode} after {_pageRetryCount - 1} retries — giving up on that page", "ProcessRequestCompleted.RequeueExhausted");
                    }
                }
                // Handle 5xx errors - skip and continue
                if (responseCode is >= 500 and < 600)
                {
                    // Kit list + tests endpoints can fail independently — don't permanently block the LoadKits wait
                    if (url.Equals(AncestrySamplesUrl) || url.Equals(AncestryDnaSubnavTestsUrl))
                    {
                        if (_stateMachine.State == State.LoadKits)
                        {
                            Logging.AppInsightsLogger.LogWarning(
                                Logging.AppInsightsLogger.ServiceArea.Gather,
                                $"HTTP {responseCode} on {url} — advancing past LoadKits (DNA_Kits backed by other endpoint or CaptureKitGuid stub)",
                                "ProcessRequestCompleted.LoadKitsAdvance");
                            // Advance state even on failure
                            await _stateMachine.FireAsync(Trigger.LoadedKits);
                        }
                    }
                }
                return;
            }
            else if (IsFilteredUrl(url))
            {
                return;
            }

            // Successful request
            _stopping = 0;
            // Decrement per-visit in-flight counter (visit completion signal)
            _inFlightRequests = Math.Max(0, _inFlightRequests - 1);

            // Gradual decay: when the quiet period has passed and the hold expired, step down by 1
            if (_extraDelay > 0)
            {
                // The penalty delay steps down by 1 per successful response once any hold has
                // expired and the last 429 is older than ExtraDelayQuietPeriod, or none was seen.
                // For example, an extra delay of 3 needs three such responses to reach 0.
                var now = DateTimeOffset.Now;
                bool pastHold = !_holdUntil.HasValue || now > _holdUntil.Value;
                bool quietPeriod = _last429Time == null || (now - _last429Time.Value) > ExtraDelayQuietPeriod;
                if (pastHold && quietPeriod)
                {
                    _extraDelay = Math.Max(0, _extraDelay - 1);
                }
            }

            // HTML bodies buffered by ProcessResponse are handled here, and this is skipped
            // entirely while a challenge is pending. These entries are completed but left in
            // _ajaxRequests unless a challenge is found; ProcessResponse clears completed entries
            // before a new load of the same URL.
            if (!_challengeDetected && _ajaxRequests.ContainsKey(url))
            {
                var req = _ajaxRequests[url];
                if (req.MimeType?.Contains("html", StringComparison.OrdinalIgnoreCase) == true)
                {
                    req.Complete();
                    var body = req.Response;
                    // Pro Tools detect from list page: the entitlements array in the embedded JSON contains protools when subscribed.
                    if (_hasProTools == null && IsKitBearingPageUrl(url) &&
                        !string.IsNullOrEmpty(body) &&
                        Regex.IsMatch(body, "\"entitlements\"\\s*:\\s*\\[[^\\]]*\"protools\"", RegexOptions.IgnoreCase))
                    {
                        // The regex needs "protools" inside the same bracketed entitlements list
                        // with no ']' before it, as in "entitlements": ["x", "protools"]. It runs
                        // only while _hasProTools is null, so a false inferred from a 303 is never
                        // overwritten.
                        _hasProTools = true;
                        Logging.AppInsightsLogger.LogInfo(Logging.AppInsightsLogger.ServiceArea.Gather, "Detected Pro Tools subscription from list page (entitlements)", "ListPage.ProToolsDetection");
                    }
                    if (DetectChallenge(body))
                    {
                        // The detection time starts the 5-second wait used by the auto-resume
                        // check below. Returning here keeps the challenge page away from kit
                        // capture and the API handlers.
                        _challengeDetected = true;
                        _challengeDetectedTime = DateTimeOffset.Now;
                        _ajaxRequests.Remove(url);
                        await _stateMachine.FireAsync(Trigger.ChallengeDetected);
                        return; // Do not queue this URL — it was a challenge page
                    }
                }
            }

            // Challenge auto-resume: if challenge was detected and we see a successful API response
            // at least 5s later, the user has submitted the challenge. Auto-fire ChallengeResolved to resume.
            if (_challengeDetected && _stateMachine.State == State.ChallengePaused)
            {
                var now = DateTimeOffset.Now;
                if ((now - _challengeDetectedTime).TotalSeconds >= 5.0 && responseCode >= 200 && responseCode < 300 &&
                    url.Contains("ancestry") && url.Contains("api"))
                {
                    // Only legacy discoveryui or rebuilt-surface API responses resume the gather;
                    // other ancestry API traffic during the pause does not. Responses with status
                    // 0 never pass the 2xx test.
                    if (url.Contains("discoveryui") || IsNewApiUrl(url))
                    {
                        _challengeDetected = false;
                        StatusChanged?.Invoke(this, new OperationStatusEventArgs()
                        {
                            Message = "Challenge resolved — resuming gather"
                        });
                        Logging.AppInsightsLogger.LogInfo(Logging.AppInsightsLogger.ServiceArea.Gather, "Challenge resolved via completed request — resuming gather", "ChallengeResolved");
                        await _stateMachine.FireAsync(Trigger.ChallengeResolved);
                    }
                }
            }

            // Runs for each completed kit-bearing page after the challenge check; ProcessResponse
            // has already called CaptureKitGuid for the same URL as data arrived.
            if (IsKitBearingPageUrl(url))
            {
                await CaptureKitGuid(url);
            }

            // Outside a gather, any completed authenticated API call fires Login on the state
            // machine.
            if (!_isRunning && IsAuthenticatedApiUrl(url))
            {
                await _stateMachine.FireAsync(Trigger.Login);
            }

            if (url.Contains("ancestry") && url.Contains("api"))
            {
                // Only matches-list, tests and rebuilt-surface API responses are dispatched. They
                // return here even when nothing was buffered, for example when ProcessResponse saw
                // only empty data and created no entry.
                if (url.Contains("discoveryui") || url.Contains("/dna/insights/api/dnaSubnav/tests") || IsNewApiUrl(url))
                {
                    if (_ajaxRequests.ContainsKey(url))
                    {
                        // The entry is removed before ProcessUrl runs, so a later response for the
                        // same URL starts a fresh buffer.
                        _ajaxRequests[url].Complete();
                        var jsonResponse = _ajaxRequests[url].Response;
                        _ajaxRequests.Remove(url);

                        // A returned action other than None is forwarded through
                        // RequestBrowserAction.
                        var actionArgs = await ProcessUrl(url, jsonResponse);
                        if (actionArgs.Action != BrowserAction.None)
                            RequestBrowserAction?.Invoke(this, actionArgs);
                    }
                    return;
                }
            }
            // Bundle resource files are dispatched the same way, but any returned action is
            // ignored.
            if (url.Contains("bundleresources.en-us.json"))
            {
                if (_ajaxRequests.ContainsKey(url))
                {
                    _ajaxRequests[url].Complete();
                    var jsonResponse = _ajaxRequests[url].Response;
                    _ajaxRequests.Remove(url);

                    await ProcessUrl(url, jsonResponse);
                }
            }
        }

        /// <summary>
        /// Decides per URL whether to buffer response data; ProcessRequestCompleted consumes the
        /// buffer when the request finishes.
        /// </summary>
        private async Task ProcessResponse(BrowserResponseEventArgs args)
        {
            var data = args.Data;
            string url = args.Url;
            string mimeType = args.MimeType;
            bool loadIt = false;

            if (IsFilteredUrl(url)) return;

            if (!url.StartsWith("https://www.ancestry"))
                return;

            if (url.Contains("ancestry"))
            {
                // For the API endpoints, empty data and .gif URLs are not buffered. Kit-bearing
                // pages and bundle resource files are buffered even when the data is empty.
                if (url.Contains("api") && url.Contains("discoveryui") && (data is not null && data.Length > 0) && !url.EndsWith(".gif"))
                {
                    loadIt = true;
                }
                if (url.Contains(NewApiMatchesPrefix) && (data is not null && data.Length > 0) && !url.EndsWith(".gif"))
                {
                    // Rebuilt DNA surface API (/api/dna/matches/...)
                    loadIt = true;
                }
                if (url.Contains("/dna/insights/api/dnaSubnav/tests") && (data is not null && data.Length > 0))
                {
                    loadIt = true;
                }
                if (IsKitBearingPageUrl(url))
                {
                    loadIt = true;
                    // Kit capture happens as page data arrives, before completion;
                    // ProcessRequestCompleted calls it again for the same URL.
                    await CaptureKitGuid(url);
                }
            }
            if (url.Contains("bundleresources.en-us.json"))
            {
                loadIt = true;
            }

            if (loadIt)
            {
                // A completed buffer belongs to an earlier load of the URL. It is discarded so the
                // new data starts a fresh buffer instead of being appended to an old body.
                if (_ajaxRequests.ContainsKey(url) && _ajaxRequests[url].IsCompleted)
                    _ajaxRequests.Remove(url);

                if (!_ajaxRequests.ContainsKey(url))
                    _ajaxRequests[url] = new HttpRequest(url);

                var httpRequest = _ajaxRequests[url];

                // The MIME type is taken from the first chunk only; later chunks cannot change it.
                if (httpRequest.MimeType is null)
                    httpRequest.MimeType = mimeType;

                // Data may arrive in several chunks, each appended in arrival order.
                httpRequest.AppendResponseBytes(data);
            }
        }

        /// <summary>
        /// Builds the progress line. With the total known it reads, for example, "Match Page 3 of
        /// 12"; otherwise it names only the current page.
        /// </summary>
        private string GatheringStatusMessage()
        {
            if (this.matchTotalPages > 0)
                return $"Gathering data...  Match Page {this.matchPage} of {this.matchTotalPages}";
            else
                return $"Gathering match/tree data from Match Page {this.matchPage}";
        }

        // Number of pending navigations: the visit queue plus any pending pagination.
        public int NavigationRequestCount => _visitQueue.Count + (_pendingPagination != null ? 1 : 0);

        /// <summary>
        /// Chooses the next URL. For visit items it also sets _currentVisit, clears _visitComplete
        /// and stamps _visitStartTime, which the 303 handling reads. The index queue is read only
        /// when no pagination is pending and the visit queue is empty, so match visits drain before
        /// the next index page. Throws when all three sources are empty.
        /// </summary>
        private string GetNextUrl()
        {
            // Pending pagination takes priority over the visit and index queues
            if (_pendingPagination != null)
            {
                // The pending item is taken and cleared in one step, so it is used exactly once.
                var next = _pendingPagination;
                _pendingPagination = null;
                _currentVisit = next;
                _visitComplete = false;
                _visitStartTime = DateTimeOffset.Now;
                Logging.AppInsightsLogger.LogInfo(Logging.AppInsightsLogger.ServiceArea.Gather, $"GetNextUrl: using pending pagination for {next.matchGuid} (visit queue={_visitQueue.Count})", "GetNextUrl.PendingPagination");
                return next.url;
            }

            if (_visitQueue.Count > 0)
                return GetNextMatchUrl();
            else
                return GetNextIndexUrl();
        }

        // Returns the next visit item from the back of the sorted queue (highest cM first)
        private string GetNextMatchUrl()
        {
            if (_visitQueue.Count > 0)
            {
                // Taking from the end relies on _visitQueue being kept in ascending order, as the
                // binary-search insert in the 303 path preserves. Removing the last element also
                // avoids shifting the list.
                var next = _visitQueue[^1];
                _visitQueue.RemoveAt(_visitQueue.Count - 1);
                _currentVisit = next;
                _visitComplete = false;
                _visitStartTime = DateTimeOffset.Now;
                return next.url;
            }
            // Not reached from GetNextUrl, which checks the count first.
            throw new Exception("No more URLs to visit.");
        }

        // Returns the next URL from the front of the index queue
        private string GetNextIndexUrl()
        {
            if (_indexQueue.Count > 0)
            {
                // Index URLs are served first in, first out; RemoveAt(0) shifts the rest of the
                // list.
                var next = _indexQueue[0];
                _indexQueue.RemoveAt(0);
                _currentVisit = null; // Index URLs have no pre-assigned matchGuid
                return next;
            }
            // Reached when both queues are empty and nothing is pending, so callers must test the
            // counts first.
            throw new Exception("No more URLs to visit.");
        }

        /// <summary>
        /// Raised by ProcessRequestCompleted with the action ProcessUrl returns, but only when that
        /// action is not None.
        /// </summary>
        public event EventHandler<RequestBrowserActionEventArgs> RequestBrowserAction;
        public event EventHandler<OperationStatusEventArgs> StatusChanged;
        public event EventHandler<OperationStatusEventArgs> ManuallyGatheredData;

        /// <summary>
        /// Publishes a readable summary of the active match filter through StatusChanged. Paging
        /// keys and keyless values are dropped. For example,
        /// "?sortBy=RELATIONSHIP&amp;currentPage=2" yields "sortBy=RELATIONSHIP"; with a kit
        /// selected, the first eight characters of the GUID are prefixed in brackets.
        /// </summary>
        private void EmitFilterInfo(string queryString, string dateRange = null)
        {
            var qs = HttpUtility.ParseQueryString(queryString);
            var parts = new List<string>();
            foreach (var key in qs.AllKeys)
            {
                // ParseQueryString files values without a key under a null key, which
                // IsNullOrEmpty skips. A repeated key yields its values joined by commas.
                if (string.IsNullOrEmpty(key) || key.Equals("currentPage", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("itemsPerPage", StringComparison.OrdinalIgnoreCase)) continue;
                parts.Add($"{key}={qs[key]}");
            }
            // An empty query, or one with only paging keys, reads "All Matches".
            var filterInfo = parts.Count > 0 ? string.Join(", ", parts) : "All Matches";

            // An optional date range is appended after a " | " separator.
            if (!string.IsNullOrEmpty(dateRange))
                filterInfo += $" | {dateRange}";

            // Append kit context when a GUID has been captured
            if (_selectedKitGuid.HasValue)
            {
                string guid = _selectedKitGuid.Value.ToString();
                filterInfo = $"[{guid.Substring(0, 8)}] " + filterInfo;
            }

            StatusChanged?.Invoke(this, new OperationStatusEventArgs()
            {
                FilterInfo = filterInfo
            });
        }

        // Convert Ancestry ms cuts to a readable range. Single-day matches collapse to a single date;
        // wider ranges show "MMM d – MMM d" in the machine's local timezone.
        private static string FormatDateRange(long minMs, long maxMs)
        {
            // Days are compared after conversion to local time, so whether two stamps count as one
            // day depends on the machine's timezone. Month names follow the current culture,
            // giving, for example, "Mar 4" or "Mar 4 – Mar 9".
            var minDate = DateTimeOffset.FromUnixTimeMilliseconds(minMs).LocalDateTime;
            var maxDate = DateTimeOffset.FromUnixTimeMilliseconds(maxMs).LocalDateTime;
            if (minDate.Date == maxDate.Date)
                return minDate.ToString("MMM d");
            return $"{minDate:MMM d} – {maxDate:MMM d}";
        }

        // Reads as a cM range top-to-bottom. If the two values are equal,
        // collapse to a single cM value instead of an "X – X" range.
        private static string FormatCmRange(decimal minCM, decimal maxCM)
        {
            // For example, 120.5 and 85 give "120.5 – 85.0 cM", and 42 and 42 give "42.0 cM". N1
            // also inserts the culture's group separator above 999.
            if (minCM == maxCM)
                return $"{minCM:N1} cM";
            return $"{maxCM:N1} – {minCM:N1} cM";
        }

        // Routes a completed API response to the handler for its endpoint.
        private async Task<RequestBrowserActionEventArgs> ProcessUrl(string url, string jsonResponse)
        {
            var result = new RequestBrowserActionEventArgs() { Action = BrowserAction.None };

            // Responses can hold several concatenated JSON documents; keep only the last one.
            try
            {
                // For example, {"a":1}{"b":2} splits into {"a":1 and "b":2}; the loop restores the
                // braces, and the last document, {"b":2}, is kept. A null body makes Split throw;
                // the catch leaves it null, and the handlers receive null.
                string[] chunks = jsonResponse.Split(new string[] { "}{" }, StringSplitOptions.None);
                if (chunks.Length > 1)
                {
                    for (int i = 1; i < chunks.Length; i++)
                    {
                        chunks[i] = "{" + chunks[i];
                        chunks[i - 1] = chunks[i - 1] + "}";
                    }
                    jsonResponse = chunks.Last();
                }
                else
                {
                    // With no "}{" boundary, an object followed by an array keeps the array from
                    // "[" on; otherwise, an array followed by an object keeps the object. The
                    // split point must lie past index 0.
                    int splitAt = jsonResponse.IndexOf("}[", StringComparison.Ordinal);
                    if (splitAt > 0)
                    {
                        jsonResponse = jsonResponse.Substring(splitAt + 1);
                    }
                    else
                    {
                        splitAt = jsonResponse.IndexOf("]{", StringComparison.Ordinal);
                        if (splitAt > 0)
                            jsonResponse = jsonResponse.Substring(splitAt + 1);
                    }
                }
            }
            catch
            {
                // Leave the response as it came
            }

            try
            {
                var uri = new Uri(url);
                // Rebuilt-surface URLs are translated to their legacy form so the path routing
                // below serves both surfaces. url keeps the original, so the kit and samples
                // checks below still see it.
                if (IsNewApiUrl(url))
                {
                    string legacyUrl = TranslateNewApiUrl(url);
                    if (legacyUrl == null)
                    {
                        // HashSet.Add returns false for a shape already seen, so each unmapped
                        // path shape gets one warning, and later hits only an info line.
                        string pathShape = NormalizePathShape(uri.AbsolutePath);
                        if (_unmappedNewApiPaths.Add(pathShape))
                        {
                            Logging.AppInsightsLogger.LogWarning(Logging.AppInsightsLogger.ServiceArea.Gather, "Rebuilt-surface endpoint has no legacy equivalent and is being dropped: " + pathShape, "ProcessUrl.NewApiUnmapped");
                        }
                        else
                        {
                            Logging.AppInsightsLogger.LogInfo(Logging.AppInsightsLogger.ServiceArea.Gather, "Ignoring rebuilt-surface endpoint with no legacy equivalent: " + uri.AbsolutePath, "ProcessUrl.NewApiUnmapped");
                        }
                        return result;
                    }
                    // Set on the first mapped rebuilt-surface URL; while it stays set, the
                    // detection line is not repeated.
                    if (!_newApiSurfaceSeen)
                    {
                        _newApiSurfaceSeen = true;
                        Logging.AppInsightsLogger.LogInfo(Logging.AppInsightsLogger.ServiceArea.Gather, "Ancestry rebuilt matches API detected (/api/dna/matches/...) — routing via the rebuilt surface", "ProcessUrl.NewApiSurfaceDetected");
                    }
                    uri = new Uri(legacyUrl);
                }

                // TruncatePath shapes the path before the substring tests; the query is kept
                // separately for the handlers.
                string path = TruncatePath(uri.AbsolutePath);
                string query = uri.Query;

                if (IsKitBearingPageUrl(url))
                {
                    await CaptureKitGuid(url);
                }

                // These two checks sit outside the else-if chain, so they run in addition to
                // whichever branch below matches.
                if (url.Equals(AncestrySamplesUrl))
                {
                    await HandleListOfKits(uri, jsonResponse);
                }

                if (path.EndsWith("/dnaSubnav/tests"))
                {
                    await HandleDnaSubnavTests(jsonResponse);
                }

                // The chain is first-match by case-sensitive substring, so order matters.
                // "api/relationshipDataCommon" must be tested before "api/relationshipData", which
                // is its prefix, and a path containing both "compare" and "probability" goes to
                // HandleCompare.
                if (path.Contains("bundleresources"))
                {
                    await HandleBundlerResources(uri, jsonResponse);
                }
                else if (path.Contains("parents/list/api/matchList"))
                {
                    if (path.Contains("with"))
                    {
                        await HandleICWList(uri, query, jsonResponse);
                    }
                    else
                    {
                        // NeedRequests fires before the list is parsed. Pending probability work
                        // is processed after the list, and ManuallyGatheredData then reports the
                        // result.
                        await _stateMachine.FireAsync(Trigger.NeedRequests);
                        await HandleMatchList(uri, query, jsonResponse);
                        await ProcessPendingProbability();
                        ManuallyGatheredData?.Invoke(this, new OperationStatusEventArgs()
                        {
                            Message = "Gathered Matches"
                        });
                    }
                }
                else if (path.Contains("tags"))
                {
                    HandleTags(uri, jsonResponse);
                }
                else if (path.EndsWith("samples"))
                {
                    await HandleListOfKits(uri, jsonResponse);
                }
                else if (path.Contains("matches/list"))
                {
                    // As with the main list, NeedRequests fires before the shared-match list is
                    // parsed, and completion is announced afterwards.
                    await _stateMachine.FireAsync(Trigger.NeedRequests);
                    await HandleMatchesList(uri, query, jsonResponse);
                    ManuallyGatheredData?.Invoke(this, new OperationStatusEventArgs()
                    {
                        Message = "Gathered Shared Matches"
                    });
                }
                else if (path.Contains("sharedmigrations"))
                {
                    HandleSharedMigrations(uri, query, jsonResponse);
                }
                else if (path.Contains("api/ethnicityComparison"))
                {
                    await HandleEthnicityComparison(uri, query, jsonResponse);
                }
                else if (path.Contains("api/sharedJourneys"))
                {
                    await HandleSharedJourneys(uri, query, jsonResponse);
                }
                else if (path.Contains("matchesv2/additionalInfo"))
                {
                    HandleAdditionalInfo(uri, query, jsonResponse);
                }
                else if (path.Contains("compare"))
                {
                    await HandleCompare(uri, query, jsonResponse);
                }
                else if (path.Contains("probability"))
                {
                    HandleProbability(uri, query, jsonResponse);
                }
                else if (path.Contains("matchlist/counts"))
                {
                    HandleMatchListCounts(uri, query, jsonResponse);
                }
                else if (query.Contains("pmparentaldata") || path.Contains("/api/matchSharedDna"))
                {
                    HandlecmDetails(uri, query, jsonResponse);
                }
                else if (path.Contains(AncestryClusterResultsPath))
                {
                    await HandleClusterResults(uri, jsonResponse);
                }
                else if (path.Contains(AncestryProfileDataPath))
                {
                    await HandleProfileData(uri, jsonResponse);
                }
                else if (path.Contains("matchProbabilityData"))
                {
                    HandleProbability(uri, query, jsonResponse);
                }
                else if (path.Contains("matchCount"))
                {
                    // Nothing to gather from match counts
                }
                else if (path.Contains("/list/api/treeData"))
                {
                    await HandleTreeData(uri, query, jsonResponse);
                }
                else if (path.Contains("/list/api/commonAncestors/"))
                {
                    await HandleCommonAncestorsList(uri, jsonResponse);
                }
                else if (path.Contains("api/badges"))
                {
                    // Nothing to gather from badges
                }
                else if (path.Contains("api/kinship"))
                {
                    HandleKinship(uri, query, jsonResponse);
                }
                else if (path.Contains("api/relationshipDataCommon"))
                {
                    Logging.AppInsightsLogger.LogInfo(Logging.AppInsightsLogger.ServiceArea.Gather, "Skipping anchor-relative relationshipDataCommon (Shared-Matches context) — not kit-relative", "ProcessUrl.SkipRelationshipDataCommon");
                }
                else if (path.Contains("api/relationshipData"))
                {
                    await HandleRelationshipData(uri, query, jsonResponse);
                }
            }
            catch (Exception ex)
            {
                // Any handler exception is logged with the original URL and swallowed, and the
                // None result is still returned.
                Logging.AppInsightsLogger.LogError(ex, Logging.AppInsightsLogger.ServiceArea.Gather, "Error processing URL: " + url, "ProcessUrl");
            }

            return result;
        }

    }
}
