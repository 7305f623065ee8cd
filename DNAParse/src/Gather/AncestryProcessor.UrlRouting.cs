/*
 * Routes each captured browser response to a handler chosen by its request URL, passing along the
 * JSON body. The body is first cut down to one JSON value, because it can arrive as several values
 * run together. A rebuilt-surface URL takes one of three paths: it goes straight to the
 * tag-assignment handler, it is dropped with a log entry, or it is translated to a legacy URL and
 * routed like any other. Routing is an ordered chain of case-sensitive substring checks on the
 * path, so the first matching branch wins. Handler failures are logged and swallowed, and every
 * return hands back event args whose Action is None.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        /// <summary>
        /// Shared state is touched along the way: _newApiSurfaceSeen and _unmappedNewApiPaths keep
        /// their values across calls, and the match-list branches fire _stateMachine triggers.
        /// </summary>
        private async Task<RequestBrowserActionEventArgs> ProcessUrl(string url, string jsonResponse)
        {
            RequestBrowserActionEventArgs requestBrowserActionEventArgs = new RequestBrowserActionEventArgs()
            {
                Action = BrowserAction.None
            };
            // A null body makes Split throw. The empty catch swallows that, and routing goes on
            // with the body unchanged.
            try
            {
                // Example: {"a":1}{"b":2} splits into {"a":1 and "b":2}. The loop puts the lost
                // braces back, giving {"a":1} and {"b":2}, and only the last one is kept.
                string[] array = jsonResponse.Split(new string[]
                {
                    "}{"
                }, StringSplitOptions.None);
                if (array.Length > 1)
                {
                    for (int i = 1; i < array.Length; i++)
                    {
                        array[i] = "{" + array[i];
                        array[i - 1] = array[i - 1] + "}";
                    }
                    jsonResponse = array.Last<string>();
                }
                else
                {
                    // Example: {"x":1}[1,2] becomes [1,2]. Requiring num > 0 leaves a body alone
                    // when "}[" sits at the very start.
                    int num = jsonResponse.IndexOf("}[", StringComparison.Ordinal);
                    if (num > 0)
                    {
                        jsonResponse = jsonResponse.Substring(num + 1);
                    }
                    else
                    {
                        // This is the reverse case, where an array is followed by an object. The
                        // part from the "{" onward is kept.
                        int num2 = jsonResponse.IndexOf("]{", StringComparison.Ordinal);
                        if (num2 > 0)
                        {
                            jsonResponse = jsonResponse.Substring(num2 + 1);
                        }
                    }
                }
            }
            catch
            {
            }
            try
            {
                // A malformed url throws here. The outer catch logs it, and the call still returns
                // the None-action args.
                Uri uri = new Uri(url);
                if (IsNewApiUrl(url))
                {
                    // The rebuilt-surface tag-assignment map is routed straight to its handler:
                    // it parses its own body and does not translate to a legacy endpoint.
                    if (uri.AbsolutePath.EndsWith("/tags/forMatches", StringComparison.OrdinalIgnoreCase))
                    {
                        // Returns right away, so neither kit GUID capture nor the routing chain
                        // below ever sees this response.
                        await HandleMatchTagAssignments(uri, jsonResponse, false);
                        return requestBrowserActionEventArgs;
                    }
                    // A null result means the rebuilt endpoint has no legacy translation.
                    string translatedUrl = TranslateNewApiUrl(url);
                    if (translatedUrl == null)
                    {
                        // Rebuilt-surface endpoint with no legacy equivalent: dropped, but logged —
                        // as a warning once per normalized path shape that is not intentionally dropped.
                        string shape = NormalizePathShape(uri.AbsolutePath);
                        // Add reports a new shape only once, so a given shape raises at most one
                        // warning. Repeats and intentionally dropped shapes fall through to the
                        // info log.
                        if (!IsIntentionallyDroppedShape(shape) && _unmappedNewApiPaths.Add(shape))
                        {
                            AlnoTro.Logging.AppInsightsLogger.LogWarning(
                                AlnoTro.Logging.AppInsightsLogger.ServiceArea.Browser,
                                "Rebuilt-surface endpoint has no legacy equivalent and is being dropped: " + shape,
                                "ProcessUrl.NewApiUnmapped");
                        }
                        else
                        {
                            // Unlike the warning, this logs the raw path rather than the
                            // normalized shape.
                            AlnoTro.Logging.AppInsightsLogger.LogInfo(
                                AlnoTro.Logging.AppInsightsLogger.ServiceArea.Browser,
                                "Ignoring rebuilt-surface endpoint with no legacy equivalent: " + uri.AbsolutePath,
                                "ProcessUrl.NewApiUnmapped");
                        }
                        return requestBrowserActionEventArgs;
                    }
                    // The flag keeps this detection message to once per processor instance.
                    if (!_newApiSurfaceSeen)
                    {
                        _newApiSurfaceSeen = true;
                        AlnoTro.Logging.AppInsightsLogger.LogInfo(
                            AlnoTro.Logging.AppInsightsLogger.ServiceArea.Browser,
                            "Ancestry rebuilt matches API detected (/api/dna/matches/...) — routing via the rebuilt surface",
                            "ProcessUrl.NewApiSurfaceDetected");
                    }
                    // Only uri is replaced. The url variable keeps the original text, so the kit
                    // check, the samples equality test and fromRebuiltSurface below all look at
                    // the untranslated address.
                    uri = new Uri(translatedUrl);
                }
                string path = TruncatePath(uri.AbsolutePath);
                string query = uri.Query;
                // This check and the two after it are standalone ifs, not part of the else-if
                // chain. A response can trigger one of them and still reach a chain handler.
                if (IsKitBearingPageUrl(url))
                {
                    await CaptureKitGuid(url);
                }
                // This is an exact, case-sensitive match on the whole URL, trailing slash
                // included. The same address with a query string would not match.
                if (url.Equals("https://www.ancestry.com/discoveryui-matchesservice/api/samples/"))
                {
                    await this.HandleListOfKits(uri, jsonResponse);
                }
                if (path.EndsWith("/dnaSubnav/tests"))
                {
                    await this.HandleDnaSubnavTests(jsonResponse);
                }
                if (path.Contains("bundleresources"))
                {
                    await this.HandleBundlerResources(uri, jsonResponse);
                }
                else if (path.Contains("parents/list/api/matchList"))
                {
                    // A matchList path containing "with" goes to the ICW handler. Any other
                    // matchList path is treated as the main match list.
                    if (path.Contains("with"))
                    {
                        await this.HandleICWList(uri, query, jsonResponse);
                    }
                    else
                    {
                        // Order here: fire the NeedRequests trigger first, then handle the list,
                        // then run ProcessPendingProbability, then raise the event.
                        await this._stateMachine.FireAsync(AncestryProcessor.Trigger.NeedRequests);
                        // Because this is computed from the original url, it is true when the list
                        // arrived through a translated rebuilt-surface URL.
                        await this.HandleMatchList(uri, query, jsonResponse, fromRebuiltSurface: IsNewApiUrl(url));
                        await this.ProcessPendingProbability();
                        // The handler is copied to a local before the null check, so an
                        // unsubscribe between the check and the call cannot leave a null delegate
                        // to invoke.
                        EventHandler<OperationStatusEventArgs> eventHandler = this.ManuallyGatheredData;
                        if (eventHandler != null)
                        {
                            eventHandler(this, new OperationStatusEventArgs
                            {
                                Message = "Gathered Matches"
                            });
                        }
                    }
                }
                else if (path.Contains("tags"))
                {
                    this.HandleTags(uri, jsonResponse);
                    // Runs after HandleTags has finished, so reapplying pending tag answers sees
                    // the tag data from this response.
                    await this.ReapplyTagAnswersAwaitingNames();
                }
                else if (path.EndsWith("samples"))
                {
                    await this.HandleListOfKits(uri, jsonResponse);
                }
                else if (path.Contains("matches/list"))
                {
                    await this._stateMachine.FireAsync(AncestryProcessor.Trigger.NeedRequests);
                    await this.HandleMatchesList(uri, query, jsonResponse);
                    EventHandler<OperationStatusEventArgs> eventHandler2 = this.ManuallyGatheredData;
                    if (eventHandler2 != null)
                    {
                        eventHandler2(this, new OperationStatusEventArgs
                        {
                            Message = "Gathered Shared Matches"
                        });
                    }
                }
                else if (path.Contains("sharedmigrations"))
                {
                    this.HandleSharedMigrations(uri, query, jsonResponse);
                }
                else if (path.Contains("api/ethnicityComparison"))
                {
                    await this.HandleEthnicityComparison(uri, query, jsonResponse);
                }
                else if (path.Contains("api/sharedJourneys"))
                {
                    await this.HandleSharedJourneys(uri, query, jsonResponse);
                }
                else if (path.Contains("matchesv2/additionalInfo"))
                {
                    this.HandleAdditionalInfo(uri, query, jsonResponse);
                }
                else if (path.Contains("compare"))
                {
                    await this.HandleCompare(uri, query, jsonResponse);
                }
                else if (path.Contains("probability"))
                {
                    this.HandleProbability(uri, query, jsonResponse);
                }
                else if (path.Contains("matchlist/counts"))
                {
                    this.HandleMatchListCounts(uri, query, jsonResponse);
                }
                else if (query.Contains("pmparentaldata")
                        || path.Contains("/api/matchSharedDna"))
                {
                    // The pmparentaldata test looks at the query string, so it matches on any path
                    // that no earlier branch claimed.
                    this.HandlecmDetails(uri, query, jsonResponse);
                }
                else if (path.Contains(AncestryClusterResultsPath))
                {
                    await this.HandleClusterResults(uri, jsonResponse);
                }
                else if (path.Contains(AncestryProfileDataPath))
                {
                    await this.HandleProfileData(uri, jsonResponse);
                }
                else if (path.Contains("matchProbabilityData"))
                {
                    // The earlier "probability" test is ordinal and case-sensitive. A path
                    // containing "matchProbabilityData" therefore reaches this branch unless it
                    // also contains lowercase "probability".
                    this.HandleProbability(uri, query, jsonResponse);
                }
                else if (path.Contains("matchCount"))
                {
                }
                else if (path.Contains("/list/api/treeData"))
                {
                    // The empty matchCount branch above claims those paths and stops the chain, so
                    // they are not handled by any later branch. The api/badges branch does the
                    // same.
                    await this.HandleTreeData(uri, query, jsonResponse);
                }
                else if (path.Contains("/list/api/commonAncestors/"))
                {
                    await this.HandleCommonAncestorsList(uri, jsonResponse);
                }
                else if (path.Contains("api/badges"))
                {
                }
                else if (path.Contains("api/kinship"))
                {
                    this.HandleKinship(uri, query, jsonResponse);
                }
                else if (path.Contains("api/relationshipDataCommon"))
                {
                    // Shared-Matches context only: anchor-relative, not kit-relative — must not
                    // contaminate the kit CommonAncestors table.
                    AlnoTro.Logging.AppInsightsLogger.LogInfo(
                        AlnoTro.Logging.AppInsightsLogger.ServiceArea.Browser,
                        "Skipping anchor-relative relationshipDataCommon (Shared-Matches context) — not kit-relative",
                        "ProcessUrl.SkipRelationshipDataCommon");
                }
                else if (path.Contains("api/relationshipData"))
                {
                    // Reached only by relationshipData paths that lack the Common suffix. The
                    // earlier branch catches "api/relationshipDataCommon", which also contains
                    // "api/relationshipData".
                    await this.HandleRelationshipData(uri, query, jsonResponse);
                }
            }
            catch (Exception ex)
            {
                // The log entry carries the original url, not the translated one.
                AlnoTro.Logging.AppInsightsLogger.LogError(ex, AlnoTro.Logging.AppInsightsLogger.ServiceArea.Browser, "Error processing URL: " + url, "ProcessUrl");
            }
            // No branch in this method changes the args, so Action is None here too.
            return requestBrowserActionEventArgs;
        }

    }
}
