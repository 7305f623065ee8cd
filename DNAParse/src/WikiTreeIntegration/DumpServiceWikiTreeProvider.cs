using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DNAParse.WikiTreeIntegration
{
    /// <summary>
    /// A WikiTree dump service: a self-hosted one at a configured address (with an optional API
    /// key), or the hosted one, which takes the signed-in user's login token. It answers the
    /// batch calls in one request each. A service that cannot be reached, or answers with an
    /// error status, throws <see cref="WikiTreeServiceUnavailableException"/>.
    /// </summary>
    public class DumpServiceWikiTreeProvider : IWikiTreeProvider
    {
        private static readonly HttpClient _http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(15),
        })
        {
            // Batches of a few hundred persons are answered in one response.
            Timeout = TimeSpan.FromMinutes(5),
        };

        private readonly string _apiKey;
        private readonly Func<string> _loginToken;

        public string BaseUrl { get; }

        /// <summary>True for the hosted service, which is reached with the login token.</summary>
        public bool IsHosted => _loginToken != null;

        public bool SupportsBatch => true;

        public DumpServiceWikiTreeProvider(string baseUrl, string apiKey)
        {
            BaseUrl = (baseUrl ?? string.Empty).TrimEnd('/') + "/";
            _apiKey = apiKey;
        }

        private DumpServiceWikiTreeProvider(string baseUrl, Func<string> loginToken) : this(baseUrl, (string)null)
        {
            _loginToken = loginToken;
        }

        /// <summary>The hosted service at <paramref name="baseUrl"/>, signed in with <paramref name="loginToken"/> on each call.</summary>
        public static DumpServiceWikiTreeProvider Hosted(string baseUrl, Func<string> loginToken)
            => new DumpServiceWikiTreeProvider(baseUrl, loginToken ?? throw new ArgumentNullException(nameof(loginToken)));

        public async Task<List<WikiTreePerson>> GetAncestorsAsync(string wikiTreeId, int depth, CancellationToken ct)
        {
            var body = await SendAsync<PersonList>(HttpMethod.Get,
                "ancestors?key=" + Uri.EscapeDataString(wikiTreeId ?? string.Empty) + "&depth=" + depth, null, ct).ConfigureAwait(false);
            return body?.Ancestors ?? new List<WikiTreePerson>();
        }

        public async Task<List<WikiTreePerson>> SearchPersonAsync(WikiTreeSearchCriteria criteria, int limit, CancellationToken ct)
        {
            if (criteria == null) return new List<WikiTreePerson>();
            var body = await SendAsync<PersonList>(HttpMethod.Post, "search", new
            {
                firstName = criteria.FirstName,
                lastName = criteria.LastName,
                birthDate = criteria.BirthDate,
                deathDate = criteria.DeathDate,
                gender = criteria.Gender,
                dateSpread = criteria.DateSpread,
                includeProfilesWithoutDates = criteria.IncludeProfilesWithoutDates,
                allowCenturyTypo = criteria.AllowCenturyTypo,
                limit,
            }, ct).ConfigureAwait(false);
            return body?.Matches ?? new List<WikiTreePerson>();
        }

        public async Task<List<WtMatchResult>> MatchBatchAsync(List<WtPersonQuery> queries, CancellationToken ct)
        {
            var body = await SendAsync<WtMatchResponse>(HttpMethod.Post, "match",
                new MatchRequest { Queries = queries ?? new List<WtPersonQuery>() }, ct).ConfigureAwait(false);
            return body?.Results ?? new List<WtMatchResult>();
        }

        public async Task<WtClusterResponse> ClusterAsync(WtClusterRequest request, CancellationToken ct)
            => await SendAsync<WtClusterResponse>(HttpMethod.Post, "cluster", request, ct).ConfigureAwait(false)
               ?? new WtClusterResponse();

        public async Task<WtConnectResponse> ConnectAsync(List<string> handles, int depth, CancellationToken ct)
            => await SendAsync<WtConnectResponse>(HttpMethod.Post, "connect",
                   new ConnectRequest { Handles = handles ?? new List<string>(), Depth = depth }, ct).ConfigureAwait(false)
               ?? new WtConnectResponse();

        private async Task<T> SendAsync<T>(HttpMethod method, string path, object payload, CancellationToken ct)
        {
            using var request = new HttpRequestMessage(method, BaseUrl + path);
            if (payload != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            if (IsHosted)
            {
                string token = _loginToken();
                if (string.IsNullOrEmpty(token))
                    throw new WikiTreeServiceUnavailableException(BaseUrl, "not signed in");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            else if (!string.IsNullOrEmpty(_apiKey))
            {
                request.Headers.Add("x-api-key", _apiKey);
            }

            HttpResponseMessage response;
            string json;
            try
            {
                response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
            {
                // Refused, unresolvable, or timed out.
                throw new WikiTreeServiceUnavailableException(BaseUrl, ex.Message, ex);
            }

            using (response)
            {
                if (!response.IsSuccessStatusCode)
                    throw new WikiTreeServiceUnavailableException(BaseUrl,
                        "HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase);
            }
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>The ancestors or search answer: profiles under "ancestors" or "matches".</summary>
        private class PersonList
        {
            public List<WikiTreePerson> Ancestors { get; set; }
            public List<WikiTreePerson> Matches { get; set; }
        }
    }
}
