/*
 * Records one match's shared-DNA figures from a JSON response, taking the test and match
 * identifiers from the last two segments of the request URI path. It handles three response
 * shapes: a relationship object, a sharedDna object under matchProbabilityToSampleId, or flat
 * top-level fields. Each shape passes its figures to _dbAdmin.UpdateGroupItem, and the flat shape
 * also runs a raw UPDATE on Ancestry_matchGroups. Any exception, such as bad JSON or a missing
 * field, is swallowed.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace DNAParse.Gather;

public partial class AncestryProcessor : IBrowserProcessor
{
    private void HandlecmDetails(Uri uri, string query, string jsonResponse)
    {
        try
        {
            dynamic response = JsonConvert.DeserializeObject(jsonResponse);
            // RemoveEmptyEntries drops the empty parts made by leading or trailing slashes, so
            // [^2] and [^1] are the last two real segments; a path with fewer than two segments
            // throws and is ignored.
            string[] pathSegments = uri.AbsolutePath.Split(['/'], StringSplitOptions.RemoveEmptyEntries);

            if (response?.relationship != null)
            {
                string testGuid = pathSegments[^2].ToUpper();
                // Only the text before any '?' is kept.
                string matchGuid = pathSegments[^1].Split('?')[0].ToUpper();
                decimal totalCentimorgans = response.relationship.totalSharedCentimorgans;
                decimal longestSegment = response.relationship.longestSharedSegment;
                decimal confidence = response.relationship.confidence;
                decimal centimorgans = response.relationship.sharedCentimorgans;
                _dbAdmin.UpdateGroupItem(testGuid, matchGuid, totalCentimorgans, longestSegment, confidence,
                    centimorgans);
            }
            else if (response?.matchProbabilityToSampleId?.sharedDna != null)
            {
                string testGuid = pathSegments[^2].ToUpper();
                string matchGuid = pathSegments[^1].Split('?')[0].ToUpper();
                decimal totalCentimorgans = response.matchProbabilityToSampleId.sharedDna.totalSharedCentimorgans;
                decimal longestSegment = response.matchProbabilityToSampleId.sharedDna.longestSharedSegment;
                decimal confidence = response.matchProbabilityToSampleId.sharedDna.confidence;
                // Unlike the relationship branch, no sharedCentimorgans value is passed here.
                _dbAdmin.UpdateGroupItem(testGuid, matchGuid, totalCentimorgans, longestSegment, confidence);
            }
            else
            {
                string testGuid = pathSegments[^2].ToUpper();
                string matchGuid = pathSegments[^1].Split('?')[0].ToUpper();
                // Missing fields become 0 through ??.
                decimal totalCentimorgans = (decimal)(response.totalSharedCentimorgans ?? 0);
                decimal longestSegment = (decimal)(response.longestSharedSegment ?? 0);
                decimal sharedCentimorgans = (decimal)(response.sharedCentimorgans ?? 0);
                int sharedSegment = (int)(response.numSharedSegments ?? 0);
                int meiosis = (int)(response.meiosis ?? 0);
                _dbAdmin.UpdateGroupItem(testGuid, matchGuid, totalCentimorgans, longestSegment);
                // A fractional new value wins; if it is whole, a fractional stored value is kept:
                // new 12 with stored 11.7 keeps 11.7, new 12.5 replaces it, and if both are whole
                // the new value is written.
                string caseStatement =
                    "CASE WHEN {0} != CAST({0} AS INTEGER) THEN {0} WHEN {1} != CAST({1} AS INTEGER) THEN {1} ELSE {0} END";
                // InvariantCulture keeps '.' as the decimal point, sharedSegment and meiosisValue
                // change only when positive, and single quotes in the GUIDs are doubled.
                string sqlCommand =
                    @"UPDATE Ancestry_matchGroups SET sharedCentimorgans = " + string.Format(CultureInfo.InvariantCulture, caseStatement, sharedCentimorgans, "sharedCentimorgans") +
                           string.Format(CultureInfo.InvariantCulture, ", sharedSegment = CASE WHEN {0} > 0 THEN {1} ELSE sharedSegment END", sharedSegment, sharedSegment) +
                           string.Format(CultureInfo.InvariantCulture, ", meiosisValue = CASE WHEN {0} > 0 THEN {1} ELSE meiosisValue END", meiosis, meiosis)+
                           @" WHERE testGuid = '" + testGuid.Replace("'", "''") + "' AND matchGuid = '" + matchGuid.Replace("'", "''") + "'";

                _dbAdmin.ExecuteRawSQL(sqlCommand);
            }
        }
        catch (Exception)
        {
            //ignore
        }
    }
}
