// A plain stand-in for the DotNetBrowser engine: no rendering, no network.
// IProfiles/IProfile: an engine's profiles, each with its own network, cookies and cache, and the
// browsers made in it. The engine starts with the "Default" profile.
using System.Collections;
using DotNetBrowser.Browser;
using DotNetBrowser.Cookies;
using DotNetBrowser.Engine;
using DotNetBrowser.Net;

namespace DotNetBrowser.Profile
{
    public enum ProfileType
    {
        Default,
        Incognito
    }

    public interface IProfile
    {
        string Name { get; }
        INetwork Network { get; }
        ICookieStore CookieStore { get; }
        IHttpCache HttpCache { get; }

        /// <summary>Makes a browser whose requests go through this profile's network.</summary>
        IBrowser CreateBrowser();
    }

    public interface IProfiles : IEnumerable<IProfile>
    {
        IProfile Default { get; }

        /// <summary>Adds a profile; a name already in use is refused.</summary>
        IProfile Create(string name, ProfileType type);
    }

    internal sealed class OfflineProfile : IProfile
    {
        private readonly IEngine _engine;

        public OfflineProfile(IEngine engine, string name)
        {
            _engine = engine;
            Name = name;
            Network = new OfflineNetwork();
            CookieStore = new OfflineCookieStore();
            HttpCache = new OfflineHttpCache();
        }

        public string Name { get; }
        public INetwork Network { get; }
        public ICookieStore CookieStore { get; }
        public IHttpCache HttpCache { get; }

        public IBrowser CreateBrowser()
        {
            return new OfflineBrowser(_engine);
        }
    }

    internal sealed class OfflineProfiles : IProfiles
    {
        private readonly IEngine _engine;
        private readonly List<IProfile> _profiles = new();

        public OfflineProfiles(IEngine engine)
        {
            _engine = engine;
            Default = new OfflineProfile(engine, "Default");
            _profiles.Add(Default);
        }

        public IProfile Default { get; }

        public IProfile Create(string name, ProfileType type)
        {
            lock (_profiles)
            {
                if (_profiles.Any(p => p.Name == name))
                    throw new InvalidOperationException($"A profile named '{name}' already exists.");
                var profile = new OfflineProfile(_engine, name);
                _profiles.Add(profile);
                return profile;
            }
        }

        public IEnumerator<IProfile> GetEnumerator()
        {
            lock (_profiles)
                return _profiles.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
