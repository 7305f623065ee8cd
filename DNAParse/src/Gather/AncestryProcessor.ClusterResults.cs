/*
 * Turns a JSON cluster response into in-common-with records: each cluster's matches are walked,
 * matches other than the selected kit expand into their matching samples, and each sample produces
 * a forward and a reverse record passed to _dbAdmin.AddICWtem. The count of processed samples is
 * then reported through StatusChanged, while any exception is logged and swallowed.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using DotNetBrowser;
using HtmlAgilityPack;
using AlnoTro.Logging;
using DatabaseCore;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        private async Task HandleClusterResults(Uri uri, string jsonResponse)
        {
            try
            {
                int cnt = 0;
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DNAParse, $"Processing Cluster Results for {uri}", nameof(HandleClusterResults));
                dynamic jsonObject = JsonConvert.DeserializeObject(jsonResponse);

                if (jsonObject?.clusters != null)
                {
                    foreach (var cluster in jsonObject.clusters)
                    {
                        foreach (var match in cluster.matches)
                        {
                            string sampleId = match.sampleId;
                            // The comparison is case-sensitive, so a match skips only when its
                            // sampleId is already upper case and equals the selected kit's GUID in
                            // default hyphenated form. A null sampleId throws here and ends up in
                            // the catch.
                            if (!sampleId.Equals(_selectedKitGuid.ToString().ToUpper()))
                            {
                                foreach (var matchingSample in match.matchingSamples)
                                {
                                    // cnt counts matching samples, not rows: three samples give
                                    // cnt 3 but six AddICWtem calls.
                                    cnt += 1;
                                    string matchingSampleId = matchingSample.matchingSampleId;
                                    // Absent numeric fields default to zero instead of failing the
                                    // cast.
                                    int meiosis = matchingSample.meiosis != null ? (int)matchingSample.meiosis : 0;
                                    int numSharedSegments = matchingSample.numSharedSegments != null ? (int)matchingSample.numSharedSegments : 0;
                                    decimal sharedCentimorgans = matchingSample.sharedCentimorgans != null ? (decimal)matchingSample.sharedCentimorgans : 0.0M;

                                    Ancestry_ICW icw = new Ancestry_ICW() { matchid = sampleId.ToUpper(), icwid = matchingSampleId.ToUpper(), meiosis = meiosis, numSharedSegments = numSharedSegments, sharedCentimorgans = sharedCentimorgans };
                                    Ancestry_ICW oicw;
                                    icw.created_date = DateTime.Now.ToString("yyyy-MM-dd");
                                    oicw = icw;

                                    await _dbAdmin.AddICWtem(oicw);

                                    // The reverse record swaps the two IDs and keeps the same
                                    // measurements, so the pair can be looked up from either side.
                                    Ancestry_ICW reverseIcw = new Ancestry_ICW() { matchid = matchingSampleId.ToUpper(), icwid = sampleId.ToUpper(), meiosis = meiosis, numSharedSegments = numSharedSegments, sharedCentimorgans = sharedCentimorgans };
                                    Ancestry_ICW oicwr;
                                    reverseIcw.created_date = DateTime.Now.ToString("yyyy-MM-dd");
                                    oicwr = reverseIcw;

                                    await _dbAdmin.AddICWtem(oicwr);
                                }
                            }
                        }
                    }
                }
                // This is reached only when no exception occurs. On failure, earlier AddICWtem
                // calls are not undone here.
                StatusChanged?.Invoke(this, new OperationStatusEventArgs() { Message = "Processed  " + cnt.ToString() + " ICW Records" });
            }
            catch (Exception e)
            {
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.DNAParse, $"Error processing Cluster Results for {uri}", nameof(HandleClusterResults));
            }
        }
    }
}
