/*
 * Queries the public WikiTree API by posting form-encoded requests and turns the JSON replies into
 * WikiTreePerson objects. Both calls share one static HttpClient and one field list, and both
 * report failure by returning an empty list or null rather than throwing.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DNAParse.WikiTreeIntegration
{
    public class WikiTreeApi
    {
        private static readonly HttpClient _http = new HttpClient();
        private const string BaseUrl = "https://api.wikitree.com/api.php";

        /// <summary>
        /// Returns the ancestors the API lists for the profile up to depth generations. A
        /// non-success status, bad JSON or any exception, including cancellation through ct, yields
        /// whatever was collected so far, which is an empty list unless parsing failed partway.
        /// </summary>
        public async Task<List<WikiTreePerson>> GetAncestorsAsync(string wikiTreeId, int depth = 10, CancellationToken ct = default)
        {
            var results = new List<WikiTreePerson>();

            try
            {
                var request = new FormUrlEncodedContent(new[]
                {
            new KeyValuePair<string, string>("action", "getAncestors"),
            new KeyValuePair<string, string>("key", wikiTreeId),
            new KeyValuePair<string, string>("depth", depth.ToString()),
            new KeyValuePair<string, string>("fields", "Id,Name,FirstName,LastNameAtBirth,BirthDate,DeathDate,Gender,Father,Mother")
        });

                var response = await _http.PostAsync(BaseUrl, request, ct);
                if (!response.IsSuccessStatusCode)
                    return results;

                var content = await response.Content.ReadAsStringAsync();
                // The reply is expected to be a JSON array whose first object holds the ancestors.
                var json = JArray.Parse(content);

                // Response is an array with one object
                if (json.Count > 0 && json[0] is JObject obj)
                {
                    var ancestorsToken = obj["ancestors"];
                    // Ancestors may arrive as an array or as an object whose property values are
                    // the people; both shapes are read, and any other shape gives an empty list.
                    if (ancestorsToken is JArray ancestors)
                    {
                        foreach (var token in ancestors)
                        {
                            results.Add(ParsePerson(token));
                        }
                    }
                    else if (ancestorsToken is JObject ancestorsObj)
                    {
                        foreach (var property in ancestorsObj.Properties())
                        {
                            results.Add(ParsePerson(property.Value));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail — not every WikiTree ID will be valid
            }

            return results;
        }

        /// <summary>
        /// Fetches one profile; null means a failed status, a reply without a person object, or any
        /// exception.
        /// </summary>
        public async Task<WikiTreePerson?> GetPersonAsync(string wikiTreeId, CancellationToken ct = default)
        {
            try
            {
                var request = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("action", "getPerson"),
                    new KeyValuePair<string, string>("key", wikiTreeId),
                    new KeyValuePair<string, string>("fields", "Id,Name,FirstName,LastNameAtBirth,BirthDate,DeathDate,Gender,Father,Mother")
                });

                var response = await _http.PostAsync(BaseUrl, request, ct);
                if (!response.IsSuccessStatusCode)
                    return null;

                var content = await response.Content.ReadAsStringAsync();
                var json = JArray.Parse(content);

                if (json.Count > 0 && json[0] is JObject obj && obj["person"] is JObject personObj)
                {
                    return ParsePerson(personObj);
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Any missing field becomes an empty string; Father and Mother are kept as the text of
        /// whatever the token holds.
        /// </summary>
        private static WikiTreePerson ParsePerson(JToken token)
        {
            return new WikiTreePerson
            {
                Id = token["Id"]?.ToString() ?? string.Empty,
                Name = token["Name"]?.ToString() ?? string.Empty,
                FirstName = token["FirstName"]?.ToString() ?? string.Empty,
                LastNameAtBirth = token["LastNameAtBirth"]?.ToString() ?? string.Empty,
                BirthDate = token["BirthDate"]?.ToString() ?? string.Empty,
                DeathDate = token["DeathDate"]?.ToString() ?? string.Empty,
                Gender = token["Gender"]?.ToString() ?? string.Empty,
                FatherId = token["Father"]?.ToString() ?? string.Empty,
                MotherId = token["Mother"]?.ToString() ?? string.Empty
            };
        }
    }
}
