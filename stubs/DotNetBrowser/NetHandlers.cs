// A plain stand-in for the DotNetBrowser engine: no rendering, no network.
// The headers handler's question (a response's URL and headers) and answer (the headers it keeps).
namespace DotNetBrowser.Net.Handlers
{
    public sealed class ReceiveHeadersParameters
    {
        internal ReceiveHeadersParameters(UrlRequest urlRequest, IReadOnlyList<HttpHeader> headers)
        {
            UrlRequest = urlRequest;
            Headers = headers;
        }

        public UrlRequest UrlRequest { get; }
        public IEnumerable<HttpHeader> Headers { get; }
    }

    public sealed class ReceiveHeadersResponse
    {
        private ReceiveHeadersResponse(IReadOnlyList<HttpHeader> headers)
        {
            Headers = headers;
        }

        /// <summary>The headers the response carries on with.</summary>
        internal IReadOnlyList<HttpHeader> Headers { get; }

        public static ReceiveHeadersResponse OverrideHeaders(IEnumerable<HttpHeader> headers)
        {
            return new ReceiveHeadersResponse((headers ?? Enumerable.Empty<HttpHeader>()).ToList());
        }
    }
}
