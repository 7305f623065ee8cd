using System.Collections.Generic;

namespace DNAParse.SharedClustering;

/// <summary>
/// Distance between two nodes' sparse coordinate vectors (key = match index, value = correlation).
/// </summary>
public interface IDistanceMetric {
    /// <summary>Distance between two coordinate sets; PositiveInfinity when they cannot be compared.</summary>
    double Calculate(Dictionary<int, double> coords1, Dictionary<int, double> coords2);

    /// <summary>The keys whose values count for this metric.</summary>
    IEnumerable<int> SignificantCoordinates(Dictionary<int, double> coords);
}
