/*
 * Copies birthplace data from a dynamic match payload into the database through _dbAdmin. Entries
 * in linkedTree.birthLocations of the sample and of the match only ensure that location rows
 * exist. Entries in the match's linkedTree.sharedBirthLocations also produce a shared-location row
 * tied to testGuid and matchGuid. The three passes run in order, each in its own try block, so an
 * exception is logged and the next pass still runs. Rows written before a failure stay in place,
 * and no exception leaves the method.
 */
using System;
using System.Collections.Generic;
using DotNetBrowser.Browser;
using DotNetBrowser.Engine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using CsvHelper;
using System.Reactive;
using System.ComponentModel.DataAnnotations;
using AlnoTro.Logging;
using System.Security.Cryptography;
using Newtonsoft.Json.Converters;
using System.Threading.Tasks;
using static AlnoTro.Logging.AppInsightsLogger;
using System.Text.RegularExpressions;
using DatabaseCore;
using static System.DateTimeOffset;

namespace DNAParse.Gather;

public partial class AncestryProcessor : IBrowserProcessor
{
    private async Task ProcessBirthLocations(dynamic data, string testGuid, string matchGuid)
    {
        // Process sample birthLocations
        try
        {
            // If sample is not a JObject, the cast yields null and the null-conditional skips this
            // whole pass.
            var sampleData = data.sample as JObject;
            var sampleLinkedTree = sampleData?["linkedTree"] as JObject;

            if (sampleLinkedTree != null)
            {
                var sampleArray = sampleLinkedTree["birthLocations"];
                // A birthLocations value that is missing or is not an array is skipped without
                // error.
                if (sampleArray is JArray sampleArr)
                {
                    foreach (var item in sampleArr)
                    {
                        var name = item["name"]?.ToString();
                        var coords = item["coords"]?.ToString();

                        // Entries with a missing or empty name are skipped, while a name without
                        // coords still creates a location with an empty coords string.
                        if (!string.IsNullOrEmpty(name))
                        {
                            // The returned id is discarded because this pass only needs the
                            // location to exist.
                            await _dbAdmin.GetOrCreateLocationAsync(name, coords ?? string.Empty);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed so that the match pass below still runs.
            AppInsightsLogger.LogError(ex,
                AppInsightsLogger.ServiceArea.BrowserProcessor,
                "Error processing sample birthLocations",
                "ProcessBirthLocations.Sample");
        }

        // Process match birthLocations
        try
        {
            var matchData = data.match as JObject;
            var matchLinkedTree = matchData?["linkedTree"] as JObject;

            if (matchLinkedTree != null)
            {
                var matchArray = matchLinkedTree["birthLocations"];
                if (matchArray is JArray matchArr)
                {
                    foreach (var item in matchArr)
                    {
                        var name = item["name"]?.ToString();
                        var coords = item["coords"]?.ToString();

                        if (!string.IsNullOrEmpty(name))
                        {
                            await _dbAdmin.GetOrCreateLocationAsync(name, coords ?? string.Empty);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex,
                AppInsightsLogger.ServiceArea.BrowserProcessor,
                "Error processing match birthLocations",
                "ProcessBirthLocations.Match");
        }

        // Process shared birthLocations
        try
        {
            // The match object is read again because the previous pass's variables are scoped to
            // its own try block.
            var matchData = data.match as JObject;
            var matchLinkedTree = matchData?["linkedTree"] as JObject;

            if (matchLinkedTree != null)
            {
                // Shared locations are read only from the match's linkedTree, never from the
                // sample's.
                var sharedArray = matchLinkedTree["sharedBirthLocations"];
                if (sharedArray is JArray sharedArr)
                {
                    foreach (var item in sharedArr)
                    {
                        var name = item["name"]?.ToString();
                        var coords = item["coords"]?.ToString();

                        if (!string.IsNullOrEmpty(name))
                        {
                            var locationId = await _dbAdmin.GetOrCreateLocationAsync(name, coords ?? string.Empty);

                            // When the returned id is 0, no shared row is written for this entry.
                            if (locationId != 0)
                            {
                                var samplePeople = string.Empty;
                                var matchPeople = string.Empty;
                                var peopleData = item["people"];
                                
                                // Each person token is turned into text and joined with commas, so
                                // ["a","b"] becomes "a,b". A missing or non-array list leaves an
                                // empty string.
                                if (peopleData?["sample"] is JArray sampleArr)
                                {
                                    var sampleList = new List<string>();
                                    foreach (var person in sampleArr)
                                    {
                                        sampleList.Add(person.ToString());
                                    }
                                    samplePeople = string.Join(",", sampleList);
                                }
                                
                                if (peopleData?["match"] is JArray matchArr)
                                {
                                    var matchList = new List<string>();
                                    foreach (var person in matchArr)
                                    {
                                        matchList.Add(person.ToString());
                                    }
                                    matchPeople = string.Join(",", matchList);
                                }

                                // personCount stays null when the token is absent or JSON null. A
                                // value that cannot cast to int throws, which ends the shared pass
                                // and skips the remaining entries.
                                int? personCount = null;
                                var personCountToken = item["personCount"];
                                if (personCountToken != null && personCountToken.Type != JTokenType.Null)
                                {
                                    personCount = (int)personCountToken;
                                }

                                var sharedBirthLocation = new Ancestry_SharedBirthLocations
                                {
                                    testGuid = testGuid,
                                    matchGuid = matchGuid,
                                    locationId = locationId,
                                    samplePeople = samplePeople,
                                    matchPeople = matchPeople,
                                    personCount = personCount
                                };

                                // Each qualifying entry adds one row, and this method does no
                                // duplicate check before adding it.
                                await _dbAdmin.AddSharedBirthLocationAsync(sharedBirthLocation);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // This is the last pass, so logging here is the final handling of any shared-location
            // failure.
            AppInsightsLogger.LogError(ex,
                AppInsightsLogger.ServiceArea.BrowserProcessor,
                "Error processing shared birthLocations",
                "ProcessBirthLocations.Shared");
        }
    }
}
