using System.Collections.Generic;

namespace DNAParse.NetworkGraph
{
    /// <summary>
    /// One match in the shared-match network.
    /// </summary>
    public class NetworkNode
    {
        public string Id { get; set; }
        /// <summary>Display name.</summary>
        public string Name { get; set; }
        public double SharedCm { get; set; }
        public int SharedSegments { get; set; }
        public double LongestBlock { get; set; }
        public string MatchUrl { get; set; }
        public string TreeUrl { get; set; }
        public string Notes { get; set; }
        /// <summary>Match is on the paternal side.</summary>
        public bool Paternal { get; set; }
        /// <summary>Match is on the maternal side.</summary>
        public bool Maternal { get; set; }

        /// <summary>Cluster index; -1 until assigned.</summary>
        public int Cluster { get; set; } = -1;
    }

    /// <summary>
    /// One weighted edge between two matches (node indices), weighted by shared cM.
    /// </summary>
    public class NetworkEdge
    {
        /// <summary>
        /// A and B are indices into MatchNetwork.Nodes.
        /// </summary>
        public int A { get; set; }
        public int B { get; set; }
        public double SharedCm { get; set; }
    }

    /// <summary>
    /// Options for building the shared-match network.
    /// </summary>
    public class MatchNetworkOptions
    {
        /// <summary>Shared-cM band for network matches.</summary>
        public decimal MinCm { get; set; } = 20;
        /// <summary>
        /// Upper end of the cM band. The defaults keep 20 to 400 cM.
        /// </summary>
        public decimal MaxCm { get; set; } = 400;
        /// <summary>Cap on the number of matches; the number dropped is reported.</summary>
        public int MaxMatches { get; set; } = 1500;

        /// <summary>Minimum edge weight in cM. 0 = keep everything.</summary>
        public double MinEdgeCm { get; set; }

        /// <summary>Keep matches without edges as isolated nodes.</summary>
        public bool IncludeUnconnected { get; set; }
    }

    /// <summary>
    /// Neighbors and EdgesOf are per node and indexed like Nodes. They start as empty arrays, not
    /// null, so they can be enumerated without a null check.
    /// </summary>
    public class MatchNetwork
    {
        public List<NetworkNode> Nodes { get; } = new List<NetworkNode>();
        public List<NetworkEdge> Edges { get; } = new List<NetworkEdge>();
        /// <summary>Node index lists per cluster.</summary>
        public List<List<int>> Clusters { get; } = new List<List<int>>();

        /// <summary>Per-node neighbor indices (undirected).</summary>
        public List<int>[] Neighbors { get; set; } = System.Array.Empty<List<int>>();
        /// <summary>Per-node edge indices into <see cref="Edges"/>.</summary>
        public List<int>[] EdgesOf { get; set; } = System.Array.Empty<List<int>>();

        /// <summary>
        /// Matches removed by the MaxMatches cap.
        /// </summary>
        public int DroppedForLimit { get; set; }
        /// <summary>
        /// Matches removed for having no edges.
        /// </summary>
        public int DroppedUnconnected { get; set; }
    }
}
