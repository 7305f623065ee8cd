// A plain stand-in for the DotNetBrowser engine: no rendering, no network.
// INavigation.LoadUrl: no host can be reached, so every load ends as failed.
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

    public interface INavigation
    {
        Task<NavigationResult> LoadUrl(string url);
    }

    internal sealed class OfflineNavigation : INavigation
    {
        public Task<NavigationResult> LoadUrl(string url)
        {
            return Task.FromResult(new NavigationResult(LoadResult.Failed));
        }
    }
}
