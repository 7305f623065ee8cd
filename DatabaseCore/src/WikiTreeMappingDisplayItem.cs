/*
 * Holds one person's WikiTree mapping state for display: a confirmed id if any, plus the count and
 * details of the top candidate, which computed properties format as text.
 */
namespace DatabaseCore
{
    public class WikiTreeMappingDisplayItem
    {
        public string PersonGuid { get; set; } = string.Empty;
        public string PersonName { get; set; } = string.Empty;
        public string PersonBirthDate { get; set; }
        public string PersonDeathDate { get; set; }
        public string ConfirmedWikiTreeId { get; set; }
        public int CandidateCount { get; set; }
        public string TopCandidateId { get; set; }
        public string TopCandidateName { get; set; }
        public string TopCandidateBirth { get; set; }
        public int TopConfidence { get; set; }
        public string TopReason { get; set; }
        public string TopStatus { get; set; }

        public bool IsConfirmed => !string.IsNullOrEmpty(this.ConfirmedWikiTreeId);
        public string PersonYears => FormatYears(this.PersonBirthDate, this.PersonDeathDate);
        /// <summary>
        /// Shown only when a top candidate id exists, joining name, birth and id with spaces and an
        /// arrow; a null name or birth becomes empty text.
        /// </summary>
        public string CandidateDisplay => !string.IsNullOrEmpty(this.TopCandidateId) ? this.TopCandidateName + " " + this.TopCandidateBirth + " → " + this.TopCandidateId : "(no candidates)";

        private static string FormatYears(string b, string d)
        {
            // Blank or whitespace dates count as missing; both present give "b – d", one alone
            // gets a "b." or "d." prefix, and neither gives empty.
            bool hasB = !string.IsNullOrWhiteSpace(b);
            bool hasD = !string.IsNullOrWhiteSpace(d);
            if (hasB && hasD) return b + " – " + d;
            if (hasB) return "b. " + b;
            if (hasD) return "d. " + d;
            return string.Empty;
        }
    }
}
