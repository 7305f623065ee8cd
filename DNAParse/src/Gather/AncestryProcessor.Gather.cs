using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using SOLLETRO;
using AlnoTro.Logging;
using DNAParse.State;
using static KitComparer.BLL.Constants;
using HtmlAgilityPack;
using AlnoTro;
using KitComparer.BLL;
using DNAParse.Queue;
using static DNAParse.DNAProcessor;

namespace DNAParse.Gather
{
    /// <summary>
    /// Ancestry match gathering. Owns the WebView navigation state machine, the pipeline that pulls
    /// matches out of the browsed Ancestry pages, the visit queue, and rate-limit/captcha handling plus
    /// the surrounding helpers.
    /// </summary>
    public partial class AncestryProcessor : IBrowserProcessor
    {
        private StateMachine<State, Trigger> _stateMachine;
        private DateTimeOffset _stateEnterTime;
        private bool _isRunning;
        private int _stopping;
        private int _inFlightRequests;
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
        private DateTimeOffset? _lastLoginProbe;
        private const int LoginReprobeSeconds = 20;
        private const string BlankPageUrl = "about:blank";
        private const string AncestrySamplesUrl = "https://www.ancestry.com/discoveryui-matchesservice/api/samples/";
        private const string AncestryDnaSubnavTestsUrl = "https://www.ancestry.com/dna/insights/api/dnaSubnav/tests";
        private const string AncestryProfileDataPath = "/cluster/api/profileData/";
        private const string AncestryClusterResultsPath = "/discoveryui-matches/cluster/api/clusterResults";
        private const string NewApiMatchesPrefix = "/api/dna/matches/";
        private bool _newApiSurfaceSeen;
        private int _retryAfterSeconds;
        private DateTimeOffset? _last429Time;
        private int _extraDelay;
        private const int MaxExtraDelaySeconds = 30;
        private const int ExtraDelayDecaySeconds = 1;
        private bool _challengeDetected;
        private DateTimeOffset _challengeDetectedTime;
        private bool? _hasProTools;
        private int matchPage;
        private int matchTotalPages;
        private int _pageRetryCount;
        private int _lastRetriedPage;
        private bool _matchPageProcessedNoVisits;
        private bool _processingMatchList;
        private int _matchListPending;
        private bool _myTreeGathered;
        private DateTimeOffset? _holdUntil;
        private int _authRateLimitHits;
        private DateTimeOffset? _lastAuthStandDown;
        private const int AuthStandDownAfterHits = 3;

        public bool IsRunning => _isRunning;

        /// <summary>
        /// Whether gathering can be continued from where it left off.
        /// True when the worker is stopped (not running), there is page progress short of the last page,
        /// and a kit GUID is known.
        /// </summary>
        public bool CanContinue => !_isRunning && matchPage > 0 && matchPage < matchTotalPages && _selectedKitGuid.HasValue;

        /// <summary>
        /// The matchList filter (query string) of the current/last gathered kit.
        /// Exposed so the resume state can be persisted and a resumed gather can use the same filter.
        /// </summary>
        public string CurrentFilter => _currentFilter;

        /// <summary>
        /// The 1-based page within the current filter's matchList (progress), or 0 when idle.
        /// </summary>
        public int CurrentPage => matchPage;

        /// <summary>
        /// The total pages in the current filter's matchList, or 0 when idle.
        /// </summary>
        public int TotalPages => matchTotalPages;

        /// <summary>
        /// Raised when the resume state changes. The UI layer subscribes to persist this to a user-scoped store.
        /// </summary>
        public event EventHandler ResumeStateSaved;

        /// <summary>
        /// Restore resume state previously saved by a UI layer (e.g. after a process restart). Does not
        /// navigate anywhere.
        /// </summary>
        /// <param name="filter">The matchList filter (query string) of the gathered kit.</param>
        /// <param name="page">The 1-based page within that filter's matchList.</param>
        /// <param name="totalPages">The total pages in that matchList.</param>
        /// <param name="kitGuid">The kit GUID string.</param>
        public void RestoreResumeState(string filter, int page, int totalPages, string kitGuid)
        {
            // All three values must be usable together. A zero page, zero total or empty filter
            // leaves existing state untouched, so a partial saved record cannot produce a
            // resumable state.
            if (page > 0 && totalPages > 0 && !string.IsNullOrEmpty(filter))
            {
                _currentFilter = filter;
                matchPage = page;
                matchTotalPages = totalPages;
                // An unparsable GUID keeps the current kit while still adopting the page and
                // filter. CanContinue then also depends on whatever kit was already selected.
                if (!string.IsNullOrEmpty(kitGuid) && Guid.TryParse(kitGuid, out var g))
                    _selectedKitGuid = g;
            }
        }

