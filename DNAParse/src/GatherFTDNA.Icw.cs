/*
 * Collects the ICW list for one stored match by requesting the remote endpoint in pages and
 * turning each returned kit into two FTDNA_ICW2 rows. The rows and the match's icw_date are
 * written only after the last page. An inner loop retries each request with randomized waits,
 * handling empty bodies, bare numeric answers and parse failures, and logs in again on a 302 value
 * or an HTML page. Progress goes through the shared PCValues["ICW"] entry. Cancellation
 * propagates, while other errors are logged and swallowed.
 */
using DatabaseCore;
using AlnoTro.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {
        public async Task GatherICW(string testGuid, FTDNA_Matches2 rl)
        {
            // The template holds DGPAGE, DGSIZE and DGEKIT placeholders that are filled in for
            // each request.
            string icwHTML = FTDNAResource.ICW;

            int pageSize = 100;

            try
            {
                PCValues["ICW"].cnt = 0;
                int page = 1;
                // pageCnt counts matches read so far and is also the offset sent as DGPAGE;
                // totpage holds the reported totalCount, and the outer loop ends once pageCnt
                // reaches it.
                int pageCnt = 0;
                int totpage = 0;
                int retryCnt = 0;
                List<FTDNA_ICW2> licw = new List<FTDNA_ICW2>();

                bool cont = true;
                do
                {
                    token.ThrowIfCancellationRequested();
                    PCValues["ICW"].message = "Gathering ICW";
                    PCValues["ICW"].cnt = 0;
                    PCValues["ICW"].tot = 1;

                    string json = null;
                    dynamic match = new JObject();
                    // The retry counter restarts for every page, so each page gets its own budget
                    // of attempts.
                    retryCnt = 0;
                    do
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            // Because DGPAGE receives pageCnt, a first page of 100 matches makes
                            // the next request start at offset 100 rather than page 2.
                            json = await DoHttpRequest(icwHTML.Replace("DGPAGE", pageCnt.ToString()).Replace("DGSIZE", pageSize.ToString()).Replace("DGEKIT", rl.eKit2), true, token);

                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is rethrown so it is not treated as a failed request.
                            throw;
                        }
                        catch
                        {
                            json = null;
                        }

                        // A blank or whitespace-only body counts as a failure and leads into the
                        // retry path.
                        if (json != null && json.Trim().Equals(string.Empty)) { json = null; }

                        try
                        {
                            match = JsonConvert.DeserializeObject(json);

                            // The API may answer with a bare number (e.g. 302) instead of an object
                            if (match != null && (match is long || match is int))
                            {
                                string matchValue = match?.ToString() ?? "";

                                // Session has expired, try to login again
                                if (matchValue == "302" && await TryRelogin(token))
                                {
                                    json = null;
                                    match = null;
                                    await Task.Delay(rdm.Next(3000, 5000), token);
                                    // continue jumps to the loop condition, so an attempt that
                                    // ends in a relogin still uses up one retry.
                                    continue;
                                }

                                string typeName = match?.GetType().Name;
                                // The logged raw body is cut to at most 500 characters.
                                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.FTDNA, string.Format("ICW API returned unexpected type '{0}' value '{1}' instead of object. Raw JSON: {2} - retrying (attempt {3})", typeName, matchValue, json?.Substring(0, Math.Min(json?.Length ?? 0, 500)), retryCnt + 1), "GatherICW");
                                json = null;
                                match = null;
                                await Task.Delay(rdm.Next(5000, 10000), token);
                            }
                        }
                        catch
                        {
                            json = null;
                            // A parse error waits longer, 20 to 30 seconds, before the next
                            // attempt.
                            await Task.Delay(rdm.Next(20000, 30000), token);
                        }
                    } while (json == null & retryCnt++ < 20);

                    // totpage is still 0 only before any page has been read, so exhausting the
                    // retries on the first page aborts the gather; the catch below logs it and
                    // nothing is saved.
                    if (json == null && totpage == 0)
                    {
                        throw new Exception("ICW request failed on every attempt for the first page.");
                    }

                    // If every retry failed on a later page, json is still null here and the
                    // outer loop asks for the same offset again.
                    if (json != null)
                    {
                        // Check if this is an HTML response (302 redirect or login page)
                        if (json.Contains("<!doctype html>"))
                        {
                            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.FTDNA, "ICW Response returned HTML instead of JSON - session may have expired. Response: " + json?.Substring(0, Math.Min(json?.Length ?? 0, 500)), "GatherICW");

                            // Try to re-login to get fresh session cookies
                            if (!await TryRelogin(token))
                            {
                                throw new Exception("Need to login again. Please enter your login credentials.");
                            }
                        }
                        else
                        {
                            // Returning here skips writing the rows collected so far, the icw_date
                            // update and the progress reset at the end.
                            if (match == null || match is long || match is int || match["matches"] == null)
                            {
                                return;
                            }

                            var matches = match.matches;
                            if (matches == null)
                            {
                                return;
                            }

                            // totalCount is compared with pageCnt, so it is a count of matches,
                            // not of pages.
                            totpage = match.totalCount;
                            PCValues["ICW"].tot = totpage;

                            // All rows from one page share this local-date stamp.
                            string cd = DateTime.Now.ToString("yyyy-MM-dd");

                            foreach (var c in matches)
                            {
                                // This yields at each multiple of 50 matches, including zero, so a
                                // long list lets other queued work run.
                                if (pageCnt % 50 == 0) await Task.Yield();

                                // Each returned kit gives two rows under rl.eKit1, one per
                                // direction: for eKit2 A and returned kit B, the rows are A→B and
                                // B→A.
                                FTDNA_ICW2 p = new FTDNA_ICW2();

                                p.created_date = cd;
                                p.eKitKit = rl.eKit1;
                                p.eKitMatch1 = rl.eKit2;

                                p.eKitMatch2 = c.eKit;
                                licw.Add(p);

                                p = new FTDNA_ICW2();

                                p.created_date = cd;
                                p.eKitKit = rl.eKit1;

                                p.eKitMatch1 = c.eKit;
                                p.eKitMatch2 = rl.eKit2;
                                licw.Add(p);

                                pageCnt++;
                            }
                            page++;
                            PCValues["ICW"].cnt = pageCnt;
                            PCValues["ICW"].tot = totpage;
                            json = null;
                        }
                    }
                } while (pageCnt < totpage & cont);

                // The date is set before the update so the stored match records when the ICW list
                // was gathered.
                rl.icw_date = DateTime.Now;

                await dbman.AddFTDNA_icw2(licw);
                await dbman.UpdateFTDNAMatch2(rl);
                // A cancellation requested during the writes still ends the method as cancelled.
                token.ThrowIfCancellationRequested();

            }
            catch (OperationCanceledException)
            {
                // Rethrowing also skips the progress reset below.
                throw;
            }
            catch (Exception ex)
            {
                // Other errors are logged and not rethrown, so the caller sees normal completion.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.FTDNA, "Error gathering ICW — " + ex.Message, "GatherICW");
            }

            // These lines clear the shared progress state after gathering finishes or fails with a
            // logged error.
            subtot = 0;
            PCValues["ICW"].cnt = 0;
            PCValues["ICW"].tot = 0;
            PCValues["ICW"].message = string.Empty;
        }
    }
}
