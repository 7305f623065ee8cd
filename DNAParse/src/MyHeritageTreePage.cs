using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DNAParse
{
    // Parsing helpers for MyHeritage pages and tree-service responses: the anti-forgery token, the
    // match search request, the match tree URL, and diagnostics for responses that are not usable.
    public static class MyHeritageTreePage
    {
        /// <summary>
        /// These names are pasted into regexes as raw alternation text, so any name added here must
        /// be regex-escaped. The same text is echoed in DescribePage.
        /// </summary>
        const string TokenNames = "mhXsrfToken|csrf_token|csrfToken|csrf-token|x-csrf-token|xsrf_token|xsrfToken|xsrf-token|_csrf";

        // As used in quoted values and xsrf_token= url params: a token is a run of URL-safe chars.
        const string TokenChars = @"A-Za-z0-9_.\-+/=%~";

        /// <summary>
        /// The lookbehind stops a name matching inside a longer word. Escaped quotes and
        /// &amp;quot;/&amp;#34; let it match JSON embedded in a script string or an HTML attribute.
        /// A value needs an opening quote and at least 8 token chars.
        /// </summary>
        static readonly Regex QuotedKeyValue = new Regex(
            @"(?<![A-Za-z0-9])(?:" + TokenNames + @")(?:\\?[""']|&quot;|&#34;)?\s*[:=]\s*(?:\\?[""']|&quot;|&#34;)(?<v>[" + TokenChars + @"]{8,})",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        // A URL parameter is delimited by "?" or "&", so the "(?<![A-Za-z0-9])" guard is not used,
        // and "=" is not a token char here.
        static readonly Regex UrlParam = new Regex(
            @"[?&](?:amp;)?(?:csrf_token|csrfToken|xsrf_token)=(?<v>[" + TokenChars.Replace("=", "") + @"]{8,})",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// Attributes may come in either order, so there is a regex for each order. The lazy
        /// [^&gt;]*? keeps both attributes inside one tag.
        /// </summary>
        static readonly Regex TagNameThenValue = new Regex(
            @"<(?:meta|input)\b[^>]*?\b(?:name|id)\s*=\s*[""'](?:" + TokenNames + @")[""'][^>]*?\b(?:content|value)\s*=\s*[""'](?<v>[" + TokenChars + @"]{8,})[""']",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        static readonly Regex TagValueThenName = new Regex(
            @"<(?:meta|input)\b[^>]*?\b(?:content|value)\s*=\s*[""'](?<v>[" + TokenChars + @"]{8,})[""'][^>]*?\b(?:name|id)\s*=\s*[""'](?:" + TokenNames + @")[""']",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>Reads the anti-forgery token out of page HTML. Returns empty if not present.</summary>
        public static string ExtractCsrfToken(string html)
        {
            // A bare status code such as "401" never yields a token.
            if (string.IsNullOrEmpty(html) || IsStatusOnly(html)) return string.Empty;

            try
            {
                // The first pattern that matches wins, so this order decides which value is
                // returned when a page carries several token-like entries.
                foreach (var re in new[] { QuotedKeyValue, TagNameThenValue, TagValueThenName, UrlParam })
                {
                    var m = re.Match(html);
                    if (m.Success) return m.Groups["v"].Value;
                }
            }
            catch (RegexMatchTimeoutException)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the match search request from a template, filling in the kit, page size and page,
        /// and the requested name as searchTerm.
        /// searchTerm is JSON-escaped, so it cannot break the request body or let extra fields ride in.
        /// </summary>
        public static string MatchSearchByName(string template, string kit, string matchName)
        {
            var term = JsonConvert.ToString(matchName);
            // searchTerm is filled in only if the template holds the exact text "searchTerm":""
            // with no spaces. Otherwise the term is left out without any error. Size 50 and page 0
            // mean only the first page is requested.
            return template.Replace("DGEKIT", kit).Replace("DGSIZE", "50").Replace("DGPAGE", "0")
                         .Replace("\"searchTerm\":\"\"", "\"searchTerm\":" + term);
        }

        /// <summary>
        /// Pulls the match tree's page URL out of a match list response, matching on the match's kit.
        /// Returns null when the match is not listed or its URL is not a MyHeritage pedigree tree.
        /// </summary>
        public static string FindMhTreeUrl(string json, string matchKit)
        {
            // A quick check rejects HTML, status codes and arrays without relying on a parse
            // exception.
            if (string.IsNullOrWhiteSpace(json) || !json.TrimStart().StartsWith("{", StringComparison.Ordinal)) return null;
            JObject root;
            try { root = JObject.Parse(json); }
            catch (JsonException) { return null; }

            if (!(root["matches"] is JArray matches)) return null;
            foreach (var m in matches.OfType<JObject>())
            {
                // The first entry with this kit decides the result. Any later entry with the same
                // kit is never looked at, even when the first has no usable URL.
                if (!string.Equals((string)m["eKit"], matchKit, StringComparison.OrdinalIgnoreCase)) continue;
                var url = (string)m["mhTreeUrl"];
                return !string.IsNullOrEmpty(url) && url.Contains("myheritage.com/pedigree-tree-") ? url : null;
            }
            return null;
        }

        /// <summary>True if the body is just a status code (e.g. "401" when the session is not logged in).</summary>
        public static bool IsStatusOnly(string body)
        {
            if (body == null) return false;
            var trimmed = body.Trim();
            // Any three digits count, including "200". "4010" and "40" do not.
            if (trimmed.Length != 3) return false;

            foreach (var c in trimmed)
                if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>True if the body is an HTML document rather than a JSON data response.</summary>
        public static bool LooksLikeHtml(string body)
        {
            if (string.IsNullOrEmpty(body)) return false;
            var trimmed = body.TrimStart();
            // Only a doctype or an <html> opening counts. A bare fragment such as "<div" does not.
            return trimmed.StartsWith("<!doctype", StringComparison.OrdinalIgnoreCase)
                   || trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase);
        }

        public static bool LooksLikeLoginPage(string body)
        {
            if (string.IsNullOrEmpty(body)) return false;

            return body.IndexOf("type=\"password\"", StringComparison.OrdinalIgnoreCase) >= 0
                   || body.IndexOf("type='password'", StringComparison.OrdinalIgnoreCase) >= 0
                   || body.IndexOf("EntryPageManager", StringComparison.Ordinal) >= 0
                   || body.IndexOf("private family site", StringComparison.Ordinal) >= 0
                   || body.IndexOf("request-membership", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Anti-bot interstitial detection by a fixed list of challenge markers.
        /// </summary>
        public static bool LooksLikeBotChallenge(string body)
        {
            if (string.IsNullOrEmpty(body)) return false;

            foreach (var marker in new[] { "captcha", "cf-chl", "challenge-platform", "Just a moment",
                                           "Access Denied", "datadome", "perimeterx", "px-captcha", "Request unsuccessful" })
            {
                // The match is case-insensitive anywhere in the body, so a JSON reply that merely
                // mentions "captcha" also counts.
                if (body.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// A plain description of what a response actually looks like. When extraction fails this is the
        /// whole diagnostic -- it tells a bad token apart from a login page, a bot challenge, a status
        /// code, or an HTML shell with no embedded state at all.
        /// </summary>
        public static Dictionary<string, object> DescribePage(string html)
        {
            var d = new Dictionary<string, object>();
            html = html ?? string.Empty;

            d["ResponseLength"] = html.Length;
            d["StatusOnly"] = IsStatusOnly(html) ? html.Trim() : "no";
            d["LooksLikeHtml"] = LooksLikeHtml(html);
            d["LooksLikeJson"] = html.TrimStart().StartsWith("{") || html.TrimStart().StartsWith("[");
            d["LooksLikeLogin"] = LooksLikeLoginPage(html);
            d["LooksLikeBotChallenge"] = LooksLikeBotChallenge(html);

            d["CsrfMentions"] = CountOf(html, "csrf");
            d["XsrfMentions"] = CountOf(html, "xsrf");
            d["HasPedigreeMarkup"] = html.IndexOf("pedigree", StringComparison.OrdinalIgnoreCase) >= 0;
            d["HasRootPersonId"] = html.IndexOf("rootPersonId", StringComparison.Ordinal) >= 0;
            d["PatternsTried"] = "quoted key/value (" + TokenNames + "); meta/input tag; csrf_token URL param";
            d["TokenContext"] = TokenContext(html);

            return d;
        }

        /// <summary>
        /// A small window of text around the nearest token mention, with everything else squashed away.
        /// Long runs of token characters are redacted so this never reproduces a real token in a bug report.
        /// Tells a mangled/truncated embedding apart from "the page references a token it does not embed".
        /// </summary>
        public static string TokenContext(string html)
        {
            if (string.IsNullOrEmpty(html)) return string.Empty;

            var i = html.IndexOf("csrf", StringComparison.OrdinalIgnoreCase);
            var j = html.IndexOf("xsrf", StringComparison.OrdinalIgnoreCase);
            // Takes whichever of the two mentions comes first. When only one is found, that one is
            // used, and -1 means neither.
            if (i < 0 || (j >= 0 && j < i)) i = j;
            if (i < 0) return "(none)";

            // The window runs from 30 chars before the mention to 70 after, clamped to the text.
            // For example, a mention at 10 gives 0..80.
            var start = Math.Max(0, i - 30);
            var end = Math.Min(html.Length, i + 70);
            var context = html.Substring(start, end - start);

            // A run of 16 or more token characters is hidden when it is at least 24 long or holds
            // a digit, so a 40-char token becomes "<40ch>". A 16–23 char run of letters only, such
            // as a long identifier, stays readable.
            context = LongRun.Replace(context, m => m.Length >= 24 || m.Value.Any(char.IsDigit) ? "<" + m.Length + "ch>" : m.Value);
            context = Whitespace.Replace(context, " ");

            var sb = new System.Text.StringBuilder(context.Length);
            // Control and non-ASCII chars become '?', so the result is always printable ASCII on
            // one line.
            foreach (var c in context) sb.Append(c < 32 || c > 126 ? '?' : c);
            return sb.ToString();
        }

        static int CountOf(string s, string word)
        {
            int count = 0, idx = 0;
            // The count skips non-overlapping matches, so "csrfcsrf" counts 2.
            while ((idx = s.IndexOf(word, idx, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                count++;
                idx += word.Length;
            }
            return count;
        }
        static readonly Regex LongRun = new Regex(@"[A-Za-z0-9_.\-+/=%~]{16,}", RegexOptions.CultureInvariant);
        static readonly Regex Whitespace = new Regex(@"\s+", RegexOptions.CultureInvariant);

        /// <summary>
        /// Validates that a body really is a MyHeritage tree-service response: not an error status, not
        /// an HTML shell, not JSON of another shape, reporting "success" and carrying a "data" object.
        /// Kept separate from extraction so each is testable on its own. Returns false with a reason.
        /// </summary>
        public static bool TryReadTreeResponse(string body, out JObject data, out string reason)
        {
            data = null;

            if (string.IsNullOrWhiteSpace(body)) { reason = "empty"; return false; }
            if (IsStatusOnly(body)) { reason = "status-" + body.Trim(); return false; }
            if (LooksLikeHtml(body)) { reason = "html"; return false; }

            JToken root;
            try { root = JsonConvert.DeserializeObject<JToken>(body); }
            catch (JsonException) { reason = "not-json"; return false; }
            if (!(root is JObject obj)) { reason = "json-" + (root == null ? "null" : root.Type.ToString()); return false; }

            var statusToken = obj["status"];
            // Status is compared as text, so only the exact lowercase string "success" passes. A
            // value of true becomes "True" and is rejected.
            var status = statusToken != null && statusToken.Type != JTokenType.Null
                ? statusToken.ToString()
                : string.Empty;
            if (status != "success")
            {
                // status is server-controlled; bound it so a hostile response can't flood diagnostics.
                if (status.Length > 20) status = status.Substring(0, 20);
                reason = "status=" + (status.Length == 0 ? "(missing)" : status);
                return false;
            }

            // A missing, null or array "data" gives no-data.
            data = obj["data"] as JObject;
            if (data == null) { reason = "no-data"; return false; }

            // Deliberately does NOT require the tree to contain persons: a match's own tree can be
            // empty and that is a normal, validated outcome.

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// The tree's persons, sent either as an array or as an object keyed by person id;
        /// both shapes are accepted.
        /// </summary>
        public static IEnumerable<JObject> Persons(JObject data)
        {
            var token = data?["persons"];

            // Entries in an array that are not objects are skipped. For a keyed map, the keys are
            // dropped and only the person objects are yielded. Any other shape, or null data,
            // yields nothing.
            if (token is JArray arr)
            {
                foreach (var t in arr)
                    if (t is JObject o) yield return o;
                yield break;
            }

            if (token is JObject map)
            {
                foreach (var prop in map.Properties())
                    if (prop.Value is JObject o) yield return o;
            }
        }

        /// <summary>A property as a string, or null when absent. Person fields vary enough by shape that this avoids cast noise at every site.</summary>
        public static string Str(JObject o, string name)
        {
            var token = o?[name];
            if (token == null || token.Type == JTokenType.Null) return null;
            // A scalar such as a number or boolean comes back as its text. An object or array
            // comes back as compact JSON.
            return token is JValue ? (string)token : token.ToString(Formatting.None);
        }
    }
}
