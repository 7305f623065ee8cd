using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DNAParse.GarravikClustering
{
    /// <summary>One segment a match shares with the kit owner (positions in base pairs).</summary>
    public class WicSegment
    {
        public WicSegment(int chromosome, decimal start, decimal end, decimal cm)
        {
            Chromosome = chromosome;
            Start = start;
            End = end;
            Cm = cm;
        }

        public int Chromosome { get; }
        public decimal Start { get; }
        public decimal End { get; }
        public decimal Cm { get; }
    }

    /// <summary>A stretch of one chromosome where two or more members' segments overlap.</summary>
    public class WicSegmentOverlap
    {
        public int Chromosome { get; set; }
        public decimal Start { get; set; }
        public decimal End { get; set; }
        public List<string> MemberIds { get; set; } = new List<string>();
        public List<string> MemberNames { get; set; } = new List<string>();

        /// <summary>"X" for chromosome 23, otherwise the number.</summary>
        public string ChromosomeDisplay => Chromosome == 23 ? "X" : Chromosome.ToString(CultureInfo.InvariantCulture);
        public int MemberCount => MemberIds.Count;
        /// <summary>Member names when resolved, otherwise the ids.</summary>
        public string MembersDisplay => string.Join(", ", MemberNames.Count > 0 ? MemberNames : MemberIds);
    }

    /// <summary>Finds where cluster members' segments overlap.</summary>
    public static class SegmentOverlaps
    {
        /// <summary>A base-pair position in megabases with two decimals, e.g. 12345678 gives "12.35".</summary>
        public static string Mb(decimal position) =>
            (position / 1_000_000m).ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// The maximal stretches, per chromosome, covered by segments of at least two different
        /// members, each with the members covering it. Where the set of covering members changes,
        /// a new stretch starts. Ordered by chromosome, then start.
        /// </summary>
        public static List<WicSegmentOverlap> Regions(Dictionary<string, List<WicSegment>> segmentsByMember)
        {
            var result = new List<WicSegmentOverlap>();
            if (segmentsByMember == null) return result;

            var byChromosome = segmentsByMember
                .SelectMany(kvp => (kvp.Value ?? new List<WicSegment>())
                    .Where(s => s.End > s.Start)
                    .Select(s => (Member: kvp.Key, Segment: s)))
                .GroupBy(x => x.Segment.Chromosome)
                .OrderBy(g => g.Key);

            foreach (var chromosome in byChromosome)
            {
                var segments = chromosome.ToList();
                var points = segments.SelectMany(x => new[] { x.Segment.Start, x.Segment.End })
                    .Distinct().OrderBy(p => p).ToList();
                WicSegmentOverlap current = null;
                for (int i = 0; i + 1 < points.Count; i++)
                {
                    decimal from = points[i], to = points[i + 1];
                    var members = segments
                        .Where(x => x.Segment.Start <= from && x.Segment.End >= to)
                        .Select(x => x.Member)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(m => m, StringComparer.Ordinal)
                        .ToList();
                    if (members.Count < 2)
                    {
                        current = null;
                        continue;
                    }
                    if (current != null && current.End == from && current.MemberIds.SequenceEqual(members))
                    {
                        current.End = to;
                        continue;
                    }
                    current = new WicSegmentOverlap
                    {
                        Chromosome = chromosome.Key,
                        Start = from,
                        End = to,
                        MemberIds = members
                    };
                    result.Add(current);
                }
            }
            return result;
        }
    }
}
