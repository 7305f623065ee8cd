/*
 * Turns Ancestry kit-list responses into DNA_Kits rows through _dbAdmin, then fires
 * Trigger.LoadedKits on the shared _stateMachine. HandleListOfKits reads samples.complete from a
 * dynamic object, uppercases each testGuid, and also writes an Ancestry_Profiles row per kit.
 * HandleDnaSubnavTests accepts either a bare JSON array or an object holding dnaSamplesData, skips
 * HTML bodies, and stores guids unchanged. Both isolate each kit's writes so one failure does not
 * stop the rest, and only the second checks for State.LoadKits before firing.
 */
using DatabaseCore;
using AlnoTro.Logging;
using Stateless;
using HtmlAgilityPack;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        private async Task HandleListOfKits(Uri uri, string jsonResponse)
        {
            try
            {
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Read, $"Processing List of Kits for {uri}", nameof(HandleListOfKits));

                dynamic listOfKits = JsonConvert.DeserializeObject<object>(jsonResponse);

                if (listOfKits != null)
                {
                    // If samples or complete is missing, the dynamic member access throws into the
                    // outer catch, so no further kits are written, though the trigger still fires.
                    foreach (var kit in listOfKits.samples.complete)
                    {
                        try
                        {
                            // Guids are uppercased, so "ab12" is stored as "AB12". The empty catch
                            // lets a failed profile insert pass without blocking the kit insert
                            // below.
                            await _dbAdmin.AddAncestryProfile(new Ancestry_Profiles()
                            {
                                guid = ((string)kit.testGuid).ToUpper(),
                                name = kit.displayName
                            });
                        }
                        catch { }

                        try
                        {
                            DNA_Kits newKit = new DNA_Kits()
                            {
                                company = "Ancestry",
                                guid = ((string)kit.testGuid).ToUpper(),
                                name = (string)kit.displayName
                            };

                            // Local time in a 24-hour year-month-day hours:minutes:seconds string.
                            newKit.created_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            await _dbAdmin.Add_DNAKit(newKit);
                        }
                        catch { }
                    }
                }
                else
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Read, $"Error processing List of Kits for {uri}", nameof(HandleListOfKits));
                }

            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Read, $"Error processing List of Kits for {uri}", nameof(HandleListOfKits));
            }

            // Fired even after errors, and without a state check, so the machine may reject it if
            // its current state does not accept LoadedKits.
            await _stateMachine.FireAsync(Trigger.LoadedKits);
        }

        private async Task HandleDnaSubnavTests(string jsonResponse)
        {
            try
            {
                // The response may be HTML rather than JSON. Bail out without throwing.
                JArray samples = null;
                // Trimming catches bodies like "  <html>". Null, empty or whitespace input leaves
                // samples null.
                if (!string.IsNullOrWhiteSpace(jsonResponse) &&
                    !jsonResponse.TrimStart().StartsWith("<"))
                {
                    JToken token = JToken.Parse(jsonResponse);
                    // A value under dnaSamplesData that is not an array also yields null.
                    samples = (token as JArray) ?? (token as JObject)?["dnaSamplesData"] as JArray;
                }

                if (samples == null)
                {
                    // Returning here skips the trigger at the end, leaving the state machine where
                    // it is.
                    return; // HTML or unexpected shape
                }

                int written = 0;
                foreach (var sample in samples)
                {
                    if (!(sample is JObject))
                    {
                        continue;
                    }

                    // Unlike HandleListOfKits, the guid is kept in its received case, so the two
                    // paths can store differently cased guids for one kit.
                    string testGuid = (string)sample["testGuid"];
                    if (string.IsNullOrWhiteSpace(testGuid))
                    {
                        continue;
                    }

                    string displayName = (string)sample["subjectName"];
                    string role = (string)sample["role"];

                    // Each write must be isolated: one failure must not discard the
                    // remaining kits.
                    try
                    {
                        await _dbAdmin.Add_DNAKit(new DNA_Kits()
                        {
                            company = "Ancestry",
                            guid = testGuid,
                            name = displayName,
                            role = role,
                            created_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        });
                        // Counts only successful writes, so skipped or failed entries give a log
                        // such as "persisted 3 of 5".
                        written++;
                    }
                    catch (Exception ex)
                    {
                        AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Read,
                            "HandleDnaSubnavTests: failed to persist kit " + testGuid, nameof(HandleDnaSubnavTests) + ".Persist");
                    }
                }

                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Read,
                    $"HandleDnaSubnavTests: persisted {written} of {samples.Count} kits to DNA_Kits", nameof(HandleDnaSubnavTests));
            }
            catch (Exception ex)
            {
                // JToken.Parse errors land here. The length is logged instead of the body.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Read,
                    $"HandleDnaSubnavTests: parse failure (length={jsonResponse?.Length})", nameof(HandleDnaSubnavTests) + ".Parse");
            }

            // Only advance when LoadKits is the active state.
            if (_stateMachine.State == State.LoadKits)
            {
                // Still reached after a caught parse error, so the state advances even when no
                // kits were written.
                await _stateMachine.FireAsync(Trigger.LoadedKits);
            }
        }
    }
}
