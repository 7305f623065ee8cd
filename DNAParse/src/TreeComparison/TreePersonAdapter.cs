/*
 * Converts rows from several genealogy sources (Ancestry match trees, FamilyTreeDNA individuals,
 * MyHeritage ancestors, WikiTree persons and GEDCOM individuals) into TreePerson records. Most
 * entry points return a dictionary from upper-cased match ID (or tree key) to that match's people.
 * Every path runs the same private helpers to trim and upper-case IDs, blank out empty text, and
 * build display names, year strings and a mapped sex. For the FamilyTreeDNA and MyHeritage tables,
 * StampLeafAsRelId1 runs on each grouped list after the dictionary is built, so it sees one
 * match's people at a time.
 */
using DatabaseCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse.TreeComparison
{
    /// <summary>
    /// Adapts each database table type to the canonical TreePerson shape.
    /// One adapter per source table. All produce identical results for identical input data.
    /// </summary>
    public static class TreePersonAdapter
    {
        // ── Ancestry: Ancestry_matchTrees table ───────────────────────────

        public static Dictionary<string, List<TreePerson>> FromAncestryMatchTrees(
            List<Ancestry_matchTrees> rows)
        {
            // Rows with a null matchid end up together under the empty-string key, because
            // FromAncestryRow turns a null matchid into "".
            return rows
                .Select(FromAncestryRow)
                .GroupBy(p => p.MatchId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        public static TreePerson FromAncestryRow(Ancestry_matchTrees row)
        {
            // An unparsable, empty or null relid leaves relId at 0, which also forces generation 0
            // below.
            long relId = 0;
            if (long.TryParse(row.relid, out var ri)) relId = ri;

            // Generation is floor(log2(relId)): relid 1 gives 0, relid 2 gives 1, relid 5 gives
            // floor(2.32) = 2. The relId > 0 guard keeps zero and negative values away from the
            // logarithm.
            int generation = relId > 0
                ? (int)Math.Floor(Math.Log(relId, 2))
                : 0;

            string given   = row.given?.Trim() ?? "";
            string surname = row.surname?.Trim() ?? "";
            // "(Unknown)" is used only when both parts are empty after trimming; given "" and
            // surname "Smith" gives "Smith", because the final Trim removes the leading space.
            string displayName = (string.IsNullOrEmpty(given) && string.IsNullOrEmpty(surname))
                ? "(Unknown)"
                : $"{given} {surname}".Trim();

            string years = FormatYears(row.birthdate, row.deathdate);

            // Unlike the other sources, Gender here is the raw subjectGender text and does not go
            // through MapSex.
            return new TreePerson
            {
                PersonId    = NormalizeId(row.personId) ?? string.Empty,
                MatchId     = (row.matchid ?? string.Empty).ToUpperInvariant(),
                RelId       = relId,
                Generation  = generation,
                DisplayName = displayName,
                DisplayYears= years,
                Gender      = row.subjectGender ?? "",
                BirthDate   = NormalizeText(row.birthdate),
                DeathDate   = NormalizeText(row.deathdate),
                BirthPlace  = NormalizeText(row.birthplace),
                DeathPlace  = NormalizeText(row.deathplace),
                FatherId    = NormalizeId(row.fatherId),
                MotherId    = NormalizeId(row.motherId)
            };
        }

        /// <summary>
        /// Null or whitespace-only IDs become null, so callers can test FatherId and MotherId with
        /// a single emptiness check. Other IDs are trimmed and upper-cased, so " ab12 " becomes
        /// "AB12".
        /// </summary>
        private static string? NormalizeId(string? raw)
        {
            if (raw == null) return null;
            var t = raw.Trim();
            return t.Length == 0 ? null : t.ToUpperInvariant();
        }

        private static string? NormalizeText(string? raw)
        {
            // Whitespace-only text becomes null rather than an empty string.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            return raw.Trim();
        }

        // ── FamilyTreeDNA: DGIndividual table ─────────────────────────────

        public static Dictionary<string, List<TreePerson>> FromFtdnaIndividuals(
            List<DGIndividual> rows)
        {
            // Rows whose given name repeats the surname as a leading word are dropped before
            // conversion, so they never reach a match's list.
            var result = rows
                .Where(r => !IsTruncatedNameDuplicate(r.given, r.surname))
                .Select(r =>
                {
                    // If parsing fails, TryParse sets ri to 0, so such rows get RelId 0 and
                    // generation 0.
                    long.TryParse(r.relid, out var ri);
                    int gen = ri > 0 ? (int)Math.Floor(Math.Log(ri, 2)) : 0;
                    var p = new TreePerson
                    {
                        PersonId    = NormalizeId(r.personId) ?? string.Empty,
                        MatchId     = (r.matchid ?? string.Empty).ToUpperInvariant(),
                        RelId       = ri,
                        Generation  = gen,
                        DisplayName = FormatName(NormalizePrivate(r.given), NormalizePrivate(r.surname)),
                        DisplayYears= FormatYears(r.birthdate, r.deathdate),
                        Gender      = MapSex(r.sex),
                        BirthDate   = NormalizeText(r.birthdate),
                        DeathDate   = NormalizeText(r.deathdate),
                        BirthPlace  = NormalizeText(r.birthplace),
                        DeathPlace  = NormalizeText(r.deathplace),
                        FatherId    = NormalizeId(r.fatherId),
                        MotherId    = NormalizeId(r.motherId)
                    };
                    return p;
                })
                .GroupBy(p => p.MatchId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // Stamp the person nobody cites as FatherId/MotherId as RelID 1 so it
            // serves as the natural root for depth computation and path tracing.
            foreach (var people in result.Values)
                StampLeafAsRelId1(people);

            return result;
        }

        /// <summary>
        /// Marks one person per list as RelId 1: the first person who has a PersonId and is not
        /// named as anyone's father or mother. Only RelId changes; Generation keeps the value
        /// computed from relid.
        /// </summary>
        private static void StampLeafAsRelId1(List<TreePerson> people)
        {
            // An existing RelId 1 person means the list already has a root, so stamping a second
            // one is skipped.
            if (people == null || people.Count == 0) return;
            // Already has an explicit RELID1 stamp — don't double-stamp.
            foreach (var p in people) if (p.RelId == 1) return;

            // Set of IDs cited as a parent by any person.
            var parentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in people)
            {
                if (!string.IsNullOrEmpty(p.FatherId)) parentIds.Add(p.FatherId);
                if (!string.IsNullOrEmpty(p.MotherId)) parentIds.Add(p.MotherId);
            }
            // If every person with an ID is cited as a parent, or no one has a PersonId, the loop
            // ends without stamping anything.
            foreach (var p in people)
            {
                if (string.IsNullOrEmpty(p.PersonId)) continue;
                if (parentIds.Contains(p.PersonId)) continue;   // is someone's parent — has descendants
                // Nobody cites this person as a parent → it's the leaf. Stamp as RelID 1.
                p.RelId = 1;
                // Stopping at the first candidate keeps this to at most one stamped person, even
                // when several people are never cited as parents.
                return;
            }
        }

        // ── MyHeritage: MH_Ancestors table ────────────────────────────────

        public static Dictionary<string, List<TreePerson>> FromMHAncestors(
            List<MH_Ancestors> rows)
        {
            var result = rows
                .Select(r =>
                {
                    // The relid handling matches the FamilyTreeDNA path: a failed parse gives 0,
                    // and a positive value gives floor(log2).
                    long.TryParse(r.relid, out var ri);
                    int gen = ri > 0 ? (int)Math.Floor(Math.Log(ri, 2)) : 0;
                    return new TreePerson
                    {
                        PersonId    = NormalizeId(r.personId) ?? string.Empty,
                        MatchId     = (r.matchid ?? string.Empty).ToUpperInvariant(),
                        RelId       = ri,
                        Generation  = gen,
                        DisplayName = FormatName(r.given, r.surname),
                        DisplayYears= FormatYears(r.birthdate, r.deathdate),
                        Gender      = MapSex(r.gender),
                        BirthDate   = NormalizeText(r.birthdate),
                        DeathDate   = NormalizeText(r.deathdate),
                        BirthPlace  = NormalizeText(r.birthplace),
                        DeathPlace  = NormalizeText(r.deathplace),
                        FatherId    = NormalizeId(r.fatherId),
                        MotherId    = NormalizeId(r.motherId)
                    };
                })
                .GroupBy(p => p.MatchId)
                .ToDictionary(g => g.Key, g => g.ToList());
            foreach (var people in result.Values)
                StampLeafAsRelId1(people);
            return result;
        }

        // ── WikiTree ──────────────────────────────────────────────────────

        public static List<TreePerson> FromWikiTreePersons(
            IEnumerable<DNAParse.WikiTreeIntegration.WikiTreePerson> people,
            string treeKey)
        {
            // A null sequence yields an empty list. People that are null or have an empty Name are
            // filtered out next.
            if (people == null) return new List<TreePerson>();
            // WikiTree IDs and dates are kept as given; only empty strings become null, with no
            // trimming or upper-casing. RelId and Generation are always 0.
            return people
                .Where(p => !string.IsNullOrEmpty(p?.Name))
                .Select(p => new TreePerson
                {
                    PersonId    = p.Name!,  // WikiTree's stable alphanumeric Name key
                    MatchId     = treeKey.ToUpperInvariant(),
                    RelId       = 0,
                    Generation  = 0,
                    DisplayName = FormatName(p.FirstName, p.LastNameAtBirth),
                    DisplayYears= FormatYears(p.BirthDate, p.DeathDate),
                    Gender      = MapSex(p.Gender),
                    BirthDate   = string.IsNullOrEmpty(p.BirthDate) ? null : p.BirthDate,
                    DeathDate   = string.IsNullOrEmpty(p.DeathDate) ? null : p.DeathDate,
                    FatherId    = string.IsNullOrEmpty(p.FatherId) ? null : p.FatherId,
                    MotherId    = string.IsNullOrEmpty(p.MotherId) ? null : p.MotherId,
                })
                .ToList();
        }

        // ── GEDCOM (standalone tree file) ─────────────────────────────────

        public static Dictionary<string, List<TreePerson>> FromGedcomIndividuals(
            List<DGIndividual> individuals, string treeKey)
        {
            // GEDCOM rows use the same duplicate-name filter and private-marker handling as
            // FamilyTreeDNA. Generation stays 0 whatever relid holds, and no root stamping is
            // done.
            var list = individuals
                .Where(r => !IsTruncatedNameDuplicate(r.given, r.surname))
                .Select(r =>
                {
                    long.TryParse(r.relid, out var ri);
                    return new TreePerson
                    {
                        PersonId    = NormalizeId(r.personId) ?? string.Empty,
                        MatchId     = treeKey.ToUpperInvariant(),
                        RelId       = ri,
                        Generation  = 0,
                        DisplayName = FormatName(NormalizePrivate(r.given), NormalizePrivate(r.surname)),
                        DisplayYears= FormatYears(r.birthdate, r.deathdate),
                        Gender      = MapSex(r.sex),
                        BirthDate   = NormalizeText(r.birthdate),
                        DeathDate   = NormalizeText(r.deathdate),
                        BirthPlace  = NormalizeText(r.birthplace),
                        DeathPlace  = NormalizeText(r.deathplace),
                        FatherId    = NormalizeId(r.fatherId),
                        MotherId    = NormalizeId(r.motherId)
                    };
                })
                .ToList();

            // Every person goes under a single key, the upper-cased treeKey, which is also stored
            // as each person's MatchId.
            return new Dictionary<string, List<TreePerson>> { [treeKey.ToUpperInvariant()] = list };
        }

        // ── Shared helpers ────────────────────────────────────────────────

        private static string FormatName(string? given, string? surname)
            => NameNormalizer.FormatDisplayName(given, surname);

        /// <summary>
        /// Examples: birth "1850" and death "1920" give "1850 - 1920"; birth only gives "b. 1850";
        /// death only gives "d. 1920"; neither gives "". Values are inserted untrimmed.
        /// </summary>
        private static string FormatYears(string? birth, string? death)
        {
            bool hasBirth = !string.IsNullOrWhiteSpace(birth);
            bool hasDeath = !string.IsNullOrWhiteSpace(death);
            if (hasBirth && hasDeath) return $"{birth} - {death}";
            if (hasBirth)             return $"b. {birth}";
            if (hasDeath)             return $"d. {death}";
            return "";
        }

        /// <summary>
        /// Convert standalone FamilyTree DNA tags (whole-name &lt;Private&gt;) to null so the
        /// UI shows a clean blank. Returns the input unchanged for any non-whole-name text
        /// (including embedded &lt;Private&gt; inside longer strings) so we don't silently
        /// blank real surnames that happen to contain the literal substring.
        /// </summary>
        private static string? NormalizePrivate(string? raw)
        {
            // Null and empty input is returned as it came, so null stays null and "" stays "".
            if (string.IsNullOrEmpty(raw)) return raw;
            string trimmed = raw.Trim();
            // Whitespace-only input is returned untrimmed rather than as null.
            if (trimmed.Length == 0) return raw;
            // The comparison ignores case and checks both the literal marker and its HTML-escaped
            // form. Any other text is returned in its original, untrimmed form.
            if (string.Equals(trimmed, "<Private>", StringComparison.OrdinalIgnoreCase)) return null;
            if (string.Equals(trimmed, "&lt;Private&gt;", StringComparison.OrdinalIgnoreCase)) return null;
            return raw;
        }

        /// <summary>
        /// True when a gedcom row's GIVN already contains the SURN as a leading word (ignoring
        /// case). Those rows are FamilyTree DNA's "truncated Given Name duplicate" entries
        /// and would display the surname twice without this guard.
        /// </summary>
        private static bool IsTruncatedNameDuplicate(string? given, string? surname)
        {
            // If either name part is missing, the row is kept.
            if (string.IsNullOrEmpty(given) || string.IsNullOrEmpty(surname)) return false;
            string g = given.Trim();
            string s = surname.Trim();
            // Example: given "Smith John" with surname "Smith" is dropped. A given name equal to
            // the surname also counts; one that merely shares its leading letters does not.
            if (s.Length == 0 || g.Length < s.Length) return false;
            // The length-equality test runs before g[s.Length] is read, so the index stays in
            // range when the given name is exactly the surname.
            return g.StartsWith(s, StringComparison.OrdinalIgnoreCase) && (g.Length == s.Length || char.IsWhiteSpace(g[s.Length]));
        }

        private static string MapSex(string? sex)
        {
            // "m", "Male" and " MALE " all map to "Male"; "f" and "female" map to "Female". Null,
            // empty or any other value maps to "Unknown".
            if (string.IsNullOrEmpty(sex)) return "Unknown";
            var t = sex.Trim().ToUpperInvariant();
            return t == "M" || t == "MALE" ? "Male"
                 : t == "F" || t == "FEMALE" ? "Female"
                 : "Unknown";
        }
    }
}
