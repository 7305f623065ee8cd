/*
 * Runs the browser-driven gather as a Stateless state machine and pauses it when the site answers
 * with a challenge. LoggedOut probes the login page until Login; LoggedIn then starts in LoadKits,
 * which opens the dashboard or the match list and moves to Idle. In Idle, Start resets all
 * per-gather state and navigates to the first or saved match page. Navigating then cycles among
 * Browse, Process and WaitingForRequests, and it detours into Holding after rate limiting or into
 * ChallengePaused after a challenge. The states share the index and visit queues, _currentVisit
 * and _visitComplete, _inFlightRequests, the _stopping counter and matchPage, and each state reads
 * these to decide its next trigger.
 */
using AlnoTro.Logging;
using HtmlAgilityPack;
using Stateless;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;

namespace DNAParse.Gather {
    public partial class AncestryProcessor : IBrowserProcessor {
        /// <summary>
        /// Puts the interrupted visit back into _visitQueue so it is retried after the pause. A
        /// match guid is re-queued only when _challengeRequeuedMatches.Add reports it as new, so a
        /// match that keeps triggering challenges is re-queued once per gather (Start clears the
        /// set). Returns whether a visit was re-queued.
        /// </summary>
        private bool RequeueCurrentVisitForPause() {
            var requeued = false;
            if (_currentVisit != null && !string.IsNullOrEmpty(_currentVisit.matchGuid)
                && _challengeRequeuedMatches.Add(_currentVisit.matchGuid)) {
                var visit = _currentVisit;
                // BinarySearch returns either the index of an equal item or the bitwise complement
                // of the insertion point. For example, -3 becomes ~(-3) = 2, so inserting there
                // keeps the queue in the order set by the visit's comparer.
                var i = _visitQueue.BinarySearch(visit);
                if (i < 0) {
                    i = ~i;
                }
                _visitQueue.Insert(i, visit);
                requeued = true;
            }
            // The visit state is cleared even when nothing was re-queued. Otherwise Process would
            // keep waiting on a visit the pause abandoned, and a non-zero in-flight count would
            // block the completion checks and the Browse safety net after resuming.
            _currentVisit = null;
            _visitComplete = false;
            _inFlightRequests = 0;
            return requeued;
        }

        /// <summary>
        /// Records the reason and time of a challenge, re-queues the current visit, logs it and
        /// fires ChallengeDetected. Returns without any state change when CanPauseForChallenge is
        /// false.
        /// </summary>
        private async Task PauseForChallenge(
            AncestryChallengeDetector.Reason reason, string url, int responseCode) {
            if (!CanPauseForChallenge) {
                return;
            }

            _challengeDetected = true;
            _challengeDetectedTime = DateTimeOffset.Now;
            _challengeReason = reason;
            // A cf-mitigated header challenge that comes within HeaderChallengeRepeatWindow of the
            // last header auto-resume is marked to wait for the user. The ChallengePaused timer
            // then will not auto-resume it, so repeated header challenges cannot loop through
            // automatic retries.
            _headerChallengeWaitsForUser = reason == AncestryChallengeDetector.Reason.CfMitigatedHeader
                && _lastHeaderAutoResume.HasValue
                && _challengeDetectedTime - _lastHeaderAutoResume.Value < HeaderChallengeRepeatWindow;

            // Drops the captured request for the refused URL from _ajaxRequests before the visit
            // is re-queued.
            _ajaxRequests.Remove(url);
            var requeued = RequeueCurrentVisitForPause();

            // The log carries only host and path, without the query string. A URL that does not
            // parse as absolute is logged as given.
            var display = url;
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) {
                display = uri.Host + uri.AbsolutePath;
            }
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserAutomation,
                $"Challenge detected ({reason}, HTTP {responseCode}) on {display} — pausing gather"
                + (requeued ? "; current match re-queued" : ""), "ChallengeDetected");

