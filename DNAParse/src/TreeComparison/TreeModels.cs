using System;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse.TreeComparison
{
    /// <summary>
    /// One person of a family tree in the shape every comparison works on, whatever table it was
    /// read from (see TreePersonAdapter). PersonId, FatherId and MotherId are the tree's own ids;
    /// RelId is the Ahnentafel number (1 = the tree's root person, 0 = not numbered).
    /// </summary>
    public class TreePerson
    {
        public string PersonId { get; set; } = string.Empty;
        public string MatchId { get; set; } = string.Empty;
        public long RelId { get; set; }
        public int Generation { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string DisplayYears { get; set; } = string.Empty;
        public string Gender { get; set; } = string.Empty;
        public string? BirthDate { get; set; }
        public string? DeathDate { get; set; }
        public string? BirthPlace { get; set; }
        public string? DeathPlace { get; set; }
        public string? FatherId { get; set; }
        public string? MotherId { get; set; }
    }

    /// <summary>One person on the line from a common ancestor down to a tree's root.</summary>
    public class PathStep
    {
        public TreePerson Person { get; set; }
        /// <summary>0 for the ancestor itself, 1 for its child on the line, and so on.</summary>
        public int GenerationsFromAncestor { get; set; }
    }

    /// <summary>
    /// A person found in every compared tree, with the descent path in each tree keyed by the
    /// tree's match key.
    /// </summary>
    public class CommonAncestorResult
    {
        public TreePerson Ancestor { get; set; }
        public bool IsMRCA { get; set; }
        public Dictionary<string, List<PathStep>> PathsByMatch { get; set; }
            = new Dictionary<string, List<PathStep>>(StringComparer.OrdinalIgnoreCase);
    }

    public class TreeComparisonResult
    {
        public List<CommonAncestorResult> CommonAncestors { get; set; } = new List<CommonAncestorResult>();
        public List<string> DiagnosticLines { get; } = new List<string>();
        public string? ErrorMessage { get; set; }

        public bool HasResults => CommonAncestors != null && CommonAncestors.Count > 0;
    }

    /// <summary>
    /// Lookups over one tree, built once and reused across many pairwise comparisons
    /// (TreeComparisonEngine.ComparePairwise). The name indexes are built on first use.
    /// </summary>
    public class TreeIndex
    {
        /// <summary>First row wins for a repeated PersonId; rows without a PersonId are left out.</summary>
        public Dictionary<string, TreePerson> ByPersonId { get; }
        /// <summary>Last row wins for a repeated relid; only relids above 0.</summary>
        public Dictionary<long, TreePerson> ByRelId { get; }
        /// <summary>True when any person carries a relid above 0.</summary>
        public bool HasAhnentafel { get; }

        public Dictionary<string, List<TreePerson>> NameIndexExact { get; private set; }
        public Dictionary<string, List<TreePerson>> NameIndexFirst { get; private set; }
        public Dictionary<string, List<TreePerson>> NameIndexInitial { get; private set; }

        public TreeIndex(List<TreePerson> persons)
        {
            ByPersonId = new Dictionary<string, TreePerson>(StringComparer.OrdinalIgnoreCase);
            ByRelId = new Dictionary<long, TreePerson>();

            foreach (var p in persons ?? new List<TreePerson>())
            {
                if (p == null || string.IsNullOrEmpty(p.PersonId))
                    continue;
                if (!ByPersonId.ContainsKey(p.PersonId))
                    ByPersonId[p.PersonId] = p;
                if (p.RelId > 0)
                {
                    ByRelId[p.RelId] = p;
                    HasAhnentafel = true;
                }
            }
        }

        /// <summary>
        /// Builds the three name-key indexes (exact full name, first name, initial) once. The
        /// tree's root (relid 1) is left out, as in the N-way comparison, so a root person never
        /// becomes a shared ancestor.
        /// </summary>
        public void EnsureNameIndexes()
        {
            if (NameIndexExact != null)
                return;

            var exact = new Dictionary<string, List<TreePerson>>(StringComparer.OrdinalIgnoreCase);
            var first = new Dictionary<string, List<TreePerson>>(StringComparer.OrdinalIgnoreCase);
            var initial = new Dictionary<string, List<TreePerson>>(StringComparer.OrdinalIgnoreCase);

            foreach (var p in ByPersonId.Values)
            {
                if (p.RelId == 1)
                    continue;
                AddKey(exact, TreeComparisonEngine.MakeNameKey(p.DisplayName, TreeComparisonEngine.NameKeyMode.ExactFullName), p);
                AddKey(first, TreeComparisonEngine.MakeNameKey(p.DisplayName, TreeComparisonEngine.NameKeyMode.FirstNameOnly), p);
                AddKey(initial, TreeComparisonEngine.MakeNameKey(p.DisplayName, TreeComparisonEngine.NameKeyMode.InitialOnly), p);
            }

            NameIndexFirst = first;
            NameIndexInitial = initial;
            NameIndexExact = exact;
        }

        private static void AddKey(Dictionary<string, List<TreePerson>> index, string key, TreePerson p)
        {
            if (key == null)
                return;
            if (!index.TryGetValue(key, out var list))
            {
                list = new List<TreePerson>();
                index[key] = list;
            }
            list.Add(p);
        }
    }

    /// <summary>
    /// Maps spelling variants of common surnames to one canonical spelling, so that name keys
    /// (TreeComparisonEngine.MakeNameKey) of the same family written two ways line up. Input is
    /// an upper-cased surname token; a surname with no entry is returned unchanged. Closed list,
    /// like NicknameMap.
    /// </summary>
    public static class SurnameVariantMap
    {
        public static string Canonicalize(string upperSurname)
        {
            if (string.IsNullOrEmpty(upperSurname)) return upperSurname;
            return _map.TryGetValue(upperSurname, out var canonical) ? canonical : upperSurname;
        }

        // Each group: canonical spelling first, then its variants.
        private static readonly string[][] _groups =
        {
            new[] { "SMITH", "SMYTH", "SMYTHE", "SMITHE" },
            new[] { "JOHNSON", "JONSON" },
            new[] { "THOMPSON", "THOMSON", "TOMPSON" },
            new[] { "PETERSON", "PETERSEN" },
            new[] { "ANDERSON", "ANDERSEN" },
            new[] { "HANSON", "HANSEN" },
            new[] { "NIELSEN", "NIELSON", "NILSEN", "NILSON" },
            new[] { "OLSON", "OLSEN" },
            new[] { "LARSON", "LARSEN" },
            new[] { "JENSEN", "JENSON" },
            new[] { "CHRISTENSEN", "CHRISTENSON" },
            new[] { "RASMUSSEN", "RASMUSSON", "RASMUSEN" },
            new[] { "MEYER", "MEIER", "MAYER", "MAIER", "MYER" },
            new[] { "SCHMIDT", "SCHMITT", "SCHMID", "SCHMIT" },
            new[] { "SCHNEIDER", "SNYDER", "SNIDER", "SCHNIEDER" },
            new[] { "MILLER", "MUELLER", "MÜLLER", "MULLER" },
            new[] { "REID", "REED", "READ", "REIDE" },
            new[] { "GREY", "GRAY" },
            new[] { "CLARK", "CLARKE", "CLERK" },
            new[] { "BROWN", "BROWNE" },
            new[] { "GREEN", "GREENE" },
            new[] { "COOK", "COOKE" },
            new[] { "WAITE", "WAIT", "WAYTE" },
            new[] { "PAYNE", "PAIN", "PAINE" },
            new[] { "WHITE", "WHYTE" },
            new[] { "PHILLIPS", "PHILIPS" },
            new[] { "MATTHEWS", "MATHEWS" },
            new[] { "STEPHENS", "STEVENS" },
            new[] { "STEPHENSON", "STEVENSON" },
            new[] { "DAVIES", "DAVIS" },
            new[] { "HARRIS", "HARRISS" },
            new[] { "ALLEN", "ALLAN", "ALLYN" },
            new[] { "BAILEY", "BAILY", "BAYLEY", "BAYLIE" },
            new[] { "CARTER", "CARTAR" },
            new[] { "FOSTER", "FORSTER" },
            new[] { "HOLLAND", "HOLAND" },
            new[] { "HAYES", "HAYS", "HAIES" },
            new[] { "KELLY", "KELLEY", "KELLIE" },
            new[] { "MURPHY", "MURPHEY" },
            new[] { "O'BRIEN", "OBRIEN", "O'BRYAN", "OBRYAN" },
            new[] { "MCDONALD", "MACDONALD" },
            new[] { "MCKENZIE", "MACKENZIE" },
            new[] { "MCLEAN", "MACLEAN" },
            new[] { "MCKAY", "MACKAY", "MCKAYE" },
            new[] { "WILLIAMSON", "WILLIAMSEN" },
        };

        private static readonly Dictionary<string, string> _map = BuildMap();

        private static Dictionary<string, string> BuildMap()
        {
            var map = new Dictionary<string, string>();
            foreach (var group in _groups)
                foreach (var name in group.Skip(1))
                    map[name] = group[0];
            return map;
        }
    }
}
