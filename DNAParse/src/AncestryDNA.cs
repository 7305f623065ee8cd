/*
 * Signs in to Ancestry, lists the account's DNA tests and saves them through DBManager. Each
 * request is a raw HTTP text template from AncestryResource: DoHttpRequest parses a template into
 * method, URL, headers and body, and DoRawHttpRequest sends it with HttpWebRequest. Every request
 * uses one shared CookieContainer, so cookies from earlier replies, such as those from Login, go
 * out with later calls like GatherProfiles. The cookies can be saved to a JSON file and loaded
 * back. Found profiles go into pil and into the database, which Init sets up by passing dbName to
 * DBManager.InitDB.
 */
using DatabaseCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DNAParse
{
    /// <summary>
    /// One row that pairs a match (matchid, matchname, matchadmin) with another tester (icwid,
    /// icwname, icwadmin), plus the pair's shared cM, confidence and segment count; every value is
    /// held as text.
    /// </summary>
    public class AncestryICW
    {
        public string matchid { get; set; }
        public string matchname { get; set; }
        public string matchadmin { get; set; }
        public string icwid { get; set; }
        public string icwname { get; set; }
        public string icwadmin { get; set; }
        public string Source { get; set; }
        public string sharedCentimorgans { get; set; }
        public string confidence { get; set; }
        public string numSharedSegments { get; set; }
    }

    /// <summary>
    /// Flat record for one match of test testid; numbers, flags and URLs are all kept as strings,
    /// so callers parse them when they need values.
    /// </summary>
    public class AncestryMatch
    {
        public string testid { get; set; }
        public string matchid { get; set; }
        public string name { get; set; }
        public string admin { get; set; }
        public string people { get; set; }
        public string range { get; set; }
        public string confidence { get; set; }
        public string sharedCM { get; set; }
        public string sharedSegments { get; set; }
        public string lastlogin { get; set; }
        public string starred { get; set; }
        public string viewed { get; set; }
        public string pprivate { get; set; }
        public string hint { get; set; }
        public string archived { get; set; }
        public string note { get; set; }
        public string imageurl { get; set; }
        public string profileurl { get; set; }
        public string treeurl { get; set; }
        public string scanned { get; set; }
        public string membersince { get; set; }
        public string ethnicregions { get; set; }
        public string ethnictraceregions { get; set; }
        public string matchurl { get; set; }
        public string totalSharedCM { get; set; }
        public string longestSegmentCM { get; set; }
    }

    public class AncestryParse
    {
        /// <summary>
        /// Default version text; GetVersion replaces it when the version page yields a quoted value
        /// and leaves it as it is on any failure.
        /// </summary>
        private string dnaversion = "4.3.21";

        /// <summary>
        /// Hosts whose cookies WriteCookiesToDisk collects; a cookie on a shared parent domain
        /// comes back for several of these hosts but is stored once.
        /// </summary>
        private static readonly string[] CookieHosts = { "https://www.ancestry.com", "https://dna.ancestry.com", "https://dnahomeaws.ancestry.com" };

        /// <summary>
        /// Plain shape of one cookie as WriteCookiesToDisk writes it to the JSON file and
        /// ReadCookiesFromDisk reads it back.
        /// </summary>
        private class StoredCookie
        {
            public string Name;
            public string Value;
            public string Path;
            public string Domain;
            public DateTime Expires;
            public bool Secure;
            public bool HttpOnly;
        }

        public string ExportDir
        {
            get; set;
        }

        public string dbName
        {
            get; set;
        }

        public string CacheDir
        {
            get; set;
        }

        /// <summary>
        /// Upper bound, in milliseconds, of the random pause DoHttpRequest takes before each
        /// template; 0 or less turns the pause off.
        /// </summary>
        public int Sleep
        {
            get; set;
        }

        public int SleepMax
        {
            get; set;
        }

        public bool Quick
        {
            get; set;
        }

        public string Filter
        {
            get; set;
        }

        public bool Skip
        {
            get; set;
        }

        public decimal mincM
        {
            get; set;
        }

        public decimal maxcM
        {
            get; set;
        }

        /// <summary>
        /// Profiles found by GatherProfiles; cleared at the start of each call and kept unique by
        /// guid.
        /// </summary>
        public List<ProfileItem> pil = new List<ProfileItem>();

        public string errorMsg
        {
            get; set;
        } = string.Empty;

        private DBManager dbAdmin = new DBManager();
        private Random rdm = new Random();
        private bool ancestrySubscriber = true;
        /// <summary>
        /// One container shared by every request this instance sends, so session cookies from
        /// earlier responses go out with later requests.
        /// </summary>
        private CookieContainer cookies;
        private string dnaAjaxAws = string.Empty;

        /// <summary>
        /// Uses a fixed export folder and tries to load saved cookies from it. If creating the
        /// folder throws, the catch starts with an empty container and Quick and Skip keep their
        /// defaults; Sleep is set to 20 either way.
        /// </summary>
        public AncestryParse()
        {
            try
            {
                ExportDir = @"C:\AlnoTro";
                if (!System.IO.Directory.Exists(ExportDir))
                    System.IO.Directory.CreateDirectory(ExportDir);

                // ReadCookiesFromDisk catches its own errors and returns an empty container, so a
                // missing or bad file doesn't reach the catch below.
                cookies = ReadCookiesFromDisk(ExportDir + "Cookie.txt");
                Quick = false;
                Skip = false;
            }
            catch
            {
                cookies = new CookieContainer();
            }
            Sleep = 20;
        }

        public AncestryParse(string exportDir, string dbName)
        {
            try
            {
                exportDir = exportDir.Replace("file://", "");
                ExportDir = exportDir;
                if (!System.IO.Directory.Exists(ExportDir))
                    System.IO.Directory.CreateDirectory(ExportDir);
                cookies = new CookieContainer();
                this.dbName = dbName;

                dbAdmin.ExportDir = exportDir;

                Quick = true;
                Skip = false;
                Sleep = 20;
            }
            catch
            {
                cookies = new CookieContainer();
            }

            try
            {
                // Clears an AncestryError.txt left in the folder; any failure, such as a missing
                // folder, is ignored.
                File.Delete(System.IO.Path.Combine(ExportDir, "AncestryError.txt"));
            }
            catch { }
        }

        /// <summary>
        /// Hands dbName to dbAdmin.InitDB, so it depends on the two-argument constructor having set
        /// dbName; the parameterless constructor leaves it null. It then clears AncestryError.txt
        /// again.
        /// </summary>
        public async Task Init()
        {
            await dbAdmin.InitDB(dbName, false);

            try
            {
                File.Delete(System.IO.Path.Combine(ExportDir, "AncestryError.txt"));
            }
            catch
            {
            }
        }

        public async Task ProcessQueuedMatches(string KitIdentifier)
        {
            for (int c = 0; c < 60; c++)
            {
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(System.IO.Path.Combine(ExportDir, "ANC_" + KitIdentifier + ".txt")))
                {
                    file.WriteLine(System.DateTime.Now.ToString());
                }
                await Task.Yield();
            }
        }

        public void Close()
        {
        }

        /// <summary>
        /// Runs three templates in order on the shared cookies: the DNA start page, the login page,
        /// then the login post. Returns true only when the post reply has status "attCreated" or,
        /// by the fallback below, when the reply can't be parsed. Other known statuses set errorMsg
        /// and return false, and any exception other than cancellation ends in false.
        /// </summary>
        public async Task<bool> Login(string username, string password, CancellationToken token)
        {
            try
            {
                await DoHttpRequest(AncestryResource.DNAStart, true, token);

                await DoHttpRequest(AncestryResource.LoginStart, true, token);

                try
                {
                    string scr = AncestryResource.LoginJSON;
                    // JsonConvert.ToString yields a quoted, escaped JSON string, and slicing off
                    // the first and last characters keeps only the escaped text so it fits inside
                    // the template's own quotes; for example a"b becomes "a\"b" and then a\"b.
                    scr = scr.Replace("LOGINUSER", JsonConvert.ToString(username)[1..^1]);
                    // The password is trimmed before it is escaped; the username is not.
                    scr = scr.Replace("LOGINPASS", JsonConvert.ToString(password.Trim())[1..^1]);

                    string priHtml = await DoHttpRequest(scr, true, token);
                    // No response at all, as when the request fails, is no login.
                    if (string.IsNullOrEmpty(priHtml))
                    {
                        errorMsg = "Could not get a login response from Ancestry.";
                        return false;
                    }

                    JObject jLogin = JObject.Parse(priHtml);
                    // The status is read with a string cast, so a reply without a status gives
                    // null, matches no case and falls through to the unknown-error message.
                    if ((string)jLogin["status"] == "invalidCredentials")
                    {
                        errorMsg = "Password is incorrect.";
                        return false;
                    }
                    if ((string)jLogin["status"] == "multipleUsers")
                    {
                        errorMsg = "Login with username. This email address has multiple accounts.";
                        return false;
                    }
                    if ((string)jLogin["status"] == "attCreated")
                        return true;
                    errorMsg = "Unknown error logging into Ancestry.";
                    return false;
                }
                catch (OperationCanceledException) { throw; }
                catch
                {

                }

                // Reached only when a login response came but can't be parsed. The kit is then
                // recorded with an empty password and the method returns true.
                try
                {
                    Ancestry_Kit ak = new Ancestry_Kit();
                    ak.username = username;
                    ak.password = string.Empty;
                    // The date is stored as MM/dd/yyyy, unlike the yyyy-MM-dd HH:mm:ss form
                    // GatherProfiles uses for DNA_Kits.
                    ak.created_date = System.DateTime.Now.ToString("MM/dd/yyyy");
                    await dbAdmin.AddAncestry_kit(ak);
                }
                catch
                {

                }
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
            }

            return false;
        }

        public void SetLoginCookies()
        {
            cookies.Add((new System.Net.Cookie("ANCUUID", "32ce5cffffa1491f9bfbc3ab85a961d7", "/", ".ancestry.com")));
            cookies.Add((new System.Net.Cookie("mbox", "session#1477613595996-275203#1477615456", "/", ".ancestry.com")));
            cookies.Add((new System.Net.Cookie("an_split", "21", "/", ".ancestry.com")));
            cookies.Add((new System.Net.Cookie("an_s_split", "78", "/", ".ancestry.com")));
            cookies.Add((new System.Net.Cookie("an_o_sch", "", "/", ".ancestry.com")));
            cookies.Add((new System.Net.Cookie("PrefID", "140-3024241987", "/", ".ancestry.com")));
            cookies.Add((new System.Net.Cookie("fs_dnaQ", "0", "/", ".ancestry.com")));
            cookies.Add((new System.Net.Cookie("gpv_pn", "none%20%3A%20none%20%3A%20none%20%3A%20needs%20valid%20page%20name", "/", ".ancestry.com")));
            cookies.Add((new System.Net.Cookie("s_cc", "true", "/", ".ancestry.com")));
            cookies.Add((new System.Net.Cookie("lux_uid", "147761359615478502", "/", "www.ancestry.com")));
            cookies.Add((new System.Net.Cookie("_ga", "GA1.2.2130946199.1477613596", "/", ".ancestry.com")));
            cookies.Add((new System.Net.Cookie("utag_main", "v_id:015808a22d95007dfa8829166b080506d003206500ac2$_sn:1$_ss:1$_st:1477615396055$ses_id:1477613596055%3Bexp-session$_pn:1%3Bexp-session$mm_uuid:e96a5811-4e96-4500-b193-610e093252ce%3Bexp-session", "/", ".ancestry.com")));
            cookies.Add((new System.Net.Cookie("_gat_Google_Universal_Analytics", "1", "/", ".ancestry.com")));
            cookies.Add((new System.Net.Cookie("s_vi", "[CS]v1|2C094C0F05012F95-400001384001708E[CE]", "/", ".ancestry.com")));
            cookies.Add((new System.Net.Cookie("fsr.s", "%7B%22f%22%3A1477613595870%2C%22v2%22%3A-2%2C%22v1%22%3A1%2C%22rid%22%3A%22d464c21-83596734-a211-4763-b8ded%22%2C%22to%22%3Anull%2C%22c%22%3A%22https%3A%2F%2Fwww.ancestry.com%2Fsecure%2Flogin%22%2C%22pv%22%3A1%2C%22lc%22%3A%7B%22d6%22%3A%7B%22v%22%3A1%2C%22s%22%3Afalse%7D%7D%2C%22cd%22%3A6%7D", "/", ".ancestry.com")));
            cookies.Add((new System.Net.Cookie("s_sq", "myfamilyancestry%3D%2526pid%253Dnone%252520%25253A%252520none%252520%25253A%252520none%252520%25253A%252520needs%252520valid%252520page%252520name%2526pidt%253D1%2526oid%253DSign%252520In%2526oidt%253D3%2526ot%253DSUBMIT", "/", ".ancestry.com")));
            cookies.Add((new System.Net.Cookie("_gali", "LoginButton", "/", ".ancestry.com")));
        }

        public void ChangeProfile(string guid)
        {
            ProfileItem p = pil.Find(e => e.guid == guid);
            if (p == null)
                return;
        }

        /// <summary>
        /// Fetches the account's completed tests, trying GetProfiles and then GetProfiles2 when the
        /// first returns null, and returns quietly if both do. Each entry in data.completeTests
        /// becomes a ProfileItem in pil and a row through AddAncestryProfile and Add_DNAKit.
        /// Database failures are ignored row by row, while parse errors reach the caller.
        /// </summary>
        public async Task GatherProfiles(CancellationToken token)
        {
            string priHtml = string.Empty;
            try
            {
                pil.Clear();

                string scr = AncestryResource.GetProfiles;

                priHtml = await DoHttpRequest(scr, true, token);
                // Only null counts as no reply here; an error text such as "403" from
                // DoRawHttpRequest goes on to JObject.Parse, which throws, and the catch rethrows
                // it to the caller.
                if (priHtml == null)
                {
                    scr = AncestryResource.GetProfiles2;
                    priHtml = await DoHttpRequest(scr, true, token);
                    if (priHtml == null)
                        return;
                }

                JObject jProfiles = JObject.Parse(priHtml);
                // c is the last index, so the loop runs once per test; a reply without
                // data.completeTests throws here.
                int c = jProfiles["data"]["completeTests"].Count() - 1;
                for (int kc = 0; kc <= c; kc++)
                {
                    string gid = (string)jProfiles["data"]["completeTests"][kc]["guid"];
                    var gn = (string)jProfiles["data"]["completeTests"][kc]["testSubject"]["givenNames"];
                    var sn = (string)jProfiles["data"]["completeTests"][kc]["testSubject"]["surname"];
                    // Joining with a space and then collapsing doubled spaces handles a trailing
                    // space in the given names: "Ann " and "Lee" give "Ann  Lee", which becomes
                    // "Ann Lee".
                    string strname = (gn + " " + sn).Replace("  ", " ");
                    // A repeated guid is added to pil once, but the database calls below still run
                    // for each occurrence.
                    if (!pil.Exists(pi => pi.guid == gid))
                    {
                        pil.Add(new ProfileItem() { guid = gid, name = strname });
                    }

                    try
                    {
                        Ancestry_Profiles ap = new Ancestry_Profiles();
                        ap.guid = gid;
                        ap.name = strname;
                        await dbAdmin.AddAncestryProfile(ap);

                    }
                    catch
                    {
                    }
                    try
                    {
                        DNA_Kits dk = new DNA_Kits();
                        dk.company = "Ancestry";
                        dk.guid = gid;
                        dk.name = strname;
                        dk.created_date = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        await dbAdmin.Add_DNAKit(dk);
                    }
                    catch
                    {
                    }

                }

            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Reads reqs as an HTTP request written out as text, one header per line, and sends the
        /// request each time a line starting with "GO" appears. With returnhtml true, it returns
        /// the body from the first send; with false, it sends every GO line in turn and returns
        /// null. Parse and send errors are swallowed, so the caller gets null or whatever text
        /// DoRawHttpRequest produced, including "403", "410" or "503".
        /// </summary>
        private async Task<string> DoHttpRequest(string reqs, bool returnhtml, CancellationToken token)
        {
            string strReturn = null;

            string ContentType = null;
            string Accept = null;
            string Referer = null;
            string url = null;
            string method = null;
            string postdata = null;
            string useragent = null;
            string strOrigin = null;
            string strAE = null;
            string strAL = null;
            string strCC = null;
            string strUIR = null;
            string strCon = null;
            string strRelic = null;
            string xreq = "0";

            // Random.Next excludes its upper bound, so with Sleep at 20 the pause is 10 to 19 ms,
            // and Sleep 1 gives 0. The delay sits outside the try, so a cancellation here reaches
            // the caller.
            if (Sleep > 0)
                await Task.Delay(rdm.Next(Sleep / 2, Sleep), token);

            try
            {
                // Line endings are tried as CRLF, then CR, then LF; each fallback is used only
                // when the previous split left a single line. Empty lines are dropped.
                string[] rlines = reqs.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                if (rlines.Count() - 1 == 0)
                    rlines = reqs.Split(new string[] { "\r" }, StringSplitOptions.RemoveEmptyEntries);
                if (rlines.Count() - 1 == 0)
                    rlines = reqs.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

                int totr = rlines.Count() - 1;
                for (int i = 0; i <= totr; i++)
                {
                    token.ThrowIfCancellationRequested();
                    if (rlines[i].StartsWith("POST"))
                    {
                        method = "POST";
                        url = rlines[i].Replace("POST ", "");
                        url = url.Replace(" HTTP/1.1", "");
                    }
                    if (rlines[i].StartsWith("GET"))
                    {
                        method = "GET";
                        url = rlines[i].Replace("GET ", "");
                        url = url.Replace(" HTTP/1.1", "");
                    }
                    // Any X-Requested-With line, whatever its value, makes DoRawHttpRequest send
                    // XMLHttpRequest.
                    if (rlines[i].StartsWith("X-Requested-With")) xreq = "1";

                    if (rlines[i].StartsWith("Host"))
                    {
                        string host = rlines[i].Replace("Host: ", "");
                        url = "https://" + host + url;
                    }
                    // postdata is not a real header; it carries the request body on a single line.
                    if (rlines[i].StartsWith("postdata"))
                    {
                        postdata = rlines[i].Replace("postdata: ", "");
                    }
                    if (rlines[i].StartsWith("User-Agent"))
                    {
                        useragent = rlines[i].Replace("User-Agent: ", "");
                    }
                    if (rlines[i].StartsWith("Content-Type"))
                    {
                        ContentType = rlines[i].Replace("Content-Type: ", "");
                    }
                    if (rlines[i].StartsWith("Referer:"))
                    {
                        Referer = rlines[i].Replace("Referer: ", "");
                    }
                    // The colon keeps this test from matching Accept-Encoding and Accept-Language
                    // lines, which are read separately below.
                    if (rlines[i].StartsWith("Accept:"))
                    {
                        Accept = rlines[i].Replace("Accept: ", "");
                    }
                    if (rlines[i].StartsWith("Origin:"))
                    {
                        strOrigin = rlines[i].Replace("Origin: ", "");
                    }
                    if (rlines[i].StartsWith("Accept-Encoding:"))
                    {
                        strAE = rlines[i].Replace("Accept-Encoding: ", "");
                    }
                    if (rlines[i].StartsWith("Accept-Language:"))
                    {
                        strAL = rlines[i].Replace("Accept-Language: ", "");
                    }
                    if (rlines[i].StartsWith("Cache-Control:"))
                    {
                        strCC = rlines[i].Replace("Cache-Control: ", "");
                    }
                    if (rlines[i].StartsWith("X-NewRelic-ID:"))
                    {
                        strRelic = rlines[i].Replace("X-NewRelic-ID: ", "");
                    }
                    if (rlines[i].StartsWith("Upgrade-Insecure-Requests:"))
                    {
                        strUIR = rlines[i].Replace("Upgrade-Insecure-Requests: ", "");
                    }

                    if (rlines[i].StartsWith("Connection:"))
                    {
                        strCon = rlines[i].Replace("Connection: ", "");
                    }
                    if (rlines[i].StartsWith("GO"))
                    {
                        url = url.Replace("https://dna.ancestry.com/", "https://dnahomeaws.ancestry.com/dna/");

                        string html = await DoRawHttpRequest(url, method, Referer, postdata, useragent, Accept, ContentType, xreq, strOrigin, strAE, strAL, strCC, strUIR, strCon, strRelic, token);
                        // Clearing url and postdata lets the template describe another request
                        // after this GO line; the method and headers such as Referer carry over
                        // unless the template states them again.
                        if (!returnhtml)
                        {
                            url = string.Empty;
                            postdata = string.Empty;
                        }
                        else
                        {
                            strReturn = html;
                            return strReturn;
                        }
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch
            { }
            return strReturn;
        }

        /// <summary>
        /// Reads the container's private m_domainTable by reflection and, for each key that starts
        /// with a dot, stores the same entry under the key without the dot, so ".ancestry.com" can
        /// also be found as "ancestry.com". The field is looked up by name, so this depends on the
        /// runtime's CookieContainer having that Hashtable field; if it throws, DoRawHttpRequest
        /// catches the exception and returns null.
        /// </summary>
        private void BugFix_CookieDomain(CookieContainer cookieContainer)
        {
            System.Collections.Hashtable table = (Hashtable)cookieContainer.GetType().InvokeMember("m_domainTable",
                                   BindingFlags.NonPublic |
                                   BindingFlags.GetField |
                                   BindingFlags.Instance,
                                   null,
                                   cookieContainer,
                                   new object[] { });
            // The keys are copied into a list first because the table gains entries while the loop
            // runs.
            ArrayList keys = new ArrayList(table.Keys);
            foreach (string keyObj in keys)
            {
                string key = (keyObj as string);
                if (key[0] == '.')
                {
                    string newKey = key.Remove(0, 1);
                    table[newKey] = table[keyObj];
                }
            }
        }

        /// <summary>
        /// Builds one HttpWebRequest from the parsed template values, attaches the shared cookies
        /// and returns the whole response body as text. Optional headers are set only when their
        /// value isn't null. A failed request returns "403", "410" or "503" when the exception
        /// message names that code, and null for anything else.
        /// </summary>
        private async Task<string> DoRawHttpRequest(string url, string method, string referer, string postdata, string useragent, string accept, string contenttype, string xreq, string strOrigin, string strAE, string strAL, string strCC, string strUIR, string strCon, string strRelic, CancellationToken token)
        {
            string strReturn = null;
            try
            {
                HttpWebRequest creq = (HttpWebRequest)WebRequest.Create(url);
                creq.Method = method;
                creq.AllowAutoRedirect = true;
                creq.CookieContainer = cookies;
                BugFix_CookieDomain(creq.CookieContainer);
                creq.Accept = accept;
                creq.ContentType = contenttype;
                // Both values are in milliseconds: 100 seconds for Timeout and 60 seconds for
                // ReadWriteTimeout.
                creq.Timeout = 100000;
                creq.ReadWriteTimeout = 60000;
                // Responses compressed with gzip are decompressed before they are read.
                creq.AutomaticDecompression = DecompressionMethods.GZip;
                if (xreq == "1")
                {
                    creq.Headers["X-Requested-With"] = "XMLHttpRequest";
                }
                creq.Referer = referer;
                creq.UserAgent = useragent;
                if (strOrigin != null)
                {
                    creq.Headers["Origin"] = strOrigin;
                }

                if (strAL != null)
                {
                    creq.Headers["Accept-Language"] = strAL;
                }
                if (strAE != null)
                {
                    creq.Headers["Accept-Encoding"] = strAE;
                }
                if (strCC != null)
                {
                    creq.Headers["Cache-Control"] = strCC;
                }
                if (strUIR != null)
                {
                    creq.Headers["Upgrade-Insecure-Requests"] = strUIR;
                }
                if (strCon != null && strCon.ToLower().StartsWith("keep-alive"))
                {
                    creq.KeepAlive = true;
                }
                if (strRelic != null && strRelic != string.Empty)
                {
                    creq.Headers["X-NewRelic-ID"] = strRelic;
                }



                // A body is written only for POST or PUT. ContentLength is the UTF-8 byte count
                // rather than the character count, so non-ASCII text gets the right length. A null
                // postdata makes GetBytes throw, and the catch below turns that into a null
                // result.
                if (method.ToLowerInvariant() == "post" || method.ToLowerInvariant() == "put")
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(postdata);
                    creq.ContentLength = bytes.Length;
                    using (Stream requestStream = await creq.GetRequestStreamAsync())
                    {
                        await requestStream.WriteAsync(bytes, 0, bytes.Length);
                        requestStream.Close();
                    }
                }

                string responseFromServer = string.Empty;
                using (var cresponse = await creq.GetResponseAsync() as System.Net.HttpWebResponse)
                {

                    using (Stream responseStream = cresponse.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            responseFromServer = await reader.ReadToEndAsync();
                        }
                    }
                    System.Uri respUri = new System.Uri("https://www.ancestry.com");

                    cookies.Add(respUri, cresponse.Cookies);
                    cresponse.Close();
                }
                strReturn = responseFromServer;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception edef)
            {
                (edef as WebException)?.Response?.Close();
                // The status is read from the exception message text; for example "The remote
                // server returned an error: (403) Forbidden." yields "403".
                if (edef.Message.Contains("(403)"))
                    strReturn = "403";
                if (edef.Message.Contains("(410)"))
                    strReturn = "410";
                if (edef.Message.Contains("(503)"))
                    strReturn = "503";
                return strReturn;
            }


            return strReturn;
        }

        /// <summary>
        /// Loads the home page, then the version page, and takes the text between the first pair of
        /// single quotes after "version: "; for example "version: '1.2.3'," splits into "version:
        /// ", "1.2.3" and ",", giving 1.2.3. The home page reply is replaced by the version reply,
        /// so its only lasting effect is on the shared cookies. A null reply, or a page with
        /// "version:" but no space after it, throws inside the try and leaves dnaversion unchanged.
        /// </summary>
        private async Task GetVersion(CancellationToken token)
        {
            try
            {
                string html = await DoHttpRequest(AncestryResource.Home, true, token);
                html = await DoHttpRequest(AncestryResource.Version, true, token);
                if (html.Contains("version:"))
                {
                    string hs = html.Substring(html.IndexOf("version: "));
                    dnaversion = hs.Split('\'')[1];
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// This method reads cookies from a file on disk, and returns them
        /// in a CookieContainer.
        /// </summary>
        /// <returns>A CookieContainer with cookies</returns>
        public static CookieContainer ReadCookiesFromDisk(string file__1)
        {
            // The file holds a JSON array of StoredCookie objects as WriteCookiesToDisk writes it.
            // A missing file, bad JSON or a cookie the Cookie class rejects all give an empty
            // container and drop any cookies already read; a JSON null also gives an empty
            // container.
            try
            {
                using (Stream stream = File.Open(file__1, FileMode.Open))
                using (StreamReader reader = new StreamReader(stream))
                {
                    Console.Out.Write("Reading cookies from disk... ");
                    List<StoredCookie> stored = JsonConvert.DeserializeObject<List<StoredCookie>>(reader.ReadToEnd());
                    CookieContainer container = new CookieContainer();
                    if (stored != null)
                    {
                        foreach (StoredCookie sc in stored)
                        {
                            container.Add(new Cookie(sc.Name, sc.Value, sc.Path, sc.Domain) { Expires = sc.Expires, Secure = sc.Secure, HttpOnly = sc.HttpOnly });
                        }
                    }
                    Console.Out.WriteLine("Done.");
                    return container;
                }
            }
            catch (Exception)
            {

                return new CookieContainer();
            }
        }

        /// <summary>
        /// Saves the cookies that would be sent to each CookieHosts address as a JSON array of
        /// StoredCookie. A cookie seen for more than one host is kept once, matched on name, domain
        /// and path. File.Create truncates the file before the try, so a failure while collecting
        /// leaves the file empty, while a failure to create the file reaches the caller.
        /// </summary>
        public static void WriteCookiesToDisk(string file__1, CookieContainer cookieJar)
        {
            using (Stream stream = File.Create(file__1))
            {
                try
                {
                    Console.Out.Write("Writing cookies to disk... ");
                    List<StoredCookie> stored = new List<StoredCookie>();
                    foreach (string host in CookieHosts)
                    {
                        foreach (Cookie ck in cookieJar.GetCookies(new Uri(host)))
                        {
                            if (!stored.Exists(s => s.Name == ck.Name && s.Domain == ck.Domain && s.Path == ck.Path))
                            {
                                stored.Add(new StoredCookie() { Name = ck.Name, Value = ck.Value, Path = ck.Path, Domain = ck.Domain, Expires = ck.Expires, Secure = ck.Secure, HttpOnly = ck.HttpOnly });
                            }
                        }
                    }
                    byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(stored));
                    stream.Write(data, 0, data.Length);
                    Console.Out.WriteLine("Done.");
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
