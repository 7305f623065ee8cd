/*
 * Turns DNA matches and their shared-match records into a MatchDendrogram. Build keeps matches
 * within the cM range, ranks them by cM, links pairs named together in shared-match records,
 * applies the unconnected filter and size limit, and computes a condensed distance triangle from
 * either shared cM or the overlap of shared-match lists. ClusterHalf clusters that triangle and
 * Order lays the leaves out; matches above the range become close family tied to leaves through
 * the same records. Cancellation is checked inside each quadratic loop.
 */
using DatabaseCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DNAParse.Dendrogram
{
    public static class MatchDendrogramBuilder
    {
        public const int DefaultMaxMatches = 10000;

        public const int HardLimit = 10000;

        /// <summary>
        /// Probes the larger set with each item of the smaller. Example: {1,2,3} and {2,3,4} share
        /// 2 of 4 distinct items, giving 0.5; two empty sets count as fully apart, 1.
        /// </summary>
        public static double JaccardDistance(HashSet<int> a, HashSet<int> b)
        {
            if (a.Count == 0 && b.Count == 0)
            {
                return 1;
            }
            var small = a.Count <= b.Count ? a : b;
            var other = ReferenceEquals(small, a) ? b : a;
            var common = 0;
            foreach (var x in small)
            {
                if (other.Contains(x))
                {
                    common++;
                }
            }
            var union = a.Count + b.Count - common;
            return union == 0 ? 1 : 1 - (double)common / union;
        }

        public static MatchDendrogram Build(IEnumerable<CL_Match> matches, IEnumerable<CL_ICW> icws, DendrogramOptions options, CancellationToken ct = default)
        {
            // The records are read twice, for links and for close family, so they are materialised
            // once.
            var pairs = icws as IList<CL_ICW> ?? icws.ToList();
            var inRange = new Dictionary<string, CL_Match>(StringComparer.OrdinalIgnoreCase);
            var close = new Dictionary<string, CL_Match>(StringComparer.OrdinalIgnoreCase);
            // IDs compare case-insensitively and the first record per ID wins. Bounds are
            // inclusive; matches below MinCm are dropped, and those above MaxCm are kept only as
            // close family when labelling is on.
            foreach (var m in matches)
            {
                if (string.IsNullOrEmpty(m.MatchID))
                {
                    continue;
                }
                if (m.SharedCM >= options.MinCm && m.SharedCM <= options.MaxCm)
                {
                    if (!inRange.ContainsKey(m.MatchID))
                    {
                        inRange[m.MatchID] = m;
                    }
                }
                else if (m.SharedCM > options.MaxCm && options.LabelCloseFamily && !close.ContainsKey(m.MatchID))
                {
                    close[m.MatchID] = m;
                }
            }

            // Sorting by cM descending, with ID as tiebreak, gives each in-range match a stable
            // index; the limit below keeps the head of this order, so the highest-cM matches
            // survive.
            var range = inRange.Values.OrderByDescending(m => m.SharedCM).ThenBy(m => m.MatchID, StringComparer.Ordinal).ToList();
            var indexOf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < range.Count; i++)
            {
                indexOf[range[i].MatchID] = i;
            }

            // Each list starts with the match itself, so a count above 1 means at least one shared
            // match in range.
            var lists = new HashSet<int>[range.Count];
            for (var i = 0; i < lists.Length; i++)
            {
                lists[i] = new HashSet<int> { i };
            }

            // Links are undirected: a record A–B adds each to the other's list, and the pair's cM
            // is the largest over all records naming it in either order; self-pairs and IDs
            // outside the range are ignored.
            var edge = new Dictionary<(int, int), double>();
            foreach (var m in pairs)
            {
                if (string.IsNullOrEmpty(m.MatchID) || string.IsNullOrEmpty(m.ICWID))
                {
                    continue;
                }
                if (!indexOf.TryGetValue(m.MatchID, out var a) || !indexOf.TryGetValue(m.ICWID, out var b) || a == b)
                {
                    continue;
                }
                lists[a].Add(b);
                lists[b].Add(a);
                var key = a < b ? (a, b) : (b, a);
                var cm = (double)m.ICWSharedCM;
                edge[key] = edge.TryGetValue(key, out var existing) ? Math.Max(existing, cm) : cm;
            }

            var tree = new MatchDendrogram { Linkage = options.Linkage, Measure = options.Measure };
            var candidates = Enumerable.Range(0, range.Count).Where(i => options.IncludeUnconnected || lists[i].Count > 1).ToList();
            tree.DroppedUnconnected = range.Count - candidates.Count;

            // A non-positive MaxMatches means no user limit, and any limit is capped at HardLimit,
            // which bounds the float triangle at about 50 million cells.
            var limit = options.MaxMatches <= 0 ? HardLimit : Math.Min(options.MaxMatches, HardLimit);
            tree.LimitUsed = limit;
            var keep = candidates.Take(limit).ToList();
            tree.DroppedForLimit = candidates.Count - keep.Count;

            // localOf maps a range index to its leaf index; leaves keep the cM order of range.
            var localOf = new Dictionary<int, int>();
            foreach (var i in keep)
            {
                var match = range[i];
                localOf[i] = tree.Leaves.Count;
                // SharedMatchesInRange counts neighbours across the whole range, including ones
                // later cut by the limit, so it can exceed the leaf's Links count.
                tree.Leaves.Add(new DendrogramLeaf
                {
                    Id = match.MatchID,
                    Name = string.IsNullOrWhiteSpace(match.AdminName) ? match.MatchID : match.AdminName,
                    SharedCm = (double)match.SharedCM,
                    SharedSegments = match.SharedSegments,
                    LongestBlock = (double)match.LongestBlock,
                    MatchUrl = match.MatchURL,
                    TreeUrl = match.TreeURL,
                    Notes = match.Notes,
                    Paternal = match.Paternal,
                    Maternal = match.Maternal,
                    SharedMatchesInRange = lists[i].Count - 1,
                });
            }

            // Only pairs with both ends kept become links, and they are symmetric because lists
            // are.
            var count = tree.Leaves.Count;
            tree.Links = new Dictionary<int, double>[count];
            for (var i = 0; i < count; i++)
            {
                tree.Links[i] = new Dictionary<int, double>();
                foreach (var j in lists[keep[i]])
                {
                    if (j == keep[i] || !localOf.TryGetValue(j, out var other))
                    {
                        continue;
                    }
                    var key = keep[i] < j ? (keep[i], j) : (j, keep[i]);
                    tree.Links[i][other] = edge.TryGetValue(key, out var cm) ? cm : 0;
                }
            }

            // If every link records 0 cM, shared-DNA distances would put all pairs at one height,
            // so the measure switches to shared-match overlap and NoCmBetweenMatches records it.
            // With no links at all the measure stays SharedDna.
            if (tree.Measure == DendrogramMeasure.SharedDna && tree.Links.Any(l => l.Count > 0) && !tree.Links.Any(l => l.Values.Any(cm => cm > 0)))
            {
                tree.Measure = DendrogramMeasure.SharedMatches;
                tree.NoCmBetweenMatches = true;
            }

            var d = tree.Measure == DendrogramMeasure.SharedDna ? SharedDnaDistances(tree, ct) : SharedMatchDistances(tree, ct);
            foreach (var m in close.Values.OrderByDescending(m => m.SharedCM).ThenBy(m => m.MatchID, StringComparer.Ordinal))
            {
                tree.CloseFamily.Add(new DendrogramCloseRelative
                {
                    Id = m.MatchID,
                    Name = string.IsNullOrWhiteSpace(m.AdminName) ? m.MatchID : m.AdminName,
                    SharedCm = (double)m.SharedCM,
                });
            }
            if (tree.CloseFamily.Count > 0)
            {
                var closeOf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (var k = 0; k < tree.CloseFamily.Count; k++)
                {
                    closeOf[tree.CloseFamily[k].Id] = k;
                }
                // A close relative is attached to every kept leaf it appears with in a record, on
                // either side.
                foreach (var p in pairs)
                {
                    if (string.IsNullOrEmpty(p.MatchID) || string.IsNullOrEmpty(p.ICWID))
                    {
                        continue;
                    }
                    if (closeOf.TryGetValue(p.MatchID, out var x) && indexOf.TryGetValue(p.ICWID, out var row) && localOf.TryGetValue(row, out var session))
                    {
                        tree.CloseFamily[x].Leaves.Add(session);
                    }
                    if (closeOf.TryGetValue(p.ICWID, out var y) && indexOf.TryGetValue(p.MatchID, out var row2) && localOf.TryGetValue(row2, out var session2))
                    {
                        tree.CloseFamily[y].Leaves.Add(session2);
                    }
                }
            }
            // Clustering overwrites d in place, so the triangle is not reused after this call.
            tree.Merges.AddRange(ClusterHalf(count, d, options.Linkage, ct));
            Order(tree);
            return tree;
        }

        /// <summary>
        /// Distance is CmTop minus the pair's cM, so the most related pair sits at 0 and unlinked
        /// pairs sit at the top alongside 0 cM links. Example: CmTop 80, a pair sharing 30 cM lies
        /// at 50, an unlinked pair at 80. CmTop is stored for the axis conversions.
        /// </summary>
        private static float[] SharedDnaDistances(MatchDendrogram tree, CancellationToken ct)
        {
            var n = tree.Leaves.Count;
            var top = 0d;
            for (var i = 0; i < n; i++)
            {
                foreach (var cm in tree.Links[i].Values)
                {
                    top = Math.Max(top, cm);
                }
            }
            tree.CmTop = top;

            var d = NewHalf(n, (float)top);
            for (var i = 0; i < n; i++)
            {
                ct.ThrowIfCancellationRequested();
                foreach (var e in tree.Links[i])
                {
                    if (e.Key > i)
                    {
                        d[HalfIndex(n, i, e.Key)] = (float)(top - e.Value);
                    }
                }
            }
            return d;
        }

        /// <summary>
        /// Each leaf's neighbourhood is itself plus its links. As links are symmetric, leaf a is in
        /// both x's and y's neighbourhood exactly when x and y are both in a's, so counting every
        /// pair inside each neighbourhood gives every pairwise intersection, in time proportional
        /// to the sum of squared neighbourhood sizes. The same array then becomes Jaccard distance:
        /// {i,j,k} and {i,j} share 2 of 3, giving 1/3; no common neighbour gives 1.
        /// </summary>
        private static float[] SharedMatchDistances(MatchDendrogram tree, CancellationToken ct)
        {
            var n = tree.Leaves.Count;
            var sets = new int[n][];
            for (var i = 0; i < n; i++)
            {
                sets[i] = tree.Links[i].Keys.Append(i).OrderBy(x => x).ToArray();
            }

            var common = NewHalf(n, 0);
            for (var a = 0; a < n; a++)
            {
                ct.ThrowIfCancellationRequested();
                var set = sets[a];
                for (var x = 0; x < set.Length; x++)
                {
                    for (var y = x + 1; y < set.Length; y++)
                    {
                        common[HalfIndex(n, set[x], set[y])]++;
                    }
                }
            }

            for (var i = 0; i < n; i++)
            {
                ct.ThrowIfCancellationRequested();
                for (var j = i + 1; j < n; j++)
                {
                    var k = HalfIndex(n, i, j);
                    double c = common[k];
                    var union = sets[i].Length + sets[j].Length - c;
                    common[k] = (float)(union <= 0 ? 1 : 1 - c / union);
                }
            }
            return common;
        }

        /// <summary>
        /// Condensed upper triangle of n(n-1)/2 cells, sized in long arithmetic; a new array is
        /// already zero, so a 0 fill is skipped.
        /// </summary>
        private static float[] NewHalf(int n, float fill)
        {
            var d = new float[(long)n * (n - 1) / 2];
            if (fill != 0)
            {
                for (long k = 0; k < d.Length; k++)
                {
                    d[k] = fill;
                }
            }
            return d;
        }

        /// <summary>
        /// Row-major slot of the unordered pair, diagonal excluded; either argument order works.
        /// Example with n 4: (0,1)→0, (0,3)→2, (1,2)→3, (2,3)→5.
        /// </summary>
        private static long HalfIndex(int n, int i, int j)
        {
            if (i > j)
            {
                var swap = i;
                i = j;
                j = swap;
            }
            return (long)i * n - (long)i * (i + 1) / 2 + (j - i - 1);
        }

        /// <summary>
        /// Takes a full n×n row-major matrix, reads only the cells above the diagonal and narrows
        /// them to float.
        /// </summary>
        public static List<DendrogramMerge> Cluster(int n, double[] d, DendrogramLinkage linkage, CancellationToken ct = default)
        {
            var half = NewHalf(Math.Max(n, 1), 0);
            for (var i = 0; i < n; i++)
            {
                for (var j = i + 1; j < n; j++)
                {
                    half[HalfIndex(n, i, j)] = (float)d[i * n + j];
                }
            }
            return ClusterHalf(n, half, linkage, ct);
        }

        /// <summary>
        /// Nearest-neighbour chain clustering: follow nearest neighbours from a live cluster until
        /// two are each other's nearest, merge them, and keep the rest of the chain for the next
        /// round. This relies on merge heights never decreasing, as holds for single, complete and
        /// size-weighted average linkage. The merged cluster takes the lower index's row in d and
        /// the higher index is marked dead.
        /// </summary>
        private static List<DendrogramMerge> ClusterHalf(int n, float[] d, DendrogramLinkage linkage, CancellationToken ct)
        {
            var raw = new List<(int a, int b, double h)>(Math.Max(0, n - 1));
            if (n < 2)
            {
                return new List<DendrogramMerge>();
            }

            var size = new int[n];
            var live = new bool[n];
            for (var i = 0; i < n; i++)
            {
                size[i] = 1;
                live[i] = true;
            }

            var chain = new List<int>(n);
            var active = n;
            while (active > 1)
            {
                ct.ThrowIfCancellationRequested();
                if (chain.Count == 0)
                {
                    for (var i = 0; i < n; i++)
                    {
                        if (live[i])
                        {
                            chain.Add(i);
                            break;
                        }
                    }
                }

                while (true)
                {
                    var c = chain[chain.Count - 1];
                    // The previous chain element starts as the best and others must be strictly
                    // closer, so ties never extend the chain and it cannot cycle.
                    var p = chain.Count >= 2 ? chain[chain.Count - 2] : -1;
                    var nearest = -1;
                    var best = double.MaxValue;
                    if (p >= 0)
                    {
                        nearest = p;
                        best = d[HalfIndex(n, c, p)];
                    }
                    for (var i = 0; i < n; i++)
                    {
                        if (live[i] && i != c)
                        {
                            var v = d[HalfIndex(n, c, i)];
                            if (v < best)
                            {
                                best = v;
                                nearest = i;
                            }
                        }
                    }
                    // Reciprocal nearest neighbours: both leave the chain and merge at distance
                    // best.
                    if (nearest == p)
                    {
                        chain.RemoveAt(chain.Count - 1);
                        chain.RemoveAt(chain.Count - 1);
                        var keep = Math.Min(c, nearest);
                        var drop = Math.Max(c, nearest);
                        var a = size[keep];
                        var b = size[drop];
                        for (var i = 0; i < n; i++)
                        {
                            if (!live[i] || i == keep || i == drop)
                            {
                                continue;
                            }
                            var k1 = HalfIndex(n, keep, i);
                            double d1 = d[k1];
                            double d2 = d[HalfIndex(n, drop, i)];
                            double j;
                            // Lance–Williams update of distances to the merged cluster; any
                            // linkage other than Single or Complete is the size-weighted average.
                            // Example: sizes 2 and 1 at 0.3 and 0.6 give (0.6 + 0.6) / 3 = 0.4.
                            switch (linkage)
                            {
                                case DendrogramLinkage.Single:
                                    j = Math.Min(d1, d2);
                                    break;
                                case DendrogramLinkage.Complete:
                                    j = Math.Max(d1, d2);
                                    break;
                                default:
                                    j = (a * d1 + b * d2) / (a + b);
                                    break;
                            }
                            d[k1] = (float)j;
                        }
                        raw.Add((keep, drop, best));
                        size[keep] = a + b;
                        live[drop] = false;
                        active--;
                        break;
                    }
                    chain.Add(nearest);
                }
            }

            // Merges are found in chain order, not height order. Sorting by height, stable on
            // discovery order, and replaying through a union-find renumbers them as
            // MatchDendrogram expects: merge m becomes node n+m and names its children by current
            // node id, smaller first.
            var sorted = Enumerable.Range(0, raw.Count).OrderBy(i => raw[i].h).ThenBy(i => i).ToList();
            var parent = new int[n];
            var node = new int[n];
            var nodeSize = new int[n];
            for (var i = 0; i < n; i++)
            {
                parent[i] = i;
                node[i] = i;
                nodeSize[i] = 1;
            }
            // Path halving keeps find chains short.
            int RootOf(int x)
            {
                while (parent[x] != x)
                {
                    parent[x] = parent[parent[x]];
                    x = parent[x];
                }
                return x;
            }

            var merges = new List<DendrogramMerge>(raw.Count);
            foreach (var i in sorted)
            {
                var ra = RootOf(raw[i].a);
                var rb = RootOf(raw[i].b);
                var na = node[ra];
                var nb = node[rb];
                var m = new DendrogramMerge
                {
                    Left = Math.Min(na, nb),
                    Right = Math.Max(na, nb),
                    Height = raw[i].h,
                    Size = nodeSize[ra] + nodeSize[rb],
                };
                parent[rb] = ra;
                nodeSize[ra] = m.Size;
                node[ra] = n + merges.Count;
                merges.Add(m);
            }
            return merges;
        }

        /// <summary>
        /// Depth-first from the root, the last merge, putting first the child whose strongest leaf
        /// has more cM, ties going to the lower node id. Since leaves are indexed by descending cM,
        /// a highest-cM match lands on row 0 and each branch sits beside its strongest member.
        /// </summary>
        private static void Order(MatchDendrogram tree)
        {
            var n = tree.Leaves.Count;
            tree.LeafOrder = new int[n];
            tree.RowOf = new int[n];
            if (n == 0)
            {
                return;
            }
            // A single leaf has no merges; the zeroed arrays already place it on row 0.
            if (n == 1)
            {
                return;
            }

            var total = n + tree.Merges.Count;
            var weight = new double[total];
            for (var i = 0; i < n; i++)
            {
                weight[i] = tree.Leaves[i].SharedCm;
            }
            for (var i = 0; i < tree.Merges.Count; i++)
            {
                weight[n + i] = Math.Max(weight[tree.Merges[i].Left], weight[tree.Merges[i].Right]);
            }

            var position = 0;
            var stack = new Stack<int>();
            stack.Push(total - 1);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node < n)
                {
                    tree.LeafOrder[position] = node;
                    tree.RowOf[node] = position++;
                    continue;
                }
                var m = tree.Merges[node - n];
                var first = m.Left;
                var second = m.Right;
                if (weight[second] > weight[first] || (weight[second] == weight[first] && second < first))
                {
                    first = m.Right;
                    second = m.Left;
                }
                // The second child is pushed first so the first child is popped and laid out
                // before it.
                stack.Push(second);
                stack.Push(first);
            }
        }
    }
}
