/*
 * Drives an embedded browser through gathering DNA match data for one kit and writes the results
 * to a database through DBManager. A Stateless state machine sequences the work and receives a
 * Timer trigger once a second from an Rx interval on the creating thread's synchronization
 * context. An interlocked flag skips any tick that would overlap one still running. This part
 * holds the shared fields and the resume point (filter, page, total pages, kit), and the URL tests
 * that recognise sign-in, kit-bearing, profile-data and new-API pages. It also translates new-API
 * URLs onto legacy paths and handles 429s and the security page, moving the machine into hold or
 * pause states. Navigation is requested through RequestBrowserAction and progress is reported
 * through StatusChanged.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using System.Linq;
using AlnoTro.Logging;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using System.Threading.Tasks;
using HtmlAgilityPack;
using System.Web;
using Stateless;
using DatabaseCore;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Concurrency;
using System.IO;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        /// <summary>
        /// Created in the constructor and configured by SetupStateMachine; every trigger in this
        /// part is sent with FireAsync, including the once-a-second Timer.
        /// </summary>
        private StateMachine<State, Trigger> _stateMachine;
        private DateTimeOffset _stateEnterTime;
        private bool _unknownTagLabelLogged;
        private bool _isRunning;
        private int _stopping;
        private int _inFlightRequests;
        /// <summary>
        /// 0 or 1, swapped atomically by FireTimerTickAsync so only one Timer trigger is in
        /// progress at a time.
        /// </summary>
        private int _timerTickBusy;
        private VisitItem _pendingPagination;
        private VisitItem _currentVisit;
        private bool _visitComplete;
        private const int SamePageRetryMax = 3;
        private DateTimeOffset _visitStartTime;
        private Guid? _selectedKitGuid;
        private bool _dnaSubnavFetched;
        private string _currentFilter;
        private const string AncestryBaseUrl = "https://www.ancestry.com";
        private const string AncestryDnaHomeUrl = "https://www.ancestry.com/dna";
        /// <summary>
        /// Time of the last navigation made by MaybeReprobeLogin; with LoginReprobeSeconds it
        /// limits probes to one every 20 seconds.
        /// </summary>
        private DateTimeOffset? _lastLoginProbe;
        private const int LoginReprobeSeconds = 20;
        private const string BlankPageUrl = "about:blank";
        private const string AncestrySamplesUrl = "https://www.ancestry.com/discoveryui-matchesservice/api/samples/";
        private const string AncestryDnaSubnavTestsUrl = "https://www.ancestry.com/dna/insights/api/dnaSubnav/tests";
        private const string AncestryProfileDataPath = "/cluster/api/profileData/";
        private const string AncestryClusterResultsPath = "/discoveryui-matches/cluster/api/clusterResults";
        private const string NewApiMatchesPrefix = "/api/dna/matches/";
        private bool _newApiSurfaceSeen;
        /// <summary>
        /// Last positive Retry-After value seen by Handle429; a zero or unparsable header leaves
        /// the previous value in place.
        /// </summary>
        private int _retryAfterSeconds;
        private DateTimeOffset? _last429Time;
        /// <summary>
        /// Extra pacing seconds raised by Handle429 on each 429 and capped at MaxExtraDelaySeconds
        /// (30).
        /// </summary>
        private int _extraDelay;
        private const int MaxExtraDelaySeconds = 30;
        private const int ExtraDelayDecaySeconds = 1;
        /// <summary>
        /// Set by HandleSecurityInterstitial when a gather is paused; while true,
        /// CanPauseForChallenge is false and a second pause is not started.
        /// </summary>
        private bool _challengeDetected;
        private DateTimeOffset _challengeDetectedTime;
        private int _profileDataRefusals;
        private int _profileDataLastRefusalCode;
        private bool _challengeIsSecurityPage;
        private DateTimeOffset? _securityPageReportedAt;
        private bool _leftSecurityPage;
        private const string SecurityPageMessage = "Ancestry is showing its \"Enhance your security\" page — choose an option and finish it in the browser, then gathering will resume";
        private bool? _hasProTools;
        /// <summary>
        /// Resume page of the match list; 0 means no resume point, which makes HasPagesLeft false.
        /// </summary>
        private int matchPage;
        /// <summary>
        /// Total match-list pages; 0 means the total is not known yet, so HasPagesLeft does not
        /// bound the page.
        /// </summary>
        private int matchTotalPages;
        private int _pageRetryCount;
        private int _lastRetriedPage;
        private string _lastRetriedListUrl;
        private int _listRetryCount;
        private bool _matchPageProcessedNoVisits;
        private bool _processingMatchList;
        private int _matchListPending;
        private bool _myTreeGathered;
        /// <summary>
        /// End of the current rate-limit hold, set by EnterHoldingState to now plus at least 300
        /// seconds.
        /// </summary>
        private DateTimeOffset? _holdUntil;
        /// <summary>
        /// Sign-in 429s counted by HandleRateLimitOutsideGather; reset to 0 when the page is
        /// cleared after AuthStandDownAfterHits (3) hits.
        /// </summary>
        private int _authRateLimitHits;
        private DateTimeOffset? _lastAuthStandDown;
        private const int AuthStandDownAfterHits = 3;
        private const string ChallengePausedMessage = "Paused: Ancestry is asking you to verify you are human. Complete the check in the browser below (tick the box) and the gather will carry on by itself. A VPN makes these checks much more frequent.";
        private DateTimeOffset? _lastHeaderAutoResume;
        private bool _headerChallengeWaitsForUser;

        /// <summary>
        /// Database the gather writes to; UseDatabaseAsync re-points it at another export directory
        /// and file.
        /// </summary>
        private readonly DBManager _dbAdmin = new DBManager();
        private Dictionary<string, string> _tags = new Dictionary<string, string>();
        private readonly ConcurrentDictionary<(string, string), AncestryMatchTagState> _matchTagState =
            new ConcurrentDictionary<(string, string), AncestryMatchTagState>();
        private readonly ConcurrentQueue<(Uri, string)> _tagAnswersAwaitingNames = new ConcurrentQueue<(Uri, string)>();
        private ConcurrentQueue<PendingProbabilityData> _pendingProbability = new ConcurrentQueue<PendingProbabilityData>();
        private readonly HashSet<string> _queuedProbabilityGuids = new HashSet<string>();
        /// <summary>
        /// Case-insensitive lookup from a relationship code to an English label; several codes
        /// share one label, for example both "PGD" and "PGS" give "1st cousin".
        /// </summary>
        private Dictionary<string, string> _kin = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Alt.>M12", "distant relationship" },
            { "Z", "sister" },
            { "B", "brother" },
            { "PB", "uncle" },
            { "GD", "niece" },
            { "PGD", "1st cousin" },
            { "PGS", "1st cousin" },
            { "PPGS", "1st cousin 1x removed" },
            { "PPGCS", "2nd cousin" },
            { "PPGD", "1st cousin 1x removed" },
            { "PPPGCS", "2nd cousin 1x removed" },
            { "PPGCD", "2nd cousin" },
            { "PPPGCCD", "3rd cousin" },
            { "PPPGCD", "2nd cousin 1x removed" },
            { "PPPPGCD", "2nd cousin 2x removed" },
            { "PPPGCCS", "3rd cousin" },
            { "CD", "granddaughter" },
            { "CS", "grandson" },
            { "CCD", "great-granddaughter" },
            { "CCS", "great-grandson" },
            { "CCCD", "2nd great-granddaughter" },
            { "CCCS", "2nd great-grandson" },
            { "GS", "nephew" },
            { "PZ", "aunt" }
        };
        private readonly Dictionary<string, HttpRequest> _ajaxRequests = new Dictionary<string, HttpRequest>();
        private ConcurrentDictionary<(Guid, Guid), (decimal, bool, bool)> _matches =
            new ConcurrentDictionary<(Guid, Guid), (decimal, bool, bool)>();
        private List<VisitItem> _visitQueue = new List<VisitItem>();
        private List<string> _indexQueue = new List<string>();
        private readonly Dictionary<string, int> _icwSamePageRetries = new Dictionary<string, int>();
        private readonly Dictionary<int, int> _matchListStaleRetries = new Dictionary<int, int>();
        private bool _needBundler = true;
        /// <summary>
        /// Source of SelectedKitChanged; subscribers see it only through AsObservable, so they
        /// cannot push values into it.
        /// </summary>
        private readonly Subject<string> selectedKitIdentifier = new Subject<string>();
        private string _lastLoginPageUrl = string.Empty;
        /// <summary>
        /// Compared case-insensitively, so paths that differ only in letter case count once.
        /// </summary>
        private readonly HashSet<string> _unmappedNewApiPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _challengeRequeuedMatches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _proToolsSkippedMatches = new HashSet<string>();
        /// <summary>
        /// Initial and maximum count of 1, so at most one holder can be inside at a time.
        /// </summary>
        private readonly SemaphoreSlim _matchListSemaphore = new SemaphoreSlim(1, 1);
        private readonly HashSet<string> _ignoredChallengeHeaderPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool IsRunning => _isRunning;
        /// <summary>
        /// True only when no gather is running, a kit is known and the resume page still has pages
        /// after it.
        /// </summary>
        public bool CanContinue => !_isRunning && _selectedKitGuid.HasValue && HasPagesLeft;
        /// <summary>
        /// Examples: page 3 of 10 gives true, page 10 of 10 gives false, page 3 with total 0
        /// (unknown) gives true, and page 0 always gives false.
        /// </summary>
        private bool HasPagesLeft => matchPage > 0 &&
            (matchTotalPages == 0 || matchPage < matchTotalPages);

        // Read-only view of the saved resume point.
        public string CurrentFilter => _currentFilter;
        public int CurrentPage => matchPage;
        public int TotalPages => matchTotalPages;

        public event EventHandler ResumeStateSaved;

        /// <summary>
        /// Restores a saved gather resume point (filter, page, total pages and kit) so a
        /// partial gather can continue from that page instead of starting from the top.
        /// </summary>
        public void RestoreResumeState(string filter, int page, int totalPages, string kitGuid)
        {
            // A page of zero or less, or an empty filter, leaves every field untouched, including
            // the kit.
            if (page <= 0 || string.IsNullOrEmpty(filter)) return;
            _currentFilter = filter;
            matchPage = page;
            // A negative total is stored as 0, which HasPagesLeft treats as unknown.
            matchTotalPages = Math.Max(0, totalPages);
            // A missing or unparsable kit guid keeps whatever kit was already selected.
            if (!string.IsNullOrEmpty(kitGuid) && Guid.TryParse(kitGuid, out var kit))
                _selectedKitGuid = kit;
        }

        /// <summary>
        /// Discard the saved resume point so the next gather starts again from page 1.
        /// </summary>
        public void ClearResumeState()
        {
            // Only the page counters are reset; the filter and kit stay, and the event lets
            // listeners persist the cleared point.
            matchPage = 0;
            matchTotalPages = 0;
            ResumeStateSaved?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Captures the kit from the URL the embedded browser is showing.
        /// </summary>
        public void SyncFromBrowserUrl(string url)
        {
            // Null or empty URLs are ignored so CaptureKitGuid only sees real addresses.
            if (!string.IsNullOrEmpty(url)) CaptureKitGuid(url);
        }

        /// <summary>
        /// The database file the gather is writing to, or null until one is initialised.
        /// </summary>
        public string DatabasePath => _dbAdmin.Connection?.DatabasePath;

        /// <summary>
        /// Point subsequent gathering at a different kit database, clearing the resume point
        /// and the selected kit, and navigate the browser to the DNA home page.
        /// Returns false when that database is already in use.
        /// </summary>
        public async Task<bool> UseDatabaseAsync(string exportDir, string dbName)
        {
            // The same export path, compared case-insensitively, returns false before InitDB runs,
            // so nothing is reset.
            if (string.Equals(
                    DatabasePath,
                    Path.Combine(exportDir, dbName),
                    StringComparison.OrdinalIgnoreCase))
                return false;

            _dbAdmin.ExportDir = exportDir;
            // Awaited before any state is cleared; if InitDB throws, the resume point and kit stay
            // as they were.
            await _dbAdmin.InitDB(dbName, false);

            // The page, filter and kit belong to the previous database, so they are cleared for
            // the new one.
            matchPage = 0;
            matchTotalPages = 0;
            _currentFilter = null;
            _selectedKitGuid = null;

            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Browser,
                "Database switched: Ancestry gather now writes to the new database, kit cleared",
                "UseDatabase");

            // Sending the browser to the DNA home page lets a kit be picked again for the new
            // database.
            RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
            {
                Action = BrowserAction.Navigate,
                Url = AncestryDnaHomeUrl
            });

            return true;
        }

        /// <summary>
        /// The kit guid the processor currently has hold of, or null if none.
        /// </summary>
        public Guid? SelectedKitGuid => _selectedKitGuid;

        /// <summary>
        /// The URL the login watchdog navigates to while logged out: the selected kit's match
        /// list, or the DNA landing page when no kit is known. Internal for the regression test.
        /// </summary>
        internal string BuildLoginProbeUrl()
        {
            // With no kit the DNA landing page is used; with a kit the result is
            // ".../dna/matches/{kit}/list?itemsPerPage=50".
            if (!_selectedKitGuid.HasValue) return AncestryDnaHomeUrl;
            return $"{AncestryBaseUrl}/dna/matches/{_selectedKitGuid.Value}/list?itemsPerPage=50";
        }

        /// <summary>
        /// Remembers the last navigable Ancestry page for the login watchdog, unless the page
        /// already remembered is a sign-in page.
        /// </summary>
        private void NoteLoginPageUrl(string url)
        {
            // API calls, assets and off-site URLs never replace the remembered page.
            if (!IsLoginPageCandidate(url)) return;
            // Once a sign-in page is remembered, this method never replaces it, so
            // ShouldReprobeFrom keeps refusing to navigate away.
            if (IsSignInPageUrl(_lastLoginPageUrl)) return;
            _lastLoginPageUrl = url;
        }

        /// <summary>
        /// Only navigable pages on www.ancestry.com or secure.ancestry.com may update the
        /// recorded page; API calls, CDN paths and static assets are ignored.
        /// </summary>
        internal static bool IsLoginPageCandidate(string url)
        {
            // Relative or malformed URLs fail TryCreate and are rejected.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            if (!uri.Host.Equals("www.ancestry.com", StringComparison.OrdinalIgnoreCase) &&
                !uri.Host.Equals("secure.ancestry.com", StringComparison.OrdinalIgnoreCase))
                return false;
            var path = uri.AbsolutePath;
            // Any path containing "/api/" is rejected, for example
            // ".../dna/insights/api/dnaSubnav/tests".
            if (path.IndexOf("/api/", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (path.StartsWith("/cdn-cgi/", StringComparison.OrdinalIgnoreCase)) return false;
            if (path.StartsWith("/c/content/", StringComparison.OrdinalIgnoreCase)) return false;
            // Only the path is tested, so a query string after an asset extension does not hide
            // it; ".html" pages count as assets here.
            foreach (var asset in new[] { ".js", ".css", ".json", ".png", ".jpg", ".jpeg", ".html",
                                          ".svg", ".gif", ".ico", ".woff", ".woff2", ".map" })
                if (path.EndsWith(asset, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        private void MaybeReprobeLogin()
        {
            // The checks run in this order: the processor is idle, the machine is LoggedOut, the
            // last page allows leaving, and the 20-second throttle has passed.
            if (_isRunning) return;                                  // never yank a page during a gather
            if (!_stateMachine.IsInState(State.LoggedOut)) return;

            if (!ShouldReprobeFrom(_lastLoginPageUrl)) return;
            var now = DateTimeOffset.Now;
            // Example: a probe at t makes a tick at t+10s return here, and a tick at t+21s
            // navigates again.
            if (_lastLoginProbe.HasValue &&
                (now - _lastLoginProbe.Value).TotalSeconds < LoginReprobeSeconds) return;
            // Recorded before the event is raised, so a handler that re-enters cannot probe twice.
            _lastLoginProbe = now;

            RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
            {
                Action = BrowserAction.Navigate,
                Url = BuildLoginProbeUrl()
            });
        }

        /// <summary>
        /// Whether <see cref="MaybeReprobeLogin"/> may navigate away from the last page the
        /// browser showed: never from a sign-in page or the DNA home page; otherwise yes,
        /// including when no page is known yet.
        /// Internal for the regression test.
        /// </summary>
        internal static bool ShouldReprobeFrom(string lastPageUrl)
        {
            // Null is treated as empty, which is not a sign-in page, and then falls through to the
            // next check.
            if (IsSignInPageUrl(lastPageUrl ?? string.Empty)) return false;
            if (string.IsNullOrEmpty(lastPageUrl)) return true;

            // The query and fragment are cut off and trailing slashes trimmed, so ".../dna/?x=1"
            // counts as the DNA home page and gives false.
            var q = lastPageUrl.IndexOfAny(new[] { '?', '#' });
            var path = (q >= 0 ? lastPageUrl.Substring(0, q) : lastPageUrl).TrimEnd('/');
            return !path.Equals(AncestryDnaHomeUrl, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSignInPageUrl(string url)
        {
            bool Has(string h, string n) => h.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0;
            if (string.IsNullOrEmpty(url)) return false;
            // Matching is a case-insensitive substring test, and any URL on the secure host counts
            // as a sign-in page whatever its path.
            return Has(url, "/account/signin") ||
                   Has(url, "/account/createaccount") ||
                   Has(url, "/account/verif") ||
                   Has(url, "/account/twofactor") ||
                   Has(url, "/account/mfa") ||
                   Has(url, "secure.ancestry.com");
        }

        /// <summary>
        /// True for a legacy or current match-list page, or a DNA insights page.
        /// </summary>
        private static bool IsKitBearingPageUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            // The listed prefixes are compared case-insensitively against the full URL, including
            // the scheme.
            if (url.StartsWith("https://www.ancestry.com/discoveryui-matches/list/", StringComparison.OrdinalIgnoreCase))
                return true;
            if (url.StartsWith("https://www.ancestry.com/discoveryui-matches/match-list/", StringComparison.OrdinalIgnoreCase))
                return true;
            if (url.StartsWith("https://www.ancestry.com/dna/insights/", StringComparison.OrdinalIgnoreCase))
                return true;
            // /dna/matches/{guid}/list{qs} — the per-kit match-list page.
            if (url.StartsWith("https://www.ancestry.com/dna/matches/", StringComparison.OrdinalIgnoreCase))
            {
                // Only the path before '?' is tested, so ".../dna/matches/{kit}/list?page=2" is
                // true but ".../dna/matches/{kit}/compare" is false.
                var q = url.IndexOf('?');
                var path = q >= 0 ? url.Substring(0, q) : url;
                return path.EndsWith("/list", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// The collection comes from ParseQueryString, whose ToString renders a URL-encoded query
        /// string rather than the type name.
        /// </summary>
        private string BuildMatchListUrl(Guid kitId, NameValueCollection qp)
            => $"{AncestryBaseUrl}/dna/matches/{kitId}/list?{qp}";

        private string BuildNextMatchPageUrl(int nextPage)
        {
            // The saved filter's other query parameters are kept, and currentPage and itemsPerPage
            // are overwritten. Example: "sortBy=X" with page 3 gives
            // ".../list?sortBy=X&currentPage=3&itemsPerPage=50".
            var qp = System.Web.HttpUtility.ParseQueryString(_currentFilter ?? "");
            qp["currentPage"] = nextPage.ToString();
            qp["itemsPerPage"] = "50";
            // Requires a selected kit: reading Value on an empty Nullable throws
            // InvalidOperationException.
            return BuildMatchListUrl(_selectedKitGuid!.Value, qp);
        }

        /// <summary>
        /// Identifies Ancestry's profileData endpoint: the old site's /cluster/api/profileData
        /// path, or the new API's /api/dna/matches/{kitId}/clusters/profileData path.
        /// </summary>
        internal static bool IsProfileDataUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            // The legacy path may appear anywhere in the URL, so it matches whatever prefix comes
            // before it.
            if (url.IndexOf(AncestryProfileDataPath, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return url.IndexOf(NewApiMatchesPrefix, StringComparison.OrdinalIgnoreCase) >= 0
                && url.IndexOf("/clusters/profileData", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Collapses a URL path to its shape: GUID segments become {guid}, all-digit segments
        /// become {n}, and the segment following /community/ becomes {name}.
        /// </summary>
        private static string NormalizePathShape(string absolutePath)
        {
            // A null path becomes a single empty segment, and leading and trailing slashes survive
            // as empty segments.
            var segments = (absolutePath ?? string.Empty).Split('/');
            for (var i = 0; i < segments.Length; i++)
            {
                var seg = segments[i];

                // The guid test runs first, then the all-digit test, then the community test, so
                // "/community/42" gives "/community/{n}" and not "{name}".
                if (Guid.TryParse(seg, out _)) { segments[i] = "{guid}"; continue; }
                if (seg.Length > 0 && seg.All(char.IsDigit)) { segments[i] = "{n}"; continue; }
                // The previous segment is read after it may have been rewritten, but "community"
                // is never rewritten, so "/community/someuser/posts/42" gives
                // "/community/{name}/posts/{n}".
                if (i > 0 && SegEq(segments[i - 1], "community")) { segments[i] = "{name}"; continue; }
            }
            return string.Join("/", segments);
        }

        /// <summary>
        /// True when the part of the shape after /api/dna/matches/{guid}/ is one of the new-API
        /// shapes deliberately left unmapped.
        /// </summary>
        private static bool IsIntentionallyDroppedShape(string normalizedShape)
        {
            const string prefix = "/api/dna/matches/{guid}/";
            // A null shape gives -1 and false; otherwise the first occurrence of the prefix is
            // used.
            var i = normalizedShape?.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) ?? -1;
            if (i < 0) return false;

            // The remainder has no leading slash, for example "/api/dna/matches/{guid}/tags/{n}"
            // looks up "tags/{n}".
            return IntentionallyDroppedNewApiShapes.Contains(
                normalizedShape.Substring(i + prefix.Length));
        }

        /// <summary>
        /// Is this URL on the new Ancestry API surface (/api/dna/matches/…)?
        /// </summary>
        private static bool IsNewApiUrl(string url) =>
            !string.IsNullOrEmpty(url) && url.IndexOf(NewApiMatchesPrefix, StringComparison.OrdinalIgnoreCase) >= 0;

        private static bool SegEq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True for the Ancestry API endpoints that need an authenticated session.
        /// </summary>
        private static bool IsAuthenticatedApiUrl(string url)
        {
            static bool Has(string haystack, string needle) =>
                haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

            if (string.IsNullOrEmpty(url)) return false;
            // The URL must contain "ancestry.com" somewhere before any of the path tests count.
            if (url.IndexOf("ancestry.com", StringComparison.OrdinalIgnoreCase) < 0) return false;
            return IsNewApiUrl(url) ||
                   Has(url, "/discoveryui-matchesservice/api/") ||
                   Has(url, "/discoveryui-matches/parents/list/api/") ||
                   Has(url, "/discoveryui-matches/parents/compare/api/") ||
                   Has(url, "/discoveryui-elvonoservice/api/") ||
                   Has(url, "/dna/insights/api/dnaSubnav/tests");
        }

        /// <summary>
        /// True for new-API match-list responses, excluding shared-match lists (/with/).
        /// </summary>
        private static bool IsNewApiMatchListUrl(string url)
        {
            if (!IsNewApiUrl(url)) return false;
            // Classifying through the translation keeps the mapping rules in one place.
            // ".../api/dna/matches/{kit}/matches" maps to ".../matchList/{kit}" and is true.
            // ".../matches/with/{id}" maps to ".../with/{id}/sharedMatches" and is false.
            var translated = TranslateNewApiUrl(url);
            return translated != null
                && translated.IndexOf("/api/matchList/", StringComparison.OrdinalIgnoreCase) >= 0
                && translated.IndexOf("/with/", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Maps a new-API /api/dna/matches/{kitId}/… URL onto the equivalent legacy site path on
        /// the same scheme and host, or returns null when the shape is not mapped.
        /// </summary>
        private static string TranslateNewApiUrl(string url)
        {
            Uri uri;
            // The Uri constructor throws on relative or malformed input, which is turned into a
            // null result.
            try { uri = new Uri(url); } catch { return null; }

            var segs = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // The kit is the guid after .../api/dna/matches.
            var kitIndex = -1;
            // Finds the first "api", "dna", "matches" run of segments, compared
            // case-insensitively; the kit is the segment right after it.
            for (var i = 2; i < segs.Length; i++)
            {
                if (SegEq(segs[i - 2], "api") && SegEq(segs[i - 1], "dna") && SegEq(segs[i], "matches"))
                {
                    kitIndex = i + 1;
                    break;
                }
            }

            // kitIndex stays -1 when no run is found; a found run past the last segment, or a next
            // segment that is not a guid, also gives null.
            if (kitIndex <= 0 || kitIndex >= segs.Length ||
                !Guid.TryParse(segs[kitIndex], out _)) return null;
            var kit = segs[kitIndex];
            // Everything after the kit is the tail; a URL ending at the kit has an empty tail and
            // is not mapped.
            var tail = segs.Skip(kitIndex + 1).ToArray();
            if (tail.Length == 0) return null;

            string map = null;
            // Each rule fixes the tail length and checks the segments and any guids, so an extra
            // or missing segment falls through to null.
            if (tail.Length == 1 && SegEq(tail[0], "matches"))
                map = $"/discoveryui-matches/parents/list/api/matchList/{kit}";
            else if ((tail.Length == 3 || (tail.Length == 4 && SegEq(tail[3], "shared"))) &&
                     SegEq(tail[0], "matches") && SegEq(tail[1], "with") &&
                     Guid.TryParse(tail[2], out _))
                map = $"/discoveryui-matches/parents/list/api/matchList/{kit}/with/{tail[2]}/sharedMatches";
            else if (tail.Length == 2 && SegEq(tail[0], "clusters") && SegEq(tail[1], "profileData"))
                map = $"/discoveryui-matches/cluster/api/profileData/{kit}";
            else if (tail.Length == 2 && SegEq(tail[0], "relationships") && SegEq(tail[1], "data"))
                map = $"/discoveryui-matches/parents/list/api/relationshipData/{kit}";
            else if (tail.Length == 3 && SegEq(tail[0], "relationships") && SegEq(tail[1], "data") &&
                     Guid.TryParse(tail[2], out _))
                map = $"/discoveryui-matches/parents/list/api/relationshipDataCommon/{kit}/{tail[2]}";
            else if (tail.Length == 2 && SegEq(tail[0], "relationships") && SegEq(tail[1], "kinship"))
                map = $"/discoveryui-matches/parents/list/api/kinship/{kit}";
            else if (tail.Length == 3 && SegEq(tail[0], "relationships") && SegEq(tail[1], "sharedDna") &&
                     Guid.TryParse(tail[2], out _))
                map = $"/discoveryui-matchesservice/api/matchSharedDna/{kit}/{tail[2]}";
            else if (tail.Length == 2 && SegEq(tail[0], "trees") && SegEq(tail[1], "data"))
                map = $"/discoveryui-matches/parents/list/api/treeData/{kit}";
            else if (tail.Length == 1 && SegEq(tail[0], "commonAncestors"))
                map = $"/discoveryui-matches/parents/list/api/commonAncestors/{kit}";
            else if (tail.Length == 2 && SegEq(tail[0], "tags") && SegEq(tail[1], "custom"))
                map = $"/discoveryui-matches/parents/list/api/tags/{kit}";
            else if (tail.Length == 4 && SegEq(tail[0], "trees") && SegEq(tail[1], "compare") &&
                     Guid.TryParse(tail[2], out _) && SegEq(tail[3], "complete"))
                map = $"/discoveryui-matches/parents/compare/api/{kit}/with/{tail[2]}/completeTreeData";
            else if (tail.Length == 4 && SegEq(tail[0], "commonAncestors") && SegEq(tail[1], "compare") &&
                     Guid.TryParse(tail[2], out _) && SegEq(tail[3], "data"))
                map = $"/discoveryui-matches/parents/compare/api/{kit}/with/{tail[2]}/ancestorCouples";
            else if (tail.Length == 3 && SegEq(tail[0], "origins") && SegEq(tail[1], "ethnicityComparison") &&
                     Guid.TryParse(tail[2], out _))
                map = $"/discoveryui-matchesservice/api/ethnicityComparison/{kit}/with/{tail[2]}";
            else if (tail.Length == 3 && SegEq(tail[0], "origins") && SegEq(tail[1], "sharedJourneys") &&
                     Guid.TryParse(tail[2], out _))
                map = $"/discoveryui-matchesservice/api/sharedJourneys/{kit}/with/{tail[2]}";

            if (map == null) return null;
            // UriBuilder keeps the scheme, host, port, query and fragment and replaces only the
            // path, so query parameters carry over to the legacy URL.
            return new UriBuilder(uri) { Path = map }.Uri.AbsoluteUri;
        }

        /// <summary>
        /// True for Ancestry's "Enhance your security" page.
        /// </summary>
        internal static bool IsSecurityInterstitialUrl(string url) =>
            !string.IsNullOrEmpty(url) &&
            url.IndexOf("/account/security/enhance", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// True for Ancestry's regional redirect prompt (mitsvc.ancestry.*/mit/api/geo/rd).
        /// </summary>
        public static bool IsGeoRedirectPromptUrl(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            // Only the host prefix is fixed, so any regional top-level domain after
            // "mitsvc.ancestry." matches.
            return uri.Host.StartsWith("mitsvc.ancestry.", StringComparison.OrdinalIgnoreCase) &&
                   uri.AbsolutePath.StartsWith("/mit/api/geo/rd", StringComparison.OrdinalIgnoreCase);
        }

        private async Task HandleSecurityInterstitial()
        {
            // Nothing is done while a challenge pause is already in effect.
            if (_challengeDetected) return;

            var state = _stateMachine.State;
            var canPause = CanPauseForChallenge;
            var now = DateTimeOffset.Now;

            // Report at most once a minute.
            if (!_securityPageReportedAt.HasValue || now - _securityPageReportedAt.Value > TimeSpan.FromMinutes(1))
            {
                _securityPageReportedAt = now;
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser,
                    $"Ancestry \"Enhance your security\" page shown (state={state}, gathering={canPause}, page={matchPage})",
                    "SecurityInterstitial");
            }

            // Outside a gather, or in a state that cannot pause, the user only gets the status
            // message and the machine is not moved.
            if (!canPause)
            {
                StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = SecurityPageMessage });
                return;
            }

            // The flags are set before the current visit is requeued and the trigger fired, so the
            // state machine sees a complete pause record.
            _challengeDetected = true;
            _challengeIsSecurityPage = true;
            _leftSecurityPage = false;
            // Reason None marks a pause that came from the page URL rather than from the body
            // detector.
            _challengeReason = AncestryChallengeDetector.Reason.None;
            _challengeDetectedTime = now;
            RequeueCurrentVisitForPause();
            await _stateMachine.FireAsync(Trigger.ChallengeDetected);
        }

        private AncestryChallengeDetector.Reason _challengeReason;

        public bool GatherMyTree { get; set; } = true;

        public int RefreshDaysThreshold { get; set; } = 365;

        public AncestryProcessor()
        {
            // Captured at construction, so ticks are delivered on the context of the thread that
            // creates the processor.
            IScheduler scheduler = new SynchronizationContextScheduler(SynchronizationContext.Current);
            _stateMachine = new StateMachine<State, Trigger>(State.Uninitialized);
            // A trigger the current state does not handle (the Timer in most states) is ignored.
            _stateMachine.OnUnhandledTrigger((state, trigger) => { });

            // Drive the state machine once a second on the creating thread's context.
            Observable.Interval(TimeSpan.FromSeconds(1))
                .ObserveOn(scheduler)
                .Subscribe(tick => _ = FireTimerTickAsync());

            SetupStateMachine();
        }

        private async Task FireTimerTickAsync()
        {
            // A tick that arrives while the previous one is still running is skipped.
            if (Interlocked.Exchange(ref _timerTickBusy, 1) == 1) return;
            try
            {
                // Exceptions are logged here because the interval subscription discards the task
                // and nobody would observe them.
                await _stateMachine.FireAsync(Trigger.Timer);
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser,
                    "Timer state transition failed: " + ex, "TimerTick");
            }
            finally
            {
                // Runs in finally so a failed transition still frees the flag for the next tick.
                Interlocked.Exchange(ref _timerTickBusy, 0);
            }
        }

        public IcwSetting ICWSetting { get; set; }

        public IObservable<string> SelectedKitChanged => selectedKitIdentifier.AsObservable();

        public bool Tree { get; set; }

        public bool Ethnicity { get; set; }

        public int GatherDelayInSeconds { get; set; }

        public bool ForceRefresh { get; set; }

        // A hold lasts at least five minutes, longer if the server asks for it.
        private static int EffectiveHoldSeconds(int retryAfterSeconds) => Math.Max(300, retryAfterSeconds);

        private void EnterHoldingState(int retryAfterSeconds)
        {
            var holdSeconds = EffectiveHoldSeconds(retryAfterSeconds);
            _holdUntil = DateTimeOffset.Now.AddSeconds(holdSeconds);
            var hold = TimeSpan.FromSeconds(holdSeconds);
            // The hold is shown as minutes:seconds, so 300 seconds reads "05:00", followed by the
            // clock time it ends.
            var message = string.Format("Rate limited — holding for {0:mm\\:ss} (until {1:HH:mm})", hold, _holdUntil);
            StatusChanged?.Invoke(this, new OperationStatusEventArgs
            {
                Message = message,
                HoldMessage = message
            });
        }

        /// <summary>
        /// A 429 while no gather is running. Only sign-in pages count toward standing down;
        /// after repeated hits (and not within the cooldown) the page is cleared to about:blank
        /// so it stops retrying.
        /// </summary>
        private async Task HandleRateLimitOutsideGather(string url)
        {
            // Only the sign-in page or a "pre-authenticate" request counts toward the stand-down.
            var isSignIn = url.IndexOf("/account/signin", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           url.IndexOf("pre-authenticate", StringComparison.OrdinalIgnoreCase) >= 0;

            // The status message is raised for every 429 outside a gather, including ones that are
            // not sign-in.
            StatusChanged?.Invoke(this, new OperationStatusEventArgs
            {
                Message = "Ancestry is rate limiting sign-in — please wait a few minutes before trying again."
            });

            if (!isSignIn)
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser,
                    "Rate limit (429) outside a gather, no hold applied: " + url,
                    "RateLimitOutsideGather");
                return;
            }

            _authRateLimitHits++;
            var now = DateTimeOffset.Now;
            // Ready when no stand-down has happened yet or the last one is older than
            // AuthStandDownCooldown.
            var standDownReady = !_lastAuthStandDown.HasValue || now - _lastAuthStandDown.Value > AuthStandDownCooldown;
            // Hits 1 and 2 are only logged. On hit 3, if ready, the counter resets and the page is
            // cleared. Inside the cooldown the counter keeps rising, and the first hit after the
            // cooldown stands down.
            if (_authRateLimitHits < AuthStandDownAfterHits || !standDownReady)
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser,
                    $"Sign-in rate limited (429) — hit {_authRateLimitHits}, standDownReady={standDownReady}: {url}",
                    "RateLimitOutsideGather.Auth");
                return;
            }

            _authRateLimitHits = 0;
            _lastAuthStandDown = now;
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser,
                "Sign-in rate limited repeatedly — unloading the sign-in page to about:blank to stop it retrying",
                "RateLimitOutsideGather.StandDown");
            StatusChanged?.Invoke(this, new OperationStatusEventArgs
            {
                Message = "Ancestry is rate limiting sign-in. The page has been cleared to stop it retrying — please wait a few minutes, then use Login to sign in again."
            });
            RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
            {
                Action = BrowserAction.Navigate,
                Url = BlankPageUrl
            });
            await Task.CompletedTask;
        }

        /// <summary>
        /// A 429 during a gather: note Retry-After, raise the extra pacing delay (more the
        /// sooner after the previous 429) and hand over to the state machine's hold.
        /// </summary>
        private async Task Handle429(BrowserRequestEventArgs args, string callerOperation)
        {
            var retryAfter = 0;
            // The value is read as integer seconds; a date form or missing header leaves
            // retryAfter at 0.
            if (args.Headers != null && args.Headers.TryGetValue("retry-after", out var header))
                int.TryParse(header, out retryAfter);
            if (retryAfter > 0)
                _retryAfterSeconds = retryAfter;

            var now = DateTimeOffset.Now;
            int increase;
            // Example: the first 429 adds 3 seconds, one 5 minutes later adds 10, one 30 minutes
            // later adds 3, and one 2 hours later adds 1.
            if (!_last429Time.HasValue)
            {
                increase = 3;
            }
            else
            {
                var sinceLast = now - _last429Time.Value;
                if (sinceLast < TimeSpan.FromMinutes(15))
                    increase = 10;
                else if (sinceLast < TimeSpan.FromHours(1))
                    increase = 3;
                else
                    increase = 1;
            }

            // Capped at 30: a delay of 25 followed by an increase of 10 becomes 30.
            _extraDelay = Math.Min(_extraDelay + increase, MaxExtraDelaySeconds);
            _last429Time = now;
            // Based on the stored Retry-After, which may come from an earlier 429 when this one
            // had none.
            var holdSeconds = EffectiveHoldSeconds(_retryAfterSeconds);

            StatusChanged?.Invoke(this, new OperationStatusEventArgs
            {
                Message = $"Rate limited (429). Holding for {holdSeconds}s. Extra pacing delay now {_extraDelay}s."
            });
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser,
                $"Rate limit (429) encountered: {args.Url}, retry-after={_retryAfterSeconds}s, " +
                $"holding={holdSeconds}s, extraDelay={_extraDelay}s",
                callerOperation);

            // The status and log are sent before the trigger so they are reported even if the
            // transition fails.
            await _stateMachine.FireAsync(Trigger.ServerOverload);
        }

        private bool DetectChallenge(string htmlContent)
        {
            // An empty body or a disabled detection flag means no challenge, without calling the
            // detector.
            if (string.IsNullOrEmpty(htmlContent)) return false;
            if (AppInsightsLogger.CaptchaDetectionDisabled) return false;
            return AncestryChallengeDetector.IsChallengeBody(htmlContent);
        }

        /// <summary>
        /// True only while a gather runs, no challenge pause is active, and the machine is in
        /// Browse, Process or WaitingForRequests.
        /// </summary>
        private bool CanPauseForChallenge =>
            _isRunning && !_challengeDetected &&
            (_stateMachine.State == State.Browse ||
             _stateMachine.State == State.Process ||
             _stateMachine.State == State.WaitingForRequests);
    }
}
