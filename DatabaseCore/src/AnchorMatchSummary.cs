/*
 * Holds one match's summary record: its tree hash, compute time and anchor count.
 */
using System;

namespace DatabaseCore
{
    public class AnchorMatchSummary
    {
        public string MatchGuid { get; set; } = string.Empty;
        public string TreeHash { get; set; }
        public DateTime ComputeDate { get; set; }
        public int AnchorCount { get; set; }
    }
}
