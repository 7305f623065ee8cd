/*
 * Wraps the WikiTree web API to fetch a person, their ancestors or their descendants, and to
 * search profiles, turning each JSON profile into a WikiTreePerson through one shared parser.
 * Every request first awaits WikiTreeRateLimiter.ConsumeAsync and then goes through a single
 * static HttpClient. SearchPersonAsync drives up to four DoSearchAsync calls, loosening the given
 * name and then the dates. Each of those calls appends a WikiTreeSearchDiagnostic to
 * LastSearchDiagnostics, which is replaced at the start of every search, and logs it. Failures
 * other than the rethrown daily cap exception are absorbed: the fetch methods return an empty or
 * partial list or null, and a search attempt counts as zero matches.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse.WikiTreeIntegration
{
    /// <summary>
    /// Flat profile record filled by ParsePerson; every string defaults to empty so the display
    /// properties and callers can read them without null checks.
    /// </summary>
    public class WikiTreePerson
    {
        public string DisplayName
        {
            get
            {
                // Uses the given name and birth surname when either is present; with only one,
                // Trim removes the joining space, so FirstName "Anna" with an empty
                // LastNameAtBirth gives "Anna". Falls back to Name only when both are empty.
                if (!string.IsNullOrEmpty(FirstName) || !string.IsNullOrEmpty(LastNameAtBirth))
                {
                    return (FirstName + " " + LastNameAtBirth).Trim();
                }
                return Name;
            }
        }
        public string DisplayYears
        {
            get
            {
                // Years come from ExtractYear, which yields null for missing or all-zero dates;
                // e.g. BirthDate "1850-03-00" with DeathDate "0000-00-00" gives "b. 1850", and two
                // known years give "1850 - 1912".
                var birth = ExtractYear(BirthDate);
                var death = ExtractYear(DeathDate);

                if (!string.IsNullOrEmpty(birth) && !string.IsNullOrEmpty(death))
                    return birth + " - " + death;
                if (!string.IsNullOrEmpty(birth))
                    return "b. " + birth;
                if (!string.IsNullOrEmpty(death))
                    return "d. " + death;
                
                // Empty string, not null, when neither year is known.
                return "";
            }
        }

        /// <summary>
        /// Returns the text before the first hyphen as the year without checking that it is
        /// numeric, so "1850-00-00" gives "1850" and a bare "1850" also gives "1850"; a zero year
        /// part is treated as unknown.
        /// </summary>
        private static string ExtractYear(string date)
        {
            // Filters the all-zero placeholder before splitting; a partial "0000-05-12" is caught
            // by the check on the first part below.
            if (string.IsNullOrEmpty(date) || date == "0000-00-00")
                return null;
            
            var parts = date.Split('-');
            if (parts.Length > 0 && parts[0] != "0000")
                return parts[0];
                
            return null;
        }

        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastNameAtBirth { get; set; } = string.Empty;
        public string BirthDate { get; set; } = string.Empty;
        public string DeathDate { get; set; } = string.Empty;
        public string Gender { get; set; } = string.Empty;
        /// <summary>
        /// FatherId and MotherId hold the "Father" and "Mother" fields as text, as requested in
        /// each call's fields list.
        /// </summary>
        public string FatherId { get; set; } = string.Empty;
        public string MotherId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Input to SearchPersonAsync; only non-blank name, gender and date fields become request
    /// parameters, and the three date options are sent only on attempts that include dates.
    /// </summary>
    public class WikiTreeSearchCriteria
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string BirthDate { get; set; }
        public string DeathDate { get; set; }
        public string Gender { get; set; }
        /// <summary>
        /// Years either side of the typed birth/death dates the WikiTree API will consider a match.
        /// Clamped to 1..20 when sent. Default 5.
        /// </summary>
        public int DateSpread { get; set; } = 5;
        /// <summary>
        /// When true, profiles with no recorded birth or death date still match search (dateInclude="neither").
        /// </summary>
        public bool IncludeProfilesWithoutDates { get; set; } = true;
        /// <summary>
        /// Search treats common century typos as a match (centuryTypo=1).
        /// </summary>
        public bool AllowCenturyTypo { get; set; } = true;
    }

    /// <summary>
    /// Diagnostic record of one actual call to the WikiTree searchPerson endpoint.
    /// Captured into <see cref="WikiTreeApi.LastSearchDiagnostics"/> so a "no results" report
    /// can show exactly what filters fired and what the API returned.
    /// </summary>
    public class WikiTreeSearchDiagnostic
    {
        /// <summary>
        /// Parameters as sent, keyed by name, with "fields" left out; values are the unescaped
        /// originals.
        /// </summary>
        public Dictionary<string, string> RequestParams { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// True for attempts that added the date parameters, false for the date-dropping retries.
        /// </summary>
        public bool IncludedDates { get; set; }
        /// <summary>
        /// Null when no response was received, for example when the request timed out or threw.
        /// </summary>
        public int? HttpStatusCode { get; set; }
        /// <summary>The "status" string from the API response.</summary>
        public string ApiStatus { get; set; }
        /// <summary>The "total" field reported by the API (may be null when absent).</summary>
        public int? TotalReportedByApi { get; set; }
        /// <summary>Number of profile entries we actually parsed out of "matches".</summary>
        public int MatchesReturned { get; set; }
        /// <summary>
        /// Response body cut to 800 characters; captured even for non-success status codes.
        /// </summary>
        public string RawResponseSnippet { get; set; }
        /// <summary>
        /// Set for HTTP failures, caught exceptions and the daily cap; null on a normal response
        /// even when it has no matches.
        /// </summary>
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// The only per-instance state is LastSearchDiagnostics; a new list is assigned for each
    /// search, so a caller holding the old reference keeps the earlier trail.
    /// </summary>
    public class WikiTreeApi
    {
        // One HttpClient shared by all instances; HttpClient is thread-safe.
        private static readonly HttpClient _http = CreateHttpClient();
        private const string BaseUrl = "https://api.wikitree.com/api.php";

        private static HttpClient CreateHttpClient()
        {
            // A request that exceeds the 30-second timeout throws, and each caller below turns
            // that into an empty result or a recorded error.
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("AlnoTro/4.x (+https://www.alnotro.com)");
            return c;
        }

        /// <summary>
        /// Posts a getAncestors form request and parses the "ancestors" member of the first array
        /// element; the list is empty on a non-success status or when the body lacks that shape.
        /// </summary>
        public async Task<List<WikiTreePerson>> GetAncestorsAsync(string wikiTreeId, int depth = 10, System.Threading.CancellationToken ct = default)
        {
            var results = new List<WikiTreePerson>();
            try
            {
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("action", "getAncestors"),
                    new KeyValuePair<string, string>("key", wikiTreeId),
                    new KeyValuePair<string, string>("depth", depth.ToString()),
                    new KeyValuePair<string, string>("fields", "Id,Name,FirstName,LastNameAtBirth,BirthDate,DeathDate,Gender,Father,Mother")
                });

                // The limiter is awaited before each request, and any exception it raises is
                // absorbed by the catch below like other failures.
                await WikiTreeRateLimiter.ConsumeAsync(ct);
                var response = await _http.PostAsync(BaseUrl, content, ct);
                if (!response.IsSuccessStatusCode) return results;

                var json = await response.Content.ReadAsStringAsync();
                var arr = JArray.Parse(json);

                // The response is expected as a JSON array whose first element holds the result;
                // an empty array or a non-object first element yields an empty list.
                if (arr.Count > 0 && arr[0] is JObject obj)
                {
                    var ancestorsToken = obj["ancestors"];
                    // The ancestor set may arrive as an array or as an object whose property
                    // values are profiles; both shapes are flattened into the same list, and the
                    // object form's keys are ignored.
                    if (ancestorsToken is JArray ancestorsArr)
                    {
                        foreach (var item in ancestorsArr)
                        {
                            results.Add(ParsePerson(item));
                        }
                    }
                    else if (ancestorsToken is JObject ancestorsObj)
                    {
                        foreach (var prop in ancestorsObj.Properties())
                        {
                            results.Add(ParsePerson(prop.Value));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // An exception midway, such as a non-object entry reaching ParsePerson, leaves the
            // profiles parsed before it in the returned list.
            return results;
        }

        /// <summary>
        /// Same request and parsing path as GetAncestorsAsync, using action getDescendants and the
        /// "descendants" member, with a default depth of 2.
        /// </summary>
        public async Task<List<WikiTreePerson>> GetDescendantsAsync(string wikiTreeId, int depth = 2, System.Threading.CancellationToken ct = default)
        {
            var results = new List<WikiTreePerson>();
            try
            {
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("action", "getDescendants"),
                    new KeyValuePair<string, string>("key", wikiTreeId),
                    new KeyValuePair<string, string>("depth", depth.ToString()),
                    new KeyValuePair<string, string>("fields", "Id,Name,FirstName,LastNameAtBirth,BirthDate,DeathDate,Gender,Father,Mother")
                });

                await WikiTreeRateLimiter.ConsumeAsync(ct);
                var response = await _http.PostAsync(BaseUrl, content, ct);
                if (!response.IsSuccessStatusCode) return results;

                var json = await response.Content.ReadAsStringAsync();
                var arr = JArray.Parse(json);

                if (arr.Count > 0 && arr[0] is JObject obj)
                {
                    var descToken = obj["descendants"];
                    if (descToken is JArray descArr)
                    {
                        foreach (var item in descArr)
                        {
                            results.Add(ParsePerson(item));
                        }
                    }
                    else if (descToken is JObject descObj)
                    {
                        foreach (var prop in descObj.Properties())
                        {
                            results.Add(ParsePerson(prop.Value));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return results;
        }

        /// <summary>
        /// Single-profile lookup; returns null on a non-success status, on a missing or non-object
        /// "person" member, or on any exception, including ones from the limiter.
        /// </summary>
        public async Task<WikiTreePerson> GetPersonAsync(string wikiTreeId, System.Threading.CancellationToken ct = default)
        {
            try
            {
                var content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("action", "getPerson"),
                    new KeyValuePair<string, string>("key", wikiTreeId),
                    new KeyValuePair<string, string>("fields", "Id,Name,FirstName,LastNameAtBirth,BirthDate,DeathDate,Gender,Father,Mother")
                });

                await WikiTreeRateLimiter.ConsumeAsync(ct);
                var response = await _http.PostAsync(BaseUrl, content, ct);
                if (!response.IsSuccessStatusCode) return null;

                var json = await response.Content.ReadAsStringAsync();
                var arr = JArray.Parse(json);

                if (arr.Count > 0 && arr[0] is JObject obj)
                {
                    var personObj = obj["person"] as JObject;
                    if (personObj != null)
                        return ParsePerson(personObj);
                }
            }
            catch { }
            return null;
        }

        /// <summary>Diagnostic trail of every request issued by the most recent
        /// <see cref="SearchPersonAsync"/> call (primary + any retries). Always populated;
        /// callers can surface this in the UI when no results come back so the user knows
        /// exactly what WikiTree was asked.</summary>
        public List<WikiTreeSearchDiagnostic> LastSearchDiagnostics { get; private set; } = new List<WikiTreeSearchDiagnostic>();

        /// <summary>
        /// searchPerson against the WikiTree API, with up to four attempts that stop at the first hit:
        ///   1. Original criteria, dates included.
        ///   2. First given-name token only, dates included.
        ///   3. Original criteria, dates dropped.
        ///   4. First given-name token only, dates dropped.
        /// </summary>
        public async Task<List<WikiTreePerson>> SearchPersonAsync(WikiTreeSearchCriteria criteria, int limit = 10, System.Threading.CancellationToken ct = default)
        {
            // The reset comes before the null check, so a null criteria leaves an empty trail
            // rather than the previous search's.
            LastSearchDiagnostics = new List<WikiTreeSearchDiagnostic>();
            if (criteria == null) return new List<WikiTreePerson>();

            // Decides whether the date-dropping retries make sense; a date made only of whitespace
            // counts as absent, matching how DoSearchAsync skips it.
            var sentDate = !string.IsNullOrWhiteSpace(criteria.BirthDate) ||
                           !string.IsNullOrWhiteSpace(criteria.DeathDate);
            var firstTokenOnly = FirstTokenOf(criteria.FirstName);
            // True only when the trimmed given name has more than one token: "Margaret Ellen"
            // yields "Margaret" and true, while "Mary" or " mary " yields false because the
            // comparison ignores case and outer spaces.
            var multiTokenFirst = !string.IsNullOrEmpty(firstTokenOnly) &&
                                  !string.Equals(firstTokenOnly, criteria.FirstName?.Trim(), StringComparison.OrdinalIgnoreCase);

            // Attempt 1: original query, dates included.
            var results = await DoSearchAsync(criteria, includeDates: true, limit, ct);
            // Worked case: FirstName "Margaret Ellen", BirthDate "1850" and no hits anywhere
            // issues four requests in the order full/dated, token/dated, full/undated,
            // token/undated, leaving four diagnostics.
            if (results.Count > 0)
                return results;

            // Attempt 2: first-name-only when the original was multi-token ("Margaret Ellen").
            if (multiTokenFirst)
            {
                var retry = CloneCriteriaWithFirstName(criteria, firstTokenOnly);
                results = await DoSearchAsync(retry, includeDates: true, limit, ct);
                if (results.Count > 0) return results;
            }

            // Attempt 3: dates dropped.
            if (sentDate)
            {
                // Retries with the original criteria object; only the includeDates flag changes,
                // so the date options are omitted along with the dates.
                results = await DoSearchAsync(criteria, includeDates: false, limit, ct);
                if (results.Count > 0) return results;
            }

            // Attempt 4: names only + first token (both steps).
            if (multiTokenFirst && sentDate)
            {
                var retry = CloneCriteriaWithFirstName(criteria, firstTokenOnly);
                results = await DoSearchAsync(retry, includeDates: false, limit, ct);
            }

            // Returns the last attempt's list, which is empty when every attempt found nothing; a
            // WikiTreeDailyCapException from DoSearchAsync propagates and skips any remaining
            // attempts.
            return results;
        }

        private static string FirstTokenOf(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            // Splits on spaces and tabs only; other whitespace stays inside the token.
            var parts = s.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return string.Empty;
            return parts[0];
        }

        private static WikiTreeSearchCriteria CloneCriteriaWithFirstName(WikiTreeSearchCriteria src, string newFirstName)
        {
            // Copies every criteria property except FirstName; a property added to
            // WikiTreeSearchCriteria must be copied here too, or the name retries will send its
            // default.
            return new WikiTreeSearchCriteria
            {
                FirstName = newFirstName,
                LastName = src.LastName,
                BirthDate = src.BirthDate,
                DeathDate = src.DeathDate,
                Gender = src.Gender,
                DateSpread = src.DateSpread,
                IncludeProfilesWithoutDates = src.IncludeProfilesWithoutDates,
                AllowCenturyTypo = src.AllowCenturyTypo
            };
        }

        /// <summary>
        /// Runs one searchPerson request and records it; the diagnostic is added to
        /// LastSearchDiagnostics before the try, so even attempts that throw appear in the trail.
        /// </summary>
        private async Task<List<WikiTreePerson>> DoSearchAsync(WikiTreeSearchCriteria criteria, bool includeDates, int limit, System.Threading.CancellationToken ct)
        {
            var results = new List<WikiTreePerson>();
            var diag = new WikiTreeSearchDiagnostic { IncludedDates = includeDates };
            LastSearchDiagnostics.Add(diag);
            try
            {
                var p = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("action", "searchPerson"),
                    new KeyValuePair<string, string>("limit", limit.ToString()),
                    new KeyValuePair<string, string>("start", "0"),
                    new KeyValuePair<string, string>("fields", "Id,Name,FirstName,LastNameAtBirth,BirthDate,DeathDate,Gender,Father,Mother")
                };

                // Blank names are left out rather than sent empty; a request with neither name
                // still goes out.
                if (!string.IsNullOrWhiteSpace(criteria.FirstName))
                    p.Add(new KeyValuePair<string, string>("FirstName", criteria.FirstName));
                if (!string.IsNullOrWhiteSpace(criteria.LastName))
                    p.Add(new KeyValuePair<string, string>("LastName", criteria.LastName));

                if (includeDates)
                {
                    var normBirth = NormalizeDate(criteria.BirthDate);
                    if (!string.IsNullOrEmpty(normBirth))
                        p.Add(new KeyValuePair<string, string>("BirthDate", normBirth));

                    var normDeath = NormalizeDate(criteria.DeathDate);
                    if (!string.IsNullOrEmpty(normDeath))
                        p.Add(new KeyValuePair<string, string>("DeathDate", normDeath));

                    // dateSpread is sent only when at least one date survived normalisation and
                    // DateSpread is positive: 0 or a negative value sends none, and 35 sends 20.
                    if (!string.IsNullOrEmpty(normBirth) || !string.IsNullOrEmpty(normDeath))
                    {
                        if (criteria.DateSpread > 0)
                        {
                            var spread = Math.Min(20, Math.Max(1, criteria.DateSpread));
                            p.Add(new KeyValuePair<string, string>("dateSpread", spread.ToString()));
                        }
                    }

                    // These two options go with every dated attempt, even when no birth or death
                    // date was given.
                    if (criteria.IncludeProfilesWithoutDates)
                        p.Add(new KeyValuePair<string, string>("dateInclude", "neither"));
                    if (criteria.AllowCenturyTypo)
                        p.Add(new KeyValuePair<string, string>("centuryTypo", "1"));
                }

                if (!string.IsNullOrWhiteSpace(criteria.Gender))
                    p.Add(new KeyValuePair<string, string>("Gender", criteria.Gender));

                // Capture the params (minus 'fields' — too verbose) for diagnostics.
                foreach (var kv in p)
                {
                    if (!string.Equals(kv.Key, "fields", StringComparison.Ordinal))
                        diag.RequestParams[kv.Key] = kv.Value;
                }

                // Search uses GET with an escaped query string, unlike the form POST of the other
                // calls; "Margaret Ellen" is sent as Margaret%20Ellen.
                var qs = string.Join("&", p.Select(kv =>
                    Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
                var url = "https://api.wikitree.com/api.php?" + qs;

                await WikiTreeRateLimiter.ConsumeAsync(ct);
                var response = await _http.GetAsync(url, ct);
                diag.HttpStatusCode = (int)response.StatusCode;
                // The body is read before the status check so that error responses are kept in the
                // snippet.
                var json = await response.Content.ReadAsStringAsync();
                diag.RawResponseSnippet = json.Length <= 800 ? json : json.Substring(0, 800) + "…(truncated)";

                if (!response.IsSuccessStatusCode)
                {
                    diag.ErrorMessage = "HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    LogDiagnostic(diag);
                    return results;
                }

                // Top-level is an array, first element has "status", "total", "matches"
                var arr = JArray.Parse(json);
                if (arr.Count > 0 && arr[0] is JObject obj)
                {
                    diag.ApiStatus = obj["status"]?.ToString();
                    // A "total" that cannot be converted to an integer throws here and is recorded
                    // through the general catch with no matches.
                    diag.TotalReportedByApi = obj["total"]?.Value<int?>();

                    var matchesTok = obj["matches"] as JArray;
                    if (matchesTok != null)
                    {
                        foreach (var item in matchesTok)
                            results.Add(ParsePerson(item));
                    }
                }
                // Set only on this path, so the error paths leave MatchesReturned at 0.
                diag.MatchesReturned = results.Count;
                LogDiagnostic(diag);
            }
            catch (WikiTreeDailyCapException)
            {
                // Re-throw daily cap exceptions to be handled by the caller
                diag.ErrorMessage = "Daily WikiTree API cap hit.";
                LogDiagnostic(diag);
                // Rethrown so SearchPersonAsync stops at once; the diagnostic is logged first
                // because the throw skips the normal logging path.
                throw;
            }
            catch (Exception ex)
            {
                // Other exceptions, including timeouts and JSON parse errors, are recorded as type
                // and message, and the attempt counts as zero matches so SearchPersonAsync moves
                // on to its next attempt.
                diag.ErrorMessage = ex.GetType().Name + ": " + ex.Message;
                LogDiagnostic(diag);
            }
            return results;
        }

        /// <summary>
        /// Builds one line such as "WikiTree searchPerson: 0 match(es), API total=?, status=?,
        /// HTTP=500, params=action=searchPerson&amp;limit=10..." with unescaped values and an
        /// optional error suffix, then sends it to the application logger; the catch keeps a
        /// logging failure from affecting the search.
        /// </summary>
        private static void LogDiagnostic(WikiTreeSearchDiagnostic diag)
        {
            try
            {
                var paramsStr = string.Join("&", diag.RequestParams.Select(kv => kv.Key + "=" + kv.Value));
                var msg =
                    "WikiTree searchPerson: " + diag.MatchesReturned + " match(es), " +
                    "API total=" + (diag.TotalReportedByApi?.ToString() ?? "?") + ", " +
                    "status=" + (diag.ApiStatus ?? "?") + ", " +
                    "HTTP=" + (diag.HttpStatusCode?.ToString() ?? "?") + ", " +
                    "params=" + paramsStr;
                if (!string.IsNullOrEmpty(diag.ErrorMessage))
                    msg += " | error=" + diag.ErrorMessage;
                AlnoTro.Logging.AppInsightsLogger.LogInfo(
                    AlnoTro.Logging.AppInsightsLogger.ServiceArea.WikiTreeSync,
                    msg,
                    "WikiTreeApi.SearchPerson");
            }
            catch { }
        }

        /// <summary>
        /// Year-only input (YYYY) is sent as YYYY-00-00; anything else is
        /// passed through trimmed.
        /// </summary>
        private static string NormalizeDate(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;
            var trimmed = input.Trim();
            // Four-character integer input is treated as a bare year, so " 1850 " becomes
            // "1850-00-00", while "1850-06" or "c1850" pass through unchanged.
            if (trimmed.Length == 4 && int.TryParse(trimmed, out _))
                return trimmed + "-00-00";
            return trimmed;
        }

        /// <summary>
        /// Reads each field by name and turns missing ones into empty strings; numeric values such
        /// as a Father id are converted with ToString. Throws if the token is not an object, which
        /// each caller's catch absorbs.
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
