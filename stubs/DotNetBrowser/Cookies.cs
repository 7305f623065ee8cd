// A plain stand-in for the DotNetBrowser engine: no rendering, no network.
// ICookieStore/Cookie: a profile's cookies. No site is ever reached, so no cookie is ever set.
namespace DotNetBrowser.Cookies
{
    public sealed class Cookie
    {
        internal Cookie(string name, string value, string domainName, string path)
        {
            Name = name;
            Value = value;
            DomainName = domainName;
            Path = path;
        }

        public string Name { get; }
        public string Value { get; }
        public string DomainName { get; }
        public string Path { get; }
    }

    public interface ICookieStore
    {
        /// <summary>The cookies for <paramref name="url"/>, or all of them when it is null.</summary>
        Task<IEnumerable<Cookie>> GetAllCookies(string url = null);
    }

    internal sealed class OfflineCookieStore : ICookieStore
    {
        public Task<IEnumerable<Cookie>> GetAllCookies(string url = null)
        {
            return Task.FromResult(Enumerable.Empty<Cookie>());
        }
    }
}
