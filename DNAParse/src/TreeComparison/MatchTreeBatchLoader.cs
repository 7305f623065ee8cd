using System.Collections.Generic;
using System.Threading.Tasks;
using DatabaseCore;

namespace DNAParse.TreeComparison
{
    /// <summary>
    /// Loads and normalizes match-tree data for a batch of matches, keyed by
    /// match GUID — one Dictionary&lt;matchGuid, TreePerson-list&gt;. Wraps the
    /// per-company DBManager calls + <see cref="TreePersonAdapter"/> conversions
    /// behind one empty-result contract.
    /// </summary>
    public static class MatchTreeBatchLoader
    {
        /// <summary>Why a load didn't produce normalized trees.</summary>
        public enum LoadOutcome
        {
            Loaded,                // TreesByMatch populated
            ServiceNotSupported,   // 23andMe has no per-match tree data in gather data
            NoTreeData,            // batch came back empty
        }

        /// <summary>
        /// Non-loaded results keep the empty default TreesByMatch, so callers can iterate it
        /// without a null check.
        /// </summary>
        public class LoadResult
        {
            // Match GUID -> normalized TreePersons. Empty when Outcome != Loaded.
            public Dictionary<string, List<TreePerson>> TreesByMatch { get; set; } =
                new Dictionary<string, List<TreePerson>>(System.StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// The default is Loaded, so a result built without setting Outcome reads as success.
            /// </summary>
            public LoadOutcome Outcome { get; set; } = LoadOutcome.Loaded;

            /// <summary>User-facing reason when Outcome != Loaded (lets each caller phrase it).</summary>
            public string Message { get; set; }
        }

        /// <summary>
        /// Load match trees for <paramref name="matchGuids"/> under <paramref name="company"/>,
        /// normalized. Batch-call branching:
        ///   GEDmatch / Gedmatch / Genesis -> GetGedmatchWikiTreeForMatches
        ///   FTDNA                          -> GetFtdnaTreeForMatches
        ///   MyHeritage                     -> GetMHTreeForMatches
        ///   23andMe                        -> unsupported (returns ServiceNotSupported)
        ///   default (Ancestry)             -> GetMatchTreeForMatches
        /// A 23andMe service or an empty result returns a non-Loaded outcome
        /// rather than throwing.
        /// </summary>
        public static async Task<LoadResult> LoadAsync(string company,
                                                       List<string> matchGuids,
                                                       DBManager dbM,
                                                       System.Threading.CancellationToken ct = default)
        {
            // This check runs before any database call, so dbM is not touched for 23andMe. Like
            // every other company test here, it is case-insensitive.
            if (string.Equals(company, "23andMe", System.StringComparison.OrdinalIgnoreCase))
            {
                // Only this result names the company, so the text reflects the casing the caller
                // passed.
                return new LoadResult
                {
                    Outcome = LoadOutcome.ServiceNotSupported,
                    Message = "Tree comparison isn't available for " + company +
                              " matches — those services don't include per-match family trees in our gather data. " +
                              "Use the WikiTree-linked path instead."
                };
            }

            // Every branch below either returns early or assigns this.
            Dictionary<string, List<TreePerson>> normalized;

            // Genesis shares the GEDmatch query and adapter.
            if (string.Equals(company, "GEDmatch", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(company, "Gedmatch", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(company, "Genesis", System.StringComparison.OrdinalIgnoreCase))
            {
                List<DGIndividual> rows = await dbM.GetGedmatchWikiTreeForMatches(matchGuids);
                // An empty batch becomes NoTreeData instead of a Loaded result with no trees.
                if (rows.Count == 0)
                {
                    return new LoadResult
                    {
                        Outcome = LoadOutcome.NoTreeData,
                        Message = "No WikiTree-linked family tree data found for the selected GedMatch matches. " +
                                  "Re-run the GedMatch gather with the Tree option enabled to pull each match's WikiTree."
                    };
                }
                // The GEDmatch query returns DGIndividual rows, the same type as FTDNA, so both go
                // through the FTDNA adapter.
                normalized = TreePersonAdapter.FromFtdnaIndividuals(rows);
            }
            else if (string.Equals(company, "FTDNA", System.StringComparison.OrdinalIgnoreCase))
            {
                List<DGIndividual> rows = await dbM.GetFtdnaTreeForMatches(matchGuids);
                if (rows.Count == 0)
                {
                    return new LoadResult
                    {
                        Outcome = LoadOutcome.NoTreeData,
                        Message = "No FTDNA family tree data found for the selected matches. Tree data must be gathered first."
                    };
                }
                normalized = TreePersonAdapter.FromFtdnaIndividuals(rows);
            }
            else if (string.Equals(company, "MyHeritage", System.StringComparison.OrdinalIgnoreCase))
            {
                List<MH_Ancestors> rows = await dbM.GetMHTreeForMatches(matchGuids);
                if (rows.Count == 0)
                {
                    return new LoadResult
                    {
                        Outcome = LoadOutcome.NoTreeData,
                        Message = "No MyHeritage family tree data found for the selected matches. Tree data must be gathered first."
                    };
                }
                normalized = TreePersonAdapter.FromMHAncestors(rows);
            }
            else
            {
                // Default branch — unknown hub names route through Ancestry's
                // tree store.
                List<Ancestry_matchTrees> rows = await dbM.GetMatchTreeForMatches(matchGuids);
                // Any company not matched above lands here. That includes a null company, because
                // string.Equals with null returns false.
                if (rows.Count == 0)
                {
                    return new LoadResult
                    {
                        Outcome = LoadOutcome.NoTreeData,
                        Message = "No family tree data found for the selected matches. Tree data must be gathered first."
                    };
                }
                normalized = TreePersonAdapter.FromAncestryMatchTrees(rows);
            }

            // The adapter's dictionary replaces the default one, so key comparison follows
            // whatever the adapter built. Message stays null on success.
            return new LoadResult { Outcome = LoadOutcome.Loaded, TreesByMatch = normalized };
        }
    }
}
