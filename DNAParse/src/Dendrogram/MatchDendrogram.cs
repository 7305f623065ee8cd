/*
 * Holds a clustered set of DNA matches as a binary merge tree and derives clades, close-family
 * labels and CSV rows from it. Leaves are numbered 0..n-1 and merge m is node n+m; a merge's
 * children use either numbering, so parents and heights can be walked by index alone. The builder
 * fills Leaves, Links, Merges and LeafOrder/RowOf. Cut then slices the tree at a height, numbers
 * clades in LeafOrder sequence and calls LabelClades, which reads CloseFamily. The axis helpers
 * convert between heights, centimorgans and a 0..1 display fraction, using a log scale when
 * heights come from shared DNA.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DNAParse.Dendrogram
{
    public class MatchDendrogram
    {
        public List<DendrogramLeaf> Leaves { get; } = new List<DendrogramLeaf>();

        public List<DendrogramMerge> Merges { get; } = new List<DendrogramMerge>();

        public DendrogramLinkage Linkage { get; set; }

        public DendrogramMeasure Measure { get; set; }

        public bool NoCmBetweenMatches { get; set; }

        /// <summary>
        /// Largest cM between any two linked leaves; under SharedDna a height is CmTop minus the
        /// shared cM, so height 0 is the closest pair.
        /// </summary>
        public double CmTop { get; set; }

        /// <summary>
        /// Under SharedDna this undoes height = CmTop - cM, clamping heights above CmTop to 0 cM;
        /// other measures return the height unchanged. Example: CmTop 80 and height 50 give 30 cM.
        /// </summary>
        public double CmAt(double height)
        {
            return Measure == DendrogramMeasure.SharedDna ? Math.Max(0, CmTop - height) : height;
        }

        /// <summary>
        /// The subtraction is its own inverse, so this mirrors CmAt; 90 cM with CmTop 80 clamps to
        /// height 0.
        /// </summary>
        public double HeightAtCm(double cm)
        {
            return Measure == DendrogramMeasure.SharedDna ? Math.Max(0, CmTop - cm) : cm;
        }

        /// <summary>
        /// Linear heights are divided by the tallest merge (1 for an empty tree) and clamped to
        /// 0..1. Under SharedDna with a positive CmTop the fraction is log-scaled on cM instead:
        /// with CmTop 99, 99 cM gives 0, 9 cM gives 1 - ln 10 / ln 100 = 0.5, and 0 cM gives 1.
        /// </summary>
        public double AxisFraction(double height)
        {
            var span = MaxHeight > 0 ? MaxHeight : 1;
            if (Measure != DendrogramMeasure.SharedDna || CmTop <= 0)
            {
                return Math.Max(0, Math.Min(1, height / span));
            }
            var f = 1 - Math.Log(1 + CmAt(height)) / Math.Log(1 + CmTop);
            return Math.Max(0, Math.Min(1, f));
        }

        /// <summary>
        /// Inverse of AxisFraction after clamping the fraction to 0..1. With CmTop 99 and fraction
        /// 0.5 it computes e^(0.5·ln 100) - 1 = 9 cM, returned as height 90.
        /// </summary>
        public double HeightAtFraction(double fraction)
        {
            fraction = Math.Max(0, Math.Min(1, fraction));
            var span = MaxHeight > 0 ? MaxHeight : 1;
            if (Measure != DendrogramMeasure.SharedDna || CmTop <= 0)
            {
                return fraction * span;
            }
            return HeightAtCm(Math.Exp((1 - fraction) * Math.Log(1 + CmTop)) - 1);
        }

        /// <summary>
        /// Leaf indices in display order; RowOf is the inverse, giving each leaf's row.
        /// </summary>
        public int[] LeafOrder { get; set; } = Array.Empty<int>();

        public int[] RowOf { get; set; } = Array.Empty<int>();

        /// <summary>
        /// Per leaf, the other kept leaves it has a shared-match record with, mapped to the largest
        /// cM recorded for that pair.
        /// </summary>
        public Dictionary<int, double>[] Links { get; set; } = Array.Empty<Dictionary<int, double>>();

        public List<List<int>> Clades { get; } = new List<List<int>>();

        public List<DendrogramCloseRelative> CloseFamily { get; } = new List<DendrogramCloseRelative>();

        /// <summary>
        /// Parallel to Clades: the CloseFamily indices LabelClades tied to each clade, strongest
        /// first.
        /// </summary>
        public List<List<int>> CladeCloseFamily { get; } = new List<List<int>>();

        /// <summary>
        /// Per merge, the clade it lies in after the last Cut, or -1 when it is above the cut.
        /// </summary>
        public int[] MergeClade { get; set; } = Array.Empty<int>();

        public double CutHeight { get; private set; } = double.NaN;

        public int DroppedForLimit { get; set; }

        public int DroppedUnconnected { get; set; }

        public int LimitUsed { get; set; }

        /// <summary>
        /// Merges are stored in ascending height, so the last one is both the root and the tallest.
        /// </summary>
        public double MaxHeight => Merges.Count == 0 ? 0 : Merges[Merges.Count - 1].Height;

        /// <summary>
        /// Leaves whose subtree stays at or below height form groups; groups under max(2,
        /// minCladeSize) leaves get clade -1, so a lone leaf is never a clade. The 1e-12 tolerance
        /// keeps merges exactly at the cut inside.
        /// </summary>
        public void Cut(double height, int minCladeSize = 2)
        {
            CutHeight = height;
            var n = Leaves.Count;

            bool Under(int node) => node < n || Merges[node - n].Height <= height + 1e-12;

            Clades.Clear();
            foreach (var l in Leaves)
            {
                l.Clade = -1;
            }

            MergeClade = Enumerable.Repeat(-1, Merges.Count).ToArray();

            if (n == 0)
            {
                return;
            }

            var total = n + Merges.Count;
            var parent = new int[total];
            for (var node = 0; node < total; node++)
            {
                parent[node] = -1;
            }
            for (var m = 0; m < Merges.Count; m++)
            {
                parent[Merges[m].Left] = n + m;
                parent[Merges[m].Right] = n + m;
            }

            // Walking ids downward visits each parent before its children, because a merge only
            // names leaves and earlier merges. top ends as the highest ancestor still under the
            // cut, or -1 above it: if merges 0 and 1 are under but their parent is not, their
            // leaves get top n and n+1.
            var top = new int[total];
            for (var node = total - 1; node >= 0; node--)
            {
                if (!Under(node))
                {
                    top[node] = -1;
                    continue;
                }
                var above = parent[node];
                top[node] = above >= 0 && Under(above) ? top[above] : node;
            }

            // Groups collect leaves in LeafOrder sequence, so each clade lists its leaves in
            // display order; every leaf must be in LeafOrder, since the per-leaf lookup below
            // reads of for each one.
            var members = new Dictionary<int, List<int>>();
            foreach (var leaf in LeafOrder)
            {
                var root = top[leaf];
                if (!members.TryGetValue(root, out var list))
                {
                    members[root] = list = new List<int>();
                }
                list.Add(leaf);
            }

            // Clade numbers follow each group's first leaf in LeafOrder, so clade 0 is topmost on
            // screen; small groups are recorded as -1 once and skipped afterwards.
            var of = new Dictionary<int, int>();
            foreach (var node in LeafOrder)
            {
                var root = top[node];
                if (of.ContainsKey(root))
                {
                    continue;
                }
                if (members[root].Count < Math.Max(2, minCladeSize))
                {
                    of[root] = -1;
                    continue;
                }
                of[root] = Clades.Count;
                Clades.Add(members[root]);
            }

            for (var leaf = 0; leaf < n; leaf++)
            {
                Leaves[leaf].Clade = of[top[leaf]];
            }

            // Merges above the cut keep the -1 from the reset.
            for (var m = 0; m < Merges.Count; m++)
            {
                if (Merges[m].Height <= height + 1e-12)
                {
                    MergeClade[m] = of.TryGetValue(top[n + m], out var clade) ? clade : -1;
                }
            }

            LabelClades();
        }

        /// <summary>
        /// A relative labels a clade when at least half the clade shares with it and that share is
        /// at least 1.5 times its share of all leaves. Example: 6 of 10 (0.6) against 100 of 400
        /// leaves (0.25) passes, as 0.6 ≥ 0.375; one linked to 300 of 400 would need 1.125 and
        /// never passes.
        /// </summary>
        private void LabelClades()
        {
            CladeCloseFamily.Clear();
            var leafMatches = Leaves.Count;

            foreach (var clade in Clades)
            {
                var found = new List<(int i, double share)>();
                for (var k = 0; k < CloseFamily.Count; k++)
                {
                    var set = CloseFamily[k].Leaves;
                    var inClade = clade.Count(set.Contains);
                    var share = (double)inClade / clade.Count;
                    var background = leafMatches == 0 ? 0 : (double)set.Count / leafMatches;
                    if (share >= CloseFamilyCladeShare && share >= CloseFamilyLift * background)
                    {
                        found.Add((k, share));
                    }
                }
                CladeCloseFamily.Add(found.OrderByDescending(x => x.share)
                        .ThenByDescending(x => CloseFamily[x.i].SharedCm)
                        .Select(x => x.i)
                        .ToList());
            }
        }

        public IEnumerable<DendrogramCloseRelative> CloseFamilyOf(int leaf)
        {
            return CloseFamily.Where(r => r.Leaves.Contains(leaf));
        }

        public const double CloseFamilyCladeShare = 0.5;

        public const double CloseFamilyLift = 1.5;

        /// <summary>
        /// Rows go clade by clade (shown 1-based), unclustered leaves last, then by display row.
        /// Invariant culture keeps decimal points from clashing with the comma separator; cM values
        /// keep at most two decimals.
        /// </summary>
        public string ToCsv()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Clade,Clade size,Close family sharing with the clade,Match ID,Name,Shared cM,Segments,Longest block cM,Parent side,Shared matches in range,Notes");
            foreach (var i in LeafOrder.OrderBy(i => Leaves[i].Clade < 0 ? int.MaxValue : Leaves[i].Clade).ThenBy(i => RowOf[i]))
            {
                var l = Leaves[i];
                var inv = CultureInfo.InvariantCulture;
                sb.Append(l.Clade >= 0 ? (l.Clade + 1).ToString(inv) : "").Append(',');
                sb.Append(l.Clade >= 0 ? Clades[l.Clade].Count.ToString(inv) : "").Append(',');
                sb.Append(l.Clade >= 0 && l.Clade < CladeCloseFamily.Count
                        ? Csv(string.Join("; ", CladeCloseFamily[l.Clade].Select(r => CloseFamily[r].Name)))
                        : "").Append(',');
                sb.Append(Csv(l.Id)).Append(',').Append(Csv(l.Name)).Append(',');
                sb.Append(l.SharedCm.ToString("0.##", inv)).Append(',');
                sb.Append(l.SharedSegments.ToString(inv)).Append(',');
                sb.Append(l.LongestBlock.ToString("0.##", inv)).Append(',');
                sb.Append(l.Side).Append(',');
                sb.Append(l.SharedMatchesInRange.ToString(inv)).Append(',');
                sb.Append(Csv(l.Notes));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Null or empty gives an empty field. A leading =, +, - or @ gets an apostrophe so
        /// spreadsheet programs read the cell as text, not a formula. Fields with a comma, quote or
        /// line break are quoted with inner quotes doubled; others pass unchanged.
        /// </summary>
        private static string Csv(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            if ("=+-@".IndexOf(value[0]) >= 0)
            {
                value = "'" + value;
            }
            return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
