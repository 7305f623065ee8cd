using System;
using System.Collections.Generic;

namespace DNAParse.Gather
{
    /// <summary>
    /// Classifies an Ancestry response as a Cloudflare bot-challenge rather than
    /// real data, by header, by the challenge-platform refusal, or by the
    /// challenge markers in the body.
    /// </summary>
    public static class AncestryChallengeDetector
    {
        /// <summary>
        /// Classify tests the reasons in the order listed here after None.
        /// </summary>
        public enum Reason
        {
            None,
            CfMitigatedHeader,          // "cf-mitigated: challenge" header
            ChallengePlatformRefusal,   // 403/401 from /cdn-cgi/challenge-platform/
            ChallengeBody               // HTML shell containing challenge markers
        }

        // Markers that appear in a Cloudflare challenge HTML shell.
        private static readonly string[] BodyMarkers = new[]
        {
            "cf-browser-verification",
            "cf-challenge",
            "recaptcha",
            "funcaptcha",
            "_cf_chl_opt",
            "/cdn-cgi/challenge-platform/h/",
            "challenges.cloudflare.com/cdn-cgi/challenge-platform",
            "challenges.cloudflare.com/turnstile",
            "cf-turnstile",
            "Browser Validation Error"
        };

        private static readonly string[] StaticAssetExtensions =
            new[] { ".webmanifest", ".js", ".mjs", ".css", ".map", ".png", ".jpg", ".jpeg", ".gif", ".svg", ".webp", ".ico", ".woff", ".woff2", ".ttf", ".otf" };

        // Same-origin paths of the data requests a DNA gather issues.
        private static readonly string[] GatherPathPrefixes = new[]
        {
            "/dna/", "/api/dna/", "/discoveryui-matches/", "/discoveryui-matchesservice/"
        };

        public static bool HasChallengeHeader(IReadOnlyDictionary<string, string> headers)
        {
            if (headers == null || headers.Count == 0) return false;
            foreach (var kv in headers)
            {
                // The header name is matched case-insensitively, and any value containing
                // "challenge" counts.
                if (string.Equals(kv.Key, "cf-mitigated", StringComparison.OrdinalIgnoreCase)
                    && kv.Value != null
                    && kv.Value.IndexOf("challenge", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The refusal Cloudflare sends once a session is challenged:
        /// 403/401 from /cdn-cgi/challenge-platform/ on challenges.cloudflare.com.
        /// </summary>
        public static bool IsChallengePlatformRefusal(string url, int responseCode)
        {
            // Only 401 and 403 are treated as a refusal.
            if (responseCode != 401 && responseCode != 403) return false;
            return TryGetUri(url, out Uri u)
                && u.Host.Equals("challenges.cloudflare.com", StringComparison.OrdinalIgnoreCase)
                && u.AbsolutePath.StartsWith("/cdn-cgi/challenge-platform/", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsChallengeBody(string body)
        {
            if (string.IsNullOrEmpty(body)) return false;
            // A case-insensitive substring match on any marker is enough. A real data page that
            // happens to contain one, such as "recaptcha", is also reported as a challenge.
            foreach (var marker in BodyMarkers)
                if (body.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Static page assets (.js/.css/.webmanifest/images/fonts, or anything
        /// under /static/).
        /// </summary>
        public static bool IsStaticAsset(string url)
        {
            if (string.IsNullOrEmpty(url) || !TryGetUri(url, out Uri u)) return false;
            string path = u.AbsolutePath;
            // "/static/" counts anywhere in the path, not only as a prefix.
            if (path.IndexOf("/static/", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // AbsolutePath excludes the query string, so "app.js?v=2" still ends in ".js".
            foreach (var ext in StaticAssetExtensions)
                if (path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// True for a data request of the running gather: a non-static request on
        /// www.ancestry.com or ancestry.com under one of GatherPathPrefixes.
        /// </summary>
        public static bool IsGatherUrl(string url)
        {
            if (!TryGetUri(url, out Uri u)) return false;
            // Only these two exact hosts qualify, not other subdomains.
            if (!u.Host.Equals("www.ancestry.com", StringComparison.OrdinalIgnoreCase)
                && !u.Host.Equals("ancestry.com", StringComparison.OrdinalIgnoreCase))
                return false;
            // A path like /dna/x.js falls under a gather prefix but is still excluded as a static
            // asset.
            if (IsStaticAsset(url)) return false;
            string path = u.AbsolutePath;
            foreach (var prefix in GatherPathPrefixes)
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// The first matching check is returned. A challenge header on a non-gather URL does not
        /// stop here and falls through to the refusal and body checks.
        /// </summary>
        public static Reason Classify(string url, int responseCode, IReadOnlyDictionary<string, string> headers, string body)
        {
            // The challenge header only counts on a gather data request.
            if (HasChallengeHeader(headers) && IsGatherUrl(url)) return Reason.CfMitigatedHeader;
            if (IsChallengePlatformRefusal(url, responseCode)) return Reason.ChallengePlatformRefusal;
            if (IsChallengeBody(body)) return Reason.ChallengeBody;
            return Reason.None;
        }

        private static bool TryGetUri(string url, out Uri uri)
        {
            uri = null;
            // Relative URLs fail, so every URL check here needs an absolute URL.
            return !string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out uri);
        }
    }
}
