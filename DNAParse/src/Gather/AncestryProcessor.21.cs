/*
 * Runs the gather workflow for a DNA-match site as a hierarchical state machine. Host browser
 * events (navigation started, request completed, response bytes) become triggers, and the current
 * state decides whether each one goes to login detection, kit capture or match processing. The
 * flow runs Uninitialized → LoggedOut → LoggedIn/LoadKits → Idle. Start then enters Navigating:
 * Browse pulls the next URL from the queues and asks the host to navigate, and Process waits for
 * that visit to finish. WaitingForRequests, Holding and ChallengePaused pause for late requests, a
 * rate limit or a challenge the user must solve. The Idle entry and the Start trigger reset the
 * shared queues, page counters, filter and _stopping counter; Initialise must run first because it
 * fires the trigger that leaves Uninitialized.
 */
using DatabaseCore;
using AlnoTro.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Reactive.Concurrency;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using DNAParse.State;
using HtmlAgilityPack;
using Newtonsoft.Json;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        /// <summary>
        /// Signal underlying framework that a Navigation was started.
        /// </summary>
        /// <param name="args"></param>
        public async void OnNavigationStarted(BrowserRequestEventArgs args)
        {
            // Of the states configured below, only Idle handles NavigationStarted, where it clears
            // recorded AJAX requests and captures the kit GUID from the new URL.
            await _stateMachine.FireAsync(Trigger.NavigationStarted, args);
        }

        /// <summary>
        /// Signal underlying framework that a Navigation was completed.
        /// </summary>
        /// <param name="args"></param>
        public async void OnNavigationCompleted(BrowserRequestEventArgs args)
        {
        }

        /// Initialises the required state variables and objects in preparation for a new set of request-processes
        private void SetupStateMachine()
        {
            // State: Uninitialized
            _stateMachine.Configure(State.Uninitialized)
                .Permit(Trigger.Initialised, State.LoggedOut);

            // State: LoggedOut
            // The user must log in.
            _stateMachine.Configure(State.LoggedOut)
                .OnEntry(() =>
                {
                    // Resetting this flag on every logout means the DNA sub-navigation is fetched
                    // again after the next login.
                    _dnaSubnavFetched = false;
                    var msg = "Logged out, please login...";
                    StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = msg });

                    // Probe the login state straight away.
                    RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
                    {
                        Action = BrowserAction.Navigate,
                        Url = BuildLoginProbeUrl()
                    });
                    // Records when the probe was sent; the Timer handler of this state calls
                    // MaybeReprobeLogin while the user stays logged out.
                    _lastLoginProbe = DateTimeOffset.Now;
                })
                .OnTrigger<BrowserRequestEventArgs>(Trigger.BrowserRequest,
                    async (BrowserRequestEventArgs args) =>
                    {
                        // While logged out, completed requests only feed login detection;
                        // ProcessLoginRequestCompleted fires Login when an authenticated API URL
                        // answers successfully, which moves to LoggedIn and then to LoadKits.
                        await ProcessLoginRequestCompleted(args);
                    })
                .OnTrigger<BrowserResponseEventArgs>(Trigger.BrowserResponse,
                    async (BrowserResponseEventArgs args) =>
                    {
                        // Responses received while logged out are only checked for a kit-bearing
                        // URL so the kit GUID can be captured before login is confirmed.
                        await ProcessIdleResonseCompleted(args);
                    })
                .OnTrigger(Trigger.Timer, () =>
                {
                    // Periodically re-probe while logged out.
                    MaybeReprobeLogin();
                })
                .Permit(Trigger.Login, State.LoggedIn);

            // State: LoggedIn
            _stateMachine.Configure(State.LoggedIn)
                .OnEntry(() =>
                {
                    // LoggedIn has LoadKits as its initial transition, so entering it always
                    // continues straight into LoadKits.
                    StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = "Logged in" });
                })
                .InitialTransition(State.LoadKits)
                .Permit(Trigger.Logout, State.LoggedOut);

            // State: LoadKits
            _stateMachine.Configure(State.LoadKits)
                .SubstateOf(State.LoggedIn)
                .OnTrigger<BrowserRequestEventArgs>(Trigger.BrowserRequest,
                    async (BrowserRequestEventArgs args) =>
                    {
                        // LoadKits, Idle, Process and WaitingForRequests all route completed
                        // requests and responses to the same ProcessRequestCompleted and
                        // ProcessResponse pair.
                        await ProcessRequestCompleted(args);
                    })
                .OnTrigger<BrowserResponseEventArgs>(Trigger.BrowserResponse,
                    async (BrowserResponseEventArgs args) =>
                    {
                        await ProcessResponse(args);
                    })
                .OnEntry(() =>
                {

                    // Fires LoadedKits from a separate task instead of inside the entry action, so
                    // the trigger is processed after this entry action has returned.
                    Task.Run(async () =>
                    {
                        await _stateMachine.FireAsync(Trigger.LoadedKits);

                    });
                })
                .OnTrigger(Trigger.LoadedKits, () =>
                {
                    // Go straight to the match list of the selected kit;
                    // fall back to the DNA home page if no kit is known.
                    var url = _selectedKitGuid.HasValue
                        ? $"{AncestryBaseUrl}/dna/matches/{_selectedKitGuid.Value}/list?itemsPerPage=50"
                        : AncestryDnaHomeUrl;
                    // LoadedKits both runs this navigation and is permitted to move to Idle. With
                    // a selected kit the browser opens page one of its match list at 50 per page;
                    // with no kit it opens the DNA home page.
                    RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
                    {
                        Action = BrowserAction.Navigate,
                        Url = url,
                    });
                })
                .Permit(Trigger.LoadedKits, State.Idle);

            // State: Idle
            _stateMachine.Configure(State.Idle)
                .SubstateOf(State.LoggedIn)
                .OnEntry(() =>
                {
                    // Keep the current page in the filter so a later start resumes from it
                    if (matchPage > 0 && matchPage < matchTotalPages)
                    {
                        // Example: with filter "currentPage=3&itemsPerPage=50" and the run stopped
                        // on page 7 of 20, currentPage becomes 7, so the next Start resumes at
                        // page 7.
                        var filterParams = HttpUtility.ParseQueryString(_currentFilter ?? "");
                        filterParams["currentPage"] = matchPage.ToString();
                        _currentFilter = "?" + filterParams.ToString();
                    }
                    else if (matchTotalPages > 0 && matchPage >= matchTotalPages)
                    {
                        // The last page was reached: the page comes out of the filter, so the
                        // next start begins at page 1.
                        var filterParams = HttpUtility.ParseQueryString(_currentFilter ?? "");
                        // Example: on page 20 of 20, currentPage is removed; the Start trigger
                        // then defaults it to "1".
                        filterParams.Remove("currentPage");
                        _currentFilter = "?" + filterParams.ToString();
                    }

                    // Raised after the filter is updated, so whatever is saved includes the page
                    // reached. Page 0 (never started) leaves the filter unchanged.
                    ResumeStateSaved?.Invoke(this, EventArgs.Empty);
                    // Clears every per-run queue and marker so that a later Start, and any browser
                    // traffic seen while idle, does not act on a visit or page left over from the
                    // stopped run.
                    _ajaxRequests.Clear();
                    _matches.Clear();
                    _visitQueue.Clear();
                    _indexQueue.Clear();
                    _currentVisit = null;
                    _pendingPagination = null;
                    _visitComplete = false;
                    _icwSamePageRetries.Clear();
                    _matchListStaleRetries.Clear();
                    // A concurrent queue has no Clear call here, so it is emptied by dequeuing
                    // until TryDequeue returns false.
                    while (_pendingProbability.TryDequeue(out _)) { }
                    _queuedProbabilityGuids.Clear();
                    _inFlightRequests = 0;
                    var readyMsg = "Ready!";
                    if (_proToolsSkippedMatches.Count > 0)
                    {
                        // The Pro Tools summary is logged and shown once per stop, then the set is
                        // cleared, so the next stop reports only matches skipped during its own
                        // run.
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.GATHER,
                            $"Gather stopped with {_proToolsSkippedMatches.Count} match(es) whose shared " +
                            $"matches could not be gathered (Ancestry Pro Tools 303)",
                            "Gather.ProToolsSkippedSummary");
                        readyMsg = $"Ready! Note: shared matches for {_proToolsSkippedMatches.Count} match(es) could not be gathered " +
                                   $"(an Ancestry Pro Tools limitation), so any clustering for this kit may be missing those links.";
                        _proToolsSkippedMatches.Clear();
                    }
                    // The user sees "Ready!" alone, or "Ready!" followed by the skipped-match note
                    // when the Pro Tools set was not empty.
                    StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = readyMsg });
                })
                .OnTrigger<BrowserRequestEventArgs>(Trigger.BrowserRequest,
                    async (BrowserRequestEventArgs args) =>
                    {
                        // In Idle the processor still handles requests and responses, so pages the
                        // user opens by hand are processed as well.
                        await ProcessRequestCompleted(args);
                    })
                .OnTrigger<BrowserResponseEventArgs>(Trigger.BrowserResponse,
                    async (BrowserResponseEventArgs args) =>
                    {
                        await ProcessResponse(args);
                    })
                .OnTrigger<BrowserRequestEventArgs>(Trigger.NavigationStarted,
                    async (BrowserRequestEventArgs args) =>
                    {
                        // Drops AJAX requests recorded for the previous page before the kit GUID
                        // is read from the URL being opened.
                        _ajaxRequests.Clear();
                        await CaptureKitGuid(args.Url);
                        return;
                    })
                // Start: navigate to the first match-list page for the current filter.
                .OnTrigger(Trigger.Start, () =>
                {
                    // Resets the pacing, rate-limit, page and retry state of the previous run.
                    // _hasProTools is set back to unknown (null) so it is determined again during
                    // this run.
                    _stopping = 0;
                    _inFlightRequests = 0;
                    _extraDelay = 0;
                    _last429Time = null;
                    matchPage = 0;
                    matchTotalPages = 0;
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

                    // Parse the current filter
                    var pc = HttpUtility.ParseQueryString(_currentFilter ?? "");
                    // Example: an empty filter becomes itemsPerPage=50&currentPage=1 and matchPage
                    // is 1. A saved filter with currentPage=7 keeps 7, and matchPage becomes 7.
                    pc["itemsPerPage"] = "50"; // always 50, even after pagination updates
                    if (string.IsNullOrEmpty(pc["currentPage"])) pc["currentPage"] = "1";


                    // If currentPage is not a number, matchPage keeps the 0 set above, but the URL
                    // is still built with the unparsed value.
                    if (pc["currentPage"] is string pageStart1 && int.TryParse(pageStart1, out int pageNumber1))
                        matchPage = pageNumber1;

                    // _selectedKitGuid.Value assumes a kit is selected; the Start method below
                    // only fires this trigger after checking that _selectedKitGuid is not null.
                    var url = BuildMatchListUrl(_selectedKitGuid.Value, pc);
                    RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
                    {
                        Action = BrowserAction.Navigate,
                        Url = url,
                    });
                })
                .Permit(Trigger.Start, State.Navigating);

            // State: Navigating
            _stateMachine.Configure(State.Navigating)
                .SubstateOf(State.LoggedIn)
                .Permit(Trigger.Stop, State.Idle)
                .InitialTransition(State.Browse);

            // State: Browse
            // Process outstanding DNA match requests, one at a time
            _stateMachine.Configure(State.Browse)
                .SubstateOf(State.Navigating)
                .OnEntry(() =>
                {
                    // Safety net: if nothing is queued, nothing is in flight and the run is
                    // mid-list, the next page is queued so the gather cannot stall between pages.
                    // Example: on page 4 of 10 with empty queues, page 5 is queued.
                    if (_indexQueue.Count == 0 && NavigationRequestCount == 0
                        && _isRunning && matchPage > 0 && matchPage < matchTotalPages
                        && _selectedKitGuid != null && _inFlightRequests == 0)
                    {
                        // matchPage is not advanced here; it is only read to build the URL of the
                        // page that follows.
                        var nextPage = matchPage + 1;
                        var nextUrl = BuildNextMatchPageUrl(nextPage);
                        _indexQueue.Add(nextUrl);
                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.GATHER,
                            $"Browse: safety-net queued page {nextPage} (queues were empty, page {matchPage}/{matchTotalPages}, " +
                            $"filter={_currentFilter})", "Browse.SafetyNet");
                    }
                    // Cleared on each Browse entry so that the WaitingForRequests fast path
                    // applies only when the match page reached after this navigation produced no
                    // visits.
                    _matchPageProcessedNoVisits = false;
                    if (_indexQueue.Count > 0 || NavigationRequestCount > 0)
                    {
                        if (_indexQueue.Count == 0 && NavigationRequestCount == 0)
                            return; // nothing to navigate to
                        try
                        {
                            // GetNextUrl chooses among the index queue and pending navigation
                            // requests. The navigation is only requested here; completion arrives
                            // later as BrowserRequest and BrowserResponse triggers in Process.
                            var url = GetNextUrl();
                            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.GATHER,
                                $"Browse: navigating (index={_indexQueue.Count}, visit={_visitQueue.Count}, inflight={_inFlightRequests})", "Browse.Navigate");
                            RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
                            {
                                Action = BrowserAction.Navigate,
                                Url = url
                            });
                            // Counts the navigation as in flight; the completion, safety-net and
                            // stuck-page checks all need _inFlightRequests to be 0 before they
                            // act.
                            _inFlightRequests++;
                            // Set to 0 after a real navigation, so the Process entry that follows
                            // raises _stopping to 1. Each further Browse pass with nothing to
                            // navigate adds one more.
                            _stopping = 0;
                        }
                        catch (Exception ex)
                        {
                            // Navigation errors are logged and shown but not rethrown; the initial
                            // transition still moves the machine into Process, whose Timer later
                            // returns it to Browse.
                            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.GATHER, "Error navigating to next URL", "Browse_OnEntry");
                            StatusChanged?.Invoke(this,
                                new OperationStatusEventArgs { Message = $"Error navigating: {ex.Message}" });
                        }
                    }
                })
                .InitialTransition(State.Process)
                .Permit(Trigger.ServerOverload, State.Holding)
                .Permit(Trigger.ChallengeDetected, State.ChallengePaused);

            // State: Process
            // The browser has been sent to a match page
            // It starts from OnEntry, and is completed by a browser request completed, which itself calls CompleteVisit
            _stateMachine.Configure(State.Process)
                .SubstateOf(State.Navigating)
                .OnEntry(() =>
                {
                    // _stopping counts Process entries since the last real navigation; the Timer
                    // handler uses it to detect the end of the gather or a stuck page.
                    _stopping++;
                    // Starts the no-progress window that the Timer compares against
                    // GatherDelayInSeconds + 10 seconds.
                    _stateEnterTime = DateTimeOffset.Now;
                    StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = GatheringStatusMessage() });
                })
                .OnTrigger(Trigger.Timer, async () =>
                {
                    // Visit timeout — if a single visit has been active for > 5 minutes without completing,
                    // force-complete it so the gather can continue.
                    if (_currentVisit != null && !_visitComplete)
                    {
                        // Measured from _visitStartTime rather than _stateEnterTime, so request
                        // traffic that keeps refreshing _stateEnterTime cannot hold a stalled
                        // visit open past 5 minutes.
                        var elapsed = DateTimeOffset.Now - _visitStartTime;
                        if (elapsed.TotalMinutes > 5)
                        {
                            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.GATHER,
                                $"Visit timeout: no completion for {_currentVisit.matchGuid} (type={_currentVisit.urlType}) after 5 min",
                                "Process.VisitTimeout");
                            // The stalled visit is discarded without completion and the Timeout
                            // trigger returns the machine to Browse, which moves on to the next
                            // queued URL.
                            _currentVisit = null;
                            _visitComplete = false;
                            await _stateMachine.FireAsync(Trigger.Timeout);
                            return;
                        }
                    }
                    // If the gather delay plus 10 seconds pass with Process still active,
                    // force the state machine back to Browse so it can navigate to the next match
                    if (DateTimeOffset.Now - _stateEnterTime > TimeSpan.FromSeconds(GatherDelayInSeconds + 10))
                    {
                        // Fully complete when all queues are empty for 3 consecutive cycles on the last page.
                        if (_stopping >= 3 && matchPage >= matchTotalPages && matchTotalPages > 0 &&
                            _indexQueue.Count == 0 && _visitQueue.Count == 0 && _pendingPagination == null && _inFlightRequests == 0)
                        {
                            // Reached when, after the window passed, _stopping is at least 3 (two
                            // empty Browse passes after the last navigation) on the last page,
                            // with every queue, pending pagination and in-flight count empty; this
                            // is the normal end of a gather.
                            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.GATHER,
                                $"Gather complete: all queues empty for {_stopping} cycles on page {matchPage}/{matchTotalPages}", "Gather.Complete");
                            _isRunning = false;
                            await _stateMachine.FireAsync(Trigger.Stop);
                        }
                        else if (_stopping > 30 && _indexQueue.Count == 0 && _visitQueue.Count == 0 && _pendingPagination == null && _inFlightRequests == 0)
                        {
                            // 30 consecutive cycles with idle queues AND no in-flight requests — page is stuck.
                            // Re-queue the current page so the gather can continue from where it left off.
                            // 3 retry attempts before giving up entirely.
                            if (matchPage > 0 && matchPage < matchTotalPages)
                            {
                                // Retries are counted per page: returning to the same page adds
                                // one, and a different page restarts the count at 1. Example: page
                                // 8 stuck three times is re-queued three times, and the fourth
                                // stall stops the gather.
                                if (_lastRetriedPage == matchPage) _pageRetryCount++;
                                else { _lastRetriedPage = matchPage; _pageRetryCount = 1; }

                                if (_pageRetryCount <= 3)
                                {
                                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.GATHER,
                                        $"Page {matchPage} of {matchTotalPages} timed out (attempt {_pageRetryCount}/3) — re-queuing",
                                        "GatherTimeout.Retry");
                                    // Rebuild the current page URL
                                    var pc = HttpUtility.ParseQueryString(_currentFilter ?? "");
                                    pc["currentPage"] = matchPage.ToString();
                                    pc["itemsPerPage"] = "50";
                                    // Rebuilds the current page instead of the next one, so visits
                                    // that page did not finish are found again.
                                    var url = BuildMatchListUrl(_selectedKitGuid.Value, pc);
                                    _indexQueue.Add(url);
                                    // Reset so the re-queued page gets a fresh 30-cycle allowance
                                    // before it counts as stuck again.
                                    _stopping = 0;
                                    await _stateMachine.FireAsync(Trigger.Timeout);
                                }
                                else
                                {
                                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.GATHER,
                                        $"Page {matchPage} of {matchTotalPages} failed after 3 retries — stopping gather",
                                        "GatherTimeout.GiveUp");
                                    _isRunning = false;
                                    await _stateMachine.FireAsync(Trigger.Stop);
                                }
                            }
                            else
                            {
                                // With no page to re-queue (matchPage 0, or at or past the last
                                // page), an idle-but-unfinished run is stopped.
                                _isRunning = false;
                                await _stateMachine.FireAsync(Trigger.Stop);
                            }
                        }
                        else
                        {
                            // If CompleteVisit is still running, don't interrupt it.
                            if (_currentVisit != null)
                                return;

                            // If the stopping counter gets high, log queue status
                            if (_stopping > 20)
                            {
                                // Logged only above 20 cycles, so routine waits do not flood
                                // telemetry while a slow page is still watched before the 30-cycle
                                // limit.
                                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.GATHER,
                                    $"Stopping counter at {_stopping}, queues: index={_indexQueue.Count} visit={_visitQueue.Count} inflight={_inFlightRequests}, page {matchPage}/{matchTotalPages}",
                                    "GatherTimeout.Waiting");
                            }
                            // Sends the machine back through Browse, which either navigates to
                            // queued work or re-enters Process and raises _stopping by one.
                            await _stateMachine.FireAsync(Trigger.Timeout);
                        }
                    }
                })
                .OnTrigger(Trigger.BrowserRequest, async (BrowserRequestEventArgs args) =>
                {
                    // Every completed request restarts the no-progress window, so the Timer only
                    // steps in when traffic stops.
                    _stateEnterTime = DateTimeOffset.Now;
                    await ProcessRequestCompleted(args);

                    // If the visit completed while handling this request, pace and go back to Browse.
                    if (_currentVisit != null && _visitComplete)
                    {
                        // The value is in seconds: 5 + GatherDelayInSeconds + _extraDelay.
                        // Example: a delay of 3 and an extra delay of 2 give 10, which becomes
                        // Task.Delay(10000) below.
                        var delayMs = 5 + GatherDelayInSeconds + _extraDelay;
                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.GATHER,
                            $"Process→Browse: visit complete, pacing {delayMs}s (index={_indexQueue.Count}, visit={_visitQueue.Count})", "Process.CompletionTransition");
                        // The visit markers are cleared before the pause, so a Timer tick during
                        // the delay sees no visit in progress.
                        _currentVisit = null;
                        _visitComplete = false;
                        _stateEnterTime = DateTimeOffset.Now;
                        await Task.Delay(delayMs * 1000);
                        // With no work left the machine stays in Process, and the Timer handler
                        // decides between finishing, retrying the page or stepping back to Browse.
                        if (_indexQueue.Count > 0 || _visitQueue.Count > 0 || _pendingPagination != null)
                            await _stateMachine.FireAsync(Trigger.Timeout);
                    }
                })
                .OnTrigger(Trigger.BrowserResponse, async (BrowserResponseEventArgs args) =>
                {
                    // Responses restart the no-progress window in the same way as completed
                    // requests.
                    _stateEnterTime = DateTimeOffset.Now;
                    await ProcessResponse(args);

                    // If the visit completed while handling this response, pace and go back to Browse.
                    if (_currentVisit != null && _visitComplete)
                    {
                        // Same pacing as the request path, so a visit pauses the same amount
                        // whether a request or a response completed it.
                        var delayMs = 5 + GatherDelayInSeconds + _extraDelay;
                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.GATHER,
                            $"Process→Browse: visit complete, pacing {delayMs}s (index={_indexQueue.Count}, visit={_visitQueue.Count})", "Process.CompletionTransition");
                        _currentVisit = null;
                        _visitComplete = false;
                        _stateEnterTime = DateTimeOffset.Now;
                        await Task.Delay(delayMs * 1000);
                        if (_indexQueue.Count > 0 || _visitQueue.Count > 0 || _pendingPagination != null)
                            await _stateMachine.FireAsync(Trigger.Timeout);
                    }
                })
                .OnTrigger(Trigger.NavigationEnded, async (BrowserRequestEventArgs args) =>
                {
                    // Handled so that NavigationEnded has no effect while a visit is in progress.
                    return; // intentionally ignored
                })
                .Permit(Trigger.Timeout, State.Browse)
                .Permit(Trigger.NeedRequests, State.WaitingForRequests)
                .Permit(Trigger.ServerOverload, State.Holding)
                .Permit(Trigger.ChallengeDetected, State.ChallengePaused);

            // State: WaitingForRequests
            // Something has triggered the host code to run queries
            // We respond to them when they come in, and after a delay
            // assume that they are all in
            _stateMachine.Configure(State.WaitingForRequests)
                .SubstateOf(State.Navigating)
                .OnEntry(() =>
                {
                    // Restarts the wait window that the Timer handler measures for this state.
                    _stateEnterTime = DateTimeOffset.Now;
                    StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = GatheringStatusMessage() });
                })
                .OnTrigger(Trigger.Timer, async () =>
                {
                    // Skip timeout while match list is being discovered (any page)
                    if (_processingMatchList || _matchListPending > 0)
                        return;
                    // Fast path — the match page produced no visits, nothing to wait for.
                    // Otherwise use the default pacing (5s + GatherDelayInSeconds + extra delay).
                    var waitSeconds = _matchPageProcessedNoVisits
                        ? Math.Max(1, GatherDelayInSeconds)
                        : 5 + GatherDelayInSeconds + _extraDelay;
                    // Example: a gather delay of 0 gives the fast path Math.Max(1, 0) = 1 second;
                    // otherwise a delay of 3 and an extra delay of 2 give 10 seconds.
                    var elapsed = DateTimeOffset.Now - _stateEnterTime;
                    if (elapsed > TimeSpan.FromSeconds(waitSeconds))
                    {
                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.GATHER,
                            $"WaitingForRequests→Browse: waited {elapsed.TotalSeconds:N1}s (target={waitSeconds}s, fastPath={_matchPageProcessedNoVisits})",
                            "WaitingForRequests.Timeout");
                        // Timeout moves to Navigating, not Browse directly; the initial
                        // transitions of Navigating then lead through Browse to Process.
                        await _stateMachine.FireAsync(Trigger.Timeout);
                    }
                })
                .OnTrigger(Trigger.NeedRequests, () =>
                {
                    // A repeated NeedRequests while already waiting is ignored, so it does not
                    // restart the wait window set at entry.
                    return;
                })
                .OnTrigger(Trigger.BrowserRequest, async (BrowserRequestEventArgs args) =>
                {
                    // Requests and responses that arrive while waiting are still processed; only
                    // the Timer decides when to move on.
                    await ProcessRequestCompleted(args);
                })
                .OnTrigger(Trigger.BrowserResponse, async (BrowserResponseEventArgs args) =>
                {
                    // This pair of handlers matches the one used in Process, but the completion
                    // pacing of Process is not applied in this state.
                    await ProcessResponse(args);
                })
                .Permit(Trigger.ServerOverload, State.Holding)
                .Permit(Trigger.ChallengeDetected, State.ChallengePaused)
                .Permit(Trigger.Timeout, State.Navigating);

            // State: Holding (rate limited — all activity paused)
            _stateMachine.Configure(State.Holding)
                .SubstateOf(State.Navigating)
                .OnEntry(() =>
                {
                    // EnterHoldingState receives the Retry-After value recorded when the overload
                    // was detected and sets _holdUntil, which the Timer counts down.
                    EnterHoldingState(_retryAfterSeconds);
                })
                .OnTrigger(Trigger.Timer, async () =>
                {
                    // Example: with 90 seconds left the message shows 01:30; once _holdUntil is
                    // reached the hold ends.
                    var remaining = _holdUntil - DateTimeOffset.Now;
                    if (remaining <= TimeSpan.Zero)
                    {
                        // Cleared so a later overload without its own Retry-After value does not
                        // reuse this wait.
                        _retryAfterSeconds = 0;
                        // An empty HoldMessage clears the hold banner shown by the host.
                        StatusChanged?.Invoke(this, new OperationStatusEventArgs { HoldMessage = "" });
                        // Returning to Navigating restarts at Browse, which resumes from whatever
                        // is still queued.
                        await _stateMachine.FireAsync(Trigger.Timeout);
                    }
                    else
                    {
                        StatusChanged?.Invoke(this, new OperationStatusEventArgs
                        {
                            HoldMessage = $"Rate limited — holding for {remaining:mm\\:ss} (until {_holdUntil:HH:mm})"
                        });
                    }
                })
                .Permit(Trigger.Timeout, State.Navigating);

            // State: ChallengePaused (CAPTCHA/Challenge — user must solve)
            _stateMachine.Configure(State.ChallengePaused)
                .SubstateOf(State.Navigating)
                .OnEntry(() =>
                {
                    // ChallengePaused only resumes through ChallengeResolved or ends through Stop;
                    // the Timer only repeats the message.
                    StatusChanged?.Invoke(this,
                        new OperationStatusEventArgs { Message = "CAPTCHA/Challenge detected — please solve it in the browser, then gathering will resume" });
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.GATHER,
                        "CAPTCHA/Challenge detected — gathering paused", "ChallengePaused");
                })
                .OnTrigger(Trigger.Timer, () =>
                {
                    // Re-show the message periodically so user knows what to do
                    StatusChanged?.Invoke(this,
                        new OperationStatusEventArgs { Message = "CAPTCHA/Challenge detected — please solve it in the browser, then gathering will resume" });
                })
                .OnTrigger(Trigger.BrowserRequest, async (BrowserRequestEventArgs args) =>
                {
                    // Detect success: a 2xx response to an Ancestry API URL means the challenge was solved
                    // and the session is good again.
                    if (args.ResponseCode >= 200 && args.ResponseCode < 300
                        && args.Url.Contains("ancestry") && args.Url.Contains("api"))
                    {
                        // Guard: only act on responses that arrived at least 5 seconds after ChallengeDetected fired.
                        if ((DateTimeOffset.Now - _challengeDetectedTime).TotalSeconds >= 5d)
                        {
                            // Match-list (v2) OR new-API (v3) URLs both count.
                            bool isMatchListUrl = args.Url.Contains("discoveryui")
                                                || IsNewApiUrl(args.Url);
                            // Resolution requires four things: a 2xx code, a URL containing both
                            // "ancestry" and "api", at least 5 seconds since the challenge was
                            // detected, and a match-list (discoveryui) or new-API URL.
                            if (isMatchListUrl)
                            {
                                // Clearing the flag before firing ChallengeResolved means code run
                                // during the transition back to Navigating no longer sees an
                                // active challenge.
                                _challengeDetected = false;
                                StatusChanged?.Invoke(this,
                                    new OperationStatusEventArgs { Message = "Challenge resolved — resuming gather" });
                                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.GATHER,
                                    "Challenge resolved — resuming gather", "ChallengeResolved");
                                // ChallengeResolved moves to Navigating, whose initial transition
                                // re-enters Browse to continue from the queues.
                                await _stateMachine.FireAsync(Trigger.ChallengeResolved);
                            }
                        }
                    }
                })
                .OnTrigger(Trigger.BrowserResponse, async (BrowserResponseEventArgs args) =>
                {
                    // Responses are still processed while paused; only requests are checked for
                    // challenge resolution.
                    await ProcessResponse(args);
                })
                .Permit(Trigger.ChallengeResolved, State.Navigating)
                .Permit(Trigger.Stop, State.Idle);
        }

        async Task IBrowserProcessor.Initialise(string exportDir, string dbName)
        {
            // The export directory is set before InitDB so the database setup can use it.
            _dbAdmin.ExportDir = exportDir;
            await _dbAdmin.InitDB(dbName, false);

            // Surface any critical errors from the database operations
            if (_dbAdmin.ErrorMessages.Count > 0)
            {
                // Each error is expected as "type|table|path|message". Entries with fewer than
                // four parts are neither logged nor shown, but they are still cleared below.
                foreach (var error in _dbAdmin.ErrorMessages)
                {
                    // Parse critical error info
                    var parts = error.Split('|');
                    if (parts.Length >= 4)
                    {
                        var errorType = parts[0];
                        var tableType = parts[1];
                        var dbPath = parts[2];
                        var userMessage = parts[3];

                        // Log critical error to AppInsights
                        AppInsightsLogger.LogErrorWithProperties(
                            new Exception($"Database initialization error: {errorType}"),
                            AppInsightsLogger.ServiceArea.DATABASE,
                            $"CRITICAL: {errorType} during Ancestry gather",
                            new Dictionary<string, object>
                            {
                                { "ErrorType", errorType },
                                { "TableType", tableType },
                                { "DatabasePath", dbPath },
                                { "IsCriticalError", true },
                                { "Service", "Ancestry" }
                            },
                            "InitDB");

                        // Show critical error to user
                        StatusChanged?.Invoke(this, new OperationStatusEventArgs
                        {
                            Message = $"⚠️ DATABASE ERROR: {userMessage}"
                        });
                    }
                }

                // Clear error messages after logging
                _dbAdmin.ErrorMessages.Clear();
            }

            // Moves from Uninitialized to LoggedOut, whose entry action starts the first login
            // probe.
            await _stateMachine.FireAsync(Trigger.Initialised);
        }

        async Task IBrowserProcessor.Start()
        {
            // Without a selected kit, the host is asked to let the user pick one and no run
            // starts; this also ensures _selectedKitGuid.Value is set when the Start trigger
            // builds its URL.
            if (_selectedKitGuid == null)
            {
                RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
                {
                    Action = BrowserAction.SelectKit,
                    Url = AncestryDnaHomeUrl,
                });

                return;
            }

            _isRunning = true;
            // Fatal-database tracking is reset and the abort callback attached before the Start
            // trigger, so a persistent database failure during this run stops it through
            // AbortForDatabaseFailure.
            AppInsightsLogger.ResetDatabaseFatalTracking();
            AppInsightsLogger.OnDatabaseFatal = AbortForDatabaseFailure;
            await _stateMachine.FireAsync(Trigger.Start);
        }

        void IBrowserProcessor.Stop()
        {
            // _isRunning is cleared before Stop fires, so Browse's safety net and login promotion
            // see the run as ended. The fire is not awaited, so Stop returns at once.
            _isRunning = false;
            _stateMachine.FireAsync(Trigger.Stop);
        }

        /// <summary>
        /// Hard stop for a persistent database failure. Stops new gather work
        /// so the status reflects idle. Fires only on the fatal notification,
        /// so transient errors never abort a gather. Idempotent.
        /// </summary>
        private void AbortForDatabaseFailure(string reason)
        {
            // Also stops a fatal notification that arrives after the gather has already ended from
            // changing the status.
            if (!_isRunning) return;
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.GATHER,
                "Aborting Ancestry gather: persistent database failure — " + reason,
                "DatabaseFatal.Abort");
            StatusChanged?.Invoke(this, new OperationStatusEventArgs
            {
                Message = "Canceled — " + reason
            });
            _isRunning = false;
            _stateMachine.FireAsync(Trigger.Stop);
        }

        // ================================================================
        //  IBrowserProcessor metadata
        // ================================================================
        string IBrowserProcessor.Name => "Ancestry.com";
        /// <summary>
        /// Login uses the DNA home URL, which ProcessLoginRequestCompleted also uses to recognise a
        /// rejected login page.
        /// </summary>
        string IBrowserProcessor.LoginUrl => AncestryDnaHomeUrl;

        async Task IBrowserProcessor.OnResponseBytesReceived(BrowserResponseEventArgs args)
        {
            // Response bytes become a BrowserResponse trigger, and the current state chooses the
            // handler: ProcessIdleResonseCompleted while logged out, ProcessResponse in most other
            // states.
            await _stateMachine.FireAsync(Trigger.BrowserResponse, args);
        }

        private async Task ProcessLoginRequestCompleted(BrowserRequestEventArgs args)
        {
            string url = args.Url;
            int respCode = args.ResponseCode;
            // NoteLoginPageUrl records every URL, whatever its response code.
            NoteLoginPageUrl(url);

            // A 429 during login goes to HandleRateLimitOutsideGather instead of the Holding
            // state, which is only reachable from within Navigating.
            if (respCode == 429)
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.GATHER,
                    $"Rate limit (429) encountered during login: {url}",
                    "ProcessLoginRequestCompleted");
                // Returning here means a rate-limited probe can neither promote the login nor show
                // the HTTP error message below.
                await HandleRateLimitOutsideGather(url);
                return;
            }

            // ResponseCode 0 / 304 = served from cache; same semantic as 2xx
            // for promotion purposes.
            bool okToPromote =
                respCode == 0 ||
                (respCode >= 200 && respCode < 300) ||
                respCode == 304;

            // Promote only on an authenticated API URL.
            if (!_isRunning && okToPromote && IsAuthenticatedApiUrl(url))
            {
                // Login moves to LoggedIn, whose initial transition enters LoadKits; the
                // !_isRunning check keeps this from firing while a run is active.
                await _stateMachine.FireAsync(Trigger.Login);
                return;
            }

            // Don't promote, but DO surface a real response code so the user
            // doesn't sit on a silent "Logged out, please login…" while the
            // server rejects the probe.
            if (!_isRunning
                && respCode >= 400
                && url.StartsWith(AncestryDnaHomeUrl))
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.GATHER,
                    $"HTTP {respCode} on {url} while logged out — staying logged out",
                    "ProcessLoginRequestCompleted.NotPromoting");
                // Example: 404 asks the user to pick the kit again, 401 or 403 asks them to sign
                // in, and any other code of 400 or more, such as 500, is named in the message.
                string msg = respCode switch
                {
                    404 => "That Ancestry page no longer exists. If you are signed in, pick your kit again.",
                    403 or 401 => "Ancestry refused the page — please sign in, or wait a few minutes and retry.",
                    _ => $"Ancestry returned HTTP {respCode} for that page — please sign in, or wait a few minutes and retry."
                };
                StatusChanged?.Invoke(this, new OperationStatusEventArgs
                {
                    Message = msg
                });
            }
        }

        async Task IBrowserProcessor.OnRequestCompleted(BrowserRequestEventArgs args)
        {
            // Completed requests become a BrowserRequest trigger, which goes to login detection
            // while logged out and to ProcessRequestCompleted or the challenge check in later
            // states.
            await _stateMachine.FireAsync(Trigger.BrowserRequest, args);
        }

        private async Task ProcessIdleResonseCompleted(BrowserResponseEventArgs args)
        {
            var url = args.Url;

            // Only kit-bearing URLs are passed on; any other response while logged out is ignored.
            if (IsKitBearingPageUrl(url))
            {
                await CaptureKitGuid(url);
            }
        }
    }
}