        /// <summary>
        /// Clear stored resume state. Raises <see cref="ResumeStateSaved"/> so the UI layer deletes its
        /// persisted store too, so a fresh Load doesn't pick up stale state.
        /// </summary>
        public void ClearResumeState()
        {
            // _currentFilter and _selectedKitGuid are kept. Zeroing the page alone is enough to
            // make CanContinue false.
            matchPage = 0;
            matchTotalPages = 0;
            ResumeStateSaved?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Re-point the kit the processor watches to the browser's current URL, e.g. after a restart
        /// restored the WebView to its last page.
        /// </summary>
        public void SyncFromBrowserUrl(string url)
        {
            // An empty URL leaves the watched kit unchanged.
            if (!string.IsNullOrEmpty(url))
                CaptureKitGuid(url);
        }

        public Guid? SelectedKitGuid => _selectedKitGuid;

        #region Navigation-based authenticated-request replay

        /// <summary>True when the URL is the Ancestry sign-in / verification page — i.e. the login prompt.</summary>
        private static bool IsSignInPageUrl(string url)
        {
            static bool Has(string h, string n) =>
                h.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0;

            if (string.IsNullOrEmpty(url)) return false;
            return Has(url, "/account/signin") ||
                   Has(url, "/account/createaccount") ||
                   Has(url, "/account/verif") ||
                   Has(url, "/account/twofactor") ||
                   Has(url, "/account/mfa") ||
                   Has(url, "secure.ancestry.com");
        }

        /// <summary>
        /// URL to navigate to when probing whether the current page is the login prompt.
        /// Probe the cheap matchList page when the kit is known, else the DNA home.
        /// </summary>
        private string BuildLoginProbeUrl()
        {
            if (_selectedKitGuid.HasValue)
                return $"{AncestryBaseUrl}/dna/matches/{_selectedKitGuid.Value}/list?itemsPerPage=50";
            return AncestryDnaHomeUrl;
        }

        /// <summary>
        /// Record the most recent non-API non-asset URL the browser reported. Used to tell whether the
        /// browser is still sitting on the login page before probing again.
        /// </summary>
        private void NoteLoginPageUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            // Only ancestry.com page navigations are kept. API calls and static assets are
            // filtered out below, so that a background fetch cannot overwrite the last real page
            // the user is looking at.
            if (url.IndexOf("ancestry.com", StringComparison.OrdinalIgnoreCase) < 0) return;
            if (url.IndexOf("/api/", StringComparison.OrdinalIgnoreCase) >= 0) return;
            var q = url.IndexOf('?');
            // The query string is removed before the extension test, so "app.js?v=1" is still
            // recognised as an asset.
            var path = q >= 0 ? url.Substring(0, q) : url;
            foreach (var ext in new[] { ".js", ".css", ".json", ".png", ".jpg", ".jpeg", ".svg", ".gif", ".ico", ".woff", ".woff2", ".map" })
                if (path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return;
            _lastLoginPageUrl = url;
        }

        /// <summary>
        /// If we're in LoggedOut and haven't probed recently, navigate the WebView to the cheap
        /// login-probe URL so the state machine can recover when the user has signed in
        /// outside the app. Fully gated and self-limiting.
        /// </summary>
        private void MaybeReprobeLogin()
        {
            // Probing navigates the shared WebView, so it must never run during a gather, where it
            // would take over the page being processed.
            if (_isRunning) return;
            if (!_stateMachine.IsInState(State.LoggedOut)) return;

            // Do NOT re-probe while the WebView is sitting on the sign-in / verification page (the login
            // prompt). Probing would navigate the WebView off the login page the user needs to act on;
            // never auto-navigate away from one.
            if (IsSignInPageUrl(_lastLoginPageUrl)) return;

            var now = DateTimeOffset.Now;
            // At most one probe every LoginReprobeSeconds (20s). The timer fires every second, so
            // without this the WebView would be navigated on every tick.
            if (_lastLoginProbe.HasValue && (now - _lastLoginProbe.Value).TotalSeconds < LoginReprobeSeconds)
                return;
            _lastLoginProbe = now;

            // This differs from BuildLoginProbeUrl's own fallback. With no kit known, the samples
            // API URL is probed rather than the DNA home page.
            var probe = _selectedKitGuid.HasValue
                ? BuildLoginProbeUrl()
                : AncestrySamplesUrl;

            RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
            {
                Action = BrowserAction.Navigate,
                Url = probe,
            });
        }

