/*
 * Takes a match-probability JSON response and its page URI, pulls the shared-DNA figures out of it
 * and writes them to the match's row, retrying while that row is not yet there. HandleProbability
 * reads the test and match ids from the URI path. It updates the centimorgan and confidence
 * figures through _dbAdmin.UpdateGroupItem, and only when that touches a row does it run a second
 * raw SQL update for segment count, meiosis and parent cluster. Figures that still find no row
 * after three tries are parked in _pendingProbability, with _queuedProbabilityGuids holding one
 * entry per match guid. ProcessPendingProbability later drains that queue, applies the same two
 * updates and puts back whatever still matches no row.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlnoTro.Logging;
using Newtonsoft.Json;

namespace DNAParse.Gather
{
    /// <summary>
    /// Handles parsing of Ancestry Site API Responses
    /// </summary>
    public partial class AncestryProcessor : IBrowserProcessor
    {
        /// <summary>
        /// Handle Ancestry Probability operations.
        /// All errors are logged to Application Insights.
        /// </summary>
        /// <param name="uri">Full URI of the probability page</param>
        /// <param name="query">Query string containing browser/user identifiers</param>
        /// <param name="jsonResponse">JSON data from the probability page API</param>
        private async void HandleProbability(Uri uri, string query, string jsonResponse)
        {
            // Declared before the try so the outer catch can log them; they stay null, and are
            // logged as "unknown", when the failure comes before the URI is parsed.
            string testGuid = null;
            string matchGuid = null;
            
            try
            {
                // Check if this is HTML instead of JSON (Cloudflare rate limiting, etc.)
                if (jsonResponse != null && jsonResponse.TrimStart().StartsWith("<"))
                {
                    // A null response passes this check; only text whose first non-blank character
                    // is '<' is treated as a page rather than JSON, and it is dropped without any
                    // database write.
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry, 
                        $"Probability response is HTML, not JSON (Cloudflare/rate-limit page) — skipping. Length: {jsonResponse.Length}", 
                        "HandleProbability.HtmlDetected");
                    return;
                }
                
                ExtractQueryParameters(query);

                // Parsed as dynamic, so the property reads below resolve at run time and a missing
                // property comes back as null instead of failing to compile.
                dynamic sharedDnaData = JsonConvert.DeserializeObject<object>(jsonResponse);

                // Splitting the full URI string on '/' gives "https:", an empty entry and the host
                // at indexes 0 to 2, so index 8 is the sixth path segment and index 9 the seventh.
                var uriSegments = uri.ToString().Split('/');
                
                // Validate URI format - expect at least 10 segments
                if (uriSegments.Length < 10)
                {
                    AppInsightsLogger.LogErrorWithProperties(
                        new InvalidOperationException($"Unexpected URI format: {uri}"),
                        AppInsightsLogger.ServiceArea.Ancestry,
                        "Probability URI parsing failed - unexpected format",
                        new Dictionary<string, object>
                        {
                            ["Uri"] = uri.ToString(),
                            ["SegmentCount"] = uriSegments.Length
                        },
                        "HandleProbability");
                    return;
                }

                // Upper-cased so that the WHERE clauses and the pending-queue key compare the same
                // way whatever case the URL used.
                testGuid = uriSegments[8].ToUpper();
                matchGuid = uriSegments[9].ToUpper();

                // Zero and empty are the "not supplied" values; the CASE expressions below leave
                // the stored column alone when a count stays at 0.
                int numSharedSegments = 0;
                string autoCluster = "";
                int meiosis = 0;
                decimal totalCM = 0;
                decimal longestCM = 0;
                decimal confidence = 0;
                decimal sharedCM = 0;

                bool hasValidData = false;

                try
                {
                    // The null-conditional read yields null when matchProbabilityToSampleId is
                    // absent, which sends control to the "missing sharedDna" warning rather than
                    // the catch.
                    dynamic sharedDna = sharedDnaData.matchProbabilityToSampleId?.sharedDna;
                    if (sharedDna != null)
                    {
                        // Set before the reads, so a cast that throws midway still leaves it true;
                        // the fields read so far, with the rest still at zero, then go on to the
                        // update.
                        hasValidData = true;
                        // Each "?? 0" turns an absent JSON field into zero before the cast, so a
                        // response lacking numSharedSegments gives 0 here.
                        numSharedSegments = (int)(sharedDna.numSharedSegments ?? 0);
                        autoCluster = sharedDna.autoCluster?.ToString() ?? "";
                        meiosis = (int)(sharedDna.meiosis ?? 0);
                        totalCM = (decimal)(sharedDna.totalSharedCentimorgans ?? 0);
                        longestCM = (decimal)(sharedDna.longestSharedSegment ?? 0);
                        confidence = (decimal)(sharedDna.confidence ?? 0);
                        sharedCM = (decimal)(sharedDna.sharedCentimorgans ?? 0);
                    }
                }
                catch (Exception sharedDnaEx)
                {
                    AppInsightsLogger.LogErrorWithProperties(sharedDnaEx,
                        AppInsightsLogger.ServiceArea.Ancestry,
                        "Failed to extract sharedDna from probability response",
                        new Dictionary<string, object>
                        {
                            ["TestGuid"] = testGuid ?? "unknown",
                            ["MatchGuid"] = matchGuid ?? "unknown"
                        },
                        "HandleProbability.ExtractSharedDna");
                }
                // Drops the reference to the parsed JSON tree so it is not held across the awaits
                // that follow.
                sharedDnaData = null;

                if (hasValidData)
                {
                    // Also execute additional updates for sharedSegment, meiosisValue, and parentCluster.
                    string updateQuery = "UPDATE Ancestry_matchGroups SET " +
                            $"sharedSegment = CASE WHEN {numSharedSegments} > 0 THEN {numSharedSegments} ELSE sharedSegment END, " +
                            $"meiosisValue = CASE WHEN {meiosis} > 0 THEN {meiosis} ELSE meiosisValue END";
                    
                    // Backfill parentCluster if autoCluster is available
                    if (!string.IsNullOrEmpty(autoCluster) && !string.Equals(autoCluster, "blocked", StringComparison.OrdinalIgnoreCase))
                    {
                        // Single quotes are doubled to keep the value inside the SQL string
                        // literal, so a cluster named O'Neil is written as 'O''Neil'. A "blocked"
                        // value, in any case, never overwrites parentCluster.
                        updateQuery += $", parentCluster = '{autoCluster.Replace("'", "''")}'";
                    }
                    
                    // Built once before the loop, so every attempt runs the same statement with
                    // the same values.
                    updateQuery += $" WHERE testGuid = '{testGuid.Replace("'", "''")}' AND matchGuid = '{matchGuid.Replace("'", "''")}'";
                    
                    // With these values the waits are 2000 ms after the first zero-row attempt and
                    // 4000 ms after the second; the third zero-row attempt queues the data instead
                    // of waiting.
                    int maxRetries = 3;
                    int retryDelayMs = 2000;
                    int maxDelayMs = 8000;
                    
                    for (int attempt = 0; attempt < maxRetries; attempt++)
                    {
                        try
                        {
                            // A zero result is read as "the match row does not exist yet", which
                            // is the only case that is retried.
                            int rowsAffected = await _dbAdmin.UpdateGroupItem(
                                testGuid, matchGuid, totalCM, longestCM, confidence, sharedCM);

                            // The raw update runs only after the first one touched a row, so the
                            // segment, meiosis and cluster columns are written only for rows that
                            // exist.
                            if (rowsAffected > 0)
                            {
                                // Execute additional updates for segments, meiosis, and cluster
                                await _dbAdmin.ExecuteRawSQL(updateQuery);
                            }

                            if (rowsAffected > 0)
                            {
                                if (attempt > 0)
                                {
                                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
                                        $"Successfully updated DNA data after {attempt + 1} attempts", "HandleProbability.DnaRetrySuccess");
                                }
                                // Leaves the loop on the first attempt that touched rows; a log
                                // entry is written only when that came after at least one retry.
                                break;
                            }
                            else if (attempt < maxRetries - 1)
                            {
                                await Task.Delay(retryDelayMs);
                                // Doubles the wait for the next attempt but caps it at maxDelayMs,
                                // so 2000 becomes 4000 and then 8000.
                                retryDelayMs = Math.Min(retryDelayMs * 2, maxDelayMs);
                                continue;
                            }
                            else
                            {
                                // Deduplicated by match guid alone, so a second zero-row response
                                // for a guid that is already queued is not added again.
                                if (!_queuedProbabilityGuids.Contains(matchGuid))
                                {
                                    _queuedProbabilityGuids.Add(matchGuid);
                                    _pendingProbability.Enqueue(new PendingProbabilityData
                                    {
                                        TestGuid = testGuid,
                                        MatchGuid = matchGuid,
                                        NumSharedSegments = numSharedSegments,
                                        AutoCluster = autoCluster,
                                        Meiosis = meiosis,
                                        TotalCM = totalCM,
                                        LongestCM = longestCM,
                                        Confidence = confidence,
                                        SharedCM = sharedCM
                                    });
                                }
                            }
                        }
                        catch (Exception dbEx)
                        {
                            // A database exception ends the retry loop at once and is not queued,
                            // unlike a zero-row result.
                            AppInsightsLogger.LogErrorWithProperties(dbEx,
                                AppInsightsLogger.ServiceArea.Ancestry,
                                $"Database update failed for sharedDna on attempt {attempt + 1}",
                                new Dictionary<string, object>
                                {
                                    ["TestGuid"] = testGuid ?? "unknown",
                                    ["MatchGuid"] = matchGuid ?? "unknown",
                                    ["Attempt"] = attempt + 1,
                                    ["MaxRetries"] = maxRetries
                                },
                                "HandleProbability.UpdateSharedDna");
                            break;
                        }
                    }
                }
                else
                {
                    // Reached when no sharedDna object came back, or when the parsed response was
                    // null; nothing is written to the database.
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Ancestry,
                        "Probability response missing sharedDna data", "HandleProbability.NoData");
                }
            }
            catch (Exception ex)
            {
                // Catches anything the inner handlers did not, including JSON that fails to parse,
                // so the method never lets an exception escape.
                AppInsightsLogger.LogErrorWithProperties(ex,
                    AppInsightsLogger.ServiceArea.Ancestry,
                    "Unhandled exception in HandleProbability",
                    new Dictionary<string, object>
                    {
                        ["TestGuid"] = testGuid ?? "unknown",
                        ["MatchGuid"] = matchGuid ?? "unknown",
                        ["Uri"] = uri.ToString(),
                        ["JsonResponseLength"] = jsonResponse?.Length ?? 0
                    },
                    "HandleProbability");
            }
        }

        /// <summary>
        /// Retry any pending probability data that could not be saved earlier.
        /// </summary>
        public async Task ProcessPendingProbability()
        {
            // An empty queue returns before the guid set is cleared or anything is logged.
            if (_pendingProbability.IsEmpty) return;

            // Cleared before draining so that items which still fail can be re-added to the set by
            // the requeue loop at the end.
            _queuedProbabilityGuids.Clear();
            // Taken before draining, so the logged total is the queue length at the start of the
            // run.
            int totalPending = _pendingProbability.Count;
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
                $"Retrying {totalPending} pending probability updates", nameof(ProcessPendingProbability));

            int success = 0, failed = 0;
            var requeue = new List<PendingProbabilityData>();
            // Items are dequeued one at a time until TryDequeue returns false, so each item
            // present at the start is tried once per call.
            while (_pendingProbability.TryDequeue(out var item))
            {
                try
                {
                    var rows = await _dbAdmin.UpdateGroupItem(
                        item.TestGuid, item.MatchGuid,
                        item.TotalCM, item.LongestCM, item.Confidence, item.SharedCM);
                    // Runs the same pair of updates as HandleProbability, in the same order: the
                    // raw SQL only after UpdateGroupItem reports affected rows.
                    if (rows > 0)
                    {
                        // Also execute additional updates for segments, meiosis, and cluster
                        var updateQuery = "UPDATE Ancestry_matchGroups SET " +
                                $"sharedSegment = CASE WHEN {item.NumSharedSegments} > 0 THEN {item.NumSharedSegments} ELSE sharedSegment END, " +
                                $"meiosisValue = CASE WHEN {item.Meiosis} > 0 THEN {item.Meiosis} ELSE meiosisValue END";
                        
                        // Add cluster backfill if available
                        if (!string.IsNullOrEmpty(item.AutoCluster) && !string.Equals(item.AutoCluster, "blocked", StringComparison.OrdinalIgnoreCase))
                        {
                            updateQuery += $", parentCluster = '{item.AutoCluster.Replace("'", "''")}'";
                        }
                        
                        // A null guid becomes an empty string inside the quotes, because the
                        // null-conditional Replace yields null and interpolation writes nothing
                        // for it.
                        updateQuery += $" WHERE testGuid = '{item.TestGuid?.Replace("'", "''")}' AND matchGuid = '{item.MatchGuid?.Replace("'", "''")}'";
                        await _dbAdmin.ExecuteRawSQL(updateQuery);
                        success++;
                    }
                    else
                    {
                        // Collected in a list rather than enqueued at once; re-enqueueing inside
                        // the while loop would hand the same item straight back to TryDequeue and
                        // the loop would never end.
                        requeue.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    // An item that throws is counted as failed and is not requeued, so it leaves
                    // the queue for good.
                    failed++;
                    AppInsightsLogger.LogErrorWithProperties(ex,
                        AppInsightsLogger.ServiceArea.Ancestry,
                        "Failed to process pending probability data",
                        new Dictionary<string, object> { ["TestGuid"] = item.TestGuid, ["MatchGuid"] = item.MatchGuid },
                        "ProcessPendingProbability");
                }
            }

            // Rebuilds both the queue and the guid set from items that still matched no row; these
            // are counted as neither succeeded nor failed.
            foreach (var pending in requeue)
            {
                if (!_queuedProbabilityGuids.Contains(pending.MatchGuid))
                {
                    _queuedProbabilityGuids.Add(pending.MatchGuid);
                    _pendingProbability.Enqueue(pending);
                }
            }

            // The two counts can add up to less than totalPending because requeued items are not
            // included in either.
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Ancestry,
                $"Pending probability retry complete: {success} succeeded, {failed} failed",
                nameof(ProcessPendingProbability));
        }
    }
}
