/*
 * Fetches a match's linked family tree from Ancestry when the database says one is needed,
 * retrying up to five times with growing random delays. It then saves the pedigree from its root
 * person and records the tree update under the database mutex. Cancellation propagates, and other
 * failures are appended to an error log.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DNAParse
{
    public partial class GatherAncestry : GatherBase
    {
        public async Task GatherTree(string testGuid, string matchGuid)
        {
            try
            {
                if (!await dbman.AncestryNeedTree(matchGuid, false, 365))
                    return;

                int cntTry = 1;
                dynamic tree;
                do
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        string response = await DoHttpRequest(AncestryResource.A2Tree
                                                             .Replace("TESTKITGUID", testGuid)
                                                             .Replace("MATCHKITGUID", matchGuid)
                                                             .Replace("DGGENERATIONS", "10"),
                                                              true,
                                                              token) ;

                        // A "500" response ends the gather quietly, with no retry and no log
                        // entry.
                        if (response == "500")
                            return;

                        tree = JsonConvert.DeserializeObject(response);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        // Any request or parse failure leaves the tree null, so the loop retries.
                        tree = null;
                    }

                    // The delay grows with the attempt: the first failure waits 1–2 s and the
                    // fourth 4–8 s. The post-increment test allows five attempts in all.
                    if (tree == null)
                        await Task.Delay(rdm.Next(1000 * cntTry, 2000 * cntTry), token);
                }
                while (tree == null && cntTry++ < 5);

                if (tree == null)
                    throw new Exception("Could not parse tree.");

                // If the response lacks a match object, this member access on null throws and the
                // outer handler logs it. A missing linkedTree just saves nothing.
                tree = tree.match;
                tree = tree.linkedTree;

                if (tree != null)
                {
                    dynamic pedigree = tree.pedigree;

                    if (pedigree != null && pedigree.rootPerson != null)
                    {
                        await SavePerson(pedigree.rootPerson, 1, matchGuid);
                        // The finally releases the mutex even when the update throws.
                        dbMutex.WaitOne();
                        try
                        {
                            await dbman.UpdateAncestryTree(matchGuid);
                        }
                        finally
                        {
                            dbMutex.ReleaseMutex();
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception exE)
            {

                // The log file is appended to, and the method returns normally.
                using (StreamWriter sw = new StreamWriter(Path.Combine(ExportDir, "AncestryError.txt"), true))
                    sw.WriteLine("Error gathering Ancestry tree — " + exE.Message + " / " + exE.InnerException?.Message + " / " + exE.StackTrace);
            }
        }
    }
}
