using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlnoTro.Logging;
using DatabaseCore;
using DotNetBrowser.Browser;
using Newtonsoft.Json.Linq;

namespace DNAParse
{
    /// <summary>
    /// Collects one 23andMe profile's DNA Relatives data from responses captured in the browser
    /// (and from requests it runs in the signed-in page), stores it in the MeAnd23W_* tables and
    /// writes the CSV reports. psid holds the active profile; relatives are keyed by ehid.
    /// Shared DNA is stored as 23andMe gives it, a fraction of the genome (cM = fraction × 7440).
    /// </summary>
    public class MeAnd23Parse : GatherBase
    {
        public override string Company { get; set; } = "23andMe";
        public string psid;
        public string profileName;
        public int _matchesProcessed = 0;
        public int _matchTotal = 0;
        public bool HasMorePages { get; private set; }

        private TaskCompletionSource<bool> _matchProcessingComplete = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private CancellationTokenSource _matchDebounceTimer;
        private readonly DBManager dbAdmin = new DBManager();
        private readonly SemaphoreSlim _initLock = new SemaphoreSlim(1, 1);
        private bool _isInitialized;
        private IBrowser _browser;

        private TaskCompletionSource<bool> _cloudflarePauseSignal;
        private bool _cloudflareDetected;
        private volatile bool _sessionExpired;
        private TaskCompletionSource<bool> _reloginPauseSignal;
        private DateTime _lastLoginTime = DateTime.MinValue;
        private DateTime _rateLimitedUntil = DateTime.MinValue;

        /// <summary>The relative whose data is being fetched; used when a response URL does not name one.</summary>
        private string _currentEhid;

        /// <summary>23andMe's genome length used to turn a shared fraction into centimorgans.</summary>
        public const decimal GenomeCM = 7440m;

        public event EventHandler<string> CloudflareChallengeDetected;
        public event EventHandler<string> SessionExpired;

        public MeAnd23Parse()
        {
            AddJobProgress();
        }

        public MeAnd23Parse(string exportDir, string dbName, string token, IBrowser browser) : base(exportDir, dbName, token)
        {
            _browser = browser;
            try
            {
                exportDir = exportDir.Replace("file://", "");
                ExportDir = exportDir;
                if (!Directory.Exists(ExportDir))
                    Directory.CreateDirectory(ExportDir);
            }
            catch { }
            this.dbName = dbName;
            dbAdmin.ExportDir = exportDir;
            AddJobProgress();
        }

        /// <summary>The page polls these two entries while a gather runs.</summary>
        private void AddJobProgress()
        {
            PCValues["ICW"] = new ProgressClass();
            PCValues["Chromosome"] = new ProgressClass();
        }

        /// <summary>Opens the database once per instance, however many responses arrive at once.</summary>
        public async Task Init()
        {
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

        private async Task EnsureInitialized()
        {
            if (!_isInitialized)
                await Init();
        }

        // ---- signals from the page ----

        public void RaiseCloudflareChallengeEvent(string message)
        {
            _cloudflareDetected = true;
            CloudflareChallengeDetected?.Invoke(this, message);
        }

        public void SignalCloudflareResolved()
        {
            _cloudflareDetected = false;
            _cloudflarePauseSignal?.TrySetResult(true);
        }

        private async Task WaitForCloudflareResolution(CancellationToken token)
        {
            if (_cloudflareDetected)
            {
                _cloudflarePauseSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (token.Register(() => _cloudflarePauseSignal.TrySetCanceled()))
                    await _cloudflarePauseSignal.Task;
            }
        }

        /// <summary>Marks the start of the signed-in session; the expiry message tells how long it lasted.</summary>
        public void SetLastLoginTime()
        {
            _lastLoginTime = DateTime.Now;
        }

        public void SignalReloginComplete()
        {
            _sessionExpired = false;
            _reloginPauseSignal?.TrySetResult(true);
        }

        private async Task WaitForRelogin(CancellationToken token)
        {
            if (_sessionExpired)
            {
                _reloginPauseSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (token.Register(() => _reloginPauseSignal.TrySetCanceled()))
                    await _reloginPauseSignal.Task;
            }
        }

        private void RaiseSessionExpired()
        {
            if (_sessionExpired) return;
            _sessionExpired = true;
            string after = _lastLoginTime == DateTime.MinValue ? "" : $" after {(int)(DateTime.Now - _lastLoginTime).TotalMinutes} minutes";
            SessionExpired?.Invoke(this, $"23andMe session expired{after} — please log in again; gathering resumes after login.");
        }

        /// <summary>
        /// 23andMe answered Too Many Requests: the gather waits the server's Retry-After seconds,
        /// or a minute when it gave none, before its next request.
        /// </summary>
        public void SignalRateLimited(int? retryAfterSeconds)
        {
            var until = DateTime.UtcNow.AddSeconds(retryAfterSeconds ?? 60);
            if (until > _rateLimitedUntil) _rateLimitedUntil = until;
        }

        private async Task WaitForRateLimit(CancellationToken token)
        {
            var wait = _rateLimitedUntil - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait, token);
        }