        /// <summary>
        /// The kit-bearing host pages on ancestry.com that <c>CaptureKitGuid</c> can resolve a kit GUID from:
        /// the <c>discoveryui-matches</c> list pages, <c>/dna/insights/</c> (the DNA Insights pages)
        /// and <c>/dna/matches/&lt;guid&gt;/list?...</c> (the matches page).
        /// </summary>
        private static bool IsKitBearingPageUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            if (url.StartsWith("https://www.ancestry.com/discoveryui-matches/list/", StringComparison.OrdinalIgnoreCase)) return true;
            if (url.StartsWith("https://www.ancestry.com/discoveryui-matches/match-list/", StringComparison.OrdinalIgnoreCase)) return true;
            if (url.StartsWith("https://www.ancestry.com/dna/insights/", StringComparison.OrdinalIgnoreCase)) return true;
            if (url.StartsWith("https://www.ancestry.com/dna/matches/", StringComparison.OrdinalIgnoreCase))
            {
                var q = url.IndexOf('?');
                var path = q >= 0 ? url.Substring(0, q) : url;
                return path.EndsWith("/list", StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// Matches list page URL for a kit with the given query parameters.
        /// Used by pagination, see <see cref="BuildNextMatchPageUrl"/>.
        /// </summary>
        private string BuildMatchListUrl(Guid kitId, NameValueCollection qp)
        {
            return $"{AncestryBaseUrl}/dna/matches/{kitId}/list?{qp}";
        }

        /// <summary>
        /// URL for the next matchList page: the captured filter (from CaptureKitGuid) with currentPage advanced.
        /// Same filter — testmatch, minage, etc — pages through the same subset.
        /// </summary>
        private string BuildNextMatchPageUrl(int nextPage)
        {
            // A null filter is parsed as an empty query. The URL then carries only currentPage and
            // itemsPerPage.
            var qp = HttpUtility.ParseQueryString(_currentFilter ?? "");
            // Replaces any currentPage already present in the captured filter rather than adding a
            // second one.
            qp["currentPage"] = nextPage.ToString();
            // This is set after the captured filter is parsed, so it overrides any itemsPerPage in
            // the filter. Page numbers only line up with matchTotalPages when every page holds the
            // same 50 items.
            qp["itemsPerPage"] = "50";  // ALWAYS force 50 — override any UI itemsPerPage leftover in the filter
            // The caller must have a kit GUID selected; with none, reading Value throws.
            return BuildMatchListUrl(_selectedKitGuid!.Value, qp);
        }
        #endregion Navigation-based authenticated-request replay

        #region Sandbox-parity replay (new-API Profile/Clusters + relationship card)

        /// <summary>Replace GUID-shaped path segments with a stable token so URLs of the same shape compare equal.</summary>
        private static string NormalizePathShape(string absolutePath)
        {
            var segments = (absolutePath ?? string.Empty).Split('/');
            for (int i = 0; i < segments.Length; i++)
            {
                // Only segments that parse as a whole GUID are replaced. Example:
                // /a/{kit}/b/{match} becomes /a/{guid}/b/{guid}.
                if (Guid.TryParse(segments[i], out _)) segments[i] = "{guid}";
            }
            return string.Join("/", segments);
        }

        /// <summary>True for the CURRENT (new-shape) Ancestry API — any URL containing '/api/dna/matches/'.</summary>
        private static bool IsNewApiUrl(string url) =>
            !string.IsNullOrEmpty(url) &&
            url.IndexOf(NewApiMatchesPrefix, StringComparison.OrdinalIgnoreCase) >= 0;

        private static bool SegEq(string a, string b) =>
            string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>True for ANY URL on an authenticated Ancestry API surface — the new-API '/api/dna/matches/' surface plus the
        /// old REST surfaces (discoveryui-matchesservice/, discoveryui-matches list/compare, elvonoservice/, dnaSubnav tests).</summary>
        private static bool IsAuthenticatedApiUrl(string url)
        {
            static bool Has(string haystack, string needle) =>
                haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

            if (string.IsNullOrEmpty(url)) return false;
            // Host check first: a URL elsewhere with a matching path is never treated as an
            // authenticated site call.
            if (url.IndexOf("ancestry.com", StringComparison.OrdinalIgnoreCase) < 0) return false;
            return IsNewApiUrl(url)
                || Has(url, "/discoveryui-matchesservice/api/")
                || Has(url, "/discoveryui-matches/parents/list/api/")
                || Has(url, "/discoveryui-matches/parents/compare/api/")
                || Has(url, "/discoveryui-elvonoservice/api/")
                || Has(url, "/dna/insights/api/dnaSubnav/tests");
        }

        /// <summary>True for the new-shape matchList endpoint — a URL that translates to old
        /// '/discoveryui-matches/parents/list/api/matchList/{guid}' (shared-match requests are filtered out).</summary>
        private static bool IsNewApiMatchListUrl(string url)
        {
            if (!IsNewApiUrl(url))
                return false;
            // This defines a new-API matchList by what it translates to, rather than by matching
            // its own path. It therefore stays consistent with the mapping table in
            // TranslateNewApiUrl.
            var translated = TranslateNewApiUrl(url);
            return translated != null
                && translated.IndexOf("/api/matchList/", StringComparison.OrdinalIgnoreCase) >= 0
                && translated.IndexOf("/with/", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>Translate a NEW-API URL (.../api/dna/matches/{kitId}/...) to the equivalent OLD-API path, keeping the
        /// same host and query. Mapping (tail after {kitId}):
        ///   matches                              -> /discoveryui-matches/parents/list/api/matchList/{kitId}
        ///   matches/with/{matchId}[/shared]      -> /discoveryui-matches/parents/list/api/matchList/{kitId}/with/{matchId}/sharedMatches
        ///   clusters/profileData                 -> /discoveryui-matches/cluster/api/profileData/{kitId}
        ///   relationships/data                   -> /discoveryui-matches/parents/list/api/relationshipData/{kitId}
        ///   relationships/data/{matchId}         -> /discoveryui-matches/parents/list/api/relationshipDataCommon/{kitId}/{matchId}
        ///   relationships/kinship                -> /discoveryui-matches/parents/list/api/kinship/{kitId}
        ///   relationships/sharedDna/{m}          -> /discoveryui-matchesservice/api/matchSharedDna/{kitId}/{m}
        ///   trees/data                           -> /discoveryui-matches/parents/list/api/treeData/{kitId}
        ///   commonAncestors                      -> /discoveryui-matches/parents/list/api/commonAncestors/{kitId}
        ///   tags/custom                          -> /discoveryui-matches/parents/list/api/tags/{kitId}
        ///   trees/compare/{m}/complete           -> /discoveryui-matches/parents/compare/api/{kitId}/with/{m}/completeTreeData
        ///   commonAncestors/compare/{m}/data     -> /discoveryui-matches/parents/compare/api/{kitId}/with/{m}/ancestorCouples
        ///   origins/ethnicityComparison/{m}      -> /discoveryui-matchesservice/api/ethnicityComparison/{kitId}/with/{m}
        ///   origins/sharedJourneys/{m}           -> /discoveryui-matchesservice/api/sharedJourneys/{kitId}/with/{m}
        /// Returns null when the URL isn't one of those translatable shapes.</summary>
        private static string TranslateNewApiUrl(string url)
        {
            Uri uri;
            try { uri = new Uri(url); }
            catch { return null; }

            // Find "api/dna/matches/" anywhere in the path (handles both /api/dna/matches/... and /ma/api/dna/matches/...).
            var segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            int matchesIdx = -1;
            // The scan starts at index 2 so that segments[i - 2] and segments[i - 1] always exist.
            // It matches the three segments "api", "dna", "matches" wherever they sit, so a
            // prefixed path such as /ma/api/dna/matches/... resolves the same as
            // /api/dna/matches/....
            for (int i = 2; i < segments.Length; i++)
            {
                if (SegEq(segments[i - 2], "api") && SegEq(segments[i - 1], "dna") && SegEq(segments[i], "matches"))
                {
                    matchesIdx = i + 1;
                    break;
                }
            }
            // matchesIdx stays -1 when the triple is absent. It equals segments.Length when
            // "matches" is the last segment, which leaves no kit segment to read. Either case is
            // not translatable.
            if (matchesIdx <= 0 || matchesIdx >= segments.Length) return null;
            var kitSeg = segments[matchesIdx];
            // The segment after "matches" must parse as a GUID. A non-GUID there means the URL is
            // not a kit-scoped new-API call, so null is returned rather than building an old path
            // around it.
            if (!Guid.TryParse(kitSeg, out _)) return null;
            var tail = segments.Skip(matchesIdx + 1).ToArray();
            // A bare /api/dna/matches/{kitId} with nothing after it has no old-API equivalent.
            if (tail.Length == 0) return null;

            string newPath = null;
            // The checks below test segment count as well as segment names. For example,
            // "relationships/data" (2 segments) and "relationships/data/{matchId}" (3 segments)
            // map to different old endpoints. Reordering or dropping a length check would send one
            // to the other's path.
            if (tail.Length == 1 && SegEq(tail[0], "matches"))
                // /api/dna/matches/{kitId}/matches is the CURRENT matchList endpoint.
                newPath = $"/discoveryui-matches/parents/list/api/matchList/{kitSeg}";
            else if ((tail.Length == 3 || (tail.Length == 4 && SegEq(tail[3], "shared"))) &&
                     SegEq(tail[0], "matches") && SegEq(tail[1], "with") && Guid.TryParse(tail[2], out _))
                newPath = $"/discoveryui-matches/parents/list/api/matchList/{kitSeg}/with/{tail[2]}/sharedMatches";
            else if (tail.Length == 2 && SegEq(tail[0], "clusters") && SegEq(tail[1], "profileData"))
                newPath = $"/discoveryui-matches/cluster/api/profileData/{kitSeg}";
            else if (tail.Length == 2 && SegEq(tail[0], "relationships") && SegEq(tail[1], "data"))
                newPath = $"/discoveryui-matches/parents/list/api/relationshipData/{kitSeg}";
            else if (tail.Length == 3 && SegEq(tail[0], "relationships") && SegEq(tail[1], "data") && Guid.TryParse(tail[2], out _))
                newPath = $"/discoveryui-matches/parents/list/api/relationshipDataCommon/{kitSeg}/{tail[2]}";
            else if (tail.Length == 2 && SegEq(tail[0], "relationships") && SegEq(tail[1], "kinship"))
                newPath = $"/discoveryui-matches/parents/list/api/kinship/{kitSeg}";
            else if (tail.Length == 3 && SegEq(tail[0], "relationships") && SegEq(tail[1], "sharedDna") && Guid.TryParse(tail[2], out _))
                newPath = $"/discoveryui-matchesservice/api/matchSharedDna/{kitSeg}/{tail[2]}";
            else if (tail.Length == 2 && SegEq(tail[0], "trees") && SegEq(tail[1], "data"))
                newPath = $"/discoveryui-matches/parents/list/api/treeData/{kitSeg}";
            else if (tail.Length == 1 && SegEq(tail[0], "commonAncestors"))
                newPath = $"/discoveryui-matches/parents/list/api/commonAncestors/{kitSeg}";
            else if (tail.Length == 2 && SegEq(tail[0], "tags") && SegEq(tail[1], "custom"))
                newPath = $"/discoveryui-matches/parents/list/api/tags/{kitSeg}";
            else if (tail.Length == 4 && SegEq(tail[0], "trees") && SegEq(tail[1], "compare") && Guid.TryParse(tail[2], out _) && SegEq(tail[3], "complete"))
                newPath = $"/discoveryui-matches/parents/compare/api/{kitSeg}/with/{tail[2]}/completeTreeData";
            else if (tail.Length == 4 && SegEq(tail[0], "commonAncestors") && SegEq(tail[1], "compare") && Guid.TryParse(tail[2], out _) && SegEq(tail[3], "data"))
                newPath = $"/discoveryui-matches/parents/compare/api/{kitSeg}/with/{tail[2]}/ancestorCouples";
            else if (tail.Length == 3 && SegEq(tail[0], "origins") && SegEq(tail[1], "ethnicityComparison") && Guid.TryParse(tail[2], out _))
                newPath = $"/discoveryui-matchesservice/api/ethnicityComparison/{kitSeg}/with/{tail[2]}";
            else if (tail.Length == 3 && SegEq(tail[0], "origins") && SegEq(tail[1], "sharedJourneys") && Guid.TryParse(tail[2], out _))
                newPath = $"/discoveryui-matchesservice/api/sharedJourneys/{kitSeg}/with/{tail[2]}";
            else
                return null;

            // Only the path is replaced. Scheme, host, port and query string carry over from the
            // original URL, so filter parameters such as currentPage survive the translation.
            var rebuilt = new UriBuilder(uri) { Path = newPath };
            return rebuilt.Uri.AbsoluteUri;
        }
        #endregion Sandbox-parity replay

        private readonly DatabaseCore.DBManager _dbAdmin = new DatabaseCore.DBManager();
        private Dictionary<string, string> _tags = new Dictionary<string, string>();
        private ConcurrentQueue<PendingProbabilityData> _pendingProbability = new ConcurrentQueue<PendingProbabilityData>();
        /// <summary>
        /// Records which GUIDs already have a pending probability entry, so a match seen again is
        /// not queued twice.
        /// </summary>
        private readonly HashSet<string> _queuedProbabilityGuids = new();

        /// <summary>
        /// Case-insensitive keys: relationship codes match regardless of the case the site returns.
        /// </summary>
        private Dictionary<string, string> _kin = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Alt.>M12"] = "distant relationship",
            ["Z"] = "sister",
            ["B"] = "brother",
            ["PB"] = "uncle",
            ["GD"] = "niece",
            ["PGD"] = "1st cousin",
            ["PGS"] = "1st cousin",
            ["PPGS"] = "1st cousin 1x removed",
            ["PPGCS"] = "2nd cousin",
            ["PPGD"] = "1st cousin 1x removed",
            ["PPPGCS"] = "2nd cousin 1x removed",
            ["PPGCD"] = "2nd cousin",
            ["PPPGCCD"] = "3rd cousin",
            ["PPPGCD"] = "2nd cousin 1x removed",
            ["PPPPGCD"] = "2nd cousin 2x removed",
            ["PPPGCCS"] = "3rd cousin",
            ["CD"] = "granddaughter",
            ["CS"] = "grandson",
            ["CCD"] = "great-granddaughter",
            ["CCS"] = "great-grandson",
            ["CCCD"] = "2nd great-granddaughter",
            ["CCCS"] = "2nd great-grandson",
            ["GS"] = "nephew",
            ["PZ"] = "aunt",
        };
        private readonly Dictionary<string, HttpRequest> _ajaxRequests = new();
        /// <summary>
        /// Keyed by the (kit, match) pair, so the same match seen under two kits is stored twice,
        /// once per kit.
        /// </summary>
        private ConcurrentDictionary<(Guid kit, Guid match), (decimal Rel, bool Ignored, bool Managed)> _matches = new ConcurrentDictionary<(Guid kit, Guid match), (decimal Rel, bool Ignored, bool Managed)>();
        private List<VisitItem> _visitQueue = new List<VisitItem>();
        private List<string> _indexQueue = new List<string>();
        private readonly Dictionary<string, int> _icwSamePageRetries = new();
        private readonly Dictionary<int, int> _matchListStaleRetries = new();
        private bool _needBundler = true;


        private readonly Subject<string> selectedKitIdentifier = new Subject<string>();

        private string _lastLoginPageUrl = string.Empty;

        private readonly HashSet<string> _unmappedNewApiPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _proToolsSkippedMatches = new HashSet<string>();
        /// <summary>
        /// Initial and maximum count of 1: at most one match-list page is processed at a time.
        /// </summary>
        private readonly SemaphoreSlim _matchListSemaphore = new SemaphoreSlim(1, 1);

        public bool GatherMyTree { get; set; } = true;

        public int RefreshDaysThreshold { get; set; } = 365;

        public AncestryProcessor()
        {

            // Captures the context of the constructing thread. Construct this on the UI thread, or
            // the timer callbacks and state transitions will run on whatever context was current
            // here.
            var mainScheduler = new SynchronizationContextScheduler(SynchronizationContext.Current);

            _stateMachine = new StateMachine<State, Trigger>(State.Uninitialized);

            // A once-a-second Timer trigger drives all time-based transitions, including hold
            // expiry and login re-probing. The subscription is never disposed, so it lives as long
            // as the process.
            Observable.Interval(TimeSpan.FromSeconds(1))
                .ObserveOn(mainScheduler)
                .Do(async _ =>
                {
                    await _stateMachine.FireAsync(Trigger.Timer);
                })
                .Subscribe();

            // The machine is configured after the timer is subscribed. The first tick comes a
            // second later, by which point configuration has finished on this thread.
            SetupStateMachine();
        }

        public IcwSetting ICWSetting { get; set; }

        public IObservable<string> SelectedKitChanged => selectedKitIdentifier.AsObservable();

        public bool Tree { get; set; }
        public bool Ethnicity { get; set; }
        public int GatherDelayInSeconds { get; set; }
        public bool ForceRefresh { get; set; }

        /// <summary>
        /// Shared minimum of the 429 hold window (5 min). Every 429 path uses this so the app never
        /// holds for less than 5 min even when the Retry-After is 0/missing.
        /// </summary>
        private static int EffectiveHoldSeconds(int retryAfterSeconds)
            => Math.Max(300, retryAfterSeconds);

        /// <summary>
        /// Shared hold entry for every 429 path — floored at this app's fixed 5-min hold, NOT the server's
        /// (often 0/short) Retry-After. Set the hold timer and announce the hold to the UI.
        /// </summary>
        private void EnterHoldingState(int retryAfterSeconds)
        {
            int holdSeconds = EffectiveHoldSeconds(retryAfterSeconds);
            // _holdUntil is an absolute time. The hold therefore ends on schedule regardless of
            // how many timer ticks pass or when they run.
            _holdUntil = DateTimeOffset.Now.AddSeconds(holdSeconds);
            var holdTimeRemaining = TimeSpan.FromSeconds(holdSeconds);
            var msg = $"Rate limited — holding for {holdTimeRemaining:mm\\:ss} (until {_holdUntil:HH:mm})";
            StatusChanged?.Invoke(this, new OperationStatusEventArgs 
            { 
                Message = msg,
                HoldMessage = msg
            });
        }

        /// <summary>
        /// A 429 navigation reported OUTSIDE a gather. Act ONLY when it was a sign-in/verification page: track the hit(s)
        /// and, on repeat, unload the login page to <c>about:blank</c> to stop a retrying script.
        /// A 429 on anything else is logged — no hold, no stand-down.
        /// </summary>
        private async Task HandleRateLimitOutsideGather(string url)
        {
            // A sign-in/verification page?
            bool isSignIn = url.IndexOf("/account/signin", StringComparison.OrdinalIgnoreCase) >= 0
                || url.IndexOf("pre-authenticate", StringComparison.OrdinalIgnoreCase) >= 0;

            // Report the rate limiting to the UI — independent of whether we act on it below.
            StatusChanged?.Invoke(this, new OperationStatusEventArgs
            {
                Message = "Ancestry is rate limiting sign-in — please wait a few minutes before trying again."
            });

            // NOT a sign-in page (e.g., a plain navigation 429): log it and don't hold (it wasn't a gather).
            if (!isSignIn)
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.RateLimit,
                    $"Rate limit (429) outside a gather, no hold applied: {url}", "RateLimitOutsideGather");
                return;
            }

            // Sign-in 429: track it, and only on repeat (guarded by a cooldown) stand the login page down.
            _authRateLimitHits++;
            var now = DateTimeOffset.Now;
            var outsideCooldown = _lastAuthStandDown == null || (now - _lastAuthStandDown.Value) > AncestryProcessor.AuthStandDownCooldown;
            // Both conditions must hold before standing down: at least AuthStandDownAfterHits (3)
            // sign-in 429s, and no stand-down within AuthStandDownCooldown. This stops the page
            // from being blanked over and over in one burst.
            if (_authRateLimitHits < AncestryProcessor.AuthStandDownAfterHits || !outsideCooldown)
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.RateLimit,
                    $"Sign-in rate limited (429) — hit {_authRateLimitHits}, standDownReady={outsideCooldown}: {url}", "RateLimitOutsideGather.Auth");
                return;
            }

