using System;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse.GarravikClustering
{
    /// <summary>The known Y-DNA and mtDNA haplogroups of one match (cleaned; "" when unknown).</summary>
    public class MemberHaplogroups
    {
        public string MatchId { get; set; } = string.Empty;
        public string Y { get; set; } = string.Empty;
        public string Mt { get; set; } = string.Empty;
    }

    /// <summary>A haplogroup (or clade) and how many members carry it.</summary>
    public class SharedHaplogroup
    {
        public string Haplogroup { get; set; } = string.Empty;
        public int Count { get; set; }
        public override string ToString() => $"{Haplogroup} ({Count})";
    }

    /// <summary>Cleaning and comparing haplogroup labels across cluster members.</summary>
    public static class Haplogroups
    {
        private static readonly HashSet<string> Unknown = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "-", "?", "n/a", "na", "none", "unknown", "null", "not tested"
        };

        /// <summary>
        /// The label trimmed, with inner spaces and a trailing "*" removed; "" for empty or
        /// placeholder values ("-", "unknown", "n/a", ...). Never null.
        /// </summary>
        public static string Clean(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var s = raw.Trim();
            if (Unknown.Contains(s)) return string.Empty;
            s = string.Concat(s.Where(ch => !char.IsWhiteSpace(ch))).TrimEnd('*');
            return s;
        }

        /// <summary>
        /// The comparison key: the whole label with <paramref name="fullClade"/>, otherwise the
        /// major clade (the leading letters, e.g. "R" for "R1b1a2" or "R-M269").
        /// </summary>
        private static string Key(string haplogroup, bool fullClade)
        {
            if (fullClade) return haplogroup.ToUpperInvariant();
            var letters = new string(haplogroup.TakeWhile(char.IsLetter).ToArray());
            return (letters.Length > 0 ? letters : haplogroup).ToUpperInvariant();
        }

        /// <summary>
        /// Haplogroups (or major clades) carried by two or more members, most common first.
        /// </summary>
        public static List<SharedHaplogroup> Shared(IEnumerable<string> haplogroups, bool fullClade)
        {
            return Groups(haplogroups, fullClade).Where(g => g.Count > 1).ToList();
        }

        /// <summary>
        /// One line describing the members' haplogroups, e.g. "R (3), I (1); 4 of 5 known",
        /// or "none known".
        /// </summary>
        public static string Summary(List<string> haplogroups, bool fullClade)
        {
            var groups = Groups(haplogroups, fullClade);
            int known = groups.Sum(g => g.Count);
            if (known == 0) return "none known";
            return string.Join(", ", groups.Select(g => g.ToString())) + $"; {known} of {haplogroups.Count} known";
        }

        private static List<SharedHaplogroup> Groups(IEnumerable<string> haplogroups, bool fullClade)
        {
            return (haplogroups ?? Enumerable.Empty<string>())
                .Select(Clean)
                .Where(h => h.Length > 0)
                .GroupBy(h => Key(h, fullClade))
                .Select(g => new SharedHaplogroup { Haplogroup = g.Key, Count = g.Count() })
                .OrderByDescending(g => g.Count)
                .ThenBy(g => g.Haplogroup, StringComparer.Ordinal)
                .ToList();
        }
    }
}
