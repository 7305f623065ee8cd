using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlnoTro;
using AlnoTro.Logging;

namespace DNAParse.Gather
{
    /// <summary>
    /// AncestryProcessor - Processes GraphQL/API responses from Ancestry.com pages
    /// </summary>
    public partial class AncestryProcessor : IBrowserProcessor
    {
        #region Handler Methods
        /// <summary>
        /// Handles Ancestry probability API responses for raw DNA shared segments.
        /// 
        /// URL PARSING:
        /// - testGuid and matchGuid are taken from path segments 8 and 9 of the URI
        /// - Must have at least 10 segments to extract the GUIDs
        /// 
        /// JSON EXTRACTION:
        /// - JsonConvert.DeserializeObject (Newtonsoft.Json library)
        ///   - Parses {"matchProbabilityToSampleId":{"sharedDna":{...}}}
        /// 
        /// EXTRACTED DATA:
        /// - numSharedSegments: Count of shared DNA segments
        /// - autoCluster: Cluster identifier (skipped if "blocked")
        /// - meiosis, totalSharedCentimorgans, longestSharedSegment, confidence, sharedCentimorgans
        /// 
        /// DATABASE UPDATE WITH RETRY:
        /// - Issue: MatchGroupItems may not exist yet when probability data arrives
        ///   (race condition between test results and probability data)
        /// - Solution: Retry up to 3 times with exponential delay
        ///   - Attempt 1: immediate
        ///   - Attempt 2: 2 second delay
        ///   - Attempt 3: 4 second delay (capped at 8 seconds)
        /// - Database operation: UpdateGroupItem(testGuid, matchGuid, totalCM, longestCM, confidence, sharedCM)
        /// - If all attempts find no row, the data is queued for ProcessPendingProbability
        /// </summary>
        /// <remarks>
        /// async void: fire-and-forget. All exceptions are caught and logged — unobserved task exceptions
        /// cannot occur.
        /// </remarks>
        private async void HandleProbability(Uri uri, string query, string jsonResponse)
        {
            // These are declared outside the try so the catch blocks can log them. They stay null
            // until the URI is parsed and are logged as "unknown".
            string testGuid = null;
            string matchGuid = null;
            
            try
            {
                // Detect HTML response: Cloudflare challenge page or error page returned instead of JSON.
                // This happens when ancestry.com rate-limits or bot-detects the probability API call.
                if (jsonResponse != null && jsonResponse.TrimStart().StartsWith("<"))
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.DataHandling,
                        $"Probability response is HTML, not JSON (Cloudflare/rate-limit page) — skipping. Length: {jsonResponse.Length}",
                        "HandleProbability.HtmlDetected");
                    // Nothing is parsed, logged beyond the length, or queued for an HTML body.
                    return;
                }

                // Extract query parameters (kit_number, surname_filter) using helper method
                ExtractQueryParameters(query);

                // Parse with Newtonsoft.Json library
                dynamic parsedJson = JsonConvert.DeserializeObject<object>(jsonResponse);

                // Parse URL to extract testGuid and matchGuid from path segments
                string[] segments = uri.ToString().Split('/');
                // Fewer than 10 pieces means index 9 does not exist.
                if (segments.Length < 10)
                {
                    AppInsightsLogger.LogErrorWithProperties(
                        new InvalidOperationException($"Unexpected URI format: {uri}"),
                        AppInsightsLogger.ServiceArea.DataHandling,
                        "Probability URI parsing failed - unexpected format",
                        new Dictionary<string, object>
                        {
                            { "Uri", uri.ToString() },
                            { "SegmentCount", segments.Length }
                        },
                        "HandleProbability");
                    return;
                }

                // Splitting the whole URI string, not just its path, puts "https:" at [0], an
                // empty string at [1] and the host at [2]. So [8] and [9] are the sixth and
                // seventh path segments. Both GUIDs are uppercased here, and that form is used in
                // the ORM update, the SQL filter and the queue key.
                testGuid = segments[8].ToUpper();
                matchGuid = segments[9].ToUpper();

                // Defaults for shared DNA segment data
                int numSharedSegments = 0;
                // Zero and empty mean "not supplied". The SQL below keeps the stored sharedSegment
                // and meiosisValue when these are 0, and skips parentCluster when the cluster is
                // empty.
                string autoCluster = "";
                int meio = 0;
                decimal totalCM = 0;
                decimal longestCM = 0;
                decimal confidence = 0;
                decimal sharedCM = 0;
                bool foundSharedDna = false;

