using DatabaseCore;
using DatabaseCore.ProcessV5;
using AlnoTro.Logging;
using DNAParse.Common;
using DNAParse.Common.Match;
using GeneGenie.Gedcom;
using GeneGenie.GedcomF.Parser;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        /// <summary>
        /// Saves tree data only when the query ends in "tree=true". Any parse or save error is
        /// dropped silently.
        /// </summary>
        private void HandleAdditionalInfo(Uri uri, string query, string jsonResponse)
        {
            var queryParams = ExtractQueryParameters(query);
            try
            {
                dynamic json = JsonConvert.DeserializeObject(jsonResponse);
                if (json != null)
                {
                    var path = uri.AbsolutePath.Split('/');
                    // Taken from the third-last path segment, so a path with fewer than three
                    // segments throws here, which the empty catch swallows.
                    var kitNumber = path[path.Length - 3];
                    if (query.EndsWith("tree=true"))
                    {
                        // Not awaited, so a failure in the save is not seen by the catch below.
                        _dbAdmin.AncestrySaveTreeDataAsync(json);
                    }
                }
            }
            catch
            {

            }
        } // HandleAdditionalInfo

        /// <summary>
        /// We capture tree data but we need to store it
        /// </summary>
        private async Task HandleTreeData(Uri uri, string query, string jsonResponse)
        {
            // An empty object is skipped before any parsing; only the exact text "{}" matches, so
            // whitespace variants still go to the database.
            if (jsonResponse.Equals("{}"))
            {
                // ignore this one.
                return;
            }
            try
            {
                // Parsed only to check that the text is valid, non-null JSON; the raw string is
                // what gets stored.
                dynamic json = JsonConvert.DeserializeObject(jsonResponse);
                if (json != null)
                {
                    await _dbAdmin.AncestrySaveTreeData2Async(jsonResponse);
                }
            }
            catch
            {

            }

        } // HandleTreeData

        /// <summary>
        /// Handles the Ancestry profile bulk endpoint:
        /// GET /int/{region}/dna/match-list/api/sampleMatchProfile/{kit_guid}?matchlistVersion=...
        ///
        /// The response is a JSON map of matchGuid -> profile object. This is a FREE
        /// endpoint - it returns display info (name, gender, photo) for every match
        /// on the page the user is viewing without any bundled data requests.
        /// </summary>
        private async Task HandleProfileData(Uri uri, string jsonResponse)
        {
            // Any parse failure, including a response that is not a JSON object, is logged here
            // and ends the handler without rethrowing.
            try
            {
                // The kit_guid is the last path segment
                // (after /api/sampleMatchProfile/)
                var pathParts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                var kitGuid = pathParts[pathParts.Length - 1].ToUpper();

                var data = JObject.Parse(jsonResponse);
                int written = 0;

                foreach (var prop in data.Properties())
                {
                    // Keys are upper-cased so that match and kit GUIDs from different endpoints
                    // compare equal in the database.
                    var matchGuid = (prop.Name ?? string.Empty).ToUpper();
                    if (string.IsNullOrEmpty(matchGuid))
                    {
                        continue;
                    }

                    // A null or non-object value for a key is skipped without counting, so the
                    // logged "written" can be lower than data.Count.
                    if (prop.Value is not JObject profile)
                    {
                        continue;
                    }

                    // Each upsert has its own catch, so one failing row is logged and the rest of
                    // the page is still stored.
                    try
                    {
                        await _dbAdmin.UpsertAncestryMatchProfile(new Ancestry_MatchProfile
                        {
                            matchGuid = matchGuid,
                            matchUcdmid = (string?)profile["matchUcdmid"],
                            matchName = (string?)profile["matchName"],
                            managedUcdmid = (string?)profile["managedUcdmid"],
                            managedName = (string?)profile["managedName"],
                            displayGender = (string?)profile["displayGender"],
                            photoUrl = (string?)profile["photoUrl"]
                        });
                        written++;
                    }
                    catch (Exception ex)
                    {
                        AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database,
                            "HandleProfileData: upsert failed for " + matchGuid,
                            caller: "HandleProfileData.Upsert");
                    }
                }

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Database,
                    $"HandleProfileData: persisted {written} of {data.Count} entries to Ancestry_MatchProfile (page from kit {kitGuid})",
                    caller: "HandleProfileData");
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database,
                    $"HandleProfileData: parse failure (length={jsonResponse?.Length})",
                    caller: "HandleProfileData.Parse");
            }
        } // HandleProfileData

        /// <summary>
        /// Handles the Ancestry "Shared Ancestor Hint" list endpoint:
        /// GET /int/{region}/dna/matches/{test_guid}/sharedAncestorHintMatches_list
        ///
        /// Response is just a JSON array of matchGuids that have associated shared
        /// ancestor hints. Marks those matches as common-ancestor matches for the kit.
        /// </summary>
        private async Task HandleCommonAncestorsList(Uri uri, string jsonResponse)
        {
            try
            {
                var pathParts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                // The test GUID is taken as the last path segment, as the summary describes.
                var testGuid = pathParts[pathParts.Length - 1].ToUpper();

                var arr = JArray.Parse(jsonResponse);
                // Null, blank and non-string entries are dropped; the cast to string? throws on a
                // nested object or array, which the outer catch logs.
                var matchGuids = arr
                    .Select(t => ((string?)t)?.ToUpper())
                    .Where(g => !string.IsNullOrWhiteSpace(g))
                    .Cast<string>()
                    .ToList();

                // Gets the full cleaned list, which may be empty when the array is.
                await _dbAdmin.SetAncestryCommonAncestorFlags(testGuid, matchGuids);

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Database,
                    $"HandleCommonAncestorsList: marked {matchGuids.Count} matches as common-ancestor for kit {testGuid}",
                    caller: "HandleCommonAncestorsList");
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database,
                    $"HandleCommonAncestorsList: parse failure (length={jsonResponse?.Length})",
                    caller: "HandleCommonAncestorsList.Parse");
            }
        } // HandleCommonAncestorsList

        /// <summary>
        /// Parses the compare page HTML, where the div with class "user3" is the match and "user1"
        /// the other person. First() throws when either div is missing, and no exception is caught
        /// here.
        /// </summary>
        private async Task HandleCompare(Uri uri, string query, string jsonResponse)
        {
            if (!string.IsNullOrEmpty(jsonResponse))
            {
                var path = uri.AbsolutePath.Split('/');
                var matchid = path.Last();

                // A plain substring test, so "getp2=10" or "xgetp2=1" also sets the flag.
                var getp2 = (uri.Query.Contains("getp2=1") ? 1 : 0).To<int>();
                var getP2SeedPerson = (uri.Query.Contains("getp2seedperson=1") ? 1 : 0).To<int>();

                var html = new HtmlDocument();
                html.LoadHtml(WebUtility.HtmlDecode(jsonResponse));
                var divs = html.DocumentNode.Descendants("div").ToList();
                // The match is looked up before any save, so a match unknown at this point is
                // never marked processed, even when its tree is stored.
                var mathPerson = divs.Where(div => div.HasClass("user3")).First();
                var match = _dbAdmin.GetMatch(matchid);
                // get the user image
                var userStyle = mathPerson.Descendants("span").First().GetAttributeValue("style", string.Empty);
                var startIndex = userStyle.IndexOf("https", StringComparison.Ordinal);
                var endIndex = userStyle.Length;
                // IndexOf returns -1 when the style holds no "https": there is no image link then,
                // and the pedigree below is still saved.
                if (startIndex >= 0 && endIndex != startIndex)
                {
                    // txt is a link so we can get the image quickly
                    var imgUrl = userStyle.Substring(startIndex, endIndex - startIndex).Replace("')", "").Replace(";", "");
                    if (!string.IsNullOrEmpty(imgUrl))
                    {
                        await _dbAdmin.UpdateMatchPhotoAsync(new Ancestry_MatchPhoto() { matchid = matchid, matchphotourl = imgUrl });
                    }
                }

                // add the member person to the table
                var pedigree = CollectPedigree(mathPerson, matchid, 0);

                if (getp2 == 1)
                {
                    if (getP2SeedPerson == 1)
                    {
                        // Parsed by hand because the seed id is needed as an int; int.Parse throws
                        // on a non-numeric "seedid" value, and only the first "seedid" pair is
                        // used.
                        var urlParts = uri.PathAndQuery.Split('?');
                        if (urlParts.Length == 2)
                        {
                            var parms = urlParts[1].Split('&');
                            foreach (var parm in parms)
                            {
                                var parmParts = parm.Split('=');
                                if (parmParts.Length == 2)
                                {
                                    if (parmParts[0].Equals("seedid", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        await _dbAdmin.UpdateMatchSeedid(matchid, null, int.Parse(parmParts[1]));
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    var otherPerson = divs.Where(div => div.HasClass("user1")).First();
                    // add 1st match pedigree to table
                    pedigree = CollectPedigree(otherPerson, matchid, 0);
                    AppInsightsLogger.Log("compare2", ("id", matchid), ("pedigree", pedigree));
                    // Only replace the match's ancestry tree when we actually
                    // walked the pedigree for this match. Compare page loads
                    // often arrive without a recoverable seedid, and
                    // SaveAncestryTree does a delete-then-insert — persisting
                    // an empty pedigree wipes real edges, which then cascades
                    // into tree-based match reconstruction reporting 0 shared
                    // matches. Only treat the relationship as processed when
                    // we have edges to save, so an edgeless compare view no
                    // longer permanently blocks backfill.
                    if (pedigree.Count > 0)
                    {
                        await _dbAdmin.SaveAncestryTree(pedigree);
                        if (match != null)
                        {
                            await _dbAdmin.UpdateMatchProcessedAsync(matchid);
                        }
                    }
                }
                else
                {
                    var otherPerson = divs.Where(div => div.HasClass("user1")).First();
                    AppInsightsLogger.Log("compare1-user1missing",
                        ("id", matchid),
                        ("user1-count", divs.Count(div => div.HasClass("user1"))));
                    // is both sets of parents
                    var firstpedigree = CollectPedigree(otherPerson, matchid, 1);
                    AppInsightsLogger.Log("compare1", ("id", matchid), ("firstpedigree", firstpedigree));
                    // Both pedigrees go into one list so that SaveAncestryTree gets a single call;
                    // a second call would be another delete-then-insert, as the comment above puts
                    // it.
                    pedigree.AddRange(firstpedigree);
                    // find 2nd person pedigree
                    if (pedigree.Count > 0)
                    {
                        await _dbAdmin.SaveAncestryTree(pedigree);
                        if (match != null)
                        {
                            await _dbAdmin.UpdateMatchProcessedAsync(matchid);
                        }
                    }
                }
            }
        } // HandleCompare

        /// <summary>
        /// Collects the pedigree entries for the given person
        /// </summary>
        private List<Ancestry_matchTrees> CollectPedigree(dynamic person, string matchid, int relid, string gender = "U")
        {
            // The recursive collector fills this one list in place, so the result holds every
            // entry it reaches.
            var trees = new List<Ancestry_matchTrees>();
            CollectPedigreeRecursive(person, matchid, relid, gender, trees);
            return trees;

        } // CollectPedigree
    }
}
