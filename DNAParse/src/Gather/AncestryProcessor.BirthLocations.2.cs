/*
 * Pulls birth-location arrays out of the dynamic payload's sample and match linked trees. Each
 * named location is made to exist in the database through _dbAdmin, and each shared birth location
 * is recorded as a row linking testGuid and matchGuid to the returned location id. The work runs
 * in three independent try blocks, so a failure in one section is logged and the following
 * sections still run. Within the shared section, the location is fetched or created first so that
 * its id can go into the shared row.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DatabaseCore;
using AlnoTro.Logging;
using Newtonsoft.Json.Linq;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        /// <summary>
        /// Each section logs and swallows its own exceptions, so this method does not surface
        /// failures from inside those try blocks to the caller.
        /// </summary>
        private async Task ProcessBirthLocations(dynamic data, string testGuid, string matchGuid)
        {
            try
            {
                // If data.sample is not a JObject, or it has no linkedTree object, the chain
                // yields null and this section is skipped.
                var sample = (data.sample as JObject)?["linkedTree"] as JObject;
                if (sample != null)
                {
                    var sbl = sample["birthLocations"] as JArray;
                    if (sbl != null)
                    {
                        foreach (var l in sbl)
                        {
                            string locName = l["name"]?.ToString();
                            string coords = l["coords"]?.ToString();
                            // Entries without a name are skipped, and a missing coords value is
                            // passed on as an empty string.
                            if (!string.IsNullOrEmpty(locName))
                            {
                                // The returned id is ignored here, because this call only ensures
                                // the location exists.
                                await _dbAdmin.GetOrCreateLocationAsync(locName, coords ?? string.Empty);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.HTML,
                    "Error processing sample birthLocations", "ProcessBirthLocations.Sample");
            }

            try
            {
                // Reads the match tree the same way as the sample tree above, with its own error
                // handling so that a sample failure does not stop it.
                var match = (data.match as JObject)?["linkedTree"] as JObject;
                if (match != null)
                {
                    var mbl = match["birthLocations"] as JArray;
                    if (mbl != null)
                    {
                        foreach (var l in mbl)
                        {
                            string locName = l["name"]?.ToString();
                            string coords = l["coords"]?.ToString();
                            if (!string.IsNullOrEmpty(locName))
                            {
                                await _dbAdmin.GetOrCreateLocationAsync(locName, coords ?? string.Empty);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.HTML,
                    "Error processing match birthLocations", "ProcessBirthLocations.Match");
            }

            try
            {
                // Re-reads the match linkedTree inside its own try, so shared locations are still
                // processed even if the previous match loop threw partway through.
                var matchInfo = (data.match as JObject)?["linkedTree"] as JObject;
                if (matchInfo != null)
                {
                    var sharedBL = matchInfo["sharedBirthLocations"] as JArray;
                    if (sharedBL != null)
                    {
                        foreach (var sbl in sharedBL)
                        {
                            string locName = sbl["name"]?.ToString();
                            string coords = sbl["coords"]?.ToString();
                            if (!string.IsNullOrEmpty(locName))
                            {
                                int locId = await _dbAdmin.GetOrCreateLocationAsync(locName, coords ?? string.Empty);

                                // A location id of zero means no usable location came back, so no
                                // shared row is written for that entry.
                                if (locId != 0)
                                {
                                    string samplePeople = string.Empty;
                                    string matchPeople = string.Empty;

                                    var people = sbl["people"];
                                    var sPeople = people?["sample"] as JArray;
                                    if (sPeople != null)
                                    {
                                        var list = new List<string>();
                                        foreach (var p in sPeople)
                                        {
                                            list.Add(p.ToString());
                                        }
                                        // Person tokens are joined with commas, so a sample array
                                        // of two tokens "a" and "b" becomes "a,b". An absent array
                                        // leaves the empty string.
                                        samplePeople = string.Join(",", list);
                                    }
                                    var mPeople = people?["match"] as JArray;
                                    if (mPeople != null)
                                    {
                                        var list = new List<string>();
                                        foreach (var p in mPeople)
                                        {
                                            list.Add(p.ToString());
                                        }
                                        matchPeople = string.Join(",", list);
                                    }

                                    int? personCount = null;
                                    var pc = sbl["personCount"];
                                    // personCount stays null when the key is missing or holds an
                                    // explicit JSON null. A value that cannot convert to int
                                    // throws, which ends the rest of this shared loop through the
                                    // catch below.
                                    if (pc != null && pc.Type != JTokenType.Null)
                                    {
                                        personCount = (int)pc;
                                    }

                                    var shared = new DatabaseCore.Ancestry_SharedBirthLocations
                                    {
                                        testGuid = testGuid,
                                        matchGuid = matchGuid,
                                        locationId = locId,
                                        samplePeople = samplePeople,
                                        matchPeople = matchPeople,
                                        personCount = personCount
                                    };

                                    // One shared row is added per named shared-location entry that
                                    // resolved to a non-zero id.
                                    await _dbAdmin.AddSharedBirthLocationAsync(shared);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The operation tag in each log call identifies which of the three sections
                // failed.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.HTML,
                    "Error processing shared birthLocations", "ProcessBirthLocations.Shared");
            }
        }
    }
}
