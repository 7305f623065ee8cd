// Stand-in for the legacy sign-in client library (namespace DGC), which can't be had here: its
// account check always refuses ("Unknown": no answer from the service), so no start, setting or
// test gets a paid level through it. GetHttp is the plain web request the gatherers use.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DGC
{
    public class DGHelper
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>The account's level for the legacy sign-in; this stand-in never gets an answer.</summary>
        public string CheckStatus(string userName, string password) => "Unknown";

        /// <summary>
        /// Sends one request to <paramref name="url"/> and returns the body of the reply. A reply
        /// with an error status throws HttpRequestException, as does a site that cannot be reached.
        /// </summary>
        public static async Task<string> GetHttp(string url, HttpMethod method, CancellationToken token)
        {
            using var request = new HttpRequestMessage(method, url);
            using var response = await Http.SendAsync(request, token);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(token);
        }
    }
}