            // Browse, Process and WaitingForRequests each permit ChallengeDetected into
            // ChallengePaused.
            await _stateMachine.FireAsync(Trigger.ChallengeDetected);
        }

        /// <summary>
        /// Classifies a completed browser request and pauses the gather if it is a challenge.
        /// Returns false when pausing is not allowed, detection is disabled or the classifier finds
        /// nothing. Otherwise it returns _challengeDetected, which stays false if PauseForChallenge
        /// returned early.
        /// </summary>
        private async Task<bool> TryPauseForChallengeResponse(BrowserRequestEventArgs args) {
            if (!CanPauseForChallenge || AppInsightsLogger.CaptchaDetectionDisabled) {
                return false;
            }

            var url = args.Url;
            var responseCode = args.ResponseCode;

            // Captured HTML pages carry their body for the classifier.
            string body = null;
            // Only error responses (400 and up) whose captured MIME type mentions html pass a body
            // to the classifier. Complete is called on the capture before its Response is read.
            // Any other response is classified with a null body.
            if (responseCode >= 400 && _ajaxRequests.TryGetValue(url, out var captured)
                && (captured.MimeType?.Contains("html", StringComparison.OrdinalIgnoreCase) ?? false)) {
                captured.Complete();
                body = captured.Response;
            }

            var reason = AncestryChallengeDetector.Classify(
                url, responseCode, args.Headers, body);
            if (reason == AncestryChallengeDetector.Reason.None) {
                // A challenge header on a URL the classifier does not treat as a challenge is
                // logged once per host and path; _ignoredChallengeHeaderPaths suppresses repeats.
                // The gather carries on either way.
                if (AncestryChallengeDetector.HasChallengeHeader(args.Headers)
                    && Uri.TryCreate(url, UriKind.Absolute, out var cfUri)
                    && _ignoredChallengeHeaderPaths.Add(cfUri.Host + cfUri.AbsolutePath)) {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserAutomation,
                        $"cf-mitigated challenge (HTTP {responseCode}) on " +
                        $"{cfUri.Host}{cfUri.AbsolutePath} ignored: not a page the gather " +
                        "uses", "ChallengeHeaderIgnored");
                }
                return false;
            }

            // Count refused profileData pages before pausing.
            if (responseCode >= 400 && IsProfileDataUrl(url)) {
                _profileDataRefusals++;
                _profileDataLastRefusalCode = responseCode;
            }

            await PauseForChallenge(reason, url, responseCode);
            // _challengeDetected, not true, is returned because PauseForChallenge may have
            // declined to pause.
            return _challengeDetected;
        }

        /// <summary>
        /// Configures every state, its handlers and its permitted transitions, and must run before
        /// any trigger is fired. LoggedIn holds LoadKits, Idle and Navigating, so Logout leaves any
        /// of them. Navigating holds Browse, Process, WaitingForRequests, Holding and
        /// ChallengePaused, so Stop from any of them returns to Idle.
        /// </summary>
        private void SetupStateMachine() {
            _stateMachine.Configure(State.Uninitialized)
                .Permit(Trigger.Initialised, State.LoggedOut);

            _stateMachine.Configure(State.LoggedOut)
                .OnEntry(() => {
                    // Entering LoggedOut clears the subnav flag, so it is fetched again after the
                    // next login. It then navigates to the login probe and stamps _lastLoginProbe;
                    // Timer ticks in this state call MaybeReprobeLogin.
                    _dnaSubnavFetched = false;
                    StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = "Logged out, please login..." });
                    RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
                    { Action = BrowserAction.Navigate, Url = BuildLoginProbeUrl() });
                    _lastLoginProbe = DateTimeOffset.Now;
                })
                .OnTrigger<BrowserRequestEventArgs>(Trigger.BrowserRequest, async (args) => { await ProcessLoginRequestCompleted(args); })
                .OnTrigger<BrowserResponseEventArgs>(Trigger.BrowserResponse, async (args) => { await ProcessIdleResonseCompleted(args); })
                .OnTrigger(Trigger.Timer, () => { MaybeReprobeLogin(); })
                .Permit(Trigger.Login, State.LoggedIn);

            // Login lands in LoadKits through the initial transition, after the "Logged in"
            // status.
            _stateMachine.Configure(State.LoggedIn)
                .OnEntry(() => {
                    StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = "Logged in" });
                })
                .InitialTransition(State.LoadKits)
                .Permit(Trigger.Logout, State.LoggedOut);

            _stateMachine.Configure(State.LoadKits)
                .SubstateOf(State.LoggedIn)
                .OnTrigger<BrowserRequestEventArgs>(Trigger.BrowserRequest, async (args) => { await ProcessRequestCompleted(args); })
                .OnTrigger<BrowserResponseEventArgs>(Trigger.BrowserResponse, async (args) => { await ProcessResponse(args); })
                .OnEntry(() => {
                    // LoadedKits is fired from a separate task rather than inline in the entry
                    // action.
                    _ = Task.Run(async () => {
                        await _stateMachine.FireAsync(Trigger.LoadedKits);
                    });
                })
                .OnTrigger(Trigger.LoadedKits, () => {
                    // Without a selected kit, go to the dashboard until the user picks one.
                    var discoveryUrl = AncestryDnaHomeUrl;
                    if (_selectedKitGuid.HasValue) {
                        // The saved filter is kept only while pages are left, so a finished gather
                        // opens the list unfiltered. currentPage is removed so the first list page
                        // loads. For example, "?a=b&currentPage=4" with pages left becomes
                        // a=b&itemsPerPage=50.
                        var query = HttpUtility.ParseQueryString(HasPagesLeft ? _currentFilter ?? "" : "");
                        query.Remove("currentPage");
                        query["itemsPerPage"] = "50";
                        discoveryUrl = BuildMatchListUrl(_selectedKitGuid.Value, query);
                    }

                    RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs {
                        Action = BrowserAction.Navigate,
                        Url = discoveryUrl,
                    });
                })
                .Permit(Trigger.LoadedKits, State.Idle);

            // Idle saves the resume point, reports summaries of the last gather and empties every
            // per-gather queue. This runs on entry from LoadKits and on each Stop.
            _stateMachine.Configure(State.Idle)
                .SubstateOf(State.LoggedIn)
                .OnEntry(() => {
                    // The page reached is written into the saved filter before ResumeStateSaved,
                    // so a saved gather can resume at that page. A gather that reached the last
                    // page takes the page out, so the next gather starts at page 1.
                    if (HasPagesLeft) {
                        // ParseQueryString drops a leading '?', and ToString omits it, so the '?'
                        // is added back. For example, matchPage 7 with "?a=b" is saved as
                        // "?a=b&currentPage=7".
                        var qsi = HttpUtility.ParseQueryString(_currentFilter ?? "");
                        qsi["currentPage"] = matchPage.ToString();
                        _currentFilter = "?" + qsi.ToString();
                    } else if (matchPage > 0) {
                        var qsi = HttpUtility.ParseQueryString(_currentFilter ?? "");
                        qsi.Remove("currentPage");
                        _currentFilter = "?" + qsi.ToString();
                    }
                    ResumeStateSaved?.Invoke(this, EventArgs.Empty);

                    _ajaxRequests.Clear();
                    _matches.Clear();
                    _visitQueue.Clear();
                    _indexQueue.Clear();
                    _currentVisit = null;
                    _pendingPagination = null;
                    _visitComplete = false;
                    _icwSamePageRetries.Clear();
                    _matchListStaleRetries.Clear();
                    // Drop probability pages still queued from the previous gather.
                    while (_pendingProbability.TryDequeue(out _)) { }
                    _queuedProbabilityGuids.Clear();
                    _inFlightRequests = 0;

                    var statusMessage = "Ready!";

                    // The Pro Tools count is cleared after it is reported, so the note is shown
                    // once per gather.
                    if (_proToolsSkippedMatches.Count > 0) {
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserAutomation,
                            $"Gather stopped with {_proToolsSkippedMatches.Count} match(es) whose shared matches could not be gathered (Ancestry Pro Tools 303)",
                            "Gather.ProToolsSkippedSummary");
                        statusMessage = $"Ready! Note: shared matches for {_proToolsSkippedMatches.Count} match(es) could not be gathered " +
                            $"(an Ancestry Pro Tools limitation), so any clustering for this kit may be missing those links.";
                        _proToolsSkippedMatches.Clear();
                    }

                    if (_profileDataRefusals > 0) {
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserAutomation,
                            $"Gather stopped with {_profileDataRefusals} refused profileData (match name) page(s), last HTTP {_profileDataLastRefusalCode}",
                            "Gather.ProfileDataRefusedSummary");
                        // The profileData note is appended to any Pro Tools note, so both can
                        // appear in one status message.
                        statusMessage += $" Note: Ancestry refused the match names for {_profileDataRefusals} page(s) of matches. " +
                            "Those matches are kept with all their DNA data; any already-saved names are unchanged, and missing names fill in on a later gather. Please do not delete matches that show no name.";
                        _profileDataRefusals = 0;
                        _profileDataLastRefusalCode = 0;
                    }

                    StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = statusMessage });
                })
                .OnTrigger<BrowserRequestEventArgs>(Trigger.BrowserRequest, async (args) => { await ProcessRequestCompleted(args); })
                .OnTrigger<BrowserResponseEventArgs>(Trigger.BrowserResponse, async (args) => { await ProcessResponse(args); })
                .OnTrigger<BrowserRequestEventArgs>(Trigger.NavigationStarted, async (args) => {
                    // Navigations in Idle clear captured requests, and CaptureKitGuid reads the
                    // kit from the new URL, so browsing to a kit can select it.
                    _ajaxRequests.Clear();
                    await CaptureKitGuid(args.Url);
                })
                .OnTrigger(Trigger.Start, () => {
                    _stopping = 0;
                    _inFlightRequests = 0;
                    _extraDelay = 0;
                    _last429Time = null;
                    _challengeDetected = false;
                    _challengeRequeuedMatches.Clear();
                    _matchTagState.Clear();
                    _unknownTagLabelLogged = false;
                    while (_tagAnswersAwaitingNames.TryDequeue(out _)) { }
                    _lastHeaderAutoResume = null;
                    _headerChallengeWaitsForUser = false;
                    _profileDataRefusals = 0;
                    _profileDataLastRefusalCode = 0;
                    // matchPage is read before it is zeroed because it may hold the page Idle
                    // saved. A saved page wins over the filter's currentPage, and 1 is the
                    // default. For example, resumePage 4 gives page 4; resumePage 0 with
                    // currentPage=3 in the filter gives 3; neither gives 1.
                    var resumePage = matchPage;
                    matchPage = 0;
                    _hasProTools = null;
                    _matchPageProcessedNoVisits = false;
                    _ajaxRequests.Clear();
                    _indexQueue.Clear();
                    _visitQueue.Clear();
                    _currentVisit = null;
                    _pendingPagination = null;
                    _visitComplete = false;
                    _icwSamePageRetries.Clear();
                    _matchListStaleRetries.Clear();
                    _matches.Clear();

                    var query = HttpUtility.ParseQueryString(_currentFilter ?? "");
                    query["itemsPerPage"] = "50";

                    if (resumePage > 0) {
                        // Resume at the page the gather was saved at.
                        query["currentPage"] = resumePage.ToString();
                    } else if (string.IsNullOrEmpty(query["currentPage"])) {
                        query["currentPage"] = "1";
                    }

                    // matchPage is set from the query actually navigated to. If currentPage does
                    // not parse, matchPage stays 0.
                    if (int.TryParse(query["currentPage"], out var queued)) {
                        matchPage = queued;
                    }

                    // Requires a selected kit: Value on an empty nullable throws
                    // InvalidOperationException.
                    var url = BuildMatchListUrl(_selectedKitGuid.Value, query);
                    RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs {
                        Action = BrowserAction.Navigate,
                        Url = url
                    });
                })
                .Permit(Trigger.Start, State.Navigating);

            // Entering Navigating lands in Browse. So Timeout from WaitingForRequests or Holding,
            // and ChallengeResolved from ChallengePaused, all continue by navigating again.
            _stateMachine.Configure(State.Navigating)
                .SubstateOf(State.LoggedIn)
                .Permit(Trigger.Stop, State.Idle)
                .InitialTransition(State.Browse);

            _stateMachine.Configure(State.Browse)
                .SubstateOf(State.Navigating)
                .OnEntry(async () => {
                    // Safety net: if both queues are empty and we're on page < total,
                    // the queueing that was supposed to feed Browse failed somewhere
                    // upstream. Without this the gather deadlocks silently. Queue the
                    // next page from our own state.
                    if (_indexQueue.Count == 0 && NavigationRequestCount == 0
                        && _isRunning && matchPage > 0 && matchPage < matchTotalPages
                        && _selectedKitGuid.HasValue && _inFlightRequests == 0) {
                        // For example, matchPage 3 of 10 with both queues empty and nothing in
                        // flight queues page 4.
                        var nextUrl = BuildNextMatchPageUrl(matchPage + 1);
                        _indexQueue.Add(nextUrl);
                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserAutomation,
                            $"Browse: safety-net queued page {matchPage + 1} (queues were empty, page {matchPage}/{matchTotalPages}, filter={_currentFilter})",
                            "Browse.SafetyNet");
                    }

                    // Reset before navigating.
                    _matchPageProcessedNoVisits = false;
                    // Browse navigates only when there is queued work. With none, it stays put and
                    // the Process timer decides whether the gather is complete.
                    if ((_indexQueue.Count > 0 || NavigationRequestCount > 0)) {
                        if (_indexQueue.Count == 0 && NavigationRequestCount == 0) {
                            // Nothing to do
                            return;
                        }

                        try {
                            var url = GetNextUrl();
                            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserAutomation,
                                $"Browse: navigating (index={_indexQueue.Count}, visit={_visitQueue.Count}, inflight={_inFlightRequests})", "Browse.Navigate");
                            RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs {
                                Action = BrowserAction.Navigate,
                                Url = url
                            });
                            // Each navigation counts as in flight. _stopping restarts at 0 so
                            // Process counts idle cycles from this navigation. A failure to get or
                            // open the URL is logged and shown, and no counters change.
                            _inFlightRequests++;
                            _stopping = 0;
                        } catch (Exception ex) {
                            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.BrowserAutomation, "Error navigating to next URL", "Browse_OnEntry");
                            StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = $"Error navigating: {ex.Message}" });
                        }
                    }
                })
                .ThenEnter(State.Process)
                .Permit(Trigger.ServerOverload, State.Holding)
                .Permit(Trigger.ChallengeDetected, State.ChallengePaused);

            _stateMachine.Configure(State.Process)
                .SubstateOf(State.Navigating)
                .OnEntry(() => {
                    // _stopping counts Process entries since the last navigation; each Timeout to
                    // Browse that finds nothing to open adds one. _stateEnterTime is the start of
                    // the quiet period the timer measures.
                    _stopping++;
                    _stateEnterTime = DateTimeOffset.Now;
                    StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = GatheringStatusMessage() });
                })
                .OnTrigger(Trigger.Timer, async () => {
                    // Check visit timeout, if visit has been open too long, give up on it
                    if (_currentVisit != null && !_visitComplete) {
                        // A visit open longer than 5 minutes is abandoned without being re-queued,
                        // and the gather returns to Browse.
                        if ((DateTimeOffset.Now - _visitStartTime).TotalMinutes > 5) {
                            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserAutomation,
                                $"Visit timeout: no completion for {_currentVisit.matchGuid} (type={_currentVisit.urlType}) after 5 min", "Process.VisitTimeout");
                            _currentVisit = null;
                            _visitComplete = false;
                            await _stateMachine.FireAsync(Trigger.Timeout);
                            return;
                        }
                    }

                    // The timer acts only after GatherDelayInSeconds + 10 seconds without a
                    // request or response; a delay of 5 gives 15 seconds.
                    if ((DateTimeOffset.Now - _stateEnterTime) > TimeSpan.FromSeconds(GatherDelayInSeconds + 10)) {
                        // Completion needs at least 3 idle Process entries, the last page reached,
                        // a known page total, and nothing queued, pending or in flight.
                        if (_stopping >= 3 && matchPage >= matchTotalPages && matchTotalPages > 0 &&
                            _indexQueue.Count == 0 && _visitQueue.Count == 0 && _pendingPagination == null && _inFlightRequests == 0) {
                            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserAutomation,
                                $"Gather complete: all queues empty for {_stopping} cycles on page {matchPage}/{matchTotalPages}", "Gather.Complete");
                            _isRunning = false;
                            await _stateMachine.FireAsync(Trigger.Stop);
                        } else if (_stopping > MaxExtraDelaySeconds && _indexQueue.Count == 0 && _visitQueue.Count == 0 && _pendingPagination == null && _inFlightRequests == 0) {
                            // Something stalled including index queue.
                            if (matchPage > 0 && matchPage < matchTotalPages) {
                                // Retry current page (3 attempts max)
                                if (_lastRetriedPage == matchPage) {
                                    // Retries are counted per page. For example, page 6 stalling
                                    // four times in a row is re-queued on attempts 1 to 3 and
                                    // stops the gather on attempt 4. A different page restarts the
                                    // count at 1.
                                    _pageRetryCount++;
                                } else {
                                    _lastRetriedPage = matchPage;
                                    _pageRetryCount = 1;
                                }

                                if (_pageRetryCount <= 3) {
                                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserAutomation,
                                        $"Page {matchPage} of {matchTotalPages} timed out (attempt {_pageRetryCount}/3) — re-queuing", "GatherTimeout.Retry");
                                    var retryQuery = HttpUtility.ParseQueryString(_currentFilter ?? "");
                                    retryQuery["currentPage"] = matchPage.ToString();
                                    retryQuery["itemsPerPage"] = "50";
                                    var retryUrl = BuildMatchListUrl(_selectedKitGuid.Value, retryQuery);
                                    _indexQueue.Add(retryUrl);
                                    _stopping = 0;
                                    await _stateMachine.FireAsync(Trigger.Timeout);
                                } else {
                                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserAutomation,
                                        $"Page {matchPage} of {matchTotalPages} failed after 3 retries — stopping gather", "GatherTimeout.GiveUp");
                                    _isRunning = false;
                                    await _stateMachine.FireAsync(Trigger.Stop);
                                }
                            } else {
                                // A stall on page 0, or at or beyond the page total, stops the
                                // gather without retrying.
                                _isRunning = false;
                                await _stateMachine.FireAsync(Trigger.Stop);
                            }
                        } else if (_currentVisit != null) {
                            // We're still waiting for a visit to finish
                            return;
                        } else {
                            // The waiting log is written only after more than LoginReprobeSeconds
                            // idle cycles. Each cycle still goes back to Browse, which may pick up
                            // newly queued work.
                            if (_stopping > LoginReprobeSeconds) {
                                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserAutomation,
                                    $"Stopping counter at {_stopping}, queues: index={_indexQueue.Count} visit={_visitQueue.Count} inflight={_inFlightRequests}, page {matchPage}/{matchTotalPages}", "GatherTimeout.Waiting");
                            }

                            // Wait a bit for queues to get up to speed
                            await _stateMachine.FireAsync(Trigger.Timeout);
                        }
                    }
                }).OnTrigger(Trigger.BrowserRequest, async (BrowserRequestEventArgs args) => {
                    // Every completed request restarts the quiet period, so the timer checks
                    // measure time since the last browser activity.
                    _stateEnterTime = DateTimeOffset.Now;
                    await ProcessRequestCompleted(args);

                    if (_currentVisit != null && _visitComplete) {
                        // Once the request handler marks the visit complete, the visit is cleared
                        // and the handler waits the pace. It returns to Browse only if work
                        // remains; otherwise the timer decides completion. For example, delay 3
                        // and extra 2 give 10 s, so Task.Delay(10000).
                        var pace = 5 + GatherDelayInSeconds + _extraDelay;
                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserAutomation,
                            $"Process→Browse: visit complete, pacing {pace}s (index={_indexQueue.Count}, visit={_visitQueue.Count})", "Process.CompletionTransition");
                        _currentVisit = null;
                        _visitComplete = false;
                        _stateEnterTime = DateTimeOffset.Now;
                        await Task.Delay(pace * 1000);
                        if (_indexQueue.Count > 0 || _visitQueue.Count > 0 || _pendingPagination != null) {
                            await _stateMachine.FireAsync(Trigger.Timeout);
                        }
                    }
                }).OnTrigger(Trigger.BrowserResponse, async (BrowserResponseEventArgs args) => {
                    // Same completion and pacing as for requests, applied to completed responses.
                    _stateEnterTime = DateTimeOffset.Now;
                    await ProcessResponse(args);

                    if (_currentVisit != null && _visitComplete) {
                        var pace = 5 + GatherDelayInSeconds + _extraDelay;
                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserAutomation,
                            $"Process→Browse: visit complete, pacing {pace}s (index={_indexQueue.Count}, visit={_visitQueue.Count})", "Process.CompletionTransition");
                        _currentVisit = null;
                        _visitComplete = false;
                        _stateEnterTime = DateTimeOffset.Now;
                        await Task.Delay(pace * 1000);
                        if (_indexQueue.Count > 0 || _visitQueue.Count > 0 || _pendingPagination != null) {
                            await _stateMachine.FireAsync(Trigger.Timeout);
                        }
                    }
                }).OnTrigger(Trigger.NavigationEnded, async (BrowserRequestEventArgs args) => { await Task.Delay(0); })
                .Permit(Trigger.Timeout, State.Browse)
                .Permit(Trigger.NeedRequests, State.WaitingForRequests)
                .Permit(Trigger.ServerOverload, State.Holding)
                .Permit(Trigger.ChallengeDetected, State.ChallengePaused);

            _stateMachine.Configure(State.WaitingForRequests)
                .SubstateOf(State.Navigating)
                .OnEntry(() => {
                    _stateEnterTime = DateTimeOffset.Now;
                    StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = GatheringStatusMessage() });
                })
                .OnTrigger(Trigger.Timer, async () => {
                    // The wait does not count down while a match list is being processed or is
                    // still pending.
                    if (_processingMatchList || _matchListPending > 0) {
                        return;
                    }

                    // A match page that queued no visits needs only the base delay.
                    var targetSeconds = _matchPageProcessedNoVisits
                        ? Math.Max(1, GatherDelayInSeconds)
                        : 5 + GatherDelayInSeconds + _extraDelay;

                    var waited = DateTimeOffset.Now - _stateEnterTime;
                    if (waited > TimeSpan.FromSeconds(targetSeconds)) {
                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserAutomation,
                            $"WaitingForRequests→Browse: waited {waited.TotalSeconds:N1}s (target={targetSeconds}s, fastPath={_matchPageProcessedNoVisits})", "WaitingForRequests.Timeout");
                        await _stateMachine.FireAsync(Trigger.Timeout);
                    }
                })
                .OnTrigger(Trigger.NeedRequests, () => { })
                .OnTrigger(Trigger.BrowserRequest, async (BrowserRequestEventArgs args) => { await ProcessRequestCompleted(args); })
                .OnTrigger(Trigger.BrowserResponse, async (BrowserResponseEventArgs args) => { await ProcessResponse(args); })
                .Permit(Trigger.ServerOverload, State.Holding)
                .Permit(Trigger.ChallengeDetected, State.ChallengePaused)
                .Permit(Trigger.Timeout, State.Navigating);

            _stateMachine.Configure(State.Holding)
                .SubstateOf(State.Navigating)
                .OnEntry(() => {
                    // Holding starts from _retryAfterSeconds, and the timer below reads _holdUntil
                    // to end it.
                    EnterHoldingState(_retryAfterSeconds);
                })
                .OnExit(() => {
                    // Leaving Holding by any route clears the hold banner.
                    StatusChanged?.Invoke(this, new OperationStatusEventArgs { HoldMessage = "" });
                })
                .OnTrigger(Trigger.Timer, async () => {
                    // When the hold has run out, _retryAfterSeconds is reset and the gather
                    // re-enters Navigating. Until then the hold banner shows the remaining time as
                    // minutes and seconds.
                    var remaining = _holdUntil - DateTimeOffset.Now;
                    if (remaining <= TimeSpan.Zero) {
                        _retryAfterSeconds = 0;
                        await _stateMachine.FireAsync(Trigger.Timeout);
                    } else {
                        StatusChanged?.Invoke(this, new OperationStatusEventArgs {
                            HoldMessage = $"Rate limited — holding for {remaining:mm\\:ss} (until {_holdUntil:HH:mm})"
                        });
                    }
                })
                .Permit(Trigger.Timeout, State.Navigating);

            _stateMachine.Configure(State.ChallengePaused)
                .SubstateOf(State.Navigating)
                .OnEntry(() => {
                    // The banner and log wording depend on whether the challenge is the security
                    // page.
                    var banner = _challengeIsSecurityPage ? SecurityPageMessage : ChallengePausedMessage;
                    StatusChanged?.Invoke(this, new OperationStatusEventArgs {
                        Message = banner,
                        HoldMessage = banner
                    });
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserAutomation,
                        _challengeIsSecurityPage ? "\"Enhance your security\" page — gathering paused" : "CAPTCHA/Challenge detected — gathering paused", "ChallengePaused");
                })
                .OnExit(() => {
                    // Leaving the pause by either ChallengeResolved or Stop clears the challenge
                    // flags and the hold banner.
                    _challengeDetected = false;
                    _challengeIsSecurityPage = false;
                    StatusChanged?.Invoke(this, new OperationStatusEventArgs { HoldMessage = "" });
                })
                .OnTrigger(Trigger.Timer, async () => {
                    // Auto-resume after a challenge-platform refusal or an unresolved challenge header.
                    if (_challengeReason == AncestryChallengeDetector.Reason.ChallengePlatformRefusal
                        && DateTimeOffset.Now - _challengeDetectedTime >= ChallengePlatformRetryAfter) {
                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserAutomation,
                            $"No challenge followed a challenge-platform refusal within {ChallengePlatformRetryAfter.TotalSeconds:N0}s — resuming gather",
                            "ChallengeAutoResume");
                        await _stateMachine.FireAsync(Trigger.ChallengeResolved);
                        return;
                    }

                    if (_challengeReason == AncestryChallengeDetector.Reason.CfMitigatedHeader
                        && !_headerChallengeWaitsForUser
                        && DateTimeOffset.Now - _challengeDetectedTime >= ChallengePlatformRetryAfter) {
                        _lastHeaderAutoResume = DateTimeOffset.Now;
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserAutomation,
                            $"Challenge header not resolved within {ChallengePlatformRetryAfter.TotalSeconds:N0}s — resuming gather to try again",
                            "ChallengeAutoResume");
                        await _stateMachine.FireAsync(Trigger.ChallengeResolved);
                        return;
                    }

                    // While still paused, each tick shows the banner again.
                    var banner = _challengeIsSecurityPage ? SecurityPageMessage : ChallengePausedMessage;
                    StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = banner });
                })
                .OnTrigger(Trigger.BrowserRequest, async (BrowserRequestEventArgs args) => {
                    // Requests here are not processed as data; they only show whether the
                    // challenge was cleared. A success counts only if it is 2xx, comes at least 5
                    // s after detection, is an ancestry API URL that is discoveryui or a new API
                    // URL, and, for the security page, only after _leftSecurityPage is set.
                    if (args.ResponseCode >= 200 && args.ResponseCode < 300 &&
                        !(_challengeIsSecurityPage && !_leftSecurityPage)) {
                        if ((DateTimeOffset.Now - _challengeDetectedTime).TotalSeconds >= 5 &&
                            args.Url.Contains("ancestry") && args.Url.Contains("api")) {
                            if (args.Url.Contains("discoveryui") || IsNewApiUrl(args.Url)) {
                                _challengeDetected = false;
                                StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = "Challenge resolved — resuming gather" });
                                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserAutomation,
                                    "Challenge resolved — resuming gather", "ChallengeResolved");
                                await _stateMachine.FireAsync(Trigger.ChallengeResolved);
                            }
                        }
                    }
                })
                .OnTrigger(Trigger.BrowserResponse, async (BrowserResponseEventArgs args) => { await ProcessResponse(args); })
                .Permit(Trigger.ChallengeResolved, State.Navigating)
                .Permit(Trigger.Stop, State.Idle);
        }
    }
}
