/*
 * Turns captured JSON response bodies into database rows for the selected kit. In-common-with
 * match lists become pairs of FTDNA_ICW2 rows, and chromosome segment lists become FTDNA_Chromo2
 * rows filtered by a centimorgan threshold. Each handler parses the body as dynamic JSON, silently
 * skips entries that fail, saves through dbman, and then updates its running counter and the
 * matching PCValues entry for progress display. Tree responses are only logged.
 */
using DatabaseCore;
using AlnoTro.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DNAParse.Gather
{
    public partial class GatherFTDNABrowser : GatherBase
    {
        private async Task ProcessICWResponse(string url, string body)
        {
            dynamic tree = JsonConvert.DeserializeObject(body);
            if (tree == null)
                return;

            dynamic matches = null;
            // If reading a matches property throws, a body that is a bare JSON array is used as
            // the match list itself.
            try
            {
                matches = tree.matches;
            }
            catch
            {
                if (body.TrimStart().StartsWith("["))
                    matches = tree;
            }
            if (matches == null)
                return;

            var eKit = SelectedEkit;
            var createdDate = DateTime.Now.ToString("yyyy-MM-dd");
            var icwList = new List<FTDNA_ICW2>();

            string matchEkit = "";
            // The other kit comes from the ekit or matchEkit query parameter; if the URL cannot be
            // parsed, it stays an empty string.
            try {
                var u = new Uri(url);
                var qs = System.Web.HttpUtility.ParseQueryString(u.Query);
                matchEkit = qs["ekit"] ?? qs["matchEkit"] ?? "";
            } catch { }

            foreach (dynamic m in (System.Collections.IEnumerable)matches)
            {
                try
                {
                    string kit = (string)(m.eKit ?? "");
                    // Each entry is written in both directions, (match, kit) and (kit, match), so
                    // every match adds two rows.
                    icwList.Add(new FTDNA_ICW2
                    {
                        created_date = createdDate,
                        eKitKit      = eKit,
                        eKitMatch1   = matchEkit,
                        eKitMatch2   = kit
                    });
                    icwList.Add(new FTDNA_ICW2
                    {
                        created_date = createdDate,
                        eKitKit      = eKit,
                        eKitMatch1   = kit,
                        eKitMatch2   = matchEkit
                    });
                }
                catch { }
            }

            if (icwList.Count > 0)
            {
                await dbman.AddFTDNA_icw2(icwList);
                // Halving turns rows back into pairs: 3 matches give 6 rows and add 3 to ICWCount.
                ICWCount += icwList.Count / 2;
                PCValues["ICW"].cnt     = ICWCount;
                PCValues["ICW"].message = string.Format("ICW: {0} pairs", ICWCount);
            }
        }

        private async Task ProcessChromosomeResponse(string body)
        {
            dynamic data = JsonConvert.DeserializeObject(body);
            if (data == null) return;
            // A JSON string is enumerable as characters, so it is excluded along with any
            // non-collection body.
            if (!(data is System.Collections.IEnumerable) || data is string) return;

            var eKit1      = SelectedEkit;
            var createdDate = DateTime.Now.ToString("yyyy-MM-dd");
            var count       = 0;

            foreach (dynamic d in (System.Collections.IEnumerable)data)
            {
                try
                {
                    var chromo = new FTDNA_Chromo2
                    {
                        eKit1  = eKit1,
                        eKit2  = (string)(d.eKit ?? "")
                    };
                    // A missing or unparsable field leaves the value at 0, because TryParse sets
                    // its out value to 0 on failure.
                    int.TryParse((string)(d.chromosome ?? "0"), out int chromosome);
                    chromo.chromosome = chromosome;
                    int.TryParse((string)(d.startPosition ?? "0"), out int p1);
                    chromo.p1 = p1;
                    int.TryParse((string)(d.endPosition ?? "0"), out int p2);
                    chromo.p2 = p2;
                    int.TryParse((string)(d.numberOfSnps ?? "0"), out int snps);
                    chromo.snpsI = snps;
                    // Invariant culture makes "12.5" parse the same way regardless of the
                    // machine's locale.
                    decimal.TryParse((string)(d.centimorgans ?? "0"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal cm);
                    chromo.cmfloat = cm;
                    chromo.created_date = createdDate;

                    // Segments below ChromoCm are neither saved nor counted; with ChromoCm at 7, a
                    // 6.9 cM segment is dropped.
                    if (cm >= ChromoCm)
                    {
                        await dbman.AddFTDNA_Chromo2(chromo);
                        count++;
                    }
                }
                catch { }
            }

            // Only segments that were actually saved add to the total.
            ChromoCount += count;
            PCValues["Chromosome"].cnt     = ChromoCount;
            PCValues["Chromosome"].message = string.Format("Chromo: {0} segments", ChromoCount);
        }

        private async Task ProcessTreeResponse(string url, string body)
        {
            // The tree body is not parsed; only the URL and the body's length are logged.
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.UI,
                string.Format("Tree API response captured: {0} ({1} chars)", url, body.Length),
                "GatherFTDNABrowser.ProcessTreeResponse");
        }
    }
}
