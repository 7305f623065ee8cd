using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DGC
{
    /// <summary>Plain web helpers shared by the gatherers.</summary>
    public class DGHelper
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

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
