/*
 * Captures JSON responses from the DNA site's web API as the embedded browser loads them, stores
 * them in the local database, and later exports CSV reports. Process routes each captured URL and
 * body by path: profiles become kit rows, match pages upsert match rows and advance the running
 * count behind HasMorePages, shared-segment responses replace one match's segment rows, and
 * dashboard responses replace the kit's ancestry rows. The barcode field is shared state: the
 * match handler switches it to the kit found in the URL, while segment storage and gathering use
 * it as it stands. GatherAdditionalData fills in missing segments through the browser page, and
 * RunReports exports matches and segments; both, like Process, open the database on first use.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using AlnoTro.Logging;
using DotNetBrowser.Browser;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DNAParse
{
    public class LivingDNAParse : GatherBase
    {
        public override string Company { get; set; } = "LivingDNA";
        /// <summary>
        /// Current kit barcode; set by ProcessMatches, ChangeProfile and RunReports and used to key
        /// segment rows and queries.
        /// </summary>
        public string barcode;
        public string profileName;
        /// <summary>
        /// Running count of matches parsed since the last ResetMatchProcessing; it accumulates
        /// across match pages and is compared with _matchTotal to set HasMorePages.
        /// </summary>
        public int _matchesProcessed = 0;
        public int _matchTotal = 0;
        /// <summary>
        /// Profiles from the last profiles response, used to look up a display name when the active
        /// kit changes.
        /// </summary>
        public List<ProfileItem> pil = new List<ProfileItem>();
        /// <summary>
        /// Completed once match pages stop arriving; stays completed until ResetMatchProcessing
        /// replaces it.
        /// </summary>
        private TaskCompletionSource<bool> _matchProcessingComplete = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private CancellationTokenSource _matchDebounceTimer;
        DBManager dbAdmin = new DBManager();
        private static readonly SemaphoreSlim _requestSemaphore = new SemaphoreSlim(1, 1);
        private IBrowser _browser;
        private const int REQUEST_TIMEOUT_MS = 60000;
        private TaskCompletionSource<bool> _cloudflarePauseSignal;
        private bool _cloudflareDetected;
        private volatile bool _sessionExpired;
        private TaskCompletionSource<bool> _reloginPauseSignal;
        private bool _isInitialized = false;

        public bool HasMorePages { get; private set; } = false;

        public event EventHandler<string> CloudflareChallengeDetected;
        public event EventHandler<string> SessionExpired;

        public LivingDNAParse() { }

        public LivingDNAParse(string exportDir, string dbName, string token, IBrowser browser) : base(exportDir, dbName, token)
        {
            _browser = browser;
            try
            {
                exportDir = exportDir.Replace("file://", "");
                ExportDir = exportDir;
                if (!Directory.Exists(ExportDir))
                {
                    Directory.CreateDirectory(ExportDir);
                }
            }
            catch { }

            this.dbName = dbName;
            // The database manager gets the stripped path, not the raw argument.
            dbAdmin.ExportDir = exportDir;
        }

        private static string EscapeSql(string value) => value?.Replace("'", "''");

        SemaphoreSlim _initLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// The lock plus the flag check make the database setup run once even when several callers
        /// arrive together.
        /// </summary>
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
            // Fast path without the lock; Init checks the flag again under the lock.
            if (!_isInitialized)
                await Init();
        }

        /// <summary>
        /// Sets the flag before raising the event so that the next WaitForCloudflareResolution call
        /// in the gathering loop pauses.
        /// </summary>
        public void RaiseCloudflareChallengeEvent(string message)
        {
            _cloudflareDetected = true;
            CloudflareChallengeDetected?.Invoke(this, message);
        }

        /// <summary>
        /// Clearing the flag first means a wait that has not yet started is skipped, and a wait
        /// already in progress is released.
        /// </summary>
        public void SignalCloudflareResolved()
        {
            _cloudflareDetected = false;
            _cloudflarePauseSignal?.TrySetResult(true);
        }

        /// <summary>
        /// Creates a fresh signal only while the flag is set; if the token is cancelled the signal
        /// is cancelled, so the await throws and ends the caller's loop.
        /// </summary>
        private async Task WaitForCloudflareResolution(CancellationToken token)
        {
            if (_cloudflareDetected)
            {
                _cloudflarePauseSignal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (token.Register(() => _cloudflarePauseSignal.TrySetCanceled()))
                {
                    await _cloudflarePauseSignal.Task;
                }
            }
        }

        /// <summary>
        /// Releases WaitForRelogin in the same way SignalCloudflareResolved releases the Cloudflare
        /// pause.
        /// </summary>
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
                {
                    await _reloginPauseSignal.Task;
                }
            }
        }

        /// <summary>
        /// Called before loading a new kit's match list so the count starts at zero and waiters
        /// wait for the new pages.
        /// </summary>
        public void ResetMatchProcessing()
        {
            _matchesProcessed = 0;
            _matchProcessingComplete = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Returns true once the debounce in SignalMatchProcessingComplete fires, or false if
        /// timeoutMs passes first, because the timeout completes the same source with false. If the
        /// source already completed, the earlier result comes back at once.
        /// </summary>
        public async Task<bool> WaitForMatchProcessingAsync(int timeoutMs)
        {
            using (var cts = new CancellationTokenSource(timeoutMs))
            {
                try
                {
                    using (cts.Token.Register(() => _matchProcessingComplete.TrySetResult(false)))
                    {
                        return await _matchProcessingComplete.Task;
                    }
                }
                catch
                {
                    return false;
                }
            }
        }

        private void SignalMatchProcessingComplete()
        {
            // Each call cancels the previous pending delay, so completion is only signalled after
            // 2 seconds with no further match page; for example, pages arriving 1 second apart
            // keep pushing the signal back.
            _matchDebounceTimer?.Cancel();
            _matchDebounceTimer = new CancellationTokenSource();
            var debounceToken = _matchDebounceTimer.Token;
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(2000, debounceToken);
                    if (!debounceToken.IsCancellationRequested)
                    {
                        _matchProcessingComplete.TrySetResult(true);
                    }
                }
                catch (OperationCanceledException) { }
            });
        }

        public async Task Process(string url, string body)
        {
            await EnsureInitialized();
            // Checks run in this order, so a URL that contains "/profiles" is treated as profiles
            // even if it also contains another path; URLs matching none of the four are ignored.
            if (url.Contains("/profiles"))
            {
                await ProcessProfiles(body);
            }
            else if (url.Contains("/matches/"))
            {
                await ProcessMatches(url, body);
            }
            else if (url.Contains("/shared-segments/"))
            {
                await ProcessSharedSegments(url, body);
            }
            else if (url.Contains("/dashboard"))
            {
                await ProcessDashboard(url, body);
            }
        }

        /// <summary>
        /// Expects a JSON object keyed by profile guid, each value holding a "profile" object;
        /// entries without it are skipped and the name falls back to the key.
        /// </summary>
        public async Task ProcessProfiles(string document)
        {
            try
            {
                JObject json = JObject.Parse(document);
                // Clearing first makes pil reflect only the latest profiles response.
                pil.Clear();
                foreach (JProperty prop in json.Properties())
                {
                    var profile = prop.Value["profile"];
                    if (profile == null) continue;

                    var pi = new ProfileItem
                    {
                        guid = prop.Name,
                        name = (string)profile["name"] ?? prop.Name
                    };
                    pil.Add(pi);
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DNAParse, $"Profile found: {pi.name} ({pi.guid})", "ProcessProfiles");
                }

                foreach (var pi in pil)
                {
                    var count = await dbAdmin.ExecuteScalar($"SELECT COUNT(*) FROM DNA_Kits WHERE company='LivingDNA' AND guid='{EscapeSql(pi.guid)}'");
                    // Adds a kit row only when none exists for this guid, so repeated profile
                    // responses create no duplicates and leave existing names unchanged.
                    if (count == 0)
                    {
                        var kit = new DNA_Kits
                        {
                            company = "LivingDNA",
                            guid = pi.guid,
                            name = pi.name,
                            created_date = DateTime.Now.ToString("yyyy-MM-dd")
                        };
                        await dbAdmin.InsertItem(kit);
                    }
                }
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DNAParse, $"Processed {pil.Count} profiles", "ProcessProfiles");
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DNAParse, "Error processing profiles", "ProcessProfiles");
            }
        }

        public async Task ProcessMatches(string url, string document)
        {
            try
            {
                JObject json = JObject.Parse(document);
                JArray matches = json["matches"] as JArray;
                if (matches == null) return;

                // Takes the kit barcode from the path segment after "matches", without any query
                // string; for example ".../matches/AB12?page=2" gives "AB12". Without that segment
                // the current barcode field is kept.
                string[] segments = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                string kitBarcode = barcode;
                for (int i = 0; i < segments.Length; i++)
                {
                    if (segments[i].Equals("matches", StringComparison.OrdinalIgnoreCase) && i + 1 < segments.Length)
                    {
                        kitBarcode = segments[i + 1].Split('?')[0];
                        break;
                    }
                }

                // Falls back to the page's own count when the response has no "total", which makes
                // HasMorePages false after that page.
                _matchTotal = json["total"]?.Value<int>() ?? matches.Count;

                // A different kit in the URL switches the active kit; profileName only changes if
                // the barcode is found among the loaded profiles, otherwise the previous name
                // remains.
                if (!string.IsNullOrEmpty(kitBarcode) && kitBarcode != barcode)
                {
                    barcode = kitBarcode;
                    var profile = pil.Find(p => p.guid == kitBarcode);
                    if (profile != null)
                        profileName = profile.name;
                }

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DNAParse, $"ProcessMatches: {matches.Count} matches in response (total: {_matchTotal}) for kit {kitBarcode}, loaded so far: {_matchesProcessed}", "ProcessMatches");

                foreach (var m in matches)
                {
                    // Each match is handled on its own so one bad record is logged and skipped
                    // instead of aborting the page.
                    try
                    {
                        var match = new LivingDNA_Matches
                        {
                            barcode = kitBarcode,
                            matchId = m["id"]?.Value<int>(),
                            matchBarcode = (string)m["barcode"],
                            Name = (string)m["name"],
                            username = (string)m["username"],
                            gender = m["gender"]?.Value<int?>(),
                            dateOfBirth = (string)m["dateOfBirth"],
                            countryOfBirth = (string)m["countryOfBirth"],
                            photo = (string)m["photo"],
                            bio = (string)m["bio"],
                            rel_id = m["rel_id"]?.Value<int?>(),
                            segmentCount = m["segmentCount"]?.Value<int?>(),
                            predictedRelationship = (string)m["predictedRelationship"],
                            degree = (string)m["degree"],
                            dnaShared = m["dnaShared"]?.Value<decimal?>(),
                            dnaSharedPercentage = (string)m["dnaSharedPercentage"],
                            sharedSegment = m["sharedSegment"]?.Value<decimal?>(),
                            sharedMatchesCount = m["sharedMatchesCount"]?.Value<int?>(),
                            newRecord = m["newRecord"]?.Value<bool?>(),
                            inNetwork = m["inNetwork"]?.Value<bool?>(),
                            messaging = m["messaging"]?.Value<bool?>(),
                            activityLevel = (string)m["activityLevel"],
                            yHaplogroup = (string)m["yHaplogroup"],
                            mtHaplogroup = (string)m["mtHaplogroup"],
                            permissionsType = m["permissionsType"]?.ToString(Formatting.None),
                            version = m["version"]?.Value<int?>(),
                            created_date = DateTime.Now.ToString("yyyy-MM-dd"),
                        };

                        // AddOrUpdateMatch logs and swallows save errors, so a match that fails to
                        // save is still counted below.
                        await AddOrUpdateMatch(match);
                        _matchesProcessed++;
                    }
                    catch (Exception matchEx)
                    {
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.DNAParse, $"Skipped a malformed LivingDNA match: {matchEx.Message}", "ProcessMatches");
                    }
                }

                // Example: after two pages of 50 with a total of 120, 100 < 120 gives true; a
                // third page of 20 makes it false.
                HasMorePages = _matchesProcessed < _matchTotal;
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DNAParse, $"Matches: {_matchesProcessed} of {_matchTotal} loaded, HasMorePages={HasMorePages}", "ProcessMatches");
                // Called after every page; the debounce inside decides when the whole list is
                // done.
                SignalMatchProcessingComplete();
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DNAParse, $"Error processing matches from {url}", "ProcessMatches");
            }
        }

        public async Task ProcessSharedSegments(string url, string body)
        {
            try
            {
                // The body is a JSON array of segment objects with upper-case keys such as CHROM
                // and CM_START.
                JArray segments = JArray.Parse(body);

                string[] parts = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // The relationship id comes from the path segment after "shared-segments"; if it
                // is missing or not numeric, TryParse leaves relId at 0.
                int relId = 0;
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i].Equals("shared-segments", StringComparison.OrdinalIgnoreCase) && i + 1 < parts.Length)
                    {
                        int.TryParse(parts[i + 1].Split('?')[0], out relId);
                        break;
                    }
                }

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DNAParse, $"ProcessSharedSegments: {segments.Count} segments for rel_id {relId}", "ProcessSharedSegments");

                // Deleting this kit's rows for the relationship first makes a repeated response
                // replace its segments instead of duplicating them. Rows are keyed by the current
                // barcode field, not by a kit taken from the URL.
                await dbAdmin.ExecuteQuery($"DELETE FROM LivingDNA_Segments WHERE barcode='{EscapeSql(barcode)}' AND rel_id={relId}");

                foreach (var seg in segments)
                {
                    var segment = new LivingDNA_Segments
                    {
                        barcode = barcode,
                        rel_id = relId,
                        chromosome = seg["CHROM"]?.Value<int?>(),
                        cmStart = seg["CM_START"]?.Value<decimal?>(),
                        cmStop = seg["CM_STOP"]?.Value<decimal?>(),
                        bpStart = seg["BP_START"]?.Value<long?>(),
                        bpStop = seg["BP_STOP"]?.Value<long?>(),
                        created_date = DateTime.Now.ToString("yyyy-MM-dd"),
                    };

                    await dbAdmin.InsertItem(segment);
                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DNAParse, $"Error processing shared segments from {url}", "ProcessSharedSegments");
            }
        }

        public async Task ProcessDashboard(string url, string body)
        {
            try
            {
                JObject json = JObject.Parse(body);

                // The kit comes from the path segment after "tests", falling back to the current
                // barcode field.
                string kitBarcode = barcode;
                string[] parts = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i].Equals("tests", StringComparison.OrdinalIgnoreCase) && i + 1 < parts.Length)
                    {
                        kitBarcode = parts[i + 1].Split('?')[0];
                        break;
                    }
                }

                // Removes the kit's previous dashboard rows so each response fully replaces them.
                await dbAdmin.ExecuteQuery($"DELETE FROM LivingDNA_Dashboard WHERE barcode='{EscapeSql(kitBarcode)}'");

                // Maternal and paternal values are read once and copied onto every region row
                // below.
                string maternalGroup = (string)json["maternal"]?["group"];
                string maternalPct = (string)json["maternal"]?["percentage"];
                string maternalRegion = (string)json["maternal"]?["region"];
                string paternalGroup = (string)json["paternal"]?["group"];
                string paternalPct = (string)json["paternal"]?["percentage"];
                string paternalRegion = (string)json["paternal"]?["region"];

                var regions = json["regions"] as JArray;
                // One row per ancestry region; with no regions a single row still records the
                // haplogroup data.
                if (regions != null && regions.Count > 0)
                {
                    foreach (var r in regions)
                    {
                        var dash = new LivingDNA_Dashboard
                        {
                            barcode = kitBarcode,
                            regionTitle = (string)r["title"],
                            regionPercentage = (string)r["percentage"],
                            regionColour = (string)r["colour"],
                            maternalGroup = maternalGroup,
                            maternalPercentage = maternalPct,
                            maternalRegion = maternalRegion,
                            paternalGroup = paternalGroup,
                            paternalPercentage = paternalPct,
                            paternalRegion = paternalRegion,
                            created_date = DateTime.Now.ToString("yyyy-MM-dd"),
                        };
                        await dbAdmin.InsertItem(dash);
                    }
                }
                else
                {
                    var dash = new LivingDNA_Dashboard
                    {
                        barcode = kitBarcode,
                        maternalGroup = maternalGroup,
                        maternalPercentage = maternalPct,
                        maternalRegion = maternalRegion,
                        paternalGroup = paternalGroup,
                        paternalPercentage = paternalPct,
                        paternalRegion = paternalRegion,
                        created_date = DateTime.Now.ToString("yyyy-MM-dd"),
                    };
                    await dbAdmin.InsertItem(dash);
                }

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DNAParse, $"Processed dashboard for {kitBarcode}: {regions?.Count ?? 0} regions, mt={maternalGroup}, y={paternalGroup}", "ProcessDashboard");
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DNAParse, $"Error processing dashboard from {url}", "ProcessDashboard");
            }
        }

        /// <summary>
        /// Isolates database errors for a single match so the page loop continues.
        /// </summary>
        private async Task AddOrUpdateMatch(LivingDNA_Matches item)
        {
            try
            {
                await dbAdmin.AddOrUpdateLivingDNA_Match(item);
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DNAParse, $"Error saving match {item.Name} ({item.matchBarcode})", "AddOrUpdateMatch");
            }
        }

        public async Task GatherAdditionalData(CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            this.token = token;
            await EnsureInitialized();

            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DNAParse, "Getting matches from database for segment gathering", "GatherAdditionalData");
            // Only matches with a positive rel_id are loaded, since that id is what the segment
            // request needs.
            string sql = $"SELECT * FROM LivingDNA_Matches WHERE barcode='{EscapeSql(barcode)}' AND rel_id IS NOT NULL AND rel_id > 0";
            var matches = await dbAdmin.QueryAsync<LivingDNA_Matches>(sql);
            int tot = matches.Count;

            if (tot == 0)
            {
                // Thrown rather than logged so the caller learns the match list has not been
                // captured yet.
                throw new Exception("No matches found in database. Please ensure you've logged in and the match list has loaded.");
            }

            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DNAParse, $"Found {tot} matches with rel_id, gathering segments", "GatherAdditionalData");

            if (!PCValues.ContainsKey("Segments"))
            {
                PCValues["Segments"] = new ProgressClass();
            }

            int processed = 0;
            int skipped = 0;
            for (int i = 0; i < tot; i++)
            {
                // Cancellation is checked, and any Cloudflare pause awaited, before each match,
                // including matches that are then skipped.
                token.ThrowIfCancellationRequested();
                await WaitForCloudflareResolution(token);

                var match = matches[i];

                // When chromosome gathering is off, every match is counted as skipped and nothing
                // is fetched.
                if (!RunChromo)
                {
                    skipped++;
                    continue;
                }

                // Check if segments already gathered for this match
                var segCount = await dbAdmin.ExecuteScalar($"SELECT COUNT(*) FROM LivingDNA_Segments WHERE barcode='{EscapeSql(barcode)}' AND rel_id={match.rel_id}");
                // Matches that already have segment rows are skipped, so an interrupted run can be
                // started again without refetching.
                if (segCount > 0)
                {
                    skipped++;
                    continue;
                }

                // processed counts attempts, including fetches that later fail.
                processed++;
                // Skipped matches count toward progress; for example 3 skipped and 2 processed out
                // of 10 gives 50 percent.
                float percent = 100f * (skipped + processed) / tot;
                progressReport?.Report(new ProgressClass { message = "Gathering segments for " + (match.Name ?? match.matchBarcode), cnt = skipped + processed, tot = tot, percent = percent });

                PCValues["Segments"].message = $"Segments: {match.Name ?? match.matchBarcode}";
                PCValues["Segments"].cnt = skipped + processed;
                PCValues["Segments"].tot = tot;

                // Only fetch segments if we have a browser
                if (_browser != null && match.rel_id > 0)
                {
                    string segUrl = $"https://api.livingdna.com/api/v2/shared-segments/{match.rel_id}";
                    try
                    {
                        // Runs inside the page so the request carries the browser's logged-in
                        // session; the synchronous request lets the script return the body or an
                        // "ERROR:" string directly to ExecuteJavaScript.
                        string script = $@"
                            (function() {{
                                try {{
                                    var xhr = new XMLHttpRequest();
                                    xhr.open('GET', '{segUrl}', false);
                                    xhr.withCredentials = true;
                                    xhr.send();
                                    if (xhr.status === 200) return xhr.responseText;
                                    return 'ERROR:HTTP' + xhr.status;
                                }} catch(e) {{
                                    return 'ERROR:' + e.message;
                                }}
                            }})();";
                        string body = await _browser.MainFrame.ExecuteJavaScript<string>(script);

                        if (!string.IsNullOrEmpty(body) && !body.StartsWith("ERROR:"))
                        {
                            // Reuses the same handler as captured segment responses, which
                            // replaces any rows for this rel_id.
                            await ProcessSharedSegments(segUrl, body);
                        }
                        else if (body?.StartsWith("ERROR:") == true)
                        {
                            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.DNAParse, $"Fetch error for segments rel_id={match.rel_id}: {body}", "GatherAdditionalData");
                        }
                    }
                    catch (Exception ex)
                    {
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.DNAParse, $"Error fetching segments for rel_id={match.rel_id}: {ex.Message}", "GatherAdditionalData");
                    }

                    // Waits half a second between fetches; the token also cancels this wait. No
                    // delay happens when no browser is set.
                    await Task.Delay(500, token);
                }
            }

            PCValues["Segments"].message = string.Empty;
            PCValues["Segments"].tot = 0;
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DNAParse, $"Finished gathering segments: {processed} fetched, {skipped} skipped", "GatherAdditionalData");
        }

        /// <summary>
        /// Does nothing, not even changing the barcode, when no browser is set.
        /// </summary>
        public async Task ChangeProfile(string newBarcode, CancellationToken token)
        {
            if (_browser == null) return;
            barcode = newBarcode;
            // Resetting before navigation means the new kit's match pages start counting from zero
            // and the completion signal waits for them.
            ResetMatchProcessing();

            string dashboardUrl = $"https://my.livingdna.com/dashboard/{newBarcode}/family-networks";
            await _browser.Navigation.LoadUrl(dashboardUrl);
        }

        public async Task RunReports(string kitBarcode, CancellationToken token, IProgress<ProgressClass> progressReport, decimal minCM, decimal maxCM)
        {
            await EnsureInitialized();
            this.token = token;
            barcode = kitBarcode;
            progressReport?.Report(new ProgressClass { message = "Generating LivingDNA report...", cnt = 0, tot = 1 });

            try
            {
                // Build match query
                var matchSql = $"SELECT * FROM LivingDNA_Matches WHERE barcode='{EscapeSql(kitBarcode)}'";

                // A filter is only added for a positive bound; maxCM also has to be under 99999,
                // so 0 or 99999 means no upper limit.
                if (minCM > 0)
                    matchSql += $" AND dnaShared >= {minCM.ToString(CultureInfo.InvariantCulture)}";
                if (maxCM > 0 && maxCM < 99999)
                    matchSql += $" AND dnaShared <= {maxCM.ToString(CultureInfo.InvariantCulture)}";

                matchSql += " ORDER BY dnaShared DESC";

                // Export matches to CSV
                var matches = await dbAdmin.QueryAsync<LivingDNA_Matches>(matchSql);
                string csvPath = Path.Combine(ExportDir, $"LivingDNA_{kitBarcode}_matches.csv");

                // The match CSV has 15 columns in the header's order, highest shared cM first.
                using (var sw = new StreamWriter(csvPath))
                {
                    await sw.WriteLineAsync("Name,Gender,DateOfBirth,CountryOfBirth,PredictedRelationship,Degree,SharedCM,SharedPercentage,SegmentCount,LongestSegment,SharedMatches,ActivityLevel,yHaplogroup,mtHaplogroup,Barcode");
                    foreach (var m in matches)
                    {
                        // Codes 1 and 2 map to Male and Female; any other value or null leaves the
                        // column empty.
                        string gender = m.gender == 1 ? "Male" : m.gender == 2 ? "Female" : "";
                        // Name is always quoted, other text columns when needed; decimals use invariant culture.
                        await sw.WriteLineAsync($"\"{m.Name?.Replace("\"", "\"\"")}\",{gender},{DBManager.CsvField(m.dateOfBirth)},{DBManager.CsvField(m.countryOfBirth)},{DBManager.CsvField(m.predictedRelationship)},{DBManager.CsvField(m.degree)},{m.dnaShared?.ToString(CultureInfo.InvariantCulture)},{DBManager.CsvField(m.dnaSharedPercentage)},{m.segmentCount},{m.sharedSegment?.ToString(CultureInfo.InvariantCulture)},{m.sharedMatchesCount},{DBManager.CsvField(m.activityLevel)},{DBManager.CsvField(m.yHaplogroup)},{DBManager.CsvField(m.mtHaplogroup)},{DBManager.CsvField(m.matchBarcode)}");
                    }
                }

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DNAParse, $"Match report generated: {matches.Count} matches written to {csvPath}", "RunReports");

                // Export chromosome/segment data to CSV
                progressReport?.Report(new ProgressClass { message = "Generating chromosome report...", cnt = 0, tot = 1 });

                // Single quotes are doubled because the name is placed inside a SQL string literal
                // as a constant column.
                string escapedName = (profileName ?? kitBarcode).Replace("'", "''");
                // Joins segments to matches on kit and rel_id; cM is the segment's stop minus
                // start, formatted to two decimals, and SNPS is always 0.
                var chromoSql = $@"
                    SELECT '{escapedName}' as Profile_Name,
                           m.Name as Full_Name,
                           s.chromosome as Chromosome,
                           s.bpStart as Start,
                           s.bpStop as End,
                           printf('%.2f', s.cmStop - s.cmStart) as cM,
                           0 as SNPS,
                           m.matchBarcode as KitID
                    FROM LivingDNA_Segments s
                    INNER JOIN LivingDNA_Matches m ON s.barcode = m.barcode AND s.rel_id = m.rel_id
                    WHERE s.barcode = '{EscapeSql(kitBarcode)}'";

                if (minCM > 0)
                    chromoSql += $" AND m.dnaShared >= {minCM.ToString(CultureInfo.InvariantCulture)}";
                if (maxCM > 0 && maxCM < 99999)
                    chromoSql += $" AND m.dnaShared <= {maxCM.ToString(CultureInfo.InvariantCulture)}";

                // Rows are grouped by match, strongest first, then ordered by chromosome and start
                // position.
                chromoSql += " ORDER BY m.dnaShared DESC, s.chromosome, s.bpStart";

                string chromoPath = Path.Combine(ExportDir, $"LivingDNA_{kitBarcode}_chromosomes.csv");
                await dbAdmin.ExportToCSVfile<FTDNAChromo>(chromoPath, chromoSql, token);

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DNAParse, $"Chromosome report written to {chromoPath}", "RunReports");

                progressReport?.Report(new ProgressClass { message = "Report complete", cnt = 1, tot = 1, percent = 100f });
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DNAParse, "Error generating reports", "RunReports");
                throw;
            }
        }

        private async Task UpdateProgress(CancellationToken token, IProgress<ProgressClass> progressReport, int cnt, int tot, string msg)
        {
            // A zero total gives 0 percent instead of dividing by zero; for example cnt 5 of tot
            // 20 gives 25.
            float percent = tot > 0 ? 100f * cnt / tot : 0f;
            progressReport?.Report(new ProgressClass { message = msg, cnt = cnt, tot = tot, percent = percent });
            // Yields so the progress callback gets a chance to run before the caller continues.
            await Task.Yield();
        }
    }
}
