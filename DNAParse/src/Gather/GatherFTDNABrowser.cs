/*
 * Collects a user's FTDNA match data by running fetch() calls inside a signed-in DotNetBrowser
 * page and saving the parsed results through dbman. Callers pass in the browser with SetBrowser,
 * call Init to start the database and reset the counters and progress entries, then call
 * GatherAll. GatherAll first gets the match list, then GatherAdditionalData fetches in-common-with
 * (ICW) and chromosome data only for matches the database lacks, waiting between requests. Process
 * is a separate entry point that sends captured HTTP responses to a handler chosen by URL
 * substring. Progress is shared with callers through the PCValues entries and the count
 * properties.
 */
using AlnoTro.Logging;
using DatabaseCore;
using DotNetBrowser.Browser;
using DotNetBrowser.Frames;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DNAParse.Gather;

/// <summary>
/// FTDNA gatherer using DotNetBrowser for native HTTP requests.
/// Fetches directly from within the browser context using fetch() → JSON string.
/// </summary>
public partial class GatherFTDNABrowser : GatherBase
{
    /// <summary>
    /// Stays null until SetBrowser is called; GatherAll checks it, and the fetch methods then
    /// dereference it with the null-forgiving operator.
    /// </summary>
    private IBrowser? _browser;
    /// <summary>
    /// Page size sent to the search endpoint and the step for the ICW offset; with totalCount 120,
    /// offsets 0, 50 and 100 give three requests.
    /// </summary>
    private const int PAGE_SIZE = 50;
    /// <summary>
    /// Pause in milliseconds between matches in GatherAdditionalData and between ICW pages; both
    /// waits can be cancelled through the token.
    /// </summary>
    private const int RATE_LIMIT_MS = 2000;

    public override string Company { get; set; } = "FTDNA";

    /// <summary>
    /// The eKit number to gather data for.
    /// </summary>
    public string SelectedEkit { get; set; } = string.Empty;

    public string SelectedKitNumber { get; set; } = string.Empty;

    public string SelectedKitName { get; set; } = string.Empty;

    /// <summary>
    /// Total chromosome cM for the currently selected kit.
    /// </summary>
    public decimal ChromoCm { get; set; }

    /// <summary>
    /// Set to zero by Init; ICWCount counts shared-match pairs, not stored rows, because each pair
    /// is saved in both directions.
    /// </summary>
    public int MatchCount { get; private set; }
    public int ICWCount { get; private set; }
    public int ChromoCount { get; private set; }
    public int TreeCount { get; private set; }

    public GatherFTDNABrowser(string exportDir, string dbName, string token)
        : base(exportDir, dbName, token) { }

    public GatherFTDNABrowser() { }

    /// <summary>
    /// Must be called before GatherAll, which throws InvalidOperationException while no browser is
    /// set.
    /// </summary>
    public void SetBrowser(IBrowser browser)
    {
        _browser = browser;
    }

    /// <summary>
    /// Must run before GatherAll, because GatherAdditionalData reads the "ICW" and "Chromosome"
    /// entries from PCValues.
    /// </summary>
    public async Task Init()
    {
        await dbman.StartDB();
        MatchCount = 0;
        ICWCount = 0;
        ChromoCount = 0;
        TreeCount = 0;
        // New entries replace any left from an earlier run, so their cnt values start again.
        PCValues["Matches"] = new ProgressClass { type = "Matches", message = string.Empty, tot = 0 };
        PCValues["ICW"] = new ProgressClass { type = "ICW", message = string.Empty, tot = 0 };
        PCValues["Chromosome"] = new ProgressClass { type = "Chromosome", message = string.Empty, tot = 0 };
        PCValues["Tree"] = new ProgressClass { type = "Tree", message = string.Empty, tot = 0 };
    }

    /// <summary>
    /// Full gather for a single eKit: fetch all match pages, then for each match
    /// check incremental DB and gather ICW + chromosome if needed.
    /// </summary>
    public async Task GatherAll(CancellationToken token)
    {
        if (_browser == null)
            throw new InvalidOperationException("Browser not set. Call SetBrowser() before gathering.");

        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.ImportExport,
            $"Starting automated gather for eKit: {SelectedEkit}", "GatherFTDNABrowser.GatherAll");

        PCValues["Matches"].message = "Gathering matches...";
        var allMatches = await GatherAllMatches(token);

