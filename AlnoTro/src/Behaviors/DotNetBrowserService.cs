/*
 * Wraps a visible DotNetBrowser browser and a hidden one on the same "AlnoTro" profile, turning
 * engine navigation and network callbacks into IBrowserService events raised on the Avalonia UI
 * thread. The receive-headers handler stores response headers per URL in a shared dictionary, and
 * they are attached to the RequestCompleted event when that URL's request finishes. Response
 * bodies are forwarded one at a time under a semaphore. The constructor bundles every subscription
 * into one disposable, so Dispose detaches them and then disposes the hidden browser.
 */
using System.Collections.Concurrent;
using Avalonia.Threading;
using AlnoTro.Logging;
using AlnoTro.Services;
using DNAParse.Gather;
using DotNetBrowser.Browser;
using DotNetBrowser.Engine;
using DotNetBrowser.Handlers;
using DotNetBrowser.Net;
using DotNetBrowser.Net.Events;
using DotNetBrowser.Net.Handlers;
using DotNetBrowser.Navigation.Events;
using DotNetBrowser.Profile;
using System.Text;
using System.Reactive.Disposables;
namespace AlnoTro.Behaviors
{
    public class DotNetBrowserService : IBrowserService, IDisposable
    {
        /// <summary>
        /// Visible browser supplied by the caller. Navigation commands and navigation events target
        /// it, and this service does not dispose it.
        /// </summary>
        private readonly IBrowser _browser;
        /// <summary>
        /// Background browser on the "AlnoTro" profile, used by LoadUrlInBackground and owned by
        /// this service.
        /// </summary>
        private readonly IBrowser _hiddenBrowser;
        private IDisposable? _disposable;

        /// <summary>
        /// Headers keyed case-insensitively by request URL. The receive-headers handler fills this
        /// on the engine's thread and OnRequestCompleted drains it on the UI thread, hence the
        /// concurrent dictionary. A second response for the same URL before completion overwrites
        /// the first entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, Dictionary<string, string>> _headersByUrl
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Binary semaphore so that only one ResponseBytesReceived dispatch runs at a time, even
        /// across its awaits.
        /// </summary>
        private readonly SemaphoreSlim _responseLock = new SemaphoreSlim(1, 1);

        public DotNetBrowserService(IBrowser browser)
        {
            _browser = browser;
            // This must run before the profile lookup below, because it creates the "AlnoTro"
            // profile when absent. The hidden browser lives on that profile, so its requests also
            // reach the network events subscribed here.
            _hiddenBrowser = CreateHiddenBrowser(_browser);
            // The lookup is by exact, case-sensitive name, and the constructor throws if no
            // profile matches.
            var profile = browser.Engine.Profiles.FirstOrDefault(x => x.Name == "AlnoTro");
            if (profile == null)
                throw new InvalidOperationException("AlnoTro profile not found in browser engine");
            var network = profile.Network;
            _browser.Navigation.NavigationStarted += NavigationOnNavigationStarted;
            _browser.Navigation.FrameLoadFinished += NavigationOnFrameLoadFinished;
            network.RequestCompleted += OnRequestCompleted;
            network.ResponseBytesReceived += OnResponseBytesReceived;
            // Runs for every response on the profile. It copies the headers for later reporting
            // and returns them unchanged.
            network.ReceiveHeadersHandler = new Handler<ReceiveHeadersParameters, ReceiveHeadersResponse>(p =>
            {
                var headers = p.Headers;
                var url = p.UrlRequest.Url;

                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        // Multi-valued headers are joined with commas, so two values a and b
                        // become "a,b". A repeated header name overwrites the earlier entry.
                        dict[header.Name] = string.Join(",", header.Values);
                        if (header.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase))
                        {
                            var val = header.Values.FirstOrDefault();
                            // Only a whole number of seconds is logged. A date-form Retry-After
                            // value fails int.TryParse and is skipped.
                            if (val != null && int.TryParse(val, out int retryAfterSeconds))
                            {
                                AlnoTro.Logging.AppInsightsLogger.LogInfo(
                                    AlnoTro.Logging.AppInsightsLogger.ServiceArea.Browser,
                                    $"Retry-After header detected: {retryAfterSeconds}s for {url}",
                                    "ReceiveHeaders"
                                );
                            }
                        }
                    }
                    // When headers is null nothing is stored, so the matching RequestCompleted
                    // carries null Headers.
                    _headersByUrl[url] = dict;
                }

