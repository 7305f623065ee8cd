/*
 * Turns kit-list JSON captured from Ancestry responses into database rows, then moves the
 * gathering state machine on with Trigger.LoadedKits. HandleListOfKits reads the samples.complete
 * list and writes both an Ancestry profile and a DNA kit row for each entry. HandleDnaSubnavTests
 * accepts either a bare array or a dnaSamplesData property, and also stores each kit's role. Both
 * write through _dbAdmin and log through AppInsightsLogger. Both fire LoadedKits, the second only
 * while the machine is in State.LoadKits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Collections.Immutable;
using System.Reactive.Concurrency;
using Microsoft.VisualBasic;
using OpenQA.Selenium;
using CsvHelper.Configuration;

using CsvHelper;
using OpenQA.Selenium.Chrome;
using static DatabaseCore.DBCore;
using DNAParse;
using static DNAParse.Base;
using DatabaseCore;
using WindowsInput;
using System.Web;

using GeneGenie.DGC;
using System.Threading;
using static DNAParse.MatchProcessing;
using Microsoft.CodeAnalysis.VisualBasic;
using AlnoTro.Logging;
using System.Diagnostics.Eventing.Reader;
using DotNetBrowser.WPF;
using AlnoTro.Storage;
using static DNAParse.State.StateMachine<DNAParse.Gather.AncestryProcessor.State, DNAParse.Gather.AncestryProcessor.Trigger>;
using DNAGather;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Kernel32 = Vanara.PInvoke.Kernel32;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using DotNetBrowser;
using DotNetBrowser.Browser;
using DotNetBrowser.DevTools;
using DotNetBrowser.Dom;
using DotNetBrowser.Events;
using DotNetBrowser.HtmlLoading;
using DotNetBrowser.Navigation;
using DotNetBrowser.Network;
using DotNetBrowser.Network.UrlRequests;
using DotNetBrowser.Profiles;
using DotNetBrowser.Rendering;
using DotNetBrowser.ScrollBars;
using DotNetBrowser.Tabs;
using DotNetBrowser.Views;
using DotNetBrowser.Windows;
using DotNetBrowser.WPF;
using DotNetBrowser.WPF.CustomParameters;
using DotNetBrowser.WPF.StandardPermissionPrompt;
using DotNetBrowser.WPF.Views;
using DNAParse.Properties;
using System.Web.Script.Serialization;
using DotNetBrowser.WPF.DevTools;
using Microsoft.EntityFrameworkCore.Internal;
using OpenQA.Selenium.Interactions;

using Action = System.Action;
using Timer = System.Timers.Timer;
using DNAParse.Extensions;
using HtmlAgilityPack;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        /// <summary>
        /// Parses the body with dynamic binding, so a missing samples or complete member throws at
        /// run time and lands in the outer catch rather than the null branch.
        /// </summary>
        private async Task HandleListOfKits(Uri uri, string jsonResponse)
        {
            try
            {
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Browser, string.Format("Processing List of Kits for {0}", uri), "HandleListOfKits");

                dynamic json = JsonConvert.DeserializeObject(jsonResponse);

                if (json != null)
                {
                    // The profile and the kit are written in separate try blocks with empty
                    // catches, so a failure on one row, such as a duplicate, neither blocks the
                    // other write nor stops the loop.
                    foreach (var match in json.samples.complete)
                    {

                        try
                        {
                            // The test GUID is upper-cased here and for the kit row, so both
                            // tables hold the same key form for one sample.
                            await _dbAdmin.AddAncestryProfile(new Ancestry_Profiles()
                            {
                                guid = ((string)match.testGuid).ToUpper(),
                                name = match.displayName,
                            });

                        }
                        catch
                        {

                        }

                        try
                        {
                            await _dbAdmin.Add_DNAKit(new DNA_Kits()
                            {
                                company = "Ancestry",
                                guid = ((string)match.testGuid).ToUpper(),
                                name = match.displayName,
                                created_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")

                            });

                        }
                        catch
                        {

                        }
                    }



                }
                else
                {
                    // A null result, for example from a body that deserializes to nothing, is
                    // logged at info level and still falls through to the trigger below.
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Browser, string.Format("Error processing List of Kits for {0}", uri), "HandleListOfKits");
                }


            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Browser, string.Format("Error processing List of Kits for {0}", uri), "HandleListOfKits");
            }

            // Fires whether parsing succeeded or not, so the state machine always leaves the
            // kit-loading step after this handler.
            await _stateMachine.FireAsync(Trigger.LoadedKits);
        }

        private async Task HandleDnaSubnavTests(string jsonResponse)
        {
            // /dnaSubnav/tests returns the kit list either as a bare array or
            // inside dnaSamplesData:
            //   { ..., dnaSamplesData:[
            //       { testGuid, role, subjectName, ... }, ...] }
            // Persist each kit (role + subjectName included).
            try
            {
                // Guard against empty or HTML (e.g. login page) bodies.
                JArray samples;
                // A body starting with "<" is treated as markup, not JSON, and skipped without
                // attempting a parse.
                if (string.IsNullOrWhiteSpace(jsonResponse) || jsonResponse.TrimStart().StartsWith("<"))
                {
                    samples = null;
                }
                else
                {
                    JToken rootToken = JToken.Parse(jsonResponse);
                    // A bare array is taken as is; otherwise the dnaSamplesData array of a root
                    // object is used, and any other shape gives null.
                    samples = rootToken as JArray ?? (rootToken as JObject)?["dnaSamplesData"] as JArray;
                }
                if (samples == null)
                {
                    // This return leaves the whole method, so the LoadedKits trigger at the end is
                    // not fired for empty, markup or unrecognized bodies.
                    return;
                }

                int written = 0;
                foreach (JToken sample in samples)
                {
                    // Entries that are not objects, or that lack a testGuid, are skipped but still
                    // counted in samples.Count for the summary log.
                    if (!(sample is JObject obj)) continue;
                    string testGuid = (string)obj["testGuid"];
                    if (string.IsNullOrWhiteSpace(testGuid)) continue;
                    string subjectName = (string)obj["subjectName"];
                    string role = (string)obj["role"];
                    try
                    {
                        // Unlike HandleListOfKits, the GUID is stored exactly as received, without
                        // upper-casing.
                        await _dbAdmin.Add_DNAKit(new DNA_Kits()
                        {
                            company = "Ancestry",
                            guid = testGuid,
                            name = subjectName,
                            role = role,
                            created_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        });
                        // Counts only successful writes. For example, with three samples where one
                        // has no testGuid and one insert throws, written ends at 1 and the log
                        // reads "1 of 3".
                        written++;
                    }
                    catch (Exception ex)
                    {
                        AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Browser,
                            "HandleDnaSubnavTests: failed to persist kit " + testGuid,
                            "HandleDnaSubnavTests.Persist");
                    }
                }
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Browser,
                    string.Format("HandleDnaSubnavTests: persisted {0} of {1} kits to DNA_Kits", written, samples.Count),
                    "HandleDnaSubnavTests");
            }
            catch (Exception ex)
            {
                // The length is logged instead of the body, and a null body prints as empty
                // through the null-conditional.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Browser,
                    string.Format("HandleDnaSubnavTests: parse failure (length={0})", jsonResponse?.Length),
                    "HandleDnaSubnavTests.Parse");
            }

            // The state is checked first because this response can arrive outside kit loading,
            // where firing LoadedKits would be the wrong transition.
            if (_stateMachine.State == State.LoadKits)
            {
                await _stateMachine.FireAsync(Trigger.LoadedKits);
            }
        }
    }
}
