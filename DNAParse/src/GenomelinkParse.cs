/*
 * Turns JSON responses captured from the site's DNA-match API into database rows, and drives an
 * embedded browser so more of those responses arrive. Process is the entry point: it strips the
 * query, looks at the URL path and hands the body to the match-list, match-detail or shared-match
 * handler, each of which parses with Newtonsoft JObjects and upserts through a DBManager that Init
 * prepares once. The owner id, the next-page cursor, the match currently being gathered and the
 * counters are instance fields shared by these handlers and the gathering loop, so one instance
 * serves one account at a time. GatherAdditionalData walks stored matches and navigates the
 * browser to each shared-matches page, and depends on the resulting responses being fed back into
 * Process. RunReports writes stored matches to CSV, and ResetMatchProcessing must be called before
 * WaitForMatchProcessingAsync for each new load.
 */
using DatabaseCore;
using AlnoTro.Logging;
using DotNetBrowser.Browser;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DNAParse
{
    /// <summary>
    /// Members used below such as ExportDir, token, RunICW and PCValues are not declared in this
    /// class.
    /// </summary>
    public class GenomelinkParse : GatherBase
    {
        /// <summary>
        /// Account id that every match, shared-match and kit row is stored under; 0 means not yet
        /// known. It is set from the URL path, from the page in the browser, or from kitId in
        /// RunReports, and ProcessMatchList refuses to save anything while it is 0 or less.
        /// </summary>
        public int ownerUserId;
        /// <summary>
        /// Becomes the kit name in SaveOwnerAsKit; ExtractOwnerFromBrowser only fills it while it
        /// is null, empty or still starts with the fallback prefix.
        /// </summary>
        public string profileName;
        public override string Company { get; set; } = "Genomelink";

        // Event fired when Cloudflare challenge is detected during gathering
        public event EventHandler<string> CloudflareChallengeDetected;

        // Event fired when the Genomelink session (401) expires mid-gather
        public event EventHandler<string> SessionExpired;

        public System.Collections.Generic.List<ProfileItem> pil = new System.Collections.Generic.List<ProfileItem>();
        /// <summary>
        /// Running count of parsed list entries across all pages; it is reset by
        /// ResetMatchProcessing and only appears in log messages here.
        /// </summary>
        public int _matchesProcessed;
        /// <summary>
        /// Raw meta.next value of the last match-list page; HasMoreMatches is derived from the same
        /// value.
        /// </summary>
        public string _nextPageParams;
        /// <summary>
        /// Path of the first match-list URL with the query removed; it is kept from the first
        /// response and never overwritten.
        /// </summary>
        private string _matchListBaseUrl;
        /// <summary>
        /// Match id whose shared-matches page GatherAdditionalData is loading, used by
        /// ProcessSharedMatches when the response URL carries no usable match id.
        /// </summary>
        public int _currentGatherMatchUserId;
        /// <summary>
        /// Re-entrancy guard so that only one Show More click sequence runs at a time.
        /// </summary>
        private bool _autoLoadingPages;
        /// <summary>
        /// Source for the pending debounce delay; replacing it after Cancel() discards the earlier
        /// pending signal.
        /// </summary>
        private CancellationTokenSource _matchDebounceTimer;
        /// <summary>
        /// Completed with true by the debounce and with false by a wait timeout; it stays completed
        /// until ResetMatchProcessing replaces it. RunContinuationsAsynchronously keeps awaiting
        /// code from running inline on the thread that calls TrySetResult.
        /// </summary>
        TaskCompletionSource<bool> _matchProcessingComplete = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        DBManager dbAdmin = new DBManager();
        /// <summary>
        /// Single-slot gate so that concurrent Init calls run InitDB at most once.
        /// </summary>
        private readonly SemaphoreSlim _initLock = new SemaphoreSlim(1, 1);

        // Use IBrowser from DotNetBrowser directly
        private IBrowser _browser;

        // Pause data gathering while Cloudflare challenge is active
        private TaskCompletionSource<bool> _cloudflarePauseSignal;
        /// <summary>
        /// Set when a challenge is raised and cleared when it is resolved; the gather loop checks
        /// it before each match.
        /// </summary>
        private bool _cloudflareDetected;
        private volatile bool _sessionExpired;

        /// <summary>
        /// Written only inside _initLock; EnsureInitialized reads it without the lock as a fast
        /// path.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// True while the last match-list response carried a non-empty meta.next.
        /// </summary>
        public bool HasMoreMatches { get; private set; }

        /// <summary>
        /// Leaves _browser null, so the page-clicking, owner lookup and navigation steps all return
        /// early or skip their browser work.
        /// </summary>
        public GenomelinkParse() { }

        public GenomelinkParse(string exportDir, string dbName, string token, IBrowser browser)
            : base(exportDir, dbName, token)
        {
            // The browser is used both to run page scripts and to navigate to shared-match pages.
            _browser = browser;

            // Ensure export directory exists
            try
            {
                exportDir = exportDir.Replace("file://", "");
                ExportDir = exportDir;

                // Any failure in this block, including a null exportDir, is swallowed, so a
                // missing directory only shows up when RunReports opens the CSV.
                if (!Directory.Exists(ExportDir))
                {
                    Directory.CreateDirectory(ExportDir);
                }
            }
            catch { }

            this.dbName = dbName;
            // Receives the stripped path, because exportDir was reassigned inside the try.
            dbAdmin.ExportDir = exportDir;
        }

        /// <summary>
        /// Double-checked initialisation: a second caller waits on the semaphore and then finds the
        /// flag already set. If InitDB throws, the flag stays false and the finally still releases
        /// the lock, so the next call retries.
        /// </summary>
        public async Task Init()
        {
            // Use lock to prevent concurrent DB initialization
            await _initLock.WaitAsync();
            try
            {
                if (!_isInitialized)
                {
                    await dbAdmin.InitDB(dbName, false);
                    _isInitialized = true;
                }
            }
            finally
            {
                _initLock.Release();
            }
        }

        /// <summary>
        /// Skips the semaphore once initialised; Init checks the flag again under the lock, so a
        /// race here at worst costs one extra wait.
        /// </summary>
        private async Task EnsureInitialized()
        {
            if (!_isInitialized)
            {
                await Init();
            }
        }

        /// <summary>
        /// Raise the Cloudflare challenge detected event
        /// </summary>
        public void RaiseCloudflareChallengeEvent(string message)
        {
            // The flag is set before the event is raised, so the gather loop pauses at its next
            // match even if a handler throws.
            _cloudflareDetected = true;
            CloudflareChallengeDetected?.Invoke(this, message);
        }

        /// <summary>
        /// Signal that Cloudflare has been resolved (user completed challenge)
        /// </summary>
        public void SignalCloudflareResolved()
        {
            _cloudflareDetected = false;
            // The null check is needed because the signal only exists after the loop has started
            // waiting. If the challenge is resolved before then, the cleared flag alone keeps the
            // loop from pausing.
            _cloudflarePauseSignal?.TrySetResult(true);
        }

        /// <summary>
        /// Wait for Cloudflare challenge to be resolved if one is active
        /// </summary>
        private async Task WaitForCloudflareResolution(CancellationToken token)
        {
            // A new completion source is made for each pause. Cancelling the token turns it into a
            // cancelled task, so the await throws and the exception leaves GatherAdditionalData.
            if (_cloudflareDetected)
            {
                _cloudflarePauseSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (var reg = token.Register(() => _cloudflarePauseSignal.TrySetCanceled()))
                {
                    await _cloudflarePauseSignal.Task;
                }
            }
        }

        /// <summary>
        /// Must run before each new load: the completion source is never reset once completed, so
        /// without this a later wait would return the old result at once.
        /// </summary>
        public void ResetMatchProcessing()
        {
            _matchesProcessed = 0;
            _matchProcessingComplete = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Returns true only if the debounce fires before timeoutMs. A timeout completes the shared
        /// source with false instead of throwing, and that false then persists until the next
        /// reset.
        /// </summary>
        public async Task<bool> WaitForMatchProcessingAsync(int timeoutMs)
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            try
            {
                // The registration is disposed on return, so a timeout that fires after the
                // debounce has completed the task has no effect.
                using var reg = cts.Token.Register(() => _matchProcessingComplete.TrySetResult(false));
                return await _matchProcessingComplete.Task;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each call restarts a 2000 ms quiet window. For example, pages handled at t=0 s and t=1.5
        /// s signal once, at about t=3.5 s.
        /// </summary>
        private void SignalMatchProcessingComplete()
        {
            // Signal after a debounce window — when more data arrives, Cancel() aborts before callback fires.
            _matchDebounceTimer?.Cancel();
            _matchDebounceTimer = new CancellationTokenSource();
            var debounceToken = _matchDebounceTimer.Token;

            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(2000, debounceToken);
                    // Covers cancellation that arrives just as the delay ends.
                    if (!debounceToken.IsCancellationRequested)
                        _matchProcessingComplete.TrySetResult(true);
                }
                catch (OperationCanceledException) { }
            });
        }

        /// <summary>
        /// Main entry point — routes API responses to specific handlers based on URL patterns.
        /// </summary>
        public async Task Process(string url, string body)
        {
            await EnsureInitialized();
            // The query is dropped so that page or filter parameters do not affect the path
            // matching below.
            var baseUrl = url.Split('?')[0];

            // Shared-match paths are tested first; paths that match neither prefix are ignored
            // without logging.
            if (baseUrl.Contains("/dna-match/api/shared/"))
            {
                // ICW (In Common With) match data
                await ProcessSharedMatches(url, body);
            }
            else if (baseUrl.Contains("/dna-match/api/match/"))
            {
                // Check whether this is a single-match detail endpoint
                // (api/match/{ownerId}/{matchId}) vs. the match list (api/match/{ownerId}).
                var afterPrefix = baseUrl.Substring(baseUrl.IndexOf("/dna-match/api/match/") + "/dna-match/api/match/".Length);
                // For example, ".../dna-match/api/match/123" gives ["123"] and is a list, while
                // ".../match/123/456" gives two segments and is a single-match detail.
                var segments = afterPrefix.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

                if (segments.Length >= 2)
                {
                    // {ownerId}/{matchId} — individual match detail
                    await ProcessMatchDetail(url, body);
                }
                else
                {
                    // {ownerId} — full match list
                    await ProcessMatchList(url, body);
                }
            }
        }

        /// <summary>
        /// Parses the match list response (/dna-match/api/match/{ownerId}).
        /// Extracts a page of matches and stores each in Genomelink_Matches.
        /// </summary>
        public async Task ProcessMatchList(string url, string body)
        {
            try
            {
                // The outer catch logs bad JSON without rethrowing; in that case no completion
                // signal is sent.
                var json = JObject.Parse(body);
                var data = json["data"] as JArray;

                // An empty or missing data array still updates the cursor and can trigger another
                // Show More click.
                if (data == null || data.Count == 0)
                {
                    // No more matches — check meta.next
                    var nextPage = json["meta"]?["next"]?.ToString();
                    HasMoreMatches = !string.IsNullOrEmpty(nextPage);
                    _nextPageParams = nextPage;

                    // Store base URL on first call (before any Show More is clicked)
                    if (string.IsNullOrEmpty(_matchListBaseUrl))
                    {
                        _matchListBaseUrl = url.Split('?')[0];
                    }

                    if (HasMoreMatches)
                    {
                        // More pages exist — auto-navigate and click Show More
                        await FetchNextMatchPage();
                    }
                    return;
                }

                // Owner user_id from URL path: /api/match/{ownerUserId}
                ExtractOwnerUserIdFromUrl(url, "/dna-match/api/match/");

                // If we still don't have an owner, try to get it from the browser context
                if (ownerUserId == 0)
                {
                    // This is skipped when there is no browser, and it leaves ownerUserId at 0 if
                    // the page gives no positive number.
                    await ExtractOwnerFromBrowser();
                }

                // Abort rather than silently saving matches under a fabricated owner id
                // (1) — that would mislabel every match to a non-existent kit and then be
                // unrecoverably overwritten by UPSERT on the (userId, ownerUserId) key once a
                // real id is obtained.
                if (ownerUserId <= 0)
                {
                    AppInsightsLogger.LogError(new InvalidOperationException("Genomelink owner user id could not be determined"), AppInsightsLogger.ServiceArea.General,
                        "Aborting Genomelink match processing: the logged-in account could not be identified; matches were NOT saved (they would be mislabeled under a fabricated owner). Ensure you are logged in and reload.",
                        "ProcessMatchList");
                    // Signals completion even on abort, so a waiter returns after the debounce
                    // instead of running into its timeout.
                    SignalMatchProcessingComplete();
                    return;
                }

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.General,
                    $"ProcessMatchList: {data.Count} matches for user {ownerUserId} (url: {url})",
                    "ProcessMatchList");

                // Process each match
                foreach (var match in data)
                {
                    // Each entry has its own try block, so one entry whose value cannot be
                    // converted (e.g. a non-numeric user_id) skips only that match.
                    try
                    {
                        var dbItem = ParseMatchObject(match);
                        // The owner from the URL or page replaces anything the parser set.
                        dbItem.ownerUserId = ownerUserId;
                        // AddOrUpdateMatch logs its own database errors and does not rethrow, so
                        // the counter below still counts an entry whose save failed.
                        await AddOrUpdateMatch(dbItem);
                        _matchesProcessed++;
                    }
                    catch (Exception mex)
                    {
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.General,
                            $"Skipped a malformed Genomelink match: {mex.Message}",
                            "ProcessMatchList");
                    }
                }

                // Store the base URL from the first response to replicate for page 2+
                if (string.IsNullOrEmpty(_matchListBaseUrl))
                {
                    _matchListBaseUrl = url.Split('?')[0];
                }

                // Check for more matches
                var metaNext = json["meta"]?["next"]?.ToString();
                // For example, meta.next "?page=3" sets HasMoreMatches to true, while a missing or
                // empty value ends the loop.
                HasMoreMatches = !string.IsNullOrEmpty(metaNext);
                _nextPageParams = metaNext;

                // The click makes the page request the next batch, and that response comes back
                // through Process into this method again. This repeats until meta.next is empty or
                // the button is not found.
                if (HasMoreMatches)
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.General,
                        $"More matches available: {metaNext} ({_matchesProcessed} loaded so far)",
                        "ProcessMatchList");

                    // Auto-click "Show More" until all matches are loaded
                    await FetchNextMatchPage();
                }
                else
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.General,
                        $"All matches loaded: {_matchesProcessed} total",
                        "ProcessMatchList");
                }

                // Save owner as a kit
                await SaveOwnerAsKit();
                // Runs after every page; since each call restarts the debounce, waiters complete
                // about two seconds after the last page. SaveOwnerAsKit also runs per page but
                // inserts the kit only once.
                SignalMatchProcessingComplete();
            }
            catch (Exception e)
            {
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.General,
                    "Error processing match list from " + url,
                    "ProcessMatchList");
            }
        }

        /// <summary>
        /// Load the next page of matches by clicking the page's Show More button.
        /// </summary>
        private async Task FetchNextMatchPage()
        {
            // Both the missing-browser return and the busy-flag return leave the page unclicked.
            if (_browser == null) return;
            if (_autoLoadingPages) return;
            _autoLoadingPages = true;

            try
            {
                // Gives the page time to render the newly added matches before the button is
                // searched for.
                await Task.Delay(1500);

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.General,
                    "Auto-clicking Show More button",
                    "FetchNextMatchPage");

                // The script scrolls to the bottom and clicks the first visible element, in
                // document order, whose whole trimmed text equals one of the listed phrases. If
                // none matches, it falls back to the first element whose class contains a
                // show-more or load-more pattern, without a visibility check. It returns a status
                // string that is only logged.
                var result = await _browser.MainFrame.ExecuteJavaScript<string>(@"
                    (function() {
                        try {
                            // Scroll to bottom to make sure button is in view
                            window.scrollTo(0, document.body.scrollHeight);

                            // Find a button/link with text matching 'show more', 'load more', 'see more', 'view more'
                            var candidates = document.querySelectorAll('button, a, span, div');
                            for (var i = 0; i < candidates.length; i++) {
                                var el = candidates[i];
                                if (el.offsetParent === null) continue; // skip hidden
                                var text = (el.textContent || '').trim().toLowerCase();
                                if (text === 'show more' || text === 'load more' || text === 'see more' ||
                                    text === 'view more' || text === 'more') {
                                    el.scrollIntoView();
                                    el.click();
                                    return 'clicked:' + text;
                                }
                            }
                            // Try common class/attribute selectors
                            var byClass = document.querySelector('[class*=""show-more""], [class*=""load-more""], [class*=""ShowMore""], [class*=""LoadMore""]');
                            if (byClass) {
                                byClass.scrollIntoView();
                                byClass.click();
                                return 'clicked-by-class';
                            }
                            return 'not-found';
                        } catch(e) {
                            return 'ERROR:' + e.message;
                        }
                    })();
                ", false);

                // A 'not-found' or 'ERROR:' result is not retried, so automatic loading stops
                // there.
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.General,
                    $"Show More click result: {result}",
                    "FetchNextMatchPage");

                _autoLoadingPages = false;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.General,
                    $"Error in FetchNextMatchPage: {ex.Message}",
                    "FetchNextMatchPage");
                // Clearing the flag on both paths keeps a failed click from blocking every later
                // attempt.
                _autoLoadingPages = false;
            }
        }

        /// <summary>
        /// Parses the single match detail response (/dna-match/api/match/{ownerId}/{matchId}).
        /// Extracts detailed info including kinship_description.
        /// </summary>
        public async Task ProcessMatchDetail(string url, string body)
        {
            try
            {
                var json = JObject.Parse(body);
                // Uses the same field mapping as list entries; the detail adds kinship_description
                // on top.
                var dbItem = ParseMatchObject(json);
                // The owner is not read from this URL; it is whatever the list or shared handlers
                // last set, and 0 if none has run.
                dbItem.ownerUserId = ownerUserId;

                // Additional detail fields
                dbItem.kinshipDescription = (string)json["kinship_description"];

                await AddOrUpdateMatch(dbItem);

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.General,
                    $"ProcessMatchDetail: {dbItem.Name} ({dbItem.userId})",
                    "ProcessMatchDetail");
            }
            catch (Exception e)
            {
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.General,
                    "Error processing match detail from " + url,
                    "ProcessMatchDetail");
            }
        }

        /// <summary>
        /// Parses the ICW (In Common With) response (/dna-match/api/shared/{ownerId}/{matchId}).
        /// Extracts shared matches between the owner and a given match.
        /// </summary>
        public async Task ProcessSharedMatches(string url, string body)
        {
            try
            {
                var json = JObject.Parse(body);
                var data = json["data"] as JArray;

                // A missing array saves nothing; an empty array logs a count of 0 and also saves
                // nothing.
                if (data == null)
                    return;

                // Parse owner and match from URL path: /api/shared/{ownerId}/{matchId}
                var baseUrl = url.Split('?')[0];
                int matchUserId = 0;

                if (baseUrl.Contains("/dna-match/api/shared/"))
                {
                    var afterPrefix = baseUrl.Substring(baseUrl.IndexOf("/dna-match/api/shared/") + "/dna-match/api/shared/".Length);
                    var parts = afterPrefix.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2)
                    {
                        // Each segment is cut at the first '_' and then the first '.', e.g.
                        // "123_x.json" gives "123". A failed parse leaves 0.
                        var ownerPart = parts[0].Split('_')[0].Split('.')[0];
                        int.TryParse(ownerPart, out int parsedOwner);
                        // Only a positive id replaces the shared owner field, so an unparseable
                        // segment keeps the owner set earlier.
                        if (parsedOwner > 0) ownerUserId = parsedOwner;

                        var matchPart = parts[1].Split('_')[0].Split('.')[0];
                        int.TryParse(matchPart, out matchUserId);
                    }
                    else if (parts.Length == 1)
                    {
                        // A single segment is read as the match id, and the owner stays unchanged.
                        var idPart = parts[0].Split('_')[0].Split('.')[0];
                        int.TryParse(idPart, out matchUserId);
                    }
                }

                // If not resolved, use the current match being gathered
                if (matchUserId == 0 && _currentGatherMatchUserId > 0)
                    matchUserId = _currentGatherMatchUserId;

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.General,
                    $"ProcessSharedMatches: {data.Count} ICW matches for user {ownerUserId} <-> match {matchUserId}",
                    "ProcessSharedMatches");

                // There is no per-entry try block here, so a value that fails conversion ends the
                // rest of this page via the outer catch.
                foreach (var icw in data)
                {
                    // Each row is keyed by owner, match and shared-match user, and stamped with
                    // today's local date as yyyy-MM-dd.
                    var dbItem = new Genomelink_ICW
                    {
                        ownerUserId = ownerUserId,
                        matchUserId = matchUserId,
                        icwUserId = icw["user_id"] != null ? icw["user_id"].Value<int>() : (int?)null,
                        Name = (string)icw["name"],
                        parentship = (string)icw["parentship"],
                        primaryKinship = (string)icw["primary_kinship"],
                        sharedCM = icw["shared_mgen"] != null ? icw["shared_mgen"].Value<decimal>() : (decimal?)null,
                        percentage = (string)icw["percentage"],
                        provider = (string)icw["provider"],
                        sharedMatchesCount = icw["shared_matches_count"] != null ? icw["shared_matches_count"].Value<int>() : (int?)null,
                        created_date = DateTime.Now.ToString("yyyy-MM-dd")
                    };

                    await AddOrUpdateICW(dbItem);
                }
            }
            catch (Exception e)
            {
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.General,
                    "Error processing shared matches from " + url,
                    "ProcessSharedMatches");
            }
        }

        /// <summary>
        /// Parse a single match JObject from the Genomelink API into a Genomelink_Matches entity.
        /// </summary>
        private Genomelink_Matches ParseMatchObject(JToken match)
        {
            // A missing key gives null for every field. Values of the wrong type make Value<T>
            // throw, which the calling handler catches. all_parentship is kept as compact JSON
            // text, birth_year and age are kept as text whatever their JSON type, and a
            // connection_request that is an object counts as true.
            return new Genomelink_Matches
            {
                userId = match["user_id"] != null ? match["user_id"].Value<int>() : (int?)null,
                publicProfileId = (string)match["public_profile_id"],
                Name = (string)match["name"],
                initials = (string)match["initials"],
                pic = (string)match["pic"],
                provider = (string)match["provider"],
                parentship = (string)match["parentship"],
                allParentship = match["all_parentship"]?.ToString(Newtonsoft.Json.Formatting.None),
                primaryKinship = (string)match["primary_kinship"],
                sharedCM = match["shared_mgen"] != null ? match["shared_mgen"].Value<decimal>() : (decimal?)null,
                percentage = (string)match["percentage"],
                sharedMatchesCount = match["shared_matches_count"] != null ? match["shared_matches_count"].Value<int>() : (int?)null,
                markersCompared = match["markers_compared"] != null ? match["markers_compared"].Value<int>() : (int?)null,
                birthPlace = (string)match["birth_place"],
                birthYear = match["birth_year"]?.ToString(),
                age = match["age"]?.ToString(),
                email = (string)match["email"],
                lineage = (string)match["lineage"],
                limited = match["limited"] != null ? match["limited"].Value<bool>() : (bool?)null,
                isPoked = match["is_poked"] != null ? match["is_poked"].Value<bool>() : (bool?)null,
                canPoke = match["can_poke"] != null ? match["can_poke"].Value<bool>() : (bool?)null,
                connectionRequest = match["connection_request"]?.Type == JTokenType.Object
                    ? true
                    : (match["connection_request"] != null ? match["connection_request"].Value<bool>() : (bool?)null),
                hasGedcom = match["has_gedcom"] != null ? match["has_gedcom"].Value<bool>() : (bool?)null,
                hasSharedSurnames = match["has_shared_surnames"] != null ? match["has_shared_surnames"].Value<bool>() : (bool?)null,
                hasFamilyUrls = match["has_family_urls"] != null ? match["has_family_urls"].Value<bool>() : (bool?)null,
                featured = match["featured"] != null ? match["featured"].Value<bool>() : (bool?)null,
                sharedFamilySurnamesCount = match["shared_family_surnames_count"] != null ? match["shared_family_surnames_count"].Value<int>() : (int?)null,
                algorithmicSortKey = match["algorithmic_sort_key"] != null ? match["algorithmic_sort_key"].Value<int>() : (int?)null,
                backgroundColor = (string)match["background_color"],
                color = (string)match["color"],
                created_date = DateTime.Now.ToString("yyyy-MM-dd")
            };
        }

        /// <summary>
        /// Extract owner userId from a URL path like /api/match/{ownerUserId}
        /// or /api/shared/{ownerUserId}/{matchUserId}.
        /// </summary>
        private void ExtractOwnerUserIdFromUrl(string url, string pathPrefix)
        {
            // For example, "/dna-match/api/match/4567?page=2" with the match prefix sets
            // ownerUserId to 4567. A missing prefix, a non-numeric id or a value of 0 or less
            // leaves the field as it is.
            var baseUrl = url.Split('?')[0];
            if (!baseUrl.Contains(pathPrefix))
                return;

            var afterPrefix = baseUrl.Substring(baseUrl.IndexOf(pathPrefix) + pathPrefix.Length);
            var parts = afterPrefix.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length >= 1)
            {
                // The same '_' and '.' trimming as ProcessSharedMatches, so ids like "4567_a"
                // still parse.
                var idPart = parts[0].Split('_')[0].Split('.')[0];
                if (int.TryParse(idPart, out int parsedId) && parsedId > 0)
                {
                    ownerUserId = parsedId;
                }
            }
        }

        /// <summary>
        /// Extract owner user_id and profile name from the authenticated Genomelink session via the browser.
        /// </summary>
        public async Task ExtractOwnerFromBrowser()
        {
            // Does nothing when an owner is already known, so a URL-derived id is never replaced
            // by a value from the page.
            if (_browser == null || ownerUserId > 0) return;

            try
            {
                // Sources are tried in order: a "user_id" number in the page's Next.js props, a
                // user-id meta tag, a user_id cookie, a trailing number in the address, and the
                // body's data-user-id attribute. The first hit wins and is returned as a string,
                // or '' if none is found.
                var result = await _browser.MainFrame.ExecuteJavaScript<string>(@"
                    (function() {
                        // Check for user ID in Next.js data or global state
                        if (window.__NEXT_DATA__ && window.__NEXT_DATA__.props) {
                            var props = JSON.stringify(window.__NEXT_DATA__.props);
                            var match = props.match(/""user_id""\s*:\s*(\d+)/);
                            if (match) return match[1];
                        }
                        // Check meta tags or data attributes
                        var meta = document.querySelector('meta[name=""user-id""]');
                        if (meta) return meta.getAttribute('content');
                        // Check cookies for user ID
                        var cookies = document.cookie;
                        var uidMatch = cookies.match(/user_id=(\d+)/);
                        if (uidMatch) return uidMatch[1];
                        // Check URL for user ID
                        var urlMatch = window.location.href.match(/\/(\d+)\/?$/);
                        if (urlMatch) return urlMatch[1];
                        // Check any data attribute on body
                        if (document.body.dataset.userId) return document.body.dataset.userId;
                        return '';
                    })();
                ", false);

                // Accepts only a positive integer; anything else leaves ownerUserId unchanged.
                if (!string.IsNullOrEmpty(result) && int.TryParse(result, out int uid) && uid > 0)
                {
                    ownerUserId = uid;
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.General, $"Extracted owner userId from browser: {ownerUserId}", "ExtractOwnerFromBrowser");
                }
                else
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.General, "Browser extraction returned: '" + result + "' — using default owner ID 1", "ExtractOwnerFromBrowser");
                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.General, $"Could not extract owner from browser: {ex.Message}", "ExtractOwnerFromBrowser");
            }

            if (ownerUserId == 0)
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.General, "Could not determine the Genomelink owner user id from the URL or page context.", "ExtractOwnerFromBrowser");
            }

            // Try to extract user name
            if (string.IsNullOrEmpty(profileName) || profileName.StartsWith("Genomelink User"))
            {
                // The name lookup runs even when no id was found, and script errors here are
                // ignored.
                try
                {
                    // Takes the trimmed text of the first element whose class suggests a user or
                    // profile name, then tries an element next to an avatar; it returns '' if
                    // neither exists.
                    var nameResult = await _browser.MainFrame.ExecuteJavaScript<string>(@"
                        (function() {
                            // Check for name in navigation/header area
                            var nameEl = document.querySelector('[class*=""user-name""], [class*=""username""], [class*=""profile-name""], [class*=""display-name""]');
                            if (nameEl) return nameEl.textContent.trim();
                            // Check avatar/initials area
                            var avatar = document.querySelector('[class*=""avatar""] + *, [class*=""profile""] [class*=""name""]');
                            if (avatar) return avatar.textContent.trim();
                            return '';
                        })();
                    ", false);

                    if (!string.IsNullOrEmpty(nameResult))
                    {
                        profileName = nameResult;
                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.General, "Extracted profile name from browser: " + profileName, "ExtractOwnerFromBrowser");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Save or update a match entity to the database.
        /// </summary>
        private async Task AddOrUpdateMatch(Genomelink_Matches item)
        {
            // Errors are logged and not rethrown, so the calling loop continues with the next
            // item.
            try
            {
                await dbAdmin.AddOrUpdateGenomelink_Match(item);
            }
            catch (Exception e)
            {
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.General,
                    $"Error saving match {item.Name} ({item.userId})",
                    "AddOrUpdateMatch");
            }
        }

        /// <summary>
        /// Save or update an ICW entity to the database.
        /// </summary>
        private async Task AddOrUpdateICW(Genomelink_ICW item)
        {
            // Same policy as AddOrUpdateMatch: a failed save is logged and the page goes on.
            try
            {
                await dbAdmin.AddOrUpdateGenomelink_ICW(item);
            }
            catch (Exception e)
            {
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.General,
                    $"Error saving ICW match {item.Name} ({item.icwUserId})",
                    "AddOrUpdateICW");
            }
        }

        /// <summary>
        /// Add the logged-in owner user to the DNA_Kits table so it appears in the kit selection list.
        /// </summary>
        private async Task SaveOwnerAsKit()
        {
            // This guard keeps an unknown owner from being listed as a kit.
            if (ownerUserId <= 0)
                return;

            try
            {
                // The check-then-insert means repeated calls, one per list page, add at most one
                // kit row for each owner id.
                var existing = await dbAdmin.ExecuteScalar($"SELECT COUNT(*) FROM DNA_Kits WHERE company='Genomelink' AND guid='{ownerUserId}'");
                if (existing == 0)
                {
                    // Only a null profileName gets the fallback; an empty string would be stored
                    // as the name.
                    var kit = new DNA_Kits
                    {
                        company = "Genomelink",
                        guid = ownerUserId.ToString(),
                        name = profileName ?? $"Genomelink User {ownerUserId}",
                        created_date = DateTime.Now.ToString("yyyy-MM-dd")
                    };
                    await dbAdmin.InsertItem(kit);
                }
            }
            catch (Exception e)
            {
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.General,
                    $"Error saving kit for user {ownerUserId}",
                    "SaveOwnerAsKit");
            }
        }

        /// <summary>
        /// Gather ICW (In Common With) data for each match by navigating to shared-matches page
        /// and intercepting the /api/shared/ responses.
        /// </summary>
        public async Task GatherAdditionalData(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            // Stored on the instance before anything else, so code that reads this.token sees this
            // run's token.
            this.token = token;
            await EnsureInitialized();

            // Strongest relationships first, so a cancelled run has already covered the closest
            // matches.
            var matchSql = $"SELECT * FROM Genomelink_Matches WHERE ownerUserId={ownerUserId} ORDER BY sharedCM DESC";
            var matches = await dbAdmin.QueryAsync<Genomelink_Matches>(matchSql);
            int tot = matches.Count;

            if (tot == 0)
            {
                // Also thrown when ownerUserId is still 0, since no rows are stored under that id.
                throw new Exception("No matches found in database. Please ensure you've logged in and the match list has loaded.");
            }

            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.General, $"Found {tot} matches, gathering ICW data", "GatherAdditionalData");

            if (!PCValues.ContainsKey("ICW"))
                PCValues["ICW"] = new ProgressClass();

            int processed = 0;
            int skipped = 0;

            for (int i = 0; i < tot; i++)
            {
                // Cancellation is checked once per match, before any waiting or navigation.
                token.ThrowIfCancellationRequested();

                // Check for Cloudflare challenge — wait for resolution if needed
                await WaitForCloudflareResolution(token);

                var match = matches[i];

                // Skip if ICW checkbox is off, no userId, or already has ICW data
                if (!RunICW || match.userId == null || match.userId <= 0 ||
                    await dbAdmin.ExecuteScalar($"SELECT COUNT(*) FROM Genomelink_ICW WHERE ownerUserId={ownerUserId} AND matchUserId={match.userId}") > 0 ||
                    match.sharedMatchesCount == null || match.sharedMatchesCount == 0)
                {
                    skipped++;
                    continue;
                }

                // Counts navigations started, not shared-match rows actually saved.
                processed++;
                // For example, 30 skipped and 10 processed out of 200 gives 100 * 40 / 200 = 20
                // percent. Skipped matches are not reported on their own, so the percentage jumps
                // forward at the next processed one.
                float dProg = 100f * (skipped + processed) / tot;
                progressReport?.Report(new ProgressClass
                {
                    message = "Gathering ICW for " + (match.Name ?? match.userId.ToString()),
                    cnt = skipped + processed,
                    tot = tot,
                    percent = dProg
                });
                PCValues["ICW"].message = "ICW: " + (match.Name ?? match.userId.ToString());
                PCValues["ICW"].cnt = skipped + processed;
                PCValues["ICW"].tot = tot;

                // Navigate to the ICW page — the GatherRequests hook automatically
                // intercepts the /api/shared/ response and triggers ProcessSharedMatches
                if (_browser != null)
                {
                    // Set before navigating, so a response handled during the load can be
                    // attributed to this match.
                    _currentGatherMatchUserId = match.userId.Value;
                    var sharedUrl = $"https://genomelink.io/dna-match/profile/{match.userId}/shared-matches";
                    try
                    {
                        await _browser.Navigation.LoadUrl(sharedUrl);
                        // A fixed 3 s wait for the intercepted response; cancellation during it is
                        // rethrown, while navigation errors are only logged.
                        await Task.Delay(3000, token);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.General,
                            $"Error navigating to shared matches for userId={match.userId}: {ex.Message}",
                            "GatherAdditionalData");
                    }
                }
            }

            // Clears the shared-match progress entry so that no stale status stays visible after
            // the loop.
            PCValues["ICW"].message = string.Empty;
            PCValues["ICW"].tot = 0;
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.General,
                $"Finished gathering ICW: {processed} fetched, {skipped} skipped",
                "GatherAdditionalData");
        }

        /// <summary>
        /// Generate a CSV report of the owner's matches.
        /// </summary>
        public async Task RunReports(string kitId, CancellationToken token, IProgress<ProgressClass> progressReport, decimal minCM, decimal maxCM)
        {
            await EnsureInitialized();
            this.token = token;

            // A numeric kitId switches the owner for this report and for later calls; a
            // non-numeric kitId keeps the current owner.
            if (int.TryParse(kitId, out int parsedKitId))
                ownerUserId = parsedKitId;

            progressReport?.Report(new ProgressClass { message = "Generating Genomelink report...", cnt = 0, tot = 1 });

            try
            {
                // Export matches to CSV
                var sql = $"SELECT * FROM Genomelink_Matches WHERE ownerUserId={ownerUserId}";
                // A minCM of 0 means no lower bound. Invariant culture keeps the decimal point in
                // the SQL text, e.g. 7.5 instead of "7,5".
                if (minCM > 0) sql += $" AND sharedCM >= {minCM.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                // A maxCM of 0, or of 99999 and above, means no upper bound.
                if (maxCM > 0 && maxCM < 99999) sql += $" AND sharedCM <= {maxCM.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                sql += " ORDER BY sharedCM DESC";

                var matches = await dbAdmin.QueryAsync<Genomelink_Matches>(sql);

                // One file per owner, replaced on every run.
                var csvPath = Path.Combine(ExportDir, $"Genomelink_{ownerUserId}_matches.csv");
                using (var sw = new System.IO.StreamWriter(csvPath))
                {
                    // The column order here must match the field order in each data line below.
                    await sw.WriteLineAsync("Name,Provider,Relationship,SharedCM,SharedPercentage,SharedMatches,BirthPlace,BirthYear,ProfileId");
                    foreach (var m in matches)
                    {
                        // Only the name and birth place are wrapped in quotes, their quotes doubled. The
                        // other fields are written as they are, SharedCM in invariant culture.
                        await sw.WriteLineAsync($"\"{m.Name?.Replace("\"", "\"\"")}\",{m.provider},{m.parentship},{m.sharedCM?.ToString(System.Globalization.CultureInfo.InvariantCulture)},{m.percentage},{m.sharedMatchesCount},\"{m.birthPlace?.Replace("\"", "\"\"")}\",{m.birthYear},{m.publicProfileId}");
                    }
                }

                // Completion is reported only after the writer has been closed by the using block.
                progressReport?.Report(new ProgressClass { message = "Report complete", cnt = 1, tot = 1, percent = 100 });
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.General,
                    $"Report generated: {matches.Count} matches written to {csvPath}",
                    "RunReports");
            }
            catch (Exception e)
            {
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.General, "Error generating reports", "RunReports");
                // Unlike the response handlers, this rethrows, so the caller sees a failed report.
                throw;
            }
        }
    }
}
