/*
 * Holds the Newtonsoft.Json shapes into which RunJobAsync deserializes cluster and connect job
 * results. JsonProperty names tie each property to its wire key, and those keys are not
 * consistent: ancestor fields are PascalCase, cluster pairs use "commonAncestors" and connect
 * pairs use "common_ancestors". Lists that are not initialized stay null when their key is absent.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DNAParse.WikiTreeIntegration
{
    // ---- Request/response DTOs ----

    public class CommonAncestorDto
    {
        [JsonProperty("AncestorWikiTreeId")] public string AncestorWikiTreeId { get; set; }
        [JsonProperty("AncestorName")] public string AncestorName { get; set; }
        /// <summary>
        /// Birth and death years are kept as strings and are not parsed into numbers.
        /// </summary>
        [JsonProperty("AncestorBirthYear")] public string AncestorBirthYear { get; set; }
        [JsonProperty("AncestorDeathYear")] public string AncestorDeathYear { get; set; }
        /// <summary>
        /// Generation counts are ints, so a missing key reads as 0.
        /// </summary>
        [JsonProperty("GenerationFromA")] public int GenerationFromA { get; set; }
        [JsonProperty("GenerationFromB")] public int GenerationFromB { get; set; }
        /// <summary>
        /// The wire key "IsMRCA" maps onto IsMrca, and a missing key gives false.
        /// </summary>
        [JsonProperty("IsMRCA")] public bool IsMrca { get; set; }
    }

    public class ClusterPairDto
    {
        /// <summary>
        /// Defaults to an empty string, so an absent key never leaves the endpoint null.
        /// </summary>
        [JsonProperty("a")] public string A { get; set; } = "";
        [JsonProperty("b")] public string B { get; set; } = "";
        [JsonProperty("primary")] public RelationshipDto Primary { get; set; }
        [JsonProperty("additional")] public List<RelationshipDto> Additional { get; set; }
        [JsonProperty("commonAncestors")] public List<CommonAncestorDto> CommonAncestors { get; set; }
    }

    public class ClusterUnresolved
    {
        /// <summary>
        /// Lists a match that the job could not resolve, along with its candidate handles.
        /// </summary>
        [JsonProperty("matchId")] public string MatchId { get; set; }
        [JsonProperty("handles")] public List<string> Handles { get; set; }
    }

    public class ClusterResponse
    {
        [JsonProperty("clusterCount")] public int ClusterCount { get; set; }
        [JsonProperty("memberCount")] public int MemberCount { get; set; }
        [JsonProperty("pairs")] public List<ClusterPairDto> Pairs { get; set; }
        [JsonProperty("unresolved")] public List<ClusterUnresolved> Unresolved { get; set; }
        /// <summary>
        /// Initialized so an absent "clusters" key gives an empty list instead of null.
        /// </summary>
        [JsonProperty("clusters")] public List<ClusterDto> Clusters { get; set; } = new List<ClusterDto>();
    }

    public class ConnectPairDto
    {
        [JsonProperty("a")] public string A { get; set; } = "";
        [JsonProperty("b")] public string B { get; set; } = "";
        /// <summary>
        /// An absent "related" key reads as false.
        /// </summary>
        [JsonProperty("related")] public bool Related { get; set; }
        [JsonProperty("primary")] public RelationshipDto Primary { get; set; }
        [JsonProperty("additional")] public List<RelationshipDto> Additional { get; set; }
        /// <summary>
        /// The key is snake_case here, unlike "commonAncestors" in ClusterPairDto.
        /// </summary>
        [JsonProperty("common_ancestors")] public List<CommonAncestorDto> CommonAncestors { get; set; }
    }

    public class ConnectResponse
    {
        /// <summary>
        /// Initialized so an absent "pairs" key gives an empty list.
        /// </summary>
        [JsonProperty("pairs")] public List<ConnectPairDto> Pairs { get; set; } = new List<ConnectPairDto>();
    }
}
