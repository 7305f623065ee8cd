/*
 * Runs a login-and-scrape session against the DNA site over HTTP. It sets up cookies, logs in,
 * lists the account's completed test kits and fetches per-match details, saving the results
 * through the shared database manager. Login takes two calls when a code is needed: the first call
 * keeps the "sms" value from an "mfa" response, and a later call that passes the code sends that
 * value back with it. GatherProfiles fills the in-memory profile list and the kit tables, and
 * GatherAdditional then picks which detail fetches to run for one match. Failures are retried with
 * growing random delays and appended to AncestryError.txt in the export folder; most are reported
 * as false or through ErrorMsg instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Principal;
using System.Runtime.InteropServices.ComTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using CsvHelper;
using HtmlAgilityPack;
using DotNetBrowser;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using AlnoTro.Logging;

using DatabaseCore;
using System.Reactive.Disposables;

namespace DNAParse
{
    public partial class GatherAncestry : GatherBase
    {

        public bool RunEthnicity;
        private SOLLETROFactory DGFactory;
        public Dictionary<string, string> Tags = new();
        public override string Company { get; set; } = "ANCESTRY";
       
        /// <summary>
        /// Keeps the "sms" field from an mfa login response so a later Login call on the same
        /// instance can send it back together with the code.
        /// </summary>
        public string SMS = string.Empty;

        public GatherAncestry(string exportDir, string dbName, string token) : base(exportDir, dbName, token)
        {

        }

        public GatherAncestry()
        {
            // Set Global Ancestry cookies (at least one will say "member of trial")
            cookieJar = new();
            // Each instance gets fresh random GUIDs for these identifiers, and the leading dot on
            // the domain makes the cookies go to every subdomain of the site.
            cookieJar.Add(new Cookie("ANCUUID", Guid.NewGuid().ToString(), "/", ".ancestry.com"));
            cookieJar.Add(new Cookie("ANCSESSIONID", Guid.NewGuid().ToString(), "/", ".ancestry.com"));
            cookieJar.Add(new Cookie("VARS", "LCID=1033\nLCISONAME=enUS\nCOUNTRYCODE=US", "/", ".ancestry.com"));

        }

        /// <summary>
        /// Stores the caller's container by reference, so cookies that later requests add or change
        /// show up in the caller's container as well.
        /// </summary>
        public void SetCookies(CookieContainer cc)
        {
            cookieJar = cc;
        }

        public void SetCookies(string cookiesStr)
        {
            cookieJar = new();

            // CookieContainer keeps only 20 cookies per domain by default; raising the limit
            // before the loop stops older imported cookies from being evicted.
            cookieJar.PerDomainCapacity = 300;
            if (!string.IsNullOrEmpty(cookiesStr))
            {
                // Splits a browser-style Cookie header such as "a=1; b=2" into separate pairs, and
                // Trim drops the leading space so each pair parses as its own cookie for the
                // site's root address.
                foreach (var c in cookiesStr.Split(';'))
                {
                    cookieJar.SetCookies(new Uri("https://www.ancestry.com"), c.Trim());
                }
            }
        }

        public async Task<bool> Login(string username, string password, string mfa, CancellationToken token)
        {

            

            try
            {

                // A non-null code means the earlier call already returned "mfa". Only the code
                // request is sent and true is returned without checking the response, so the error
                // log and the login steps below are skipped.
                if (mfa != null)
                {
                    await DoHttpRequest(AncestryResource.LoginMFA.Replace("DGCODE", mfa).Replace("DGSMS", SMS), true, token);
                    return true;
                }

                try
                {
                    // Starts each fresh login with an empty error log, because every later write
                    // opens the file in append mode.
                    if (File.Exists(Path.Combine(ExportDir, @"AncestryError.txt")))
                        File.Delete(Path.Combine(ExportDir, @"AncestryError.txt"));
                }
                catch { }


                // Start DNA logins
                string dsResponse = await DoHttpRequest(AncestryResource.DNAStart, true, token);


                // Up to six tries (cntTry 0 to 5). The first failure waits rdm.Next(0, 0), which
                // is zero; the second waits 1–3 s, the third 2–6 s, and so on.
                int cntTry = 0;
                do
                {
                    token.ThrowIfCancellationRequested();

                    try
                    {
                        // Start Login
                        dsResponse = await DoHttpRequest(AncestryResource.LoginStart, true, token);
                        dsResponse = await DoHttpRequest(AncestryResource.LoginFrame, true, token);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // A failed try is logged and dsResponse is nulled, which is what tells the
                        // loop to wait and try again.
                        using (var errorFile = new StreamWriter(Path.Combine(ExportDir, @"AncestryError.txt"), true))
                        {
                            errorFile.WriteLine("Error logging into Ancestry — " + ex.Message + " / " + ex.InnerException?.Message);
                            errorFile.WriteLine(dsResponse);
                        }
                        dsResponse = null;
                    }

                    if (dsResponse == null)
                        await Task.Delay(rdm.Next(1000 * cntTry, 3000 * cntTry), token);

                    if (dsResponse != null)
                        break;


                } while (++cntTry <= 5);

                // Could not load page
                if (dsResponse == null)
                {
                    // Only a note is written here; the credential request below is still
                    // attempted.
                    using (var errorFile = new StreamWriter(Path.Combine(ExportDir, @"AncestryError.txt"), true))
                    {
                        errorFile.WriteLine("Error logging into Ancestry. Please try using web login.");
                    }
                }

                // Login
                try
                {

                    // JsonConvert.ToString returns a quoted JSON literal with escapes, and [1..^1]
                    // strips the quotes so the value can go inside the template's own string. For
                    // example, a"b becomes "a\"b", which is then cut to a\"b. The password is
                    // trimmed first.
                    string loginHtml = AncestryResource.LoginJSON.Replace("LOGINUSER", JsonConvert.ToString(username)[1..^1]).Replace("LOGINPASS", JsonConvert.ToString(password.Trim())[1..^1]);

                    JObject? jLogin = null;

                    // Five tries (cntTry 1 to 5). The read and connect timeouts grow with each try
                    // (try 3: 30000 and 15000) and are set back to 30000 only after a response
                    // parses.
                    cntTry = 1;
                    do
                    {
                        token.ThrowIfCancellationRequested();

                        string response = string.Empty;
                        try
                        {
                            hreadtime = cntTry * 10000;
                            htimeout = cntTry * 5000;
                            response = await DoHttpRequest(loginHtml, true, token);
                            jLogin = JObject.Parse(response);
                            hreadtime = 30000;
                            htimeout = 30000;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            jLogin = null;
                            using (var errorFile = new StreamWriter(Path.Combine(ExportDir, @"AncestryError.txt"), true))
                            {
                                errorFile.WriteLine("Error logging into Ancestry — " + ex.Message + " / " + ex.InnerException?.Message);
                                errorFile.WriteLine(response);
                            }

                            dsResponse = null;
                        }

                        if (jLogin == null)
                            await Task.Delay(rdm.Next(1000 * cntTry, 3000 * cntTry), token);

                        if (jLogin != null)
                            break;

                    } while (++cntTry <= 5);


                    // Could not validate
                    if (cntTry > 5)
                    {
                        // cntTry goes past 5 only when all five tries failed, because a successful
                        // parse breaks out with cntTry at most 5. That is why jLogin is non-null
                        // in the status checks below.
                        ErrorMsg = "Could not get valid login response. Please try Web Login.";
                        return false;

                    }

                    // Only "attCreated" counts as success. Every other status, including an
                    // unrecognised one, sets ErrorMsg and returns false.
                    if ((string)jLogin["status"] == "invalidCredentials")
                    {
                        ErrorMsg = "Password is incorrect.";
                        return false;
                    }

                    if ((string)jLogin["status"] == "multipleUsers")
                    {
                        ErrorMsg = "This email address has multiple accounts. Login with username.";
                        return false;
                    }

                    if ((string)jLogin["status"] == "attCreated")
                        return true;


                    if ((string)jLogin["status"] == "mfa")
                    {
                        try
                        {
                            // If the response has no "sms" field, the exception is swallowed and
                            // SMS keeps whatever value it had before.
                            SMS = jLogin["sms"].ToString();
                        }
                        catch
                        {

                        }

                        ErrorMsg = "MFA required. Please turn off or use Web Login.";
                        return false;
                    }

                    ErrorMsg = "Unknown return message logging into Ancestry. Please try Web Login.";
                    return false;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    using (var errorFile = new StreamWriter(Path.Combine(ExportDir, @"AncestryError.txt"), true))
                    {
                        errorFile.WriteLine("Error logging into Ancestry — " + ex.Message + " / " + ex.InnerException?.Message);
                    }
                    ErrorMsg = "Unknown error.";
                    return false;
                }

            }
            catch (OperationCanceledException) { throw; }
            catch { }

            // Reached only when an exception other than cancellation escapes the outer try;
            // ErrorMsg is left unchanged in that case.
            return false;
        }

        public async Task<List<KitStat>> GatherStats(string guid)
        {
            // No request is made; callers always get an empty list.
            List<KitStat> stat = new();

            return stat;
        }

        public async Task<bool> GatherProfiles(CancellationToken token)
        {

            string gpResponse = string.Empty;

            try
            {
                // The list is cleared so that a repeat run lists only the kits from this response.
                pil.Clear();

                // Gather Profiles
                var gpHtml = AncestryResource.GetProfiles2;

                // Up to eleven tries (cntTry 0 to 10), with random delays of 0, 1–2 s, 2–4 s and
                // so on. A "404" or "401" response string ends the method at once without
                // retrying.
                int cntTry = 0;

                JObject? jProfiles = null;

                do
                {
                    token.ThrowIfCancellationRequested();

                    try
                    {
                        gpResponse = await DoHttpRequest(gpHtml, true, token);

                        if (gpResponse == "404" || gpResponse == "401")
                            return false;

                        jProfiles = JObject.Parse(gpResponse);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        using (var errorFile = new StreamWriter(Path.Combine(ExportDir, @"AncestryError.txt"), true))
                        {
                            errorFile.WriteLine("Error gathering Ancestry profiles — " + (gpResponse != null ? gpResponse + "::" : "") + ex.Message + " / " + ex.InnerException?.Message + " / " + ex.StackTrace);
                        }
                        jProfiles = null;
                    }

                    if (jProfiles == null)
                        await Task.Delay(rdm.Next(1000 * cntTry, 2000 * cntTry), token);

                    if (jProfiles != null)
                        break;


                } while (++cntTry <= 10);


                // Could not validate
                if (jProfiles == null)
                    return false;



                // Each entry in data.completeTests is one kit. A missing path throws here, and the
                // outer handler logs it and returns false.
                int cntKit = jProfiles["data"]["completeTests"].Count();

                for (int i = 0; i <= cntKit - 1; i += 1)
                {
                    token.ThrowIfCancellationRequested();

                    string guid = jProfiles["data"]["completeTests"][i]["guid"].ToString();

                    
                    string fname = jProfiles["data"]["completeTests"][i]["testSubject"]["givenNames"].ToString();
                    string lname = jProfiles["data"]["completeTests"][i]["testSubject"]["surname"].ToString();

                    // Given names "Ann" with an empty surname give "Ann ", which is trimmed to
                    // "Ann". If both are empty the result is "", and the code falls back to
                    // privateName.
                    string strname = fname + " " + lname;
                    strname = strname.Replace("  ", " ").Trim();

                    if (strname == string.Empty)
                        strname = jProfiles["data"]["completeTests"][i]["testSubject"]["privateName"].ToString();

                    // Check for duplicates
                    if (!pil.Exists(pi => pi.guid == guid))
                    {
                        // The guid check keeps each kit in pil only once, even if the response
                        // lists it twice.
                        DatabaseCore.ProfileItem pile = new DatabaseCore.ProfileItem
                        {
                            guid = guid,
                            name = strname
                        };

                        pil.Add(pile);
                    }

                    try
                    {
                        // Each database write has its own try, so a failed or duplicate insert
                        // neither stops the loop nor blocks the kit record that follows.
                        DatabaseCore.Ancestry_Profiles ap = new DatabaseCore.Ancestry_Profiles();
                        ap.guid = guid;
                        ap.name = strname;
                        await dbman.AddAncestryProfile(ap);
                    }
                    catch { }

                    try
                    {
                        // Still keep the profiles for run-again
                        DatabaseCore.DNA_Kits kit = new DatabaseCore.DNA_Kits();
                        kit.company = "Ancestry";
                        kit.guid = guid;
                        kit.name = strname;
                        // The timestamp is stored as text in sortable year-month-day order, using
                        // local time.
                        kit.created_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        await dbman.Add_DNAKit(kit);
                    }
                    catch { }

                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                using (var errorFile = new StreamWriter(Path.Combine(ExportDir, @"AncestryError.txt"), true))
                {
                    errorFile.WriteLine("Error gathering Ancestry profiles — " + (gpResponse != null ? gpResponse + "::" : "") + ex.Message + " / " + ex.InnerException?.Message + " / " + ex.StackTrace);
                }
                return false;


            }

            // Gathering done
            return true;
        }

        public async Task GatherAdditional(string testGuid, string matchGuid)
        {
            // Uses the instance's token field, since this method takes no token parameter.
            token.ThrowIfCancellationRequested();

            try
            {
                // do we need chromo browser info
                if (this.RunChromo && await dbman.AncestryNeedSegmentInfo(testGuid, matchGuid))
                    await GatherSegmentInfo(testGuid, matchGuid);
                token.ThrowIfCancellationRequested();

                // do we need new ICW info
                token.ThrowIfCancellationRequested();
                // The stages run in a fixed order: segments, then ICW, then tree. Any exception
                // other than cancellation is swallowed, so a failure in an earlier stage skips the
                // later stages for this match.
                if (this.RunICW && await dbman.AncestryNeedICW(testGuid, matchGuid, false, 365))
                    await GatherICW(testGuid, matchGuid);
                token.ThrowIfCancellationRequested();

                // do we need tree
                if (this.RunTree && await dbman.AncestryNeedTree(matchGuid, false, 365))
                    await GatherTree(testGuid, matchGuid);
                token.ThrowIfCancellationRequested();

            }
            catch (OperationCanceledException) { throw; }
            catch { }


        }


        public async Task GatherSegmentInfo(string testGuid, string matchGuid)
        {

            // The loop condition cntTry++ < 3 allows three tries. Each failure waits 50–80 s times
            // the try number, and this includes the third failure, which waits 150–240 s before
            // the method gives up silently.
            int cntTry = 1;

            dynamic matches;

            do
            {
                token.ThrowIfCancellationRequested();

                var dsBasic = string.Empty;

                try
                {
                    // Load data
                    dsBasic = await DoHttpRequest(AncestryResource.Probability.Replace("TESTKITGUID", testGuid).Replace("MATCHKITGUID", matchGuid), true, token);
                    // The JSON is parsed into a dynamic object, so a wrong or missing field only
                    // shows up when it is read below.
                    matches = JsonConvert.DeserializeObject(dsBasic);
                }
                catch (OperationCanceledException) { throw; }
                catch { matches = null; }

                // server busy or unreadable response
                if (matches == null)
                    await Task.Delay(rdm.Next(50000 * cntTry, 80000 * cntTry), token);

            } while (matches == null && cntTry++ < 3);

            // couldn't get it 
            if (matches == null)
            {
                return;
            }

            try
            {
                // A missing relationship field makes the dynamic read or decimal conversion throw,
                // and the handler below logs it without updating the database.
                decimal valSharedCM =
                    matches.relationship.totalSharedCentimorgans;
                decimal valPreviousSegment =
                    matches.relationship.longestSharedSegment;

                // A Mutex must be released by the thread that acquired it. Running the whole block
                // on one pool thread, and blocking on the update with GetResult instead of
                // awaiting it, keeps WaitOne and ReleaseMutex on the same thread.
                await Task.Run(() =>
                {
                    dbMutex.WaitOne();
                    try
                    {
                        this.dbman.UpdateGroupItem(testGuid,
                            matchGuid,
                            valSharedCM,
                            valPreviousSegment,
                            null).GetAwaiter().GetResult();
                    }
                    finally
                    {
                        dbMutex.ReleaseMutex();
                    }
                });

            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Errors are appended to the same log as login errors, with the stack trace, and
                // the method returns normally so the caller goes on to the next stage.
                using (var errorFile = new StreamWriter(Path.Combine(ExportDir, @"AncestryError.txt"), true))
                {
                    errorFile.WriteLine("Error gathering segment info — " + ex.Message + " / " + ex.InnerException?.Message + " / " + ex.StackTrace);
                }
                return;
            }
        }

    }


}
