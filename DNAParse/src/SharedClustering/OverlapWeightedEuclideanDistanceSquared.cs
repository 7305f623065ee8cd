/*
 * Scores how far apart two sparse coordinate maps are, treating values below 1 as 0: squared
 * differences are summed over the union of keys and divided by the sum of per-key minimums, the
 * overlap. Maps with no key where both values reach 1 return positive infinity, and
 * SignificantCoordinates lists the keys this metric counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DNAParse.SharedClustering;

/// <summary>
/// Overlap-Weighted Euclidean Distance metric for mixed GEDmatch/FTDNA data.
/// Distance(A,B) = EuclideanDistanceSquared(shared) / overlapSum
/// Points with no overlap are infinitely far ("unreachable by effort").
/// </summary>
public class OverlapWeightedEuclideanDistanceSquared : IDistanceMetric {
    public double Calculate(Dictionary<int, double> coords1, Dictionary<int, double> coords2) {
        // Iterate the smaller dictionary for efficiency
        var source = coords1.Count < coords2.Count ? coords1 : coords2;
        // With equal counts coords2 becomes the source; the result is the same either way.
        var target = source == coords1 ? coords2 : coords1;

        double overlapSum = 0;
        double sumSquared = 0;

        foreach (var kvp in source) {
            // Example: A {1:5, 2:0.5}, B {1:3, 3:2} gives overlap min(3,5) = 3 and squares 4 + 4,
            // the 0.5 being ignored, so 8/3.
            double v1 = kvp.Value >= 1.0 ? kvp.Value : 0.0;
            if (target.TryGetValue(kvp.Key, out double val2)) {
                overlapSum += Math.Min(v1, val2 >= 1.0 ? val2 : 0.0);
                double diff = v1 - (val2 >= 1.0 ? val2 : 0.0);
                sumSquared += diff * diff;
            } else {
                if (kvp.Value >= 1.0) {
                    sumSquared += v1 * v1;
                }
            }
        }

        // Infinity is returned before the second loop since no finite value is possible.
        if (overlapSum <= 0) {
            return double.PositiveInfinity;
        }

        // Adds only keys absent from the source, so shared keys are not counted twice.
        foreach (var kvp in target) {
            if (kvp.Value >= 1.0 && !source.ContainsKey(kvp.Key)) {
                sumSquared += kvp.Value * kvp.Value;
            }
        }

        return sumSquared / overlapSum;
    }

    public IEnumerable<int> SignificantCoordinates(Dictionary<int, double> coords) {
        return coords.Where(kvp => kvp.Value >= 1.0).Select(kvp => kvp.Key);
    }
}
