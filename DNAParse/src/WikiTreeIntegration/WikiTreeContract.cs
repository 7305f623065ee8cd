/*
 * Plain classes that Newtonsoft.Json turns into and out of JSON. The query and cluster-request
 * classes are written out, and their JsonProperty attributes fix the camelCase keys. The response
 * classes are read in. Most of them carry no attributes, so their keys are matched to property
 * names, which Newtonsoft does case-insensitively when reading. Collection properties start as
 * empty lists, so callers can loop over them without null checks when a key is absent. The
 * exception at the end wraps a failed call and keeps the base address it used.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DNAParse.WikiTreeIntegration
{
    // Wire DTOs for the WikiTree triangulation service.

    // Query shapes -------------------------------------------------------------------------------

    public class WtRelative
    {
        [JsonProperty("firstName")]
        public string FirstName { get; set; }
        [JsonProperty("lastName")]
        public string LastName { get; set; }
        /// <summary>
        /// BirthYear has no NullValueHandling, so an unknown year is written as "birthYear": null
        /// rather than left out.
        /// </summary>
        [JsonProperty("birthYear")]
        public int? BirthYear { get; set; }
    }

    public class WtPersonQuery
    {
        /// <summary>
        /// Id starts as an empty string, so an unset id is written as "" rather than null.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; } = string.Empty;

        [JsonProperty("firstName")]
        public string FirstName { get; set; }
        [JsonProperty("lastName")]
        public string LastName { get; set; }
        [JsonProperty("birthDate")]
        public string BirthDate { get; set; }
        [JsonProperty("deathDate")]
        public string DeathDate { get; set; }
        [JsonProperty("gender")]
        public string Gender { get; set; }
        [JsonProperty("birthPlace")]
        public string BirthPlace { get; set; }
        [JsonProperty("deathPlace")]
        public string DeathPlace { get; set; }

        /// <summary>
        /// Ignore drops the father and mother keys entirely when they are null. The string fields
        /// above are still written as explicit nulls.
        /// </summary>
        [JsonProperty("father", NullValueHandling = NullValueHandling.Ignore)]
        public WtRelative Father { get; set; }
        [JsonProperty("mother", NullValueHandling = NullValueHandling.Ignore)]
        public WtRelative Mother { get; set; }
        /// <summary>
        /// Spouses is written as [] when none are added, unless a caller sets it to null.
        /// </summary>
        [JsonProperty("spouses")]
        public List<WtRelative> Spouses { get; set; } = new List<WtRelative>();
    }

    // Response shapes ----------------------------------------------------------------------------

    public class WtAlternate : WikiTreePerson
    {
        public int Confidence { get; set; }
        public string Tier { get; set; }
    }

    public class WtMatchResult
    {
        public string Id { get; set; } = string.Empty;
        public string WikiTreeId { get; set; }
        public int Confidence { get; set; }
        public string Tier { get; set; }
        public string Status { get; set; } = string.Empty;
        public string Level { get; set; }
        public List<string> Corroboration { get; set; } = new List<string>();
        public WikiTreePerson Candidate { get; set; }
        public List<WtAlternate> Alternates { get; set; } = new List<WtAlternate>();

        /// <summary>
        /// The Status checks ignore case. Status starts as "" and string.Equals returns false for
        /// null, so a missing or null status makes both flags false. These are getter-only
        /// properties, so they are written out but never read in.
        /// </summary>
        public bool IsAccepted => string.Equals(Status, "accepted", StringComparison.OrdinalIgnoreCase);
        public bool IsAmbiguous => string.Equals(Status, "ambiguous", StringComparison.OrdinalIgnoreCase);
    }

    public class WtMatchResponse
    {
        public List<WtMatchResult> Results { get; set; } = new List<WtMatchResult>();
    }

    public class WtRelationshipLabel
    {
        public string Label { get; set; }
        public string RelationType { get; set; }
        public int GenFromA { get; set; }
        public int GenFromB { get; set; }
        public bool IsHalf { get; set; }
        public List<string> MrcaHandles { get; set; } = new List<string>();
    }

    public class WtCommonAncestorRow
    {
        public string AncestorName { get; set; } = string.Empty;
        public string AncestorWikiTreeId { get; set; } = string.Empty;
        public string AncestorBirthYear { get; set; }
        public string AncestorDeathYear { get; set; }
        public int GenerationFromA { get; set; }
        public int GenerationFromB { get; set; }
        public bool IsMRCA { get; set; }
    }

    public class WtPair
    {
        public string A { get; set; } = string.Empty;
        public string B { get; set; } = string.Empty;
        public WtRelationshipLabel Primary { get; set; }
        // common ancestors may arrive as snake_case `common_ancestors` or camelCase `commonAncestors`;
        // `??` below picks the non-null one.
        [JsonProperty("common_ancestors")]
        private List<WtCommonAncestorRow> CommonAncestorsSnake { get; set; }
        [JsonProperty("commonAncestors")]
        private List<WtCommonAncestorRow> CommonAncestorsCamel { get; set; }
        /// <summary>
        /// JsonIgnore stops the merged view from being written as a third key. When both lists are
        /// missing, each read returns a new empty list, so anything added to it is lost.
        /// </summary>
        [JsonIgnore]
        public List<WtCommonAncestorRow> CommonAncestors => CommonAncestorsSnake ?? CommonAncestorsCamel ?? new List<WtCommonAncestorRow>();
        public List<WtRelationshipLabel> Additional { get; set; } = new List<WtRelationshipLabel>();
        public bool Related { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// These are nullable, so an absent key reads as null, which is kept apart from an explicit
        /// false.
        /// </summary>
        public bool? AResolved { get; set; }
        public bool? BResolved { get; set; }
    }

    public class WtConnectResponse
    {
        public List<WtPair> Pairs { get; set; } = new List<WtPair>();
    }

    // Cluster shapes -----------------------------------------------------------------------------

    public class WtClusterMember
    {
        [JsonProperty("matchId")]
        public string MatchId { get; set; } = string.Empty;
        [JsonProperty("handles")]
        public List<string> Handles { get; set; } = new List<string>();
        /// <summary>
        /// HandleDepths is keyed by handle string and is left out of the request when null.
        /// </summary>
        [JsonProperty("handleDepths", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, int> HandleDepths { get; set; }
        [JsonProperty("sharedCm", NullValueHandling = NullValueHandling.Ignore)]
        public double? SharedCm { get; set; }
    }

    public class WtClusterRequest
    {
        [JsonProperty("members")]
        public List<WtClusterMember> Members { get; set; } = new List<WtClusterMember>();
        /// <summary>
        /// These defaults are always sent, since none of these properties ignores its value. A
        /// request with no overrides sends depth 15, includePairs false, pairsWithinClusterOnly
        /// true and maxClusters 500.
        /// </summary>
        [JsonProperty("depth")]
        public int Depth { get; set; } = 15;
        [JsonProperty("includePairs")]
        public bool IncludePairs { get; set; } = false;
        [JsonProperty("pairsWithinClusterOnly")]
        public bool PairsWithinClusterOnly { get; set; } = true;
        [JsonProperty("maxClusters")]
        public int MaxClusters { get; set; } = 500;
    }

    public class WtClusterDescendant
    {
        public string MatchId { get; set; } = string.Empty;
        public string ViaHandle { get; set; }
        public int Generation { get; set; }
        public double? SharedCm { get; set; }
    }

    public class WtCluster
    {
        public WikiTreePerson Ancestor { get; set; }
        public List<WtClusterDescendant> Descendants { get; set; } = new List<WtClusterDescendant>();
        public int MemberCount { get; set; }
        public int MinGeneration { get; set; }
    }

    public class WtUnresolvedMember
    {
        public string MatchId { get; set; } = string.Empty;
        public List<string> Handles { get; set; } = new List<string>();
    }

    public class WtClusterResponse
    {
        public List<WtCluster> Clusters { get; set; } = new List<WtCluster>();
        public List<WtUnresolvedMember> Unresolved { get; set; } = new List<WtUnresolvedMember>();
        public int ClusterCount { get; set; }
        public int MemberCount { get; set; }
        /// <summary>
        /// Pairs has no initializer, unlike the other lists here. It stays null when the response
        /// omits it, so callers must check it before looping.
        /// </summary>
        public List<WtPair> Pairs { get; set; }
    }

    public class WtServiceHealth
    {
        public string Status { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Rows is a long, so counts above the int range still read in.
        /// </summary>
        public long Rows { get; set; }
        public string DumpDate { get; set; }
        public string DataVersion { get; set; }
    }

    public class WikiTreeServiceUnavailableException : Exception
    {
        public string BaseUrl { get; }
        /// <summary>
        /// The message joins the address and the reason. For example, a reason of "timeout" reads
        /// "WikiTree service unreachable at {baseUrl}: timeout". BaseUrl is also kept as its own
        /// property, so callers need not parse the message. Inner may be null.
        /// </summary>
        public WikiTreeServiceUnavailableException(string baseUrl, string message, Exception inner = null)
            : base($"WikiTree service unreachable at {baseUrl}: {message}", inner)
        {
            BaseUrl = baseUrl;
        }
    }
}