                // STEP 1: Extract sharedDna object from probability response
                // Expected structure: {"matchProbabilityToSampleId": {"sharedDna": {...}}}
                try
                {
                    // On a Newtonsoft dynamic object a missing property reads as null. A missing
                    // level therefore yields null here instead of throwing.
                    dynamic sharedDna = parsedJson?.matchProbabilityToSampleId?.sharedDna;
                    if (sharedDna != null)
                    {
                        // The flag is set before any field is read. If a conversion below throws,
                        // the update still runs with the values read so far and zeros for the
                        // rest.
                        foundSharedDna = true;
                        
                        // Extract segment count (defaults to 0 if null)
                        numSharedSegments = (int)(sharedDna.numSharedSegments ?? 0);
                        // ToString accepts a cluster of any JSON token type, number or string.
                        autoCluster = sharedDna.autoCluster?.ToString() ?? "";
                        meio = (int)(sharedDna.meiosis ?? 0);
                        totalCM = (decimal)(sharedDna.totalSharedCentimorgans ?? 0);
                        longestCM = (decimal)(sharedDna.longestSharedSegment ?? 0);
                        confidence = (decimal)(sharedDna.confidence ?? 0);
                        sharedCM = (decimal)(sharedDna.sharedCentimorgans ?? 0);
                    }
                }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogErrorWithProperties(
                        ex,
                        AppInsightsLogger.ServiceArea.DataHandling,
                        "Failed to extract sharedDna from probability response",
                        new Dictionary<string, object>
                        {
                            { "TestGuid", testGuid ?? "unknown" },
                            { "MatchGuid", matchGuid ?? "unknown" }
                        },
                        "HandleProbability.ExtractSharedDna");
                }

                // Clear parsed JSON object to free memory early
                parsedJson = null;

