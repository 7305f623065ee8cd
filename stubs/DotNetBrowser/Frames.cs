// A plain stand-in for the DotNetBrowser engine: no rendering, no network.
// IFrame.ExecuteJavaScript: with no page and no network, a script completes with no result.
namespace DotNetBrowser.Frames
{
    public interface IFrame
    {
        Task<T> ExecuteJavaScript<T>(string javaScript, bool userGesture = false);
    }

    internal sealed class OfflineFrame : IFrame
    {
        public Task<T> ExecuteJavaScript<T>(string javaScript, bool userGesture = false)
        {
            return Task.FromResult(default(T));
        }
    }
}
