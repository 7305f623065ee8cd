/*
 * Fetches the shared DNA segments for one match from the FTDNA chromosome endpoint and stores
 * those at or above ChromoCm through dbman. GatherChromosome fills a request template, retries
 * failed or malformed replies after random delays, and tries a relogin when the reply is 302.
 * Replies of "404" or "{}" raise counters kept on the instance across calls: five in a row pass
 * the kit to DisableChromosomeForLockedKit, and any usable reply zeroes both. Progress text goes
 * through PCValues["Chromosome"].
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using HtmlAgilityPack;
using AlnoTro.Logging;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using DatabaseCore;

namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {
        /// <summary>
        /// Only cancellation escapes this method. Success, a 404 or empty reply, running out of
        /// retries and any other exception all end in a normal return, the last after being logged.
        /// </summary>
        public async Task GatherChromosome(string testGuid, FTDNA_Matches2 rl)
        {
            try
            {
                // The kit placeholder is filled once here, while XKITIDS is left in the template
                // and filled on each attempt with the match's eKit2 in double quotes.
                string htmlChromo = FTDNAResource.ChromoNew.ToString().Replace("FTDNA_EKIT", testGuid).Replace("XREQUESTID", "|J6L4j.z3aRa");
                PCValues["Chromosome"].message = "Gathering chromosomes";

                int cntRequest = 0;
                string json = string.Empty;
                dynamic jmatch = null;
                int cnt = 0;

                // Trace of the attempt count: the condition tests cntRequest and then increments
                // it, so failures at cntRequest 0 through 6 give up to seven attempts, and the
                // loop leaves with cntRequest at 7.
                do
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        json = await DoHttpRequest(htmlChromo.Replace("XKITIDS", "\"" + rl.eKit2 + "\""), true, token);

                        // FTDNA returns a literal "404" string when the chromosome API no longer serves this account.
                        if (json == "404")
                        {
                            // These counters track the kit being gathered, not the single match,
                            // so five separate matches in a row that each get a 404 are enough to
                            // disable it.
                            _chromoConsecutive404++;
                            if (_chromoConsecutive404 >= 5)
                            {
                                DisableChromosomeForLockedKit(testGuid, "404");
                            }
                            return;
                        }

                        // FTDNA also returns an empty object `{}` when the chromo API has been turned off for the kit.
                        if (json != null && json.Trim() == "{}")
                        {
                            _chromoConsecutiveEmpty++;
                            if (_chromoConsecutiveEmpty >= 5)
                            {
                                DisableChromosomeForLockedKit(testGuid, "empty {}");
                            }
                            return;
                        }

                        // An empty body becomes null. Whether deserializing null then throws or
                        // yields null, the attempt ends with json null and gets the delayed retry
                        // below.
                        if (json == string.Empty)
                        {
                            json = null;
                        }

                        jmatch = JsonConvert.DeserializeObject(json);
                        // A bare reply such as 302 deserializes to a plain number rather than a
                        // collection, so it cannot be iterated as segments.
                        if (jmatch != null && (jmatch is long || jmatch is int || !(jmatch is System.Collections.IEnumerable)))
                        {
                            string jmatchValue = jmatch?.ToString() ?? "";
                            // A 302 counts as a session loss. When relogin succeeds, the attempt
                            // is retried after 3 to 5 seconds.
                            if (jmatchValue == "302" && await TryRelogin(token))
                            {
                                json = null;
                                jmatch = null;
                                await Task.Delay(rdm.Next(3000, 5000), token);
                                // continue goes to the loop condition, so this retry still uses up
                                // one attempt and skips the 5 to 10 second wait below.
                                continue;
                            }
                            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.GeneticData, $"Chromosome API returned unexpected type '{jmatch?.GetType()?.Name}' value '{jmatchValue}' instead of array. Raw JSON: {json?.Substring(0, Math.Min(json?.Length ?? 0, 500))} - retrying (attempt {cntRequest + 1})", "GatherChromosome");
                            json = null;
                            jmatch = null;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown before the general catch so that cancelling is not turned into
                        // a retry.
                        throw;
                    }
                    catch (Exception)
                    {
                        json = null;
                        jmatch = null;
                    }
                    if (json is null)
                    {
                        await Task.Delay(rdm.Next(5000, 10000), token);
                    }
                } while (cntRequest++ < 6 && jmatch == null);
                // Reached only if the seventh attempt also fails, because any parsed array ends
                // the loop with jmatch set.
                if (cntRequest >= 6 && jmatch == null)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.GeneticData, $"Chromosome gather exceeded max tries for match {rl.eKit2} — skipping", "GatherChromosome");
                    return;
                }

                // Successful response → reset the consecutive-empty counter so a single bad result doesn't lock us out.
                _chromoConsecutiveEmpty = 0;
                _chromoConsecutive404 = 0;

                foreach (var match in jmatch)
                {
                    token.ThrowIfCancellationRequested();
                    // cnt starts at 0, so the 1st, 51st, 101st segment and so on yield control,
                    // which keeps long segment lists from holding the thread.
                    if (cnt++ % 50 == 0)
                    {
                        await Task.Yield();
                    }
                    FTDNA_Chromo2 chromo = new FTDNA_Chromo2() { eKit1 = rl.eKit1, eKit2 = rl.eKit2 };
                    chromo.chromosome = match.chromosome;
                    chromo.p1 = match.startPosition;
                    chromo.p2 = match.endPosition;
                    string snpCount = match.numberOfSnps;
                    int snpI = 0;
                    // If a count can't be parsed it is stored as 0, not rejected.
                    int.TryParse(snpCount, out snpI);
                    chromo.snpsI = snpI;
                    string cmCount = match.centimorgans;
                    decimal cmf = 0;
                    // InvariantCulture parses a value like "7.5" the same way on any machine
                    // locale. An unparseable value becomes 0 and is compared with ChromoCm like
                    // any other value.
                    decimal.TryParse(cmCount, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out cmf);
                    chromo.cmfloat = cmf;
                    chromo.created_date = DateTime.Now.ToString("yyyy-MM-dd");
                    // Segments below the ChromoCm threshold are not stored, as in the browser gatherer.
                    if (cmf < ChromoCm) continue;
                    await dbman.AddFTDNA_Chromo2(chromo);

                }

                return;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.GeneticData, "Error gathering chromosomes — " + ex.Message, "GatherChromosome");
            }
            finally
            {
                // While _chromoLockedForKit is set, the status message is left unchanged instead
                // of being cleared.
                if (!_chromoLockedForKit)
                {
                    PCValues["Chromosome"].message = string.Empty;
                }
            }
        }
    }
}
