// A plain stand-in for the DotNetBrowser engine: no rendering, no network.
// Navigation events: what the engine reports about a page load (raised only by the stand-in's test
// hook, OfflineNavigation.SimulatePageLoad).
namespace DotNetBrowser.Navigation.Events
{
    public sealed class NavigationStartedEventArgs : EventArgs
    {
        internal NavigationStartedEventArgs(string url, bool isMainFrame)
        {
            Url = url;
            IsMainFrame = isMainFrame;
        }

        public string Url { get; }
        public bool IsMainFrame { get; }
    }

    public sealed class NavigationFinishedEventArgs : EventArgs
    {
        internal NavigationFinishedEventArgs(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }

    public sealed class FrameLoadFinishedEventArgs : EventArgs
    {
        internal FrameLoadFinishedEventArgs(INavigation navigation)
        {
            Navigation = navigation;
        }

        /// <summary>The navigation of the browser whose frame finished loading.</summary>
        public INavigation Navigation { get; }
    }
}
