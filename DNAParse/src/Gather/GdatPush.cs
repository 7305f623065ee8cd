using System;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse.Gather
{
    /// <summary>
    /// The row shapes a <see cref="VendorSpec"/> reads a kit into from a gather SQLite file, and the
    /// helpers shared by the vendor readers, the GDAT CSV extract and the kit copy. Row property
    /// names match the SQL column aliases, because query results are mapped onto them by name.
    /// </summary>
    public class GdatPush
    {
        /// <summary>One kit found in a gather file: its vendor key and a display name.</summary>
        public class KitInfo
        {
            public string KitKey { get; set; }
            public string KitName { get; set; }
        }

        /// <summary>One relative (match) of a kit.</summary>
        public class RelativeRow
        {
            public string RelativeKey { get; set; }
            public string RelativeName { get; set; }
            public string ContactName { get; set; }
            public string Gender { get; set; }
            public string Side { get; set; }
            public string Email { get; set; }
            public string MaternalHaplogroup { get; set; }
            public string PaternalHaplogroup { get; set; }
            public double SharedCM { get; set; }
            public int Segments { get; set; }
            public double LongestSegment { get; set; }
            public string Notes { get; set; }
            public string Surnames { get; set; }
            public string TreeUrl { get; set; }
            public string ProfileUrl { get; set; }
            public string Ethnicity { get; set; }
            public string Locations { get; set; }
        }

        /// <summary>
        /// One shared segment. Id1 is the kit (filled by the CSV extract; the vendor readers leave
        /// it empty), Id2 the relative. Chr 0 marks a missing chromosome.
        /// </summary>
        public class SegmentRow
        {
            public string Id1 { get; set; }
            public string Id2 { get; set; }
            public int Chr { get; set; }
            public int StartPoint { get; set; }
            public int EndPoint { get; set; }
            public double CM { get; set; }
            public int SNPs { get; set; }
        }

        /// <summary>One in-common-with pair of two relatives of the kit.</summary>
        public class IcwRow
        {
            public string Id1 { get; set; }
            public string Id2 { get; set; }
            public double TotalCM { get; set; }
            public int Segments { get; set; }
            public double LargestSegment { get; set; }
        }

        /// <summary>One ancestor of a relative's tree, at Ahnentafel position Seq.</summary>
        public class TreeRow
        {
            public string RelativeKey { get; set; }
            public int Seq { get; set; }
            public string Name { get; set; }
            public string GivenName { get; set; }
            public string Surname { get; set; }
            public string BirthDateRaw { get; set; }
            public string BirthPlace { get; set; }
            public string DeathDateRaw { get; set; }
            public string DeathPlace { get; set; }
        }

        /// <summary>
        /// A tree person as read, before the walk. FatherId and MotherId are looked up in the same
        /// map as PersonId; an empty value ends the walk on that side.
        /// </summary>
        public class PersonNode
        {
            public string PersonId { get; set; }
            public string GivenName { get; set; }
            public string Surname { get; set; }
            public string BirthDateRaw { get; set; }
            public string BirthPlace { get; set; }
            public string DeathDateRaw { get; set; }
            public string DeathPlace { get; set; }
            public string FatherId { get; set; }
            public string MotherId { get; set; }
        }

        /// <summary>
        /// The DNA_Kits.guid of a gather kit key. The keys are the same except for MyHeritage,
        /// whose gather tables key the kit "D-…" while DNA_Kits stores "dnakit-…".
        /// </summary>
        public static string DnaKitsGuid(string vendorName, string kitKey)
        {
            string s = kitKey ?? "";
            if (string.Equals((vendorName ?? "").Trim(), "MyHeritage", StringComparison.OrdinalIgnoreCase)
                && s.StartsWith("D-", StringComparison.OrdinalIgnoreCase))
                return "dnakit-" + s.Substring(2);
            return s;
        }

        /// <summary>
        /// This is an Ahnentafel numbering walk. The root is 1, the father of n is 2n and the
        /// mother is 2n+1. For example, 1 leads to 2 and 3, and 3 leads to 6 and 7. Rows are
        /// appended depth-first, father line first.
        /// </summary>
        public static void WalkAhnentafel<TNode>(Dictionary<string, TNode> map, string personId, int seq, string relativeKey, List<TreeRow> outRows)
            where TNode : PersonNode
        {
            // The cap of 25000 ends the recursion. Because seq doubles at each step, even a parent
            // cycle in the data stops after about 15 generations (2^14 = 16384, and 2^15 = 32768
            // is above the cap). The cap also keeps seq well below int overflow. A missing parent
            // id ends that branch.
            if (seq <= 0 || seq > 25000 || string.IsNullOrEmpty(personId)) return;
            if (!map.TryGetValue(personId, out TNode node)) return;
            // The escaped "&lt;Private&gt;" marker is removed from the given name.
            string given = (node.GivenName ?? "").Replace("&lt;Private&gt;", "").Trim();
            string surname = (node.Surname ?? "").Trim();
            string name = (given + " " + surname).Trim();
            // A person with neither a given name nor a surname is still written, with the name
            // "Private", so their seq slot is not lost.
            if (name.Length == 0) name = "Private";
            outRows.Add(new TreeRow {
                RelativeKey = relativeKey, Seq = seq, Name = name,
                GivenName = given, Surname = surname,
                BirthDateRaw = node.BirthDateRaw, BirthPlace = node.BirthPlace,
                DeathDateRaw = node.DeathDateRaw, DeathPlace = node.DeathPlace
            });
            WalkAhnentafel(map, node.FatherId, seq * 2, relativeKey, outRows);
            WalkAhnentafel(map, node.MotherId, seq * 2 + 1, relativeKey, outRows);
        }

        // 4-digit year from a raw genealogy date (birthdate/deathdate), 0 if none.
        public static int ExtractYear(string date)
        {
            if (string.IsNullOrWhiteSpace(date)) return 0;
            string[] words = date.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = words.Length - 1; i >= 0; i--)
            {
                string digits = new string(words[i].Where(char.IsDigit).ToArray());
                if (digits.Length == 4 && int.TryParse(digits, out int y)) return y;
            }
            // The fallback turns every non-digit into a space and accepts a 4-digit run, so
            // "1875-1880" gives 1875.
            string all = new string(date.Select(ch => char.IsDigit(ch) ? ch : ' ').ToArray());
            foreach (string w in all.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (w.Length == 4 && int.TryParse(w, out int y) ) return y;
            return 0;
        }
    }
}
