/*
 * Parses a JSON match response, accepting either an object with matches and totalCount or a bare
 * array, and stores each parsed match through dbman. It then adds this batch to the running match
 * total, updates the progress values, and saves kit info.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace DNAParse.Gather
{
    public partial class GatherFTDNABrowser : GatherBase
    {
        private async Task ProcessMatchResponse(string body)
        {
            dynamic r = JsonConvert.DeserializeObject(body);
            if (r == null) return;
            
            // Try get matches
            int totalCount = 0;
            dynamic matches = null;
            // If reading either property throws, a body starting with "[" is taken as the match
            // array itself.
            try
            {
                matches = r.matches;
                totalCount = (int)r.totalCount;
            }
            catch
            {
                if (body.TrimStart().StartsWith("[")) matches = r;
            }
            
            if (matches == null) return;

            int matchCount = 0;

            foreach (var m in matches)
            {
                // A failing match is logged and skipped, so the remaining matches are still
                // stored.
                try
                {
                    var match = ParseMatchResult(m);
                    if (match != null)
                    {
                        await dbman.AddFTDNA_matchitem2(match);
                        matchCount++;
                    }
                }
                catch (Exception ex)
                {
                    AlnoTro.Logging.AppInsightsLogger.LogWarning(
                        AlnoTro.Logging.AppInsightsLogger.ServiceArea.Database,
                        "Error parsing individual match: " + ex.Message,
                        "GatherFTDNABrowser.ProcessMatchResponse");
                }
            }

            MatchCount = MatchCount + matchCount;
            PCValues["Matches"].cnt = MatchCount;
            // Without a positive totalCount, the total falls back to the running count, e.g. 40
            // stored shows 40 of 40.
            PCValues["Matches"].tot = (totalCount > 0) ? totalCount : MatchCount;
            PCValues["Matches"].message = String.Format("Matches: {0}", MatchCount);

            if (matchCount > 0)
                await SaveKitInfo();
        }
    }
}
