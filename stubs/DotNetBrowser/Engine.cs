// A plain stand-in for the DotNetBrowser engine: no rendering, no network.
// EngineFactory/IEngine: how a browser is obtained; every browser made here is offline.
using DotNetBrowser.Browser;

namespace DotNetBrowser.Engine
{
    public interface IEngine : IDisposable
    {
        IBrowser CreateBrowser();
    }

    public static class EngineFactory
    {
        public static IEngine Create()
        {
            return new OfflineEngine();
        }
    }

    internal sealed class OfflineEngine : IEngine
    {
        public IBrowser CreateBrowser()
        {
            return new OfflineBrowser();
        }

        public void Dispose()
        {
        }
    }
}
