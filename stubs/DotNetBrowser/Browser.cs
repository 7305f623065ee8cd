// A plain stand-in for the DotNetBrowser engine: no rendering, no network.
// IBrowser as the gatherers use it: its main frame and its navigation.
using DotNetBrowser.Frames;
using DotNetBrowser.Navigation;

namespace DotNetBrowser.Browser
{
    public interface IBrowser : IDisposable
    {
        IFrame MainFrame { get; }
        INavigation Navigation { get; }
    }

    /// <summary>A browser that reaches nothing: its frame runs no script and every load fails.</summary>
    internal sealed class OfflineBrowser : IBrowser
    {
        public OfflineBrowser()
        {
            MainFrame = new OfflineFrame();
            Navigation = new OfflineNavigation();
        }

        public IFrame MainFrame { get; }
        public INavigation Navigation { get; }

        public void Dispose()
        {
        }
    }
}
