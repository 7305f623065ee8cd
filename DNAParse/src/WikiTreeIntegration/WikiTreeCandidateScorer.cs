using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseCore;

namespace DNAParse.WikiTreeIntegration
{
    public static class WikiTreeCandidateScorer
    {
        // Surname is always mandatory. Without a matching last name, the
        // profile is a different person regardless of dates or given name.
        public static (int score, string reason) Score(DNA_Person person, WikiTreePerson hit)
        {
            // Rejections always return -1 with an empty reason; any score of 70 or more is an
            // accepted band.
            if (person == null || hit == null) return (-1, string.Empty);

            var personLast = (person.LastName ?? string.Empty).Trim();
            var hitLast = (hit.LastNameAtBirth ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(personLast) || string.IsNullOrEmpty(hitLast))
                return (-1, string.Empty);

            // Compared against the birth surname only, case-insensitively, with no fuzzy matching.
            bool lastMatch = string.Equals(personLast, hitLast, StringComparison.OrdinalIgnoreCase);
            if (!lastMatch)
                return (-1, string.Empty);

            var personFirst = (person.FirstName ?? string.Empty).Trim();
            var hitFirst = (hit.FirstName ?? string.Empty).Trim();

            // Ann Smith b. 1850 scores 90 against Ann Smith b. 1852. She scores 80 against A.
            // Smith b. 1852 of the same gender, and -1 if only one side has a year.
            int? personBirth = ExtractYear(person.BirthDate);
            int? hitBirth = ExtractYear(hit.BirthDate);

            bool haveBothBirthYears = personBirth.HasValue && hitBirth.HasValue;
            // int.MaxValue stands in for an unknown year so every "within 2 years" test fails.
            int birthDelta = haveBothBirthYears
                ? Math.Abs(personBirth.Value - hitBirth.Value)
                : int.MaxValue;

            bool firstExact = !string.IsNullOrEmpty(personFirst)
                && string.Equals(personFirst, hitFirst, StringComparison.OrdinalIgnoreCase);

            // Excludes exact matches, so "William" against "Wm" lands here while "William" against
            // "william" counts as exact.
            bool firstInitial = !string.IsNullOrEmpty(personFirst)
                && !string.IsNullOrEmpty(hitFirst)
                && char.ToUpperInvariant(personFirst[0]) == char.ToUpperInvariant(hitFirst[0])
                && !firstExact;

            bool genderMatch = !string.IsNullOrEmpty(person.Gender)
                && !string.IsNullOrEmpty(hit.Gender)
                && NormalizeGender(person.Gender) == NormalizeGender(hit.Gender);

            // Highest band: name and birth year agree exactly.
            if (firstExact && haveBothBirthYears && birthDelta == 0)
                return (100, "exact name + birth year");

            // Very strong: name agrees, birth within 2 years.
            if (firstExact && haveBothBirthYears && birthDelta <= 2)
                return (90, "exact name + birth year (±" + birthDelta + ")");

            // Also strong: surname + initial + birth within 2 + gender match.
            if (firstInitial && haveBothBirthYears && birthDelta <= 2 && genderMatch)
                return (80, "surname + first initial + birth year (±" + birthDelta + ") + gender");

            // Edge case: exact name with no birth year on either side —
            // still show it but near the bottom so a correctly-dated
            // candidate on the same search result set wins.
            if (firstExact && !personBirth.HasValue && !hitBirth.HasValue)
                return (70, "exact name; no birth year on either side");

            // Everything else is a weak candidate we do NOT want to clutter.
            return (-1, string.Empty);
        }

        /// <summary>
        /// 70 is the lowest band, so every accepted candidate passes the cutoff. The sort is
        /// stable, so equal scores keep their input order. Five are kept by default.
        /// </summary>
        public static List<(WikiTreePerson hit, int score, string reason)> RankTop(
            DNA_Person person,
            IEnumerable<WikiTreePerson> hits,
            int top = 5)
        {
            // Minimum score cutoff = 70. Anything below is noise, not a match.
            return hits
                .Select(h => { var (s, r) = Score(person, h); return (hit: h, score: s, reason: r); })
                .Where(t => t.score >= 70)
                .OrderByDescending(t => t.score)
                .Take(top)
                .ToList();
        }

        /// <summary>
        /// "c. 1850" gives 1850, and "0000-00-00" gives null because years outside 1000–2100 are
        /// skipped.
        /// </summary>
        private static int? ExtractYear(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            // Look for the first plausible 4-digit year (1000-2100) in the string.
            for (int i = 0; i <= raw.Length - 4; i++)
            {
                if (char.IsDigit(raw[i]) && char.IsDigit(raw[i + 1]) && char.IsDigit(raw[i + 2]) && char.IsDigit(raw[i + 3]))
                {
                    if (int.TryParse(raw.Substring(i, 4), out var y) && y >= 1000 && y <= 2100) return y;
                }
            }
            return null;
        }

        /// <summary>
        /// Only the first letter after trimming matters, so "male" and "M" both give "M".
        /// </summary>
        private static string NormalizeGender(string g)
        {
            var up = g.Trim().ToUpperInvariant();
            if (up.StartsWith("M")) return "M";
            if (up.StartsWith("F")) return "F";
            return "?";
        }
    }
}