                // STEP 2: Exit early if no shared DNA data found
                if (!foundSharedDna)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.DataHandling,
                        "Probability response missing sharedDna data", "HandleProbability.NoData");
                    return;
                }

                // STEP 3: Build SQL UPDATE query
                // - Preserve existing values if numSharedSegments or meiosis is 0
                // - Only update autoCluster if it's not empty and not "blocked"
                string updateQuery = "UPDATE Ancestry_matchGroups SET " +
                    $"sharedSegment = CASE WHEN {numSharedSegments} > 0 THEN {numSharedSegments} ELSE sharedSegment END, " +
                    $"meiosisValue = CASE WHEN {meio} > 0 THEN {meio} ELSE meiosisValue END";

                // Conditionally add parentCluster only if valid
                // WHY: Don't override existing cluster data with "blocked" or empty values
                if (!string.IsNullOrEmpty(autoCluster) && !string.Equals(autoCluster, "blocked", StringComparison.OrdinalIgnoreCase))
                {
                    // Single quotes are doubled so the cluster text stays inside the SQL string
                    // literal. The segment and meiosis values are ints and go into the query
                    // unquoted.
                    updateQuery += $", parentCluster = '{autoCluster.Replace("'", "''")}'";
                }

                // Filter by specific test and match
                updateQuery += $" WHERE testGuid = '{testGuid.Replace("'", "''")}' AND matchGuid = '{matchGuid.Replace("'", "''")}'";

                // STEP 4: Execute update with exponential backoff retry
                // RETRY STRATEGY:
                // - Attempt 1: No delay (immediate)
                // - Attempt 2: 2 second delay (2000ms)
                // - Attempt 3: 4 second delay (2000 * 2 = 4000ms, capped at 8000ms)
                // WHY: Handle race condition where probability data arrives before MatchGroupItem exists
                int maxRetries = 3;
                // The delay doubles after each failed attempt and is capped at maxDelayMs.
                int retryDelayMs = 2000;
                int maxDelayMs = 8000;
                
                for (int attempt = 0; attempt < maxRetries; attempt++)
                {
                    try
                    {
                        // Attempt ORM update (update existing store)
                        int rowsAffected = 
                            await _dbAdmin.UpdateGroupItem(testGuid, matchGuid, totalCM,longestCM,confidence,sharedCM);
                            
                        // The raw SQL runs only after UpdateGroupItem reports an existing row.
                        // Zero rows falls through to the delay or queue branch.
                        if (rowsAffected > 0)
                        {
                            // Update the matched data with the new sharedSegment data
                            await _dbAdmin.ExecuteRawSQL(updateQuery);
                            
                            if (rowsAffected > 0)
                            {
                                if (attempt > 0)
                                {
                                    // Log successful retry after failures
                                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DataHandling,
                                        $"Successfully updated DNA data after {attempt + 1} attempts", "HandleProbability.DnaRetrySuccess");
                                }
                                return;
                            }
                        }
                        
                        // No matching record found (0 rows affected)
                        if (attempt < maxRetries - 1)
                        {
                            // Delay before retry (exponential backoff)
                            await Task.Delay(retryDelayMs);
                            // With three attempts only two waits happen, 2000 ms and then 4000 ms,
                            // about 6 s in total. The 8000 ms cap is never reached unless
                            // maxRetries grows.
                            retryDelayMs = Math.Min(retryDelayMs * 2, maxDelayMs);
                            continue;
                        }
                        else
                        {
                            // Final attempt failed - queue for later retry, GUID-deduped
                            if (!_queuedProbabilityGuids.Contains(matchGuid))
                            {
                                _queuedProbabilityGuids.Add(matchGuid);
                                // Everything needed to rebuild both updates is captured, so
                                // ProcessPendingProbability does not need the original response.
                                _pendingProbability.Enqueue(new PendingProbabilityData
                                {
                                    TestGuid = testGuid,
                                    MatchGuid = matchGuid,
                                    NumSharedSegments = numSharedSegments,
                                    AutoCluster = autoCluster,
                                    Meiosis = meio,
                                    TotalCM = totalCM,
                                    LongestCM = longestCM,
                                    Confidence = confidence,
                                    SharedCM = sharedCM
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppInsightsLogger.LogErrorWithProperties(
                            ex,
                            AppInsightsLogger.ServiceArea.DataHandling,
                            $"Database update failed for sharedDna on attempt {attempt + 1}",
                            new Dictionary<string, object>
                            {
                                { "TestGuid", testGuid ?? "unknown" },
                                { "MatchGuid", matchGuid ?? "unknown" },
                                { "Attempt", attempt + 1 },
                                { "MaxRetries", maxRetries }
                            },
                            "HandleProbability.UpdateSharedDna");
                        // A database exception ends the handler at once. There are no further
                        // attempts, and the data is not queued.
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // The handler is async void, so this catch is the last point where an exception
                // can be observed. The URI and body length are logged because the GUIDs may still
                // be null.
                AppInsightsLogger.LogErrorWithProperties(
                    ex,
                    AppInsightsLogger.ServiceArea.DataHandling,
                    "Unhandled exception in HandleProbability",
                    new Dictionary<string, object>
                    {
                        { "TestGuid", testGuid ?? "unknown" },
                        { "MatchGuid", matchGuid ?? "unknown" },
                        { "Uri", uri.ToString() },
                        { "JsonResponseLength", jsonResponse?.Length ?? 0 }
                    },
                    "HandleProbability");
            }
        }
        #endregion

        /// <summary>
        /// Processes pending probability data updates that couldn't be completed due to missing MatchGroupItems.
        /// </summary>
        public async System.Threading.Tasks.Task ProcessPendingProbability()
        {
            // When the queue is empty, the dedup set is left as it is.
            if (_pendingProbability.IsEmpty)
                return;

            // The set is cleared before draining. A HandleProbability call that runs during the
            // drain can therefore queue the same matchGuid again.
            _queuedProbabilityGuids.Clear();  // queue is being drained — allow fresh GUIDs next time
            var pendingCount = _pendingProbability.Count;
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DataHandling,
                $"Retrying {pendingCount} pending probability updates",
                "ProcessPendingProbability");

            int success = 0, failed = 0;
            var requeue = new List<PendingProbabilityData>();
            // The loop runs until the queue is empty, so items enqueued during the drain are
            // processed too. The total can then exceed the logged pendingCount.
            while (_pendingProbability.TryDequeue(out var item))
            {
                try
                {
                    var rowsAffected = await _dbAdmin.UpdateGroupItem(
                        item.TestGuid, item.MatchGuid, item.TotalCM, item.LongestCM, item.Confidence, item.SharedCM);

                    if (rowsAffected > 0)
                    {
                        string updateQuery = "UPDATE Ancestry_matchGroups SET " +
                            $"sharedSegment = CASE WHEN {item.NumSharedSegments} > 0 THEN {item.NumSharedSegments} ELSE sharedSegment END, " +
                            $"meiosisValue = CASE WHEN {item.Meiosis} > 0 THEN {item.Meiosis} ELSE meiosisValue END";

                        if (!string.IsNullOrEmpty(item.AutoCluster) &&
                            !string.Equals(item.AutoCluster, "blocked", StringComparison.OrdinalIgnoreCase))
                        {
                            updateQuery += $", parentCluster = '{item.AutoCluster.Replace("'", "''")}'";
                        }

                        // A null GUID becomes an empty string between the quotes, so the filter
                        // matches rows with an empty GUID instead of failing.
                        updateQuery += $" WHERE testGuid = '{item.TestGuid?.Replace("'", "''")}' AND matchGuid = '{item.MatchGuid?.Replace("'", "''")}'";
                        await _dbAdmin.ExecuteRawSQL(updateQuery);
                        success++;
                    }
                    else
                    {
                        // No row yet: the item is kept and queued again after this pass.
                        requeue.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    // Failed items are counted and logged but not put back on the queue.
                    failed++;
                    AppInsightsLogger.LogErrorWithProperties(ex,
                        AppInsightsLogger.ServiceArea.DataHandling,
                        "Failed to process pending probability data",
                        new Dictionary<string, object>
                        {
                            { "TestGuid",  item.TestGuid },
                            { "MatchGuid", item.MatchGuid }
                        },
                        "ProcessPendingProbability");
                }
            }

            foreach (var pending in requeue)
            {
                if (!_queuedProbabilityGuids.Contains(pending.MatchGuid))
                {
                    _queuedProbabilityGuids.Add(pending.MatchGuid);
                    _pendingProbability.Enqueue(pending);
                }
            }

            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DataHandling,
                $"Pending probability retry complete: {success} succeeded, {failed} failed",
                "ProcessPendingProbability");
        }
    }
}
