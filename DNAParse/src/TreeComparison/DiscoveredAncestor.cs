using System.Collections.Generic;

namespace DNAParse.TreeComparison
{
    /// <summary>
    /// One ancestor discovered by <see cref="SharedAncestorScanner"/> — a
    /// merge-key equivalence class observed on two or more matches' trees.
    /// </summary>
    public class DiscoveredAncestor
    {
        /// <summary>Person row representing this ancestor.</summary>
        public TreePerson Representative { get; set; } = new TreePerson();

        /// <summary>Distinct matches that observed this ancestor (includes reference when applicable).</summary>
        public HashSet<string> MatchGuids { get; set; } =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Source ids carried by enrichment rows that landed in this class.</summary>
        public HashSet<string> EnrichmentSourceIds { get; set; } =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>The person row this ancestor was seen as, per match.</summary>
        public Dictionary<string, TreePerson> PersonByMatch { get; set; } =
            new Dictionary<string, TreePerson>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Subset of <see cref="MatchGuids"/> whose attribution is
        /// questionable and worth confirming. Guids leave this set when an
        /// exclusion scrubs them (see <see cref="DiscoveryExclusions"/>).</summary>
        public HashSet<string> QuestionableMatchGuids { get; set; } =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>True when the matched person's own tree is among the observations.</summary>
        public bool IncludesReference { get; set; }

        /// <summary>True when at least one enrichment row landed in this class.</summary>
        public bool IncludesEnrichment { get; set; }

        /// <summary>Distinct observed matches, excluding the matched person's own reference tree.</summary>
        public int MatchCount => IncludesReference ? MatchGuids.Count - 1 : MatchGuids.Count;
    }

    /// <summary>Result of a shared-ancestor scan.</summary>
    public class SharedAncestorScanResult
    {
        /// <summary>
        /// DiscoveryExclusions.Apply shrinks this list in place. A discovery is dropped when its
        /// MatchCount falls below two and it has neither reference nor enrichment. MatchCount is
        /// the guid count minus one when the reference is included, so 3 guids with the reference
        /// count as 2.
        /// </summary>
        public List<DiscoveredAncestor> Discoveries { get; set; } = new List<DiscoveredAncestor>();
        public int PersonsScanned { get; set; }

        /// <summary>Match level this result was scanned at.</summary>
        public int MatchLevel { get; set; }
        public int KeysObserved { get; set; }
    }
}
