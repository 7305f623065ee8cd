/*
 * Groups a given list of leaves into one flat cluster node. The list is kept in the order given,
 * and its first and last entries become FirstLeaf and SecondLeaf. Coords holds, for each key, the
 * largest value any leaf carries. Reverse flips the list in place and refreshes both end leaves.
 */
using System.Collections.Generic;
using System.Linq;
using DNAParse.SharedClustering;

namespace DNAParse.GarravikClustering
{
    public class WicClusterNode : Node
    {
        private List<LeafNode> _leaves;

        public WicClusterNode(List<LeafNode> leaves, IDistanceMetric distanceMetric) 
            : base(leaves.Count, distanceMetric)
        {
            _leaves = leaves;

            if (leaves.Count > 0)
            {
                FirstLeaf = leaves[0];
                SecondLeaf = leaves[leaves.Count - 1];
            }

            // Coordinates from all leaves are merged, keeping the maximum per key: leaves with {3:
            // 0.2} and {3: 0.5, 7: 0.1} give {3: 0.5, 7: 0.1}.
            Coords = new Dictionary<int, double>();
            foreach (var leaf in leaves)
            {
                foreach (var kvp in leaf.Coords)
                {
                    if (!Coords.ContainsKey(kvp.Key))
                        Coords[kvp.Key] = kvp.Value;
                    else if (kvp.Value > Coords[kvp.Key])
                        Coords[kvp.Key] = kvp.Value;
                }
            }
        }

        public override IEnumerable<int> AllSignificantLeafCoords()
        {
            return _leaves.SelectMany(l => l.AllSignificantLeafCoords()).Distinct();
        }

        /// <summary>
        /// This node has no nested cluster nodes; its members are exposed only through
        /// GetOrderedLeafNodes.
        /// </summary>
        public override IEnumerable<ClusterNode> GetOrderedClusterNodes()
        {
            return Enumerable.Empty<ClusterNode>();
        }

        public override IEnumerable<LeafNode> GetOrderedLeafNodes()
        {
            return _leaves;
        }

        public override void Reverse()
        {
            _leaves.Reverse();
            if (_leaves.Count > 0)
            {
                FirstLeaf = _leaves[0];
                SecondLeaf = _leaves[_leaves.Count - 1];
            }
        }
    }
}
