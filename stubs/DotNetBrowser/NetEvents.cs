// A plain stand-in for the DotNetBrowser engine: no rendering, no network.
// Network events: a chunk of a response body, and the end of a request (raised only by
// OfflineNetwork's test hooks).
namespace DotNetBrowser.Net.Events
{
    public sealed class ResponseBytesReceivedEventArgs : EventArgs
    {
        internal ResponseBytesReceivedEventArgs(UrlRequest urlRequest, MimeType mimeType, byte[] data)
        {
            UrlRequest = urlRequest;
            MimeType = mimeType;
            Data = data;
        }

        public UrlRequest UrlRequest { get; }
        public MimeType MimeType { get; }
        public byte[] Data { get; }
    }

    public sealed class RequestCompletedEventArgs : EventArgs
    {
        internal RequestCompletedEventArgs(UrlRequest urlRequest, int responseCode)
        {
            UrlRequest = urlRequest;
            ResponseCode = responseCode;
        }

        public UrlRequest UrlRequest { get; }

        /// <summary>The HTTP status code of the response.</summary>
        public int ResponseCode { get; }
    }
}
