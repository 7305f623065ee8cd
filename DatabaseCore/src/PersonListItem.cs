/*
 * Represents one person row in a list: stored fields hold names, dates, source, kit and match
 * data, and read-only properties build display strings from those same fields on each read. Source
 * feeds three of them: SourceWhere maps the key before any colon, SourceOrigin prefers the text
 * after a colon, and SourceDisplay maps the whole trimmed value.
 */
using System;

namespace DatabaseCore
{
    public class PersonListItem
    {
        public string PersonGuid { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string WikiTreeId { get; set; }
        public string Notes { get; set; }
        public string Gender { get; set; }
        public string Source { get; set; }
        public DateTime UpdatedDate { get; set; }
        public int KitCount { get; set; }
        public int MatchCount { get; set; }
        public string Companies { get; set; }
        public string MatchCompanies { get; set; }

        public string BirthDate { get; set; }
        public string BirthPlace { get; set; }
        public string DeathDate { get; set; }
        public string DeathPlace { get; set; }

        public string UpdatedDateDisplay {
            get {
                // An unset UpdatedDate equals default(DateTime), which would print as 0001-01-01,
                // so it shows as empty instead.
                if (UpdatedDate != default(DateTime))
                    return UpdatedDate.ToString("yyyy-MM-dd");
                return string.Empty;
            }
        }

        public string ManagedBy { get; set; }

        public int MatchedKitCount { get; set; }
        public string BestKit { get; set; }
        public double? BestCm { get; set; }
        public string MatchOfDisplay
        {
            get
            {
                // Nothing is shown unless at least one kit matched and a best kit name is known.
                if (MatchedKitCount == 0 || string.IsNullOrEmpty(BestKit)) return string.Empty;
                // A missing BestCm prints as 0; "#,0.#" groups thousands and keeps at most one
                // decimal, so 1234.56 becomes "1,234.6".
                string line = (BestCm ?? 0).ToString("#,0.#") + " cM with " + BestKit;
                // Only the best kit is named and the rest are counted, e.g. 3 matched kits give
                // "... (+2 more)".
                return MatchedKitCount > 1
                    ? string.Format("{0} (+{1} more)", line, MatchedKitCount - 1)
                    : line;
            }
        }

        public string KitSummary
        {
            get
            {
                // A null Companies shows as nothing after the count, e.g. "2 kit(s): ".
                if (KitCount == 0) return "No kits";
                else return string.Format("{0} kit(s): {1}", KitCount, Companies ?? "");
            }
        }

        public string MatchSummary
        {
            get
            {
                // Zero shows as a dash; otherwise N0 adds the current culture's group separators,
                // e.g. 12345 gives "12,345".
                if (MatchCount == 0) return "—";
                return string.Format("{0:N0}", MatchCount);
            }
        }

        public string BornDisplay
        {
            get { return JoinDatePlace(BirthDate, BirthPlace); }
        }

        public string DeathDisplay
        {
            get { return JoinDatePlace(DeathDate, DeathPlace); }
        }

        /// <summary>
        /// Joins trimmed date and place with a middle dot, returning whichever is present when the
        /// other is blank, and empty when both are.
        /// </summary>
        private static string JoinDatePlace(string date, string place)
        {
            string d = (date ?? string.Empty).Trim();
            string p = (place ?? string.Empty).Trim();
            if (d.Length == 0) return p;
            if (p.Length == 0) return d;
            return d + " · " + p;
        }

        public string SourceWhere
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Source)) return string.Empty;
                string s = Source.Trim();
                // Only the text before the first colon is mapped, so "ancestry_tree:X" reads
                // "Ancestry".
                int colon = s.IndexOf(':');
                if (colon >= 0) s = s.Substring(0, colon);
                string low = s.ToLowerInvariant();
                switch (low)
                {
                    case "user": return "User";
                    case "kit_import": return "Kit owner";
                    case "ancestry_tree": return "Ancestry";
                    case "ftdna_tree": return "FTDNA";
                    case "gedmatch_tree": return "GEDmatch";
                    case "gedcom": return "GEDCOM";
                    case "wikitree": return "WikiTree";
                    case "auto_match": return "Match";
                    // Unknown keys come back trimmed, without the colon suffix and in their
                    // original casing.
                    default: return s;
                }
            }
        }

        /// <summary>
        /// The vendor that owns the evidence: the text after a colon in Source, else the kit
        /// companies for kit imports or the match companies for auto matches.
        /// </summary>
        public string SourceOrigin
        {
            get
            {
                string s = (Source ?? string.Empty).Trim();
                int colon = s.IndexOf(':');
                // A colon takes priority over the key fallbacks: "kit_import:X" returns "X", not
                // Companies.
                if (colon >= 0) return s.Substring(colon + 1).Trim();
                switch (s.ToLowerInvariant())
                {
                    case "kit_import": return Companies ?? string.Empty;
                    case "auto_match": return MatchCompanies ?? string.Empty;
                    default: return string.Empty;
                }
            }
        }

        public string SourceDisplay
        {
            get
            {
                // Unlike SourceWhere, the whole value including any colon suffix is matched, so
                // "ancestry_tree:X" reaches the default and returns Source untrimmed.
                if (string.IsNullOrWhiteSpace(Source)) return string.Empty;
                string low = Source.Trim().ToLowerInvariant();
                switch (low)
                {
                    case "user": return "User";
                    case "kit_import": return "Kit owner";
                    case "ancestry_tree": return "Ancestry tree";
                    case "ftdna_tree": return "FTDNA tree";
                    case "gedcom": return "GEDCOM";
                    case "wikitree": return "WikiTree";
                    case "auto_match": return "Auto";
                    default: return Source;
                }
            }
        }

        public bool HasWikiTree
        {
            // Whitespace-only ids count as absent.
            get { return !string.IsNullOrWhiteSpace(WikiTreeId); }
        }
    }
}
