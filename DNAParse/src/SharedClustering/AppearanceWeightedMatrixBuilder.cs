using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DNAParse.SharedClustering;

/// <summary>
/// Builds the correlation matrix that clustering and the heat map read: one row per clusterable
/// match, one column per match index.
/// <list type="bullet">
/// <item>A direct cell (the two matches are listed as shared with each other, in either
/// direction, or the cell is the match itself) holds 1 plus a strength between 0 and 1.</item>
/// <item>Any other cell holds an indirect correlation below 1: the two matches' shared lists are
/// compared, each match they have in common counting 1 / (number of lists it appears in), so
/// a match that appears everywhere says little. Immediate family (the high-cM list) is left out
/// of these counts because they share with nearly everyone.</item>
/// </list>
/// The strength of a direct cell is the pair's known shared cM relative to the largest known
/// pair cM when one is given for the pair, otherwise its indirect correlation.
/// </summary>
public class AppearanceWeightedMatrixBuilder {
    /// <summary>Indirect cells stay below this so they never count as direct.</summary>
    private const float MaxIndirect = 0.99f;

    private readonly double _lowestClusterableCentimorgans;
    private readonly double _maxIndirectPercentage;

    /// <param name="lowestClusterableCentimorgans">Matches below this get no row (they still appear as columns).</param>
    /// <param name="maxIndirectPercentage">Indirect cells are scaled to at most this percentage of a direct cell.</param>
    public AppearanceWeightedMatrixBuilder(double lowestClusterableCentimorgans, double maxIndirectPercentage) {
        _lowestClusterableCentimorgans = lowestClusterableCentimorgans;
        _maxIndirectPercentage = maxIndirectPercentage;
    }

    public async Task<ConcurrentDictionary<int, float[]>> CorrelateAsync(
        List<ClusterableMatch> clusterableMatches,
        List<ClusterableMatch> immediateFamily,
        Action<string> progressCallback = null,
        CancellationToken cancellationToken = default,
        Dictionary<(int, int), float> knownPairDistances = null) {
        return await Task.Run(() => Correlate(clusterableMatches, immediateFamily, progressCallback,
            cancellationToken, knownPairDistances), cancellationToken);
    }

    private ConcurrentDictionary<int, float[]> Correlate(
        List<ClusterableMatch> clusterableMatches,
        List<ClusterableMatch> immediateFamily,
        Action<string> progressCallback,
        CancellationToken cancellationToken,
        Dictionary<(int, int), float> knownPairDistances) {
        var matrix = new ConcurrentDictionary<int, float[]>();
        if (clusterableMatches == null || clusterableMatches.Count == 0) return matrix;

        int size = clusterableMatches.Max(m => m.Coords.Count > 0 ? Math.Max(m.Index, m.Coords.Max()) : m.Index) + 1;

        // Direct lists, made symmetric and including the match itself.
        var direct = new HashSet<int>[size];
        for (int i = 0; i < size; i++) direct[i] = new HashSet<int> { i };
        foreach (var m in clusterableMatches) {
            foreach (var c in m.Coords) {
                if (c < 0) continue;
                direct[m.Index].Add(c);
                direct[c].Add(m.Index);
            }
        }

        var family = new HashSet<int>((immediateFamily ?? new List<ClusterableMatch>()).Select(m => m.Index));

        // How many other matches' lists each match appears in.
        var weight = new double[size];
        for (int j = 0; j < size; j++) {
            if (family.Contains(j)) continue;
            int appearances = direct[j].Count - 1;
            weight[j] = appearances > 0 ? 1.0 / appearances : 0;
        }

        float maxKnown = 0;
        if (knownPairDistances != null) {
            foreach (var v in knownPairDistances.Values) maxKnown = Math.Max(maxKnown, v);
        }

        double indirectScale = Math.Max(0, _maxIndirectPercentage) / 100.0;
        var rows = clusterableMatches.Where(m => m.Match.SharedCentimorgans >= _lowestClusterableCentimorgans).ToList();
        progressCallback?.Invoke($"Correlating {rows.Count} matches...");
        int done = 0;

        Parallel.ForEach(rows, new ParallelOptions { CancellationToken = cancellationToken }, m => {
            var scores = new double[size];
            foreach (var j in direct[m.Index]) {
                double w = weight[j];
                if (w == 0) continue;
                foreach (var k in direct[j]) scores[k] += w;
            }
            double max = 0;
            for (int k = 0; k < size; k++) {
                if (k != m.Index && scores[k] > max) max = scores[k];
            }

            var row = new float[size];
            for (int k = 0; k < size; k++) {
                double correlation = max > 0 ? scores[k] / max : 0;
                if (direct[m.Index].Contains(k)) {
                    double strength = k == m.Index ? 1 : correlation;
                    if (maxKnown > 0 && k != m.Index && TryKnown(knownPairDistances, m.Index, k, out float cm)) {
                        strength = cm / maxKnown;
                    }
                    row[k] = 1f + (float)Math.Min(1, Math.Max(0, strength));
                } else if (correlation > 0) {
                    row[k] = (float)Math.Min(MaxIndirect, correlation * indirectScale);
                }
            }
            matrix[m.Index] = row;

            int n = Interlocked.Increment(ref done);
            if (n % 100 == 0) progressCallback?.Invoke($"Correlated {n}/{rows.Count} matches");
        });

        return matrix;
    }

    private static bool TryKnown(Dictionary<(int, int), float> known, int a, int b, out float cm) {
        if (known.TryGetValue((a, b), out cm) && cm > 0) return true;
        return known.TryGetValue((b, a), out cm) && cm > 0;
    }
}
