using System.Collections.Generic;
using DNAParse.TreeComparison;
using Newtonsoft.Json;

namespace DNAParse.Wato
{
    /// <summary>Outcome of <see cref="WatoCalculator.Calculate"/>.</summary>
    public class WatoResult
    {
        /// <summary>Candidate anchors, most probable first (at most topK).</summary>
        public List<(MergedTreeNode Candidate, WatoCandidatePayload Payload)> Ranked { get; set; }
            = new List<(MergedTreeNode Candidate, WatoCandidatePayload Payload)>();

        /// <summary>True when too few matches or no usable anchor/depth left nothing to rank.</summary>
        public bool InsufficientData { get; set; }
        public string InsufficientDataReason { get; set; }

        /// <summary>Match leaves with a shared-cM value under the focus ancestor.</summary>
        public int UsableMatchCount { get; set; }
        /// <summary>Non-match nodes with children that were scored as anchors.</summary>
        public int CandidateCount { get; set; }

        /// <summary>Mean |z| of the best candidate's matches (NaN when none resolved).</summary>
        public double BestCandidateAvgZ { get; set; } = double.NaN;
        /// <summary>"Strong", "Moderate", "Weak" or "Unknown", from BestCandidateAvgZ.</summary>
        public string FitQuality { get; set; } = "Unknown";
    }

    /// <summary>Score of one candidate anchor.</summary>
    public class WatoCandidatePayload
    {
        public int Rank { get; set; }
        public double Probability { get; set; }
        public string ImpliedRelationship { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// One node of the JSON tree the WATO tool imports. Field names are the importer's (lower
    /// case); the root also carries the question/subject fields, which stay out of the JSON on
    /// other nodes, as does cms on non-match nodes.
    /// </summary>
    public class WatoExportNode
    {
        public string id { get; set; }
        public string name { get; set; }
        public string by { get; set; }
        public string dy { get; set; }
        public string gender { get; set; }
        public string parentid { get; set; }
        public bool unk { get; set; }
        public bool match { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? cms { get; set; }

        public List<WatoExportNode> children { get; set; } = new List<WatoExportNode>();

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string question { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string description { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string subjectname { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string birthyear { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? focusedHyp { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? focusedHypNo { get; set; }
    }
}
