// A plain stand-in for the DotNetBrowser engine: no rendering, no network.
// INavigation: no host can be reached, so every load ends as failed and raises nothing; there is
// no history to go back to and nothing to reload. A test hands the program a page load the way the
// engine reports one through OfflineNavigation.SimulatePageLoad.
using DotNetBrowser.Navigation.Events;

namespace DotNetBrowser.Navigation
{
    public enum LoadResult
    {
        Completed,
        Failed,
        Stopped
    }

    public sealed class NavigationResult
    {
        internal NavigationResult(LoadResult loadResult)
        {
            LoadResult = loadResult;
        }

        public LoadResult LoadResult { get; }
    }

    /// <summary>One entry of the navigation history.</summary>
    public interface INavigationEntry
    {
        string Url { get; }
    }

    public interface INavigation
    {
        Task<NavigationResult> LoadUrl(string url);
        Task GoBack();
        void ReloadIgnoringCache();

        /// <summary>The entry of the page shown now.</summary>
        INavigationEntry CurrentEntry { get; }

        event EventHandler<NavigationStartedEventArgs> NavigationStarted;
        event EventHandler<NavigationFinishedEventArgs> NavigationFinished;
        event EventHandler<FrameLoadFinishedEventArgs> FrameLoadFinished;
    }

    internal sealed class NavigationEntry : INavigationEntry
    {
        public NavigationEntry(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }

    /// <summary>
    /// The stand-in's navigation. The program's own loads fail without raising anything;
    /// <see cref="SimulatePageLoad"/> is the test hook that reports a page as loaded.
    /// </summary>
    public sealed class OfflineNavigation : INavigation
    {
        internal OfflineNavigation()
        {
            CurrentEntry = new NavigationEntry("about:blank");
        }

        public INavigationEntry CurrentEntry { get; private set; }

        public event EventHandler<NavigationStartedEventArgs> NavigationStarted;
        public event EventHandler<NavigationFinishedEventArgs> NavigationFinished;
        public event EventHandler<FrameLoadFinishedEventArgs> FrameLoadFinished;

        public Task<NavigationResult> LoadUrl(string url)
        {
            return Task.FromResult(new NavigationResult(LoadResult.Failed));
        }

        public Task GoBack()
        {
            return Task.CompletedTask;
        }

        public void ReloadIgnoringCache()
        {
        }

        /// <summary>
        /// Test hook: reports <paramref name="url"/> as loaded in the main frame, in the engine's
        /// order (navigation started, navigation finished, frame load finished), on the caller's
        /// thread. The URL becomes the current entry and the browser's Url.
        /// </summary>
        public void SimulatePageLoad(string url)
        {
            NavigationStarted?.Invoke(this, new NavigationStartedEventArgs(url, true));
            CurrentEntry = new NavigationEntry(url);
            NavigationFinished?.Invoke(this, new NavigationFinishedEventArgs(url));
            FrameLoadFinished?.Invoke(this, new FrameLoadFinishedEventArgs(this));
        }
    }
}
