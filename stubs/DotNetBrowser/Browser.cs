// A plain stand-in for the DotNetBrowser engine: no rendering, no network.
// IBrowser as the gatherers and pages use it: its engine, its current URL, its main frame and its
// navigation. Engine and Url have defaults so a test's own IBrowser needs only the frame and the
// navigation.
using DotNetBrowser.Engine;
using DotNetBrowser.Frames;
using DotNetBrowser.Navigation;

namespace DotNetBrowser.Browser
{
    public interface IBrowser : IDisposable
    {
        IFrame MainFrame { get; }
        INavigation Navigation { get; }

        /// <summary>The engine the browser runs in; a browser not made by an engine has none.</summary>
        IEngine Engine => null;

        /// <summary>The URL of the page shown; "about:blank" until a page is loaded.</summary>
        string Url => "about:blank";
    }

    /// <summary>A browser that reaches nothing: its frame runs no script and every load fails.</summary>
    internal sealed class OfflineBrowser : IBrowser
    {
        private readonly OfflineNavigation _navigation;

        public OfflineBrowser(IEngine engine)
        {
            Engine = engine;
            MainFrame = new OfflineFrame();
            _navigation = new OfflineNavigation();
        }

        public IFrame MainFrame { get; }
        public INavigation Navigation => _navigation;
        public IEngine Engine { get; }
        public string Url => _navigation.CurrentEntry.Url;

        public void Dispose()
        {
        }
    }
}
