/*
 * Turns JSON responses captured while browsing Ancestry pages into database rows or in-memory
 * lookups. Ethnicity comparisons, shared journeys and relationship data are parsed, filtered and
 * written through _dbAdmin, while kinship and tag responses fill the _kin and _tags dictionaries.
 * The handlers that store per-match rows take the test and match guids from URI path segments and
 * uppercase them. When an ethnicity response belongs to the current visit of urlType 1, it sets
 * _visitComplete, even on empty or failed payloads. ParseKinshipCode and
 * IsRelationshipLabelPlausible are pure static helpers, and each handler logs and swallows its own
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GeneGenie.Gedcom.Antlr;
using GeneGenie.Gedcom.Core;
using GeneGenie.Gedcom.Parser;
using static DatabaseCore.DBManager;

using AlnoTro;
using DotNetBrowser;
using DotNetBrowser.Browser;
using System.IO.Compression;
using static DNAParse.DNADatabase;
using AlnoTro.Logging;

namespace DNAParse.Gather
{
	public partial class AncestryProcessor: IBrowserProcessor
    {
        /// <summary>
        /// Removes every whitespace character, every "--", and a final hyphen plus trailing word
        /// characters; for example "Path--A-v2" becomes "PathA" because "--" and then "-v2" at the
        /// end both match.
        /// </summary>
        private static string TruncatePath(string path)
        {
            string pattern = @"\s|--|-\w*$";
            return Regex.Replace(path, pattern, "");
        }

        /// <summary>
        /// Only logs and deserializes the payload; the result is not kept, so the call's effect is
        /// that a malformed body surfaces as a logged error.
        /// </summary>
        private void HandleSharedMigrations(Uri uri, string query, string jsonResponse)
        {
            try
            {
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry, $"Processing Shared Migrations for {uri}", nameof(HandleSharedMigrations));
                JsonConvert.DeserializeObject(jsonResponse);
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Ancestry, $"Error processing Shared Migrations for {uri}", nameof(HandleSharedMigrations));
            }
        }

        /// <summary>
        /// Builds a region lookup row for every comparison and a match-region row only for regions
        /// with a positive percent, then hands both lists to AddMatchEthnicity in one call before
        /// signalling the visit complete.
        /// </summary>
        private async Task HandleEthnicityComparison(Uri uri, string query, string jsonResponse)
        {
            try
            {
                var uriParts = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // The match guid is the last path segment, uppercased; for example "/x/y/abc-123"
                // gives "ABC-123", matching the case used by the other handlers.
                var matchGuid = uriParts[uriParts.Length - 1].Split('?')[0].ToUpper();
                var root = JObject.Parse(jsonResponse);
                var comparisons = root["ethnicityComparisons"] as JArray;
                if (comparisons == null || comparisons.Count == 0)
                {
                    // Completion is signalled even with nothing to store, so a visit waiting on
                    // this match does not hang on an empty payload.
                    SignalEthnicityVisitComplete(matchGuid, "no comparisons in payload");
                    return;
                }
                string dateNow = DateTime.Now.ToString("yyyy-MM-dd");
                var regions = new List<DatabaseCore.Ancestry_EthnicityRegion>();
                var matchRegions = new List<DatabaseCore.Ancestry_MatchEthnicityRegion>();
                foreach (var comparison in comparisons)
                {
                    string regionKey = (string)comparison["key"];
                    // A missing matchPercent counts as 0, which keeps the region in the lookup
                    // list but out of the match's own rows.
                    int percent = (int)(comparison["matchPercent"] ?? 0);
                    // The macro region key prefers sampleEthnicity and falls back to
                    // matchEthnicity when the first is absent.
                    regions.Add(new DatabaseCore.Ancestry_EthnicityRegion
                    {
                        regionKey = regionKey,
                        regionDisplayName = (string)comparison["regionDisplayName"],
                        macroRegionKey = comparison["sampleEthnicity"]?["macroRegionKey"]?.ToString() ?? comparison["matchEthnicity"]?["macroRegionKey"]?.ToString(),
                        macroRegionDisplayName = (string)comparison["macroRegionDisplayName"],
                        version = (int)(comparison["version"] ?? 0)
                    });
                    if (percent > 0)
                    {
                        matchRegions.Add(new DatabaseCore.Ancestry_MatchEthnicityRegion
                        {
                            matchGuid = matchGuid,
                            regionKey = regionKey,
                            percent = percent,
                            created_date = dateNow
                        });
                    }
                }
                await _dbAdmin.AddMatchEthnicity(matchGuid, regions, matchRegions);
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry, $"Processed ethnicity for match {matchGuid}: {matchRegions.Count} regions, {regions.Count} region lookups", $"{nameof(HandleEthnicityComparison)}.Complete");
                SignalEthnicityVisitComplete(matchGuid);
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Ancestry, $"Error processing Ethnicity Comparison for {uri}", nameof(HandleEthnicityComparison));
                // The guid is derived again because the try block's variable is out of scope here;
                // the inner catch keeps a failure in this fallback from escaping the handler.
                try { SignalEthnicityVisitComplete(EthnicityMatchGuidFromUri(uri), "payload error"); } catch { }
            }
        }

        /// <summary>
        /// Same derivation as in HandleEthnicityComparison: last non-empty path segment,
        /// uppercased.
        /// </summary>
        private static string EthnicityMatchGuidFromUri(Uri uri)
        {
            var parts = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return parts[parts.Length - 1].Split('?')[0].ToUpper();
        }

        /// <summary>
        /// Marks the visit done only when the current visit has urlType 1 and its match guid equals
        /// this one ignoring case; responses for any other match change nothing. The optional
        /// reason is appended to the log line.
        /// </summary>
        private void SignalEthnicityVisitComplete(string matchGuid, string reason = null)
        {
            if (_currentVisit != null && _currentVisit.urlType == 1 &&
                string.Equals(_currentVisit.matchGuid, matchGuid, StringComparison.OrdinalIgnoreCase))
            {
                _visitComplete = true;
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry, "Visit complete: ethnicity for " + matchGuid + (reason == null ? "" : " (" + reason + ")"), "VisitComplete.Ethnicity");
            }
        }

        private async Task HandleSharedJourneys(Uri uri, string query, string jsonResponse)
        {
            try
            {
                var uriParts = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // With a path like "/a/tests/T1/x/M1", the third-from-last segment gives "T1" as
                // the test guid and the last gives "M1" as the match; a path with fewer than three
                // segments throws here and is logged by the catch.
                var testGuid = uriParts[uriParts.Length - 3].ToUpper();
                var matchGuid = uriParts[uriParts.Length - 1].Split('?')[0].ToUpper();
                var root = JObject.Parse(jsonResponse);
                var journeys = root["journeys"] as JArray;
                // A missing or empty journeys array returns without writing or logging anything.
                if (journeys == null || journeys.Count == 0)
                    return;
                string dateNow = DateTime.Now.ToString("yyyy-MM-dd");
                var rows = new List<DatabaseCore.Ancestry_SharedJourneys>();
                foreach (var journey in journeys)
                {
                    rows.Add(new DatabaseCore.Ancestry_SharedJourneys
                    {
                        testGuid = testGuid,
                        matchGuid = matchGuid,
                        journeyId = (string)journey["id"],
                        displayName = (string)journey["displayName"],
                        created_date = dateNow
                    });
                }
                if (rows.Count > 0)
                    await _dbAdmin.AddSharedJourneys(testGuid, matchGuid, rows);
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Ancestry, $"Error processing Shared Journeys for {uri}", nameof(HandleSharedJourneys));
            }
        }

        /// <summary>
        /// Reads a letter code one step at a time: a counts upward steps (P, M, F, and sibling
        /// letters), b counts downward steps (C, D, S, and sibling letters). The last of M, D or Z
        /// sets the flag that picks female words, F, S or B pick male words, and P, C and G leave
        /// it unchanged. Any other letter returns the code as given.
        /// </summary>
        internal static string ParseKinshipCode(string code)
        {
            // Tier 1 gives "grand", 2 gives "great-grand", 3 gives "2nd great-grand".
            string GreatPrefix(int tier)
            {
                if (tier <= 0)
                    return string.Empty;
                if (tier == 1)
                    return "grand";
                if (tier == 2)
                    return "great-grand";
                return Ordinal(tier - 1) + " great-grand";
            }

            // Null and empty codes are returned unchanged.
            if (string.IsNullOrEmpty(code))
                return code;

            int a = 0, b = 0;
            bool? male = null;
            bool full = false;
            foreach (var g in code)
            {
                switch (g)
                {
                    case 'P': a++; break;
                    case 'M': a++; male = true; break;
                    case 'F': a++; male = false; break;
                    case 'C': b++; break;
                    case 'D': b++; male = true; break;
                    case 'S': b++; male = false; break;
                    case 'B': a++; b++; male = false; full = true; break;
                    case 'Z': a++; b++; male = true; full = true; break;
                    case 'G': a++; b++; full = true; break;
                    default: return code;
                }
            }
            if (a == 0 && b == 0)
                return code;

            // A path that goes both up and down without a B, Z or G letter is a half relation;
            // "PC" yields "half sibling" while "G" yields "sibling".
            string half = a > 0 && b > 0 && !full ? "half " : "";

            // Pure descendants: b=2 gives "grandchild" and b=3 gives "great-grandchild", with the
            // prefix concatenated directly rather than hyphenated.
            if (a == 0)
            {
                if (b == 1)
                    return male == true ? "daughter" : male == false ? "son" : "child";
                string leaf = male == true ? "daughter" : male == false ? "son" : "child";
                return GreatPrefix(b - 1) + leaf;
            }
            if (b == 0)
            {
                if (a == 1)
                    return male == true ? "mother" : male == false ? "father" : "parent";
                string leaf = male == true ? "mother" : male == false ? "father" : "parent";
                return GreatPrefix(a - 1) + leaf;
            }
            if (a == 1 && b == 1)
                return half + (male == true ? "sister" : male == false ? "brother" : "sibling");
            // One step down from an ancestor: a=2 gives "aunt", a=3 gives "grand-aunt", via Join's
            // hyphen.
            if (b == 1)
            {
                string leaf = male == true ? "aunt" : male == false ? "uncle" : "aunt/uncle";
                return half + Join(GreatPrefix(a - 2), leaf);
            }
            if (a == 1)
            {
                string leaf = male == true ? "niece" : male == false ? "nephew" : "niece/nephew";
                return half + Join(GreatPrefix(b - 2), leaf);
            }

            // Only reached with a and b both at least 2, so k is at least 1; "PGC" (a=2, b=2,
            // full) gives "1st cousin", and a=3, b=2 gives "1st cousin 1x removed".
            int k = System.Math.Min(a, b) - 1;
            int r = System.Math.Abs(a - b);
            string cousin = half + Ordinal(k) + " cousin";
            return r == 0 ? cousin : $"{cousin} {r}x removed";
        }

        /// <summary>
        /// Returns true when the label cannot be judged: blank labels, non-positive cM, and any
        /// label not listed below. Matching is case-insensitive after trimming.
        /// </summary>
        internal static bool IsRelationshipLabelPlausible(string label, decimal sharedCm)
        {
            if (string.IsNullOrWhiteSpace(label))
                return true;
            if (sharedCm <= 0)
                return true;

            switch (label.Trim().ToLowerInvariant())
            {
                case "mother":
                case "father":
                case "parent":
                case "son":
                case "daughter":
                case "child":
                case "self":
                case "twin":
                    // Parent, child, self and twin labels need at least 2000 cM; sibling labels
                    // need 1100 and the second-degree group needs 500, so "Brother" at 900 cM is
                    // rejected.
                    return sharedCm >= 2000m;
                case "sister":
                case "brother":
                case "sibling":
                    return sharedCm >= 1100m;
                case "nephew":
                case "grandson":
                case "uncle":
                case "niece":
                case "aunt":
                case "half sister":
                case "grandmother":
                case "grandfather":
                case "grandparent":
                case "half brother":
                case "half sibling":
                case "niece/nephew":
                case "granddaughter":
                case "grandchild":
                case "aunt/uncle":
                    return sharedCm >= 500m;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Any value outside 1 to 3 gets a plain "th" suffix.
        /// </summary>
        private static string Ordinal(int n) => n switch { 1 => "1st", 2 => "2nd", 3 => "3rd", _ => n + "th" };

        /// <summary>
        /// Adds the hyphen only when there is a prefix, so tier 0 leaves the leaf bare.
        /// </summary>
        private static string Join(string prefix, string leaf) =>
            string.IsNullOrEmpty(prefix) ? leaf : prefix + "-" + leaf;

        /// <summary>
        /// The response must be a flat object of string values; each pair overwrites any _kin entry
        /// with the same key, and a non-string value makes deserialization throw into the logged
        /// catch.
        /// </summary>
        private void HandleKinship(Uri uri, string query, string jsonResponse)
        {
            try
            {
                var data = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonResponse);
                if (data == null)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry, "Kinship data deserialized to null", "HandleKinship");
                    return;
                }

                var added = 0;
                foreach (var item in data)
                {
                    _kin[item.Key] = item.Value;
                    added++;
                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Ancestry, $"Error processing Kinship for {uri}", nameof(HandleKinship));
            }
        }

        private async Task HandleRelationshipData(Uri uri, string query, string jsonResponse)
        {
            try
            {
                var uriParts = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // The test guid is the sixth non-empty path segment; a shorter path throws and is
                // logged by the outer catch.
                var testGuid = uriParts[5].ToUpper();

                // Bodies that are blank or do not start with "{", such as HTML pages, are skipped
                // with a warning before any parse is attempted.
                if (string.IsNullOrWhiteSpace(jsonResponse) || !jsonResponse.TrimStart().StartsWith("{"))
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry, $"Skipping non-JSON relationshipData for kit {testGuid} (len={jsonResponse?.Length ?? 0})", $"{nameof(HandleRelationshipData)}.NonJson");
                    return;
                }

                Dictionary<string, JObject> relationships;
                try
                {
                    // Top-level keys are match guids, each mapping to an entry object holding
                    // assignment, parentSide, percentDna, sharedCm and predictedKinshipPaths.
                    relationships = JsonConvert.DeserializeObject<Dictionary<string, JObject>>(jsonResponse);
                }
                catch (Exception parseEx)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry, $"Failed to parse relationshipData for kit {testGuid} (len={jsonResponse.Length}): {parseEx.Message}", $"{nameof(HandleRelationshipData)}.ParseError");
                    return;
                }

                if (relationships == null || relationships.Count == 0)
                    return;

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry, $"Processing RelationshipData: {relationships.Count} entries for kit {testGuid}", nameof(HandleRelationshipData));

                string dateNow = DateTime.Now.ToString("yyyy-MM-dd");

                foreach (var kvp in relationships)
                {
                    var matchGuid = kvp.Key.ToUpper();
                    var entry = kvp.Value;

                    try
                    {
                        var assignment = entry.TryGetValue("assignment", out var assignVal) ? assignVal.ToString() : "";
                        var parentSide = entry.TryGetValue("parentSide", out var sideVal) ? sideVal.ToString() : "";

                        // Missing or unparsable numbers stay 0, which also disables the anchor
                        // check and the plausibility test below.
                        int percentDna = 0;
                        if (entry.TryGetValue("percentDna", out var pctVal))
                            int.TryParse(pctVal.ToString(), out percentDna);

                        decimal sharedCm = 0;
                        if (entry.TryGetValue("sharedCm", out var cmVal))
                            decimal.TryParse(cmVal.ToString(), out sharedCm);

                        // Skip entries whose shared cM differs from the stored kit cM by more than the
                        // tolerance; they were reported relative to another anchor.
                        if (sharedCm > 0)
                        {
                            // A stored value of 0 or less means no comparison is made and the
                            // entry is processed.
                            var storedCm = await _dbAdmin.GetMatchSharedCm(testGuid, matchGuid);
                            if (storedCm > 0)
                            {
                                var deltaCm = Math.Abs(storedCm - sharedCm);
                                // The tolerance is 2.5% of the stored cM with a floor of 30;
                                // stored 2000 gives 50, stored 400 gives 30, so an entry of 1450
                                // against stored 400 is skipped.
                                var tolerance = Math.Max(30m, storedCm * 0.025m);
                                if (deltaCm > tolerance)
                                {
                                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry, $"Skipping anchor-relative relationshipData for match {matchGuid}: entry cM {sharedCm} vs stored kit cM {storedCm} (Shared-Matches context)", $"{nameof(HandleRelationshipData)}.AnchorRelative");
                                    continue;
                                }
                            }
                        }

                        // An implausible label is blanked rather than skipping the entry, so the
                        // parent side and percent are still saved.
                        if (!IsRelationshipLabelPlausible(assignment, sharedCm))
                        {
                            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry, $"Rejecting implausible relationship assignment '{assignment}' at {sharedCm} cM for match {matchGuid}", $"{nameof(HandleRelationshipData)}.ImplausibleAssignment");
                            assignment = "";
                        }

                        // Any other parentSide value, including empty, leaves both flags false.
                        bool hasPaternal = parentSide.Equals("PATERNAL", StringComparison.OrdinalIgnoreCase);
                        bool hasMaternal = parentSide.Equals("MATERNAL", StringComparison.OrdinalIgnoreCase);

                        await _dbAdmin.UpdateRelationshipData(testGuid, matchGuid, assignment, hasPaternal, hasMaternal, percentDna);

                        var predictions = new List<DatabaseCore.Ancestry_RelationshipPredictions>();
                        var paths = entry.TryGetValue("predictedKinshipPaths", out var pathsVal) ? pathsVal as JArray : null;
                        if (paths != null)
                        {
                            // Rank advances for every path, including skipped zero-probability
                            // ones, so stored ranks keep their position in the array;
                            // probabilities [0, 40, 20] store ranks 1 and 2.
                            int rank = 0;
                            foreach (var path in paths)
                            {
                                int prob = (int)(path["distributionProbability"] ?? 0);
                                if (prob <= 0) { rank++; continue; }

                                var pathsToMatch = path["pathsToMatch"] as JArray;
                                if (pathsToMatch != null)
                                {
                                    foreach (var pm in pathsToMatch)
                                    {
                                        string label = (string)pm["label"];
                                        // Each predicted label is filtered against the same entry
                                        // cM, so only that label is dropped and the rest of the
                                        // path is kept.
                                        if (!IsRelationshipLabelPlausible(label, sharedCm))
                                            continue;
                                        predictions.Add(new DatabaseCore.Ancestry_RelationshipPredictions
                                        {
                                            testGuid = testGuid,
                                            matchGuid = matchGuid,
                                            label = label,
                                            path = (string)pm["path"],
                                            distributionProbability = prob,
                                            predictionRank = rank,
                                            created_date = dateNow
                                        });
                                    }
                                }
                                rank++;
                            }
                        }
                        if (predictions.Count > 0)
                            await _dbAdmin.AddRelationshipPredictions(testGuid, matchGuid, predictions);

                    }
                    catch (Exception ex)
                    {
                        // Failures are caught per match so one bad entry does not stop the
                        // remaining entries.
                        AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Ancestry, $"Error processing RelationshipData for match {matchGuid}", $"{nameof(HandleRelationshipData)}.Entry");
                    }
                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Ancestry, $"Error processing RelationshipData for {uri}", nameof(HandleRelationshipData));
            }
        }

        /// <summary>
        /// Accepts either an object mapping tag id to a label string or to an object with a label,
        /// or an array of objects carrying tagId and label. Entries lacking an id or label are
        /// ignored, later duplicates overwrite earlier ones, and bodies starting with "&lt;" are
        /// skipped.
        /// </summary>
        private void HandleTags(Uri uri, string jsonResponse)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(jsonResponse) || jsonResponse.TrimStart().StartsWith("<"))
                    return;

                var token = JToken.Parse(jsonResponse);
                if (token is JObject root)
                {
                    foreach (var prop in root.Properties())
                    {
                        string tagId = prop.Name;
                        string label = null;
                        if (prop.Value.Type == JTokenType.String)
                            label = prop.Value.ToString();
                        else if (prop.Value is JObject vObj)
                            label = vObj["label"]?.ToString();
                        if (!string.IsNullOrEmpty(tagId) && !string.IsNullOrEmpty(label))
                            _tags[tagId] = label;
                    }
                    // Returning here keeps an object payload from reaching the array branch;
                    // tokens of any other type fall through and are ignored.
                    return;
                }
                if (token is JArray arr)
                {
                    foreach (var item in arr)
                    {
                        if (item is JObject obj)
                        {
                            string tagId = obj["tagId"]?.ToString();
                            string label = obj["label"]?.ToString();
                            if (!string.IsNullOrEmpty(tagId) && !string.IsNullOrEmpty(label))
                                _tags[tagId] = label;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse failures are logged at info level rather than as errors.
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry, $"Unexpected Tags format for {uri}: {ex.Message}", nameof(HandleTags));
            }
        }
    }
}
