/*
 * Pages through a kit's match list from the Family Tree DNA web service and stores each JSON match
 * as an FTDNA_Matches2 row. GatherMatches resets per-run chromosome state, opens the database and
 * calls the start hook, then sends a fixed series of warm-up requests before paging. Each page
 * request runs inside a retry loop that handles sign-in redirects through TryRelogin, triggers a
 * server re-cache when the total count is empty, and waits a random delay after a failure. Rows
 * within the cM limits are saved through dbman and passed to GatherAdditional, and the first match
 * below mincM ends the run.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using CsvHelper.Configuration.Attributes;
using OfficeOpenXml;
using DatabaseCore;
using CsvHelper.Configuration;
using System.Security.Policy;
using AlnoTro.Logging;
using static AlnoTro.Logging.AppInsightsLogger;

namespace DNAParse {
    public partial class GatherFTDNA : GatherBase {

        #region MATCHES

        /// <summary>
        /// Matches are written straight to the database as they arrive rather than returned. The
        /// caller's token is stored in this.token, and every delay and request observes it.
        /// </summary>
        public override async Task GatherMatches(string guid, CancellationToken token, IProgress<ProgressClass> progressReport) {
          decimal dcmPrev = 0;
          // This flag is true only until the first page succeeds. While it is set, the retry
          // counter starts at -50 instead of 0, so the first page gets 71 attempts rather than 21.
          bool bReLogin = true;
          // This is the page size put into DGSIZE. nCurrentCount advances by this amount, so
          // DGPAGE receives offsets of 0, 100, 200 and so on.
          int nCount = 100;
          this.token = token;
          // Reset relogin flag and chromosome access state for this gather run
          _reloginAttempted = false;
          _chromoConsecutiveEmpty = 0;
          _chromoConsecutive404 = 0;
          _chromoLockedForKit = false;
          // Ensure output table exists
          await dbman.StartDB();
          await GatherMatchesStart(guid, token, progressReport);
          Token = string.Empty;

          // Auto-enable triangulation download if triangulation scan is enabled
          if (RunTriag) RunICW = true;

          await GatherAdditionalStat();

        #region FTDNA
        // Each response overwrites the previous one and none is parsed, so only the requests
        // themselves matter here.
        string json;
        json = await DoHttpRequest(FTDNAResource.MatchStart, true, token);
        json = await DoHttpRequest(FTDNAResource.MatchStart2, true, token);
        json = await DoHttpRequest(FTDNAResource.MatchCache, true, token);
        json = await DoHttpRequest(FTDNAResource.Header, true, token);
        json = await DoHttpRequest(FTDNAResource.MatchInit, true, token);
        // The kit is substituted once here, while DGPAGE and DGSIZE are replaced on every page
        // request below.
        string sUrl = FTDNAResource.Match.Replace("DGEKIT", guid);

        try {
          try {
            int nCurrentCount = 0;
            int nTotalCount = 0;
            bool bStop = false;

            do {
              token.ThrowIfCancellationRequested();
              json = null;
              int nTimeOut = 0;
              dynamic jsonResp = null;
              if (bReLogin) nTimeOut = -50;

              while (true) {
                try {
                  token.ThrowIfCancellationRequested();

                  json = await DoHttpRequest(sUrl.Replace("DGPAGE", nCurrentCount.ToString()).Replace("DGSIZE", nCount.ToString()), true, token);
                  jsonResp = JsonConvert.DeserializeObject(json);
                  // If totalCount is missing from the JSON, or the body is not JSON, an exception
                  // is raised and the catch below sends control to the retry handling.
                  nTotalCount = jsonResp.totalCount;

                  // A zero or negative total is treated as "not ready". Setting json to null makes
                  // the loop wait again, first for 1 second here and then for 15 to 30 seconds
                  // below, before the next attempt.
                  if (nTotalCount <= 0) {
                    // Server processing may be incomplete — trigger re-cache and wait
                    json = await DoHttpRequest(FTDNAResource.MatchCache.Replace("up-to-date", "re-cache-matches"), true, token);
                    json = null;
                    await Task.Delay(1000);
                  }
                }
                catch (OperationCanceledException) { throw; }
                catch {
                  // After a failure, json is kept only when it is the sign-in page, so that the
                  // redirect branch can act on it. Any other failure is cleared and retried.
                  if (json == null || !json.Contains("Family Tree DNA - Sign In")) json = null;
                }

                // Detect if we got redirected to login page (session expired)
                if (json != null && json.Contains("Family Tree DNA - Sign In")) {
                  // After a successful relogin, json is cleared so the same page is requested
                  // again with the new session.
                  if (await TryRelogin(token)) {
                    json = null;
                  } else {
                    throw new Exception("Please login again.");
                  }
                }
                // If response was empty/null and not a cancellation, wait and retry
                else if (string.IsNullOrEmpty(json)) {
                  await Task.Delay(rdm.Next(15000, 30000), token);
                }

                // The loop exits on the first non-empty response, or once the counter passes 20.
                // With a start of 0 that allows 21 attempts, and with -50 it allows 71.
                if (nTimeOut++ >= 20 || !string.IsNullOrEmpty(json)) break;
              } // GoTo to start if not available / response is invalid

              // The loop can only end with empty json after the counter reaches 21, so this check
              // fires once the attempts are used up.
              if (nTimeOut >= 10 && string.IsNullOrEmpty(json))
                throw new Exception("Login Timed Out.  Please login and continue.");


            var matches = jsonResp.matches;
            nTotalCount = jsonResp.totalCount;

            // If no match rows available yet, stop
            if (nTotalCount == 0) {
              await FinishProgress(progressReport, "Family Finder results are not available yet.  Login to web site and confirm you can see matches");
              break;
            }

            // This is a per-page counter added to nCurrentCount to give the absolute progress
            // position. The cM shown in the message is dcmPrev, which still holds the previous
            // match's value because the parse comes after UpdateProgress.
            decimal totalCount = 0;
            bReLogin = false;
            foreach (var match in matches) {
              await UpdateProgress(token, progressReport, nCurrentCount + (int)totalCount++, nTotalCount, string.Format("Gathering matches — {0:N1}cM", dcmPrev));
              token.ThrowIfCancellationRequested();

              DatabaseCore.FTDNA_Matches2 item;
              string name = match.name;
              string matchPersonName = match.matchPersonName;
              string prefix = match.prefix;
              string firstName = match.firstName;
              string middleName = match.middleName;
              string lastName = match.lastName;
              string suffix = match.suffix;
              string email = match.email;
              bool hasFamilyTree = true;
              bool thirdParty = false;
              string note = string.Empty;
              // The note property may be absent from a match, in which case it stays empty.
              try { note = match.note; } catch { }
              bool isFemale = (bool)match.isFemale;
              string contactId = string.Empty;
              string eKit2 = guid; string eKit1 = match.eKit;
              string aboutMe = match.aboutMe;
              string paternalAncestorName = match.paternalAncestorName;
              string maternalAncestorName = match.maternalAncestorName;
              string createDate = match.matchDate;
              string Relationship = string.Empty;
              string RelationshipRange = match.relationshipRange;
              string suggestedRelationship = string.Empty;
              string relationshipName = string.Empty;
              string totalCM = match.sharedDna;
              string userSurnames = "";
              // Surnames are joined with " / ". For example, Smith and Jones become "Smith /
              // Jones".
              foreach (dynamic surName in match.surnames)
                userSurnames += (string.IsNullOrEmpty(userSurnames)) ? surName.surname.ToString() : " / " + surName.surname.ToString();
              string longestCentimorgans = match.longestBlock;
              decimal longestCentimorgansf;

              string ydnaMarkers = match.ydnaMarkers;
              string mtDNAMarkers = match.mtDNAMarkers;
              string yHaplo = match.yDnaHaplogroup;
              string mtHaplo = match.mtDnaHaplogroup;

              bool isxMatch = false;
              bool ffBack = false;
              string bucketType = match.bucketType;
              string nRownum = match.rownum;

              // The shared tree URL is preferred, and the MyHeritage URL is used when it is blank.
              string familyTreeUrl = string.IsNullOrWhiteSpace(match.sharedTreeUrl.ToString()) ? match.mhTreeUrl : match.sharedTreeUrl;
              string wikiTreeUrl = match.wikiTreeUrl;
              string myHeritageTreeUrl = match.mhTreeUrl;
              string familySearchUrl = null;

              // Debug logging for extremely rare finds like MyHeritage URLs
              if (!string.IsNullOrEmpty(myHeritageTreeUrl)) {
                AppInsightsLogger.LogInfo(ServiceArea.Matches, $"⭐ FOUND MyHeritage Tree URL! Match: {name}, URL: {myHeritageTreeUrl}", "GatherMatches");
              }

              // TryParse sets dcmPrev to 0 when it fails, so a match whose total cannot be parsed
              // is skipped. Matches above maxcM are skipped but paging continues. The first match
              // below mincM sets bStop, which ends both the foreach and the do-while. For example,
              // with mincM 20 and maxcM 3500, a 45.5 match is saved, a 4000 match is skipped, and
              // a 15 match stops the run.
              bool parsedTotal = Decimal.TryParse(totalCM, NumberStyles.Number, CultureInfo.InvariantCulture, out dcmPrev);
              Decimal.TryParse(longestCentimorgans, NumberStyles.Number, CultureInfo.InvariantCulture, out longestCentimorgansf);
              if (parsedTotal && dcmPrev <= maxcM) {
                if (dcmPrev < mincM) {
                  bStop = true; // kick out of loop if minimum is hit
                  break;
                }

                // Null text fields are stored as empty strings. totalCM, longestCentimorgans,
                // bucketType and nRownum are passed through as received, and created_date is the
                // local date in yyyy-MM-dd form.
                item = new DatabaseCore.FTDNA_Matches2 {
                  eKit1 = eKit2, // inverted for matches
                  eKit2 = eKit1,
                  Name = (name == null) ? "" : name,
                  MatchPersonName = (matchPersonName == null) ? "" : matchPersonName,
                  Prefix = (prefix == null) ? "" : prefix,
                  FirstName = (firstName == null) ? "" : firstName,
                  MiddleName = (middleName == null) ? "" : middleName,
                  LastName = (lastName == null) ? "" : lastName,
                  Suffix = (suffix == null) ? "" : suffix,
                  Email = (email == null) ? "" : email,
                  HasFamilyTree = (hasFamilyTree) ? "true" : "false",
                  ThirdParty = (thirdParty) ? "true" : "false",
                  Note = (note == null) ? "" : note,
                  Female = (isFemale) ? "true" : "false",
                  contactId = contactId,
                  AboutMe = (aboutMe == null) ? "" : aboutMe,
                  PaternalAncestorName = (paternalAncestorName == null) ? "" : paternalAncestorName,
                  MaternalAncestorName = (maternalAncestorName == null) ? "" : maternalAncestorName,
                  strRbdate = (createDate == null) ? "" : createDate,
                  Relationship = Relationship,
                  strRelationshipRange = (RelationshipRange == null) ? "" : RelationshipRange,
                  strSuggestedRelationship = (suggestedRelationship == null) ? "" : suggestedRelationship,
                  strRelationshipName = (relationshipName == null) ? "" : relationshipName,
                  totalCM = totalCM,
                  userSurnames = (userSurnames == null) ? "" : userSurnames,
                  longestCentimorgans = longestCentimorgans,
                  ydnaMarkers = (ydnaMarkers == null) ? "" : ydnaMarkers,
                  mtDNAMarkers = (mtDNAMarkers == null) ? "" : mtDNAMarkers,
                  yHaplo = (yHaplo == null) ? "" : yHaplo,
                  mtHaplo = (mtHaplo == null) ? "" : mtHaplo,
                  isxMatch = (isxMatch) ? "true" : "false",
                  ffBack = (ffBack) ? "true" : "false",
                  bucketType = bucketType,
                  nRownum = nRownum,
                  familyTreeUrl = (familyTreeUrl == null) ? "" : familyTreeUrl,
                  wikiTreeUrl = (wikiTreeUrl == null) ? "" : wikiTreeUrl,
                  mhTreeUrl = (myHeritageTreeUrl == null) ? "" : myHeritageTreeUrl,
                  familySearchUrl = (familySearchUrl == null) ? "" : familySearchUrl,
                  created_date = DateTime.Now.ToString("yyyy-MM-dd"),
                  totalCMf = dcmPrev,
                  longestCentimorgansf = longestCentimorgansf
                };
                try {
                  // Exceptions other than cancellation from saving or from GatherAdditional are
                  // swallowed, so a single failed row does not end the run.
                  await dbman.AddFTDNA_matchitem2(item);
                  // just for gathering additional items
                  await GatherAdditional(guid, item);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) {
                  // kit number missing in FTDNA?
                }
                item = null;
              }
            } // nCount
            // For example, with a total of 250 the offsets used are 0, 100 and 200, and then 300
            // ends the loop.
            nCurrentCount += nCount;
            jsonResp = null;
          } while (nCurrentCount < nTotalCount && !bStop);
          }
          catch (OperationCanceledException) { throw; }
          catch (Exception ex) {
            // Other errors are logged and rethrown, while cancellation passes through without
            // being logged.
            AppInsightsLogger.LogError(ex, ServiceArea.Matches, "Error gathering matches — " + ex.Message, "GatherMatches");
            throw;
          }
        }
        finally {
          // GatherMatchesEnd runs after success, error or cancellation, but only for failures
          // inside this try. An exception during setup or the warm-up requests above skips it.
          await GatherMatchesEnd();
        }
        #endregion
        }

        #endregion
    }
}