            // The counter restarts after a stand-down. The next stand-down needs another three
            // hits and must also fall outside the cooldown.
            _authRateLimitHits = 0;
            _lastAuthStandDown = now;
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.RateLimit,
                "Sign-in rate limited repeatedly — unloading the sign-in page to about:blank to stop it retrying", "RateLimitOutsideGather.StandDown");
            StatusChanged?.Invoke(this, new OperationStatusEventArgs
            {
                Message = "Ancestry is rate limiting sign-in. The page has been cleared to stop it retrying — please wait a few minutes, then use Login to sign in again."
            });
            // The sign-in page is replaced with an empty document rather than reloaded. Reloading
            // would re-run the page script and could produce another 429.
            RequestBrowserAction?.Invoke(this, new RequestBrowserActionEventArgs
            {
                Action = BrowserAction.Navigate,
                Url = AncestryProcessor.BlankPageUrl   // empty document: stops the retrying script, no 429/countdown
            });
            // This method has no real asynchronous work. The await only satisfies the async Task
            // signature shared with the other rate-limit handlers.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Server rate-limited us — ESCALATE the hold. Increase pacing delay in proportion to how
        /// frequently the 429s are happening, so we eventually slow the rate enough to be allowed
        /// through, and give consistent feedback so the user isn't fighting with the app.
        /// Extra delay rules:
        ///   first 429                           -> +3s extra
        ///   429 within 15 min of the last one  -> +10s extra
        ///   429 within 1 hour of the last one -> +3s extra
        ///   429 after 1 hour of clean           -> +1s extra
        /// The extra delay is capped at 30s, and a single 429 hold is floored at 5 min even if the header says 0.
        /// </summary>
        private async Task Handle429(BrowserRequestEventArgs args, string callerOperation)
        {
            // extract Retry-After if present
            if (args.Headers != null && args.Headers.TryGetValue("retry-after", out var ra))
            {
                // A missing, zero or unparsable Retry-After leaves _retryAfterSeconds at its
                // previous value instead of resetting it. The hold computed below therefore reuses
                // the last positive server value, still floored at 300s.
                int.TryParse(ra, out var seconds);
                if (seconds > 0) _retryAfterSeconds = seconds;
            }

            // Escalate the extra-delay based on how recently we got one
            var now = DateTimeOffset.Now;
            int addStep;
            if (_last429Time == null)
                addStep = 3;
            else
            {
                var gap = now - _last429Time.Value;
                if (gap < TimeSpan.FromMinutes(15)) addStep = 10;          // frequent
                else if (gap < TimeSpan.FromHours(1)) addStep = 3;                 // fairly frequent
                else addStep = 1;                              // back-off but a problem
            }

            _extraDelay = Math.Min(_extraDelay + addStep, MaxExtraDelaySeconds);
            // The gap for the next 429 is measured from this one, not from the first. A steady
            // stream of 429s keeps adding the 10s step until the cap.
            _last429Time = now;

            // Example: Retry-After 120 gives a 300s hold; Retry-After 900 gives a 900s hold.
            var effectiveHold = EffectiveHoldSeconds(_retryAfterSeconds);
            StatusChanged?.Invoke(this, new OperationStatusEventArgs
            {
                Message = $"Rate limited (429). Holding for {effectiveHold}s. Extra pacing delay now {_extraDelay}s."
            });

            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.RateLimit,
                $"Rate limit (429) encountered: {args.Url}, retry-after={_retryAfterSeconds}s, " +
                $"holding={effectiveHold}s, extraDelay={_extraDelay}s", callerOperation);

            // The state machine decides what ServerOverload does. This method only records the
            // pacing and reports the hold.
            await _stateMachine.FireAsync(Trigger.ServerOverload);
        }

        /// <summary>
        /// Fast proxy for “Ancestry issued a bot / human-verification challenge”: scans the page HTML for
        /// known challenge markers.
        /// </summary>
        private bool DetectChallenge(string htmlContent)
        {
            if (string.IsNullOrEmpty(htmlContent)) return false;

            // Kill-switch for debugging / dev-tool runs.
            if (AppInsightsLogger.CaptchaDetectionDisabled) return false;

            var markers = new[]
            {
                "cf-browser-verification",
                "cf-challenge",
                "recaptcha",
                "funcaptcha"
            };

            foreach (var m in markers)
            {
                // A plain substring test across the whole HTML. A page that merely mentions a
                // marker word, for example in a script name, also counts as a challenge.
                if (htmlContent.Contains(m, StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }
    }
}
