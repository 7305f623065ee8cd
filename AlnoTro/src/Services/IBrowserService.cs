/*
 * Abstracts a disposable browser that callers can navigate, send back or use to load pages in the
 * background, with events for navigation, completed requests and received response bytes.
 */
using DNAParse.Gather;

namespace AlnoTro.Services;

public interface IBrowserService : IDisposable
{
    Task GotoUrl(string url);
    Task GoBack();
    Task LoadUrlInBackground(string url);
    void HandleBrowserAction(BrowserAction action);
    event EventHandler<RequestEventArgs>? Navigated;
    event EventHandler<RequestEventArgs>? RequestCompleted;
    event EventHandler<ResponseBytesReceivedEventArgs>? ResponseBytesReceived;
}
