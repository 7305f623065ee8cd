/*
 * Parses an Ancestry match-list counts JSON response into named count entries and rebuilds the
 * `_tags` map from custom group id to group name. The query string is split into parameters before
 * any JSON work starts. After that, every parsing failure except cancellation is swallowed. The
 * partial class also holds shared static timing values, a set of API path shapes and a private
 * holder for probability data.
 */
namespace DNAParse.Gather
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Browser interaction plug-in for Ancestry.com.
    /// </summary>
    public partial class AncestryProcessor : IBrowserProcessor
    {
        /// <summary>
        /// Static, so one mutex is shared by every instance, and it is protected so derived classes
        /// can reach it.
        /// </summary>
        protected static Mutex dbMutex = new Mutex();

        /// <summary>
        /// Entries are path shapes in which {n}, {guid} and {name} stand for variable segments, and
        /// the ignore-case comparer makes "Trees/Info" match "trees/info".
        /// </summary>
        private static readonly HashSet<string> IntentionallyDroppedNewApiShapes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "matches/count",
            "tags/count",
            "trees/info",
            "trees/inTree",
            "trees/{n}/canEdit",
            "trees/compare/{guid}",
            "trees/compare/{guid}/existence",
            "trees/compare/{guid}/sharedData/basic",
            "trees/compare/{guid}/{n}/matchInTree",
            "parents/paternalCluster",
            "parents/maternalCluster",
            "parents/clusterCodes",
            "origins/journeys",
            "origins/community/{name}/name",
            "user/profile",
            "user/subject",
            "user/role",
            "user/adminInfo/{guid}",
            "bridges/matches",
            "commonAncestors/compare/{guid}/count",
            "tags/match/{guid}/{n}",
        };

        private static readonly TimeSpan ExtraDelayQuietPeriod = TimeSpan.FromMinutes(5d);

        private static readonly TimeSpan AuthStandDownCooldown = TimeSpan.FromMinutes(5d);

        private static readonly TimeSpan ChallengePlatformRetryAfter = TimeSpan.FromSeconds(60d);

        private static readonly TimeSpan HeaderChallengeRepeatWindow = TimeSpan.FromMinutes(2d);

        /// <summary>
        /// Internal, unlike the private periods above, so other code in the assembly can read this
        /// ten-minute age.
        /// </summary>
        internal static readonly TimeSpan StaleResponseBufferAge = TimeSpan.FromMinutes(10d);

        /// <summary>
        /// Callers get no return value; the visible outcomes are a fresh `_tags` map and any
        /// exception from query parsing.
        /// </summary>
        private void HandleMatchListCounts(Uri uri, string query, string jsonResponse)
        {
            AlnoTro.Logging.AppInsightsLogger.LogInfo(AlnoTro.Logging.AppInsightsLogger.ServiceArea.DB, $"Processing Match List Counts for {uri}", nameof(HandleMatchListCounts));

            // Get the query parameters
            _ = ExtractQueryParameters(query);

            // `ExtractQueryParameters` ran outside this try, so a null or duplicate-key query
            // escapes. From here on, only `OperationCanceledException` is rethrown.
            var stats = new List<KitStat>();
            // `_tags` is replaced before parsing, so when the JSON is malformed the earlier tags
            // are gone and `_tags` stays empty.
            _tags = new Dictionary<string, string>();
            try
            {
                // A malformed body throws here and lands in the outer catch before any stats or
                // tags are built.
                _ = JToken.Parse(jsonResponse);
                var dict = new Dictionary<string, string>();
                string groupName = string.Empty;

                var json = JObject.Parse(jsonResponse);
                try
                {
                    // A missing key makes the indexer return null, and `ToString` then throws into
                    // the empty catch. Entries added before that key stay. For example, if "close"
                    // is absent, only "all" and "new" remain.
                    stats.Add(new KitStat { name = "all", size = json["all"].ToString() });

                    stats.Add(new KitStat { name = "new", size = json["new"].ToString() });

                    stats.Add(new KitStat { name = "close", size = json["close"].ToString() });

                    stats.Add(new KitStat { name = "distant", size = json["distant"].ToString() });

                    stats.Add(new KitStat { name = "starred", size = json["starred"].ToString() });

                    stats.Add(new KitStat { name = "p1", size = json["p1"].ToString() });

                    stats.Add(new KitStat { name = "p2", size = json["p2"].ToString() });

                    stats.Add(new KitStat { name = "both", size = json["both"].ToString() });

                    stats.Add(new KitStat { name = "unassigned", size = json["unassigned"].ToString() });

                    stats.Add(new KitStat { name = "customMaternal", size = json["customMaternal"].ToString() });

                    stats.Add(new KitStat { name = "customPaternal", size = json["customPaternal"].ToString() });

                    stats.Add(new KitStat { name = "customBoth", size = json["customBoth"].ToString() });

                    stats.Add(new KitStat { name = "maternal", size = json["maternal"].ToString() });

                    stats.Add(new KitStat { name = "paternal", size = json["paternal"].ToString() });

                    stats.Add(new KitStat { name = "starred", size = json["starred"].ToString() });

                }
                catch
                {

                }

                try
                {
                    // The loop is skipped when "customGroups" is absent or an empty array.
                    if (json["customGroups"] != null && json["customGroups"].HasValues)
                    {
                        foreach (var group in json["customGroups"])
                        {
                            // A group without "groupId" throws here, which ends the loop but keeps
                            // the groups already recorded.
                            string id = group["groupId"].ToString();
                            groupName = id;

                            try
                            {
                                // `groupName` keeps the raw id unless `dict` holds a name for it.
                                if (dict.TryGetValue(id, out string name))
                                {
                                    groupName = name;
                                }
                            }
                            catch
                            {
                            }

                            stats.Add(new KitStat { name = groupName, size = group["count"].ToString() });
                            // `Add` throws on a repeated id, and the catch below then ends the
                            // loop. For groups A, B, A, `_tags` holds A and B.
                            _tags.Add(id, groupName);
                        }
                    }
                }
                catch
                {

                }

            }
            catch (OperationCanceledException)
            {
                // Re-throw cancellation to propagate upward
                throw;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Given "?a=1&amp;b=x%20y&amp;c", this returns a→"1", b→"x y" and c→null. Text after a
        /// second '=' is dropped, and a repeated key makes `ToDictionary` throw.
        /// </summary>
        private static Dictionary<string, string> ExtractQueryParameters(string query)
        {
            return query.TrimStart('?')
                        .Split('&')
                        .Select(parameter => parameter.Split('='))
                        .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : null);
        }

        /// <summary>
        /// Plain holder of nine settable properties for one test/match pair, with no behaviour of
        /// its own.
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
