/*
 * Collects a kit's full match list by requesting pages from FetchMatchPage at rising offsets until
 * the offset reaches the totalCount reported by the server. Each item goes through
 * ParseMatchResult, and entries inside the mincM–maxcM range are written via dbman and added to
 * the returned list. Progress is reported through PCValues["Matches"] and the shared MatchCount.
 * An empty, unparsable or shapeless page ends paging early and returns what was gathered so far.
 */
using AlnoTro.Logging;
using DatabaseCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using static AlnoTro.Logging.AppInsightsLogger;

namespace DNAParse.Gather
{
    public partial class GatherFTDNABrowser : GatherBase
    {
        public async Task<List<FTDNA_Matches2>> GatherAllMatches(CancellationToken token)
        {
            var allMatches = new List<FTDNA_Matches2>();
            int offset = 0;
            int totalAvailable = 0;

            do
            {
                token.ThrowIfCancellationRequested();

                PCValues["Matches"].message =
                    string.Format("Fetching matches {0}-{1}...", offset + 1, offset + PAGE_SIZE);

                var json = await FetchMatchPage(offset, PAGE_SIZE);
                if (string.IsNullOrEmpty(json))
                {
                    AppInsightsLogger.LogWarning(
                        ServiceArea.FTDNA,
                        string.Format("Empty response at offset {0}", offset),
                        "GatherAllMatches");
                    break;
                }

                dynamic result = JsonConvert.DeserializeObject(json);
                if (result == null)
                    break;

                // totalCount is read again on every page, so the loop bound follows the latest
                // response, and a missing value becomes 0, which stops the loop after this page.
                try { totalAvailable = (int)(result.totalCount ?? 0); }
                catch { break; }

                dynamic matchesObj = null;
                try { matchesObj = result.matches; }
                catch { break; }
                if (matchesObj == null)
                    break;

                int pageCount = 0;

                foreach (var item in matchesObj)
                {
                    try
                    {
                        var entry = ParseMatchResult(item);
                        if (entry == null)
                            continue;

                        if (entry.totalCMf > maxcM)
                            continue;

                        // This break leaves only this page's foreach, skipping its remaining
                        // items, and the outer loop still moves on to the next offset.
                        if (entry.totalCMf < mincM)
                            break;

                        await dbman.AddFTDNA_matchitem2(entry);

                        allMatches.Add(entry);
                        pageCount++;
                    }
                    catch (Exception ex)
                    {
                        // A failure in parsing or in the database write skips just this item, so
                        // it is neither returned nor counted.
                        AppInsightsLogger.LogWarning(
                            ServiceArea.FTDNA,
                            string.Format("Error parsing match at offset {0}: {1}", offset, ex.Message),
                            "GatherAllMatches");
                    }
                }

                // MatchCount is added to here and is not reset by this method.
                MatchCount += pageCount;
                PCValues["Matches"].cnt = MatchCount;
                PCValues["Matches"].tot = totalAvailable;
                PCValues["Matches"].message =
                    string.Format("Matches: {0} / {1}", MatchCount, totalAvailable);

                // Kit info is saved only when the page at offset 0 keeps at least one match.
                if (offset == 0 && pageCount > 0)
                    await SaveKitInfo();

                offset += PAGE_SIZE;

                // With PAGE_SIZE 100 and totalCount 250, offsets 0, 100 and 200 are fetched, with
                // a pause after the first two only, and cancelling during the pause throws.
                if (offset < totalAvailable)
                    await Task.Delay(RATE_LIMIT_MS, token);

            } while (offset < totalAvailable);

            PCValues["Matches"].message =
                string.Format("Matches: {0} (complete)", MatchCount);

            return allMatches;
        }
    }
}
