/*
 * Fetches a match's shared family tree as JSON from a tree service and stores it as one DGTree row
 * plus its individuals, following ancestors in further requests. GatherTree calls itself for
 * people at the tree's edge. The shared personList stops the same person from being fetched twice,
 * and a generation limit stops the climb. Each call retries its request up to three times and logs
 * in again when the session has expired. It buffers individuals in a local dictionary, links
 * children to parents, and only then writes the individuals to the database.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DatabaseCore;
using Newtonsoft.Json;

namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {
        public async Task GatherTree(string testGuid, FTDNA_Matches2 rl, string personId = "", int generation = 1)
        {
            // personList is shared across every recursive call, so a person already fetched in
            // this run is never requested again.
            if (!string.IsNullOrEmpty(personId) && personList.Contains(personId))
            {
                return;
            }

            // Generations add up through recursion. For example, a root call at 1 reaches a
            // generation-4 person and recurses at 5. A generation-8 person there recurses at 13,
            // and the next step at 17 returns here.
            if (generation > 14)
            {
                return;
            }

            // The root call's empty personId is added too, but the check above ignores empty ids.
            personList.Add(personId);

            DGedcom g = new DGedcom(ExportDir, dbName);
            Dictionary<string, DGIndividual> dil = new Dictionary<string, DGIndividual>();

            string url = rl.familyTreeUrl;

            if (url == null || url.Length < 1)
            {
                return;
            }

            int cntTry = 1;

            if (!url.Contains("https://tree.familytreedna.com/?sharedView="))
            {
                return;
            }

            // The tree key is whatever follows the shared-view prefix, and it fills the TREEID
            // placeholder in both request templates.
            string treekey = url.Replace("https://tree.familytreedna.com/?sharedView=", "");

            dynamic? tree;

            try
            {
                do
                {
                    await Task.Yield();
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        string sr;

                        // With no personId the whole shared tree is requested; otherwise the
                        // request is centred on that person.
                        if (personId == string.Empty)
                        {
                            sr = await DoHttpRequest(FTDNAResource.TreeData.Replace("OIBEARER", Bearer).Replace("TREEID", treekey), true, token);
                        }
                        else
                        {
                            sr = await DoHttpRequest(FTDNAResource.TreeInd.Replace("OIBEARER", Bearer).Replace("TREEID", treekey).Replace("PERSONID", personId), true, token);
                        }

                        if (sr == "401" || sr == "302")
                        {
                            if (await TryRelogin(token))
                            {
                                tree = null;
                                // In a do-while, continue jumps to the loop condition, so a
                                // successful relogin still uses up one of the three attempts.
                                continue;
                            }
                            else
                            {
                                // treeProblem and the progress message tell the caller that this
                                // tree stopped because the login could not be renewed.
                                treeProblem = true;
                                PCValues["Tree"].message = "Login expired while gathering trees. Please rerun.";
                                return;
                            }
                        }
                        // These status codes end the call quietly, with nothing saved for this
                        // tree.
                        if (sr == "500" || sr == "403")
                        {
                            return;
                        }
                        tree = JsonConvert.DeserializeObject(sr);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception)
                    {
                        tree = null;
                    }

                    if (tree == null)
                    {
                        // The back-off grows with the attempt number: 1000–1999 ms after the first
                        // failure, 2000–3999 ms after the second, and 3000–5999 ms after the
                        // third, because Random.Next excludes its upper bound.
                        await Task.Delay(rdm.Next(1000 * cntTry, 2000 * cntTry), token);
                    }

                } while (tree == null && cntTry++ < 3);

                // After three failed attempts cntTry ends at 4 and tree is still null. A tree that
                // parses on any try, the third included, is kept.
                if (tree == null)
                {
                    throw new Exception("Could not parse tree.");
                }

                // Every call that parses a response adds its own DGTree row, so a recursive fetch
                // stores a further row with the same tree key, rooted at that call's rootId.
                DGTree? dt = new DGTree
                {
                    name = rl.FirstName + " " + rl.LastName,
                    treeid = treekey,
                    treeurl = url,
                    CreateDate = DateTime.Now,
                    UpdateDate = DateTime.Now,
                    matchID = rl.eKit2,
                    basePersonId = tree.rootId,
                    source = Company
                };

                // The returned id becomes the treeid of every individual built in this call.
                int treeid = await dbman.Add_DGTree(dt);

                PCValues["Tree"].cnt = 0;
                PCValues["Tree"].tot = tree.individuals.Count;

                foreach (var item in tree.individuals)
                {
                    await Task.Yield();
                    token.ThrowIfCancellationRequested();

                    try
                    {
                        DGIndividual ind = new DGIndividual
                        {
                            source = Company,
                            treeid = treeid,
                            matchid = (string?)item.encryptedKitNumber ?? string.Empty,
                            surname = (string?)item.name.lastName ?? string.Empty,
                            given = (string?)item.name.firstName ?? string.Empty
                        };

                        try
                        {
                            // A missing event makes the chained dynamic member access throw, so
                            // the field is just left unset.
                            ind.birthdate = (string?)item.birthEvent.date.displayText ?? string.Empty;
                        }
                        catch
                        {
                        }

                        try
                        {
                            ind.birthplace = (string?)item.birthEvent.placeSummaryLong ?? string.Empty;
                        }
                        catch
                        {
                        }

                        try
                        {
                            ind.deathdate = (string?)item.deathEvent.date.displayText ?? string.Empty;
                        }
                        catch
                        {
                        }

                        try
                        {
                            ind.deathplace = (string?)item.deathEvent.placeSummaryLong ?? string.Empty;
                        }
                        catch
                        {
                        }

                        ind.personId = item.individualId;
                        int itemGeneration = item.generation;
                        // People at generation 4 or 8 of this response are fetched again as new
                        // roots, as long as either parent flag reads "True", which extends the
                        // tree upward. Both branches make the same call.
                        if (itemGeneration == 4 || itemGeneration == 8)
                        {
                            if ((string?)item.hasFather == "True")
                            {
                                await GatherTree(testGuid, rl, ind.personId!, generation + itemGeneration);
                            }
                            else if ((string?)item.hasMother == "True")
                            {
                                await GatherTree(testGuid, rl, ind.personId!, generation + itemGeneration);
                            }
                        }

                        try
                        {
                            // The numeric sex code maps 0 to M and 1 to F. Any other value, or a
                            // failed access, gives U.
                            if (item.sex == 0)
                            {
                                ind.sex = "M";
                            }
                            else if (item.sex == 1)
                            {
                                ind.sex = "F";
                            }
                            else
                            {
                                ind.sex = "U";
                            }
                        }
                        catch
                        {
                            ind.sex = "U";
                        }
                        ind.created_date = DateTime.Now.ToString("yyyy-MM-dd");

                        try
                        {
                            // If the same id appears twice, the first individual is kept.
                            if (!dil.ContainsKey(ind.personId!))
                            {
                                dil.Add(ind.personId!, ind);
                            }
                        }
                        catch
                        {
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch
                    {
                    }
                }

                foreach (var s in tree.families)
                {
                    token.ThrowIfCancellationRequested();

                    // Underscores are removed from parent ids before they are stored and looked up
                    // in dil. A blank id skips that parent below.
                    string fatherid = ((string)s.husband).Replace("_", "");
                    string motherid = ((string)s.wife).Replace("_", "");

                    foreach (var item in s.children)
                    {
                        token.ThrowIfCancellationRequested();

                        // A child missing from dil is skipped so the rest of this tree, including
                        // the save below, still runs.
                        if (!dil.ContainsKey((string)item.individualId))
                        {
                            continue;
                        }
                        // d is not used; each parent id is written through the dictionary indexer.
                        var d = dil[(string)item.individualId];
                        if (!string.IsNullOrWhiteSpace(fatherid))
                        {
                            dil[(string)item.individualId].fatherId = fatherid;
                            if (!dil.ContainsKey(fatherid))
                            {
                                // A parent absent from this response is fetched four generations
                                // further on. personList stops repeated fetches when several
                                // children share that parent.
                                await GatherTree(testGuid, rl, fatherid, generation + 4);
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(motherid))
                        {
                            dil[(string)item.individualId].motherId = motherid; ;
                            if (!dil.ContainsKey(motherid))
                            {
                                await GatherTree(testGuid, rl, motherid, generation + 4);
                            }
                        }
                    }
                }

                // Individuals are saved only after all recursion has finished, so those from
                // nested fetches reach the database before this tree's own individuals.
                foreach (var d in dil.Values)
                {
                    await dbman.Add_DGIndividual(d);
                }

                return;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
        }
    }
}