        // ---- match list completion (same debounce as LivingDNAParse) ----

        public void ResetMatchProcessing()
        {
            _matchesProcessed = 0;
            _matchProcessingComplete = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public async Task<bool> WaitForMatchProcessingAsync(int timeoutMs)
        {
            using (var cts = new CancellationTokenSource(timeoutMs))
            {
                try
                {
                    using (cts.Token.Register(() => _matchProcessingComplete.TrySetResult(false)))
                        return await _matchProcessingComplete.Task;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>Completion is signalled 2 seconds after the last page of relatives.</summary>
        private void SignalMatchProcessingComplete()
        {
            _matchDebounceTimer?.Cancel();
            _matchDebounceTimer = new CancellationTokenSource();
            var debounceToken = _matchDebounceTimer.Token;
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(2000, debounceToken);
                    if (!debounceToken.IsCancellationRequested)
                        _matchProcessingComplete.TrySetResult(true);
                }
                catch (OperationCanceledException) { }
            });
        }

        // ---- routing ----

        /// <summary>
        /// Routes a captured response by URL. Only JSON bodies are read; the HTML of pages the
        /// browser shows carries nothing stored here. The in-common-with check comes first because
        /// its URL also lies under /family/relatives.
        /// </summary>
        public async Task Process(string url, string body)
        {
            await EnsureInitialized();
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(body)) return;
            var start = body.TrimStart();
            if (!(start.StartsWith("{") || start.StartsWith("["))) return;

            var path = url.Split('?')[0];
            if (path.Contains("/relatives_in_common/"))
                await ProcessRelativesInCommon(url, body);
            else if (path.Contains("/family/relatives"))
                await ProcessRelatives(url, body);
            else if (path.Contains("/genetic_relationship/") || path.Contains("/reports/segments/"))
                await ProcessSegments(url, body);
            else if (path.Contains("/family/tree/ajax/"))
                await ProcessFamilyTree(url, body);
            else if (path.Contains("/family_background/"))
                await ProcessFamilyBackground(url, body);
            else if (path.Contains("/ancestry_composition/"))
                await ProcessAncestryComposition(url, body);
        }

        /// <summary>
        /// A page of the relatives list: {"relatives":[…], "total":N} (or a bare array). Each
        /// relative with a key (ehid, else profile_id or id) is stored for the profile the URL
        /// names (/p/{psid}/), else the active one; bad entries are skipped one by one.
        /// </summary>
        public async Task ProcessRelatives(string url, string body)
        {
            try
            {
                var root = JToken.Parse(body);
                var relatives = ArrayOf(root, "relatives", "data", "results");
                if (relatives == null) return;

                string kit = PsidFromUrl(url) ?? psid;
                if (string.IsNullOrEmpty(kit))
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.TwentyThreeAndMe, "Relatives list arrived before the profile was known; not stored", "ProcessRelatives");
                    return;
                }
                psid = kit;

                var rows = new List<MeAnd23W_Relatives>();
                foreach (var r in relatives.OfType<JObject>())
                {
                    try
                    {
                        string ehid = Str(r, "ehid", "profile_id", "id");
                        if (string.IsNullOrEmpty(ehid)) continue;
                        rows.Add(new MeAnd23W_Relatives
                        {
                            psid = kit,
                            ehid = ehid,
                            Name = Str(r, "name") ?? JoinNonEmpty(" ", Str(r, "first_name"), Str(r, "last_name")),
                            Sex = Str(r, "sex", "gender"),
                            MaternalHaplogroup = Str(r, "maternal_haplogroup", "mt_haplogroup"),
                            PaternalHaplogroup = Str(r, "paternal_haplogroup", "y_haplogroup"),
                            DNAShared = Fraction(r, "ibd_proportion", "percent_shared", "shared_cm"),
                            SegmentsShared = Str(r, "num_segments", "number_of_segments", "segments"),
                            Notes = Str(r, "note", "notes"),
                            FamilyLocations = ListText(r, "family_locations", "locations"),
                            FamilySurnames = ListText(r, "family_surnames", "surnames"),
                        });
                    }
                    catch (Exception ex)
                    {
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.TwentyThreeAndMe, $"Skipped a malformed relative: {ex.Message}", "ProcessRelatives");
                    }
                }

