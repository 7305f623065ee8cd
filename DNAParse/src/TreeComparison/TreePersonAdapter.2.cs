/*
 * Converts genealogy rows from several sources into TreePerson records keyed by an upper-cased
 * match id, so that trees from different sources can be compared through one shape. Each From
 * method maps its rows to TreePerson, and all but FromAncestryRow then group the results into a
 * dictionary. The private helpers give every source the same name, year and sex formats. Only the
 * Ancestry_matchTrees path derives a generation from the relid; the other paths set it to zero.
 */
using DatabaseCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse.TreeComparison
{
    public static class TreePersonAdapter
    {
        /// <summary>
        /// Because keys are upper-cased in FromAncestryRow, rows whose matchid differs only by case
        /// share one list. A null matchid falls into the empty-string group. An empty input gives
        /// an empty dictionary.
        /// </summary>
        public static Dictionary<string, List<TreePerson>> FromAncestryMatchTrees(List<Ancestry_matchTrees> rows)
        {
            return rows
                .Select(r => FromAncestryRow(r))
                .GroupBy(p => p.MatchId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        public static TreePerson FromAncestryRow(Ancestry_matchTrees row)
        {
            // An unparsable or missing relid leaves relId at 0, which also makes the generation 0.
            long relId = 0;
            if (long.TryParse(row.relid, out long parsed)) relId = parsed;
            // The generation is the floor of log2(relId): 1 gives 0, 2 or 3 give 1, and 5 gives 2.
            // Zero and negative ids give 0.
            int generation = relId > 0 ? (int)Math.Floor(Math.Log(relId, 2)) : 0;

            string given = row.given?.Trim() ?? "";
            string sur = row.surname?.Trim() ?? "";
            // This follows the same rule as FormatName, so a row with neither name part becomes
            // "(Unknown)" and a row with one part has no stray space.
            string displayName = (string.IsNullOrEmpty(given) && string.IsNullOrEmpty(sur))
                ? "(Unknown)"
                : (given + " " + sur).Trim();

            string years = FormatYears(row.birthdate, row.deathdate);

            return new TreePerson
            {
                PersonId = row.personId ?? string.Empty,
                MatchId = (row.matchid ?? string.Empty).ToUpperInvariant(),
                RelId = relId,
                Generation = generation,
                DisplayName = displayName,
                DisplayYears = years,
                Gender = row.subjectGender ?? "",
                FatherId = row.fatherId,
                MotherId = row.motherId
            };
        }

        public static Dictionary<string, List<TreePerson>> FromFtdnaIndividuals(List<DGIndividual> rows)
        {
            return rows
                .Select(r => new TreePerson
                {
                    PersonId = r.personId ?? string.Empty,
                    MatchId = (r.matchid ?? string.Empty).ToUpperInvariant(),
                    RelId = long.TryParse(r.relid, out long rel) ? rel : 0,
                    Generation = 0,
                    DisplayName = FormatName(r.given, r.surname),
                    DisplayYears = FormatYears(r.birthdate, r.deathdate),
                    Gender = MapSex(r.sex),
                    FatherId = r.fatherId,
                    MotherId = r.motherId
                })
                .GroupBy(p => p.MatchId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        public static Dictionary<string, List<TreePerson>> FromMHAncestors(List<MH_Ancestors> rows)
        {
            return rows
                .Select(r => new TreePerson
                {
                    PersonId = r.personId ?? string.Empty,
                    MatchId = (r.matchid ?? string.Empty).ToUpperInvariant(),
                    RelId = 0,
                    Generation = 0,
                    DisplayName = FormatName(r.given, r.surname),
                    DisplayYears = FormatYears(r.birthdate, r.deathdate),
                    Gender = MapSex(r.gender),
                    FatherId = r.fatherId,
                    MotherId = r.motherId
                })
                .GroupBy(p => p.MatchId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Every individual is filed under one tree key, so treeKey must not be null. Unlike the
        /// other methods, an empty list still yields a dictionary holding that key with an empty
        /// list.
        /// </summary>
        public static Dictionary<string, List<TreePerson>> FromGedcomIndividuals(
            List<DGIndividual> individuals, string treeKey)
        {
            var persons = individuals.Select(r => new TreePerson
            {
                PersonId = r.personId ?? string.Empty,
                MatchId = treeKey.ToUpperInvariant(),
                RelId = long.TryParse(r.relid, out long rel) ? rel : 0,
                Generation = 0,
                DisplayName = FormatName(r.given, r.surname),
                DisplayYears = FormatYears(r.birthdate, r.deathdate),
                Gender = MapSex(r.sex),
                FatherId = r.fatherId,
                MotherId = r.motherId
            }).ToList();

            return new Dictionary<string, List<TreePerson>>
            {
                { treeKey.ToUpperInvariant(), persons }
            };
        }

        private static string FormatName(string given, string surname)
        {
            string g = given?.Trim() ?? "";
            string s = surname?.Trim() ?? "";
            return (string.IsNullOrEmpty(g) && string.IsNullOrEmpty(s))
                ? "(Unknown)"
                : (g + " " + s).Trim();
        }

        /// <summary>
        /// Blank or whitespace-only dates count as missing, but present values are not trimmed.
        /// Both present gives "1850 - 1910", only a birth gives "b. 1850", only a death gives "d.
        /// 1910", and neither gives "".
        /// </summary>
        private static string FormatYears(string birth, string death)
        {
            bool hasBirth = !string.IsNullOrWhiteSpace(birth);
            bool hasDeath = !string.IsNullOrWhiteSpace(death);
            if (hasBirth && hasDeath) return birth + " - " + death;
            if (hasBirth) return "b. " + birth;
            if (hasDeath) return "d. " + death;
            return "";
        }

        private static string MapSex(string sex)
        {
            if (string.IsNullOrEmpty(sex)) return "Unknown";
            // Input is trimmed and upper-cased, so " m " maps to "Male". Any code other than M,
            // MALE, F or FEMALE maps to "Unknown".
            string s = sex.Trim().ToUpperInvariant();
            if (s == "M" || s == "MALE") return "Male";
            if (s == "F" || s == "FEMALE") return "Female";
            return "Unknown";
        }
    }
}
