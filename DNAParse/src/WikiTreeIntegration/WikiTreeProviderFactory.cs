using System;

namespace DNAParse.WikiTreeIntegration
{
    /// <summary>
    /// Decides which <see cref="IWikiTreeProvider"/> a WikiTree workflow uses.
    ///
    /// <b>Interactive</b> touches use the live provider, unless a self-hosted
    /// dump service is configured and selected as the provider kind.
    ///
    /// <b>Batch</b> workflows prefer a configured dump service. Without one,
    /// batch work falls back to the live provider.
    /// </summary>
    public static class WikiTreeProviderFactory
    {
        /// <summary>Provider identifiers.</summary>
        public const string LiveKind = "live";
        /// <summary>Optional self-hosted dump service.</summary>
        public const string DumpServiceKind = "dumpservice";

        /// <summary>
        /// Address of the hosted service used when no self-hosted address is
        /// configured but a login token is supplied.
        /// </summary>
        public const string HostedServiceUrl = "https://people.example";

        /// <summary>
        /// One lock covers the dump provider, the interactive flag and the token, so readers never
        /// see half of a Configure call.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// CreateLive returns this same instance every time.
        /// </summary>
        private static readonly LiveWikiTreeProvider _live = new LiveWikiTreeProvider();
        private static DumpServiceWikiTreeProvider _dump;
        private static bool _interactiveUsesDump;

        private static Func<string> _loginToken;

        /// <summary>
        /// The provider single-person touches use: the self-hosted dump service
        /// when it was selected as the provider kind, otherwise the live provider.
        /// </summary>
        public static IWikiTreeProvider Interactive
        {
            get
            {
                lock (_lock)
                {
                    return _interactiveUsesDump && _dump is not null ? _dump : _live;
                }
            }
        }

        /// <summary>
        /// The provider bulk workflows should prefer. Null when there is no usable
        /// bulk source (hosted service without a login, or no service configured).
        /// </summary>
        public static DumpServiceWikiTreeProvider Batch
        {
            get
            {
                lock (_lock)
                {
                    // The hosted service needs a logged-in user before it can
                    // answer — without one, report it unavailable so callers take
                    // the live fallback path instead of failing on every call.
                    if (_dump is { IsHosted: true } && string.IsNullOrEmpty(_loginToken?.Invoke()))
                        return null;
                    return _dump;
                }
            }
        }

        /// <summary>True while a batch source is available.</summary>
        public static bool IsDumpConfigured => Batch is not null;

        /// <param name="providerKind">Which source serves <i>interactive</i> work — <see cref="LiveKind"/> or <see cref="DumpServiceKind"/>.</param>
        /// <param name="baseUrl">
        /// Address of a self-hosted dump service. When empty, the hosted service at
        /// <see cref="HostedServiceUrl"/> is used if a login token is supplied.
        /// </param>
        /// <param name="apiKey">Optional key for the self-hosted dump service.</param>
        /// <param name="loginToken">
        /// Supplies the login for the hosted service. Pass null to turn it off — an
        /// empty baseUrl with no login token leaves no batch source at all.
        /// </param>
        public static void Configure(string providerKind, string baseUrl, string apiKey, Func<string> loginToken = null)
        {
            lock (_lock)
            {
                // Each call replaces all provider state. An empty baseUrl with a null token leaves
                // no batch source.
                _loginToken = loginToken;

                // A self-hosted address always wins; otherwise the hosted service
                // is used when a login token is supplied.
                _dump = !string.IsNullOrWhiteSpace(baseUrl)
                    ? new DumpServiceWikiTreeProvider(baseUrl.Trim(), apiKey)
                    : loginToken is not null
                        ? DumpServiceWikiTreeProvider.Hosted(HostedServiceUrl, loginToken)
                        : null;

                // The hosted service never serves interactive work, whatever providerKind says.
                // Only a self-hosted address can take it.
                _interactiveUsesDump = _dump is not null
                    && !_dump.IsHosted
                    && string.Equals(providerKind?.Trim(), DumpServiceKind, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Returns the shared live provider.</summary>
        public static IWikiTreeProvider CreateLive() => _live;
    }
}
