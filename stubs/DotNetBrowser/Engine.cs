// A plain stand-in for the DotNetBrowser engine: no rendering, no network.
// EngineFactory/IEngine/EngineOptions: how an engine and its browsers and profiles are obtained;
// every browser made here is offline. The options are accepted as the real engine takes them; with
// nothing to render or store, the stand-in engine has no use for them.
using DotNetBrowser.Browser;
using DotNetBrowser.Profile;

namespace DotNetBrowser.Engine
{
    public interface IEngine : IDisposable
    {
        /// <summary>Makes a browser in the default profile.</summary>
        IBrowser CreateBrowser();

        /// <summary>The engine's profiles: the default one and those created since.</summary>
        IProfiles Profiles { get; }
    }

    /// <summary>How the engine draws pages: on the graphics card, or in software off screen.</summary>
    public enum RenderingMode
    {
        HardwareAccelerated,
        OffScreen
    }

    public sealed class EngineOptions
    {
        private EngineOptions(Builder builder)
        {
            RenderingMode = builder.RenderingMode;
            UserDataDirectory = builder.UserDataDirectory;
        }

        public RenderingMode RenderingMode { get; }

        /// <summary>Where the engine keeps its profiles' data (cache, cookies); null for a temporary place.</summary>
        public string UserDataDirectory { get; }

        public sealed class Builder
        {
            public RenderingMode RenderingMode { get; set; } = RenderingMode.HardwareAccelerated;
            public string UserDataDirectory { get; set; }

            public EngineOptions Build()
            {
                return new EngineOptions(this);
            }
        }
    }

    public static class EngineFactory
    {
        public static IEngine Create()
        {
            return new OfflineEngine();
        }

        public static IEngine Create(EngineOptions options)
        {
            ArgumentNullException.ThrowIfNull(options);
            return new OfflineEngine();
        }
    }

    internal sealed class OfflineEngine : IEngine
    {
        private readonly OfflineProfiles _profiles;

        public OfflineEngine()
        {
            _profiles = new OfflineProfiles(this);
        }

        public IProfiles Profiles => _profiles;

        public IBrowser CreateBrowser()
        {
            return _profiles.Default.CreateBrowser();
        }

        public void Dispose()
        {
        }
    }
}
