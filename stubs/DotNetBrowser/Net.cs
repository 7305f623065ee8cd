// A plain stand-in for the DotNetBrowser engine: no rendering, no network.
// INetwork: a profile's network and its events. The stand-in sends no request, so the program never
// sees these events; a test hands the program made-up responses the way the engine reports them
// through OfflineNetwork's hooks (SimulateResponse, RaiseResponseBytesReceived, RaiseRequestCompleted).
using DotNetBrowser.Handlers;
using DotNetBrowser.Net.Events;
using DotNetBrowser.Net.Handlers;

namespace DotNetBrowser.Net
{
    public sealed class UrlRequest
    {
        internal UrlRequest(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }

    public sealed class HttpHeader
    {
        public HttpHeader(string name, params string[] values)
        {
            Name = name;
            Values = values ?? Array.Empty<string>();
        }

        public string Name { get; }
        public IEnumerable<string> Values { get; }
    }

    public readonly struct MimeType
    {
        internal MimeType(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    /// <summary>A profile's HTTP cache.</summary>
    public interface IHttpCache
    {
        Task Clear();
    }

    internal sealed class OfflineHttpCache : IHttpCache
    {
        /// <summary>Nothing is ever fetched, so there is nothing cached to drop.</summary>
        public Task Clear()
        {
            return Task.CompletedTask;
        }
    }

    public interface INetwork
    {
        /// <summary>Asked for each response's headers before its body arrives; null lets them through.</summary>
        IHandler<ReceiveHeadersParameters, ReceiveHeadersResponse> ReceiveHeadersHandler { get; set; }

        /// <summary>A chunk of a response body arrived.</summary>
        event EventHandler<ResponseBytesReceivedEventArgs> ResponseBytesReceived;

        /// <summary>A request ended (its body, if any, has arrived).</summary>
        event EventHandler<RequestCompletedEventArgs> RequestCompleted;
    }

    /// <summary>
    /// The stand-in's network. Events are raised only by the test hooks below, synchronously on the
    /// caller's thread.
    /// </summary>
    public sealed class OfflineNetwork : INetwork
    {
        internal OfflineNetwork()
        {
        }

        public IHandler<ReceiveHeadersParameters, ReceiveHeadersResponse> ReceiveHeadersHandler { get; set; }

        public event EventHandler<ResponseBytesReceivedEventArgs> ResponseBytesReceived;
        public event EventHandler<RequestCompletedEventArgs> RequestCompleted;

        /// <summary>
        /// Test hook: one whole response as the engine reports it: the headers go through
        /// ReceiveHeadersHandler (if set), the body arrives as one chunk (none when empty), then the
        /// request completes with <paramref name="responseCode"/>.
        /// </summary>
        public void SimulateResponse(string url, int responseCode, string mimeType, byte[] body,
            IEnumerable<HttpHeader> headers = null)
        {
            var handler = ReceiveHeadersHandler;
            if (handler != null)
                handler.Handle(new ReceiveHeadersParameters(new UrlRequest(url),
                    (headers ?? Enumerable.Empty<HttpHeader>()).ToList()));
            if (body != null && body.Length > 0)
                RaiseResponseBytesReceived(url, mimeType, body);
            RaiseRequestCompleted(url, responseCode);
        }

        /// <summary>Test hook: one chunk of a response body for <paramref name="url"/>.</summary>
        public void RaiseResponseBytesReceived(string url, string mimeType, byte[] data)
        {
            ResponseBytesReceived?.Invoke(this,
                new ResponseBytesReceivedEventArgs(new UrlRequest(url), new MimeType(mimeType), data));
        }

        /// <summary>Test hook: the request for <paramref name="url"/> ended with <paramref name="responseCode"/>.</summary>
        public void RaiseRequestCompleted(string url, int responseCode)
        {
            RequestCompleted?.Invoke(this, new RequestCompletedEventArgs(new UrlRequest(url), responseCode));
        }
    }
}
