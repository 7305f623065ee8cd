using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlnoTro.Logging;
using CsvHelper;
using CsvHelper.Configuration;
using DatabaseCore;
using ElvoNo.CLM3D;
using Newtonsoft.Json.Linq;

namespace DNAParse
{
    /// <summary>
    /// MyHeritage gather driven through the page's browser: the page hands every captured
    /// MyHeritage response to ProcessAjaxResponse (kit list, match list, one match's shared
    /// segments and shared matches), and GatherAdditionalDataBrowser walks the stored matches,
    /// opening each match page through NavigateToUrlAsync so its responses arrive the same way.
    /// The match and segment CSV files MyHeritage lets a user download load through LoadFiles.
    /// Rows go to MH_Match (testid = the kit as D-…, matchid = the other kit as D-…), MH_Chromo
    /// (guid1 = kit, guid2 = match) and MH_ICW (id1 = match, id2 = shared match).
    /// </summary>
    public class GatherMH : GatherBase
    {
        public override string Company { get; set; } = "MyHeritage";
        private readonly DBManager dbAdmin = new DBManager();
        private readonly SemaphoreSlim _initLock = new SemaphoreSlim(1, 1);
        private bool _isInitialized;

        public event EventHandler ProfilesUpdated;
        public event EventHandler<int> MatchesProcessed;
        public event EventHandler<string> AdditionalDataProgress;
        public event EventHandler AdditionalDataCompleted;

        /// <summary>Opens a page in the browser the user signed in with.</summary>
        public Func<string, Task> NavigateToUrlAsync { get; set; }
        /// <summary>Runs a script in that page and returns its result as text.</summary>
        public Func<string, Task<string>> ExecuteJavaScriptAsync { get; set; }

        public int TotalMatchesAvailable { get; private set; }
        public int MatchesLoadedSoFar { get; private set; }
        /// <summary>The kit (dnakit-…) whose match list arrived last or whose data is being gathered.</summary>
        public string SelectedKitGuid { get; private set; }

        /// <summary>The match whose page is open during GatherAdditionalDataBrowser.</summary>
        private string _currentTestId, _currentMatchId;
        private bool _awaitChromo, _awaitIcw;
        private TaskCompletionSource<bool> _matchDataArrived;

        /// <summary>How long one match page may take to deliver its data.</summary>
        public TimeSpan MatchPageTimeout { get; set; } = TimeSpan.FromSeconds(30);

        public GatherMH(string exportDir, string dbName, string token) : base(exportDir, dbName, token)
        {
            dbAdmin.ExportDir = exportDir;
            PCValues["ICW"] = new ProgressClass();
            PCValues["Chromosome"] = new ProgressClass();
            PCValues["Tree"] = new ProgressClass();
        }

        private async Task Init()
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

        /// <summary>The kits seen so far, from the kit list responses and the page.</summary>
        public List<ProfileItem> GetProfiles() => pil.ToList();

        /// <summary>Takes over the signed-in browser's cookies.</summary>
        public void SetCookies(CookieContainer cookies)
        {
            cookieJar = cookies ?? new CookieContainer();
        }

        /// <summary>dnakit-ABC → D-ABC, the form MH_Match.testid and the sync service use.</summary>
        private static string ToTestId(string kit) => kit?.Replace("dnakit-", "D-");

        // ---- captured responses ----

        /// <summary>
        /// Routes a captured MyHeritage response by its URL: the manageable kits / kit metadata,
        /// the match list (fetch_dna_matches…), and one match's shared segments or shared matches
        /// (dna_single_match_get_shared_…). Other family-graph responses are recognised by their
        /// content. Bodies that are not JSON are ignored; errors are logged, not thrown.
        /// </summary>
        public async Task ProcessAjaxResponse(string url, string body)
        {
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(body)) return;
            var start = body.TrimStart();
            if (!(start.StartsWith("{") || start.StartsWith("["))) return;
            try
            {
                await Init();
                var root = JToken.Parse(body);
                if (url.Contains("manage_dna_get_manageable_kits") || url.Contains("get_profile_kit_metadata"))
                    await ProcessKits(root);
                else if (url.Contains("fetch_dna_matches"))
                    await ProcessMatchList(url, root);
                else if (url.Contains("dna_single_match_get_shared_segments"))
                    await ProcessSharedSegments(root);
                else if (url.Contains("dna_single_match_get_shared_matches"))
                    await ProcessSharedMatches(root);
                else if (url.Contains("familygraph"))
                {
                    if (Find(root, o => o["dna_matches"] != null) != null) await ProcessMatchList(url, root);
                    else if (Find(root, o => o["shared_segments"] != null) != null) await ProcessSharedSegments(root);
                    else if (Find(root, o => o["shared_matches"] != null) != null) await ProcessSharedMatches(root);
                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.MyHeritageGather, $"Error processing MyHeritage response from {url}", "ProcessAjaxResponse");
            }
        }

