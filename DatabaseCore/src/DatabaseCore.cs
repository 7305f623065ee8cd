/*
 * Defines the record types for DNA-match data: kits, logins, matches, in-common-with pairs,
 * chromosome segments, tags, trees, people, places, schedules and gather history. Most classes
 * carry SQLite PrimaryKey/AutoIncrement attributes, and the rest have none. AncestryPedigree
 * rebuilds pedigree numbers for Ancestry_matchTrees rows. Resolve splits the rows by matchid, and
 * ResolveTree indexes each tree by personId and finds the row at position 1. Walk then recurses
 * through fatherId and motherId, giving each person position 2n for a father and 2n+1 for a
 * mother. Rows are emitted in position order, with an AtPlace copy where a person stands somewhere
 * other than its stored relid. Several match classes share a BuildAdminName rule, and CL_Ancestor
 * defines a loose, normalized equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;

using SQLite;

namespace DatabaseCore
{
    /// <summary>
    /// Places imported Ancestry tree rows at their pedigree (Sosa) positions.
    /// A person reached along several lines keeps one row per distinct position;
    /// further rows at a position that is already taken are dropped.
    /// </summary>
    public static class AncestryPedigree
    {
        /// <summary>Maximum depth of the pedigree walk.</summary>
        public const int MaxGenerations = 30;

        /// <summary>
        /// Resolves each tree on its own, grouping the rows by matchid (case-insensitive).
        /// Input order drives which row wins for a person.
        /// </summary>
        public static List<Ancestry_matchTrees> Resolve(
            IEnumerable<Ancestry_matchTrees> rows)
        {
            // Trees are appended in the order their matchid first appears, because GroupBy keeps
            // first-appearance order and ResolveTree keeps its own ordering inside each group.
            var resolved = new List<Ancestry_matchTrees>();
            // A null matchid becomes the empty string, so every row without a matchid is resolved
            // together as one tree; "ABC" and "abc" also land in the same tree.
            foreach (var group in rows.GroupBy(r => r.matchid ?? "", StringComparer.OrdinalIgnoreCase))
            {
                // ResolveTree returns a lazy sequence, and AddRange enumerates it here, before the
                // next group is processed.
                resolved.AddRange(ResolveTree(group.ToList()));
            }
            return resolved;
        }

        /// <summary>
        /// Returns one tree's rows: each person reached from the position-1 row at every position
        /// Walk found for them, plus input rows whose relid is missing, non-positive or at a
        /// position the walk did not claim.
        /// </summary>
        private static IEnumerable<Ancestry_matchTrees> ResolveTree(List<Ancestry_matchTrees> rows)
        {
            // First row per personId, in Id order; also the parent-link source for the walk.
            var byPerson = new Dictionary<string, Ancestry_matchTrees>(StringComparer.Ordinal);
            // A null Id sorts last (int.MaxValue), and OrderBy is stable, so equal Ids keep input
            // order; for a duplicated personId the lowest-Id row becomes the person's row and
            // parent-link source.
            foreach (var r in rows.OrderBy(r => r.Id ?? int.MaxValue))
            {
                // Rows without a personId never enter byPerson, so they cannot be walked or act as
                // parents; they can still be kept by the second pass if their relid is free.
                if (!string.IsNullOrEmpty(r.personId) && !byPerson.ContainsKey(r.personId))
                {
                    byPerson[r.personId] = r;
                }
            }

            // The subject is picked in input order, not Id order: the first row whose relid parses
            // to 1 (so " 1 " counts) and has a personId. Walk then uses byPerson's row for that
            // personId, which may be a different row.
            var subject = rows.FirstOrDefault(r => Seq(r.relid) == 1 && !string.IsNullOrEmpty(r.personId));
            // In this case the rows are returned unchanged but sorted by Seq; rows with a missing
            // or unparsable relid (Seq 0) come first, and duplicates are not removed.
            if (subject == null)
            {
                // No sosa-1 row: nothing to walk from — keep the rows, ordered by position.
                return rows.OrderBy(r => Seq(r.relid));
            }

            // places[personId] = distinct positions the person stands at in the tree.
            // The line set guards the recursion against cyclic parent data.
            var places = new Dictionary<string, List<long>>(StringComparer.Ordinal);
            // The walk starts at position 1, generation 0, with an empty line set. The line set
            // holds only the current path from the subject.
            Walk(subject.personId, 1, 0, byPerson, places,
                 new HashSet<string>(StringComparer.Ordinal));

            // One row per (person, position); exported rows at positions not yet taken
            // (or without a usable relid) are kept as they are.
            var emit = new List<(Ancestry_matchTrees Row, long Seq)>();
            // Every position is emitted with the person's byPerson row, even where another input
            // row originally carried that relid.
            foreach (var kv in places)
            {
                // This lookup cannot fail, because Walk adds a key to places only after finding
                // that person in byPerson.
                var person = byPerson[kv.Key];
                foreach (var p in kv.Value)
                {
                    emit.Add((person, p));
                }
            }
            // Positions claimed by the walk; the set is then reused to decide which input rows
            // still fit.
            var placed = new HashSet<long>(emit.Select(x => x.Seq));
            foreach (var r in rows)
            {
                // Rows with Seq ≤ 0 are always kept. Otherwise HashSet.Add succeeds only for a
                // free position, so the first input row at an unclaimed position wins and later
                // ones are dropped. Example: the walk puts person A at 2 and 5. An input row with
                // relid "5" is dropped, a row with relid "9" is kept, and a second row with relid
                // "9" is dropped. The subject's own row, at 1, is always dropped here because the
                // walk already emitted it.
                if (Seq(r.relid) <= 0 || placed.Add(Seq(r.relid)))
                {
                    emit.Add((r, Seq(r.relid)));
                }
            }
            // OrderBy is stable, so rows sharing a Seq (only possible at ≤ 0) keep their order.
            // Example: a person stored with relid "4" and reached at 4 and 12 yields the original
            // row at 4 and an AtPlace copy with relid "12" at 12. A relid of "04" also counts as
            // 4, so that row is reused as is.
            return emit.OrderBy(x => x.Seq)
                .Select(x => x.Seq == Seq(x.Row.relid) ? x.Row : x.Row.AtPlace(x.Seq));
        }

        /// <summary>
        /// Records the position of the person and recurses through father (2n) and
        /// mother (2n+1), up to <see cref="MaxGenerations"/>. A parent appearing on two
        /// lines is walked on each line; only a person on its own ancestor line stops.
        /// </summary>
        private static void Walk(
            string personId,
            long seq,
            int generation,
            Dictionary<string, Ancestry_matchTrees> byPerson,
            Dictionary<string, List<long>> places,
            HashSet<string> line)
        {
            // A fatherId or motherId that matches no row ends that branch silently, and no
            // position is recorded for the unknown id.
            if (!byPerson.TryGetValue(personId, out var row)) return;
            // Cycle guard: stop when the person is already on its own ancestor line.
            if (!line.Add(personId)) return;

            // The list is created on the first visit; later visits along other lines append to it.
            if (!places.TryGetValue(personId, out var seqs))
            {
                places[personId] = seqs = new List<long>();
            }
            // Record each distinct position once.
            if (!seqs.Contains(seq)) seqs.Add(seq);

            // Generation 0 is the subject. With MaxGenerations 30 the deepest visited position
            // lies between 2^30 and 2^31−1, which fits easily in a long.
            if (generation < MaxGenerations)
            {
                if (!string.IsNullOrEmpty(row.fatherId))
                {
                    // The father branch is walked fully before the mother branch, so a person's
                    // position list is filled in depth-first order; ResolveTree sorts by position
                    // later anyway.
                    Walk(row.fatherId, seq * 2, generation + 1, byPerson, places, line);
                }
                if (!string.IsNullOrEmpty(row.motherId))
                {
                    Walk(row.motherId, seq * 2 + 1, generation + 1, byPerson, places, line);
                }
            }
            // Removing the person after both branches keeps line equal to the current path. An
            // ancestor who is the father of both 2 and 3 is therefore recorded at 4 and at 6,
            // while a person listed among their own ancestors stops the recursion.
            line.Remove(personId);
        }

        /// <summary>
        /// Trims and parses relid as a long. Null, empty, non-numeric or overflowing text gives 0;
        /// for example " 12 " gives 12 and "12a" gives 0. Negative numbers parse as negatives and
        /// are treated like 0 by the emit filter.
        /// </summary>
        private static long Seq(string relid) =>
            long.TryParse(relid?.Trim(), out var v) ? v : 0;
    }

    /// <summary>
    /// One person row of an imported tree. relid holds the pedigree position as text, and personId,
    /// fatherId and motherId link rows within the same matchid. AtPlace copies every property
    /// including Id, so a copy shares its Id with the original.
    /// </summary>
    public  class Ancestry_matchTrees
    {
        /// <summary>A copy of this row standing at another pedigree position.</summary>
        internal Ancestry_matchTrees AtPlace(long seq) => new Ancestry_matchTrees
        {
            Id = Id,
            matchid = matchid,
            surname = surname,
            given = given,
            birthdate = birthdate,
            deathdate = deathdate,
            birthplace = birthplace,
            deathplace = deathplace,
            relid = seq.ToString(),
            personId = personId,
            fatherId = fatherId,
            motherId = motherId,
            source = source,
            created_date = created_date,
            loginUsername = loginUsername,
            sync = sync,
            birthdt1 = birthdt1,
            birthdt2 = birthdt2,
            deathdt1 = deathdt1,
            deathdt2 = deathdt2,
            subjectGender = subjectGender
        };

        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }
        public string? matchid { get; set; }
        public string? surname { get; set; }
        public string? given { get; set; }
        public string? birthdate { get; set; }
        public string? deathdate { get; set; }
        public string? birthplace { get; set; }
        public string? deathplace { get; set; }
        public string? relid { get; set; }
        public string? personId { get; set; }
        public string? fatherId { get; set; }
        public string? motherId { get; set; }
        public string? source { get; set; }
        public string? created_date { get; set; }
        public string? loginUsername { get; set; }
        public string? sync { get; set; }

        public DateTime? birthdt1 { get; set; }
        public DateTime? birthdt2 { get; set; }

        public DateTime? deathdt1 { get; set; }
        public DateTime? deathdt2 { get; set; }

        public string? subjectGender { get; set; }

    }

    /// <summary>
    /// CB_Match has no PrimaryKey attribute; it groups a kit's match with its chromosome segments
    /// in the Chromo list.
    /// </summary>
    public class CB_Match
    {
        public CB_Match()
        {
            // Chromo starts as an empty list so segments can be added without a null check; the
            // public setter can still replace it, including with null.
            Chromo = new List<CB_Chromo> { };
        }
        public string? KitID { get; set; }
        public string? Name { get; set; }

        public float SharedcM { get; set; }
        public string? TreeURL { get; set; }
        public string? MatchURL { get; set; }
        public List<CB_Chromo> Chromo { get; set; }
        public string? Admin { get; set; }

        private string? _adminName;
        /// <summary>
        /// The getter calls BuildAdminName on every read, so AdminName always reflects the current
        /// Name and Admin.
        /// </summary>
        public string? AdminName
        {
            get
            {
                BuildAdminName();
                return _adminName;
            }
        }

        public void BuildAdminName()
        {
            // Only names shorter than 10 characters get the manager appended. Example: Name "Ann"
            // with Admin "Bob" gives "Ann(m:Bob)", while a 12-character name is returned
            // unchanged. A null Name gives null.
            if (Name != null && Name.Length < 10 && !string.IsNullOrEmpty(Admin))
            {
                _adminName = Name + "(m:" + Admin + ")";
            }
            else
            {
                _adminName = Name;
            }
        }
    }

    public class CB_Chromo
    {
        public int Chromosome { get; set; }
        public float Start { get; set; }
        public float End { get; set; }
        public float cM { get; set; }
        public float SNPs { get; set; }
    }

    public class CL_ICW
    {
        public string? MatchID { get; set; }
        public string? ICWID { get; set; }
        public decimal ICWSharedCM { get; set; }
    }

    public class CL_Tag
    {
        public string? MatchID { get; set; }
        public string? TagName { get; set; }

    }

    public class CL_Match
    {
        public string? MatchID { get; set; }
        public string? Name { get; set; }

        public decimal SharedCM { get; set; }
        public string? TreeURL { get; set; }
        public string? MatchURL { get; set; }
        public string? TreePrivate { get; set; }
        public string? Admin { get; set; }
        public string? Notes { get; set; }

        private string? _adminName;
        /// <summary>
        /// Unlike CB_Match, reading AdminName does not rebuild it. It returns the value from the
        /// last BuildAdminName call, or Name, or an empty string, so later changes to Name or Admin
        /// show only after BuildAdminName runs again.
        /// </summary>
        public string? AdminName
        {
            get
            {
                return _adminName ?? Name ?? string.Empty;
            }
        }

        public void BuildAdminName()
        {
            // A null or empty Name yields an empty string, and Admin is not appended even when
            // set.
            if (string.IsNullOrEmpty(Name))
            {
                _adminName = string.Empty;
                return;
            }
            // Same rule as CB_Match: "Ann" with Admin "Bob" gives "Ann(m:Bob)"; a name of 10 or
            // more characters, or an empty Admin, leaves the name unchanged.
            if (Name.Length < 10 && !string.IsNullOrEmpty(Admin))
            {
                _adminName = Name + "(m:" + Admin + ")";
            }
            else
            {
                _adminName = Name;
            }
        }

        // extended

        public int SharedSegments { get; set; }
        public decimal LongestBlock { get; set; }
        public int TreeSize { get; set; }

        public string? Starred { get; set; }
        public string? HasHint { get; set; }

        public bool Paternal { get; set; }
        public bool Maternal { get; set; }
    }

    public class CL_Ancestor
    {
        /// <summary>
        /// Two ancestors match on surname, given name and, where both sides have them, birth and
        /// death dates. MatchID, places and the id fields are ignored. Both null is equal, and
        /// exactly one null is not.
        /// </summary>
        public static bool operator ==(CL_Ancestor? left, CL_Ancestor? right)
        {
            if (left is null && right is null)
            {
                return true;
            }

            if (left is null || right is null)
            {
                return false;
            }

            // Surnames are compared uppercase with apostrophes removed, and null counts as empty,
            // so "O'Neil" equals "ONEIL". ToUpper uses the current culture.
            string ls = left.Surname?.Replace("'", "").ToUpper() ?? "";
            string rs = right.Surname?.Replace("'", "").ToUpper() ?? "";
            if (ls != rs)
            {
                return false;
            }

            // Given names drop periods before comparison, so "J. R." equals "J R"; spaces are
            // kept.
            string? lg = left.Given?.Replace(".", "").ToUpper() ?? "";
            string? rg = right.Given?.Replace(".", "").ToUpper() ?? "";
            if (lg != rg)
            {
                return false;
            }

            // A date is compared only when both sides have one, using exact string equality.
            // "1850" therefore matches an empty date, but "1850-01-01" does not match "1 Jan
            // 1850".
            if (string.IsNullOrEmpty(left.BirthDate) == false && string.IsNullOrEmpty(right.BirthDate) == false && left.BirthDate != right.BirthDate)
            {
                return false;
            }

            if (string.IsNullOrEmpty(left.DeathDate) == false && string.IsNullOrEmpty(right.DeathDate) == false && left.DeathDate != right.DeathDate)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Defined through == so the two operators always give opposite results.
        /// </summary>
        public static bool operator !=(CL_Ancestor? left, CL_Ancestor? right)
        {
            // Both operands are typed CL_Ancestor?, so this calls the overloaded == and not
            // reference equality.
            if (left == right)
            {
                return false;
            }

            return true;
        }

        public string? MatchID{get;set;}
        public string? Surname { get; set; }
        public string? Given { get; set; }
        public string? BirthDate{get;set;}
        public string? BirthPlace { get;set;}
        public string? DeathDate { get;set;}
        public string? DeathPlace { get;set;}
        public string? FatherId{get;set;}
        public string? MotherId{get;set;}
        public string? PersonId{get;set;}

        public int RelId{get;set;}

        private string key = string.Empty;
        /// <summary>
        /// Built on first read and then cached: uppercase Given, plus uppercase Surname without
        /// apostrophes, plus both dates without hyphens, with a single space for each null part.
        /// Example: Mary, O'Hara, 1850-03-01 and a null death date give "MARYOHARA18500301 ". Later
        /// property changes are not reflected. Key keeps periods in Given and includes dates, so
        /// ancestors that are equal under == can have different keys.
        /// </summary>
        public string Key
        {
            get
            {
                if (key == string.Empty)
                {
                    key = (Given ?? " ").ToUpper();
                    key += (Surname ?? " ").Replace("'", "").ToUpper();
                    key += (BirthDate ?? " ").Replace("-", "");
                    key += (DeathDate ?? " ").Replace("-", "");
                }

                return key;
            }
        }

        /// <summary>
        /// The as-cast gives null for other types, and item == null then uses the overloaded
        /// operator, which returns true for a null item.
        /// </summary>
        public override bool Equals(object? obj)
        {
            CL_Ancestor? item = obj as CL_Ancestor;
            if (item == null)
            {
                return false;
            }
            else
            {
                return this == item;
            }

        }

        /// <summary>
        /// Hashes only the normalized surname and given name, the same normalization == uses. Dates
        /// are left out because == treats a missing date as matching any date, so objects equal
        /// under == always hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (HashCode.Combine(Surname?.Replace("'", "").ToUpper() ?? "", Given?.Replace(".", "").ToUpper() ?? ""));
        }
    }

    public class CMA_ICW
    {
        public string? MatchID { get; set; }
        public string? ICWID { get; set; }
        public decimal? SharedCM { get; set; }
    }

    public class CMA_KitMap
    {
        public string? MatchID { get; set; }
        public string? EncryptedKit { get; set; }
    }

    /// <summary>
    /// Same shape as CL_Match without the extended fields, and without PrimaryKey attributes.
    /// </summary>
    public class CMA_Match
    {
        public string? MatchID { get; set; }
        public string? Name { get; set; }

        public decimal SharedCM { get; set; }
        public string? TreeURL { get; set; }
        public string? MatchURL { get; set; }
        public string? TreePrivate { get; set; }
        public string? Admin { get; set; }

        private string? _adminName;
        /// <summary>
        /// Returns the cached value from BuildAdminName, falling back to Name and then to an empty
        /// string, exactly as in CL_Match.
        /// </summary>
        public string? AdminName
        {
            get
            {
                return _adminName ?? Name ?? string.Empty;
            }
        }

        public void BuildAdminName()
        {
            if (string.IsNullOrEmpty(Name))
            {
                _adminName = string.Empty;
                return;
            }
            if (Name.Length < 10 && !string.IsNullOrEmpty(Admin))
            {
                _adminName = Name + "(m:" + Admin + ")";
            }
            else
            {
                _adminName = Name;
            }
        }
    }

    public class CMA_Chromo
    {
        public string? KitID { get; set; }
        public int Chromosome { get; set; }
        public decimal Start { get; set; }
        public decimal End { get; set; }
        public decimal cM { get; set; }
        public decimal SNPS { get; set; }
    }

    // DNA tables

    /// <summary>
    /// has user/pw when company requires it.
    /// </summary>
    public class DNA_Login
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? company { get; set; }
        public string? guid { get; set; }
        public string? username { get; set; }
        public string? password { get; set; }
        public string? created_date { get; set; }

    }

    /// <summary>
    /// One stored kit row per Id; nothing in these types makes company and guid unique.
    /// </summary>
    public class DNA_Kits
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? company { get; set; }
        public string? guid { get; set; }
        public string? name { get; set; }
        public string? id2 { get; set; }
        public string? id3 { get; set; }
        public string? created_date { get; set; }
        public string? role { get; set; }
        public string? birthYear { get; set; }


    }

    public class DNA_Tag
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? company { get; set; }
        public string? testguid { get; set; }
        public string? matchguid { get; set; }
        public string? name { get; set; }
        public string? created_date { get; set; }

    }

    public class DNA_Process
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int dk_id { get; set; }
        public DateTime start_time { get; set; }
        public DateTime end_time { get; set; }
        public string? parameters { get; set; }
        public string? results { get; set; }

        public bool ranICW { get; set; }
        public bool ranTree { get; set; }
        public bool ranChromosome { get; set; }
        public decimal mincM { get; set; }
        public decimal maxcM { get; set; }
        public decimal finishcM { get; set; }

        public string? dg_version { get; set; }
    }

    // internal stuff

    public class Settings
    {
        /// <summary>
        /// Settings are stored as string key/value rows. The shown code does not enforce a unique
        /// key, so callers decide which row to read when a key repeats.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? key { get; set; }
        public string? val { get; set; }
    }

    // current
    public class DNA_Schedule
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? recurType { get; set; }
        public string? recurValue { get; set; }
        public string? runTime { get; set; }

        public string? company { get; set; }
        public string? kitIdentifier { get; set; }
        public string? kitDescription { get; set; }

        public string? userID { get; set; }
        public string? password { get; set; }

        /// <summary>
        /// These three flags and the cM bounds match the fields recorded per run in Gather_History,
        /// but here the bounds are ints, while Gather_History stores decimals.
        /// </summary>
        public bool gatherICW { get; set; }
        public bool gatherChromo { get; set; }
        public bool gatherTree { get; set; }

        public int minCM { get; set; }
        public int maxCM { get; set; }
    }

    public class Gather_History
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public string? company { get; set; }
        public string? kitIdentifier { get; set; }
        public string? kitDescription { get; set; }
        public string? userID { get; set; }

        public bool gatherICW { get; set; }
        public bool gatherChromo { get; set; }
        public bool gatherTree { get; set; }

        public decimal minCM { get; set; }
        public decimal maxCM { get; set; }

        public DateTime requestDate { get; set; }
        public DateTime startDate { get; set; }
        public DateTime endDate { get; set; }

        public decimal metricMaxCM { get; set; }
        public decimal metricMinCM { get; set; }
        public int metricMatchCount { get; set; }
        public int metricICWCount { get; set; }
        public int metricChromoCount { get; set; }
        public int metricTreeCount { get; set; }

        /// <summary>
        /// A DateTime left at its default has Year 1, so a run with no start time shows "Pending"
        /// and one with no end time shows empty text. Set dates are formatted with the current
        /// culture.
        /// </summary>
        public string StartDateDisp { get { if (startDate.Year > 1) { return startDate.ToString(); } return "Pending"; } }
        public string EndDateDisp { get { if (endDate.Year > 1) { return endDate.ToString(); } return string.Empty; } }
        /// <summary>
        /// Both bounds use two decimals: minCM 7 and maxCM 3500 give "7.00 to 3500.00".
        /// </summary>
        public string cMDisp { get { return minCM.ToString("0.00") + " to " + maxCM.ToString("0.00"); } }
        public string metriccMDisp { get { return metricMinCM.ToString("0.00") + " to " + metricMaxCM.ToString("0.00"); } }
    }

    public class Gather_History_Summary
    {
        public string? company { get; set; }
        public string? kitIdentifier { get; set; }
        public string? kitDescription { get; set; }
        public string? userID { get; set; }
        public DateTime LastRequestDate { get; set; }
        public decimal MaxCM { get; set; }
        public decimal MinCM { get; set; }
        public int MatchCount { get; set; }
        public int ICWCount { get; set; }
        public int ChromoCount { get; set; }
        public int TreeCount { get; set; }

        /// <summary>
        /// A MinCM of 9999 or more, or a MaxCM of 0 or less, shows as "Unknown". Example: MinCM 20,
        /// MaxCM 150.5 gives "20.00 to 150.50", and MinCM 9999, MaxCM 0 gives "Unknown to Unknown".
        /// </summary>
        public string cMDisp { get { string cMn = "Unknown"; if (MinCM < 9999) { cMn = MinCM.ToString("0.00"); }; string cMx = "Unknown"; if (MaxCM > 0) { cMx = MaxCM.ToString("0.00"); }; return cMn + " to " + cMx; } }
        public string MatchCountDisp { get { return MatchCount.ToString(); } }
        public string ICWCountDisp { get { return ICWCount.ToString(); } }
        public string ChromoCountDisp { get { return ChromoCount.ToString(); } }
        public string TreeCountDisp { get { return TreeCount.ToString(); } }
        public string LastRequestedDisp { get { return LastRequestDate.ToString(); } }
        /// <summary>
        /// Returns kitDescription as is, so this is null when the description is null, even though
        /// the property type is non-nullable string.
        /// </summary>
        public string KitDescriptionDisp { get { return kitDescription; } }
        public string CompanyDisp { get { return company; } }

    }

    public class DGIndividual
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int treeid{get;set;}
        public string? matchid{get;set;}
        public string? surname{get;set;}
        public string? given{get;set;}
        public string? birthdate{get;set;}
        public string? deathdate{get;set;}
        public string? birthplace{get;set;}
        public string? deathplace{get;set;}
        public string? sex{get;set;}
        public string? relid{get;set;}
        public string? personId{get;set;}
        public string? fatherId{get;set;}
        public string? motherId{get;set;}
        public string? spouseId{get;set;}
        public string? source{get;set;}
        public string? created_date{get;set;}
        /// <summary>
        /// Unlike the nullable dates in Ancestry_matchTrees, these are plain DateTime values, so a
        /// missing date reads as the default year-1 value.
        /// </summary>
        public DateTime birthdt1{get;set;}
        public DateTime birthdt2{get;set;}
        public DateTime deathdt1{get;set;}
        public DateTime deathdt2{get;set;}
    }

    public class DGTree
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string?  name { get; set; }
        public string? treeid { get; set; }
        public string? treeurl { get; set; }
        public string? basePersonId { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime UpdateDate { get; set; }

        //ancestry
        public string? matchID { get; set; }
        public string? source { get; set; }
        public string? sourceFilePath { get; set; }
    }

    public class DGPlace
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? place { get; set; }
        public double latitutde { get; set; }
        public double birthlongitutde { get; set; }

        public double deathlatitutde { get; set; }
        public double deathlongitutde { get; set; }

    }

    /// <summary>
    /// smart matches
    /// </summary>
    public class DGMatch
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int testid { get; set; }
        public string? matchid { get; set; }
        public string? name { get; set; }
        public string? first_name { get; set; }
        public string? last_name { get; set; }
        public string? estimated_relationship { get; set; }
        public decimal totalCM { get; set; }
        public decimal percent_shared { get; set; }
        public int num_segments { get; set; }
        public decimal largestCM { get; set; }
    }

    // gdw
    public class GWDSurname
    {
        public string? LastName { get; set; }
        public int Files { get; set; }
        public int People { get; set; }
    }

    public class GWDPerson
    {
        public string? LastName { get; set; }
        public string? FirstName { get; set; }
        public string? BirthDate { get; set; }
        public string? DeathDate { get; set; }
        public string? BirthLocation { get; set; }
        public string? DeathLocation { get; set; }
        public string? Sex { get; set; }
    }

    public class GWPerson
    {
        [PrimaryKey, AutoIncrement]
        public long Id { get; set; }
        /// <summary>
        /// Names and locations are stored as long values here rather than as text, unlike
        /// GWDPerson, which holds them as strings.
        /// </summary>
        public long LastName { get; set; }
        public long FirstName { get; set; }
        public System.DateTime BirthDate { get; set; }
        public System.DateTime DeathDate { get; set; }
        public long BirthLocation { get; set; }
        public long DeathLocation { get; set; }
        public string? sex { get; set; }


    }

    public class GWTree
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? name { get; set; }
        public string? treeid { get; set; }
        public System.DateTime CreateDate { get; set; }
        public System.DateTime UpdateDate { get; set; }
    }

    public class GWParents
    {
        [PrimaryKey, AutoIncrement]
        public long Id { get; set; }
        public long treeid { get; set; }
        public long father { get; set; }
        public long mother { get; set; }
    }

    public class GWTreePerson
    {
        [PrimaryKey, AutoIncrement]
        public long Id { get; set; }
        public long treeid { get; set; }
        public long personid { get; set; }
        public string? gedpersonid { get; set; }
    }

    public class GWLocation
    {
        [PrimaryKey, AutoIncrement]
        public long Id { get; set; }
        public string? coords { get; set; }
        public string? location { get; set; }
    }

    // myheritage 

    public class MH_Match
    {
        // db id
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        // my kit id
        public int kitId { get; set; }

        // distant relative kit
        public string? guid { get; set; }
        public string? name { get; set; }
        public string? first_name { get; set; }
        public string? last_name { get; set; }
        public string? age { get; set; }
        public string? birth_place { get; set; }
        public string? gender { get; set; }
        public string? country { get; set; }

        // managed by
        public string? creatorid { get; set; }
        public string? contact { get; set; }
        public string? manager { get; set; }
        public string? contact_manager { get; set; }
        public string? status { get; set; }

        // relationship
        public string? estimated_relationship { get; set; }
        public decimal totalCM { get; set; }
        public decimal percent_shared { get; set; }
        public int num_segments { get; set; }
        public decimal largestCM { get; set; }

        // tree data

        public bool has_tree { get; set; }
        public int tree_size { get; set; }
        public string? tree_url { get; set; }
        public string? person_url { get; set; }
        public int smart_matches { get; set; }
        public string? shared_surnames { get; set; }
        public string? surnames { get; set; }
        public string? notes { get; set; }

        public string? CreatedDate { get; set; }
        public string? icwRunDate { get; set; }
        public decimal icwcMlow { get; set; }
        public string? triagRunDate { get; set; }
        public string? treeRunDate { get; set; }
        public string? chromoRunDate { get; set; }
        public string? gmUploadDate { get; set; }

        // source ids
        public string? testid { get; set; }
        public string? matchid { get; set; }
        public string? match_detail_url { get; set; }

        //record status
        public string? GF_Sync { get; set; }
    }

    public class MH_ICW
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? id1 { get; set; }
        public string? id2 { get; set; }
        public decimal totalCM { get; set; }
        public decimal percent_shared { get; set; }
        public int num_segments { get; set; }

        public decimal triTotalCM { get; set; }
        public int triSegments { get; set; }
        public string? GF_Sync { get; set; }
    }

    public class MH_Triangulate
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? kitid { get; set; }
        public string? guid1 { get; set; }
        public string? guid2 { get; set; }
        public int chromosome { get; set; }
        public decimal cm { get; set; }
        public int start { get; set; }
        public int end { get; set; }
        public int snps { get; set; }
        public string? startrs { get; set; }
        public string? endrs { get; set; }
    }

    public class MH_Triag 
    {
    }

    /// <summary>
    /// Unlike the other MH_ classes, this has no PrimaryKey attribute; it pairs two integer ids.
    /// </summary>
    public class MH_ICW_Shared
    {
        public int kitId { get; set; }
        public int icwId { get; set; }
    }

    public class MH_Chromo
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? guid { get; set; }
        public string? guid1 { get; set; }
        public string? guid2 { get; set; }
        public int chromosome { get; set; }
        public decimal cm { get; set; }
        public int start { get; set; }
        public int end { get; set; }
        public int snps { get; set; }
        public string? startrs { get; set; }
        public string? endrs { get; set; }

        public string? GF_Sync { get; set; }
    }
    


    public class MH_Tree
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? treeurl { get; set; }
        public string? created_date { get; set; }
        public string? updated_date { get; set; }
    }
    

}
