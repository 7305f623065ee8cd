/*
 * Turns captured Ancestry JSON responses into database writes for tree data, match profiles and
 * common-ancestor flags, and builds pedigree lists from a person object. Each handler takes the
 * request URI and the response body, reads identifiers from path segments, parses the JSON and
 * passes the result to _dbAdmin. The profile and common-ancestor handlers first ask JsonBodyGuard
 * whether to skip the body, and they log a count of what was written. Parsing and saving sit
 * inside try blocks, so a bad body does not reach the caller.
 */
using CsvHelper;
using DatabaseCore;
using AlnoTro.Logging;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        private void HandleAdditionalInfo(Uri uri, string query, string jsonResponse)
        {
            // This runs outside the try block, so anything it throws reaches the caller instead of
            // being ignored.
            ExtractQueryParameters(query);
            try
            {
                dynamic data = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(jsonResponse);
                if (data != null)
                {
                    // The path is split without removing empty entries, so the leading slash gives
                    // an empty first element; for "/a/b/KIT/x/y", [^3] is "KIT". A path with fewer
                    // segments throws, and the empty catch below ignores it.
                    string[] path_params = uri.AbsolutePath.Split('/');
                    string kitguid = path_params[^3];
                    // Data is saved only when the query ends with exactly "tree=true"; any other
                    // query is parsed and then dropped.
                    if (query.EndsWith("tree=true"))
                    {
                        _dbAdmin.AncestrySaveTreeDataAsync(data);
                    }
                }
            }
            catch { }
        }

        private async Task HandleTreeData(Uri uri, string query, string jsonResponse)
        {
            // Only the exact literal "{}" returns early; variants such as "{ }" still go through
            // parsing.
            if (jsonResponse.Equals("{}"))
                return;

            try
            {
                dynamic data = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(jsonResponse);
                if (data != null)
                {
                    // The raw string is saved, not the parsed object, so parsing here only screens
                    // the body: a "null" body is skipped, and invalid JSON throws into the empty
                    // catch.
                    await _dbAdmin.AncestrySaveTreeData2Async(jsonResponse);
                }
            }
            catch { }
        }

        /// <summary>
        /// Persists match profile entries (a JSON object keyed by matchGuid, each
        /// value holding names, gender, photo URL and managed kit metadata) into
        /// Ancestry_MatchProfile. Oversized bodies are skipped by the body guard.
        /// </summary>
        private async Task HandleProfileData(Uri uri, string jsonResponse)
        {
            try
            {
                // RemoveEmptyEntries keeps a trailing slash from producing an empty last segment;
                // "/x/y/abc/" yields "ABC".
                string[] pathParams = uri.AbsolutePath.Split("/", StringSplitOptions.RemoveEmptyEntries);
                string kitGuid = pathParams[^1].ToUpper();

                // A skipped body returns before anything is written and before the summary log.
                if (JsonBodyGuard.ShouldSkip(jsonResponse, uri,
                    AlnoTro.Logging.AppInsightsLogger.ServiceArea.AncestryProcessor, nameof(HandleProfileData)))
                    return;

                Newtonsoft.Json.Linq.JObject data = Newtonsoft.Json.Linq.JObject.Parse(jsonResponse);
                int written = 0;
                foreach (var prop in data.Properties())
                {
                    // Match guids are upper-cased like the kit guid, so stored guids share one
                    // case.
                    string matchGuid = (prop.Name ?? string.Empty).ToUpper();
                    // Entries with an empty name or a non-object value are skipped, but they still
                    // count in data.Count.
                    if (string.IsNullOrEmpty(matchGuid)) continue;
                    if (prop.Value is not Newtonsoft.Json.Linq.JObject obj) continue;

                    var row = new Ancestry_MatchProfile
                    {
                        matchGuid = matchGuid,
                        matchUcdmid = (string)obj["matchUcdmid"],
                        matchName = (string)obj["matchName"],
                        managedUcdmid = (string)obj["managedUcdmid"],
                        managedName = (string)obj["managedName"],
                        displayGender = (string)obj["displayGender"],
                        photoUrl = (string)obj["photoUrl"]
                    };
                    // The per-row try lets one failed upsert be logged while the loop continues,
                    // and written counts only successes. For example, 10 entries with one
                    // non-object value and one failed upsert log "persisted 8 of 10".
                    try
                    {
                        await _dbAdmin.UpsertAncestryMatchProfile(row);
                        written++;
                    }
                    catch (Exception row_ex)
                    {
                        AlnoTro.Logging.AppInsightsLogger.LogError(row_ex,
                            AlnoTro.Logging.AppInsightsLogger.ServiceArea.AncestryProcessor,
                            $"HandleProfileData: upsert failed for {matchGuid}",
                            source: nameof(HandleProfileData) + ".Upsert");
                    }
                }

                AlnoTro.Logging.AppInsightsLogger.LogInfo(
                    AlnoTro.Logging.AppInsightsLogger.ServiceArea.AncestryProcessor,
                    $"HandleProfileData: persisted {written} of {data.Count} entries to Ancestry_MatchProfile (page from kit {kitGuid})",
                    source: nameof(HandleProfileData));
            }
            catch (Exception ex)
            {
                // Length uses ?. because jsonResponse may be null, and then the log shows an empty
                // length.
                AlnoTro.Logging.AppInsightsLogger.LogError(ex,
                    AlnoTro.Logging.AppInsightsLogger.ServiceArea.AncestryProcessor,
                    $"HandleProfileData: parse failure (length={jsonResponse?.Length})",
                    source: nameof(HandleProfileData) + ".Parse");
            }
        }

        /// <summary>
        /// The body is a flat JSON array of matchGuids. Flags those matches as
        /// common-ancestor matches for the test guid taken from the last path segment.
        /// Oversized bodies are skipped by the body guard.
        /// </summary>
        private async Task HandleCommonAncestorsList(Uri uri, string jsonResponse)
        {
            try
            {
                string[] pathParams = uri.AbsolutePath.Split("/", StringSplitOptions.RemoveEmptyEntries);
                string testGuid = pathParams[^1].ToUpper();

                if (JsonBodyGuard.ShouldSkip(jsonResponse, uri,
                    AlnoTro.Logging.AppInsightsLogger.ServiceArea.AncestryProcessor, nameof(HandleCommonAncestorsList)))
                    return;

                Newtonsoft.Json.Linq.JArray arr = Newtonsoft.Json.Linq.JArray.Parse(jsonResponse);
                // A non-string token such as an object makes the string cast throw into the catch
                // below. Null and blank values are dropped, and duplicates are kept.
                var matchGuids = arr
                    .Select(t => ((string)t)?.ToUpper())
                    .Where(g => !string.IsNullOrWhiteSpace(g))
                    .Cast<string>()
                    .ToList();

                // This is called even when the list is empty.
                await _dbAdmin.SetAncestryCommonAncestorFlags(testGuid, matchGuids);

                AlnoTro.Logging.AppInsightsLogger.LogInfo(
                    AlnoTro.Logging.AppInsightsLogger.ServiceArea.AncestryProcessor,
                    $"HandleCommonAncestorsList: marked {matchGuids.Count} matches as common-ancestor for kit {testGuid}",
                    source: nameof(HandleCommonAncestorsList));
            }
            catch (Exception ex)
            {
                AlnoTro.Logging.AppInsightsLogger.LogError(ex,
                    AlnoTro.Logging.AppInsightsLogger.ServiceArea.AncestryProcessor,
                    $"HandleCommonAncestorsList: parse failure (length={jsonResponse?.Length})",
                    source: nameof(HandleCommonAncestorsList) + ".Parse");
            }
        }

        /// <summary>
        /// One new list is passed as the last argument to CollectPedigreeRecursive and then
        /// returned. Gender defaults to "U" when the caller gives none.
        /// </summary>
        List<Ancestry_matchTrees> CollectPedigree(dynamic person, string matchid, int relid, string gender = "U")
        {
            var result = new List<Ancestry_matchTrees>();
            CollectPedigreeRecursive(person, matchid, relid, gender, result);
            return result;
        }
    }
}