        /// <summary>
        /// Every object with an id "dnakit-…" is a kit; its name is the tested person's
        /// (associated_individual), else the member's, else its own. New kits join the profile
        /// list and DNA_Kits; a placeholder name ("Kit …") is replaced.
        /// </summary>
        private async Task ProcessKits(JToken root)
        {
            bool changed = false;
            foreach (var kit in FindAll(root, o => ((string)o["id"])?.StartsWith("dnakit-") == true))
            {
                string id = (string)kit["id"];
                string name = Str(kit["associated_individual"] as JObject, "name") ?? Str(kit["member"] as JObject, "name") ?? Str(kit, "name");
                if (string.IsNullOrEmpty(name)) continue;
                var existing = pil.FirstOrDefault(p => p.guid == id);
                if (existing == null)
                {
                    pil.Add(new ProfileItem { guid = id, name = name, source = Company });
                    changed = true;
                }
                else if (existing.name == null || existing.name.StartsWith("Kit "))
                {
                    existing.name = name;
                    changed = true;
                }
                await dbAdmin.Add_DNAKit(new DNA_Kits { company = Company, guid = id, name = name });
            }
            if (changed) ProfilesUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A page of a kit's match list: {data:{dna_kit:{id, dna_matches:{count, data:[match…]}}}}.
        /// The kit comes from dna_kit.id, else the URL's kitId, else the selected kit.
        /// </summary>
        private async Task ProcessMatchList(string url, JToken root)
        {
            var kitObj = Find(root, o => o["dna_matches"] != null);
            string kit = (string)kitObj?["id"];
            if (kit == null || !kit.StartsWith("dnakit-"))
            {
                var m = Regex.Match(url, @"[?&]kitId=([^&]+)");
                kit = m.Success ? "dnakit-" + Uri.UnescapeDataString(m.Groups[1].Value) : SelectedKitGuid;
            }
            if (string.IsNullOrEmpty(kit)) return;
            var list = kitObj?["dna_matches"]?["data"] as JArray
                       ?? FindArray(root, o => o["other_dna_kit"] != null || ((string)o["id"])?.StartsWith("dnamatch-") == true);
            if (list == null) return;

            string testid = ToTestId(kit);
            var rows = list.OfType<JObject>().Select(o => MatchFromJson(testid, o)).Where(r => r != null).ToList();
            await dbAdmin.AddOrUpdateMH_MatchesBulk(rows);
            if (await dbAdmin.GetKitByGuid(Company, kit) == null)
                await dbAdmin.Add_DNAKit(new DNA_Kits { company = Company, guid = kit, name = pil.FirstOrDefault(p => p.guid == kit)?.name ?? "Kit " + kit.Replace("dnakit-", "") });

            if (SelectedKitGuid != kit) MatchesLoadedSoFar = 0;
            SelectedKitGuid = kit;
            MatchesLoadedSoFar += rows.Count;
            int? count = (int?)kitObj?["dna_matches"]?["count"];
            if (count != null) TotalMatchesAvailable = count.Value;
            MatchesProcessed?.Invoke(this, rows.Count);
        }

        private static MH_Match MatchFromJson(string testid, JObject o)
        {
            var other = o["other_dna_kit"] as JObject;
            var person = other?["associated_individual"] as JObject;
            var member = other?["member"] as JObject;
            var tree = person?["tree"] as JObject;
            string guid = Str(o, "id");
            string otherKit = Str(other, "id");
            string matchid = otherKit != null ? ToTestId(otherKit) : guid;
            if (matchid == null) return null;
            var relationships = o["refined_dna_relationships"] as JArray;
            return new MH_Match
            {
                testid = testid,
                guid = guid,
                matchid = matchid,
                name = Str(person, "name") ?? Str(member, "name"),
                first_name = Str(person, "first_name"),
                last_name = Str(person, "last_name"),
                age = Str(person, "age_group_in_years", "age"),
                birth_place = Str(person, "birth_place"),
                gender = Str(person, "gender"),
                country = Str(member, "country", "country_code") ?? Str(person, "country"),
                creatorid = Str(member, "id"),
                manager = Str(member, "name"),
                contact = Str(member, "name"),
                status = Str(o, "status"),
                estimated_relationship = Str(o, "exact_dna_relationship", "dna_relationship")
                                         ?? Str(relationships?.FirstOrDefault() as JObject, "relationship_type", "relationship"),
                totalCM = Dec(o, "total_shared_segments_length_in_cm"),
                percent_shared = Dec(o, "percentage_of_shared_segments"),
                num_segments = (int)Dec(o, "total_shared_segments"),
                largestCM = Dec(o, "largest_shared_segment_length_in_cm"),
                has_tree = tree != null,
                tree_size = (int)Dec(tree, "individual_count"),
                tree_url = Str(tree, "link"),
                person_url = Str(person, "link_in_pedigree_tree"),
                smart_matches = (int)Dec(o, "smart_matches_count"),
                shared_surnames = ListText(o["shared_surnames"]),
                notes = Str(o, "note"),
                match_detail_url = Str(o, "link") ?? (guid != null ? $"https://www.myheritage.com/dna/match/{guid}" : null),
                CreatedDate = DateTime.Now.ToString("yyyy-MM-dd"),
            };
        }

        /// <summary>
        /// One match's shared segments (chromosome_id, start_position, end_position,
        /// start_rsid, end_rsid, length_in_centimorgans, snp_count), replacing the pair's stored
        /// segments. The pair is the dna_match the response names, else the match being gathered.
        /// </summary>
        private async Task ProcessSharedSegments(JToken root)
        {
            var list = FindArray(root, o => o["chromosome_id"] != null || o["chromosome"] != null);
            var (testid, matchid, guid) = await ResolvePair(root, list);
            if (testid == null || matchid == null || list == null) return;
            var rows = list.OfType<JObject>().Select(s => new MH_Chromo
            {
                guid = guid,
                guid1 = testid,
                guid2 = matchid,
                chromosome = (int)Dec(s, "chromosome_id", "chromosome"),
                start = (int)Dec(s, "start_position", "start"),
                end = (int)Dec(s, "end_position", "end"),
                startrs = Str(s, "start_rsid"),
                endrs = Str(s, "end_rsid"),
                cm = Dec(s, "length_in_centimorgans", "length_in_cm", "cm"),
                snps = (int)Dec(s, "snp_count", "snps"),
            }).ToList();
            await dbAdmin.ReplaceMH_Chromo(testid, matchid, rows);
            Arrived(chromo: true);
        }

        /// <summary>
        /// One match's shared matches: each entry names the other match (other_dna_kit, also under
        /// dna_match) and what the two matches share (shared_with_match, else the entry itself:
        /// total_shared_segments_length_in_cm, percentage_of_shared_segments,
        /// total_shared_segments), with any triangulation (total_segments_length_in_cm,
        /// segments_count). Pairs are merged into MH_ICW.
        /// </summary>
        private async Task ProcessSharedMatches(JToken root)
        {
            var list = FindArray(root, o => o["other_dna_kit"] != null || o["dna_match"] is JObject dm && dm["other_dna_kit"] != null);
            var (testid, matchid, _) = await ResolvePair(root, list);
            if (testid == null || matchid == null || list == null) return;
            var rows = new List<MH_ICW>();
            foreach (var e in list.OfType<JObject>())
            {
                var kitObj = e["other_dna_kit"] as JObject ?? e["dna_match"]?["other_dna_kit"] as JObject;
                string id2 = ToTestId(Str(kitObj, "id"));
                if (id2 == null || id2 == matchid) continue;
                var between = e["shared_with_match"] as JObject ?? e;
                var tri = e["triangulation"] as JObject;
                rows.Add(new MH_ICW
                {
                    id1 = matchid,
                    id2 = id2,
                    totalCM = Dec(between, "total_shared_segments_length_in_cm"),
                    percent_shared = Dec(between, "percentage_of_shared_segments"),
                    num_segments = (int)Dec(between, "total_shared_segments"),
                    triTotalCM = Dec(tri, "total_segments_length_in_cm"),
                    triSegments = (int)Dec(tri, "segments_count"),
                });
            }
            await dbAdmin.AddOrUpdateMH_ICWBulk(testid, matchid, rows);
            Arrived(icw: true);
        }

        /// <summary>
        /// The kit and match a single-match response is about, with the match's own id: the first
        /// object with an id "dnamatch-…" outside the response's list, else the match being gathered.
        /// </summary>
        private async Task<(string testid, string matchid, string guid)> ResolvePair(JToken root, JArray list)
        {
            var dnaMatch = FindAll(root, o => ((string)o["id"])?.StartsWith("dnamatch-") == true)
                .FirstOrDefault(o => list == null || !o.Ancestors().Contains(list));
            string guid = Str(dnaMatch, "id");
            string matchid = ToTestId(Str(dnaMatch?["other_dna_kit"] as JObject, "id"));
            if (guid == null) return (_currentTestId, _currentMatchId, null);
            var stored = await dbAdmin.QueryAsync<MH_Match>("SELECT * FROM MH_Match WHERE (matchid = ? OR guid = ?) ORDER BY testid = ? DESC LIMIT 1",
                matchid ?? guid, guid, _currentTestId ?? "");
            var m = stored.FirstOrDefault();
            return (m?.testid ?? _currentTestId, m?.matchid ?? matchid ?? _currentMatchId, guid);
        }

        private void Arrived(bool chromo = false, bool icw = false)
        {
            if (chromo) _awaitChromo = false;
            if (icw) _awaitIcw = false;
            if (!_awaitChromo && !_awaitIcw) _matchDataArrived?.TrySetResult(true);
        }

        // ---- gathering through the browser ----

        /// <summary>Clicks the match page's shared-matches tab, whose list then arrives as a response.</summary>
        private const string ShowSharedMatchesScript = @"
            (function() {
                var tabs = document.querySelectorAll('a, button, [role=""tab""]');
                for (var i = 0; i < tabs.length; i++) {
                    var t = (tabs[i].textContent || '').trim().toLowerCase();
                    if (t.indexOf('shared dna matches') === 0 || t.indexOf('shared matches') === 0) { tabs[i].click(); return 'clicked'; }
                }
                return 'not-found';
            })();";

        /// <summary>
        /// For the kit's stored matches in the cM range, strongest first, opens each match page that
        /// still lacks what RunChromo (segments) or RunICW/RunTriag (shared matches) ask for, and
        /// waits up to MatchPageTimeout for those responses. A problem the page should show (no
        /// browser, no matches) is left in ErrorMsg.
        /// </summary>
        public async Task GatherAdditionalDataBrowser(string guid, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            this.token = token;
            ErrorMsg = null;
            await Init();
            if (NavigateToUrlAsync == null)
            {
                ErrorMsg = "The MyHeritage browser is not available; please sign in again.";
                return;
            }
            string testid = ToTestId(guid);
            SelectedKitGuid = guid;
            decimal max = maxcM <= 0 ? 99999 : maxcM;
            var matches = await dbAdmin.QueryAsync<MH_Match>(
                "SELECT * FROM MH_Match WHERE testid = ? AND totalCM >= ? AND totalCM <= ? ORDER BY totalCM DESC", testid, mincM, max);
            if (matches.Count == 0)
            {
                ErrorMsg = "No MyHeritage matches stored for this kit. Open DNA Matches in the browser first.";
                return;
            }

            int tot = matches.Count;
            for (int i = 0; i < tot; i++)
            {
                token.ThrowIfCancellationRequested();
                var m = matches[i];
                bool needChromo = RunChromo && m.chromoRunDate == null;
                bool needIcw = (RunICW || RunTriag) && m.icwRunDate == null;
                progressReport?.Report(new ProgressClass { message = "Gathering " + (m.name ?? m.matchid), cnt = i + 1, tot = tot, percent = 100f * (i + 1) / tot });
                if (!needChromo && !needIcw) continue;

                _currentTestId = testid;
                _currentMatchId = m.matchid;
                _awaitChromo = needChromo;
                _awaitIcw = needIcw;
                _matchDataArrived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                string what = needChromo && needIcw ? "segments and shared matches" : needChromo ? "segments" : "shared matches";
                AdditionalDataProgress?.Invoke(this, $"Match {i + 1} of {tot}: {m.name} ({what})");
                if (needChromo) PCValues["Chromosome"].message = "Chromosome: " + m.name;
                if (needIcw) PCValues["ICW"] = new ProgressClass { message = "ICW: " + m.name, cnt = i + 1, tot = tot };

                try
                {
                    await NavigateToUrlAsync(m.match_detail_url ?? $"https://www.myheritage.com/dna/match/{m.guid}");
                    if (needIcw && ExecuteJavaScriptAsync != null && !_matchDataArrived.Task.IsCompleted)
                        await ExecuteJavaScriptAsync(ShowSharedMatchesScript);
                    var done = await Task.WhenAny(_matchDataArrived.Task, Task.Delay(MatchPageTimeout, token));
                    token.ThrowIfCancellationRequested();
                    if (done != _matchDataArrived.Task)
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.MyHeritageGather, $"No {what} arrived for {m.matchid} within {MatchPageTimeout.TotalSeconds:N0} s", "GatherAdditionalDataBrowser");
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.MyHeritageGather, $"Error opening match {m.matchid}: {ex.Message}", "GatherAdditionalDataBrowser");
                }
            }
            _currentMatchId = null;
            PCValues["Chromosome"].message = string.Empty;
            PCValues["ICW"] = new ProgressClass();
            AdditionalDataCompleted?.Invoke(this, EventArgs.Empty);
        }

        // ---- downloaded files ----

        /// <summary>
        /// Loads the CSV files MyHeritage lets a user download: the match list and/or the shared
        /// segments. Columns are found by their header, in any order and letter case. The kit is
        /// the file's kit-id column, else the selected kit, else the only MyHeritage kit stored.
        /// </summary>
        public async Task LoadFiles(string matchFile, string chromoFile, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            await Init();
            if (string.IsNullOrWhiteSpace(matchFile) && string.IsNullOrWhiteSpace(chromoFile))
                throw new ArgumentException("Choose a match file or a chromosome file to load.");
            int matches = 0, segments = 0;
            if (!string.IsNullOrWhiteSpace(matchFile))
            {
                progressReport?.Report(new ProgressClass { message = "Reading match file..." });
                matches = await LoadMatchFile(matchFile, token);
            }
            if (!string.IsNullOrWhiteSpace(chromoFile))
            {
                progressReport?.Report(new ProgressClass { message = "Reading chromosome file..." });
                segments = await LoadChromoFile(chromoFile, token);
            }
            progressReport?.Report(new ProgressClass { message = $"Loaded {matches:N0} matches and {segments:N0} segments." });
        }

        private static readonly string[] KitCols = { "dnakitid", "kitid", "testid" };

        private async Task<int> LoadMatchFile(string file, CancellationToken token)
        {
            var rows = new List<MH_Match>();
            string fileKit = null;
            foreach (var r in ReadCsv(file))
            {
                token.ThrowIfCancellationRequested();
                string testid = ToTestId(r.Get(KitCols)) ?? (fileKit ??= await KitForFile());
                string id = r.Get("dnamatchid", "matchid", "id");
                string name = r.Get("name", "matchname", "dnamatchname", "fullname");
                if (id == null && name == null) continue;
                string otherKit = r.Get("matchkitid", "otherkitid");
                rows.Add(new MH_Match
                {
                    testid = testid,
                    guid = id,
                    matchid = ToTestId(otherKit) ?? id ?? name,
                    name = name,
                    first_name = r.Get("firstname"),
                    last_name = r.Get("lastname"),
                    age = r.Get("age"),
                    gender = r.Get("gender", "sex"),
                    country = r.Get("country", "location"),
                    manager = r.Get("managedby", "manager", "contact", "contactname"),
                    contact = r.Get("contact", "contactname", "managedby"),
                    status = r.Get("status"),
                    estimated_relationship = r.Get("estimatedrelationship", "relationship"),
                    totalCM = r.Dec("totalsharedcm", "totalcmshared", "sharedcm", "totalcm", "shareddnacm"),
                    percent_shared = r.Dec("percentdnashared", "shareddnapercentage", "percentshared", "percentage"),
                    num_segments = (int)r.Dec("numberofsharedsegments", "sharedsegments", "numsegments", "segments"),
                    largestCM = r.Dec("largestsegmentcm", "largestsegment", "longestsegmentcm", "longestsegment"),
                    tree_size = (int)r.Dec("treesize", "peopleintree"),
                    has_tree = r.Dec("treesize", "peopleintree") > 0 || r.Get("treeurl", "treelink", "familytreeurl") != null,
                    tree_url = r.Get("treeurl", "treelink", "familytreeurl"),
                    person_url = r.Get("profileurl", "personurl", "profilelink"),
                    smart_matches = (int)r.Dec("smartmatches"),
                    shared_surnames = r.Get("sharedsurnames", "sharedancestralsurnames"),
                    surnames = r.Get("surnames", "ancestralsurnames"),
                    notes = r.Get("notes", "note"),
                    match_detail_url = r.Get("matchurl", "reviewmatchurl", "dnamatchurl", "link"),
                    CreatedDate = DateTime.Now.ToString("yyyy-MM-dd"),
                });
            }
            await dbAdmin.AddOrUpdateMH_MatchesBulk(rows);
            foreach (var kit in rows.Select(r => r.testid).Distinct())
                if (await dbAdmin.GetKitByGuid(Company, kit.Replace("D-", "dnakit-")) == null)
                    await dbAdmin.Add_DNAKit(new DNA_Kits { company = Company, guid = kit.Replace("D-", "dnakit-"), name = "Kit " + kit.Replace("D-", "") });
            return rows.Count;
        }

        /// <summary>
        /// The segment file: Name (the kit's tester), Match name, Chromosome, Start/End Location,
        /// Start/End RSID, Centimorgans, SNPs. Each match is found among the kit's stored matches by
        /// name (else its name stands as its id); its segments replace the stored ones.
        /// </summary>
        private async Task<int> LoadChromoFile(string file, CancellationToken token)
        {
            int count = 0;
            var byMatch = new Dictionary<(string, string), List<MH_Chromo>>();
            string fileKit = null;
            foreach (var r in ReadCsv(file))
            {
                token.ThrowIfCancellationRequested();
                string testid = ToTestId(r.Get(KitCols)) ?? (fileKit ??= await KitForFile());
                string matchName = r.Get("matchname", "match");
                if (matchName == null) continue;
                string matchid = (await dbAdmin.QueryAsync<MH_Match>("SELECT * FROM MH_Match WHERE testid = ? AND upper(name) = upper(?) LIMIT 1", testid, matchName))
                                 .FirstOrDefault()?.matchid ?? matchName;
                if (!byMatch.TryGetValue((testid, matchid), out var list)) byMatch[(testid, matchid)] = list = new List<MH_Chromo>();
                list.Add(new MH_Chromo
                {
                    guid1 = testid,
                    guid2 = matchid,
                    chromosome = (int)r.Dec("chromosome", "chr"),
                    start = (int)r.Dec("startlocation", "startposition", "start"),
                    end = (int)r.Dec("endlocation", "endposition", "end"),
                    startrs = r.Get("startrsid"),
                    endrs = r.Get("endrsid"),
                    cm = r.Dec("centimorgans", "cm", "lengthcm", "length"),
                    snps = (int)r.Dec("snps", "snpcount"),
                });
                count++;
            }
            foreach (var pair in byMatch)
                await dbAdmin.ReplaceMH_Chromo(pair.Key.Item1, pair.Key.Item2, pair.Value);
            return count;
        }

        private async Task<string> KitForFile()
        {
            if (!string.IsNullOrEmpty(SelectedKitGuid)) return ToTestId(SelectedKitGuid);
            var kits = await dbAdmin.QueryAsync<DNA_Kits>("SELECT * FROM DNA_Kits WHERE company = ?", Company);
            if (kits.Count == 1) return ToTestId(kits[0].guid);
            throw new InvalidOperationException("The file does not name its kit; select the kit in the browser first.");
        }

        /// <summary>A CSV row read by header name; names are compared as lower-case letters, digits and %.</summary>
        private sealed class CsvRow
        {
            private readonly Dictionary<string, string> _values;
            public CsvRow(Dictionary<string, string> values) { _values = values; }

            public string Get(params string[] names)
            {
                foreach (var n in names)
                    if (_values.TryGetValue(n, out var v) && !string.IsNullOrWhiteSpace(v)) return v.Trim();
                return null;
            }

            /// <summary>A number in the first of the named columns; "1,234.5 cM" and "1.6%" read as 1234.5 and 1.6; 0 when absent.</summary>
            public decimal Dec(params string[] names)
            {
                var s = Get(names);
                if (s == null) return 0;
                s = Regex.Replace(s, @"[^0-9.\-]", "");
                return decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
            }
        }

        private static string HeaderKey(string header) => Regex.Replace((header ?? "").ToLowerInvariant(), "[^a-z0-9]", "");

        private static IEnumerable<CsvRow> ReadCsv(string file)
        {
            using var reader = new StreamReader(file);
            using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture) { BadDataFound = null, MissingFieldFound = null });
            if (!csv.Read() || !csv.ReadHeader()) yield break;
            var headers = csv.HeaderRecord.Select(HeaderKey).ToArray();
            while (csv.Read())
            {
                var values = new Dictionary<string, string>();
                for (int i = 0; i < headers.Length; i++)
                    if (!values.ContainsKey(headers[i])) values[headers[i]] = csv.GetField(i);
                yield return new CsvRow(values);
            }
        }

        // ---- statistics, reports, reset, sync ----

        public async Task<List<KitStat>> GatherStats(string guid)
        {
            await Init();
            string testid = ToTestId(guid);
            async Task<KitStat> Count(string name, string sql)
                => new KitStat { name = name, size = (await dbAdmin.ExecuteScalar(sql, testid)).ToString("N0"), source = Company };
            return new List<KitStat>
            {
                await Count("Matches", "SELECT count(DISTINCT matchid) FROM MH_Match WHERE testid = ?"),
                await Count("Chromosome segments", "SELECT count(*) FROM MH_Chromo WHERE guid1 = ?"),
                await Count("ICW", "SELECT count(*) FROM MH_ICW WHERE id1 IN (SELECT matchid FROM MH_Match WHERE testid = ?)"),
                await Count("Triangulated", "SELECT count(*) FROM MH_ICW WHERE triSegments > 0 AND id1 IN (SELECT matchid FROM MH_Match WHERE testid = ?)"),
                await Count("Trees", "SELECT count(DISTINCT t.Id) FROM MH_Tree t JOIN MH_Match m ON m.tree_url = t.treeurl WHERE m.testid = ?"),
            };
        }

        /// <summary>
        /// Writes {name}_MyHeritage_m.csv (matches in the cM range), and with RunChromo
        /// _MyHeritage_chromo.csv, with RunICW or RunTriag _MyHeritage_ICW.csv. A maxCM of 0 sets no
        /// upper bound. The filter is not used for MyHeritage.
        /// </summary>
        public async Task RunReports(string guid, CancellationToken token, IProgress<ProgressClass> progressReport, string fileName, decimal minCm, decimal maxCm, string filter = null)
        {
            await Init();
            string testid = ToTestId(guid);
            string name = string.IsNullOrWhiteSpace(fileName) ? testid : fileName;
            if (maxCm <= 0) maxCm = 99999;
            int tot = 1 + (RunChromo ? 1 : 0) + (RunICW || RunTriag ? 1 : 0), cur = 0;
            const string inRange = "m.testid = ?1 AND m.totalCM >= ?2 AND m.totalCM <= ?3";

            progressReport?.Report(new ProgressClass { message = "matches", cnt = cur++, tot = tot });
            var matches = await dbAdmin.QueryAsync<MHMatchReport>($@"
select coalesce(m.name,'') as Name, m.matchid as MatchId, coalesce(m.age,'') as Age, coalesce(m.gender,'') as Gender,
  coalesce(m.country,'') as Country, coalesce(m.manager,'') as Manager, coalesce(m.estimated_relationship,'') as EstimatedRelationship,
  m.totalCM as SharedCM, m.percent_shared as SharedPercent, m.num_segments as Segments, m.largestCM as LargestCM,
  m.tree_size as TreeSize, coalesce(m.tree_url,'') as TreeUrl, coalesce(m.person_url,'') as ProfileUrl,
  m.smart_matches as SmartMatches, coalesce(m.shared_surnames,'') as SharedSurnames, coalesce(m.notes,'') as Notes,
  coalesce(m.match_detail_url,'') as MatchUrl
from MH_Match m where {inRange} order by m.totalCM desc", testid, minCm, maxCm);
            VendorReportCsv.Write(VendorReportCsv.FileName(ExportDir, name, "MyHeritage_m"), matches);

            if (RunChromo)
            {
                token.ThrowIfCancellationRequested();
                progressReport?.Report(new ProgressClass { message = "chromosome", cnt = cur++, tot = tot });
                var segments = await dbAdmin.QueryAsync<FTDNAChromo>($@"
select ?4 as Profile_Name, coalesce(m.name, c.guid2) as Full_Name, c.chromosome as Chromosome, c.start as Start, c.end as End,
  printf('%.2f', c.cm) as cM, c.snps as SNPS, c.guid2 as KitID
from MH_Chromo c join MH_Match m on m.testid = c.guid1 and m.matchid = c.guid2
where c.guid1 = ?1 and m.totalCM >= ?2 and m.totalCM <= ?3
order by m.totalCM desc, c.guid2, c.chromosome, c.start", testid, minCm, maxCm, name);
                VendorReportCsv.Write(VendorReportCsv.FileName(ExportDir, name, "MyHeritage_chromo"), segments);
            }

            if (RunICW || RunTriag)
            {
                token.ThrowIfCancellationRequested();
                progressReport?.Report(new ProgressClass { message = "ICW", cnt = cur++, tot = tot });
                var icw = await dbAdmin.QueryAsync<MHICWReport>($@"
select i.id1 as MatchId, coalesce(m.name,'') as MatchName, i.id2 as ICWId, coalesce(m2.name,'') as ICWName,
  m.totalCM as MatchSharedCM, coalesce(m2.totalCM, 0) as ICWSharedCM, i.totalCM as SharedBetweenCM,
  i.triTotalCM as TriangulatedCM, i.triSegments as TriangulatedSegments
from MH_ICW i join MH_Match m on m.matchid = i.id1
left join MH_Match m2 on m2.testid = m.testid and m2.matchid = i.id2
where {inRange} and (m2.Id is null or (m2.totalCM >= ?2 and m2.totalCM <= ?3))
order by m.totalCM desc, m2.totalCM desc", testid, minCm, maxCm);
                VendorReportCsv.Write(VendorReportCsv.FileName(ExportDir, name, "MyHeritage_ICW"), icw);
            }
            progressReport?.Report(new ProgressClass { message = "done", cnt = tot, tot = tot, percent = 100f });
        }

        /// <summary>
        /// Clears one kind of the kit's data and its run dates, so it is gathered anew:
        /// "Chromosome", "ICW", "Triag" or "Tree". Other kinds do nothing; errors are logged.
        /// </summary>
        public async Task Reset(string guid, string clearType)
        {
            try
            {
                await Init();
                string testid = ToTestId(guid);
                const string kitMatches = "SELECT matchid FROM MH_Match WHERE testid = ?1";
                switch (clearType)
                {
                    case "Chromosome":
                        await dbAdmin.ExecuteQuery("DELETE FROM MH_Chromo WHERE guid1 = ?", testid);
                        await dbAdmin.ExecuteQuery("UPDATE MH_Match SET chromoRunDate = NULL WHERE testid = ?", testid);
                        break;
                    case "ICW":
                        await dbAdmin.ExecuteQuery($"DELETE FROM MH_ICW WHERE id1 IN ({kitMatches})", testid);
                        await dbAdmin.ExecuteQuery("UPDATE MH_Match SET icwRunDate = NULL, triagRunDate = NULL WHERE testid = ?", testid);
                        break;
                    case "Triag":
                        await dbAdmin.ExecuteQuery($"UPDATE MH_ICW SET triTotalCM = 0, triSegments = 0 WHERE id1 IN ({kitMatches})", testid);
                        await dbAdmin.ExecuteQuery("DELETE FROM MH_Triangulate WHERE kitid = ?", testid);
                        await dbAdmin.ExecuteQuery("UPDATE MH_Match SET triagRunDate = NULL WHERE testid = ?", testid);
                        break;
                    case "Tree":
                        const string trees = "SELECT t.Id FROM MH_Tree t JOIN MH_Match m ON m.tree_url = t.treeurl WHERE m.testid = ?1";
                        await dbAdmin.ExecuteQuery($"DELETE FROM MH_Ancestors WHERE treeid IN ({trees})", testid);
                        await dbAdmin.ExecuteQuery($"DELETE FROM MH_Tree WHERE Id IN ({trees})", testid);
                        await dbAdmin.ExecuteQuery("UPDATE MH_Match SET treeRunDate = NULL WHERE testid = ?", testid);
                        break;
                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.MyHeritageGather, $"Error clearing {clearType} for kit {guid}", "GatherMH.Reset");
            }
        }

        /// <summary>
        /// Uploads the kit's matches in the cM range, and optionally their shared matches and
        /// segments, to GF in blocks of 200 within one upload session, which is always closed.
        /// Uploaded rows are marked with the date in GF_Sync.
        /// </summary>
        public async Task SyncToGF(string testid, string gfToken, CancellationToken token, IProgress<ProgressClass> progressReport, decimal minCm, decimal maxCm, bool includeICW, bool includeChromo)
        {
            await Init();
            testid = ToTestId(testid);
            if (maxCm <= 0) maxCm = 99999;
            string uploadId = await GFDirect.BeginSynctoGF(gfToken, "AlnoTro MyHeritage", testid);
            try
            {
                var matches = await dbAdmin.QueryAsync<MH_Match>("SELECT * FROM MH_Match WHERE testid = ? AND totalCM >= ? AND totalCM <= ?", testid, minCm, maxCm);
                await Upload(gfToken, uploadId, " match pages ", matches, m => m.Id, "MH_Match", token, progressReport);
                if (includeICW)
                {
                    var icw = await dbAdmin.QueryAsync<MH_ICW>("SELECT * FROM MH_ICW WHERE id1 IN (SELECT matchid FROM MH_Match WHERE testid = ? AND totalCM >= ? AND totalCM <= ?)", testid, minCm, maxCm);
                    await Upload(gfToken, uploadId, " ICW pages ", icw, i => i.Id, "MH_ICW", token, progressReport);
                }
                if (includeChromo)
                {
                    var chromo = await dbAdmin.QueryAsync<MH_Chromo>("SELECT * FROM MH_Chromo WHERE guid1 = ?", testid);
                    await Upload(gfToken, uploadId, " chromosome pages ", chromo, c => c.Id, "MH_Chromo", token, progressReport);
                }
            }
            finally
            {
                await GFDirect.EndSynctoGF(gfToken, uploadId);
            }
        }

        private async Task Upload<T>(string gfToken, string uploadId, string what, List<T> rows, Func<T, int> id, string table, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            int chunks = (int)Math.Ceiling(rows.Count / 200d);
            for (int i = 0; i < chunks; i++)
            {
                token.ThrowIfCancellationRequested();
                var chunk = rows.Skip(i * 200).Take(200).ToList();
                await GFDirect.SyncToGF(gfToken, uploadId, chunk.Cast<object>().ToList());
                foreach (var row in chunk)
                    await dbAdmin.ExecuteQuery($"UPDATE {table} SET GF_Sync = ? WHERE Id = ?", DateTime.Now.ToString("yyyy-MM-dd"), id(row));
                progressReport?.Report(new ProgressClass { percent = 100f * (i + 1) / chunks, message = what, cnt = i + 1, tot = chunks });
            }
        }

        // ---- JSON helpers ----

        private static JObject Find(JToken root, Func<JObject, bool> wanted) => FindAll(root, wanted).FirstOrDefault();

        private static IEnumerable<JObject> FindAll(JToken root, Func<JObject, bool> wanted)
            => (root as JContainer)?.DescendantsAndSelf().OfType<JObject>().Where(wanted) ?? Enumerable.Empty<JObject>();

        /// <summary>The first array (depth first) whose objects include one <paramref name="wanted"/> accepts.</summary>
        private static JArray FindArray(JToken root, Func<JObject, bool> wanted)
            => (root as JContainer)?.DescendantsAndSelf().OfType<JArray>().FirstOrDefault(a => a.OfType<JObject>().Any(wanted));

        private static string Str(JObject o, params string[] names)
        {
            if (o == null) return null;
            foreach (var n in names)
            {
                var v = o[n];
                if (v == null || v.Type == JTokenType.Null || v is JContainer) continue;
                var s = v.ToString();
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            return null;
        }

        private static decimal Dec(JObject o, params string[] names)
            => decimal.TryParse(Str(o, names), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

        private static string ListText(JToken v)
        {
            if (v is JArray arr)
                return string.Join(", ", arr.Select(x => x is JObject xo ? Str(xo, "name", "surname") : x.ToString()).Where(t => !string.IsNullOrWhiteSpace(t)));
            return v?.Type == JTokenType.String ? v.ToString() : null;
        }
    }

    /// <summary>A row of the MyHeritage match report.</summary>
    public class MHMatchReport
    {
        public string Name { get; set; }
        public string MatchId { get; set; }
        public string Age { get; set; }
        public string Gender { get; set; }
        public string Country { get; set; }
        public string Manager { get; set; }
        public string EstimatedRelationship { get; set; }
        public decimal SharedCM { get; set; }
        public decimal SharedPercent { get; set; }
        public int Segments { get; set; }
        public decimal LargestCM { get; set; }
        public int TreeSize { get; set; }
        public string TreeUrl { get; set; }
        public string ProfileUrl { get; set; }
        public int SmartMatches { get; set; }
        public string SharedSurnames { get; set; }
        public string Notes { get; set; }
        public string MatchUrl { get; set; }
    }

    /// <summary>A row of the MyHeritage in-common-with report.</summary>
    public class MHICWReport
    {
        public string MatchId { get; set; }
        public string MatchName { get; set; }
        public string ICWId { get; set; }
        public string ICWName { get; set; }
        public decimal MatchSharedCM { get; set; }
        public decimal ICWSharedCM { get; set; }
        public decimal SharedBetweenCM { get; set; }
        public decimal TriangulatedCM { get; set; }
        public int TriangulatedSegments { get; set; }
    }
}