                await dbAdmin.AddOrUpdateMeAnd23W_RelativesBulk(rows);
                _matchesProcessed += rows.Count;
                _matchTotal = root is JObject o ? (int?)(o["total"] ?? o["num_total_relatives"] ?? o["count"]) ?? _matchesProcessed : _matchesProcessed;
                HasMorePages = _matchesProcessed < _matchTotal;
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.TwentyThreeAndMe, $"Relatives: {_matchesProcessed} of {_matchTotal} loaded for {kit}", "ProcessRelatives");
                SignalMatchProcessingComplete();
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.TwentyThreeAndMe, $"Error processing relatives from {url}", "ProcessRelatives");
            }
        }

        /// <summary>
        /// The relatives shared by the profile and one relative (named after
        /// /relatives_in_common/ in the URL, else the relative being gathered). Each becomes an
        /// (id1 = relative, id2 = shared relative) pair with the fraction the two share.
        /// </summary>
        public async Task ProcessRelativesInCommon(string url, string body)
        {
            try
            {
                var root = JToken.Parse(body);
                var shared = ArrayOf(root, "relatives_in_common", "relatives", "data", "results");
                if (shared == null) return;
                string ehid = SegmentAfter(url, "relatives_in_common") ?? _currentEhid;
                if (string.IsNullOrEmpty(ehid)) return;

                var rows = new List<MeAnd23W_ICW>();
                foreach (var r in shared.OfType<JObject>())
                {
                    string id2 = Str(r, "ehid", "profile_id", "id");
                    if (string.IsNullOrEmpty(id2) || id2 == ehid) continue;
                    var fraction = Fraction(r, "ibd_proportion_with_match", "match_ibd_proportion", "percent_shared_with_match", "shared_cm_with_match");
                    rows.Add(new MeAnd23W_ICW
                    {
                        id1 = ehid,
                        id2 = id2,
                        percent_shared = fraction == null ? null : decimal.Parse(fraction, CultureInfo.InvariantCulture),
                        totalCM = Dec(r, "shared_cm_with_match"),
                    });
                }
                await dbAdmin.AddOrUpdateMeAnd23W_ICWBulk(rows);
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.TwentyThreeAndMe, $"Error processing relatives in common from {url}", "ProcessRelativesInCommon");
            }
        }

        /// <summary>
        /// The shared segments of the profile and one relative (…/profile/{ehid}/genetic_relationship/
        /// or …/reports/segments/{ehid}/), replacing the ones stored for the pair.
        /// </summary>
        public async Task ProcessSegments(string url, string body)
        {
            try
            {
                var root = JToken.Parse(body);
                var segments = ArrayOf(root, "segments", "ibd_segments", "shared_segments", "data");
                if (segments == null || string.IsNullOrEmpty(psid)) return;
                string ehid = SegmentBefore(url, "genetic_relationship") ?? SegmentAfter(url, "segments") ?? _currentEhid;
                if (string.IsNullOrEmpty(ehid)) return;

                var rows = segments.OfType<JObject>().Select(s => new MeAnd23W_FIANew
                {
                    ShareID1 = psid,
                    ShareID = ehid,
                    Chromosome = Str(s, "chromosome", "chrom", "chr"),
                    StartPoint = Str(s, "start", "start_point", "begin"),
                    EndPoint = Str(s, "end", "end_point", "stop"),
                    GeneticDistance = Str(s, "cm", "genetic_distance", "centimorgans"),
                    SNPs = Str(s, "snps", "num_snps", "snp_count"),
                }).Where(s => !string.IsNullOrEmpty(s.Chromosome)).ToList();
                await dbAdmin.ReplaceMeAnd23W_Segments(psid, ehid, rows);
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.TwentyThreeAndMe, $"Error processing segments from {url}", "ProcessSegments");
            }
        }

        /// <summary>The profile's own family tree: its persons replace the ones stored for the profile.</summary>
        public async Task ProcessFamilyTree(string url, string body)
        {
            try
            {
                var root = JToken.Parse(body);
                var nodes = ArrayOf(root, "nodes", "people", "data");
                string kit = PsidFromUrl(url) ?? psid;
                if (nodes == null || string.IsNullOrEmpty(kit)) return;
                var rows = nodes.OfType<JObject>()
                    .Select(n => new MeAnd23W_FamilyTree { psid = kit, node_id = Str(n, "node_id", "id", "profile_id"), last_name = Str(n, "last_name", "surname") })
                    .Where(n => !string.IsNullOrEmpty(n.node_id)).ToList();
                await dbAdmin.ReplaceMeAnd23W_FamilyTree(kit, rows);
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.TwentyThreeAndMe, $"Error processing family tree from {url}", "ProcessFamilyTree");
            }
        }

        /// <summary>A stored relative's family surnames and birthplaces (…/profile/{ehid}/family_background/).</summary>
        public async Task ProcessFamilyBackground(string url, string body)
        {
            try
            {
                var root = JToken.Parse(body) as JObject;
                if (root == null) return;
                string ehid = SegmentBefore(url, "family_background") ?? _currentEhid;
                await UpdateRelative(ehid, new MeAnd23W_Relatives
                {
                    FamilySurnames = ListText(root, "surnames", "family_surnames"),
                    FamilyLocations = ListText(root, "locations", "birthplaces", "family_locations"),
                });
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.TwentyThreeAndMe, $"Error processing family background from {url}", "ProcessFamilyBackground");
            }
        }

        /// <summary>
        /// A stored relative's ancestry composition (…/profile/{ehid}/ancestry_composition/), kept as
        /// text such as "British &amp; Irish (62.5%), Italian (37.5%)".
        /// </summary>
        public async Task ProcessAncestryComposition(string url, string body)
        {
            try
            {
                var populations = ArrayOf(JToken.Parse(body), "populations", "regions", "data");
                if (populations == null) return;
                string ehid = SegmentBefore(url, "ancestry_composition") ?? _currentEhid;
                var parts = populations.OfType<JObject>().Select(p =>
                {
                    string label = Str(p, "label", "name", "population");
                    decimal? share = Dec(p, "proportion", "percent");
                    if (share != null && share <= 1m && p["proportion"] != null) share *= 100m;
                    return label == null ? null : share == null ? label : $"{label} ({share.Value.ToString("0.#", CultureInfo.InvariantCulture)}%)";
                }).Where(t => t != null);
                await UpdateRelative(ehid, new MeAnd23W_Relatives { Ancestry = string.Join(", ", parts) });
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.TwentyThreeAndMe, $"Error processing ancestry composition from {url}", "ProcessAncestryComposition");
            }
        }

        /// <summary>Fills in details of a relative already stored for the active profile; unknown relatives are left out.</summary>
        private async Task UpdateRelative(string ehid, MeAnd23W_Relatives details)
        {
            if (string.IsNullOrEmpty(ehid) || string.IsNullOrEmpty(psid)) return;
            if (await dbAdmin.ExecuteScalar("SELECT count(*) FROM MeAnd23W_Relatives WHERE psid = ? AND ehid = ?", psid, ehid) == 0) return;
            details.psid = psid;
            details.ehid = ehid;
            await dbAdmin.AddOrUpdateMeAnd23W_RelativesBulk(new List<MeAnd23W_Relatives> { details });
        }

        // ---- gathering through the signed-in page ----

        private string SegmentsUrl(string kit, string ehid) => $"https://you.23andme.com/p/{kit}/profile/{ehid}/genetic_relationship/";
        private string IcwUrl(string kit, string ehid) => $"https://you.23andme.com/p/{kit}/family/relatives/relatives_in_common/{ehid}/";
        private string AncestryUrl(string kit, string ehid) => $"https://you.23andme.com/p/{kit}/profile/{ehid}/ancestry_composition/";
        private string FamilyTreeUrl(string kit) => $"https://you.23andme.com/p/{kit}/family/tree/ajax/";

        /// <summary>
        /// For every stored relative of the active profile, strongest first, fetches what the Run*
        /// switches ask for and is not stored yet: segments (RunChromo), relatives in common
        /// (RunICW) and ancestry composition (RunAncestryComposition); the profile's family tree
        /// once (RunFamilyTree). Throws when no relatives are stored, since the list must be
        /// captured first.
        /// </summary>
        public async Task GatherAdditionalData(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            this.token = token;
            await EnsureInitialized();
            var relatives = await RelativesOf(psid);
            if (relatives.Count == 0)
                throw new Exception("No matches found in database. Please ensure you've logged in and the relatives list has loaded.");

            if (RunFamilyTree)
            {
                var tree = await FetchJson(FamilyTreeUrl(psid), token);
                if (tree != null) await ProcessFamilyTree(FamilyTreeUrl(psid), tree);
            }

            int tot = relatives.Count;
            for (int i = 0; i < tot; i++)
            {
                var r = relatives[i];
                await Pace(token);
                progressReport?.Report(new ProgressClass { message = "Gathering data for " + (r.Name ?? r.ehid), cnt = i + 1, tot = tot, percent = 100f * (i + 1) / tot });
                _currentEhid = r.ehid;

                if (RunChromo && await dbAdmin.ExecuteScalar("SELECT count(*) FROM MeAnd23W_FIANew WHERE ShareID1 = ? AND ShareID = ?", psid, r.ehid) == 0)
                {
                    PCValues["Chromosome"].message = "Chromosome: " + (r.Name ?? r.ehid);
                    var body = await FetchJson(SegmentsUrl(psid, r.ehid), token);
                    if (body != null) await ProcessSegments(SegmentsUrl(psid, r.ehid), body);
                }
                if (RunICW && await dbAdmin.ExecuteScalar("SELECT count(*) FROM MeAnd23W_ICW WHERE id1 = ?", r.ehid) == 0)
                {
                    SetIcwProgress(r, i + 1, tot);
                    var body = await FetchJson(IcwUrl(psid, r.ehid), token);
                    if (body != null) await ProcessRelativesInCommon(IcwUrl(psid, r.ehid), body);
                }
                if (RunAncestryComposition && string.IsNullOrEmpty(r.Ancestry))
                {
                    var body = await FetchJson(AncestryUrl(psid, r.ehid), token);
                    if (body != null) await ProcessAncestryComposition(AncestryUrl(psid, r.ehid), body);
                }
            }
            PCValues["Chromosome"].message = string.Empty;
            PCValues["ICW"].message = string.Empty;
            PCValues["ICW"].tot = 0;
            _currentEhid = null;
        }

        /// <summary>
        /// Relatives in common for the profile's matched relatives, those whose shared segments
        /// are stored. Relatives that already have pairs are skipped unless <paramref name="refresh"/>.
        /// </summary>
        public Task GatherICW(string shareId, bool refresh, CancellationToken token, IProgress<ProgressClass> progressReport)
            => GatherIcwFor(shareId, refresh, matched: true, token, progressReport);

        /// <summary>
        /// Relatives in common for the profile's relatives; with <paramref name="unmatchedOnly"/>
        /// only those without stored segments (the ones GatherICW leaves). Relatives that already
        /// have pairs are skipped unless <paramref name="refresh"/>.
        /// </summary>
        public Task GatherICWNew(string shareId, bool refresh, bool unmatchedOnly, CancellationToken token, IProgress<ProgressClass> progressReport)
            => GatherIcwFor(shareId, refresh, unmatchedOnly ? false : (bool?)null, token, progressReport);

        /// <param name="matched">true: only relatives with segments; false: only without; null: all.</param>
        private async Task GatherIcwFor(string shareId, bool refresh, bool? matched, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            this.token = token;
            await EnsureInitialized();
            if (!string.IsNullOrEmpty(shareId)) psid = shareId;
            var relatives = new List<MeAnd23W_Relatives>();
            foreach (var r in await RelativesOf(psid))
            {
                bool hasSegments = await dbAdmin.ExecuteScalar("SELECT count(*) FROM MeAnd23W_FIANew WHERE ShareID1 = ? AND ShareID = ?", psid, r.ehid) > 0;
                if (matched != null && hasSegments != matched.Value) continue;
                if (!refresh && await dbAdmin.ExecuteScalar("SELECT count(*) FROM MeAnd23W_ICW WHERE id1 = ?", r.ehid) > 0) continue;
                relatives.Add(r);
            }

            for (int i = 0; i < relatives.Count; i++)
            {
                var r = relatives[i];
                await Pace(token);
                _currentEhid = r.ehid;
                SetIcwProgress(r, i + 1, relatives.Count);
                progressReport?.Report(new ProgressClass { message = "ICW for " + (r.Name ?? r.ehid), cnt = i + 1, tot = relatives.Count, percent = 100f * (i + 1) / relatives.Count });
                var body = await FetchJson(IcwUrl(psid, r.ehid), token);
                if (body != null) await ProcessRelativesInCommon(IcwUrl(psid, r.ehid), body);
            }
            PCValues["ICW"].message = string.Empty;
            PCValues["ICW"].tot = 0;
            _currentEhid = null;
        }

        private void SetIcwProgress(MeAnd23W_Relatives r, int cnt, int tot)
        {
            PCValues["ICW"].message = "ICW: " + (r.Name ?? r.ehid);
            PCValues["ICW"].cnt = cnt;
            PCValues["ICW"].tot = tot;
        }

        private Task<List<MeAnd23W_Relatives>> RelativesOf(string kit)
            => dbAdmin.QueryAsync<MeAnd23W_Relatives>(
                "SELECT * FROM MeAnd23W_Relatives WHERE psid = ? ORDER BY cast(coalesce(nullif(DNAShared,''),'0') as float) DESC", kit ?? "");

        /// <summary>Before each request: cancellation, then any Cloudflare, sign-in or rate-limit pause.</summary>
        private async Task Pace(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            await WaitForCloudflareResolution(token);
            await WaitForRelogin(token);
            await WaitForRateLimit(token);
        }

        /// <summary>
        /// Runs a request inside the signed-in page, so its cookies go with it, and returns the body;
        /// null without a browser or when the request fails. A 401/403 marks the session expired and
        /// a 429 pauses the gather. Requests are spaced 500 ms apart.
        /// </summary>
        private async Task<string> FetchJson(string url, CancellationToken token)
        {
            if (_browser == null) return null;
            string body = null;
            try
            {
                string script = $@"
                    (function() {{
                        try {{
                            var xhr = new XMLHttpRequest();
                            xhr.open('GET', '{url}', false);
                            xhr.withCredentials = true;
                            xhr.setRequestHeader('X-Requested-With', 'XMLHttpRequest');
                            xhr.send();
                            if (xhr.status === 200) return xhr.responseText;
                            return 'ERROR:HTTP' + xhr.status;
                        }} catch(e) {{
                            return 'ERROR:' + e.message;
                        }}
                    }})();";
                body = await _browser.MainFrame.ExecuteJavaScript<string>(script);
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.TwentyThreeAndMe, $"Error fetching {url}: {ex.Message}", "FetchJson");
            }
            await Task.Delay(500, token);

            if (string.IsNullOrEmpty(body)) return null;
            if (body.StartsWith("ERROR:"))
            {
                if (body == "ERROR:HTTP401" || body == "ERROR:HTTP403") RaiseSessionExpired();
                else if (body == "ERROR:HTTP429") SignalRateLimited(null);
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.TwentyThreeAndMe, $"Fetch error for {url}: {body}", "FetchJson");
                return null;
            }
            return body;
        }

        /// <summary>Switches the signed-in page to another profile's relatives list.</summary>
        public async Task ChangeProfile(string newPsid, CancellationToken token)
        {
            if (_browser == null) return;
            psid = newPsid;
            ResetMatchProcessing();
            await _browser.Navigation.LoadUrl($"https://you.23andme.com/p/{newPsid}/family/relatives/");
        }

        /// <summary>Stores the account's profiles as 23andMe kits, so they are named in the kit lists.</summary>
        public async Task SaveProfilesToDatabase()
        {
            await EnsureInitialized();
            foreach (var p in pil.Where(p => !string.IsNullOrEmpty(p.guid)))
            {
                try
                {
                    await dbAdmin.Add_DNAKit(new DNA_Kits { company = "23andMe", guid = p.guid, name = p.name });
                }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.TwentyThreeAndMe, $"Error saving profile {p.name}", "SaveProfilesToDatabase");
                }
            }
        }

        /// <summary>
        /// Clears one kind of the profile's gathered data so the next gather reads it again:
        /// "Chromosome" (segments) or "ICW" (its relatives' shared matches). Any other kind does
        /// nothing; errors are logged and swallowed.
        /// </summary>
        public async Task Reset(string kit, string clearType)
        {
            try
            {
                await EnsureInitialized();
                switch (clearType)
                {
                    case "Chromosome":
                        await dbAdmin.ExecuteQuery("DELETE FROM MeAnd23W_FIANew WHERE ShareID1 = ?", kit);
                        break;
                    case "ICW":
                        await dbAdmin.ExecuteQuery("DELETE FROM MeAnd23W_ICW WHERE id1 IN (SELECT ehid FROM MeAnd23W_Relatives WHERE psid = ?)", kit);
                        break;
                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.TwentyThreeAndMe, $"Error clearing {clearType} for profile {kit}", "Reset");
            }
        }

        // ---- reports ----

        /// <summary>
        /// Writes the profile's reports into ExportDir: 23andMe_{psid}_matches.csv always, then
        /// _chromosomes.csv (RunChromo), _ICW.csv (RunICW) and _familytree.csv (RunFamilyTree).
        /// A minCM of 0 sets no lower bound; a maxCM of 0 stands for 99999 (no upper bound).
        /// </summary>
        public async Task RunReports(string kit, CancellationToken token, IProgress<ProgressClass> progressReport, decimal minCM, decimal maxCM)
        {
            await EnsureInitialized();
            this.token = token;
            if (maxCM <= 0) maxCM = 99999;
            int tot = 1 + (RunChromo ? 1 : 0) + (RunICW ? 1 : 0) + (RunFamilyTree ? 1 : 0), cur = 0;
            const string cm = "cast(coalesce(nullif(r.DNAShared,''),'0') as float) * 7440.0";
            string FileFor(string suffix) => Path.Combine(ExportDir, $"23andMe_{kit}_{suffix}.csv");

            progressReport?.Report(new ProgressClass { message = "matches", cnt = cur++, tot = tot });
            var matches = await dbAdmin.QueryAsync<MeAnd23MatchReport>($@"
select coalesce(r.Name,'') as Name, coalesce(r.Sex,'') as Sex, round({cm}, 2) as SharedCM,
  round(cast(coalesce(nullif(r.DNAShared,''),'0') as float) * 100.0, 2) as SharedPercent,
  cast(coalesce(nullif(r.SegmentsShared,''),'0') as int) as Segments,
  coalesce((select max(cast(nullif(f.GeneticDistance,'') as float)) from MeAnd23W_FIANew f where f.ShareID1 = r.psid and f.ShareID = r.ehid), 0) as LongestSegmentCM,
  coalesce(r.MaternalHaplogroup,'') as MaternalHaplogroup, coalesce(r.PaternalHaplogroup,'') as PaternalHaplogroup,
  coalesce(r.FamilySurnames,'') as FamilySurnames, coalesce(r.FamilyLocations,'') as FamilyLocations,
  coalesce(r.Ancestry,'') as Ancestry, coalesce(r.Notes,'') as Notes, r.ehid as ProfileId
from MeAnd23W_Relatives r
where r.psid = ? and {cm} >= ? and {cm} <= ?
order by {cm} desc", kit, minCM, maxCM);
            VendorReportCsv.Write(FileFor("matches"), matches);

            if (RunChromo)
            {
                token.ThrowIfCancellationRequested();
                progressReport?.Report(new ProgressClass { message = "chromosomes", cnt = cur++, tot = tot });
                var segments = await dbAdmin.QueryAsync<FTDNAChromo>($@"
select ? as Profile_Name, coalesce(r.Name, r.ehid) as Full_Name, f.Chromosome as Chromosome, f.StartPoint as Start,
  f.EndPoint as End, f.GeneticDistance as cM, f.SNPs as SNPS, f.ShareID as KitID
from MeAnd23W_FIANew f
join MeAnd23W_Relatives r on r.psid = f.ShareID1 and r.ehid = f.ShareID
where f.ShareID1 = ? and {cm} >= ? and {cm} <= ?
order by {cm} desc, cast(f.Chromosome as int), cast(f.StartPoint as int)", profileName ?? kit, kit, minCM, maxCM);
                VendorReportCsv.Write(FileFor("chromosomes"), segments);
            }

            if (RunICW)
            {
                token.ThrowIfCancellationRequested();
                progressReport?.Report(new ProgressClass { message = "ICW", cnt = cur++, tot = tot });
                var icw = await dbAdmin.QueryAsync<MeAnd23ICWReport>($@"
select coalesce(r.Name,'') as MatchName, i.id1 as MatchId, coalesce(r2.Name,'') as ICWName, i.id2 as ICWId,
  round(coalesce(i.totalCM, i.percent_shared * 7440.0, 0), 2) as SharedBetweenCM
from MeAnd23W_ICW i
join MeAnd23W_Relatives r on r.psid = ? and r.ehid = i.id1
left join MeAnd23W_Relatives r2 on r2.psid = r.psid and r2.ehid = i.id2
where {cm} >= ? and {cm} <= ?
order by {cm} desc", kit, minCM, maxCM);
                VendorReportCsv.Write(FileFor("ICW"), icw);
            }

            if (RunFamilyTree)
            {
                token.ThrowIfCancellationRequested();
                progressReport?.Report(new ProgressClass { message = "family tree", cnt = cur++, tot = tot });
                var nodes = await dbAdmin.QueryAsync<MeAnd23W_FamilyTree>("SELECT * FROM MeAnd23W_FamilyTree WHERE psid = ? ORDER BY Id", kit);
                VendorReportCsv.Write(FileFor("familytree"), nodes.Select(n => new { n.node_id, n.last_name }));
            }
            progressReport?.Report(new ProgressClass { message = "Report complete", cnt = tot, tot = tot, percent = 100f });
        }

        // ---- JSON and URL helpers ----

        private static JArray ArrayOf(JToken root, params string[] names)
        {
            if (root is JArray a) return a;
            foreach (var n in names)
                if (root[n] is JArray arr) return arr;
            return null;
        }

        /// <summary>The first of the named values present and not empty, as invariant text.</summary>
        private static string Str(JObject o, params string[] names)
        {
            foreach (var n in names)
            {
                var v = o[n];
                if (v == null || v.Type == JTokenType.Null) continue;
                var s = v.Type == JTokenType.Float ? ((double)v).ToString(CultureInfo.InvariantCulture) : v.ToString();
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            return null;
        }

        private static decimal? Dec(JObject o, params string[] names)
        {
            var s = Str(o, names);
            return decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
        }

        /// <summary>
        /// Shared DNA as a genome fraction in text: a proportion as given, a percentage (name
        /// starting "percent") divided by 100, a cM value (name ending "cm") divided by 7440.
        /// </summary>
        private static string Fraction(JObject o, params string[] names)
        {
            foreach (var n in names)
            {
                var d = Dec(o, n);
                if (d == null) continue;
                if (n.StartsWith("percent")) d /= 100m;
                else if (n.EndsWith("cm")) d /= GenomeCM;
                return d.Value.ToString(CultureInfo.InvariantCulture);
            }
            return null;
        }

        /// <summary>A list value (array of text, or of objects with a name) as comma-separated text.</summary>
        private static string ListText(JObject o, params string[] names)
        {
            foreach (var n in names)
            {
                var v = o[n];
                if (v is JArray arr)
                    return string.Join(", ", arr.Select(x => x is JObject xo ? Str(xo, "name", "surname", "location", "place") : x.ToString()).Where(t => !string.IsNullOrWhiteSpace(t)));
                if (v != null && v.Type == JTokenType.String) return v.ToString();
            }
            return null;
        }

        private static string JoinNonEmpty(string sep, params string[] parts)
        {
            var s = string.Join(sep, parts.Where(p => !string.IsNullOrWhiteSpace(p)));
            return s.Length == 0 ? null : s;
        }

        private static readonly Regex PsidInUrl = new Regex(@"/p/([A-Za-z0-9]+)/");

        private static string PsidFromUrl(string url)
        {
            var m = PsidInUrl.Match(url ?? "");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>The path segment after <paramref name="marker"/>, e.g. ".../relatives_in_common/abc/" gives "abc".</summary>
        private static string SegmentAfter(string url, string marker)
        {
            var parts = (url ?? "").Split('?')[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            int i = Array.IndexOf(parts, marker);
            return i >= 0 && i + 1 < parts.Length ? parts[i + 1] : null;
        }

        /// <summary>The path segment before <paramref name="marker"/>, e.g. ".../profile/abc/family_background/" gives "abc".</summary>
        private static string SegmentBefore(string url, string marker)
        {
            var parts = (url ?? "").Split('?')[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            int i = Array.IndexOf(parts, marker);
            return i > 0 && parts[i - 1] != "profile" ? parts[i - 1] : null;
        }
    }

    /// <summary>A row of the 23andMe match report.</summary>
    public class MeAnd23MatchReport
    {
        public string Name { get; set; }
        public string Sex { get; set; }
        public decimal SharedCM { get; set; }
        public decimal SharedPercent { get; set; }
        public int Segments { get; set; }
        public decimal LongestSegmentCM { get; set; }
        public string MaternalHaplogroup { get; set; }
        public string PaternalHaplogroup { get; set; }
        public string FamilySurnames { get; set; }
        public string FamilyLocations { get; set; }
        public string Ancestry { get; set; }
        public string Notes { get; set; }
        public string ProfileId { get; set; }
    }

    /// <summary>A row of the 23andMe in-common-with report.</summary>
    public class MeAnd23ICWReport
    {
        public string MatchName { get; set; }
        public string MatchId { get; set; }
        public string ICWName { get; set; }
        public string ICWId { get; set; }
        public decimal SharedBetweenCM { get; set; }
    }
}
