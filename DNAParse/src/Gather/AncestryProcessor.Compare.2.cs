/*
 * Handles one captured JSON response from a compare endpoint whose URL carries the user's kit GUID
 * and the match GUID on either side of a "with" segment. Each parsable response first records any
 * ancestor couples and marks the match updated. Only tree-data URLs go further: they store the
 * match's pedigree and tree id, the user's own pedigree once per kit, and birth locations. The
 * fields _currentVisit, _visitComplete and _myTreeGathered link this handler to the visiting loop.
 * A matching urlType 2 visit is closed on success and also when the JSON cannot be read.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using CsvHelper;
using DatabaseCore;
using AlnoTro;
using AlnoTro.Logging;
using DNAParse.Model;
using DNAParse.Stitch;
using GeneGenie.GedcomF;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        private async Task HandleCompare(Uri uri, NameValueCollection query, string jsonResponse)
        {
            // Extract query parameters
            ExtractQueryParameters(query);

            string[] splitCall = uri.ToString().Split(['/'], StringSplitOptions.None);

            dynamic? json;
            try
            {
                // Deserializing without a type yields a Newtonsoft token tree, so the later
                // dynamic access such as json.ancestorCouples reads object properties.
                json = JsonConvert.DeserializeObject(jsonResponse);
            }
            catch (JsonReaderException ex)
            {
                string? malformedMatchGuid = null;
                try
                {
                    // The match GUID is taken from the URL only to label the log and close the
                    // visit. Any failure here leaves it null, and the log reports "unknown".
                    int idx = Array.IndexOf(splitCall, "with");
                    if (idx >= 1 && idx < splitCall.Length - 1)
                        malformedMatchGuid = splitCall[idx + 1].ToUpper();
                }
                catch { }
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BIRTHLOC,
                    $"HandleCompare: Malformed JSON for match {malformedMatchGuid ?? "unknown"} at {uri} " +
                    $"(length={jsonResponse?.Length}, position={ex.LinePosition}): {ex.Message}",
                    "HandleCompare.Deserialize");
                
                // Mark visit as complete since we won't get valid data from this endpoint
                if (_currentVisit != null && _currentVisit.urlType == 2 && !string.IsNullOrEmpty(malformedMatchGuid) &&
                    string.Equals(_currentVisit.matchGuid, malformedMatchGuid, StringComparison.OrdinalIgnoreCase))
                {
                    _visitComplete = true;
                }
                return;
            }
            int compareIdx = Array.IndexOf(splitCall, "with");
            // "with" needs a segment both before and after it. At index 0 or at the last position,
            // the neighbouring lookups below would fall outside the array.
            if (compareIdx < 1 || compareIdx >= splitCall.Length - 1)
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.BIRTHLOC, 
                    $"HandleCompare: Could not find 'with' separator in URL: {uri}",
                    "HandleCompare");
                return;
            }
            // Both GUIDs are upper-cased before they are used as database keys. The visit checks
            // still compare them ignoring case.
            string userMatchGuid = splitCall[compareIdx - 1].ToUpper();
            string matchGuid = splitCall[compareIdx + 1].ToUpper();
            // An empty or literal null body deserializes to null, so nothing is stored and the
            // visit stays open.
            if (json == null)
                return;

            try
            {
                // Errors in this block are swallowed so the tree handling below still runs. If
                // HandleAncestorCouple throws, the UpdateAncestryMatch call right after it is
                // skipped.
                if (json.ancestorCouples != null && json.ancestorCouples.Count > 0)
                    await HandleAncestorCouple(json, userMatchGuid, matchGuid);
                await _dbAdmin.UpdateAncestryMatch(userMatchGuid, matchGuid);
            }
            catch { }

            string url = uri.ToString();
            // Responses ending in "ethnicity" or "sharedmigrations" stop here. Any other URL
            // continues only if it contains "treedata" (any case) or "completeTreeData".
            if (url.EndsWith("ethnicity") || url.EndsWith("sharedmigrations") || (!url.Contains("treedata", StringComparison.OrdinalIgnoreCase) && !url.Contains("completeTreeData"))) return; // Only tree data calls go further

            // Update database with the match's tree
            try
            {
                if (json.match.linkedTree != null && json.match.linkedTree.pedigree != null && json.match.linkedTree.pedigree.rootPerson != null)
                {
                    dynamic pedigree = json.match.linkedTree.pedigree.rootPerson;
                    await _dbAdmin.AddMatchTreeItems(CollectPedigree(pedigree, matchGuid, 1));
                    await _dbAdmin.UpdateAncestryTree(matchGuid);
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BIRTHLOC, $"Captured tree data for match {matchGuid}", "HandleCompare.TreeComplete");
                    // The tree id is saved both through AncestryUpdateTreeId and on the match
                    // record. The match record also gets the linked person id, which becomes an
                    // empty string when absent.
                    if (json.match.linkedTree.treeId != null)
                    {
                        string treeId = json.match.linkedTree.treeId.ToString();
                        string personId = json.match.linkedTree.linkedPersonId?.ToString() ?? string.Empty;
                        await _dbAdmin.AncestryUpdateTreeId(matchGuid, treeId);
                        await _dbAdmin.UpdateAncestryMatchTreeId(matchGuid, treeId, personId);
                    }
                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.BIRTHLOC, $"Error processing tree data for match {matchGuid}", "HandleCompare.TreeData");
            }

            // Also capture the user's own tree once per kit (not per-match) from completeTreeData
            if (GatherMyTree && !_myTreeGathered)
            {
                try
                {
                    // sample.linkedTree.pedigree.rootPerson
                    JToken? linkedTree = (json.sample as JObject)?["linkedTree"];
                    if (linkedTree is JObject linkedTreeObj)
                    {
                        var pedigree = linkedTreeObj["pedigree"];
                        JToken? rootPerson = pedigree?["rootPerson"];
                        if (rootPerson != null)
                        {
                            // An existing user tree is not added again, but _myTreeGathered is
                            // still set below so later responses skip this database check.
                            bool hasExisting = await _dbAdmin.HasUserTree(userMatchGuid);
                            if (!hasExisting)
                            {
                                var items = CollectPedigree(rootPerson, userMatchGuid, 1, "U");
                                await _dbAdmin.AddMatchTreeItems(items);
                                // Save the user's own tree ID on the Profile (not the match)
                                string? userTreeId = linkedTreeObj["treeId"]?.ToString();
                                if (!string.IsNullOrEmpty(userTreeId))
                                    await _dbAdmin.AncestryUpdateProfileTreeId(userMatchGuid, userTreeId);
                                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BIRTHLOC, $"Captured user's own tree for kit {userMatchGuid}", "HandleCompare.UserTreeComplete");
                                StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = "Captured your family tree data." });
                            }
                            // The flag is set only when a rootPerson was found without an
                            // exception. A response lacking the user's pedigree leaves it clear,
                            // so a later response can try again.
                            _myTreeGathered = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.BIRTHLOC, $"Error capturing user's own tree for kit {userMatchGuid}", "HandleCompare.UserTree");
                }
            }

            try
            {
                await ProcessBirthLocations(json, userMatchGuid, matchGuid);
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.BIRTHLOC, $"Error processing birth locations for match {matchGuid}", "HandleCompare.BirthLocations");
            }
            // This second update runs after the tree and birth-location work. Unlike the earlier
            // call, it is not wrapped in a catch, so a failure here propagates to the caller.
            await _dbAdmin.UpdateAncestryMatch(userMatchGuid, matchGuid);

            // Mark visit as complete if this was the data we came for
            if (_currentVisit != null && _currentVisit.urlType == 2 && string.Equals(_currentVisit.matchGuid, matchGuid, StringComparison.OrdinalIgnoreCase))
            {
                // The visit closes only when it is a urlType 2 visit for this same match. Tree
                // responses for other matches leave it open.
                _visitComplete = true;
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.BIRTHLOC, $"Visit complete: tree for {matchGuid} (hasTree={json.match.linkedTree != null})", "VisitComplete.Tree");
            }

            // Raised for every tree-data response that reaches this point, whether or not a tree
            // was found.
            ManuallyGatheredData?.Invoke(this, new OperationStatusEventArgs { Message = $"Gathered data on page." });
        }
    }
}