        // Returning here skips phase 2, so the ICW and chromosome progress messages are left
        // unchanged.
        if (allMatches.Count == 0)
        {
            PCValues["Matches"].message = "No matches found";
            return;
        }

        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.ImportExport,
            $"Phase 1 complete: {allMatches.Count} matches gathered", "GatherFTDNABrowser.GatherAll");

        // Phase 2: ICW and chromosome per match
        await GatherAdditionalData(allMatches, token);

        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.ImportExport,
            $"Gather complete: {MatchCount} matches, {ICWCount} ICW, {ChromoCount} chromo segments",
            "GatherFTDNABrowser.GatherAll");
    }

    /// <summary>
    /// For each match, checks incremental DB and gathers ICW + chromosome data if needed.
    /// </summary>
    private async Task GatherAdditionalData(List<FTDNA_Matches2> matches, CancellationToken token)
    {
        // First pass: identify which matches need work
        int icwNeeded = 0, chromoNeeded = 0;
        // A first pass collects the work so the ICW and chromosome totals are known before any
        // progress is shown.
        var workItems = new List<(FTDNA_Matches2 match, bool needICW, bool needChromo)>();

        foreach (var match in matches)
        {
            token.ThrowIfCancellationRequested();
            // When RunICW is false, the && short-circuits and the database is not queried.
            bool needICW = RunICW && !await dbman.FTDNA_HasICW(match);
            bool needChromo = RunChromo && !await dbman.FTDNA_HasChromo2(match);
            if (needICW || needChromo)
            {
                workItems.Add((match, needICW, needChromo));
                if (needICW) icwNeeded++;
                if (needChromo) chromoNeeded++;
            }
        }

        // With nothing to do, each message says up to date only if that kind of gather was turned
        // on.
        if (workItems.Count == 0)
        {
            PCValues["ICW"].message = RunICW ? "ICW: all up to date" : "";
            PCValues["Chromosome"].message = RunChromo ? "Chromo: all up to date" : "";
            return;
        }

        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.ImportExport,
            $"Additional data needed: {icwNeeded} ICW, {chromoNeeded} chromo out of {matches.Count} matches",
            "GatherAdditionalData");

        // The totals count only matches that need the work, not every match.
        PCValues["ICW"].tot = icwNeeded;
        PCValues["Chromosome"].tot = chromoNeeded;

        int processed = 0;
        foreach (var (match, needICW, needChromo) in workItems)
        {
            token.ThrowIfCancellationRequested();
            processed++;
            // Falls back to the match's eKit when it has no name, for progress text and log
            // messages.
            string matchName = match.Name ?? match.eKit2;

            // ICW
            if (needICW)
            {
                // Cancellation is rethrown to stop the whole gather; any other error is logged so
                // one failing match does not stop the loop.
                try
                {
                    // cnt holds the pairs stored so far (set in GatherICWForMatch), so cnt + 1 is
                    // a display value only.
                    PCValues["ICW"].message = $"ICW {PCValues["ICW"].cnt + 1}/{icwNeeded}: {matchName}";
                    await GatherICWForMatch(match, token);
                    // The ICW date is recorded only when GatherICWForMatch returns without
                    // throwing.
                    await dbman.FTDNA_SetICWDate(match.eKit1, match.eKit2);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.ImportExport,
                        $"ICW error for {matchName}: {ex.Message}", "GatherAdditionalData");
                }
            }

            // Chromosome
            if (needChromo)
            {
                try
                {
                    PCValues["Chromosome"].message = $"Chromo {PCValues["Chromosome"].cnt + 1}/{chromoNeeded}: {matchName}";
                    await GatherChromosomeForMatch(match, token);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.ImportExport,
                        $"Chromo error for {matchName}: {ex.Message}", "GatherAdditionalData");
                }
            }

            // The wait runs after every work item, including the last one, and throws if the token
            // is cancelled.
            await Task.Delay(RATE_LIMIT_MS, token);
        }

        PCValues["ICW"].message = $"ICW: {ICWCount} pairs (complete)";
        PCValues["Chromosome"].message = $"Chromo: {ChromoCount} segments (complete)";
    }

    /// <summary>
    /// Uses the match search filtered to one match's eKit to list matches shared with it, and saves
    /// every page as ICW rows.
    /// </summary>
    private async Task GatherICWForMatch(FTDNA_Matches2 match, CancellationToken token)
    {
        int offset = 0, totalCount = 0;
        string eKitKit = SelectedEkit;  // FTDNA_ICW2.eKitKit must be the root kit (user's own eKit)
        string eKitMatch1 = match.eKit2;
        // Local date in year-month-day form, shared by every row written for this match.
        string createdDate = DateTime.Now.ToString("yyyy-MM-dd");

        do
        {
            token.ThrowIfCancellationRequested();

            // Passing the match's eKit makes FetchMatchPage add the shared-match filter.
            string json = await FetchMatchPage(offset, PAGE_SIZE, eKitMatch1);
            // An empty or null reply means the fetch failed, so it throws; pairs from earlier pages
            // stay saved.
            if (string.IsNullOrEmpty(json))
                throw new InvalidOperationException($"Match page fetch failed for {eKitMatch1} (offset={offset})");

            // A body that is the JSON literal null gives null, which ends the paging at the next
            // check.
            dynamic resp = JsonConvert.DeserializeObject(json)!;
            if (resp == null) break;
            // The injected script reports HTTP failures and exceptions as an object with an error
            // property; those cases throw here.
            if (resp is Newtonsoft.Json.Linq.JObject errObj && errObj["error"] != null)
                throw new InvalidOperationException($"Match page fetch failed for {eKitMatch1} (offset={offset}): {errObj["error"]}");

            // A response without totalCount ends the paging rather than throwing.
            try { totalCount = (int)(resp.totalCount ?? 0); } catch { break; }
            // A response with no matches property ends the loop instead of throwing.
            dynamic? items = null;
            try { items = resp.matches; } catch { break; }
            if (items == null) break;

            var icwList = new List<FTDNA_ICW2>();
            // Items that have no eKit, or that fail to read, are skipped by the continue and the
            // empty catch.
            foreach (dynamic item in (System.Collections.IEnumerable)items)
            {
                try
                {
                    string eKit = (string)(item.eKit?.ToString() ?? "");
                    if (string.IsNullOrEmpty(eKit)) continue;

                    // Each shared match is stored in both directions: match A sharing B gives rows
                    // (A, B) and (B, A).
                    icwList.Add(new FTDNA_ICW2
                    {
                        created_date = createdDate,
                        eKitKit = eKitKit,
                        eKitMatch1 = eKitMatch1,
                        eKitMatch2 = eKit
                    });
                    icwList.Add(new FTDNA_ICW2
                    {
                        created_date = createdDate,
                        eKitKit = eKitKit,
                        eKitMatch1 = eKit,
                        eKitMatch2 = eKitMatch1
                    });
                }
                catch { }
            }

            if (icwList.Count > 0)
            {
                await dbman.AddFTDNA_icw2(icwList);
                // Halving turns rows back into pairs: 50 items give 100 rows and add 50 to
                // ICWCount.
                ICWCount += icwList.Count / 2;
                PCValues["ICW"].cnt = ICWCount;
            }

            // The delay runs only when another page follows, so the last page adds no wait.
            offset += PAGE_SIZE;
            if (offset < totalCount)
                await Task.Delay(RATE_LIMIT_MS, token);

        } while (offset < totalCount);
    }

    private async Task GatherChromosomeForMatch(FTDNA_Matches2 match, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        string json = await FetchChromosomeData(match.eKit2);
        // A null or empty reply returns quietly, unlike the ICW path; a JSON error object is not
        // empty and is passed on to ProcessChromosomeResponse.
        if (string.IsNullOrEmpty(json)) return;

        await ProcessChromosomeResponse(json);
    }

    /// <summary>
    /// Executes fetch() in the browser context for match pages.
    /// Returns the JSON response text, or null on error.
    /// </summary>
    private async Task<string?> FetchMatchPage(int offset, int pageSize, string? matchEKit = null)
    {
        // With no eKit the search is unfiltered and returns the full match list; otherwise the
        // eKit is escaped, quoted and paired with commonFilterType 1.
        string matchEKitLiteral = matchEKit == null ? "null" : $"\"{EscapeJs(matchEKit)}\"";
        string commonFilterType = matchEKit == null ? "null" : "1";

        // The relative URL resolves against the page now loaded in the main frame, so the browser
        // must be on the FTDNA site for the request to reach it.
        string js = $@"
            (async function() {{
                try {{
                    const response = await fetch('/my/familyfinder/matches/search', {{
                        method: 'POST',
                        headers: {{ 'Content-Type': 'application/json' }},
                        body: JSON.stringify({{
                            searchRequest: {{
                                pageSize: {pageSize},
                                searchTerm: '',
                                searchFields: null,
                                offset: {offset},
                                orderBy: 6,
                                isAscending: true,
                                filter: 1,
                                familyTreeTypes: [],
                                testsTaken: [],
                                startDate: null,
                                endDate: null,
                                topSurnames: [],
                                parentalFilter: null,
                                matchEKit: {matchEKitLiteral},
                                commonFilterType: {commonFilterType},
                                groupId: null,
                                useExactSearch: false
                            }}
                        }})
                    }});
                    if (!response.ok) return JSON.stringify({{error: response.status}});
                    return await response.text();
                }} catch(e) {{
                    return JSON.stringify({{error: e.message}});
                }}
            }})()";

        try
        {
            // A missing main frame or an exception from the browser gives null, which callers read
            // as a failed fetch.
            IFrame? frame = _browser!.MainFrame;
            if (frame == null) return null;
            return await frame.ExecuteJavaScript<string>(js);
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.ImportExport,
                $"JS fetch error (matches offset={offset}): {ex.Message}", "FetchMatchPage");
            return null;
        }
    }

    /// <summary>
    /// Executes fetch() for chromosome data, returns JSON string or null.
    /// </summary>
    private async Task<string?> FetchChromosomeData(string matchEKit)
    {
        // The request body is a JSON array holding one escaped eKit.
        string js = $@"
            (async function() {{
                try {{
                    const response = await fetch('/my/family-finder/chromosome-browser/get-matches-chromosome-segments', {{
                        method: 'POST',
                        headers: {{ 'Content-Type': 'application/json' }},
                        body: JSON.stringify([""{EscapeJs(matchEKit)}""])
                    }});
                    if (!response.ok) return JSON.stringify({{error: response.status}});
                    return await response.text();
                }} catch(e) {{
                    return JSON.stringify({{error: e.message}});
                }}
            }})()";

        try
        {
            IFrame? frame = _browser!.MainFrame;
            if (frame == null) return null;
            return await frame.ExecuteJavaScript<string>(js);
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.ImportExport,
                $"JS fetch error (chromosome for {matchEKit}): {ex.Message}", "FetchChromosomeData");
            return null;
        }
    }

    /// <summary>
    /// Backslashes are escaped first so the backslashes added for quotes are not doubled; a"b
    /// becomes a\"b, and null becomes an empty string.
    /// </summary>
    private static string EscapeJs(string? value)
        => value?.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'") ?? "";

    /// <summary>
    /// Process a captured HTTP response.
    /// Used as a fallback for responses not requested via fetch().
    /// </summary>
    public async Task Process(string url, string body)
    {
        // Only bodies that start with { or [ after leading whitespace are treated as JSON;
        // anything else is ignored.
        if (string.IsNullOrEmpty(body)) return;
        string trimmed = body.TrimStart();
        if (!trimmed.StartsWith("{") && !trimmed.StartsWith("[")) return;

        try
        {
            // Runs before routing, so the eKit in the URL is read before any handler.
            ExtractEkitFromUrl(url);

            // The first matching substring wins, so the order of checks matters; for example, any
            // URL containing "icw" goes to the ICW handler even if it also contains the search
            // path.
            if (url.Contains("/get-matches-chromosome-segments"))
                await ProcessChromosomeResponse(body);
            else if (url.Contains("shared-matches") || url.Contains("icw") || url.Contains("in-common"))
                await ProcessICWResponse(url, body);
            else if (url.Contains("/familyfinder/matches/search"))
                await ProcessMatchResponse(body);
            else if (url.Contains("/tree/"))
                await ProcessTreeResponse(url, body);
            else if (url.Contains("/get-gap-projects"))
                Console.WriteLine("[FTDNA-GAP] Projects JSON: " + body.Substring(0, Math.Min(500, body.Length)));
            else
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.ImportExport,
                    $"Captured unrouted FTDNA response: {url} ({body.Length} chars)", "GatherFTDNABrowser.Process");
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so a bad captured response does not reach the
            // caller.
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.ImportExport,
                $"Error processing FTDNA response for {url}", "GatherFTDNABrowser.Process");
        }
    }
}
