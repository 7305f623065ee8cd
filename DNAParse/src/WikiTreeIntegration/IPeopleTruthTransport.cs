// The PeopleTruth job API speaks the same shapes as the WikiTree service contract
// (WikiTreeContract.cs), so its health, match, cluster and relationship types are those types.
global using HealthResponse = DNAParse.WikiTreeIntegration.WtServiceHealth;
global using MatchResponse = DNAParse.WikiTreeIntegration.WtMatchResponse;
global using ClusterRequest = DNAParse.WikiTreeIntegration.WtClusterRequest;
global using ClusterDto = DNAParse.WikiTreeIntegration.WtCluster;
global using RelationshipDto = DNAParse.WikiTreeIntegration.WtRelationshipLabel;

using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DNAParse.WikiTreeIntegration
{
    /// <summary>A way of reaching the PeopleTruth (WikiTree service) calls: health, match, cluster, connect.</summary>
    public interface IPeopleTruthTransport
    {
        Task<HealthResponse> HealthAsync();
        Task<MatchResponse> MatchAsync(MatchRequest request);
        Task<ClusterResponse> ClusterAsync(ClusterRequest request);
        Task<ConnectResponse> ConnectAsync(ConnectRequest request);
    }

    /// <summary>Persons to place on WikiTree; each result comes back under its query's Id.</summary>
    public class MatchRequest
    {
        [JsonProperty("queries")]
        public List<WtPersonQuery> Queries { get; set; } = new List<WtPersonQuery>();
    }

    /// <summary>WikiTree profiles whose connections are wanted, walked up to Depth generations.</summary>
    public class ConnectRequest
    {
        [JsonProperty("handles")]
        public List<string> Handles { get; set; } = new List<string>();
        [JsonProperty("depth")]
        public int Depth { get; set; }
    }
}
