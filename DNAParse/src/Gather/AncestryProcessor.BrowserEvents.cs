/*
 * Handles the Ancestry gatherer's browser events. The host calls the IBrowserProcessor members,
 * and most of them pass the request, response or navigation on to the Stateless state machine as a
 * trigger. The private Process* methods do the per-request work. ProcessResponse collects response
 * bytes per URL in _ajaxRequests. ProcessRequestCompleted then finishes, parses and removes that
 * buffer when the request completes, and ReleaseResponseBuffers trims what is left after each
 * completion. These methods share state: the selected kit guid, the current filter, _isRunning,
 * the visit and index queues, the retry counters and the challenge flags. Start only begins
 * gathering once a kit guid has been captured.
 */
using DatabaseCore;
using AlnoTro.Logging;
using DNAParse;
using Stateless;
using HtmlAgilityPack;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace DNAParse.Gather
{
  public partial class AncestryProcessor : IBrowserProcessor
  {
    async Task IBrowserProcessor.Initialise(string exportDir, string dbName)
    {
      // ExportDir is assigned before InitDB is awaited, so the export directory is already set on
      // _dbAdmin when the database is initialised.
      _dbAdmin.ExportDir = exportDir;
      await _dbAdmin.InitDB(dbName);
      
      // Handle database initialization errors with structured reporting
      if (_dbAdmin.ErrorMessages.Count > 0)
      {
        foreach (var errorMessage in _dbAdmin.ErrorMessages)
        {
          // Parse structured error format: TYPE|TABLE|PATH|MESSAGE
          var parts = errorMessage.Split('|');
          // Entries with fewer than four pipe-separated fields are skipped without a report, but
          // they are still cleared below. Any text after a fourth '|' is dropped, so "A|B|C|x|y"
          // shows only "x".
          if (parts.Length >= 4)
          {
            string errorType = parts[0];
            string tableType = parts[1]; 
            string dbPath = parts[2];
            string displayMessage = parts[3];
            
            // Report critical database errors to Application Insights with context
            AppInsightsLogger.LogErrorWithProperties(
              new Exception($"Database initialization error: {errorType}"),
              properties: new Dictionary<string, object> 
              {
                { "ErrorType", errorType },
                { "TableType", tableType },
                { "DatabasePath", dbPath },
                { "IsCriticalError", true },
                { "Service", "Ancestry" }
              },
              area: AppInsightsLogger.ServiceArea.Database,
              message: $"CRITICAL: {errorType} during Ancestry gather",
              source: "InitDB");
            
            // Display user-friendly error message
            StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = $"⚠️ DATABASE ERROR: {displayMessage}" });
          }
        }
        // Clearing here means a later call does not report the same entries again.
        _dbAdmin.ErrorMessages.Clear();
      }
      
      // This trigger fires whether or not errors were reported above; initialisation is not gated
      // on database success.
      await _stateMachine.FireAsync(Trigger.Initialised);
    }

    async Task IBrowserProcessor.Start()
    {
      // A kit guid is only set by CaptureKitGuid, so Start does nothing but request kit selection
      // until a kit-bearing page has been seen.
      if (!_selectedKitGuid.HasValue)
      {
        // No kit captured yet: send the user to the DNA home page so a kit can be picked first.
        RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs { Action = BrowserAction.SelectKit, Url = AncestryDnaHomeUrl });
      }
      else
      {
        // _isRunning is set before the trigger fires so that handlers running during the Start
        // transition already see a running gather. The fatal-database callback is hooked up here
        // so a persistent failure can stop this gather.
        _isRunning = true;
        AppInsightsLogger.ResetDatabaseFatalTracking();
        AppInsightsLogger.OnDatabaseFatal = AbortForDatabaseFailure;
        await _stateMachine.FireAsync(Trigger.Start);
      }
    }

    void IBrowserProcessor.Stop()
    {
      _isRunning = false;
      // The task from FireAsync is not awaited, so Stop returns before the transition finishes and
      // does not observe its exceptions.
      _stateMachine.FireAsync(Trigger.Stop);
    }

    private void AbortForDatabaseFailure(string reason)
    {
      // Callbacks that arrive when no gather is running are ignored. A second fatal report after
      // the first therefore does not post another status or fire Stop again.
      if (!_isRunning) return;
      AppInsightsLogger.LogWarning(
        AppInsightsLogger.ServiceArea.BrowserInterface,
        "Aborting Ancestry gather: persistent database failure — " + reason,
        "DatabaseFatal.Abort");
      StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = "Canceled — " + reason });
      _isRunning = false;
      _stateMachine.FireAsync(Trigger.Stop);
    }

    string IBrowserProcessor.Name => "Ancestry.com";
    string IBrowserProcessor.LoginUrl => AncestryDnaHomeUrl;

    async Task IBrowserProcessor.OnRequestCompleted(BrowserRequestEventArgs args)
    {
      // The buffer is looked up before the trigger fires because the handlers may remove or
      // replace the entry. The captured reference lets ReleaseResponseBuffers drop only that same
      // instance.
      HttpRequest completedRequest = null;
      if (!string.IsNullOrEmpty(args.Url))
        _ajaxRequests.TryGetValue(args.Url, out completedRequest);

      try
      {
        await _stateMachine.FireAsync(Trigger.BrowserRequest, args);
      }
      finally
      {
        // This runs in finally so the buffers are trimmed even when a handler throws.
        ReleaseResponseBuffers(args.Url, completedRequest, DateTimeOffset.UtcNow);
      }
    }

    /// <summary>
    /// First drops the completed URL's entry, but only if the stored object is still the one
    /// captured before handling. A newer HttpRequest that ProcessResponse put under the same URL in
    /// the meantime is kept. Then every entry whose LastUpdated is older than
    /// StaleResponseBufferAge is evicted. `now` is a parameter rather than read inside.
    /// </summary>
    internal void ReleaseResponseBuffers(string completedUrl, HttpRequest completed, DateTimeOffset now)
    {
      if (!string.IsNullOrEmpty(completedUrl) && completed != null
        && _ajaxRequests.TryGetValue(completedUrl, out var stored) && ReferenceEquals(stored, completed))
        _ajaxRequests.Remove(completedUrl);

      if (_ajaxRequests.Count == 0)
        return;

      // Keys are gathered first and removed after the loop so the dictionary is not changed while
      // it is being enumerated. The list is only allocated when something is stale.
      List<string> stale = null;
      foreach (var kv in _ajaxRequests)
      {
        // The test is <=, so an entry exactly StaleResponseBufferAge old is kept; it is removed
        // only once it is strictly older.
        if (now - kv.Value.LastUpdated <= StaleResponseBufferAge)
          continue;
        (stale ?? (stale = new List<string>())).Add(kv.Key);
      }
      if (stale != null)
        foreach (var url in stale)
          _ajaxRequests.Remove(url);
    }

    internal int HeldResponseBufferCount => _ajaxRequests.Count;

    async Task IBrowserProcessor.OnResponseBytesReceived(BrowserResponseEventArgs args)
    {
      await _stateMachine.FireAsync(Trigger.BrowserResponse, args);
    }

    /// <summary>
    /// This is async void, so exceptions from the trigger are not returned to the caller.
    /// </summary>
    public async void OnNavigationStarted(BrowserRequestEventArgs args)
    {
      if (IsLoginPageCandidate(args.Url)) _lastLoginPageUrl = args.Url;

      // Leaving the Security page counts only while a Security-page challenge is pending, for a
      // non-interstitial URL that contains "ancestry" and then "/dna" or "discoveryui". The
      // resulting flag gates the challenge resume in ProcessRequestCompleted.
      if (_challengeIsSecurityPage && !_leftSecurityPage && !string.IsNullOrEmpty(args.Url)
        && !IsSecurityInterstitialUrl(args.Url)
        && args.Url.IndexOf("ancestry", StringComparison.OrdinalIgnoreCase) >= 0)
      {
        // Left the Security page toward a real Ancestry DNA surface.
        if (args.Url.IndexOf("/dna", StringComparison.OrdinalIgnoreCase) >= 0
         || args.Url.IndexOf("discoveryui", StringComparison.OrdinalIgnoreCase) >= 0)
          _leftSecurityPage = true;
      }

      await _stateMachine.FireAsync(Trigger.NavigationStarted, args);
    }

    public async void OnNavigationCompleted(BrowserRequestEventArgs args)
    {
    }

    private async System.Threading.Tasks.Task ProcessLoginRequestCompleted(BrowserRequestEventArgs args)
    {
      string url = args.Url;
      int    rc  = args.ResponseCode;

      // Kept current so a later 429 can re-enter at this page rather than at AncestryDnaHomeUrl.
      NoteLoginPageUrl(url);

      // A 429 is checked first, whether or not a gather is running.
      if (rc == 429)
      {
        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserInterface,
          "Rate limit (429) encountered during login: " + url, "ProcessLoginRequestCompleted");
        await HandleRateLimitOutsideGather(url);
      }
      else
      {
        // A code of 0 counts as success alongside 2xx and 304.
        bool isSuccessfulApiResponse =
          rc == 0 || (rc >= 200 && rc < 300) || rc == 304;

        // Login fires only while no gather is running. Failures other than a 4xx/5xx on a URL
        // starting with AncestryDnaHomeUrl produce no status.
        if (!_isRunning && isSuccessfulApiResponse && IsAuthenticatedApiUrl(url))
        {
          await _stateMachine.FireAsync(Trigger.Login);
        }
        else if (!_isRunning && rc >= 400 && url.StartsWith(AncestryDnaHomeUrl))
        {
          // Tell the logged-out user why nothing is happening on the DNA landing page.
          AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserInterface,
            $"HTTP {rc} on {url} while logged out — staying logged out", "ProcessLoginRequestCompleted.NotPromoting");
          // 401 and 403 share one message. For example, a 500 on the DNA home page while logged
          // out gives the default text "Ancestry returned HTTP 500 for that page…".
          string msg = rc switch
          {
            404 => "That Ancestry page no longer exists. If you are signed in, pick your kit again.",
            401 => "Please sign in to Ancestry in the browser below. If Ancestry shows a security check, finish it first.",
            403 => "Please sign in to Ancestry in the browser below. If Ancestry shows a security check, finish it first.",
            _   => $"Ancestry returned HTTP {rc} for that page — please sign in, or wait a few minutes and retry."
          };

          StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = msg });
        }
      }
    }

    private async System.Threading.Tasks.Task ProcessIdleResonseCompleted(BrowserResponseEventArgs args)
    {
      // Only responses from kit-bearing page URLs can set the kit while idle.
      if (IsKitBearingPageUrl(args.Url))
      {
        await CaptureKitGuid(args.Url);
      }
    }

    private async System.Threading.Tasks.Task CaptureKitGuid(string url)
    {
      // A string that is not an absolute URI makes the Uri constructor throw here.
      var uriBuilder = new System.Uri(url);
      TruncatePath(uriBuilder.AbsolutePath);
      var parts = url.Split('/', StringSplitOptions.RemoveEmptyEntries);

      if (parts.Length >= 5 && Guid.TryParse(parts[4].Split('?')[0].ToUpper(), out var guid))
      {
        // Never switch kits while gathering is running.
        if (_isRunning && _selectedKitGuid.HasValue)
        {
          if (guid != _selectedKitGuid.Value)
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserInterface,
              $"Blocked kit switch during active gather: {_selectedKitGuid.Value} → {guid}", "CaptureKitGuid.BlockedSwitch");
          return;
        }

        bool isSameKitResponse =
          _selectedKitGuid.HasValue && guid == _selectedKitGuid.Value;

        // Keep the captured filter when the same kit is browsed without a query on a page
        // that is not kit-bearing; otherwise take the query as the new filter.
        if (string.IsNullOrEmpty(uriBuilder.Query) && isSameKitResponse
          && !IsKitBearingPageUrl(url) && !string.IsNullOrEmpty(_currentFilter))
        {
          AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserInterface,
            "Keeping filter '" + _currentFilter + "' while browsing " + uriBuilder.AbsolutePath + " (no query to replace it with)", "CaptureKitGuid.PreserveFilter");
        }
        else
        {
          // Uri.Query includes the leading '?' and is empty when there is no query. An empty query
          // replaces the filter, and FormatFilterText then shows it as "All Matches".
          _currentFilter = uriBuilder.Query;
          EmitFilterInfo(uriBuilder.Query);
        }

        _selectedKitGuid = guid;
        // The upper-case string form is the id that is stored in the database and published.
        string selectedId = guid.ToString().ToUpper();

        // Stub insert so the kit exists before its full details are loaded.
        try
        {
          // A failed lookup or insert is only logged. The kit is still selected and published
          // below.
          var existing = await _dbAdmin.GetKitByGuid("Ancestry", selectedId);
          if (existing is null)
          {
            await _dbAdmin.Add_DNAKit(new DatabaseCore.DNA_Kits
            {
              company       = "Ancestry",
              guid          = selectedId,
              name          = selectedId,
              created_date  = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            });
          }
        }
        catch (Exception ex)
        {
          AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.BrowserInterface,
            $"CaptureKitGuid: stub-insert failed for {selectedId}", "CaptureKitGuid.StubInsert");
        }

        // Published on every capture outside a gather, including a repeat of the same kit.
        selectedKitIdentifier.OnNext(selectedId);
      }
    }

    private static bool IsFilteredUrl(string url)
    {
      // Markers are plain case-sensitive substrings matched anywhere in the URL, query included.
      // Broad ones such as "analytics" or "dev." drop any URL containing them. The StartsWith
      // checks only repeat what Contains already matched.
      string[] urlMarkers = {
        "omtrdc.net", "www.googleapis.com", "adservice.google.com",
        "bam.nr-data.net", "q.quora.com", "analytics.google.com",
        "google-analytics.com", "facebook", "doubleclick.net",
        "ube-torrent", "ct.pinterist.com", "bat.bing", "mediasvc",
        "analytics", "api.map", "dev.", "qualtrics.com", "api/media/retrieval"
      };

      foreach (var marker in urlMarkers)
      {
        if (url.Contains(marker) || url.StartsWith($"https://{marker}") || url.StartsWith($"https://www.{marker}"))
          return true;
      }

      return false;
    }

    private static bool IsNoiseErrorUrl(string url)
    {
      // Errors from these URLs are handled normally but are not logged as HTTP warnings.
      return url.Contains("checkout") || url.Contains("security/csrf")
        || url.Contains("csrfToken") || url.Contains("manifest.webmanifest");
    }

    private async Task ProcessRequestCompleted(BrowserRequestEventArgs args)
    {
      int    responseCode = args.ResponseCode;
      string url          = args.Url;

      // 1. Security Challenge
      if (IsSecurityInterstitialUrl(url))
      {
        await HandleSecurityInterstitial();
        return;
      }

      // 2. Noise Filtering
      if (IsFilteredUrl(url))
        return;

      // When the challenge check reports a pause, nothing else is done with this completion.
      if (await TryPauseForChallengeResponse(args))
        return;

      // 3. Rate-Limit Handling
      if (responseCode == 429)
      {
        // While gathering, Handle429 deals with the limit. Otherwise it goes through the same path
        // the login handler uses.
        if (_isRunning)
        {
          await Handle429(args, "ProcessRequestCompleted");
        }
        else
        {
          await HandleRateLimitOutsideGather(url);
        }
        return;
      }

      // 4. Error Response Gate
      // Runs after the 429 branch above and BEFORE _stopping gets cleared, so a
      // stale error from a session that was just stopped can't wipe a stop request.
      if (responseCode >= 300 && responseCode != 0)
      {
        // A 303 skips the general error handling below. Its in-flight count is only decremented
        // when it belongs to the current visit.
        if (responseCode == 303)
        {
          string location = args.Headers != null && args.Headers.TryGetValue("Location", out var loc) ? loc : "(unknown)";
          AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserInterface,
            $"HTTP 303 See Other for {url} → Location: {location}", "ProcessRequestCompleted");
          _ajaxRequests.Remove(url);

          bool isSharedMatchesEndpoint =
            url.IndexOf("sharedMatches", StringComparison.OrdinalIgnoreCase) >= 0
            || url.IndexOf("matchesofmatches", StringComparison.OrdinalIgnoreCase) >= 0
            || (IsNewApiUrl(url) && url.IndexOf("/matches/with/", StringComparison.OrdinalIgnoreCase) >= 0);
          if (isSharedMatchesEndpoint)
          {
            // _hasProTools is three-valued: null means unknown. The first shared-matches 303
            // infers false. A 303 for a kit already known to be Pro Tools marks the match as
            // skipped instead of re-queuing it. When it is already false, nothing is logged and
            // the re-queue below proceeds.
            bool alreadyProTools = _hasProTools ?? false;
            if (_hasProTools == null)
            {
              _hasProTools = false;
              AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserInterface,
                "303 on shared-matches API — inferring non-Pro Tools subscription", "ProcessRequestCompleted.303Detect");
            }
            else if (alreadyProTools)
            {
              AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserInterface,
                "303 on shared-matches API for kit already detected as Pro Tools — skipping re-queue to avoid loop",
                "ProcessRequestCompleted.303Anomaly");
            }

            // The visit is closed only when the 303 URL contains the current visit's matchGuid,
            // case-insensitively.
            if (_currentVisit != null && !string.IsNullOrEmpty(_currentVisit.matchGuid)
              && url.IndexOf(_currentVisit.matchGuid, StringComparison.OrdinalIgnoreCase) >= 0)
            {
              _visitComplete = true;
              _inFlightRequests = Math.Max(0, _inFlightRequests - 1);
              if (alreadyProTools) _proToolsSkippedMatches.Add(_currentVisit.matchGuid);

              if (!alreadyProTools && _selectedKitGuid.HasValue
                && Guid.TryParse(_currentVisit.matchGuid, out var targetGuid))
              {
                // Re-queue as classic ICW URL with urlType 0, preserving the original cM
                // tier so the priority order is unchanged.
                var fallback = new VisitItem
                {
                  cM = _currentVisit.cM,
                  url = BuildIcwUrl(_selectedKitGuid.Value, targetGuid),
                  matchGuid = _currentVisit.matchGuid,
                  urlType = 0
                };
                // BinarySearch returns the bitwise complement of the insertion point when there is
                // no equal item; for example -3 becomes 2. This keeps _visitQueue sorted by
                // VisitItem's ordering. The item is only inserted while running, but the log entry
                // is written either way.
                int insertIdx = _visitQueue.BinarySearch(fallback);
                if (insertIdx < 0) insertIdx = ~insertIdx;
                if (_isRunning) _visitQueue.Insert(insertIdx, fallback);
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserInterface,
                  $"303 on shared-matches API — switching to classic flow, re-queued {_currentVisit.matchGuid}",
                  "ProcessRequestCompleted.303Requeue");
              }
            }
          }
          return;
        }

        // 304 also lands in this gate, so its buffer is dropped and the in-flight count is
        // decremented, but it is not logged as an error.
        _ajaxRequests.Remove(url);
        if (responseCode >= 400 && _isRunning && IsProfileDataUrl(url))
        {
          // Refusals of profile data are counted only for 4xx/5xx during a gather, along with the
          // last refusal code.
          _profileDataRefusals++;
          _profileDataLastRefusalCode = responseCode;
        }
        _inFlightRequests = Math.Max(0, _inFlightRequests - 1);

        if (responseCode != 303 && responseCode != 304 && !IsNoiseErrorUrl(url))
          AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserInterface,
            $"HTTP {responseCode} for {url}", "ProcessRequestCompleted.HttpError");

        // 5xx Recovery: match list responses are idempotent so re-queuing is safe.
        if (responseCode >= 500 && url.Contains("discoveryui-matches") && url.Contains("matchList"))
        {
          // As for the new API below, the count follows only the most recent failing URL.
          if (_lastRetriedListUrl != url) { _lastRetriedListUrl = url; _listRetryCount = 1; }
          else _listRetryCount++;

          // The count runs per URL. Failures A, A, A give 1, 2, 3, while A, B, A restarts A at 1.
          // A URL is re-queued while the count is at or below SamePageRetryMax, and the log then
          // reports count minus one retries.
          if (_listRetryCount <= SamePageRetryMax)
          {
            _indexQueue.Add(url);
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserInterface,
              $"Re-queued match list URL after HTTP {responseCode}: {url}",
              "ProcessRequestCompleted.Requeue");
          }
          else
          {
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserInterface,
              $"Match list URL still failing with HTTP {responseCode} after {_listRetryCount - 1} retries — giving up on it: {url}",
              "ProcessRequestCompleted.RequeueExhausted");
          }
        }
        else if (responseCode >= 500 && IsNewApiMatchListUrl(url) && _selectedKitGuid.HasValue)
        {
          // Re-enqueue the page this failure was for. Retries are capped to
          // prevent infinite loops against a permanently-broken endpoint.
          int failedPage;
          // For "...&currentPage=7" the failed page is 7. When the parameter is missing, not a
          // number or below 1, the current matchPage is used, or 1 if that is 0.
          if (!int.TryParse(HttpUtility.ParseQueryString(new Uri(url).Query)["currentPage"], out failedPage) || failedPage < 1)
            failedPage = matchPage > 0 ? matchPage : 1;

          if (_lastRetriedPage != failedPage) { _lastRetriedPage = failedPage; _pageRetryCount = 1; }
          else _pageRetryCount++;

          // The cap here is a fixed 3. A page failing four times in a row is rebuilt three times,
          // and the fourth failure gives up, reporting 3 retries.
          if (_pageRetryCount <= 3)
          {
            _indexQueue.Add(BuildNextMatchPageUrl(failedPage));
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserInterface,
              $"Re-queued rebuilt-surface match page {failedPage} after HTTP {responseCode} (attempt {_pageRetryCount}/3)",
              "ProcessRequestCompleted.Requeue");
          }
          else
          {
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserInterface,
              $"Rebuilt-surface match page {failedPage} still failing with HTTP {responseCode} after {_pageRetryCount - 1} retries — giving up on that page",
              "ProcessRequestCompleted.RequeueExhausted");
          }
        }

        // 5xx on the kit-list endpoints
        if (responseCode >= 500 && responseCode < 600)
        {
          // Exact string equality is used. This check runs in addition to the retry branches
          // above, so a 5xx on a kit endpoint during LoadKits fires LoadedKits instead of leaving
          // that state waiting.
          if (url.Equals(AncestrySamplesUrl) || url.Equals(AncestryDnaSubnavTestsUrl))
          {
            // Only advance from LoadKits.
            if (_stateMachine.State == State.LoadKits)
            {
              AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BrowserInterface,
                $"HTTP {responseCode} on {url} — advancing past LoadKits (DNA_Kits backed by other endpoint or CaptureKitGuid stub)",
                "ProcessRequestCompleted.LoadKitsAdvance");
              await _stateMachine.FireAsync(Trigger.LoadedKits);
            }
          }
        }

        return;
      }

      // Filtered URLs.
      if (IsFilteredUrl(url))
        return;

      _stopping = 0;

      // The counter is clamped so it never goes below zero when more completions arrive than were
      // counted.
      _inFlightRequests = Math.Max(0, _inFlightRequests - 1);

      // Decay the post-429 gatherer throttle only once the hold and the quiet period have ended.
      if (_extraDelay > 0)
      {
        // _extraDelay drops by one for each successful completion, but only after any hold has
        // passed and the quiet period since the last 429 has elapsed. From 3, three such
        // completions bring it back to 0.
        var decayNow = DateTimeOffset.Now;
        bool pastHold = !_holdUntil.HasValue || decayNow > _holdUntil.Value;
        bool basePeriodElapsed = !_last429Time.HasValue || (decayNow - _last429Time.Value) > ExtraDelayQuietPeriod;
        if (pastHold && basePeriodElapsed)
          _extraDelay = Math.Max(0, _extraDelay - 1);
      }

      // Challenge detection on successful HTML responses, checked before the ChallengePaused
      // resume block below.
      if (!_challengeDetected && _ajaxRequests.ContainsKey(url))
      {
        // The buffer is finished and read here but not removed. Kit pages stay in _ajaxRequests
        // until ReleaseResponseBuffers, or the API branch below, takes them out.
        var reqHtml = _ajaxRequests[url];
        bool isHtml = reqHtml.MimeType?.Contains("html", StringComparison.OrdinalIgnoreCase) ?? false;
        if (isHtml)
        {
          reqHtml.Complete();
          var htmlBody = reqHtml.Response;
          // Pro Tools detection from kit pages: when the embedded "entitlements" list
          // contains a "protools" entry, the kit has the subscription.
          if (_hasProTools == null && IsKitBearingPageUrl(url)
            && !string.IsNullOrEmpty(htmlBody)
            && Regex.IsMatch(htmlBody, @"""entitlements""\s*:\s*\[[^\]]*""protools""", RegexOptions.IgnoreCase))
          {
            _hasProTools = true;
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserInterface,
              "Detected Pro Tools subscription from list page (entitlements)", "ListPage.ProToolsDetection");
          }

          if (CanPauseForChallenge && DetectChallenge(htmlBody))
          {
            // Pausing ends this completion before the kit capture and the API processing below.
            await PauseForChallenge(AncestryChallengeDetector.Reason.ChallengeBody, url, responseCode);
            return;
          }
        }

      }

      // Challenge resume: while in ChallengePaused, wait for a 2xx response from an Ancestry API.
      // On the Security page, only responses after actually leaving the page count.
      if (_challengeDetected && _stateMachine.State == State.ChallengePaused
        && (!_challengeIsSecurityPage || _leftSecurityPage))
      {
        // Resuming needs at least 5 seconds since detection plus a 2xx from a URL containing
        // "ancestry" and "api" that is also a discoveryui or new-API URL. A 2xx at 3 seconds is
        // ignored, while one at 6 seconds fires ChallengeResolved.
        var elapsed = DateTimeOffset.Now - _challengeDetectedTime;
        bool isApiUrl = url.Contains("discoveryui") || IsNewApiUrl(url);
        bool isSuccessfulResponse = responseCode >= 200 && responseCode < 300;
        if (elapsed.TotalSeconds >= 5 && isSuccessfulResponse && url.Contains("ancestry") && url.Contains("api") && isApiUrl)
        {
          _challengeDetected = false;
          StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = "Challenge resolved — resuming gather" });
          AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserInterface,
            $"Challenge resolved via completed request — resuming gather", "ChallengeResolved");
          await _stateMachine.FireAsync(Trigger.ChallengeResolved);
        }
      }

      // The kit is captured on completion as well as on each response chunk in ProcessResponse.
      if (IsKitBearingPageUrl(url))
      {
        await CaptureKitGuid(url);
      }
      if (!_isRunning && IsAuthenticatedApiUrl(url))
      {
        await _stateMachine.FireAsync(Trigger.Login);
      }

      // 7. API/Resource Loading
      if (url.Contains("ancestry") && url.Contains("api"))
      {
        // Only these three API families are parsed. The buffer is finished, read and removed
        // before ProcessUrl, so ReleaseResponseBuffers finds nothing left for this URL afterwards.
        bool isDeprecatedApi = url.Contains("discoveryui");
        bool isNewApi = IsNewApiUrl(url);
        // Subnav tests resolves the Ancestry test IDs for the signed-in user.
        bool isSubnavTests = url.Contains("/dna/insights/api/dnaSubnav/tests");
        if (isDeprecatedApi || isSubnavTests || isNewApi)
        {
          if (_ajaxRequests.ContainsKey(url))
          {
            _ajaxRequests[url].Complete();
            var response = _ajaxRequests[url].Response;
            _ajaxRequests.Remove(url);

            var urlAction = await ProcessUrl(url, response);
            // Only notify the host about an explicit browser action request.
            if (urlAction.Action != default(BrowserAction))
              RequestBrowserAction?.Invoke(this, urlAction);
          }
        }
      }

      // Resource bundles are parsed through ProcessUrl as well, but any returned action is
      // ignored.
      if (url.Contains("bundleresources.en-us.json"))
      {
        if (_ajaxRequests.ContainsKey(url))
        {
          _ajaxRequests[url].Complete();
          var response = _ajaxRequests[url].Response;
          _ajaxRequests.Remove(url);
          await ProcessUrl(url, response);
        }
      }
    }

    private async Task ProcessResponse(BrowserResponseEventArgs args)
    {
      var data = args.Data;
      var url = args.Url;
      var mimeType = args.MimeType;
      if (IsFilteredUrl(url))
      {
        return;
      }
      
      bool loadIt = false;
     

      if (!url.StartsWith("https://www.ancestry"))
      {
        return;
      }
      

      if (url.Contains("ancestry"))
      {
        bool isDeprecatedAncestryUrl = url.Contains("api") && url.Contains("discoveryui");
        if (isDeprecatedAncestryUrl && data != null && data.Length > 0 && !url.EndsWith(".gif"))
        {
          loadIt = true;
        }

        // A new-API response is recognised by NewApiMatchesPrefix appearing anywhere in the URL.
        // As with discoveryui, empty bodies and .gif URLs are not buffered.
        bool isNewApiUrl = url.Contains(NewApiMatchesPrefix);
        if (isNewApiUrl && data != null && data.Length > 0 && !url.EndsWith(".gif"))
        {
          loadIt = true;
        }

        if (url.Contains("/dna/insights/api/dnaSubnav/tests") && data != null && data.Length > 0)
        {
          loadIt = true; // buffered so the response body can be read when the request completes
        }

        if (IsKitBearingPageUrl(url))
        {
          loadIt = true;
          // This runs for every chunk of a kit page, so the kit can be captured before the request
          // completes.
          await CaptureKitGuid(url);
        }
      }

      if (url.Contains("bundleresources.en-us.json"))
      {
        loadIt = true;
      }

      if (loadIt)
      {
        // A finished buffer is replaced so that a fresh response for the same URL does not append
        // to the old body.
        if (_ajaxRequests.ContainsKey(url) && _ajaxRequests[url].IsCompleted)
        {
          _ajaxRequests.Remove(url);
        }

        if (!_ajaxRequests.ContainsKey(url))
        {
          _ajaxRequests[url] = new HttpRequest(url);
        }

        var request = _ajaxRequests[url];

        if (request.MimeType == null)
        {
          // The MIME type is taken from the first chunk that supplies one, and later chunks do not
          // change it.
          request.MimeType = mimeType;
        }

        request.AppendResponseBytes(data);
      }
    }

    private string GatheringStatusMessage()
    {
      // With matchPage 3 and matchTotalPages 10, this reads "Match Page 3 of 10". Before the total
      // is known, only the current page is shown.
      if (matchTotalPages > 0)
      {
        return $"Gathering data...  Match Page {matchPage} of {matchTotalPages}";
      }

      return $"Gathering match/tree data from Match Page {matchPage}";
    }

    /// <summary>
    /// A pending pagination counts as one navigation. Index URLs are not included.
    /// </summary>
    public int NavigationRequestCount => _visitQueue.Count + (_pendingPagination != null ? 1 : 0);

    private string GetNextUrl()
    {
      // A paginated follow-up page (next page of a filtered visit). Served ahead of
      // whatever else is queued so pagination completes before the next visit starts.
      if (_pendingPagination != null)
      {
        var pending = _pendingPagination;
        _pendingPagination = null;
        _currentVisit  = pending;
        _visitComplete = false;
        _visitStartTime = DateTimeOffset.Now;
        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BrowserInterface,
          $"GetNextUrl: using pending pagination for {pending.matchGuid} (visit queue={_visitQueue.Count})",
          "GetNextUrl.PendingPagination");
        return pending.url;
      }
      if (_visitQueue.Count > 0)
      {
        return GetNextMatchUrl();
      }

      return GetNextIndexUrl();
    }

    private string GetNextMatchUrl()
    {
      if (_visitQueue.Count > 0)
      {
        // The item taken is the last one in the sorted list, so whatever sorts highest under
        // VisitItem's comparison is visited first.
        var visitItem = _visitQueue[^1];
        _visitQueue.RemoveAt(_visitQueue.Count - 1);

        _currentVisit  = visitItem;
        _visitComplete = false;
        _visitStartTime = DateTimeOffset.Now;
        return visitItem.url;
      }
      else
      {
        throw new Exception("No more URLs to visit.");
      }

    }

    private string GetNextIndexUrl()
    {
      if (_indexQueue.Count > 0) // Check if there are elements in the queue
      {
        var indexUrl = _indexQueue[0];
        _indexQueue.RemoveAt(0);
        // _currentVisit is cleared so that a later 303 is not attributed to the previous match
        // visit.
        _currentVisit = null;
        return indexUrl;
      }
      else
      {
        throw new Exception("No more URLs to visit.");
      }
    }

    public event EventHandler<RequestBrowserActionEventArgs> RequestBrowserAction;
    public event EventHandler<OperationStatusEventArgs> StatusChanged;
    public event EventHandler<OperationStatusEventArgs> ManuallyGatheredData;

    private void EmitFilterInfo(string queryString, string dateRange = null)
    {
      string display = FormatFilterText(queryString);
      if (!string.IsNullOrEmpty(dateRange))
        display += $" | {dateRange}";
      // Prefix with the short kit id when a kit is selected.
      if (_selectedKitGuid.HasValue)
        display = $"[{_selectedKitGuid.Value.ToString().Substring(0,8)}] {display}";
      StatusChanged?.Invoke(this, new OperationStatusEventArgs { FilterInfo = display });
    }

    // Comma-joins the query's own parameters verbatim, so any parameter the page uses
    // shows up without code changes.
    internal static string FormatFilterText(string queryString)
    {
      // Keys that carry no value are collected under an empty key and skipped below. For
      // "?filter=x&currentPage=2&_t=1", only "filter=x" is shown.
      var query = HttpUtility.ParseQueryString(queryString);

      // Parameters shown elsewhere as progress (page numbers in the match-load count) or fixed
      // by the gatherer's own request shape, never user-chosen.
      var parts = new List<string>();
      foreach (var key in query.AllKeys)
      {
        if (string.IsNullOrEmpty(key))
          continue;
        if (key.StartsWith("_", StringComparison.Ordinal))
          continue;
        if (key.Equals("currentPage", StringComparison.OrdinalIgnoreCase)
         || key.Equals("itemsPerPage", StringComparison.OrdinalIgnoreCase))
          continue;

        // Repeated keys come back comma-joined, so "a=1&a=2" shows as "a=1,2".
        parts.Add($"{key}={query[key]}");
      }

      return parts.Count > 0 ? string.Join(", ", parts) : "All Matches";
    }

    // Formats a range of Unix millisecond timestamps as short local dates.
    private static string FormatDateRange(long minMs, long maxMs)
    {
      // LocalDateTime uses the machine's time zone. Timestamps on the same local day give one "MMM
      // d" date; otherwise a from–to pair is shown, with month names in the current culture.
      var from = DateTimeOffset.FromUnixTimeMilliseconds(minMs).LocalDateTime;
      var to = DateTimeOffset.FromUnixTimeMilliseconds(maxMs).LocalDateTime;
      return from.Date == to.Date
        ? from.ToString("MMM d")
        : $"{from:MMM d} – {to:MMM d}";
    }

    private static string FormatCmRange(decimal minCM, decimal maxCM)
    {
      // The maximum is printed first. Min 20 and max 150.5 give "150.5 – 20.0 cM", equal values
      // give a single "20.0 cM", and N1 adds the culture's group separators.
      return minCM == maxCM
        ? $"{minCM:N1} cM"
        : $"{maxCM:N1} – {minCM:N1} cM";
    }
  }
}
