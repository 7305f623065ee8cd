// A plain stand-in for the DotNetBrowser engine: no rendering, no network.
// IFrame: with no page and no network, a script completes with no result and there is no document.
using DotNetBrowser.Dom;

namespace DotNetBrowser.Frames
{
    public interface IFrame
    {
        Task<T> ExecuteJavaScript<T>(string javaScript, bool userGesture = false);

        /// <summary>The frame's loaded document; null while no page is loaded.</summary>
        IDocument Document => null;
    }

    internal sealed class OfflineFrame : IFrame
    {
        public Task<T> ExecuteJavaScript<T>(string javaScript, bool userGesture = false)
        {
            return Task.FromResult(default(T));
        }
    }
}
