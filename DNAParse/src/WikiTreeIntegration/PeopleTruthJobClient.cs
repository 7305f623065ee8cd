/*
 * Runs each PeopleTruth request as an asynchronous HTTP job. Every public method goes through
 * RunJobAsync, which gets a jobId from SubmitAsync and then polls "jobs/{id}" once per poll
 * interval until the status is "done" or "error", or the timeout passes. SubmitAsync sends the
 * payload inline, or uploads it first through a presigned URL when its UTF-8 size is over the
 * limit. Results and uploads go through a second HttpClient that has no base address and no API
 * key header. Both clients belong to the instance and are released in Dispose.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DNAParse.WikiTreeIntegration
{
    /// <summary>
    /// Drives the PeopleTruth asynchronous job API. It submits a job and receives a jobId,
    /// polls the job until it is done, then fetches the full result body from resultUrl.
    /// Large payloads are uploaded separately, and the job is submitted with only their key.
    /// </summary>
    public sealed class PeopleTruthJobClient : IPeopleTruthTransport, IDisposable
    {
        // Payloads above this are uploaded separately instead of being sent inline.
        private const int InlinePayloadLimit = 200_000;

        /// <summary>
        /// Used only for job API calls: it carries the base address, the x-api-key header and a 60
        /// second timeout.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Used for the absolute upload and result URLs. It has a 10 minute timeout for large
        /// bodies and no API key header, so the key is not sent to those URLs.
        /// </summary>
        private readonly HttpClient _s3;
        private readonly TimeSpan _pollInterval;
        private readonly TimeSpan _jobTimeout;

        public PeopleTruthJobClient(string apiBaseUrl,
                                    string apiKey,
                                    TimeSpan? pollInterval = null,
                                    TimeSpan? jobTimeout = null)
        {
            _http = new HttpClient
            {
                BaseAddress = new Uri(apiBaseUrl.TrimEnd('/') + "/"),
            };
            _http.DefaultRequestHeaders.Add("x-api-key", apiKey);
            _http.Timeout = TimeSpan.FromSeconds(60);
            _s3 = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // The defaults are a 5 second interval and a 3 hour timeout, which allow about 2160
            // polls.
            _pollInterval = pollInterval ?? TimeSpan.FromSeconds(5);
            _jobTimeout   = jobTimeout   ?? TimeSpan.FromHours(3);
        }

        /// <summary>Liveness probe (runs as a job too).</summary>
        public Task<HealthResponse> HealthAsync()
            => RunJobAsync<HealthResponse>("health", null);

        /// <summary>Co-match batch.</summary>
        public Task<MatchResponse> MatchAsync(MatchRequest request)
            => RunJobAsync<MatchResponse>("match", request);

        /// <summary>Clustering.</summary>
        public Task<ClusterResponse> ClusterAsync(ClusterRequest request)
            => RunJobAsync<ClusterResponse>("cluster", request);

        /// <summary>Genealogical-connection paths.</summary>
        public Task<ConnectResponse> ConnectAsync(ConnectRequest request)
            => RunJobAsync<ConnectResponse>("connect", request);

        /// <summary>
        /// A status other than "done" or "error", or a missing one, keeps the loop polling. The
        /// deadline is checked before each delay, so the last poll can start up to one interval
        /// after the deadline.
        /// </summary>
        private async Task<T> RunJobAsync<T>(string kind, object payload)
        {
            var jobId = await SubmitAsync(kind, payload).ConfigureAwait(false);

            var deadline = DateTime.UtcNow + _jobTimeout;
            while (true)
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException(
                        $"PeopleTruth job {jobId} ({kind}) did not finish within {_jobTimeout}.");

                // The delay comes first, so a job is never polled right after it is submitted.
                await Task.Delay(_pollInterval).ConfigureAwait(false);

                var info = JObject.Parse(
                    await GetStringAsync("jobs/" + jobId).ConfigureAwait(false));
                string status = (string)info["status"];
                if (status == "done")
                {
                    string resultUrl = (string)info["resultUrl"]
                        ?? throw new InvalidOperationException("job " + jobId + " done but no resultUrl");
                    // HttpClient.GetStringAsync throws on a non-success status, so a failed
                    // download surfaces as an HttpRequestException.
                    var s3Body = await _s3.GetStringAsync(resultUrl).ConfigureAwait(false);
                    // A body of JSON null deserializes to null and is reported as an empty result.
                    return JsonConvert.DeserializeObject<T>(s3Body)
                        ?? throw new InvalidOperationException("job " + jobId + ": empty result");
                }
                if (status == "error")
                    throw new InvalidOperationException(
                        "PeopleTruth job " + jobId + " (" + kind + ") failed: "
                        + ((string)info["error"] ?? "unknown error"));
            }
        }

        private async Task<string> SubmitAsync(string kind, object payload)
        {
            // Null properties are left out of the serialized payload. A null payload sends only
            // the kind.
            string inline = payload == null
                ? null
                : JsonConvert.SerializeObject(payload, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                });

            string presignBody;
            // The limit is compared with the UTF-8 byte count, not the character count, so
            // multibyte text can go over it with fewer characters. A payload of exactly 200,000
            // bytes is still sent inline.
            if (inline != null &&
                System.Text.Encoding.UTF8.GetByteCount(inline) > InlinePayloadLimit)
            {
                // Big payload: presign, PUT the JSON to the upload URL, submit keeping only the key.
                presignBody = await PostStringAsync("jobs",
                    JsonConvert.SerializeObject(new { kind, size = inline.Length }))
                    .ConfigureAwait(false);
                var presign = JObject.Parse(presignBody);
                string uploadUrl = (string)presign["uploadUrl"]
                    ?? throw new InvalidOperationException("job API returned no uploadUrl");
                var put = await _s3.PutAsync(uploadUrl, new StringContent(
                    inline, System.Text.Encoding.UTF8, "application/json")).ConfigureAwait(false);
                // Throws before the job is submitted, so no job is created that refers to a
                // payload that was never uploaded.
                put.EnsureSuccessStatusCode();
                // The second POST creates the job, and its response is where the jobId is read.
                presignBody = await PostStringAsync("jobs",
                    JsonConvert.SerializeObject(new
                    {
                        kind,
                        payloadKey = (string)presign["payloadKey"],
                    })).ConfigureAwait(false);
            }
            else
            {
                // The serialized payload is spliced in as raw JSON, so it arrives as a nested
                // object and not as an escaped string.
                presignBody = await PostStringAsync("jobs",
                    inline == null
                        ? JsonConvert.SerializeObject(new { kind })
                        : "{\"kind\":\"" + kind + "\",\"payload\":" + inline + "}")
                    .ConfigureAwait(false);
            }

            // Both branches end here with the body of the final submit POST.
            return (string)JObject.Parse(presignBody)["jobId"]
                ?? throw new InvalidOperationException("job API returned no jobId");
        }

        /// <summary>
        /// The body is read before the status is checked so an error message can include it along
        /// with the numeric status code.
        /// </summary>
        private async Task<string> GetStringAsync(string path)
        {
            var resp = await _http.GetAsync(path).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"PeopleTruth job API {path}: {(int)resp.StatusCode} {body}");
            return body;
        }

        /// <summary>
        /// Follows the same rules as GetStringAsync, but sends the JSON with a UTF-8
        /// "application/json" content type.
        /// </summary>
        private async Task<string> PostStringAsync(string path, string json)
        {
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            var resp = await _http.PostAsync(path, content).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"PeopleTruth job API {path}: {(int)resp.StatusCode} {body}");
            return body;
        }

        /// <summary>
        /// Releases both clients. The instance cannot make requests afterwards.
        /// </summary>
        public void Dispose()
        {
            _http.Dispose();
            _s3.Dispose();
        }
    }
}
