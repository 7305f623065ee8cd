/*
 * Converts one dynamic match record into a DatabaseCore.FTDNA_Matches2 row tied to the currently
 * selected kit. Each field read from the record falls back to an empty string, zero or "false"
 * when it is absent. Numeric measures are stored twice, as text and as decimal, and flags are
 * stored as the strings "true" or "false".
 */
using System;

namespace DNAParse.Gather
{
    public partial class GatherFTDNABrowser : GatherBase
    {
        /// <summary>
        /// Reads fields by name from the dynamic record and returns a new row; fields with no
        /// source in the record are set to empty strings or "false" rather than left null.
        /// </summary>
        private DatabaseCore.FTDNA_Matches2 ParseMatchResult(dynamic result)
        {
            var ftdnaMatches2 = new DatabaseCore.FTDNA_Matches2
            {
                eKit1 = SelectedEkit,
                eKit2 = result.eKit?.ToString() ?? string.Empty,
                Name = result.name?.ToString() ?? string.Empty,
                MatchPersonName = string.Empty,
                Prefix = string.Empty,
                FirstName = result.firstName?.ToString() ?? string.Empty,
                MiddleName = result.middleName?.ToString() ?? string.Empty,
                LastName = result.lastName?.ToString() ?? string.Empty,
                Suffix = string.Empty,
                Email = result.email?.ToString() ?? string.Empty,
                HasFamilyTree = ((int?)result.familyTreeType).GetValueOrDefault(2) == 1 ? "true" : "false",
                ThirdParty = "false",
                Note = result.note?.ToString() ?? string.Empty,
                Female = ((bool?)result.isFemale).GetValueOrDefault() ? "true" : "false",
                contactId = string.Empty,
                AboutMe = string.Empty,
                PaternalAncestorName = result.paternalAncestorName?.ToString() ?? string.Empty,
                MaternalAncestorName = result.maternalAncestorName?.ToString() ?? string.Empty,
                strRbdate = result.matchDate?.ToString() ?? string.Empty,
                Relationship = string.Empty,
                strRelationshipRange = result.relationshipRange?.ToString() ?? string.Empty,
                strSuggestedRelationship = result.familyTreeRelationshipName?.ToString() ?? string.Empty,
                strRelationshipName = string.Empty,
            };
            // A missing sharedDna becomes 0; the text copy uses the current culture's decimal
            // format.
            decimal sharedDna = ((decimal?)result.sharedDna).GetValueOrDefault();
            ftdnaMatches2.totalCM = sharedDna.ToString();
            ftdnaMatches2.totalCMf = sharedDna;
            var userSurnames = string.Empty;
            // Any exception while walking surnames is swallowed, so a missing or non-enumerable
            // surnames field leaves the string empty or as far as it was built.
            try
            {
                foreach (var surnameItem in result.surnames)
                {
                    // Items may be objects carrying a "surname" property or plain values; for
                    // example ["Smith", {"surname":"Jones"}] gives "Smith / Jones".
                    string surname = (surnameItem as Newtonsoft.Json.Linq.JObject)?["surname"]?.ToString() ?? surnameItem.ToString();
                    // An empty first surname leaves the string empty, so the next surname starts
                    // it without a leading separator.
                    if (string.IsNullOrEmpty(userSurnames))
                    {
                        userSurnames = surname;
                    }
                    else
                    {
                        userSurnames = userSurnames + " / " + surname;
                    }
                }
            }
            catch
            {
            }
            ftdnaMatches2.userSurnames = userSurnames;
            decimal longestBlock = ((decimal?)result.longestBlock).GetValueOrDefault();
            ftdnaMatches2.longestCentimorgans = longestBlock.ToString();
            ftdnaMatches2.longestCentimorgansf = longestBlock;
            ftdnaMatches2.ydnaMarkers = string.Empty;
            ftdnaMatches2.mtDNAMarkers = string.Empty;
            ftdnaMatches2.yHaplo = result.yDnaHaplogroup?.ToString() ?? string.Empty;
            ftdnaMatches2.mtHaplo = result.mtDnaHaplogroup?.ToString() ?? string.Empty;
            ftdnaMatches2.isxMatch = ((bool?)result.isXMatch).GetValueOrDefault() ? "true" : "false";
            ftdnaMatches2.ffBack = "false";
            ftdnaMatches2.bucketType = result.bucketType?.ToString() ?? string.Empty;
            ftdnaMatches2.nRownum = string.Empty;
            string sharedTreeUrl = result.sharedTreeUrl?.ToString() ?? string.Empty;
            string mhTreeUrl = result.mhTreeUrl?.ToString() ?? string.Empty;
            string wikiTreeUrl = result.wikiTreeUrl?.ToString() ?? string.Empty;
            // Prefers the shared tree URL and falls back to the mhTreeUrl value when it is null,
            // empty or whitespace.
            ftdnaMatches2.familyTreeUrl = string.IsNullOrWhiteSpace(sharedTreeUrl) ? mhTreeUrl : sharedTreeUrl;
            ftdnaMatches2.wikiTreeUrl = wikiTreeUrl;
            ftdnaMatches2.mhTreeUrl = mhTreeUrl;
            ftdnaMatches2.familySearchUrl = string.Empty;
            // Stamps the local date as text, such as "2024-03-05" for 5 March 2024.
            ftdnaMatches2.created_date = DateTime.Now.ToString("yyyy-MM-dd");
            return ftdnaMatches2;
        }
    }
}
