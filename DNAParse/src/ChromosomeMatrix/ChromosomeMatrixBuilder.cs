using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseCore;

namespace DNAParse.ChromosomeMatrix;

/// <summary>
/// Builds per-chromosome segment matrices from match, ICW and segment data.
/// A cell (row, column) is on the list when both rows belong to the same person or an ICW
/// links the column's person to the row's person; it is shared when the segments also overlap enough.
/// </summary>
public static class ChromosomeMatrixBuilder
{
    /// <summary>
    /// Default minimum overlap (cM) for listing two overlapping segments of unlinked kits
    /// as an "Other Parent" pair.
    /// </summary>
    public const double DefaultOtherParentOverlapCm = 15;

    /// <param name="matches">kit ID -> match</param>
    /// <param name="icws">all ICW rows</param>
    /// <param name="chromos">all chromosome segment rows</param>
    /// <param name="ancestors">per-match tree ancestors (optional)</param>
    /// <param name="options">build options</param>
    public static ChromosomeMatrixResult Build(
        IDictionary<string, CMA_Match> matches,
        IEnumerable<CMA_ICW> icws,
        IEnumerable<CMA_Chromo> chromos,
        IEnumerable<CL_Ancestor>? ancestors,
        ChromosomeMatrixOptions options)
    {
        // Materialized once because the ICW rows are walked four times below and a lazy source
        // would be re-enumerated each time.
        List<CMA_ICW> icwList = icws.ToList();

        // compound keys ("AB") of every directed ICW pair
        HashSet<string> icwKeys = new(StringComparer.Ordinal);
        foreach (CMA_ICW i in icwList)
        {
            // Key order is ICW ID, then match ID. BuildChromosome looks up the column's person
            // followed by the row's person, so the two must stay in step.
            icwKeys.Add(i.ICWID + i.MatchID);
        }

        // segment rows that carry a kit ID
        List<CMA_Chromo> rows = chromos
            .Where(c => c.KitID != null)
            .ToList();

        Dictionary<string, CMA_Match> kept = new(StringComparer.Ordinal);

        HashSet<string> icwMatches = new(icwList.Where(i => i.ICWID != null).Select(i => i.ICWID!), StringComparer.Ordinal);
        // Rows listing a match as its own ICW are ignored, so a self-row alone doesn't qualify a
        // kit's segments.
        HashSet<string> icwTargetsOfOthers = new(icwList
            .Where(i => i.ICWID != null && i.MatchID != i.ICWID)
            .Select(i => i.ICWID!), StringComparer.Ordinal);
        HashSet<string> chromoKits = new(rows.Select(c => c.KitID!), StringComparer.Ordinal);
        foreach (KeyValuePair<string, CMA_Match> e in matches)
        {
            // With IncludeNonIcw set, every match is kept. Otherwise a kit needs both an ICW entry
            // and at least one segment row.
            if (options.IncludeNonIcw || (icwMatches.Contains(e.Key) && chromoKits.Contains(e.Key)))
            {
                kept[e.Key] = e.Value;
            }
        }

        // Keeping only kept kits means the matches indexer in BuildChromosome cannot miss. The SNP
        // filter drops a row only when MinSnps is positive and the count is between 1 and MinSnps
        // - 1. Counts of zero or less pass, and so would a null count, because the comparisons are
        // negated.
        rows = rows
            .Where(c => kept.ContainsKey(c.KitID!)
                     && (options.IncludeNonIcw || icwTargetsOfOthers.Contains(c.KitID!))
                     && (options.MinSnps <= 0 || !(c.SNPS < options.MinSnps) || !(c.SNPS > 0)))
            .ToList();

        ChromosomeMatrixResult result = new(kept);

        // pairwise shared cM for the detail view — every directed ICW, matched kit or not
        foreach (CMA_ICW i in icwList)
        {
            // Both directions of a pair land on one PairKey, so the last row read wins. Missing or
            // non-positive cM is skipped.
            if (i.SharedCM is decimal cm && cm > 0 && i.MatchID != null && i.ICWID != null)
            {
                result.PairCm[ChromosomeMatrixResult.PairKey(i.MatchID, i.ICWID)] = (double)cm;
            }
        }

        int[] chromNumbers = options.Chromosome > 0
            ? [options.Chromosome]
            : Enumerable.Range(1, 23).ToArray();

        foreach (int chrom in chromNumbers)
        {
            // Sorting by Start is required: the Other Parent scan stops at the first
            // non-overlapping row, and FindGroups only groups consecutive rows.
            List<CMA_Chromo> groupRows = rows
                .Where(c => c.Chromosome == chrom)
                .OrderBy(c => c.Start)
                .ToList();

            if (groupRows.Count == 0)
            {
                continue;
            }

            result.Chromosomes[chrom] = BuildChromosome(
                chrom, groupRows, kept, icwKeys, options.MinOverlapCm, options.OtherParentMinCm);
        }

        if (ancestors != null)
        {
            result.AncestorsByMatch = ancestors
                .Where(a => a.MatchID != null
                         && kept.ContainsKey(a.MatchID!)
                         && !string.IsNullOrEmpty(a.Surname)
                         && a.Surname != "Unknown")
                .GroupBy(a => a.MatchID!, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
        }

        return result;
    }

    /// <summary>
    /// rows must be sorted by Start and keyed in matches. Every array built here is rows.Count
    /// square.
    /// </summary>
    private static ChromosomeMatrix BuildChromosome(
        int chromosome,
        List<CMA_Chromo> rows,
        Dictionary<string, CMA_Match> matches,
        HashSet<string> icwKeys,
        double minOverlapCm,
        double otherParentMinCm)
    {
        int n = rows.Count;
        string[] people = rows.Select(r => matches[r.KitID!].MatchID ?? r.KitID!).ToArray();

        // a cell is on the list when both rows belong to the same person or an ICW links the
        // column's person to the row's person; it is shared when the segments also overlap enough
        bool[][] shared = new bool[n][];
        bool[][] onList = new bool[n][];
        for (int row = 0; row < n; row++)
        {
            shared[row] = new bool[n];
            onList[row] = new bool[n];
            for (int col = 0; col < n; col++)
            {
                // This is not symmetric: it needs an ICW naming the column's person as an ICW of
                // the row's person.
                onList[row][col] = people[col] == people[row] || icwKeys.Contains(people[col] + people[row]);
                // The diagonal is always shared, which FindGroups relies on. With MinOverlapCm at
                // 0 or less, every on-list cell is shared, whether the segments overlap or not.
                shared[row][col] = onList[row][col]
                    && (row == col || minOverlapCm <= 0 || OverlapCm(rows[row], rows[col]) >= minOverlapCm);
            }
        }

        int[][] groupCells = FindGroups(shared);

        ChromosomeMatrix matrix = new(chromosome, rows, shared, groupCells) { OnList = onList };

        double threshold = otherParentMinCm > 0 ? otherParentMinCm : DefaultOtherParentOverlapCm;
        for (int a = 0; a < n; a++)
        {
            // Each pair is tried once, with a < b. Since rows are sorted by Start, once rows[b]
            // starts at or after the end of rows[a], no later row overlaps rows[a].
            for (int b = a + 1; b < n && rows[b].Start < rows[a].End; b++)
            {
                if (people[a] == people[b] || onList[a][b] || onList[b][a])
                {
                    continue;
                }

                double cm = OverlapCm(rows[a], rows[b]);
                if (cm >= threshold)
                {
                    matrix.OtherParentPairs.Add(new OverlapPair(a, b, cm));
                }
            }
        }
        matrix.OtherParentPairs.Sort((x, y) => y.OverlapCm.CompareTo(x.OverlapCm));

        SortedDictionary<int, List<int>> groupMembers = new();
        for (int row = 0; row < n; row++)
        {
            // The diagonal cell holds the row's group. It is 0 when the row was never grouped or
            // was cleared.
            int id = groupCells[row][row];
            if (id == 0)
            {
                continue;
            }

            if (!groupMembers.TryGetValue(id, out List<int>? members))
            {
                groupMembers[id] = members = new List<int>();
            }

            members.Add(row);
        }

        int groupNumber = 0;
        // Members are added in ascending row order, so Value[0] is the first row and groups are
        // numbered by earliest start.
        foreach (KeyValuePair<int, List<int>> g in groupMembers.OrderBy(k => k.Value[0]))
        {
            List<int> members = g.Value;
            List<CMA_Chromo> rowsOfGroup = members.Select(r => rows[r]).ToList();
            // Latest start and earliest end give the stretch every member covers. For example,
            // 10-50 and 30-80 overlap at 30-50, while the span is 10-80.
            decimal spanStart = rowsOfGroup.Max(s => s.Start);
            decimal spanEnd = rowsOfGroup.Min(s => s.End);

            matrix.Groups.Add(new SegmentGroup
            {
                Number = ++groupNumber,
                GroupId = g.Key,
                Chromosome = chromosome,
                Rows = members,
                SpanStart = rowsOfGroup.Min(s => s.Start),
                SpanEnd = rowsOfGroup.Max(s => s.End),
                OverlapStart = spanEnd > spanStart ? spanStart : null,
                OverlapEnd = spanEnd > spanStart ? spanEnd : null
            });
        }

        return matrix;
    }

    /// <summary>
    /// Bp overlap of two segments expressed as the smaller of the two proportional cM values —
    /// the amount of chromosome the two segments have in common.
    /// </summary>
    public static double OverlapCm(CMA_Chromo a, CMA_Chromo b)
    {
        decimal from = Math.Max(a.Start, b.Start);
        decimal to = Math.Min(a.End, b.End);
        // Each share is the segment's cM scaled by the overlap's fraction of its own length. For
        // example, 0-100 bp at 10 cM and 50-250 bp at 8 cM give 5 and 2, so the result is 2. A
        // zero-length segment gives 0.
        double Part(CMA_Chromo s) => s.End > s.Start ? (double)((to - from) / (s.End - s.Start) * s.cM) : 0;
        return to <= from ? 0 : Math.Min(Part(a), Part(b));
    }

    /// <summary>
    /// Groups consecutive rows of a segment matrix: repeatedly takes the longest unassigned row
    /// range whose first and last rows share segments with at least half of the range, gives it
    /// a group id, and clears rows that share with less than half of it.
    /// </summary>
    /// <returns>a square matrix of group ids (0 where the cell has no group)</returns>
    public static int[][] FindGroups(bool[][] shared)
    {
        int n = shared.Length;
        int[][] groupIds = new int[n][];
        int[][] prefix = new int[n][];
        for (int row = 0; row < n; row++)
        {
            groupIds[row] = new int[n];
            prefix[row] = new int[n + 1];
            for (int col = 0; col < n; col++)
            {
                // prefix[row][k] counts shared cells in columns 0..k-1. For example, row T,F,T,T
                // gives 0,1,1,2,3.
                prefix[row][col + 1] = prefix[row][col] + (shared[row][col] ? 1 : 0);
            }
        }

        // Both ends are inclusive: for the row above, SegmentsIn(row, 1, 3) is 3 - 1 = 2.
        int SegmentsIn(int row, int from, int to) => prefix[row][to + 1] - prefix[row][from];

        HashSet<int> assigned = new();
        int nextGroup = 1;

        while (true)
        {
            int bestLength = 0;
            int bestStart = 0;
            int bestEnd = 0;

            for (int i = 0; i < n; i++)
            {
                if (assigned.Contains(i))
                {
                    continue;
                }

                // extend the range up to the next assigned row
                int end = i + 1;
                while (end < n && !assigned.Contains(end))
                {
                    end++;
                }

                // find the longest range whose first and last rows each share with at least half of it
                int subEnd = 0;
                int subStart = 0;
                // Searching inward from the far end makes the first hit the longest range. The - 1
                // drops the row's own cell: for i..i+4, half is 2, so each end row needs 3 shared
                // cells, counting itself.
                for (int e = end - 1; e > i; e--)
                {
                    double half = (e - i) / 2.0;
                    if ((SegmentsIn(i, i, e) - 1) >= half && (SegmentsIn(e, i, e) - 1) >= half)
                    {
                        subEnd = e;
                        // subStart holds the range's row count, not a start.
                        subStart = e - i + 1;
                        break;
                    }
                }

                // The comparison is strictly greater, so ties keep the earliest start. A row with
                // no range leaves subEnd at 0, which never wins.
                if (subEnd - i > bestEnd - bestStart)
                {
                    bestLength = subStart;
                    bestStart = i;
                    bestEnd = subEnd;
                }
            }

            if (bestLength == 0)
            {
                break;
            }

            // Every row of the range is marked assigned, even rows cleared below, so no later
            // range takes them.
            for (int i = bestStart; i <= bestEnd; i++)
            {
                assigned.Add(i);
                for (int j = bestStart; j <= bestEnd; j++)
                {
                    groupIds[i][j] = nextGroup;
                }
            }

            // clear rows of the group that share with less than half of it
            double rowCount = bestLength / 2.0;
            // Here the row's own cell counts: in a 6-row range, a row needs 3 shared cells to
            // stay.
            for (int i = bestStart; i <= bestEnd; i++)
            {
                if (SegmentsIn(i, bestStart, bestEnd) < rowCount)
                {
                    for (int j = bestStart; j <= bestEnd; j++)
                    {
                        groupIds[i][j] = 0;
                        // Clearing the column as well zeroes the diagonal, so the row drops out of
                        // GroupOfRow and the member lists.
                        groupIds[j][i] = 0;
                    }
                }
            }

            nextGroup++;
        }

        return groupIds;
    }
}
