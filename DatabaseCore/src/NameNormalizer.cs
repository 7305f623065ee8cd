using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DatabaseCore
{
    /// <summary>
    /// Parsing rules for person names: given names are cleaned (drop nicknames, parenthesized
    /// tokens and non-letter tokens; keep backslash-list items that contain letters, preferring
    /// the first such item); surnames drop non-name tokens and keep the remaining backslash
    /// items as alternates.
    /// </summary>
    public static class NameNormalizer
    {
        /// <summary>
        /// Matches a double-quoted span or a parenthesized span. An unclosed quote or parenthesis
        /// stays in the text.
        /// </summary>
        private static readonly Regex QuotedOrParen = new Regex("\"[^\"]*\"|\\([^)]*\\)", RegexOptions.Compiled);
        /// <summary>
        /// Removes an "Ancestor #" note together with the token after it, with or without the
        /// colon.
        /// </summary>
        private static readonly Regex AncestorNote = new Regex(@"Ancestor\s*#:?\s*\S+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static bool HasLetter(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            foreach (char c in s)
                if (char.IsLetter(c)) return true;
            return false;
        }

        /// <summary>Returns the cleaned first name only (prefers the first backslash item that contains letters).</summary>
        public static string CleanGiven(string given)
        {
            string s = given ?? string.Empty;
            if (s.Length == 0) return string.Empty;
            // Spans are replaced with a space, not removed, so neighbouring words stay separate
            // tokens.
            s = QuotedOrParen.Replace(s, " ");
            s = AncestorNote.Replace(s, " ");

            List<string> kept = new List<string>();
            // An empty separator array splits on any whitespace.
            foreach (string tok in s.Split(new char[0], StringSplitOptions.RemoveEmptyEntries))
            {
                if (tok.IndexOf('\\') < 0)
                {
                    if (HasLetter(tok)) kept.Add(tok);
                    continue;
                }
                // A backslash list contributes only its first letter-bearing item, e.g.
                // "1\Mary\Maria" keeps "Mary".
                foreach (string part in tok.Split('\\'))
                    if (HasLetter(part)) { kept.Add(part); break; }
            }
            return string.Join(" ", kept).Trim();
        }

        /// <summary>Splits a surname into the primary form plus unique alternates (letter-bearing backslash items).</summary>
        public static (string Primary, List<string> Alternates) SplitSurname(string surname)
        {
            var alts = new List<string>();
            string s = surname ?? string.Empty;
            if (s.Length == 0) return (string.Empty, alts);

            string primary = string.Empty;
            // Unlike CleanGiven, this splits on backslashes only, so a multi-word item stays
            // whole. The first letter-bearing item becomes primary. Later ones are checked
            // case-insensitively against earlier alternates only.
            foreach (string item in s.Split('\\'))
            {
                string clean = QuotedOrParen.Replace(item, " ").Trim();
                if (!HasLetter(clean)) continue;
                if (primary.Length == 0) primary = clean;
                else if (!alts.Contains(clean, StringComparer.OrdinalIgnoreCase)) alts.Add(clean);
            }
            return (primary, alts);
        }

        public static string FormatDisplayName(string given, string surname)
        {
            string g = CleanGiven(given);
            var (primary, _) = SplitSurname(surname);
            string display = (g + " " + primary).Trim();
            // When both parts are empty after cleaning, the "(Unknown)" placeholder is returned.
            return display.Length == 0 ? "(Unknown)" : display;
        }

        public static string AlternatesString(string surname)
        {
            var (_, alts) = SplitSurname(surname);
            // Returns null rather than empty when there are no alternates.
            return alts.Count > 0 ? string.Join("|", alts) : null;
        }
    }
}
