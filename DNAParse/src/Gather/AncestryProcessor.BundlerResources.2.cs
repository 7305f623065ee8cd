/*
 * Builds match-comparison URLs and records ethnicity region names from the first bundler-resources
 * JSON response. A region is stored only for top-level keys with the ethnicity region-name prefix,
 * and later responses are skipped once the _needBundler flag is cleared.
 */
using System;
using System.Threading.Tasks;
using DatabaseCore;
using AlnoTro.Logging;
using Newtonsoft.Json;

namespace DNAParse.Gather;

public partial class AncestryProcessor : IBrowserProcessor
{
    // Builds compare URL based on surface detection
    private string BuildIcwUrl(Guid kitId, Guid matchGuid)
    {
        // Checked first, so the classic shared-matches URL wins whenever this compares equal to
        // false, even if the new surface was seen.
        if (_hasProTools == false)
            return $"https://www.ancestry.com/discoveryui-matches/compare/{kitId}/with/{matchGuid}/sharedmatches-classic?itemsPerPage=50";

        if (_newApiSurfaceSeen)
            return $"{AncestryBaseUrl}/dna/matches/{kitId}/compare/{matchGuid}/shared-matches?itemsPerPage=50";

        // Fallback to existing discoveryui-matches compare path
        return $"https://www.ancestry.com/discoveryui-matches/compare/{kitId}/with/{matchGuid}/matchesofmatches?itemsPerPage=50";
    }

    private async Task HandleBundlerResources(Uri uri, string jsonResponse)
    {
        try
        {
            if (!_needBundler)
            {
                return;
            }

            // Cleared before parsing, so a response that then fails is not retried by later calls.
            _needBundler = false;

            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Processing, $"Processing Bundler Resources for {uri}", nameof(HandleBundlerResources));


            var content = JsonConvert.DeserializeObject<dynamic>(jsonResponse);

            // Properties() enumerates the top-level JSON object's keys.
            if (content != null)
            foreach (var data in content.Properties())
            {
                string inputString = data.Name;
                if (inputString.StartsWith("ethnicity.region.name."))
                {
                    // A failed cast or insert skips only this region; the loop continues.
                    try
                    {
                        // A key such as "ethnicity.region.name.X" yields code "X", with the key's
                        // value as the full name.
                        var letterCode = inputString.Substring("ethnicity.region.name.".Length);
                        var fullName = (string)data.Value;

                        Ancestry_Ethnicity ae = new Ancestry_Ethnicity();
                        ae.code = letterCode;
                        ae.value = fullName;

                        await _dbAdmin.AddAncestryEthnicityRegion(ae);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            else
            {
                // Reached when the response deserializes to null.
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Processing, $"Error processing Bundler Resources for {uri}", nameof(HandleBundlerResources));

            }
        }
        catch (Exception e)
        {
            AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.Processing, $"Error processing Bundler Resources for {uri}", nameof(HandleBundlerResources));
        }
    }
}
