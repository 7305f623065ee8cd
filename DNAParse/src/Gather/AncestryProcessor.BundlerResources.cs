/*
 * Stores the ethnicity region names from a bundler resources JSON response through the database
 * admin, and builds the shared-matches comparison URL for a kit and a match.
 * HandleBundlerResources acts only while _needBundler is set, and clears it before doing any work.
 * BuildIcwUrl chooses one of three URL forms from _hasProTools and _newApiSurfaceSeen.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CsvHelper;
using DatabaseCore;
using AlnoTro.Logging;
using Microsoft.CSharp;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using ELogs = AlnoTro.Logging.AppInsightsLogger;

namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        private async Task HandleBundlerResources(Uri uri, string jsonResponse)
        {
            try
            {
                if (!this._needBundler)
                    return;
                // The flag is cleared before parsing, so later responses are skipped even when
                // this one fails to parse or store.
                this._needBundler = false;
                ELogs.LogInfo(ELogs.ServiceArea.GATHER, string.Format("Processing Bundler Resources for {0}", (object) uri), nameof (HandleBundlerResources));
                dynamic data = JsonConvert.DeserializeObject<object>(jsonResponse);
                if (data != null)
                {
                    // Properties() only works when the root is a JSON object; any other root
                    // throws here and reaches the outer catch.
                    foreach (dynamic name in data.Properties())
                    {
                        string key = name.Name;
                        if (key.StartsWith("ethnicity.region.name."))
                        {
                            // Each entry has its own catch, so a failed insert or cast drops that
                            // region only and the loop goes on.
                            try
                            {
                                // For the key "ethnicity.region.name.abc", regionId becomes "abc",
                                // and the property's value is stored as the region's name.
                                string regionId = key.Substring("ethnicity.region.name.".Length);
                                string str = (string) name.Value;
                                await this._dbAdmin.AddAncestryEthnicityRegion(
                                    new Ancestry_Ethnicity()
                                    {
                                        code = regionId,
                                        value = str
                                    });
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                else
                    ELogs.LogInfo(ELogs.ServiceArea.GATHER, string.Format("Error processing Bundler Resources for {0}", (object) uri), nameof (HandleBundlerResources));
            }
            catch (Exception ex)
            {
                ELogs.LogError(ex, ELogs.ServiceArea.GATHER, string.Format("Error processing Bundler Resources for {0}", (object) uri), nameof (HandleBundlerResources));
            }
        }

        private string BuildIcwUrl(Guid kitId, Guid matchGuid)
        {
            bool? proTools = this._hasProTools;
            bool flag = false;
            // True only when _hasProTools is explicitly false; a null value or true falls through
            // to the next check.
            if (proTools.GetValueOrDefault() == flag & proTools.HasValue)
                return string.Format("https://www.ancestry.com/discoveryui-matches/compare/{0}/with/{1}/sharedmatches-classic?itemsPerPage=50", (object) kitId, (object) matchGuid);
            // The new form is built on AncestryBaseUrl and is used once the new API surface has
            // been seen; otherwise the matches-of-matches page is used.
            return this._newApiSurfaceSeen ? string.Format("{0}/dna/matches/{1}/compare/{2}/shared-matches?itemsPerPage=50", (object) AncestryBaseUrl, (object) kitId, (object) matchGuid) : string.Format("https://www.ancestry.com/discoveryui-matches/compare/{0}/with/{1}/matchesofmatches?itemsPerPage=50", (object) kitId, (object) matchGuid);
        }
    }
}
