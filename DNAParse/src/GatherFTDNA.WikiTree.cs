/*
 * Fetches the WikiTree ancestor list for one match and stores it as a tree row plus one individual
 * row per ancestor. GatherWikiTree reduces the match's wikiTreeUrl to a profile ID and calls the
 * ancestors endpoint through DoHttpRequest with the shared cancellation token. It then reads the
 * first element of the returned JSON array. It writes a DGTree through dbman and uses the database
 * id it gets back to link each DGIndividual, updating the shared PCValues["Tree"] progress entry
 * as it goes. Cancellation reaches the caller, while any other exception is logged and swallowed,
 * so rows already written stay.
 */
using System;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading.Tasks;
using DatabaseCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlnoTro.Logging;

namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {
        /// <summary>
        /// Returns without writing anything when the URL is missing or not a WikiTree wiki link, or
        /// when the API gives no usable ancestors; the match's eKit2 becomes matchID on the tree
        /// and on every person.
        /// </summary>
        public async Task GatherWikiTree(string testGuid, FTDNA_Matches2 rl)
        {
            try
            {
                if (string.IsNullOrEmpty(rl.wikiTreeUrl)) return;

                // Extract wiki ID from the profile URL
                string wikiUrl = rl.wikiTreeUrl;
                if (!wikiUrl.Contains("wikitree.com/wiki/")) return;

                // Handle FamilySearch IDs incorrectly placed in WikiTree URL field
                if (wikiUrl.Contains("familysearch.org") && wikiUrl.Contains("https://www.wikitree.com/wiki/https://www.familysearch.org"))
                {
                    // fsId is only what follows the WikiTree prefix, the FamilySearch URL, and is
                    // used just for the log message.
                    string fsId = wikiUrl.Replace("https://www.wikitree.com/wiki/", "");
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Express, $"FamilySearch URL found in wikiTreeUrl field: {fsId}", nameof(GatherWikiTree));
                    return;
                }

                string personId = wikiUrl
                    .Replace("https://www.wikitree.com/wiki/", "")
                    .Replace("http://www.wikitree.com/wiki/", "")
                    .Replace("#Ancestors", "")
                    .Trim();

                // A URL that is exactly the prefix leaves an empty ID, and nothing is fetched.
                if (string.IsNullOrEmpty(personId)) return;

                // Set before the network call so progress shows the fetch while it waits.
                PCValues["Tree"].message = "Fetching WikiTree ancestors";

                // Use the ancestors API
                string url = WikiTreeResource.GetAncestors
                    .Replace("WIKIID", personId)
                    .Replace("&format=json", "&appId=APP_ID_PLACEHOLDER&format=json");

                string response = await DoHttpRequest(url, true, token);
                // A null or empty response is a soft failure: it is logged and nothing is written.
                if (string.IsNullOrEmpty(response))
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Express, $"Empty response from WikiTree API for person {personId}", nameof(GatherWikiTree));
                    return;
                }

                var jsonArray = JToken.Parse(response);
                // The API wraps its result in an array and only the first element is read;
                // non-JSON text or an empty array throws here and ends in the general catch below.
                var wrapper = jsonArray[0];

                // Check for error status
                if (wrapper["status"]?.ToString() == "Invalid user")
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Express, $"Invalid WikiTree ID: {personId}", nameof(GatherWikiTree));
                    return;
                }

                var ancestors = wrapper["ancestors"];
                // HasValues is false for an empty array or object, so a profile with no ancestors
                // creates no tree.
                if (ancestors == null || !ancestors.HasValues)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Express, $"No ancestors found for WikiTree person {personId}", nameof(GatherWikiTree));
                    return;
                }

                // Create DGTree entry
                DGTree tree = new DGTree();
                tree.name = $"{rl.FirstName} {rl.LastName}";
                tree.treeid = personId;
                tree.treeurl = wikiUrl;
                tree.CreateDate = DateTime.Now;
                tree.UpdateDate = DateTime.Now;
                tree.matchID = rl.eKit2;
                tree.source = "WikiTree";

                // Get base person ID from the first ancestor
                var firstAncestor = ancestors.First;
                if (firstAncestor != null)
                {
                    // The first ancestor's Id becomes the base person, falling back to the ID
                    // taken from the URL when that field is missing.
                    tree.basePersonId = firstAncestor["Id"]?.ToString() ?? personId;
                }

                // The tree is saved before any individual because its returned id is each person's
                // treeid; an error partway through the loop therefore leaves a tree with only some
                // of its people.
                int treeidDb = await dbman.Add_DGTree(tree);

                int personCount = 0;
                int num = ancestors.Count();
                // tot is the ancestor count and cnt restarts at zero, so progress runs from 0 to
                // tot for this tree.
                PCValues["Tree"].tot = num;
                PCValues["Tree"].cnt = 0;

                foreach (var ancestor in ancestors)
                {
                    // Checked once per ancestor, so cancellation stops between saves and is
                    // rethrown by the first catch below.
                    token.ThrowIfCancellationRequested();

                    DGIndividual person = new DGIndividual();
                    person.source = "WikiTree";
                    person.treeid = treeidDb;
                    person.matchid = rl.eKit2;

                    // Basic info
                    person.personId = ancestor["Id"]?.ToString() ?? string.Empty;
                    person.given = ancestor["RealName"]?.ToString() ?? string.Empty;
                    person.surname = ancestor["LastNameAtBirth"]?.ToString() ?? string.Empty;

                    // Gender - WikiTree uses "Male"/"Female"
                    string gender = ancestor["Gender"]?.ToString() ?? "U";
                    // "Male" maps to "M" and "Female" to "F"; any other value, or a missing field,
                    // maps to "U".
                    person.sex = gender == "Male" ? "M" : (gender == "Female" ? "F" : "U");

                    // Birth date - can be full date ("1726-02-10"), year only ("1726"), or decade ("1740") with status
                    string birthDate = ancestor["BirthDate"]?.ToString() ?? string.Empty;

                    // Clean up "0000-00-00" or decades like "1726-00-00"
                    if (birthDate.EndsWith("-00-00"))
                        birthDate = birthDate.Substring(0, 4);
                    else if (birthDate.EndsWith("-00"))
                        birthDate = birthDate.Substring(0, 7); // YYYY-MM
                    
                    // Handle decade or year only
                    if (string.IsNullOrEmpty(birthDate))
                    {
                        birthDate = ancestor["BirthDateDecade"]?.ToString() ?? string.Empty;
                    }
                    
                    // "1726-00-00" becomes "1726" and "1726-02-00" becomes "1726-02"; only an
                    // absent or empty BirthDate falls back to BirthDateDecade.
                    person.birthdate = birthDate;

                    // Birth location
                    person.birthplace = ancestor["BirthLocation"]?.ToString() ?? string.Empty;

                    // Parse birthdt1 for searching
                    if (!string.IsNullOrEmpty(birthDate))
                    {
                        // Full dates parse in the first branch and a bare four-digit year in the
                        // second; "0000" passes int.TryParse but new DateTime(0, 1, 1) throws, and
                        // the empty catch leaves birthdt1 unset, as does any text that fits
                        // neither branch.
                        try
                        {
                            if (DateTime.TryParse(birthDate, out DateTime bd1))
                            {
                                person.birthdt1 = bd1;
                            }
                            else if (birthDate.Length == 4 && int.TryParse(birthDate, out int year))
                            {
                                // Year only
                                person.birthdt1 = new DateTime(year, 1, 1);
                            }
                        }
                        catch { }
                    }

                    // Death info (if available)
                    if (ancestor["IsLiving"]?.ToString() == "0")
                    {
                        // Death fields are read only when IsLiving is "0"; for anyone else
                        // deathdate, deathplace and deathdt1 are left unassigned.
                        string deathDate = ancestor["DeathDate"]?.ToString() ?? string.Empty;
                        if (deathDate.EndsWith("-00-00"))
                            deathDate = deathDate.Substring(0, 4);
                        else if (deathDate.EndsWith("-00"))
                            deathDate = deathDate.Substring(0, 7);
                        
                        // Handle decade or year only
                        if (string.IsNullOrEmpty(deathDate))
                        {
                            deathDate = ancestor["DeathDateDecade"]?.ToString() ?? string.Empty;
                        }
                        
                        person.deathdate = deathDate;
                        person.deathplace = ancestor["DeathLocation"]?.ToString() ?? string.Empty;

                        // Parse deathdt1
                        if (!string.IsNullOrEmpty(deathDate))
                        {
                            try
                            {
                                // Parsed by the same rules as the birth date.
                                if (DateTime.TryParse(deathDate, out DateTime dd1))
                                {
                                    person.deathdt1 = dd1;
                                }
                                else if (deathDate.Length == 4 && int.TryParse(deathDate, out int year))
                                {
                                    person.deathdt1 = new DateTime(year, 1, 1);
                                }
                            }
                            catch { }
                        }
                    }

                    // Parent relationships from ancestors API
                    person.fatherId = ancestor["Father"]?.ToString() ?? string.Empty;
                    // A missing Father or Mother is stored as an empty string.
                    person.motherId = ancestor["Mother"]?.ToString() ?? string.Empty;

                    person.created_date = DateTime.Now.ToString("yyyy-MM-dd");
                    // People are saved one at a time, each awaited before the next ancestor.
                    await dbman.Add_DGIndividual(person);

                    personCount++;
                    PCValues["Tree"].cnt = personCount;
                }

                AppInsightsLogger.LogInfo(
                    AppInsightsLogger.ServiceArea.Express,
                    $"Successfully gathered WikiTree for {rl.FirstName} {rl.LastName}: {personCount} ancestors",
                    nameof(GatherWikiTree));
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the caller sees cancellation, unlike the errors handled below.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are only logged; the caller gets a normal completion.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Express, "Failed to gather WikiTree", nameof(GatherWikiTree));
            }
        }
    }
}
