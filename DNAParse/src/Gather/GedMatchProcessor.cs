/*
 * Runs a GEDmatch gather through a host browser. Start asks the browser to navigate, the
 * page-loaded hooks inject script that fills in and submits each search form, and
 * OnResponseBytesReceived buffers the resulting AJAX bodies chunk by chunk. OnRequestCompleted
 * then parses each finished body into kit, match, segment or ICW records and saves them through
 * DBManager. The stages chain through RequestBrowserAction navigations: matches first, then
 * segments if RunChromo is set, then triangulation if RunICW or RunTriag is set, and _isRunning is
 * checked before each hand-off so that a Stop or a session expiry ends the chain. The cluster,
 * common-ancestor, common-location and AutoSegment entry points parse data the caller hands in,
 * outside that chain. Initialise must complete first, because every stage writes through the
 * database manager it sets up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;
using DatabaseCore;
using AlnoTro;
using AlnoTro.Logging;
using Newtonsoft.Json.Linq;

namespace DNAParse.Gather
{
    /// <summary>
    /// GEDmatch gather processor that uses the embedded browser (DotNetBrowser) for navigation
    /// and parses results from captured AJAX/API responses.
    /// 
    /// Flow:
    /// 1. Navigate to OneToManyTier1Full.php and auto-submit the match search
    /// 2. Capture OneToManyAPI.php responses → parse match data
    /// 3. Navigate to segment_search.php → capture segment_search_results.php → parse segments
    /// 4. Navigate to triangulate1.php → capture triangulate_results.php → parse ICW
    /// </summary>
    public class GedMatchProcessor : IBrowserProcessor
    {
        /// <summary>
        /// Holds the decoded body text of each capture URL, keyed by the full URL. Chunks from
        /// OnResponseBytesReceived are appended here until OnRequestCompleted removes the entry and
        /// parses the whole body, so a body split across several chunks is only parsed once it is
        /// complete.
        /// </summary>
        private readonly Dictionary<string, StringBuilder> _ajaxRequests = new();
        /// <summary>
        /// Holds per-URL decoder state for Utf8Chunks.Decode across successive chunks of one
        /// response. OnRequestCompleted removes the entry, so a later request to the same URL
        /// starts with no leftover state.
        /// </summary>
        private readonly Dictionary<string, Decoder> _ajaxDecoders = new();
        /// <summary>
        /// Guards both dictionaries above. Every read and write of them, in the byte-capture
        /// callback and in the completion callback, happens inside this lock.
        /// </summary>
        private readonly object _ajaxLock = new();

        /// <summary>
        /// Initialise replaces this instance and initialises its database, so records saved before
        /// Initialise has run go through a manager that was never set up.
        /// </summary>
        private DBManager _dbAdmin = new DBManager();
        private string _dbName = string.Empty;
        private string _exportDir = string.Empty;
        private string _kitNumber = string.Empty;
        private string _kitName = string.Empty;
        /// <summary>
        /// Set by Start and cleared by Stop, by session expiry and by whichever stage ends the run.
        /// Every chaining step checks it before requesting the next navigation, and GatherWikiTrees
        /// checks it between fetches.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// The three counters are reset by Start and added to by their stages. The completion
        /// status messages report their running totals.
        /// </summary>
        private int _matchCount;
        /// <summary>
        /// Counts source segment rows from the segment response, not the two stored rows each one
        /// becomes.
        /// </summary>
        private int _segmentCount;
        private int _icwCount;

        // --- Global ---
        public event PropertyChangedEventHandler? PropertyChanged;

        public string Name => "Gedmatch";
        public bool IsRunning => _isRunning;
        /// <summary>
        /// No resume is offered, so clearing resume state has nothing to do.
        /// </summary>
        public bool CanContinue => false;
        public void ClearResumeState() { }

        // ===================================================================
        // URL / page load helpers
        // ===================================================================

        public void SyncFromBrowserUrl(string url) { /* no-op in gather mode */ }

        // ===================================================================
        // Settings
        // ===================================================================

        public string LoginUrl => "https://app.gedmatch.com/login1.php";
        public IcwSetting ICWSetting { get; set; }
        public string KitNumber => _kitNumber;
        public bool RunChromo { get; set; }
        public bool RunICW { get; set; }
        public bool RunTriag { get; set; }
        public bool RunTree { get; set; }
        /// <summary>
        /// MinCM and MaxCM bound shared cM inclusively in ProcessMatchJson. With the defaults of 0
        /// and 99999 every match is kept.
        /// </summary>
        public decimal MinCM { get; set; }
        public decimal MaxCM { get; set; } = 99999m;
        public decimal MinChromoCM { get; set; } = 6m;
        public bool Tree { get; set; }
        public bool GatherMyTree { get; set; }
        public bool Ethnicity { get; set; }
        public int GatherDelayInSeconds { get; set; }
        /// <summary>
        /// ForceRefresh and RefreshDaysThreshold decide in GatherWikiTrees whether a cached
        /// WikiTree is fetched again.
        /// </summary>
        public bool ForceRefresh { get; set; }
        public int RefreshDaysThreshold { get; set; } = 365;
        /// <summary>
        /// There is no kit selector here: SelectedKit is always null and SelectedKitChanged never
        /// emits. The kit comes from SetKitNumber or from the match page DOM.
        /// </summary>
        public Guid? SelectedKit => default(Guid?);
        /// <summary>
        /// Incremented once per OnNavigationStarted call and never reset in this class.
        /// </summary>
        public int NavigationRequestCount { get; private set; }
        public IObservable<string> SelectedKitChanged => Observable.Never<string>();

        // ===================================================================
        // Browser action events
        // ===================================================================

        public event EventHandler<RequestBrowserActionEventArgs>? RequestBrowserAction;
        /// <summary>
        /// Every progress message goes through FireStatus. Count carries a progress figure such as
        /// items done, or 0 when there is none.
        /// </summary>
        public event EventHandler<OperationStatusEventArgs>? StatusChanged;
        public event EventHandler<OperationStatusEventArgs>? ManuallyGatheredData;
        /// <summary>
        /// Fires after the final stage of a gather finishes and the kit summary has been refreshed.
        /// </summary>
        public event EventHandler? GatherCompleted;

        // ===================================================================
        // Initialise / Start / Stop
        // ===================================================================

        public async Task Initialise(string exportDir, string dbName)
        {
            // ExportDir is set on the new manager before InitDB runs, and the await means the
            // database is ready when this task completes.
            _exportDir = exportDir;
            _dbName = dbName;
            _dbAdmin = new DBManager();
            _dbAdmin.ExportDir = exportDir;
            await _dbAdmin.InitDB(dbName, false);
        }

        public Task Start()
        {
            // An empty kit number ends Start with only a status message and leaves _isRunning
            // unchanged.
            if (string.IsNullOrEmpty(_kitNumber))
            {
                FireStatus("No kit selected.");
                return Task.CompletedTask;
            }

            // Counters are reset here, so a restarted run reports only its own totals.
            _isRunning           = true;
            _matchCount          = 0;
            _segmentCount        = 0;
            _icwCount            = 0;

            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch, 
                $"Starting browser-based gather for kit {_kitNumber}", "GedMatchProcessor.Start");
            FireStatus("Navigating to match page...");

            // Start only requests the first navigation. Everything after this is driven by browser
            // callbacks: the page-loaded hook submits the form, and the captured API response is
            // processed in OnRequestCompleted, which chains to the next stage.
            RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
            {
                Url = "https://app.gedmatch.com/OneToManyTier1Full.php",
                Action = BrowserAction.Navigate
            });
            return Task.CompletedTask;
        }

        public void SetKitNumber(string kitNumber)
        {
            // A null or whitespace kit number becomes empty, which Start then rejects.
            _kitNumber = kitNumber?.Trim() ?? string.Empty;
        }

        public void Stop()
        {
            // Only the flag is cleared. Work already in progress finishes its current batch, but
            // no further stage is chained and GatherWikiTrees stops before its next fetch.
            _isRunning = false;
            FireStatus("Gather stopped.");
        }

        // ===================================================================
        // OnResponseBytesReceived — capture AJAX response bodies (matches, segments, triangulation)
        // ===================================================================

        public Task OnResponseBytesReceived(BrowserResponseEventArgs args)
        {
            try
            {
                string url = args.Url;
                // Only GEDmatch app traffic is considered; any other response is ignored without
                // touching the buffers.
                if (string.IsNullOrEmpty(url) || !url.Contains("app.gedmatch.com")) return Task.CompletedTask;

                // Substring matching means any query string on these endpoints still counts as a
                // capture URL.
                bool isCaptureUrl = url.Contains("OneToManyAPI.php")
                                 || url.Contains("segment_search_results.php")
                                 || url.Contains("triangulate_results.php");
                if (isCaptureUrl)
                {
                    byte[]? data = args.Data;
                    // A chunk with no data adds nothing and creates no buffer entry.
                    if (data == null) return Task.CompletedTask;

                    string body;
                    lock (_ajaxLock)
                    {
                        // Decoding and appending happen under one lock, so chunks for the same URL
                        // are added to its buffer in the order they are handled here. The first
                        // chunk creates the builder.
                        body = Utf8Chunks.Decode(_ajaxDecoders, url, data);
                        if (_ajaxRequests.TryGetValue(url, out var sb))
                            sb.Append(body);
                        else
                            _ajaxRequests[url] = new StringBuilder(body);
                    }
                    // Logs each chunk's decoded length, so one response can produce several log
                    // lines.
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch, 
                        $"AJAX response captured: {url} ({body.Length} chars)", "GedMatchProcessor.OnResponseBytesReceived");
                }

                // Live progress for server-side processing during triangulation / segment searches.
                // statusAPI.php is polled repeatedly while GEDmatch computes; each response tells us how far along it is.
                if (url.Contains("statusAPI.php") && _isRunning)
                {
                    // Status bodies are decoded and parsed straight away instead of being
                    // buffered. Each one is expected to be a small JSON object with part and
                    // whole; example: part 250 and whole 1000 give "25.0% (250 of 1,000)", with
                    // 250 passed as the count.
                    byte[]? data = args.Data;
                    if (data != null)
                    {
                        string body = System.Text.Encoding.UTF8.GetString(data);
                        try
                        {
                            JObject j = JObject.Parse(body);
                            int part  = j["part"]?.Value<int>()  ?? 0;
                            int whole = j["whole"]?.Value<int>() ?? 0;
                            // A missing or zero whole skips the update, which avoids dividing by
                            // zero.
                            if (whole > 0)
                            {
                                double pct = (double)part / whole * 100.0;
                                FireStatus($"Server processing — {pct:N1}% ({part:N0} of {whole:N0})", part);
                            }
                        }
                        catch { /* not JSON, ignore */ }
                    }
                }
            }
            catch (Exception ex)
            {
                // Capture errors are only logged. The method always returns a completed task, so
                // the browser callback never sees a fault.
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Gedmatch, 
                    $"Error capturing AJAX response: {ex.Message}", "GedMatchProcessor.OnResponseBytesReceived");
            }
            return Task.CompletedTask;
        }

        // ===================================================================
        // OnRequestCompleted — process captured data
        // ===================================================================

        public async Task OnRequestCompleted(BrowserRequestEventArgs args)
        {
            string url = args.Url;
            StringBuilder? sb;
            // The buffer and decoder are taken out under the lock, so each completed URL is
            // processed at most once. A completion for a URL with no buffered body returns here,
            // and its decoder entry is still dropped.
            lock (_ajaxLock)
            {
                _ajaxDecoders.Remove(url);
                if (!_ajaxRequests.Remove(url, out sb)) return;
            }

            string json = sb.ToString();
            // An empty body, for example one whose chunks decoded to nothing, is not parsed.
            if (string.IsNullOrEmpty(json)) return;

            // Session expiry detection: GEDmatch returns a literal "Logged out" body
            // when the session is gone.
            if (LooksLikeLoggedOut(json))
            {
                // An expired session ends the run before any parsing, so none of the three stage
                // handlers runs on a logged-out body.
                HandleSessionExpired(url);
                return;
            }

            try
            {
                // Dispatch uses the same substrings as the capture check, so each captured body
                // reaches exactly one of the three parsers.
                if (url.Contains("OneToManyAPI.php"))
                {
                    await ProcessMatchJson(json);
                }
                else if (url.Contains("segment_search_results.php"))
                {
                    await ProcessSegmentJson(json);
                }
                else if (url.Contains("triangulate_results.php"))
                {
                    await ProcessICWJson(json);
                }
            }
            catch (Exception ex)
            {
                // Each parser has its own catch, so this one only logs what escapes them. It fires
                // no status and chains no stage.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gedmatch, 
                    $"Error processing AJAX response for {url} (body length: {json.Length})", 
                    "GedMatchProcessor.OnRequestCompleted");
            }
        }

        /// <summary>
        /// GEDmatch emits the plain string "Logged out" (with or without a leading double quote
        /// and whitespace) as the body of an AJAX response when the session is gone. Detect the
        /// short bare-token case to avoid false positives on real JSON data.
        /// </summary>
        private static bool LooksLikeLoggedOut(string body)
        {
            // Empty or whitespace-only bodies are never treated as a logout.
            if (string.IsNullOrWhiteSpace(body)) return false;

            // Real data is much longer than the bare token.
            if (body.Length > 256) return false;

            // Strip leading whitespace and double quotes, then compare case-insensitively.
            string trimmed = body.TrimStart().TrimStart('"');
            // Example: the body "  \"Logged out\"" trims to "Logged out\"", which starts with the
            // token, so the result is true; "logged OUT" also matches because the comparison
            // ignores case.
            return trimmed.StartsWith("Logged out", StringComparison.OrdinalIgnoreCase);
        }

        public void HandleSessionExpired(string url)
        {
            // Only the first expiry during a run acts. Later logged-out bodies find _isRunning
            // already false and do nothing, so the login page is requested once.
            if (!_isRunning) return;
            _isRunning = false;

            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Gedmatch,
                $"Session expired ('Logged out' response from {url})", "GedMatchProcessor.HandleSessionExpired");
            FireStatus("GEDmatch session expired — please log in again, then restart the gather.");

            // The one-second delay is passed to the host together with the navigation to the login
            // URL; the run is not restarted automatically after login.
            RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
            {
                Url    = LoginUrl,
                Action = BrowserAction.Navigate,
                Delay  = TimeSpan.FromSeconds(1)
            });
        }

        // ===================================================================
        // Helpers to inject page interactions after load
        // ===================================================================

        /// <summary>
        /// Corrects kit number and auto-submits the match search form.
        /// </summary>
        public void OnOneToManyPageLoaded(string kitNumberFromDom)
        {
            // Logs both the DOM value and the current kit before any change, so a kit switch taken
            // from the page can be traced.
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch,
                $"OneToMany page loaded, DOM kit_num='{kitNumberFromDom}', current _kitNumber='{_kitNumber}'", 
                "GedMatchProcessor.OnOneToManyPageLoaded");

            // Guard: only update if DOM actually has a value (ignore empty/null from stale JS reads)
            if (!string.IsNullOrWhiteSpace(kitNumberFromDom))
            {
                string trimmed = kitNumberFromDom.Trim();
                // When the page shows a different kit, that value replaces the one from
                // SetKitNumber. Every later stage URL, injected script and database key then uses
                // it.
                if (trimmed != _kitNumber)
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch,
                        $"Kit number updated from DOM: '{_kitNumber}' → '{trimmed}'", 
                        "GedMatchProcessor.OnOneToManyPageLoaded");
                    _kitNumber = trimmed;
                }
            }
            FireStatus("Auto-submitting match search...");
            // The script runs in the page, sets the kit field and the result limit, and clicks
            // search. The request that click sends is the OneToManyAPI call captured above. Each
            // element is looked up before use, so a missing field is skipped and the click is
            // still tried.
            RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
            {
                Action = BrowserAction.ExecuteJavaScript,
                JavaScript = $@"
                (function() {{
                    var kitInput = document.querySelector('#kit_num');
                    if (kitInput) kitInput.value = '{_kitNumber}';
                    var limitSelect = document.querySelector('select[name=""limit""]');
                    if (limitSelect) {{
                        // Prefer 7500 explicitly; fall back to last option if GEDmatch changes the list.
                        var found = false;
                        for (var i = 0; i < limitSelect.options.length; i++) {{
                            if (limitSelect.options[i].value === '7500') {{
                                limitSelect.value = '7500';
                                found = true;
                                break;
                            }}
                        }}
                        if (!found) limitSelect.value = limitSelect.options[limitSelect.options.length - 1].value;
                    }}
                    var searchBtn = document.querySelector('#otm-search');
                    if (searchBtn) searchBtn.click();
                }})();
            "
            });
        }

        /// <summary>
        /// Auto-submits the segment search form with the largest max kits option.
        /// </summary>
        public void OnSegmentSearchPageLoaded()
        {
            // Logs the kit being injected, which is the value possibly replaced by
            // OnOneToManyPageLoaded.
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch,
                $"Segment search page loaded, injecting kit_num='{_kitNumber}' and auto-submitting", 
                "GedMatchProcessor.OnSegmentSearchPageLoaded");
            FireStatus("Auto-submitting segment search...");
            // The last maxKits option is taken as the largest. Submitting leads to the
            // segment_search_results request that OnRequestCompleted routes to ProcessSegmentJson.
            RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
            {
                Action = BrowserAction.ExecuteJavaScript,
                JavaScript = $@"
                (function() {{
                    var kit1 = document.querySelector('input[name=""kit1""]');
                    if (kit1) kit1.value = '{_kitNumber}';
                    var maxKits = document.querySelector('select[name=""maxKits""]');
                    if (maxKits) {{
                        var opts = maxKits.options;
                        maxKits.value = opts[opts.length - 1].value;
                    }}
                    var submit = document.querySelector('input[name=""xsubmit""]');
                    if (submit) submit.click();
                }})();
            "
            });
        }

        /// <summary>
        /// Auto-submits the triangulation / ICW form with max closest matches (5000).
        /// </summary>
        public void OnTriangulationPageLoaded()
        {
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch,
                $"Triangulation page loaded, injecting kit_num='{_kitNumber}' and auto-submitting", 
                "GedMatchProcessor.OnTriangulationPageLoaded");
            FireStatus("Auto-submitting triangulation search...");
            // Each element is found through a chain of fallbacks. The kit field is tried by two
            // names and then by id. The limit field is tried by two names, and failing that it is
            // the first text or number input whose previous sibling, or its parent, has text
            // containing "closest" or "max". The submit button is tried by name and then by type.
            RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
            {
                Action = BrowserAction.ExecuteJavaScript,
                JavaScript = $@"
                (function() {{
                    var kit1 = document.querySelector('input[name=""kit_num""]');
                    if (!kit1) kit1 = document.querySelector('input[name=""kit1""]');
                    if (!kit1) kit1 = document.querySelector('#kit_num');
                    if (kit1) kit1.value = '{_kitNumber}';
                    // Set max closest matches to 5000
                    var maxInput = document.querySelector('input[name=""max_closest""]');
                    if (!maxInput) maxInput = document.querySelector('input[name=""maxMatches""]');
                    if (!maxInput) {{
                        var inputs = document.querySelectorAll('input[type=""text""], input[type=""number""]');
                        for (var i = 0; i < inputs.length; i++) {{
                            var prev = inputs[i].previousElementSibling || inputs[i].parentElement;
                            var label = prev ? (prev.textContent || '').toLowerCase() : '';
                            if (label.includes('closest') || label.includes('max')) {{
                                maxInput = inputs[i];
                                break;
                            }}
                        }}
                    }}
                    if (maxInput) maxInput.value = '5000';
                    var submit = document.querySelector('input[name=""xsubmit""]');
                    if (!submit) submit = document.querySelector('input[type=""submit""]');
                    if (submit) submit.click();
                }})();
            "
            });
        }

        // ===================================================================
        // JSON Processing
        // ===================================================================

        private async Task ProcessMatchJson(string json)
        {
            try
            {
                JObject result = JObject.Parse(json);
                // An API status of Error stops the stage here without chaining and without
                // clearing _isRunning.
                if (result["Status"]?.ToString() == "Error")
                {
                    FireStatus("Error in match API response.");
                    AppInsightsLogger.LogError(AppInsightsLogger.ServiceArea.Gedmatch, 
                        $"Match API returned Status=Error", "GedMatchProcessor.ProcessMatchJson");
                    return;
                }

                JToken? data = result["Data"];
                // A missing Data field also ends the stage without any chaining.
                if (data == null) { FireStatus("No match data in response."); return; }

                // Falls back to the kit number as the display name when the response has no base
                // kit name.
                _kitName = result["Base Kit Name"]?.ToString()?.Trim() ?? _kitNumber;
                string baseEmail = result["Base Kit Email"]?.ToString()?.Trim() ?? string.Empty;

                var kit = new DNA_Kits { company = "Gedmatch", guid = _kitNumber, name = _kitName };
                // A failure adding the company-level kit record is logged and tolerated. The
                // GM_Kit insert below is not wrapped, so a failure there goes to the outer catch.
                try { await _dbAdmin.Add_DNAKit(kit); }
                catch (Exception ex) 
                { 
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Gedmatch, 
                        $"Error adding DNA kit: {ex.Message}", "GedMatchProcessor.ProcessMatchJson");
                }

                var gmKit = new GM_Kit { kit_num = _kitNumber, name = _kitName, email = baseEmail };
                await _dbAdmin.AddGM_Kit(gmKit);

                int count = 0;
                // total counts every entry in Data, including those the cM filter later drops, so
                // count can finish below total.
                int total = data.Count();

                // Collect WikiTree IDs as we iterate, then gather trees after the match loop
                // so the progress bar counter stays on "Processing matches — N of M".
                var wikiTreeIdsToFetch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var m in data)
                {
                    // shared_cm must parse: a missing or malformed value throws and sends the rest
                    // of the response to the outer catch. NumberStyles.Number with the invariant
                    // culture accepts "1,234.5" as 1234.5.
                    decimal shared = decimal.Parse((string?)m["shared_cm"], NumberStyles.Number, CultureInfo.InvariantCulture);
                    // Both bounds are inclusive. Example: with MinCM 20, a match at 19.9 is
                    // skipped and one at 20 is kept.
                    if (shared < MinCM) continue;
                    if (shared > MaxCM) continue;

                    // The matched kit is saved before its match row. Optional numeric fields that
                    // are missing or non-numeric become 0.
                    var gk = new GM_Kit
                    {
                        kit_num = m["kit_num"]?.ToString(),
                        name = m["name"]?.ToString()?.Trim() ?? string.Empty,
                        email = m["email"]?.ToString(),
                        sex = m["sex"]?.ToString(),
                        mtHaplo = m["MT_haplo"]?.ToString(),
                        YHaplo = m["Y_haplo"]?.ToString(),
                        Source = m["source"]?.ToString(),
                        WTId = int.TryParse(m["WikiTreeID"]?.ToString(), out int wtid) ? wtid : 0,
                        WTNameID = m["WikiTreeNameID"]?.ToString() ?? string.Empty,
                        k2 = int.TryParse(m["k2"]?.ToString(), out int k2v) ? k2v : 0
                    };
                    // A kit without a name is labelled by its email.
                    if (string.IsNullOrEmpty(gk.name)) gk.name = gk.email;
                    await _dbAdmin.AddGM_Kit(gk);

                    // Missing or unparseable largest, X and generation values become 0. matchdate
                    // records local time at processing.
                    var match = new GM_Match
                    {
                        kita = _kitNumber,
                        kitb = m["kit_num"]?.ToString(),
                        shared = shared,
                        largest = decimal.TryParse((string?)m["largest"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal l) ? l : 0,
                        x_largest = decimal.TryParse((string?)m["x_largest"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal xl) ? xl : 0,
                        x_shared = decimal.TryParse((string?)m["x_shared_cm"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal xs) ? xs : 0,
                        gen = decimal.TryParse((string?)m["gen"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal g) ? g : 0,
                        matchdate = DateTime.Now
                    };
                    await _dbAdmin.AddGM_Match(match);

                    if (RunTree && !string.IsNullOrWhiteSpace(gk.WTNameID))
                        wikiTreeIdsToFetch.Add(gk.WTNameID!);

                    count++; _matchCount++;
                    // Status fires every 50 saved matches and on the last one. Example: 120
                    // entries with none filtered report at 50, 100 and 120.
                    if (count % 50 == 0 || count == total)
                        FireStatus($"Processing matches — {count} of {total} ({shared:N1} cM)", count);
                }

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch, 
                    $"Processed {count} matches from API response (total in data: {total})", 
                    "GedMatchProcessor.ProcessMatchJson");
                FireStatus($"Finished processing {count} matches.");

                // Gather WikiTrees now that the match loop has finished
                if (RunTree && wikiTreeIdsToFetch.Count > 0 && _isRunning)
                    await GatherWikiTrees(wikiTreeIdsToFetch);

                // A stop during match processing ends the run here without chaining further.
                if (!_isRunning) return;

                // Chain to next part: Chromo → ICW / Triag
                if (RunChromo)
                {
                    FireStatus("Navigating to segment page...");
                    RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
                    {
                        Url = "https://app.gedmatch.com/segment_search.php",
                        Action = BrowserAction.Navigate,
                        Delay = TimeSpan.FromSeconds(2)
                    });
                }
                else if (RunICW || RunTriag)
                {
                    FireStatus("Navigating to triangulation page...");
                    // The kit number rides in the triangulation URL as kit_num.
                    RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
                    {
                        Url = $"https://app.gedmatch.com/triangulate1.php?kit_num={_kitNumber}",
                        Action = BrowserAction.Navigate,
                        Delay = TimeSpan.FromSeconds(2)
                    });
                }
                else
                {
                    // With no further stage selected, the run ends here. Like FinishGather, it
                    // refreshes the kit summary and then raises GatherCompleted.
                    _isRunning = false;
                    // _isRunning is cleared before the refresh starts, so the run counts as
                    // finished even while the summary update is still pending.
                    FireStatus($"Gather complete. {_matchCount} matches saved.");
                    // Fire-and-forget: RefreshSummaryAndNotify catches its own errors and then
                    // raises GatherCompleted.
                    _ = RefreshSummaryAndNotify();
                }
            }
            catch (Exception ex)
            {
                // Any exception here, including a failed shared_cm parse, means no later stage is
                // requested.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gedmatch, 
                    "Error parsing match JSON", "GedMatchProcessor.ProcessMatchJson");
                FireStatus("Error processing matches: " + ex.Message);
            }
        }

        private async Task ProcessSegmentJson(string json)
        {
            try
            {
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch, 
                    $"ProcessSegmentJson called, JSON length={json.Length}", "GedMatchProcessor.ProcessSegmentJson");
                JObject result = JObject.Parse(json);
                // A missing errorNum counts as 0, meaning success.
                int errorNum = result["errorNum"]?.Value<int>() ?? 0;
                if (errorNum != 0)
                {
                    string errorMsg = result["errorMsg"]?.ToString() ?? "Unknown error";
                    AppInsightsLogger.LogError(AppInsightsLogger.ServiceArea.Gedmatch, 
                        $"Segment API error {errorNum}: {errorMsg}", "GedMatchProcessor.ProcessSegmentJson");
                    FireStatus($"Segment error: {errorMsg}");
                    // A segment error still hands off to triangulation, so one failed stage does
                    // not end the run.
                    ChainAfterSegments();
                    return;
                }

                // The segment API uses lowercase "data", unlike the match API's "Data".
                JToken? data = result["data"];
                if (data == null) 
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch, 
                        "Segment response missing 'data' field", "GedMatchProcessor.ProcessSegmentJson");
                    FireStatus("No segment data in response."); 
                    ChainAfterSegments();
                    return;
                }

                int total = data.Count();
                FireStatus($"Parsing {total} segments...");

                var segmentBatch = new List<GM_Segment>();
                var kitBatch = new List<GM_Kit>();
                var seenKits = new HashSet<string>();

                // Each row is cast to JObject, so a non-object row throws into the catch below,
                // which still chains onward.
                foreach (JObject cm in data)
                {
                    string? kit2 = cm["kit2"]?.ToString();
                    // Chromosome, positions, cM and SNP count each fall back to 0 when a value is
                    // missing or does not parse.
                    int chromo = int.TryParse(cm["chr"]?.ToString(), out int cr) ? cr : 0;
                    int p1 = int.TryParse(cm["startPos"]?.ToString(), out int sp) ? sp : 0;
                    int p2 = int.TryParse(cm["endPos"]?.ToString(), out int ep) ? ep : 0;
                    decimal cm2 = decimal.TryParse((string?)cm["cm"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal c) ? c : 0;
                    int snps = int.TryParse(cm["snps"]?.ToString(), out int sn) ? sn : 0;

                    // Each segment is stored twice, once from each kit's side, so segmentBatch
                    // ends with two rows per source row.
                    segmentBatch.Add(new GM_Segment
                    {
                        kita = _kitNumber, kitb = kit2, chromosome = chromo,
                        p1 = p1, p2 = p2, cm = cm2, snps = snps
                    });
                    segmentBatch.Add(new GM_Segment
                    {
                        kita = kit2!, kitb = _kitNumber, chromosome = chromo,
                        p1 = p1, p2 = p2, cm = cm2, snps = snps
                    });

                    string? kit2GmNum = kit2;
                    string? kit2Name = cm["name2"]?.ToString()?.Trim();
                    // A kit record is added once per kit number per response, and only when both
                    // the number and a name are present; seenKits.Add returns false for repeats.
                    if (!string.IsNullOrEmpty(kit2GmNum) && !string.IsNullOrEmpty(kit2Name)
                        && seenKits.Add(kit2GmNum))
                    {
                        kitBatch.Add(new GM_Kit
                        {
                            kit_num = kit2GmNum,
                            name = kit2Name,
                            email = cm["email2"]?.ToString(),
                            sex = cm["sex2"]?.ToString()
                        });
                    }
                }

                FireStatus($"Saving {segmentBatch.Count} segment records...");
                // All segment rows go to the database in one bulk call after parsing, rather than
                // one insert per row.
                await _dbAdmin.AddGM_SegmentsBulk(segmentBatch);
                // Adds source rows, not stored rows. Example: 300 rows in data add 300 here while
                // 600 records are saved.
                _segmentCount += total;

                // Kit records go in their own bulk call, skipped when no row had both a kit number
                // and a name.
                if (kitBatch.Count > 0)
                {
                    FireStatus($"Saving {kitBatch.Count} kit records...");
                    await _dbAdmin.AddGM_KitsBulk(kitBatch);
                }

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch, 
                    $"Processed {total} segments ({segmentBatch.Count} records, {kitBatch.Count} kits)", 
                    "GedMatchProcessor.ProcessSegmentJson");
                FireStatus($"Finished processing {total} segments.");

                // Every outcome of this method, whether success, API error, missing data or
                // exception, ends with this hand-off.
                ChainAfterSegments();
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gedmatch, 
                    "Error parsing segment JSON", "GedMatchProcessor.ProcessSegmentJson");
                FireStatus("Error processing segments: " + ex.Message);
                ChainAfterSegments();
            }
        }

        /// <summary>
        /// This is the hand-off after the segment stage, whatever its outcome. It ends the run here
        /// when neither ICW nor triangulation was requested, and does nothing after a stop.
        /// </summary>
        private void ChainAfterSegments()
        {
            // After a Stop or session expiry, nothing further is chained and no completion is
            // raised.
            if (!_isRunning) return;
            if (RunICW || RunTriag)
            {
                FireStatus("Navigating to triangulation page...");
                RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
                {
                    Url = $"https://app.gedmatch.com/triangulate1.php?kit_num={_kitNumber}",
                    Action = BrowserAction.Navigate,
                    Delay = TimeSpan.FromSeconds(2)
                });
            }
            else
            {
                // Like the no-further-stage path in ProcessMatchJson, this ends as FinishGather
                // does: the kit summary is refreshed and then GatherCompleted is raised.
                _isRunning = false;
                // Ends a run that has no triangulation stage, reporting match and segment totals.
                FireStatus($"Gather complete. {_matchCount} matches, {_segmentCount} segments saved.");
                _ = RefreshSummaryAndNotify();
            }
        }

        // ===================================================================
        // AutoSegment ZIP processing
        // ===================================================================

        // Processes an AutoSegment ZIP through AutoSegmentProcessor, reporting progress via status events.
        public async Task ProcessAutoSegmentZip(string zipUrl, string kitNumber)
        {
            // Only a null kitNumber falls back to the current kit; a whitespace argument trims to
            // an empty string and is used as is.
            string kitNum = kitNumber?.Trim() ?? _kitNumber;
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch,
                $"Starting AutoSegment ZIP processing for {kitNum}", "GedMatchProcessor.ProcessAutoSegmentZip");
            // The ZIP processor writes through this processor's database manager and reports
            // progress through FireStatus.
            var processor = new AutoSegmentProcessor(_dbAdmin, msg => FireStatus(msg));
            await processor.ProcessFromUrl(zipUrl, kitNum, _exportDir);
        }

        // ===================================================================
        // Cluster JSON processing (matches + segments from getAllKitsCluster)
        // ===================================================================

        // Parses the cluster JSON returned by getAllKitsCluster.nocache.php.
        // Reads "kitNum" from inside the JSON, falling back to kitNumberHint only if the field is absent.
        // Nodes → GM_Match rows + kit records.
        // Embedded segments → GM_Segment rows (both directions).
        // Links → GM_ICW rows.
        public async Task ProcessClusterJson(string json, string? kitNumberHint)
        {
            try
            {
                JObject clusterData = JObject.Parse(json);

                // The kit named in the JSON wins. The hint and then the current kit are used only
                // when kitNum is absent, because ?? tests only for null. _kitNumber itself is
                // never changed here.
                string? jsonKitNum = (string?)clusterData["kitNum"]?.ToString()?.Trim();
                string  probandKit = jsonKitNum ?? kitNumberHint?.Trim() ?? _kitNumber;
                string  probandName  = clusterData["name"]?.ToString()?.Trim() ?? probandKit;
                string  probandEmail = clusterData["email"]?.ToString()?.Trim() ?? string.Empty;

                JArray? nodes = clusterData["nodes"] as JArray;
                // An empty or missing node list ends processing before anything is written.
                if (nodes == null || nodes.Count == 0)
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch,
                        "Cluster JSON has no nodes", "GedMatchProcessor.ProcessClusterJson");
                    FireStatus("No cluster data found on page.");
                    return;
                }

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch,
                    $"Processing cluster data: {nodes.Count} nodes for kit {probandKit} ({probandName}), " +
                    $"cM range {clusterData["lowercm"]}-{clusterData["uppercm"]}",
                    "GedMatchProcessor.ProcessClusterJson");
                FireStatus($"Processing {nodes.Count} cluster matches for {probandName}...");

                var probandDnaKit = new DNA_Kits { company = "Gedmatch", guid = probandKit, name = probandName };
                // Errors adding the proband's company-level kit are ignored silently.
                try { await _dbAdmin.Add_DNAKit(probandDnaKit); }
                catch { }
                await _dbAdmin.AddGM_Kit(new GM_Kit { kit_num = probandKit, name = probandName, email = probandEmail });

                var kitBatch          = new List<GM_Kit>();
                var segmentBatch      = new List<GM_Segment>();
                var seenKits          = new HashSet<string>();
                // Map node index → kit_num so ICW links can be resolved to kit_nums later.
                var indexToKit        = new Dictionary<int, string>();
                int matchCount        = 0;

                foreach (JObject node in nodes)
                {
                    // A node's kit number is read from kitnum or kitnumber; a node with neither is
                    // skipped entirely.
                    string? matchKit = node["kitnum"]?.ToString() ?? node["kitnumber"]?.ToString();
                    if (string.IsNullOrEmpty(matchKit)) continue;

                    // A node with no index is never mapped, so any link that points to it is
                    // dropped later.
                    int gridPos = (int?)node["index"] ?? -1;
                    if (gridPos >= 0) indexToKit[gridPos] = matchKit;

                    string name  = node["name"]?.ToString()?.Trim() ?? string.Empty;
                    string? email = node["email"]?.ToString();
                    decimal cM   = decimal.TryParse((string?)node["cM"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal cmVal) ? cmVal : 0m;
                    decimal largestSeg = decimal.TryParse((string?)node["largestSegment"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal lseg) ? lseg : 0m;

                    // The first node seen for a kit supplies its kit record; repeated nodes for
                    // that kit add nothing more.
                    if (seenKits.Add(matchKit))
                    {
                        kitBatch.Add(new GM_Kit
                        {
                            kit_num = matchKit,
                            name    = string.IsNullOrEmpty(name) ? email : name,
                            email   = email
                        });
                    }

                    // Only create a match record if there's shared DNA (cM > 0).
                    if (cM > 0m)
                    {
                        // Cluster matches carry only shared and largest cM; X and generation
                        // fields are left unset.
                        var match = new GM_Match
                        {
                            kita      = probandKit,
                            kitb      = matchKit,
                            shared    = cM,
                            largest   = largestSeg,
                            matchdate = DateTime.Now
                        };
                        await _dbAdmin.AddGM_Match(match);
                        matchCount++;
                    }

                    // Embedded segments (bidirectional insert)
                    string? segSrc = node["segments"]?.ToString();
                    if (!string.IsNullOrEmpty(segSrc) && segSrc != "[]")
                    {
                        try
                        {
                            // A parse failure for one node's segments is logged, and processing
                            // moves on to the next node.
                            JArray segs = JArray.Parse(segSrc);
                            foreach (JObject seg in segs)
                            {
                                int chromo = (int?)seg["chromosome"] ?? 0;
                                int p1     = (int?)seg["start"]      ?? 0;
                                int p2     = (int?)seg["end"]        ?? 0;
                                decimal segCm = decimal.TryParse((string?)seg["seg_cm"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal sc) ? sc : 0m;
                                int snps   = (int?)seg["num_snps"]   ?? 0;

                                // Stored from both kits' sides, as in ProcessSegmentJson.
                                segmentBatch.Add(new GM_Segment
                                {
                                    kita = probandKit, kitb = matchKit, chromosome = chromo,
                                    p1 = p1, p2 = p2, cm = segCm, snps = snps
                                });
                                segmentBatch.Add(new GM_Segment
                                {
                                    kita = matchKit, kitb = probandKit, chromosome = chromo,
                                    p1 = p1, p2 = p2, cm = segCm, snps = snps
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Gedmatch,
                                $"Error parsing embedded segments for {matchKit}: {ex.Message}",
                                "GedMatchProcessor.ProcessClusterJson");
                        }
                    }

                    if ((matchCount) % 50 == 0)
                        FireStatus($"Processing cluster matches — {matchCount} of {nodes.Count}");
                }

                // Kit and segment records are saved in bulk after the node loop; match rows were
                // already inserted one at a time inside it.
                if (kitBatch.Count > 0)
                    await _dbAdmin.AddGM_KitsBulk(kitBatch);

                if (segmentBatch.Count > 0)
                {
                    FireStatus($"Saving {segmentBatch.Count} segment records from cluster...");
                    await _dbAdmin.AddGM_SegmentsBulk(segmentBatch);
                }

                // ICW links from cluster JSON, resolved to kit_nums
                JArray? links = clusterData["links"] as JArray;
                int icwCount = 0;
                if (links != null && links.Count > 0)
                {
                    FireStatus($"Processing {links.Count} ICW links...");
                    foreach (JObject link in links)
                    {
                        // A missing source or target becomes -1, which is never a map key, so that
                        // link is skipped.
                        int from = (int?)link["source"] ?? -1;
                        int to   = (int?)link["target"] ?? -1;
                        if (indexToKit.TryGetValue(from, out string? kitA) &&
                            indexToKit.TryGetValue(to,   out string? kitB))
                        {
                            // Each link that resolves becomes one ICW row, written one at a time.
                            await _dbAdmin.AddGM_ICW(new GM_ICW { kita = kitA, kitb = kitB });
                            icwCount++;
                        }
                    }
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch,
                        $"Processed {icwCount} ICW links from cluster",
                        "GedMatchProcessor.ProcessClusterJson");
                }

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch,
                    $"Cluster processing complete: {matchCount} matches, {kitBatch.Count} kits, " +
                    $"{segmentBatch.Count} segments, {icwCount} ICW links",
                    "GedMatchProcessor.ProcessClusterJson");
                // Halving reports source segments rather than stored rows. Example: 40 stored rows
                // report as 20 segments.
                FireStatus($"Cluster data processed: {matchCount} matches, {segmentBatch.Count / 2} segments, {icwCount} ICW links.");
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gedmatch,
                    "Error processing cluster JSON", "GedMatchProcessor.ProcessClusterJson");
                FireStatus("Error processing cluster: " + ex.Message);
            }
        }

        // ===================================================================
        // Common Ancestors processing (getCommonAncestors.nocache.php)
        // ===================================================================

        public async Task ProcessCommonAncestorsJson(string json, string baseKit)
        {
            try
            {
                // The body must be a JSON array; an empty array logs and returns without writing
                // anything.
                JArray records = JArray.Parse(json);
                if (records.Count == 0)
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch,
                        "No common ancestor records found", "GedMatchProcessor.ProcessCommonAncestorsJson");
                    return;
                }

                FireStatus($"Processing {records.Count} common ancestor records...");

                var batch = new List<GM_CommonAncestor>();
                foreach (JObject rec in records)
                {
                    // Strip HTML tags from first name (GEDmatch sometimes includes <br> etc.)
                    string firstName = Regex.Replace(rec["tp_firstName"]?.ToString() ?? string.Empty, "<.*?>", "").Trim();
                    decimal matchCM = decimal.TryParse((string?)rec["match_cM"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal cm) ? cm : 0m;

                    batch.Add(new GM_CommonAncestor
                    {
                        kita           = baseKit,
                        kitb           = rec["kit"]?.ToString() ?? rec["match_url"]?.ToString(),
                        match_name     = rec["match_name"]?.ToString(),
                        match_cM       = matchCM,
                        ancestor_name  = rec["aca_representative"]?.ToString(),
                        first_name     = firstName,
                        last_name      = rec["tp_lastName"]?.ToString(),
                        birth_year     = rec["tp_birthYear"]?.ToString(),
                        death_year     = rec["tp_deathYear"]?.ToString(),
                        birth_location = rec["tp_birthLocation"]?.ToString(),
                        death_location = rec["tp_deathLocation"]?.ToString(),
                        descendant     = rec["tp_descendant"]?.ToString(),
                        tree_id        = rec["tree_url"]?.ToString(),
                        tree_name      = rec["tree_name"]?.ToString(),
                    });
                }

                // The batch is saved in one call keyed by the base kit.
                await _dbAdmin.AddGM_CommonAncestorsBulk(baseKit, batch);
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch,
                    $"Processed {batch.Count} common ancestor records for kit {baseKit}",
                    "GedMatchProcessor.ProcessCommonAncestorsJson");
                FireStatus($"Common ancestors processed: {batch.Count} records.");
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gedmatch,
                    "Error processing common ancestors JSON", "GedMatchProcessor.ProcessCommonAncestorsJson");
                FireStatus("Error processing common ancestors: " + ex.Message);
            }
        }

        // ===================================================================
        // Common Locations processing (getLocations.nocache.php)
        // ===================================================================

        public async Task ProcessCommonLocationsJson(string json, string baseKit)
        {
            try
            {
                // Each outer element is cast to JObject; one without a surnameClusters array is
                // skipped.
                JArray outerArray = JArray.Parse(json);
                if (outerArray.Count == 0)
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch,
                        "No location cluster records found", "GedMatchProcessor.ProcessCommonLocationsJson");
                    return;
                }

                int totalClusters = outerArray.Count;
                FireStatus($"Processing {totalClusters} location clusters...");

                var batch = new List<GM_CommonLocation>();
                foreach (JToken outerToken in outerArray)
                {
                    // Each outer element holds a surnameClusters array.
                    JObject root = (JObject)outerToken;
                    JArray? surnameClusters = root["surnameClusters"] as JArray;
                    if (surnameClusters == null) continue;

                    foreach (JObject sc in surnameClusters)
                    {
                        // Tags are stripped from the location text, as for other HTML fields.
                        string locName = Regex.Replace(sc["location"]?.ToString() ?? string.Empty, "<.*?>", "").Trim();

                        string matchRaw = sc["match_linked_to_tree"]?.ToString() ?? string.Empty;
                        string matchName = Regex.Replace(matchRaw, "<.*?>", "").Trim();

                        decimal matchCM = 0m;
                        // cM is read from the first number that sits directly between tags in the
                        // raw HTML. Example: "<a>Match A</a> (<b>23.4</b> cM)" gives 23.4. With no
                        // such number, it stays 0.
                        var cmM = Regex.Match(matchRaw, ">([\\d.]+)<");
                        if (cmM.Success) decimal.TryParse(cmM.Groups[1].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out matchCM);

                        // strip "(N cM)" suffix from the match name
                        int parenIdx = matchName.IndexOf(" cM)");
                        // Example: "Match A (23.4 cM)" finds " cM)" and then the "(" before it,
                        // leaving "Match A". A "(" at position 0 is not cut, since open must be
                        // above 0.
                        if (parenIdx > 0)
                        {
                            int open = matchName.LastIndexOf('(', parenIdx);
                            if (open > 0) matchName = matchName.Substring(0, open).Trim();
                        }

                        // Replace <br> variants with newlines, then strip remaining HTML.
                        string treePersonsRaw = (sc["treepersons"]?.ToString() ?? string.Empty)
                            .Replace("<br>", "\n").Replace("<\\/br>", "\n").Replace("</br>", "\n");
                        string treePersons = Regex.Replace(treePersonsRaw, "<.*?>", "").Trim();

                        // A missing person count is stored as 0.
                        int personCount = (int?)sc["treeperson_linked_to_location"] ?? 0;

                        batch.Add(new GM_CommonLocation
                        {
                            kita         = baseKit,
                            match_name   = matchName,
                            match_cM     = matchCM,
                            location     = locName,
                            person_count = personCount,
                            tree_persons = treePersons,
                        });
                    }
                }

                await _dbAdmin.AddGM_CommonLocationsBulk(baseKit, batch);
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch,
                    $"Processed {batch.Count} location records for kit {baseKit}",
                    "GedMatchProcessor.ProcessCommonLocationsJson");
                FireStatus($"Location data processed: {batch.Count} records.");
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gedmatch,
                    "Error processing common locations JSON", "GedMatchProcessor.ProcessCommonLocationsJson");
                FireStatus("Error processing locations: " + ex.Message);
            }
        }

        // ===================================================================
        // ICW / Triangulation processing
        // ===================================================================

        private async Task ProcessICWJson(string json)
        {
            try
            {
                // The triangulation body must be a JSON object; its records sit under matchData.
                JToken? matchData = JObject.Parse(json)["matchData"];
                if (matchData == null)
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch, 
                        "ICW response missing 'matchData' field", "GedMatchProcessor.ProcessICWJson");
                    FireStatus("No ICW data in response.");
                    // Triangulation is the last stage, so every outcome, including no data, an
                    // exception or success, ends the run through FinishGather.
                    FinishGather();
                    return;
                }

                int total = matchData.Count();
                FireStatus($"Parsing {total:N0} ICW records...");

                // Pre-sized to the record count, since one ICW row is produced per record.
                var icwList = new List<GM_ICW>(total);
                int count = 0;
                foreach (JObject m in matchData)
                {
                    // The first present key wins, even if its value fails to parse; example:
                    // total_cm holding "n/a" leaves 0 and shared_cm is not tried.
                    float totalcM = 0;
                    if (m["total_cm"] != null)
                        float.TryParse((string?)m["total_cm"], NumberStyles.Float, CultureInfo.InvariantCulture, out totalcM);
                    else if (m["totalCM"] != null)
                        float.TryParse((string?)m["totalCM"], NumberStyles.Float, CultureInfo.InvariantCulture, out totalcM);
                    else if (m["shared_cm"] != null)
                        float.TryParse((string?)m["shared_cm"], NumberStyles.Float, CultureInfo.InvariantCulture, out totalcM);
                    else if (m["cM"] != null)
                        float.TryParse((string?)m["cM"], NumberStyles.Float, CultureInfo.InvariantCulture, out totalcM);
                    else if (m["kit1"]?["shared_cm"] != null)
                        float.TryParse((string?)m["kit1"]?["shared_cm"], NumberStyles.Float, CultureInfo.InvariantCulture, out totalcM);

                    // Both kits come from nested ref_num fields, and either may be null when
                    // absent.
                    icwList.Add(new GM_ICW
                    {
                        kita = (string?)(m["kit1"]?["ref_num"]),
                        kitb = (string?)(m["kit2"]?["ref_num"]),
                        totalCM = totalcM
                    });

                    count++;
                    // Progress during parsing is reported only every 10,000 records because
                    // responses can be very large.
                    if (count % 10000 == 0)
                        FireStatus($"Parsing ICW — {count:N0} of {total:N0}", count);
                }

                FireStatus($"Saving {total:N0} ICW records to database...", count);
                // One bulk call writes all parsed ICW rows at once.
                await _dbAdmin.AddGM_ICWBulk(icwList);
                _icwCount += count;

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch, 
                    $"Processed {count} ICW records (bulk insert)", "GedMatchProcessor.ProcessICWJson");
                FireStatus($"Finished processing {count:N0} ICW records.");
                FinishGather();
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gedmatch, 
                    "Error parsing ICW JSON", "GedMatchProcessor.ProcessICWJson");
                FireStatus("Error processing ICW: " + ex.Message);
                FinishGather();
            }
        }

        private void FinishGather()
        {
            // Clears the flag unconditionally, so a run already stopped still gets a completion
            // message and event.
            _isRunning = false;
            FireStatus($"Gather complete. {_matchCount} matches, {_segmentCount} segments, {_icwCount} ICW records saved.");
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch, 
                $"Gather complete: {_matchCount} matches, {_segmentCount} segments, {_icwCount} ICW", 
                "GedMatchProcessor.FinishGather");

            // Refresh the kit summary so the kit list shows correct statuses, then notify listeners.
            _ = RefreshSummaryAndNotify();
        }

        private async Task RefreshSummaryAndNotify()
        {
            try
            {
                // The summary is updated for the current kit only; with no kit set the update is
                // skipped but the event still fires.
                if (!string.IsNullOrEmpty(_kitNumber))
                    await _dbAdmin.UpdateKitSummary("Gedmatch", _kitNumber);
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gedmatch,
                    "Post-gather kit summary refresh failed", "GedMatchProcessor.RefreshSummaryAndNotify");
            }

            // Raised after the summary update has finished or failed, so listeners see refreshed
            // statuses whenever the update succeeded.
            GatherCompleted?.Invoke(this, EventArgs.Empty);
        }

        // ===================================================================
        // Navigation
        // ===================================================================

        public void OnNavigationStarted(BrowserRequestEventArgs args)
        {
            // Counts every navigation start, including those outside a gather.
            NavigationRequestCount++;
        }

        public void OnNavigationCompleted(BrowserRequestEventArgs args)
        {
            string url = args.Url;
            if (string.IsNullOrEmpty(url)) return;

            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch, 
                $"Navigation completed: {url} (IsRunning={_isRunning})", 
                "GedMatchProcessor.OnNavigationCompleted");

            // Only the kit-selection page after login produces a status. Stage pages are not acted
            // on here; the page-loaded hooks handle them.
            if (url.Contains("select.php"))
            {
                FireStatus("Login successful — reading kit list...");
            }
        }

        /// <summary>
        /// Navigation is pushed through RequestBrowserAction, so no next URL is ever pulled from
        /// here.
        /// </summary>
        public string GetNextUrl() => string.Empty;

        // ===================================================================
        // WikiTree gather
        // ===================================================================

        // Gathers WikiTree records for the supplied (unique) WikiTree IDs, skipping any
        // already cached within RefreshDaysThreshold days unless ForceRefresh is set.
        // Progress is reported via StatusChanged events.
        private async Task GatherWikiTrees(IReadOnlyCollection<string> wikiTreeIds)
        {
            // Freshness is checked one ID at a time before any fetch, so the counts logged below
            // are exact.
            var toFetch = new List<string>(wikiTreeIds.Count);
            foreach (var id in wikiTreeIds)
            {
                // ForceRefresh bypasses the cache check; otherwise an ID counts as cached when
                // HasFreshWikiTree reports data within RefreshDaysThreshold days.
                if (ForceRefresh || !await _dbAdmin.HasFreshWikiTree(id, RefreshDaysThreshold))
                    toFetch.Add(id);
            }

            // Example: 12 IDs with 9 still fresh give 3 to fetch and 9 skipped.
            int skipped = wikiTreeIds.Count - toFetch.Count;
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch,
                $"WikiTree gather for kit {_kitNumber}: {toFetch.Count} to fetch, {skipped} already cached (within {RefreshDaysThreshold} days)",
                "GedMatchProcessor.GatherWikiTrees");

            if (toFetch.Count == 0)
            {
                FireStatus($"All {wikiTreeIds.Count} WikiTree(s) already cached.");
                return;
            }

            FireStatus($"Gathering {toFetch.Count} WikiTree(s) ({skipped} cached)...");

            int i = 0;
            foreach (var id in toFetch)
            {
                // A Stop or session expiry stops fetching before the next ID; trees already saved
                // stay saved.
                if (!_isRunning) break;

                i++;
                FireStatus($"WikiTree {i} of {toFetch.Count}: {id}", i);

                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    // Each ID gets its own DGedcom instance, which loads that tree and then saves
                    // it to the database.
                    var dg = new DGedcom(_exportDir, _dbName);
                    await dg.LoadWikiTree(id, "", "");
                    await dg.DGSaveToDB();
                    sw.Stop();
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gedmatch,
                        $"WikiTree {i}/{toFetch.Count} '{id}' loaded in {sw.ElapsedMilliseconds}ms",
                        "GedMatchProcessor.GatherWikiTrees");
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Gedmatch,
                        $"Error gathering WikiTree {i}/{toFetch.Count} '{id}' after {sw.ElapsedMilliseconds}ms: {ex.Message}",
                        "GedMatchProcessor.GatherWikiTrees");
                }

                // 250ms between fetches — polite pacing to avoid hammering the WikiTree API.
                if (_isRunning && i < toFetch.Count)
                    await Task.Delay(250);
            }
        }

        private void FireStatus(string message, int count = 0)
        {
            // Every status, progress and completion message from this class is raised through
            // here.
            StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = message, Count = count });
        }
    }
}
