/*
 * Turns a JSON cluster response into in-common-with records. Each match in each cluster, except
 * the selected kit itself, is paired with each of its matching samples, and each pair is stored
 * twice through _dbAdmin, once in each direction. When parsing finishes, a status event reports
 * the count; any exception is logged instead of propagated.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HtmlAgilityPack;

using DatabaseCore;
using GeneGenie.GedcomF;
using GeneGenie.GedcomF.Interfaces;
using GeneGenie.GedcomF.Enumerations;
using AlnoTro.Logging;

namespace DNAParse.Gather
{
    #region Ancestry

    public partial class AncestryProcessor : IBrowserProcessor
    {
        /// <summary>
        /// uri is used only in the log messages.
        /// </summary>
        private async Task HandleClusterResults(Uri uri, string jsonResponse)
        {
            try
            {
                // Counts pairs, not rows: each increment is followed by two inserts, so 5 matching
                // samples give cnt 5 and 10 rows.
                int cnt = 0;
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.DNA, String.Format("Processing Cluster Results for {0}", uri), "HandleClusterResults");

                // Parsed untyped, so clusters, matches and matchingSamples are read by name
                // without model classes.
                dynamic parsed = JsonConvert.DeserializeObject(jsonResponse);

                // A null response, or one without clusters, writes nothing but still reports 0
                // records.
                if (parsed?.clusters != null)
                {
                    foreach (var clust in parsed.clusters)
                    {
                        foreach (var match in clust.matches)
                        {
                            string sampleId = match.sampleId;
                            // Ordinal, case-sensitive comparison against the upper-cased kit GUID,
                            // so the kit's own entry is skipped only when the response gives its
                            // sampleId in upper case.
                            if (!sampleId.Equals(_selectedKitGuid.ToString().ToUpper()))
                            {
                                foreach (var sharedsegm in match.matchingSamples)
                                {
                                    cnt++;
                                    string matchingSampleId = sharedsegm.matchingSampleId;
                                    // A missing or null value becomes 0 rather than failing the
                                    // cast; the same holds for the next two values.
                                    int meiosis = sharedsegm.meiosis==null ? 0 : (int)sharedsegm.meiosis;
                                    int numSharedSegments = sharedsegm.numSharedSegments==null ? 0 : (int)sharedsegm.numSharedSegments;
                                    decimal sharedCentimorgans = sharedsegm.sharedCentimorgans == null ? 0m : (decimal)sharedsegm.sharedCentimorgans;


                                    // Ids are stored upper-cased, and created_date is the local
                                    // date as yyyy-MM-dd.
                                    Ancestry_ICW newIcw1 = new Ancestry_ICW()
                                    {
                                        matchid = sampleId.ToUpper(),
                                        icwid = matchingSampleId.ToUpper(),
                                        meiosis = meiosis,
                                        numSharedSegments = numSharedSegments,
                                        sharedCentimorgans = sharedCentimorgans,
                                        created_date = DateTime.Now.ToString("yyyy-MM-dd")
                                    };


                                    //add to ICW table.
                                    await _dbAdmin.AddICWtem(newIcw1);

                                    // The same values with the two ids swapped, so a lookup from
                                    // either sample finds the pair.
                                    Ancestry_ICW newIcw2 = new Ancestry_ICW()
                                    {
                                        matchid = matchingSampleId.ToUpper(),
                                        icwid = sampleId.ToUpper(),
                                        meiosis = meiosis,
                                        numSharedSegments = numSharedSegments,
                                        sharedCentimorgans = sharedCentimorgans,
                                        created_date = DateTime.Now.ToString("yyyy-MM-dd")
                                    };


                                    //add to ICW table. (reciprocal)
                                    await _dbAdmin.AddICWtem(newIcw2);

                                }
                            }
                        }
                    }
                }

                // Reached only when every insert succeeded; an exception skips this message.
                StatusChanged?.Invoke(this, new OperationStatusEventArgs() { Message = "Processed  " + cnt.ToString() + " ICW Records" });
            }
            catch (Exception e)
            {
                // The error is logged and swallowed, so the caller's await completes normally and
                // rows written before the failure remain.
                AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.DNA,
                    String.Format("Error processing Cluster Results for {0}", uri), "HandleClusterResults");
            }

        }
    }
    #endregion
}