                // A null header collection is replaced by an empty list.
                return ReceiveHeadersResponse.OverrideHeaders(headers?.Cast<HttpHeader>().ToList() ?? new List<HttpHeader>());
            });
            // Collects the unsubscriptions so Dispose can detach this service from the browser and
            // the profile network.
            _disposable = Disposable.Create(() =>
            {
                _browser.Navigation.NavigationStarted -= NavigationOnNavigationStarted;
                _browser.Navigation.FrameLoadFinished -= NavigationOnFrameLoadFinished;
                network.RequestCompleted -= OnRequestCompleted;
                network.ResponseBytesReceived -= OnResponseBytesReceived;
                network.ReceiveHeadersHandler = null;
                ;
            });
        }

        private void OnRequestCompleted(object? sender, RequestCompletedEventArgs e)
        {
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    var profile = _browser.Engine.Profiles.FirstOrDefault(x => x.Name == "AlnoTro");
                    if (profile == null)
                        return;
                    var network = profile.Network;
                    // Removing the entry rather than reading it keeps the dictionary from growing
                    // with finished requests. A URL the header handler never stored yields null.
                    _headersByUrl.TryRemove(e.UrlRequest.Url, out var headers);
                    RequestCompleted?.Invoke(this, new RequestEventArgs
                    {
                        Url = e.UrlRequest.Url,
                        ResponseCode = e.ResponseCode,
                        Headers = headers,
                    });
                }
                catch (Exception ex)
                {
                    AlnoTro.Logging.AppInsightsLogger.LogInfo(AlnoTro.Logging.AppInsightsLogger.ServiceArea.Browser, $"OnRequestCompleted error: {ex.Message}", "OnRequestCompleted");
                }
            });
        }

        private void OnResponseBytesReceived(object? sender, DotNetBrowser.Net.Events.ResponseBytesReceivedEventArgs e)
        {
            // The URL, MIME type and data are captured on the engine's thread before the work
            // moves to the UI thread.
            var url = e.UrlRequest.Url;
            var mimeType = e.MimeType.Value;
            var data = e.Data;
            // Post does not await the async lambda, so the semaphore is what keeps successive
            // chunks from running their handlers concurrently.
            Dispatcher.UIThread.Post(async () =>
            {
                await _responseLock.WaitAsync();
                try
                {
                    // Every chunk is decoded as UTF-8 whatever its MIME type, only to search for
                    // the two block-page phrases. Binary data simply fails to match.
                    var text = Encoding.UTF8.GetString(data);
                    if (text.Contains("Cloudflare Ray ID") || text.Contains("Attention Required"))
                    {
                        AlnoTro.Logging.AppInsightsLogger.LogWarning(
                            AlnoTro.Logging.AppInsightsLogger.ServiceArea.Browser,
                            $"Cloudflare block page detected in browser response",
                            "OnResponseBytesReceived");
                    }

                    ResponseBytesReceived?.Invoke(this, new Services.ResponseBytesReceivedEventArgs
                    {
                        Url = url,
                        MimeType = mimeType,
                        Data = data
                    });
                }
                catch
                {
                }
                finally
                {
                    // Released in finally so that a throwing subscriber cannot leave later chunks
                    // waiting forever.
                    _responseLock.Release();
                }
            });
        }

        private void OnReceiveHeaders(ReceiveHeadersParameters sender, ReceiveHeadersResponse e)
        {
            Dispatcher.UIThread.Post(() =>
            {
                ;
            });
        }

        public event EventHandler<RequestEventArgs> Navigated;
        public event EventHandler<RequestEventArgs> RequestCompleted;
        public event EventHandler<Services.ResponseBytesReceivedEventArgs> ResponseBytesReceived;

        private IBrowser CreateHiddenBrowser(IBrowser visibleBrowser)
        {
            try
            {
                var engine = visibleBrowser.Engine;
                // Reuses the profile when it exists, otherwise creates it with the default profile
                // type.
                var profile = engine.Profiles.FirstOrDefault(p => p.Name == "AlnoTro") ?? engine.Profiles.Create("AlnoTro", ProfileType.Default);
                return profile.CreateBrowser();
            }
            catch (Exception ex)
            {
                AlnoTro.Logging.AppInsightsLogger.LogInfo(AlnoTro.Logging.AppInsightsLogger.ServiceArea.Browser, $"CreateHiddenBrowser error: {ex.Message}", "CreateHiddenBrowser");
                // Rethrown after logging, so a failure here aborts the constructor.
                throw;
            }
        }

        /// <summary>
        /// Loads in the hidden browser. Navigation failures are swallowed, so the returned task
        /// completes without error.
        /// </summary>
        public async Task LoadUrlInBackground(string url)
        {
            try
            {
                await _hiddenBrowser.Navigation.LoadUrl(url);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fires for every frame, not only the main one, so subscribers may see several Completed
        /// events per page. The URL is the navigation's current entry rather than the finished
        /// frame's.
        /// </summary>
        private void NavigationOnFrameLoadFinished(object? sender, FrameLoadFinishedEventArgs e)
        {
            Dispatcher.UIThread.Post(() =>
            {
                Navigated?.Invoke(this, new RequestEventArgs
                {
                    State = NavigationState.Completed,
                    Url = e.Navigation.CurrentEntry.Url
                });
            });
        }

        private void NavigationOnNavigationStarted(object? sender, NavigationStartedEventArgs e)
        {
            // Subframe navigations are ignored, so Started fires once per main-frame navigation.
            if (e.IsMainFrame)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    Navigated?.Invoke(this, new RequestEventArgs
                    {
                        State = NavigationState.Started,
                        Url = e.Url
                    });
                });
            }
        }

        /// <summary>
        /// Any load failure is swallowed, so callers cannot tell a failed navigation from a
        /// successful one.
        /// </summary>
        public async Task GotoUrl(string url)
        {
            try
            {
                await _browser.Navigation.LoadUrl(url);
            }
            catch { }
        }

        public async Task GoBack()
        {
            try
            {
                // An ObjectDisposedException is ignored silently, while other failures are logged
                // as warnings.
                await _browser.Navigation.GoBack();
            }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                AlnoTro.Logging.AppInsightsLogger.LogWarning(AlnoTro.Logging.AppInsightsLogger.ServiceArea.Browser, $"Browser GoBack failed: {ex.Message}", "DotNetBrowserService.GoBack");
            }
        }

        public void HandleBrowserAction(BrowserAction action)
        {
            try
            {
                // Only Refresh is handled, and other actions do nothing.
                switch (action)
                {
                    case BrowserAction.Refresh:
                        // Reloads the page while bypassing the cache.
                        _browser.Navigation.ReloadIgnoringCache();
                        break;
                }
            }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                AlnoTro.Logging.AppInsightsLogger.LogWarning(AlnoTro.Logging.AppInsightsLogger.ServiceArea.Browser,
                    $"Browser action {action} failed: {ex.Message}", "DotNetBrowserService.HandleBrowserAction");
            }
        }


        public void Dispose()
        {
            // Unsubscribes first so that no callbacks reach this service while the hidden browser
            // shuts down.
            _disposable?.Dispose();
            _hiddenBrowser.Dispose();
        }
    }
}
