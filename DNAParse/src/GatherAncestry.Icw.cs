/*
 * Pages through a remote service's shared-match listing for one pair of test kits and stores each
 * in-common match in the database in both directions, then marks the pair as gathered. Each page
 * request is tried up to five times with growing random delays. The bookmark from each page's JSON
 * is spliced into the next request. Database writes are serialized by dbMutex. Cancellation
 * through token propagates, while any other failure is appended to an error file in ExportDir and
 * swallowed.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using HtmlAgilityPack;
using CsvHelper;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using OfficeOpenXml.Style;
using OfficeOpenXml.Drawing.Chart;
using Newtonsoft.Json.Serialization;
using DatabaseCore;
using System.Diagnostics;

namespace DNAParse
{
    public partial class GatherAncestry : GatherBase
    {
        public async Task GatherICW(string testGuid, string matchGuid)
        {
            // The kit placeholders are filled once; PAGENUM and BOOKMARKDATA are replaced per
            // request on a copy, so this template keeps those placeholders for every page.
            string gmMHtml = AncestryResource.A2Shared.Replace("TESTKITGUID", testGuid).Replace("MATCHKITGUID", matchGuid);

            JObject jMatch = null;
            dynamic match = null;
            int cntTry = 0;
            // Empty for the first page, so the BOOKMARKDATA placeholder simply disappears from the
            // request.
            string bookmark = string.Empty;

            try
            {
                int pageNum = 1;
                // Stops after 500 pages even if the service still reports more matches.
                while (pageNum <= 500)
                {
                    token.ThrowIfCancellationRequested();

                    jMatch = null;
                    cntTry = 1;
                    do
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            string dta = await DoHttpRequest(gmMHtml.Replace("PAGENUM", pageNum.ToString()).Replace("BOOKMARKDATA", bookmark), true, token);
                            // The body is parsed twice: as a JObject for indexed access to
                            // bookmarkData, and as a dynamic object for walking matchGroups.
                            jMatch = JObject.Parse(dta);
                            match = JsonConvert.DeserializeObject(dta);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch
                        {
                            jMatch = null;
                        }

                        if (jMatch == null)
                        {
                            // The wait grows with the attempt number, e.g. after the third failure
                            // it is 3 to 6 seconds; it also runs after the fifth failure.
                            await Task.Delay(rdm.Next(1000 * cntTry, 2000 * cntTry), token);
                        }
                    } while (jMatch == null && (cntTry++ < 5));

                    if (jMatch == null)
                    {
                        throw new Exception(string.Format("Could not parse shared data on page {0}.", pageNum));
                    }

                    // Quotes become %22 and all line breaks and spaces are removed so the JSON
                    // fits in a query string, e.g. {"a": 1} becomes {%22a%22:1}.
                    bookmark = $"&bookmarkdata={((JObject) jMatch["bookmarkData"]).ToString().Replace("\"", "%22").Replace("\r", "").Replace("\n", "").Replace(" ", "")}";

                    foreach (dynamic groupJson in match.matchGroups)
                    {
                        token.ThrowIfCancellationRequested();
                        if (groupJson.matches != null)
                        {
                            foreach (dynamic matchItem in groupJson.matches)
                            {
                                token.ThrowIfCancellationRequested();
                                Ancestry_ICW dbItem = new Ancestry_ICW()
                                {
                                    matchid = matchGuid,
                                    icwid = matchItem.testGuid,
                                };
                                dbItem.created_date = DateTime.Now.ToString("MM/dd/yyyy");
                                dbMutex.WaitOne();
                                try
                                {
                                    // The same record is inserted and then reinserted with the two
                                    // ids swapped, so the link can be found from either kit.
                                    await dbman.AddICWtem(dbItem);
                                    dbItem.icwid = matchGuid;
                                    dbItem.matchid = matchItem.testGuid;
                                    await dbman.AddICWtem(dbItem);
                                }
                                catch (OperationCanceledException)
                                {
                                    throw;
                                }
                                catch (Exception ex)
                                {
                                    // Messages containing UNIQUE are treated as already-stored
                                    // rows and ignored; if the first insert hits this, the
                                    // reversed insert for that match is skipped.
                                    if (!ex.Message.Contains("UNIQUE")){ throw ex; }
                                }
                                finally
                                {
                                    // Released in finally so other workers waiting on the mutex
                                    // are not blocked after an error.
                                    dbMutex.ReleaseMutex();
                                }
                            }
                        }
                    }
                    // The flag's string form is compared against "False".
                    if (jMatch["bookmarkData"]["moreMatchesAvailable"].ToString() == "False") break;
                    pageNum++;
                }
                dbMutex.WaitOne();
                try
                {
                    // Runs only if every page was stored without an unhandled error.
                    await dbman.UpdateAncestryICW(testGuid, matchGuid);
                }
                finally
                {
                    dbMutex.ReleaseMutex();
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                using (StreamWriter errorFile = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                {
                    errorFile.WriteLine($"Error gathering Ancestry ICW — {ex.Message} / {ex.InnerException?.Message} / {ex.StackTrace}");
                }
                // The pair is left unmarked as gathered and the caller is not told of the failure.
                return;
            }
        }
    }
}
