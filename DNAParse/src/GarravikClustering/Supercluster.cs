/*
 * Groups primary cluster nodes under an id and totals their NumChildren as the match count, giving
 * 0 when the list is null or empty.
 */
using System.Collections.Generic;
using System.Linq;
using DNAParse.SharedClustering;

namespace DNAParse.GarravikClustering
{
    public class Supercluster
    {
        public int Id { get; set; }
        public List<Node> PrimaryClusters { get; set; } = new();
        public int TotalMatchCount => PrimaryClusters?.Count > 0
            ? PrimaryClusters.Sum(c => c.NumChildren)
            : 0;
    }
}
