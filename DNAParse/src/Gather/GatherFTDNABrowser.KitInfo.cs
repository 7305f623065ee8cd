/*
 * Reads the ekit query value from a page URL into SelectedEkit, then builds a kit record from the
 * selected kit fields and adds it through dbman. SaveKitInfo uses SelectedEkit for both guid and
 * id3, so any URL extraction should run first. Both methods swallow their own failures.
 */
using DatabaseCore;
using AlnoTro.Logging;
using System;
using System.Threading.Tasks;
using System.Web;

namespace DNAParse.Gather
{
    /// <summary>
    /// Collect FTDNA matches using browser session.
    /// </summary>
    public partial class GatherFTDNABrowser : GatherBase
    {
        private void ExtractEkitFromUrl(string url)
        {
            try
            {
                if (url.Contains("ekit=", StringComparison.OrdinalIgnoreCase))
                {
                    // A relative or malformed URL throws here and the catch leaves SelectedEkit
                    // unchanged.
                    var uri = new Uri(url);
                    var query = HttpUtility.ParseQueryString(uri.Query);
                    var extractedEkit = query["ekit"];
                    
                    // A URL with "ekit=" but no value keeps the earlier SelectedEkit.
                    if (!string.IsNullOrEmpty(extractedEkit))
                    {
                        this.SelectedEkit = extractedEkit;
                    }
                }
            }
            catch
            {
                // Ignore URL parsing errors
            }
        }

        private async Task SaveKitInfo()
        {
            try
            {
                DNA_Kits kit = new DNA_Kits();
                kit.company = "FTDNA";
                kit.guid = this.SelectedEkit;
                kit.id2 = this.SelectedKitNumber;
                kit.id3 = this.SelectedEkit;
                // With no kit name, the ekit becomes the display name.
                kit.name = string.IsNullOrEmpty(this.SelectedKitName) ? 
                    this.SelectedEkit : this.SelectedKitName;

                await dbman.Add_DNAKit(kit);
            }
            catch (Exception ex)
            {
                // Save failures are only logged, so callers never learn the add failed.
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser, 
                    $"Error saving kit info: {ex.Message}", "GatherFTDNABrowser.SaveKitInfo");
            }
        }
    }
}
