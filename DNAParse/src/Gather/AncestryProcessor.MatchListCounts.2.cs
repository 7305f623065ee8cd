/*
 * Turns a JSON match-count response into a list of KitStat name/size pairs, first from a fixed set
 * of count keys and then one per entry of the customGroups array, while rebuilding the shared
 * _tags map from group id to label. Parse and lookup errors are swallowed at two levels so a bad
 * response never stops the caller; only cancellation escapes. The class also holds a static mutex,
 * two five-minute spans and a small per-match data holder.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static AlnoTro.Logging.AppInsightsLogger;
using AlnoTro.Logging;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        /// <summary>
        /// Static, so one Mutex is shared by every instance of the processor.
        /// </summary>
        protected static Mutex dbMutex = new Mutex();

        private static readonly TimeSpan ExtraDelayQuietPeriod = TimeSpan.FromMinutes(5);

        private static readonly TimeSpan AuthStandDownCooldown = TimeSpan.FromMinutes(5);

        private void HandleMatchListCounts(Uri uri, string query, string jsonResponse)
        {
            LogInfo(ServiceArea.Ancestry, string.Format("Processing Match List Counts for {0}", uri), nameof(HandleMatchListCounts));

            // This call sits outside the try, so a null query or a repeated parameter name throws
            // to the caller instead of being swallowed.
            ExtractQueryParameters(query);

            List<KitStat> stats = new List<KitStat>();
            // Replaced on every call, so group ids from an earlier response never carry over.
            _tags = new Dictionary<string, string>(); // Re-initialize _tags for each call

            try
            {
                // Throws on malformed JSON; the outer catch then ends the method with _tags empty.
                var temp_json = JToken.Parse(jsonResponse); // Basic validation
                Dictionary<string, string> tagDescriptions = new Dictionary<string, string>();

                // Also needs a top-level object, so a JSON array throws here.
                JObject jsonVariables = JObject.Parse(jsonResponse);

                // Attempt to populate KitStats list with values from Counts endpoint 
                try
                {
                    // A missing key gives a null token and ToString throws, so the stats added
                    // before it are kept and the rest are skipped; if "close" is absent, only
                    // "all" and "new" remain.
                    stats.Add(new KitStat { name = "all", size = jsonVariables["all"].ToString() });
                    stats.Add(new KitStat { name = "new", size = jsonVariables["new"].ToString() });
                    stats.Add(new KitStat { name = "close", size = jsonVariables["close"].ToString() });
                    stats.Add(new KitStat { name = "distant", size = jsonVariables["distant"].ToString() });
                    stats.Add(new KitStat { name = "starred", size = jsonVariables["starred"].ToString() });
                    stats.Add(new KitStat { name = "p1", size = jsonVariables["p1"].ToString() });
                    stats.Add(new KitStat { name = "p2", size = jsonVariables["p2"].ToString() });
                    stats.Add(new KitStat { name = "both", size = jsonVariables["both"].ToString() });
                    stats.Add(new KitStat { name = "unassigned", size = jsonVariables["unassigned"].ToString() });
                    stats.Add(new KitStat { name = "customMaternal", size = jsonVariables["customMaternal"].ToString() });
                    stats.Add(new KitStat { name = "customPaternal", size = jsonVariables["customPaternal"].ToString() });
                    stats.Add(new KitStat { name = "customBoth", size = jsonVariables["customBoth"].ToString() });
                    stats.Add(new KitStat { name = "maternal", size = jsonVariables["maternal"].ToString() });
                    stats.Add(new KitStat { name = "paternal", size = jsonVariables["paternal"].ToString() });
                    stats.Add(new KitStat { name = "starred", size = jsonVariables["starred"].ToString() });
                }
                catch { /* Ignore errors for individual stats if some are missing */ }

                // Add Custom Groups Data
                try
                {
                    // A missing or empty customGroups entry adds nothing.
                    JToken groups = jsonVariables["customGroups"];
                    if (groups != null && groups.HasValues)
                    {
                        foreach (var group in groups)
                        {
                            var tag_group_id = group["groupId"].ToString();
                            var tag_group = tag_group_id; // Fallback if description not found
                            if (tagDescriptions.ContainsKey(tag_group_id))
                                tagDescriptions.TryGetValue(tag_group_id, out tag_group);
                            // The stat is added before the _tags entry, so on a repeated groupId
                            // the stat is kept but Add throws and ends the loop; for groups A, B,
                            // A there are three stats and two tags.
                            stats.Add(new KitStat { name = tag_group, size = group["count"].ToString() });
                            _tags.Add(tag_group_id, tag_group);
                        }
                    }
                }
                catch { /* Ignore errors */ }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                // Don't fail the whole sync for this specific part
            }
        }

        /// <summary>
        /// Splits the query on '&amp;' and '='; "?a=1&amp;b" gives a = "1" and b = null. Only the
        /// text before a second '=' is kept, and a repeated name throws.
        /// </summary>
        private static Dictionary<string, string> ExtractQueryParameters(string query)
        {
            return query.TrimStart('?')
                .Split('&')
                .Select(parameter => parameter.Split('='))
                .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : null);
        }

        /// <summary>
        /// Per-match holder with properties only and no behaviour of its own.
        /// </summary>
        private class PendingProbabilityData
        {
            public string TestGuid { get; set; }
            public string MatchGuid { get; set; }
            public int NumSharedSegments { get; set; }
            public string AutoCluster { get; set; }
            public int Meiosis { get; set; }
            public decimal TotalCM { get; set; }
            public decimal LongestCM { get; set; }
            public decimal Confidence { get; set; }
            public decimal SharedCM { get; set; }
        }
    }
}
