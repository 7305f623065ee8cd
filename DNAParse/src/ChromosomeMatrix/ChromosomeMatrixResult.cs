using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseCore;

namespace DNAParse.ChromosomeMatrix;

public class ChromosomeMatrixResult
{
    /// <summary>
    /// The dictionary is stored as given. Build passes its kept matches, keyed by kit ID.
    /// </summary>
    public ChromosomeMatrixResult(Dictionary<string, CMA_Match> matches)
    {
        Matches = matches;
    }

    /// <summary>kit ID -> match</summary>
    public Dictionary<string, CMA_Match> Matches { get; }

    /// <summary>
    /// Keyed by chromosome number, ascending. Only chromosomes that had segment rows appear.
    /// </summary>
    public SortedDictionary<int, ChromosomeMatrix> Chromosomes { get; } = new();

    /// <summary>
    /// Pairwise shared cM between two matched DNA kits, keyed by
    /// <see cref="PairKey"/>(first match ID, second match ID) — taken from the ICW table.
    /// </summary>
    public Dictionary<(string a, string b), double> PairCm { get; } = new();

    /// <summary>tree ancestors of each matched DNA kit, keyed by match ID</summary>
    public Dictionary<string, List<CL_Ancestor>> AncestorsByMatch { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Canonical (order-independent) key for a pair of matches.</summary>
    public static (string, string) PairKey(string a, string b)
    {
        // Ordinal comparison gives the same tuple whichever order the two IDs come in.
        return string.CompareOrdinal(a, b) <= 0 ? (a, b) : (b, a);
    }

    /// <summary>Shared cM between two matches, if ICW data links them.</summary>
    public double? CmBetween(string a, string b)
    {
        return PairCm.TryGetValue(PairKey(a, b), out double cm) ? cm : null;
    }

    public IEnumerable<SegmentGroup> AllGroups => Chromosomes.Values.SelectMany(c => c.Groups);

    /// <summary>
    /// Ancestors held by two or more of the kits in a group, most shared first.
    /// </summary>
    public List<(CL_Ancestor ancestor, List<string> kits)> CommonAncestors(SegmentGroup group)
    {
        ChromosomeMatrix matrix = Chromosomes[group.Chromosome];
        // A kit with several rows in the group is counted once.
        List<string> kits = group.Rows.Select(r => matrix.Rows[r].KitID!).Distinct().ToList();

        List<(CL_Ancestor, List<string>)> holders = new();
        foreach (string kit in kits)
        {
            if (!AncestorsByMatch.TryGetValue(kit, out List<CL_Ancestor>? list))
            {
                continue;
            }

            foreach (CL_Ancestor a in list)
            {
                // Ancestors are matched with ==, so two records merge only when == holds for them.
                int index = holders.FindIndex(h => h.Item1 == a);
                if (index < 0)
                {
                    holders.Add((a, new List<string> { kit }));
                }
                else if (!holders[index].Item2.Contains(kit))
                {
                    holders[index].Item2.Add(kit);
                }
            }
        }

        // OrderByDescending is stable, so ancestors with equal counts keep first-seen order.
        return holders
            .Where(h => h.Item2.Count >= 2)
            .OrderByDescending(h => h.Item2.Count)
            .ToList();
    }
}
