/*
 * Fetches a match's MyHeritage pedigree-tree page, pulls a CSRF token and root person id from its
 * HTML, then calls the same tree URL with query parameters to get six generations as JSON. The
 * JSON is stored as one DGTree row, and then one DGIndividual row per person linked to that row's
 * database id. PCValues["Tree"] carries progress messages and counts for the caller. Any failure
 * along the way logs and returns quietly, except cancellation, which is rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using AlnoTro.Logging;
using static DNAParse.MyHeritageTreePage;

namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {
        public async Task GatherMyHeritageTree(string testGuid, DatabaseCore.FTDNA_Matches2 rl)
        {
            try
            {
                // A match without a tree URL, or with a URL that is not a pedigree-tree link, is
                // skipped with no log entry.
                if (string.IsNullOrEmpty(rl.mhTreeUrl))
                    return;

                string mhUrl = rl.mhTreeUrl;

                // Sanity check: ensure the URL looks like a pedigree-tree URL
                if (!mhUrl.Contains("myheritage.com/pedigree-tree-"))
                    return;

                PCValues["Tree"].message = "Fetching MyHeritage tree page";
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.FTDNA_Gather,
                    $"Fetching MyHeritage page: {mhUrl}", nameof(GatherMyHeritageTree));

                // First: fetch the MyHeritage page to get CSRF token
                var mhRequest = BuildMyHeritagePageRequest(mhUrl);

                // The page request is built once and reused for the single retry below.
                var mhPageResponse = await DoHttpRequest(mhRequest, true, token);
                // Only a preview is logged; a 500-character response becomes its first 200
                // characters plus "...", and a null or empty one is logged as "[EMPTY]".
                string resultPreview = string.IsNullOrEmpty(mhPageResponse) ? "[EMPTY]" :
                    (mhPageResponse.Length > 200 ? mhPageResponse.Substring(0, 200) + "..." : mhPageResponse);
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.FTDNA_Gather,
                    $"MyHeritage response ({mhPageResponse?.Length ?? 0} chars): {resultPreview}", nameof(GatherMyHeritageTree));

                // Retry once if empty or not an HTML page
                if (string.IsNullOrEmpty(mhPageResponse) || !mhPageResponse.StartsWith("<!DOCTYPE"))
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.FTDNA_Gather,
                        $"Retrying MyHeritage page fetch...", nameof(GatherMyHeritageTree));
                    // The retry waits a random 1000 to 2000 ms. A non-empty response that still
                    // lacks the DOCTYPE prefix after the retry is not rejected here and goes on to
                    // the checks below.
                    await Task.Delay(rdm.Next(1000, 2000), token);
                    mhPageResponse = await DoHttpRequest(mhRequest, true, token);
                }

                if (string.IsNullOrEmpty(mhPageResponse))
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.FTDNA_Gather,
                        $"Failed to fetch MyHeritage tree page for match {rl.FirstName} {rl.LastName} - empty response after retry", nameof(GatherMyHeritageTree));
                    return;
                }

                // Check if the tree is private / requires login
                if (mhPageResponse.Contains("private family site") || mhPageResponse.Contains("request-membership") || mhPageResponse.Contains("EntryPageManager"))
                {
                    // Private or login-gated pages are detected by marker strings in the HTML and
                    // deferred rather than logged as failures.
                    PCValues["Tree"].message = $"MyHeritage tree is private/login required for {rl.Name} - will retry during MH gather";
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.FTDNA_Gather,
                        $"MyHeritage tree requires login for match {rl.Name} ({rl.mhTreeUrl}) - deferring to MH gather session", nameof(GatherMyHeritageTree));
                    return;
                }

                // Extract CSRF token from the page
                string? csrfToken = ExtractCsrfToken(mhPageResponse);

                if (string.IsNullOrEmpty(csrfToken))
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.FTDNA_Gather,
                        $"Could not extract CSRF token from MyHeritage page for match {rl.FirstName} {rl.LastName}", nameof(GatherMyHeritageTree));
                    return;
                }

                // Extract root person
                string? rootPersonId = ExtractRootPersonId(mhPageResponse);

                // A missing root person id ends the gather without a log entry, unlike the other
                // extraction failures.
                if (string.IsNullOrEmpty(rootPersonId))
                {
                    return;
                }

                string? treeId = ExtractMhTreeId(mhUrl);
                string? treeName = ExtractMhTreeName(mhUrl);

                if (string.IsNullOrEmpty(treeId))
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.FTDNA_Gather,
                        $"Could not extract tree ID from MyHeritage URL: {mhUrl}", nameof(GatherMyHeritageTree));
                    return;
                }

                // Only the part after the last dash is kept, so "abc-123" becomes "123". An id
                // without a dash is used unchanged. The result fills both the URL path and the
                // individualId parameter.
                string numericRootId = rootPersonId.Contains("-") ? rootPersonId.Substring(rootPersonId.LastIndexOf("-") + 1) : rootPersonId;

                var apiUrl = $"https://www.myheritage.com/pedigree-tree-{treeId}-{numericRootId}/{treeName}?action=tree&mode=viewPedigree&individualId={numericRootId}&generations=6&activity=tree&scenario=&csrf_token={csrfToken}";

                PCValues["Tree"].message = $"Gathering MyHeritage tree data";
                // The CSRF token is masked with "***" so it never reaches the log.
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.FTDNA_Gather,
                    $"Fetching MyHeritage tree JSON from: {apiUrl.Replace(csrfToken, "***")}", nameof(GatherMyHeritageTree));

                var mhRequest2 = BuildMyHeritageApiRequest(apiUrl, mhUrl, csrfToken);

                string? responseText = await DoHttpRequest(mhRequest2, true, token);

                // Any response containing the text "error" anywhere is treated as a failure, as is
                // an HTML page instead of JSON.
                if (string.IsNullOrEmpty(responseText) || responseText.StartsWith("<!DOCTYPE") || responseText.Contains("error"))
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.FTDNA_Gather,
                        $"Failed to fetch MyHeritage tree JSON for match {rl.FirstName} {rl.LastName}", nameof(GatherMyHeritageTree));
                    return;
                }

                // Parse JSON
                dynamic tree = Newtonsoft.Json.JsonConvert.DeserializeObject(responseText);
                // The JSON is parsed as dynamic, so missing fields resolve only at runtime, and
                // any exception from them falls to the general catch below.
                if (tree == null || tree.status != "success")
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.FTDNA_Gather,
                        $"MyHeritage tree response not successful for match {rl.FirstName} {rl.LastName}", nameof(GatherMyHeritageTree));
                    return;
                }

                // Create DGTree for this match's MyHeritage tree
                var treeRecord = new DatabaseCore.DGTree
                {
                    name = $"{rl.FirstName} {rl.LastName}",
                    treeid = treeId,
                    treeurl = mhUrl,
                    CreateDate = DateTime.Now,
                    UpdateDate = DateTime.Now,
                    matchID = rl.eKit2
                };

                // Store root person from successful MyHeritage API response
                treeRecord.basePersonId = (string)tree.data.rootPersonId ?? string.Empty;

                // Tag the source
                treeRecord.source = "MyHeritage";

                // The tree row is written before any person. Its returned id becomes each
                // individual's treeid, so a tree row remains even if the person loop fails or is
                // cancelled partway.
                int treeidDb = await dbman.Add_DGTree(treeRecord);

                // Now gather persons from the JSON
                int personCount = 0;
                if (tree.data.persons != null)
                {
                    // Progress total and count are reset before the loop so the caller can show
                    // cnt of tot.
                    PCValues["Tree"].tot = tree.data.persons.Count;
                    PCValues["Tree"].cnt = 0;
                    foreach (var person in tree.data.persons)
                    {
                        // Cancellation is checked once per person. Individuals already added stay
                        // in the database.
                        token.ThrowIfCancellationRequested();

                        var dgi = new DatabaseCore.DGIndividual
                        {
                            source = "MyHeritage",
                            treeid = treeidDb,
                            matchid = (string)person.memberId ?? string.Empty
                        };

                        // Extract person data

                        dgi.personId = (string)person.id ?? string.Empty;
                        // Names are HTML-decoded, so entity-encoded characters in the JSON are
                        // stored as plain text.
                        dgi.surname = WebUtility.HtmlDecode((string)person.lastName ?? string.Empty);
                        dgi.given = WebUtility.HtmlDecode((string)person.firstName ?? string.Empty);
                        dgi.birthdate = (string)person.birthDate ?? string.Empty;
                        dgi.deathdate = (string)person.deathDate ?? string.Empty;
                            
                        // Locations - no place info in API, so leave empty
                        dgi.birthplace = string.Empty;
                        dgi.deathplace = string.Empty;
                            
                        string birthYear = (string)person.birthYear ?? string.Empty;
                        // A non-numeric birth year leaves birthdt1 unset. A numeric year becomes
                        // January 1 of that year, so "1850" gives 1850-01-01.
                        if (!string.IsNullOrEmpty(birthYear) && int.TryParse(birthYear, out int year))
                        {
                            try
                            {
                                // A year outside DateTime's 1 to 9999 range throws here; the empty
                                // catch swallows it and leaves birthdt1 unset.
                                dgi.birthdt1 = new DateTime(year, 1, 1);
                            }
                            catch { }
                        }
                            
                        string gender = (string)person.gender ?? "U";
                        // The comparison is case-sensitive, so "M" maps to "M" but "m", a missing
                        // value or any other string maps to "U".
                        dgi.sex = gender == "M" ? "M" : (gender == "F" ? "F" : "U");
                            
                        dgi.fatherId = (string)person.fatherId ?? string.Empty;
                        dgi.motherId = (string)person.motherId ?? string.Empty;

                        // The creation date is stored as a "yyyy-MM-dd" string, not as a DateTime.
                        dgi.created_date = DateTime.Now.ToString("yyyy-MM-dd");

                        await dbman.Add_DGIndividual(dgi);

                        personCount++;
                        // The counter is updated after each stored person, so cnt reflects
                        // completed inserts.
                        PCValues["Tree"].cnt = personCount;
                    }
                }

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.FTDNA_Gather,
                    $"Successfully gathered MyHeritage tree for {rl.FirstName} {rl.LastName}: {personCount} persons", nameof(GatherMyHeritageTree));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller can stop the whole gather instead of
                // having it logged as a tree failure.
                throw;
            }
            catch (Exception ex)
            {
                // Every other exception is logged and swallowed, so the caller cannot tell a
                // failed tree from a skipped one.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.FTDNA_Gather,
                    $"Failed to gather MyHeritage tree for match {rl.FirstName} {rl.LastName}", nameof(GatherMyHeritageTree));
            }
        }
    }
}
