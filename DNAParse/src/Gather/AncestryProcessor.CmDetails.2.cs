/*
 * Reads a shared-DNA response for one test/match pair and writes its centimorgan figures through
 * _dbAdmin, taking both ids from the last two URL path segments in upper case. Three response
 * shapes are recognised, checked in order: a relationship object, a
 * matchProbabilityToSampleId.sharedDna object, or flat top-level fields. The flat shape also runs
 * a raw SQL update for the shared-centimorgan value, segment count and meiosis after the
 * UpdateGroupItem call.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace DNAParse.Gather
{
public partial class AncestryProcessor : IBrowserProcessor
{
    
	private void HandlecmDetails(Uri uri, string query, string jsonResponse)
	{
		try
		{
            dynamic theRespone = JsonConvert.DeserializeObject(jsonResponse);
            // Empty entries are dropped, so for a path like /a/T1/M1 the last two elements are T1
            // (test) and M1 (match).
            string[] testSubj = uri.AbsolutePath.Split(new char[]
            {
                '/'
            }, StringSplitOptions.RemoveEmptyEntries);
            if (theRespone.relationship != null)
            {
                string testGuid32 = testSubj[testSubj.Length - 2].ToUpper();
                // Only the part before any '?' is kept as the match id.
                string matchGuid = testSubj[testSubj.Length - 1].Split('?', StringSplitOptions.None)[0].ToUpper();
                decimal cmDNA = theRespone.relationship.totalSharedCentimorgans;
                decimal longestDNA = theRespone.relationship.longestSharedSegment;
                decimal confidence = theRespone.relationship.confidence;
                decimal percentDNA = theRespone.relationship.sharedCentimorgans;

                _dbAdmin.UpdateGroupItem(testGuid32, matchGuid, cmDNA, longestDNA, confidence, percentDNA);
            }
            else if (theRespone.matchProbabilityToSampleId?.sharedDna != null)
            {
                string testGuid32 = testSubj[testSubj.Length - 2].ToUpper();
                string matchGuid = testSubj[testSubj.Length - 1].Split('?', StringSplitOptions.None)[0].ToUpper();
                decimal cmDNA = theRespone.matchProbabilityToSampleId.sharedDna.totalSharedCentimorgans;
                decimal longestDNA = theRespone.matchProbabilityToSampleId.sharedDna.longestSharedSegment;
                decimal confidence = theRespone.matchProbabilityToSampleId.sharedDna.confidence;

                _dbAdmin.UpdateGroupItem(testGuid32, matchGuid, cmDNA, longestDNA, confidence);
            }
            else
            {
                string testGuid32 = testSubj[testSubj.Length - 2].ToUpper();
                string matchGuid = testSubj[testSubj.Length - 1].Split('?', StringSplitOptions.None)[0].ToUpper();
                // Missing flat fields fall back to 0 so the decimal and int conversions have a
                // value.
                decimal cmDNA = theRespone.totalSharedCentimorgans ?? 0;
                decimal longestDNA = theRespone.longestSharedSegment ?? 0;
                decimal percentDNA = theRespone.sharedCentimorgans ?? 0;
                int numSegments = theRespone.numSharedSegments ?? 0;
                int meiosis = theRespone.meiosis ?? 0;

                // Confidence is passed as null because the flat shape carries none.
                _dbAdmin.UpdateGroupItem(testGuid32, matchGuid, cmDNA, longestDNA, null);

                // A fractional value wins: new 12.5 is stored, new 12 with stored 11.7 keeps 11.7,
                // and new 12 with stored 11 stores 12; invariant culture keeps '.' as the decimal
                // point.
                string sqlString = @"UPDATE Ancestry_matchGroups SET sharedCentimorgans = " +
                    string.Format(CultureInfo.InvariantCulture, @"CASE WHEN {0} != CAST({0} AS INTEGER) THEN {0} WHEN {1} != CAST({1} AS INTEGER) THEN {1} ELSE {0} END", percentDNA, "sharedCentimorgans") +
                    string.Format(CultureInfo.InvariantCulture, @", sharedSegment = CASE WHEN {0} > 0 THEN {1} ELSE sharedSegment END", numSegments, numSegments) +
                    string.Format(CultureInfo.InvariantCulture, @", meiosisValue = CASE WHEN {0} > 0 THEN {1} ELSE meiosisValue END", meiosis, meiosis) +
                    @" WHERE testGuid = '" + testGuid32.Replace("'", "''") + @"' AND matchGuid = '" + matchGuid.Replace("'", "''") + "'";

                _dbAdmin.ExecuteRawSQL(sqlString);
            }
        } catch (Exception ex) { }
    }
}
}
