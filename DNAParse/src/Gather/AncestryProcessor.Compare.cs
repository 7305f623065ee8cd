/*
 * Processes a compare-page JSON response for a pair of kits. It parses the body, takes the sender
 * and receiver GUIDs from the URL segments on either side of "with", and then uses _dbAdmin to
 * record the match, its ancestor couples, the match's linked tree, the user's own tree (optional)
 * and birth locations. If the JSON is malformed, the error is logged and the current queued visit
 * is closed when its urlType is 2 and its GUID is the URL's receiver, so the queue does not wait.
 * For tree-data URLs, the same check sets _visitComplete after all writes and raises
 * ManuallyGatheredData. Each stage has its own try block so later stages still run, except the
 * second UpdateAncestryMatch call, which no try covers.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DNAGLogging = AlnoTro.Logging.AppInsightsLogger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor
    {
        private async Task HandleCompare(Uri uri, string query, string jsonResponse)
        {
            AncestryProcessor.ExtractQueryParameters(query);

            // Splitting the URL on '/' puts the sender GUID just before the "with" segment and the
            // receiver just after it. For example, ".../A1/with/B2/treedata" gives sender A1 and
            // receiver B2.
            var m = uri.ToString().Split('/');
            dynamic json;
            try
            {
                json = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(jsonResponse);
            }
            catch (Newtonsoft.Json.JsonReaderException e)
            {
                // Surfacing the exception into App Insights so we can see what Ancestry
                // began returning, then salvaging.
                string failedMatchGuid = null;
                try
                {
                    int markerIndex = Array.IndexOf(m, "with");
                    // Only the receiver is needed here, but the bounds match the check below, so a
                    // "with" at index 0 or as the last segment yields no GUID.
                    if (markerIndex >= 1 && markerIndex < m.Length - 1)
                        failedMatchGuid = m[markerIndex + 1].ToUpper();
                }
                catch { /* best effort — identification only */ }

                DNAGLogging.LogWarning(DNAGLogging.ServiceArea.Ancestry,
                    $"HandleCompare: Malformed JSON for match {failedMatchGuid ?? "unknown"} " +
                    $"at {uri} (length={jsonResponse?.Length}, position={e.LinePosition}): {e.Message}",
                    "HandleCompare.Deserialize");

                // Mark the visit complete so the queue moves on instead of
                // waiting out the timeout on this match.
                if (_currentVisit != null
                    && _currentVisit.urlType == 2
                    && !string.IsNullOrEmpty(failedMatchGuid)
                    && string.Equals(_currentVisit.matchGuid, failedMatchGuid,
                                     StringComparison.OrdinalIgnoreCase))
                {
                    // Only the visit whose GUID matches this URL is closed, and the comparison
                    // ignores case.
                    _visitComplete = true;
                }

                return;
            }

            int withIndex = Array.IndexOf(m, "with");
            // IndexOf returns -1 when "with" is absent, so "< 1" rejects both a missing marker and
            // a marker with no sender segment before it.
            if (withIndex < 1 || withIndex >= m.Length - 1)
            {
                DNAGLogging.LogWarning(DNAGLogging.ServiceArea.Ancestry,
                    $"HandleCompare: Could not find 'with' separator in URL: {uri}",
                    "HandleCompare");
                return;
            }

            // Both GUIDs are upper-cased, the same way the malformed-JSON path builds its GUID.
            string sender = m[withIndex - 1].ToUpper();
            string receiver = m[withIndex + 1].ToUpper();

            // DeserializeObject can return null, for instance for a literal "null" body, and then
            // nothing is recorded.
            if (json != null)
            {
                // Any exception from the ancestor couples or the first match update is discarded,
                // and processing moves on to the tree stage.
                try
                {
                    // Couples are handled only when the array exists and is non-empty, but
                    // UpdateAncestryMatch runs either way.
                    if (json.ancestorCouples != null && json.ancestorCouples.Count > 0)
                    {
                        await HandleAncestorCouple(json, sender, receiver);
                    }
                    await _dbAdmin.UpdateAncestryMatch(sender, receiver);
                }
                catch
                {
                }

                // Tree handling runs only if the URL does not end in "ethnicity" or
                // "sharedmigrations" and contains "treedata" (ignoring case) or "completeTreeData"
                // (case-sensitive).
                var url = uri.ToString();

                // Process tree data
                if (!url.EndsWith("ethnicity") && !url.EndsWith("sharedmigrations")
                    && (url.Contains("treedata", StringComparison.OrdinalIgnoreCase)
                    || url.Contains("completeTreeData")))
                {
                    try
                    {
                        // If json.match itself is missing, reading linkedTree from null throws,
                        // and the catch below logs it rather than stopping the later stages.
                        if (json.match.linkedTree != null && json.match.linkedTree.pedigree != null && json.match.linkedTree.pedigree.rootPerson != null)
                        {
                            // The pedigree is flattened from the root person with relid 1 and
                            // stored for the receiver before the tree flag and tree ID updates.
                            var treeEntries = CollectPedigree(json.match.linkedTree.pedigree.rootPerson, receiver, 1);
                            await _dbAdmin.AddMatchTreeItems(treeEntries);
                            await _dbAdmin.UpdateAncestryTree(receiver);
                            DNAGLogging.LogInfo(DNAGLogging.ServiceArea.Ancestry, $"Captured tree data for match {receiver}", "HandleCompare.TreeComplete");
                            // Tree IDs are written only when treeId is present, and a missing
                            // linkedPersonId becomes an empty string.
                            if (json.match.linkedTree.treeId != null)
                            {
                                string treeId = json.match.linkedTree.treeId.ToString();
                                string linkedPersonId = json.match.linkedTree.linkedPersonId?.ToString() ?? string.Empty;
                                await _dbAdmin.AncestryUpdateTreeId(receiver, treeId);
                                await _dbAdmin.UpdateAncestryMatchTreeId(receiver, treeId, linkedPersonId);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        DNAGLogging.LogError(ex, DNAGLogging.ServiceArea.Ancestry, $"Error processing tree data for match {receiver}", "HandleCompare.TreeData");
                    }

                    // Capture the logged-in user's own tree for consensus and ethnicity features.
                    // One-time per session, in a separate try so a failure here can't wipe out
                    // everything downstream (birth locations, visit completion, event broadcast) —
                    // those still need to run even if the self-tree data is unusable.
                    if (GatherMyTree && !_myTreeGathered)
                    {
                        try
                        {
                            // JObject indexers return null for missing keys, so an absent sample,
                            // linkedTree or pedigree leaves rootPerson null instead of throwing.
                            var linkedTree = (json.sample as JObject)?["linkedTree"] as JObject;
                            var rootPerson = linkedTree?["pedigree"]?["rootPerson"];
                            if (rootPerson != null)
                            {
                                // If a tree is already stored for this kit, nothing is written,
                                // but the session flag below is still set so later responses skip
                                // this check.
                                if (!await _dbAdmin.HasUserTree(sender))
                                {
                                    var treeEntries = CollectPedigree(rootPerson, sender, relid: 1, gender: "U");
                                    await _dbAdmin.AddMatchTreeItems(treeEntries);
                                    string ownTreeId = (linkedTree as JObject)?["treeId"]?.ToString();
                                    if (!string.IsNullOrEmpty(ownTreeId))
                                        await _dbAdmin.AncestryUpdateProfileTreeId(sender, ownTreeId);
                                    DNAGLogging.LogInfo(DNAGLogging.ServiceArea.Ancestry, $"Captured user's own tree for kit {sender}", "HandleCompare.UserTreeComplete");
                                    StatusChanged?.Invoke(this, new OperationStatusEventArgs { Message = "Captured your family tree data." });
                                }
                                // The flag is set only when a root person was found, so a response
                                // without one lets the next tree response try again.
                                _myTreeGathered = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            DNAGLogging.LogError(ex, DNAGLogging.ServiceArea.Ancestry, $"Error capturing user's own tree for kit {sender}", "HandleCompare.UserTree");
                        }
                    }

                    // Birth locations for ancestor couples
                    try
                    {
                        await ProcessBirthLocations(json, sender, receiver);
                    }
                    catch (Exception ex)
                    {
                        DNAGLogging.LogError(ex, DNAGLogging.ServiceArea.Ancestry, $"Error processing birth locations for match {receiver}", "HandleCompare.BirthLocations");
                    }

                    // This call has no try around it, so a failure here propagates and skips visit
                    // completion and the gathered-data event.
                    await _dbAdmin.UpdateAncestryMatch(sender, receiver);

                    // Signal that this match's visit is complete. Matched by urlType==2 AND the
                    // specific receiver GUID on the current queue entry, so a response for an
                    // earlier match cannot complete the visit of the current one.
                    if (_currentVisit != null
                        && _currentVisit.urlType == 2
                        && string.Equals(_currentVisit.matchGuid, receiver, StringComparison.OrdinalIgnoreCase))
                    {
                        // Closing the visit only after all writes means the queue moves on once
                        // this match's data has been saved.
                        _visitComplete = true;
                        DNAGLogging.LogInfo(DNAGLogging.ServiceArea.Ancestry,
                            $"Visit complete: tree for {receiver} (hasTree={json.match.linkedTree != null})", "VisitComplete.Tree");
                    }

                    // Broadcast data gathered event so the UI can show status
                    ManuallyGatheredData?.Invoke(this, new OperationStatusEventArgs { Message = "Gathered data on page." });
                }
            }
        }
    }
}
