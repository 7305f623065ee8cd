/*
 * Handles captured Ancestry JSON responses for a match or a kit: ethnicity comparisons, shared
 * journeys, kinship maps, relationship predictions, match tags and the tag catalogue. Each one
 * becomes rows passed to _dbAdmin or entries in the instance dictionaries _kin, _tags and
 * _matchTagState. Each handler takes the request Uri, reads kit and match guids from fixed path
 * segments, and logs failures instead of rethrowing them. Tag answers depend on the catalogue that
 * HandleTags fills: HandleMatchTagAssignments queues answers that name unknown tag ids, and
 * ReapplyTagAnswersAwaitingNames replays that queue later. The static ParseKinshipCode and
 * IsRelationshipLabelPlausible turn relationship codes into labels and vet those labels against
 * shared cM.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DatabaseCore;
using AlnoTro.Logging;
using DotNetBrowser.Browser;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CsvHelper;

namespace DNAParse.Gather;

public partial class AncestryProcessor : IBrowserProcessor
{
    private static string TruncatePath(string path)
    {
        string input = path;
        // The pattern removes every whitespace character, every "--" pair, and a final hyphen plus
        // the word characters after it at the very end. For "ab cd-x1" that gives "abcd"; for
        // "a-b-c" only "-c" can reach the end anchor, giving "a-b".
        string pattern = "\\s|--|-\\w*$";
        string result = Regex.Replace(input, pattern, "");
        return result;
    }
    
    private void HandleSharedMigrations(Uri uri, string query, string jsonResponse)
    {
        try
        {
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry, $"Processing Shared Migrations for {uri}", "HandleSharedMigrations");
            
            // A body that is not valid JSON throws here and is logged by the catch below.
            JsonConvert.DeserializeObject(jsonResponse);
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Ancestry, $"Error processing Shared Migrations for {uri}", "HandleSharedMigrations");
        }
    }
    
    private async Task HandleEthnicityComparison(Uri uri, string query, string jsonResponse)
    {
        try
        {
            // The match guid is the last non-empty path segment, upper-cased; a path ending in
            // /abc-123 gives "ABC-123". A path with no segments throws here and is handled by the
            // catch, which still signals completion.
            var path = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var matchGuid = path[path.Length - 1].Split('?')[0].ToUpper();

            // Each early exit still signals completion, so the current visit for this match is
            // marked complete even when the response is unusable.
            if (JsonBodyGuard.ShouldSkip(jsonResponse, uri, AppInsightsLogger.ServiceArea.Ancestry, "HandleEthnicityComparison"))
            {
                SignalEthnicityVisitComplete(matchGuid, "response was not JSON");
                return;
            }

            var json = JObject.Parse(jsonResponse);
            var comparisons = json["ethnicityComparisons"] as JArray;
            if (comparisons == null || comparisons.Count == 0)
            {
                SignalEthnicityVisitComplete(matchGuid, "no comparisons in payload");
                return;
            }

            // Dates are stored as local-time strings of the form yyyy-MM-dd, the same form used by
            // the other handlers here.
            var created = DateTime.Now.ToString("yyyy-MM-dd");
            var regions = new List<Ancestry_EthnicityRegion>();
            var matchRegions = new List<Ancestry_MatchEthnicityRegion>();

            foreach (var comparison in comparisons)
            {
                var regionKey = (string)comparison["key"];
                // A missing matchPercent counts as 0, and so does a missing version below.
                var matchPercent = (int)(comparison["matchPercent"] ?? 0);

                // A region lookup row is kept for every comparison, even one the match shares none
                // of. The macro-region key is read from sampleEthnicity first and falls back to
                // matchEthnicity.
                regions.Add(new Ancestry_EthnicityRegion
                {
                    regionKey = regionKey,
                    regionDisplayName = (string)comparison["regionDisplayName"],
                    macroRegionKey = comparison["sampleEthnicity"]?["macroRegionKey"]?.ToString()
                                     ?? comparison["matchEthnicity"]?["macroRegionKey"]?.ToString(),
                    macroRegionDisplayName = (string)comparison["macroRegionDisplayName"],
                    version = (int)(comparison["version"] ?? 0)
                });

                // Only regions with a positive percent become match rows; a 0% region is stored as
                // a lookup only.
                if (matchPercent > 0)
                {
                    matchRegions.Add(new Ancestry_MatchEthnicityRegion
                    {
                        matchGuid = matchGuid,
                        regionKey = regionKey,
                        percent = matchPercent,
                        created_date = created
                    });
                }
            }

            // Lookups and match rows go to the database in one call, and the visit is marked
            // complete only after that call returns.
            await _dbAdmin.AddMatchEthnicity(matchGuid, regions, matchRegions);
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
                $"Processed ethnicity for match {matchGuid}: {matchRegions.Count} regions, {regions.Count} region lookups",
                "HandleEthnicityComparison.Complete");

            SignalEthnicityVisitComplete(matchGuid);
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Ancestry, $"Error processing Ethnicity Comparison for {uri}", "HandleEthnicityComparison");
            // matchGuid is out of scope here, so the guid is read from the Uri again. A failure of
            // that read, such as a path with no segments, is swallowed so the catch block itself
            // cannot throw.
            try { SignalEthnicityVisitComplete(EthnicityMatchGuidFromUri(uri), "payload error"); } catch { }
        }
    }

    private static string EthnicityMatchGuidFromUri(Uri uri)
    {
        // Same rule as the inline extraction in HandleEthnicityComparison: last segment, text
        // before any '?', upper-cased.
        var path = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        return path[path.Length - 1].Split('?')[0].ToUpper();
    }

    private void SignalEthnicityVisitComplete(string matchGuid, string reason = null)
    {
        // Only an ethnicity visit (urlType 1) for this same match, compared case-insensitively, is
        // ended. A late response for a different match leaves _visitComplete untouched.
        if (_currentVisit != null && 
            _currentVisit.urlType == 1 && 
            string.Equals(_currentVisit.matchGuid, matchGuid, StringComparison.OrdinalIgnoreCase))
        {
            _visitComplete = true;
            // A reason such as "payload error" is appended in parentheses; with no reason the
            // message ends at the guid.
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry, $"Visit complete: ethnicity for {matchGuid}" + (reason == null ? "" : " (" + reason + ")"), "VisitComplete.Ethnicity");
        }
    }
    
    private async Task HandleSharedJourneys(Uri uri, string query, string jsonResponse)
    {
        try
        {
            var path = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // The kit guid is the third segment from the end and the match guid the last one:
            // segments [..., K, X, M] give K and M. A path with fewer than three segments throws
            // and is logged below.
            var testGuid = path[path.Length - 3].ToUpper();
            var matchGuid = path[path.Length - 1].Split('?')[0].ToUpper();
            
            var json = JObject.Parse(jsonResponse);
            var journeys = json["journeys"] as JArray;
            // A missing or empty journeys array returns without any database call for this pair.
            if (journeys == null || journeys.Count == 0)
                return;
                
            var created = DateTime.Now.ToString("yyyy-MM-dd");
            var journeyList = new List<Ancestry_SharedJourneys>();
            
            foreach (var j in journeys)
            {
                journeyList.Add(new Ancestry_SharedJourneys
                {
                    testGuid = testGuid,
                    matchGuid = matchGuid,
                    journeyId = (string)j["id"],
                    displayName = (string)j["displayName"],
                    created_date = created
                });
            }

            if (journeyList.Count > 0)
                await _dbAdmin.AddSharedJourneys(testGuid, matchGuid, journeyList);
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Ancestry, $"Error processing Shared Journeys for {uri}", "HandleSharedJourneys");
        }
    }

    /// <summary>
    /// Turns Ancestry's compact relationship code (P=parent, M=mother, F=father, C=child,
    /// D=daughter, S=son, B=brother, Z=sister, G=sibling) into plain text such as "mother",
    /// "great-grandson", "half sister", "grand-aunt" or "2nd cousin 1x removed". A collateral
    /// relation reached without a sibling code gets a "half " prefix. Unknown codes pass
    /// through unchanged.
    /// </summary>
    internal static string ParseKinshipCode(string code)
    {
        if (string.IsNullOrEmpty(code))
            return code;

        int parents = 0;          // steps up toward the common ancestor
        int children = 0;         // steps down toward the relative
        bool? toFemale = null;    // gender of the last gendered step, null when none
        bool viaSibling = false;  // a sibling code was used: a full, not half, relation

        // Every accepted letter adds at least one step. The last gendered letter decides the
        // gender of the result, so "MS" ends with toFemale false.
        foreach (var ch in code)
        {
            switch (ch)
            {
                case 'P':
                    parents++;
                    break;
                case 'M':
                    parents++;
                    toFemale = true;
                    break;
                case 'F':
                    parents++;
                    toFemale = false;
                    break;
                case 'C':
                    children++;
                    break;
                case 'D':
                    children++;
                    toFemale = true;
                    break;
                case 'S':
                    children++;
                    toFemale = false;
                    break;
                case 'B': // brother: one step up and one step down
                    parents++;
                    children++;
                    toFemale = false;
                    viaSibling = true;
                    break;
                case 'Z': // sister
                    parents++;
                    children++;
                    toFemale = true;
                    viaSibling = true;
                    break;
                case 'G': // sibling
                    parents++;
                    children++;
                    viaSibling = true;
                    break;
                default:
                    return code; // unrecognized code — keep the original string
            }
        }

        if (parents == 0 && children == 0)
            return code;

        // "Half" applies only to collateral relations built without B, Z or G: "PC" becomes "half
        // sibling", while "G" is plain "sibling" and "MS" is "half brother".
        var halfPrefix = (parents > 0 && children > 0 && !viaSibling) ? "half " : "";

        // Direct line: descendant or ancestor
        if (parents == 0)
        {
            // Descendants: "SS" has children 2, so GreatPrefix(1) gives "grandson"; "DDD" gives
            // "great-granddaughter".
            string leaf = toFemale == true ? "daughter" : toFemale == false ? "son" : "child";
            return GreatPrefix(children - 1) + leaf;
        }
        if (children == 0)
        {
            // Ancestors: "FFFF" has parents 4, so GreatPrefix(3) gives "2nd great-grandfather".
            // This path uses plain concatenation, with no hyphen before the leaf.
            string leaf = toFemale == true ? "mother" : toFemale == false ? "father" : "parent";
            return GreatPrefix(parents - 1) + leaf;
        }

        // Collateral line
        if (parents == 1 && children == 1)
            return halfPrefix + (toFemale == true ? "sister" : toFemale == false ? "brother" : "sibling");

        // Aunt/uncle uses GreatPrefix(parents - 2), because the step down to the aunt pairs with
        // one step up. "MMZ" is parents 3, children 1, giving GreatPrefix(1) joined to
        // "grand-aunt", and "FB" gives "uncle".
        if (children == 1) // one step down from an ancestor: aunt/uncle
        {
            string leaf = toFemale == true ? "aunt" : toFemale == false ? "uncle" : "aunt/uncle";
            return halfPrefix + Join(GreatPrefix(parents - 2), leaf);
        }

        // Niece/nephew: "ZSS" is parents 1, children 3, giving "grand-nephew".
        if (parents == 1) // one step up, then down: niece/nephew
        {
            string leaf = toFemale == true ? "niece" : toFemale == false ? "nephew" : "niece/nephew";
            return halfPrefix + Join(GreatPrefix(children - 2), leaf);
        }

        // Cousins: degree = the shorter line minus one;
        // removal = the difference between the lines.
        int degree = Math.Min(parents, children) - 1;
        // "MFZDS" is parents 3 and children 3, giving "2nd cousin". "MBSS" is parents 2 and
        // children 3, giving degree 1 and removal 1: "1st cousin 1x removed".
        int removed = Math.Abs(parents - children);
        string cousin = $"{halfPrefix}{Ordinal(degree)} cousin";
        return removed == 0 ? cousin : $"{cousin} {removed}x removed";

        // "" at tier 0, "grand" at 1, "great-grand" at 2, then "2nd great-grand",
        // "3rd great-grand", ... for each step beyond.
        static string GreatPrefix(int tier)
        {
            // Tier 4 gives Ordinal(3) + " great-grand", that is "3rd great-grand".
            string result = tier switch
            {
                <= 0 => string.Empty,
                1 => "grand",
                2 => "great-grand",
                _ => Ordinal(tier - 1) + " great-grand",
            };
            return result;
        }
    }

    /// <summary>
    /// Relationship labels that imply a minimum shared cM. Below that floor the label is
    /// refused. Blank labels, non-positive cM and unknown labels are allowed.
    /// </summary>
    internal static bool IsRelationshipLabelPlausible(string label, decimal sharedCm)
    {
        // A cM of 0 or less cannot rule a label out, so it passes. The label is trimmed and
        // lower-cased before matching, so " Aunt " and "aunt" are treated alike.
        if (string.IsNullOrWhiteSpace(label) || sharedCm <= 0)
            return true;

        // Parent-child and identical twins.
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
                return sharedCm >= 2000m;
            // Full siblings.
            case "sister":
            case "brother":
            case "sibling":
                return sharedCm >= 1100m;
            // Second-degree relatives.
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
                // "aunt" at 400 cM is refused but allowed at 600 cM. Labels such as "1st cousin"
                // or "grand-aunt" reach the default and always pass.
                return sharedCm >= 500m;
            default:
                return true;
        }
    }

    /// <summary>
    /// 1, 2 and 3 get their own suffixes; any other value gets "th" appended, as in "4th".
    /// </summary>
    private static string Ordinal(int n) => n switch
    {
        1 => "1st",
        2 => "2nd",
        3 => "3rd",
        _ => $"{n}th",
    };

    // `conjoiner-leaf`, or just the leaf when there is no prefix.
    private static string Join(string conjoiner, string leaf)
    {
        // GreatPrefix returns an empty string at tier 0, so "aunt" or "nephew" without a prefix
        // get no stray hyphen.
        return string.IsNullOrEmpty(conjoiner) ? leaf : conjoiner + "-" + leaf;
    }
    
    private void HandleKinship(Uri uri, string query, string jsonResponse)
    {
        try
        {
            if (JsonBodyGuard.ShouldSkip(jsonResponse, uri, AppInsightsLogger.ServiceArea.Ancestry, "HandleKinship"))
                return;
            // The body is read as a flat map of string to string.
            var kinshipData = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonResponse);
            if (kinshipData == null)
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry, "Kinship data deserialized to null", "HandleKinship");
                return;
            }

            int count = 0;
            // Each entry is copied into _kin and replaces any value already stored under that key.
            // Keys absent from this response keep their earlier values.
            foreach (var entry in kinshipData)
            {
                _kin[entry.Key] = entry.Value;
                count++;
            }
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Ancestry, $"Error processing Kinship for {uri}", "HandleKinship");
        }
    }
    
    private async Task HandleRelationshipData(Uri uri, string query, string jsonResponse)
    {
        try
        {
            var path = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // The kit guid is the sixth non-empty path segment (index 5), upper-cased. A shorter
            // path throws and is logged by the outer catch.
            var testGuid = path[5].ToUpper();

            // Per-match assignment, parent side and path predictions for this kit.
            if (string.IsNullOrWhiteSpace(jsonResponse) || !jsonResponse.TrimStart().StartsWith("{"))
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry,
                    $"Skipping non-JSON relationshipData for kit {testGuid} (len={jsonResponse?.Length ?? 0})",
                    "HandleRelationshipData.NonJson");
                return;
            }

            Dictionary<string, JObject> rel;
            try
            {
                // The body is an object keyed by match guid, with an object for each match. A
                // parse failure is logged as a warning and ends processing of the whole response.
                rel = JsonConvert.DeserializeObject<Dictionary<string, JObject>>(jsonResponse);
            }
            catch (Exception jsonEx)
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry,
                    $"Failed to parse relationshipData for kit {testGuid} (len={jsonResponse.Length}): {jsonEx.Message}",
                    "HandleRelationshipData.ParseError");
                return;
            }
            if (rel == null || rel.Count == 0)
                return;

            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
                $"Processing RelationshipData: {rel.Count} entries for kit {testGuid}", "HandleRelationshipData");

            var dateNow = System.DateTime.Now.ToString("yyyy-MM-dd");
            foreach (var kvp in rel)
            {
                var matchGuid = kvp.Key.ToUpper();
                var entry = kvp.Value;
                // Each entry has its own try, so one malformed entry is logged and the remaining
                // entries are still processed.
                try
                {
                    var assignment = entry.TryGetValue("assignment", out var assignmentToken) ? assignmentToken.ToString() : "";
                    var parentSide = entry.TryGetValue("parentSide", out var parentSideToken) ? parentSideToken.ToString() : "";
                    // A missing or unparsable percentDna or sharedCm stays 0. A cM of 0 turns off
                    // both the anchor check and the plausibility checks below.
                    var percentDna = 0;
                    if (entry.TryGetValue("percentDna", out var percentDnaToken))
                        int.TryParse(percentDnaToken.ToString(), out percentDna);
                    decimal sharedCm = 0;
                    if (entry.TryGetValue("sharedCm", out var sharedCmToken))
                        decimal.TryParse(sharedCmToken.ToString(), out sharedCm);

                    // An entry whose cM contradicts the stored measurement for this match
                    // belongs to another anchor and is skipped.
                    if (sharedCm > 0)
                    {
                        var storedCm = await _dbAdmin.GetMatchSharedCm(testGuid, matchGuid);
                        // The tolerance is the larger of 30 cM and a quarter of the stored value.
                        // Stored 200 allows 50, so an entry of 260 (off by 60) is skipped; stored
                        // 80 allows 30, so 105 (off by 25) is kept. A stored value of 0 keeps
                        // every entry.
                        if (storedCm > 0 &&
                            Math.Abs(storedCm - sharedCm) > Math.Max(30m, storedCm * 0.25m))
                        {
                            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry,
                                $"Skipping anchor-relative relationshipData for match {matchGuid}: entry cM {sharedCm} vs stored kit cM {storedCm} (Shared-Matches context)",
                                "HandleRelationshipData.AnchorRelative");
                            continue;
                        }
                    }

                    // A label whose minimum cM exceeds the entry's cM is dropped.
                    if (!IsRelationshipLabelPlausible(assignment, sharedCm))
                    {
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry,
                            $"Rejecting implausible relationship assignment '{assignment}' at {sharedCm} cM for match {matchGuid}",
                            "HandleRelationshipData.ImplausibleAssignment");
                        // Only the label is cleared; the parent side and percent below are still
                        // saved for this match.
                        assignment = "";
                    }

                    // Any parentSide other than these two words, including an empty one, stores
                    // both flags as false.
                    var isPaternal = parentSide.Equals("PATERNAL", StringComparison.OrdinalIgnoreCase);
                    var isMaternal = parentSide.Equals("MATERNAL", StringComparison.OrdinalIgnoreCase);
                    await _dbAdmin.UpdateRelationshipData(testGuid, matchGuid, assignment, isPaternal, isMaternal, percentDna);

                    var predList = new System.Collections.Generic.List<Ancestry_RelationshipPredictions>();
                    var paths = entry.TryGetValue("predictedKinshipPaths", out var pathsToken) ? pathsToken as JArray : null;
                    if (paths != null)
                    {
                        // rank is the position in predictedKinshipPaths and advances for every
                        // path, kept or skipped, so stored ranks can have gaps. With probabilities
                        // [0, 40], the kept path has rank 1.
                        var rank = 0;
                        foreach (var pred in paths)
                        {
                            var dist = (int)(pred["distributionProbability"] ?? 0);
                            if (dist <= 0)
                            {
                                rank++;
                                continue;
                            }
                            if (pred["pathsToMatch"] is JArray ptm)
                            {
                                foreach (var p in ptm)
                                {
                                    var label = (string)p["label"];
                                    // Labels are vetted one by one against the entry's cM. An
                                    // implausible path is dropped while other paths of the same
                                    // prediction are kept.
                                    if (!IsRelationshipLabelPlausible(label, sharedCm))
                                        continue;
                                    predList.Add(new Ancestry_RelationshipPredictions
                                    {
                                        testGuid = testGuid,
                                        matchGuid = matchGuid,
                                        label = label,
                                        path = (string)p["path"],
                                        distributionProbability = dist,
                                        predictionRank = rank,
                                        created_date = dateNow
                                    });
                                }
                            }
                            rank++;
                        }
                    }
                    // No predictions call is made when no path survives the filters.
                    if (predList.Count > 0)
                        await _dbAdmin.AddRelationshipPredictions(testGuid, matchGuid, predList);
                }
                catch (Exception entryEx)
                {
                    AppInsightsLogger.LogError(entryEx, AppInsightsLogger.ServiceArea.Ancestry,
                        $"Error processing RelationshipData for match {matchGuid}", "HandleRelationshipData.Entry");
                }
            }
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Ancestry, $"Error processing RelationshipData for {uri}", "HandleRelationshipData");
        }
    }
    
    /// <summary>
    /// Parses an Ancestry match-tags response: one entry per match, keyed by match guid,
    /// with the answer set {"1": viewed, "2": starred, "3": note, and a numeric key of 1000
    /// or more for every tag}. Tag names are null when any tag key has no known label; an
    /// empty list for a match carrying no tags.
    /// </summary>
    internal static List<AncestryMatchTagState> ParseMatchTagAssignments(string jsonResponse, IReadOnlyDictionary<string, string> labels)
    {
        var result = new List<AncestryMatchTagState>();
        // A blank or HTML body (starting with '<') yields an empty list. Other invalid JSON throws
        // from JToken.Parse and is left to the caller.
        if (string.IsNullOrWhiteSpace(jsonResponse) || jsonResponse.TrimStart().StartsWith("<"))
            return result;

        if (JToken.Parse(jsonResponse) is not JObject root)
            return result;

        foreach (var property in root.Properties())
        {
            // Entries whose key is not a guid, or whose value is not an object, are skipped.
            if (property.Value is not JObject answers || !Guid.TryParse(property.Name, out _))
                continue;

            // Viewed and Starred depend only on whether keys "1" and "2" exist, not on their
            // values. A note is kept only when "3" holds a string; otherwise it is empty.
            var state = new AncestryMatchTagState
            {
                MatchGuid = property.Name.ToUpperInvariant(),
                Viewed = answers.ContainsKey("1"),
                Starred = answers.ContainsKey("2"),
                Note = answers["3"]?.Type == JTokenType.String ? (string)answers["3"] : string.Empty,
                TagNames = new List<string>()
            };
            foreach (var answer in answers.Properties())
            {
                // Keys that are not integers, or are below 1000, are the fixed answers and are not
                // tags.
                if (!int.TryParse(answer.Name, out int numeral) || numeral < 1000)
                    continue;
                // With labels {"1001": "Blue"}, an answer key "1001" adds "Blue". An extra key
                // "1002" with no label sets TagNames to null and stops the loop.
                if (labels.TryGetValue(answer.Name, out string? name) && !string.IsNullOrEmpty(name))
                    state.TagNames?.Add(name);
                else
                {
                    state.TagNames = null; // an unlabelled tag: don't guess, keep the row unclaimed
                    break;
                }
            }
            result.Add(state);
        }
        return result;
    }

    // Tag assignments for a kit's match list, keyed by the kit guid that follows the
    // "matches" segment of the path.
    private async Task HandleMatchTagAssignments(Uri uri, string jsonResponse, bool reapplying = false)
    {
        bool locked = false;
        try
        {
            var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // SegEq picks out the "matches" segment, and the kit guid is the segment right after
            // it. A path without that segment, or without a guid after it, is ignored.
            int matchesIndex = Array.FindIndex(segments, s => SegEq(s, "matches"));
            if (matchesIndex < 0 || matchesIndex + 1 >= segments.Length || !Guid.TryParse(segments[matchesIndex + 1], out Guid kitGuid))
                return;
            // A response captured during another kit's visit is ignored.
            if (_selectedKitGuid.HasValue && _selectedKitGuid.Value != kitGuid)
                return;

            string kit = kitGuid.ToString().ToUpperInvariant();
            // The semaphore serialises the update of _matchTagState and the database write with
            // other users of _matchListSemaphore. locked records whether it was taken, so the
            // finally block releases it only then, even if parsing throws.
            await _matchListSemaphore.WaitAsync();
            locked = true;
            var states = ParseMatchTagAssignments(jsonResponse, _tags);
            if (reapplying)
                states = states.Where(st => _matchTagState.TryGetValue((kit, st.MatchGuid), out var existing) && existing.TagNames == null).ToList();
            foreach (var state in states)
                _matchTagState[(kit, state.MatchGuid)] = state;
            // Unresolved states are still stored and passed to the database with TagNames null.
            bool waitingOnNames = states.Any(st => st.TagNames == null);

            // Only first captures are queued. A replay that still lacks names is not queued again,
            // so each capture is replayed at most once.
            if (waitingOnNames && !reapplying)
            {
                _tagAnswersAwaitingNames.Enqueue((uri, jsonResponse));
                // The warning is logged once per processor instance, because
                // _unknownTagLabelLogged is set here and not cleared.
                if (!_unknownTagLabelLogged)
                {
                    _unknownTagLabelLogged = true;
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry,
                        $"Ancestry match tags arrived before the tag names ({_tags.Count} names known); those matches keep their stored tags until the names arrive", "HandleMatchTagAssignments");
                }
            }

            // The parsed states go to the database together with the full list of known user tag
            // names from UserTagNames.
            await _dbAdmin.ApplyAncestryMatchTags(kit, states, UserTagNames());
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Ancestry, "Failed to read Ancestry match tags", "HandleMatchTagAssignments");
        }
        finally
        {
            if (locked)
                _matchListSemaphore.Release();
        }
    }

    private async Task ReapplyTagAnswersAwaitingNames()
    {
        // The queue is drained into a list first, so the loop works on a fixed snapshot. Each
        // replay waits on the semaphore in its own call, one capture at a time.
        var waiting = new List<(Uri, string)>();
        while (_tagAnswersAwaitingNames.TryDequeue(out var queued))
            waiting.Add(queued);
        // Newest first: once a match resolves, older captures for it are skipped.
        for (int i = waiting.Count - 1; i >= 0; i--)
            await HandleMatchTagAssignments(waiting[i].Item1, waiting[i].Item2, reapplying: true);
    }

    private List<string> UserTagNames()
    {
        // Only ids that parse as integers of 1000 or more are included, the same threshold
        // ParseMatchTagAssignments uses for tag keys.
        return _tags.Where(kv => int.TryParse(kv.Key, out int numeral) && numeral >= 1000).Select(kv => kv.Value).ToList();
    }

    // Tag catalogue: id → label, from an object keyed by id (a label string or an object
    // with a label) or from an array of {tagId, label} entries.
    private void HandleTags(Uri uri, string jsonResponse)
    {
        try
        {
            // Blank and HTML bodies are ignored, leaving _tags unchanged.
            if (string.IsNullOrWhiteSpace(jsonResponse) || jsonResponse.TrimStart().StartsWith("<"))
                return;
            var token = JToken.Parse(jsonResponse);
            if (token is JObject obj)
            {
                foreach (var prop in obj.Properties())
                {
                    var id = prop.Name;
                    string? label = null;
                    // Object form: {"1001": "Blue"} or {"1001": {"label": "Blue"}}. Any other
                    // value type yields no label and is skipped.
                    if (prop.Value.Type == JTokenType.String)
                        label = prop.Value.ToString();
                    else if (prop.Value is JObject inner)
                        label = inner["label"]?.ToString();
                    // Entries are added or overwritten and never removed here, so the catalogue
                    // only grows across responses.
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(label))
                        _tags[id] = label;
                }
            }
            else if (token is JArray arr)
            {
                foreach (var item in arr)
                {
                    if (item is not JObject obj2) continue;
                    // Array form: [{"tagId": 1001, "label": "Blue"}]. A numeric tagId becomes the
                    // string key "1001", matching the answer keys read by
                    // ParseMatchTagAssignments.
                    var id = obj2["tagId"]?.ToString();
                    var label = obj2["label"]?.ToString();
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(label))
                        _tags[id] = label;
                }
            }
        }
        catch (Exception ex)
        {
            // A body that fails to parse is logged at info level rather than as an error.
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry, $"Unexpected Tags format for {uri}: {ex.Message}", "HandleTags");
        }
    }
}
