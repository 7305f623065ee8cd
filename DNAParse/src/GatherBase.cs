/*
 * Provides shared plumbing for DNA match gatherers: settings, a cookie jar, scripted HTTP
 * requests, run-history records and progress reporting. GatherMatches and Login are virtual, with
 * defaults that throw or return false. A run is bracketed by GatherMatchesStart and
 * GatherMatchesEnd, which insert, update and finalize a history record held in the shared field h.
 * Pages are fetched through DoHttpRequest, which turns a captured raw request script into calls to
 * DoRawHttpRequest. Both HTTP methods share the cookie jar and a Sleep/SleepCnt throttle that
 * grows on rate-limit errors and shrinks after runs of successful requests. Cookies can be saved
 * to disk and loaded back with binary serialization limited to a list of type names.
 */
using AlnoTro;
using DNAParse;
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CsvHelper;
using DatabaseCore;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
using AlnoTro.Logging;

namespace DNAParse
{
    public class GatherBase
    {

        /// <summary>
        /// One mutex object shared by every instance of every gatherer, since the field is static.
        /// </summary>
        protected static Mutex dbMutex = new Mutex();

        protected int subcnt;
        protected int subtot;
        protected DBManager dbman = new DBManager();
        /// <summary>
        /// Progress snapshots by name; the second constructor seeds "Main", and UpdateProgress
        /// replaces that entry on each call.
        /// </summary>
        public Dictionary<string, ProgressClass> PCValues = new Dictionary<string, ProgressClass>();

        protected int htimeout { get; set; }
        protected int hreadtime { get; set; }
        protected System.Net.CookieContainer cookieJar;
        protected string urlresponse = String.Empty;

        protected Gather_History h = new Gather_History();
        protected CancellationToken token;
        protected System.IProgress<ProgressClass> progressReport;

        //Gettors and Setters
        public int SleepCnt { get; set; } = 100;
        public virtual string Company { get; set; }
        /// <summary>
        /// Base delay in milliseconds before each scripted request. DoRawHttpRequest raises it on
        /// 429 responses and lowers it by 500 after runs of successes, while SleepCnt counts those
        /// runs (100 at start).
        /// </summary>
        public int Sleep { get; set; }
        public int SleepMax { get; set; }
        public List<ProfileItem> pil = new List<ProfileItem>();
        protected Random rdm = new Random();
        public string ExportDir { get; set; }
        public string dbName { get; set; }
        public string Token { get; set; }
        public bool Quick { get; set; }
        public decimal mincM { get; set; }
        public decimal maxcM { get; set; }
        public string ErrorMsg { get; set; }
        public bool RunChromo { get; set; }
        public bool RunICW { get; set; }
        public bool RunHaplogroups { get; set; }
        public bool RunAncestryComposition { get; set; }
        public bool RunFamilyTree { get; set; }
        public bool RunTriag { get; set; }
        public bool RunTree { get; set; }
        public bool RunFTDNATrees { get; set; }

        /// <summary>
        /// Leaves the database uninitialized, Sleep at 0 (no request delay) and PCValues empty;
        /// UpdateProgress still works because the indexer adds "Main".
        /// </summary>
        public GatherBase()
        {
            ExportDir = @"C:\AlnoTro";
            cookieJar = new System.Net.CookieContainer();
        }

        /// <summary>
        /// Initializes the database under exportDir before storing its name, sets 30-second timeout
        /// values and a 500 ms Sleep, and seeds the "Main" progress entry.
        /// </summary>
        public GatherBase(string exportDir, string dbName, string token)
        {
            cookieJar = new System.Net.CookieContainer();
            ExportDir = exportDir;
            dbman.ExportDir = exportDir;

            dbman.InitDB(dbName, false);
            this.dbName = dbName;
            this.Token = token;
            htimeout = 30000;
            hreadtime = 30000;
            ProgressClass p = new ProgressClass();
            PCValues.Add("Main", p);

            Sleep = 500;

        }

        //Start a history logging entry
        protected async Task GatherMatchesStart(string guid, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            // Any failure is swallowed, so the gather run goes on with no history row written.
            // This includes a guid not found in pil, because Find then returns null and pi.name
            // throws.
            try
            {
                //Start history
                h = new Gather_History();
                h.company = this.Company;

                h.gatherChromo = RunChromo;
                h.gatherICW = RunICW;
                h.gatherTree = RunTree;
                ProfileItem pi = pil.Find(obj => obj.guid == guid);
                h.kitDescription = pi.name;
                h.kitIdentifier = guid;
                h.minCM = this.mincM;
                h.maxCM = this.maxcM;
                h.requestDate = DateTime.Now;
                h.userID = null;

                // The queue item takes h.Id right after the insert, so this order matters;
                // startDate is then saved with a second update.
                await dbman.InsertGatherHistory(h);
                SOLLETROQueueing.AFactory.PushDescription(new SOLLETROQueueItem { GatherHistoryID = h.Id });

                h.startDate = DateTime.Now;
                await dbman.UpdateGatherHistory(h);
            }
            catch
            {

            }
        }

        //Complete a history logging entry
        protected async Task GatherMatchesEnd()
        {
            // Finalizes the record built by the most recent GatherMatchesStart (the shared field
            // h) and pops the queue description pushed there; errors are swallowed.
            try
            {
                h.endDate = DateTime.Now;
                await dbman.FinalizeGatherHistory(h);
                SOLLETROQueueing.AFactory.PopDescription();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Gathers the kit's matches. Each vendor's gatherer does this its own way; a gatherer
        /// without one says so.
        /// </summary>
        public virtual Task GatherMatches(string guid, CancellationToken token, IProgress<ProgressClass> progressReport)
        {
            // The message uses Company when it is set, and otherwise the runtime type name, so a
            // subclass with no Company gives its class name.
            throw new NotSupportedException((Company ?? GetType().Name) + " has no match gathering.");
        }

        public virtual async Task<bool> Login(string username, string password, CancellationToken token)
        {
            // Sends no request and reports failure, so a gatherer that doesn't override this never
            // logs in.
            return false;
        }
        public virtual async Task Logout()
        {
            // Replacing the jar drops every session cookie; nothing is sent to the server.
            cookieJar = new System.Net.CookieContainer();
            return;
        }

        /// <summary>
        /// Runs a request script: the lines of a captured raw HTTP request, plus a line starting
        /// with GO for each send. Header values persist across lines, so later GO lines reuse
        /// earlier headers. With returnhtml true it returns the first response body; otherwise url
        /// and postdata reset after each send and the result is null.
        /// </summary>
        protected virtual async Task<string> DoHttpRequest(string reqs, bool returnhtml, CancellationToken token)
        {
            string returndata = null;

            string url = null;
            string host = null;
            string postdata = null;
            string useragent = null;
            string accept = null;
            string contenttype = null;
            string method = null;
            string referer = null;
            string xreq = "0";

            string strAE = null;
            string strAL = null;
            string strCC = null;
            string strUIR = null;
            string strOrigin = null;
            string strCon = null;
            string strRelic = null;

            //Delay between requests
            if (Sleep > 0)
            await Task.Delay(rdm.Next(Sleep, Sleep + 100), token);

            // The random delay above lasts Sleep to Sleep+99 ms, because the upper bound of Next
            // is exclusive (e.g. 500 to 599 ms). It runs before the try, so cancellation there
            // reaches the caller directly.
            try
            {
                // Splits on CRLF first. If that yields exactly one line, it retries on bare CR and
                // then bare LF, so scripts saved with any line ending work. An empty script gives
                // zero lines, none of the retries run, and the result is null.
                string [] a = reqs.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                if(a.Count() - 1 == 0)
                    a = reqs.Split(new string[] { "\r" }, StringSplitOptions.RemoveEmptyEntries);

                if (a.Count() - 1 == 0)
                    a = reqs.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);


                // Each line is tested against every prefix. Order within the script matters only
                // where a branch reads an earlier value: Host needs the request line, and GO needs
                // url.
                for (int i = 0; i <= a.Count() - 1; i++)
                {
                    // The request line sets method and url, stripping the method word and the
                    // HTTP/1.1 suffix; e.g. "GET /api/x HTTP/1.1" gives url "/api/x".
                    if (a[i].StartsWith("PUT"))
                    {
                        method = "PUT";
                        url = a[i].Replace("PUT ", "");
                        url = url.Replace(" HTTP/1.1", "");
                    }

                    if (a[i].StartsWith("POST"))
                    {
                        method = "POST";
                        url = a[i].Replace("POST ", "");
                        url = url.Replace(" HTTP/1.1", "");
                    }

                    if (a[i].StartsWith("GET"))
                    {
                        method = "GET";
                        url = a[i].Replace("GET ", "");
                        url = url.Replace(" HTTP/1.1", "");
                    }

                    if (a[i].StartsWith("X-Requested-With"))
                    {
                        xreq = "1";
                    }

                    if (a[i].StartsWith("Host"))
                    {
                        host = a[i].Replace("Host: ", "");

                        if (url.StartsWith("https://" + host) == false)
                            url = "https://" + host + url;
                    }

                    if (a[i].StartsWith("postdata"))
                    {
                        // Accepts both the "postdata: " and "postdata:" forms.
                        postdata = a[i].Replace("postdata: ", "").Replace("postdata:","");
                    }

                    if (a[i].StartsWith("User-Agent"))
                    {
                        useragent = a[i].Replace("User-Agent: ", "");
                    }

                    if (a[i].StartsWith("Content-Type"))
                    {
                        contenttype = a[i].Replace("Content-Type: ", "");
                    }

                    if (a[i].StartsWith("csrf_token"))
                    {
                        string csrf_token = a[i].Replace("csrf_token: ", "");
                    }

                    if (a[i].StartsWith("Referer:"))
                    {
                        referer = a[i].Replace("Referer: ", "");
                    }

                    // The colon keeps Accept: from matching Accept-Encoding and Accept-Language,
                    // which have their own branches.
                    if (a[i].StartsWith("Accept:"))
                    {
                        accept = a[i].Replace("Accept: ", "");
                    }

                    if (a[i].StartsWith("Origin:"))
                    {
                        strOrigin = a[i].Replace("Origin: ", "");
                    }

                    if (a[i].StartsWith("Accept-Encoding:"))
                    {
                        strAE = a[i].Replace("Accept-Encoding: ", "");
                    }

                    if (a[i].StartsWith("Accept-Language:"))
                    {
                        strAL = a[i].Replace("Accept-Language: ", "");
                    }

                    if (a[i].StartsWith("Cache-Control:") )
                    {
                        strCC = a[i].Replace("Cache-Control: ", "");
                    }

                    if (a[i].StartsWith("X-NewRelic-ID:"))
                    {
                        strRelic = a[i].Replace("X-NewRelic-ID: ", "");
                    }

                    if (a[i].StartsWith("Upgrade-Insecure-Requests:"))
                    {
                        strUIR = a[i].Replace("Upgrade-Insecure-Requests: ", "");
                    }

                    if (a[i].StartsWith("Connection:"))
                    {
                        strCon = a[i].Replace("Connection: ", "");
                    }

                    // GO sends the request built so far; one fixed host prefix is rewritten to
                    // another before sending.
                    if (a[i].StartsWith("GO"))
                    {
                        url = url.Replace("https://dna.ancestry.com/", "https://dnahomeaws.ancestry.com/dna/");
                        String data3 = await DoRawHttpRequest(url, method, referer, postdata, useragent, accept, contenttype, xreq,
                            strOrigin, strAE, strAL, strCC, strUIR, strCon, strRelic, token);

                        if (returnhtml == true)
                        {
                            returndata = data3;
                            return returndata;
                        }
                        else
                        {
                            // Only url and postdata reset; method and all headers carry into the
                            // next request in the script.
                            url = String.Empty;
                            postdata = String.Empty;
                        }
                    }
                }
            }
            catch(OperationCanceledException )
            {
                // Cancellation is rethrown; every other exception is dropped and the method
                // returns whatever returndata holds.
                throw;
            }
            catch(Exception ex)
            {

            }

            return returndata;
        }

        /// <summary>
        /// .NET libraries don't reliably copy cookies, so fix our own.
        /// </summary>
        /// <param name="cookieContainer"></param>
        private void BugFix_CookieDomain(System.Net.CookieContainer cookieContainer)
        {
            System.Collections.Hashtable table = (System.Collections.Hashtable)typeof(System.Net.CookieContainer).InvokeMember("m_domainTable", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.GetField | System.Reflection.BindingFlags.Instance, null, cookieContainer, new object[] { });
            foreach (string key in new System.Collections.ArrayList(table.Keys))
            {
                string newKey = key;
                if (newKey[0] == '.')
                {
                    newKey = newKey.Remove(0, 1);
                    table[newKey] = table[key];
                }
            }
        }

        /// <summary>
        /// Sends one request with the shared cookie jar and returns the body. On failure it waits
        /// twice Sleep, then returns a status code text ("401", "403", "410", "500", "503") found
        /// in the exception message. Any other error, 429 included, returns null.
        /// </summary>
        private async Task<string> DoRawHttpRequest(string url, string method, string referer, string postdata, string useragent, string accept, string contenttype, string xreq,
            string strOrigin, string strAE, string strAL, string strCC, string strUIR, string strCon, string strRelic, CancellationToken token)
        {
            string returndata = null;

            try
            {
                HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);

                request.Method = method;
                request.AllowAutoRedirect = true;
                request.CookieContainer = cookieJar;

                request.Accept = accept;
                request.ContentType = contenttype;

                request.AutomaticDecompression = System.Net.DecompressionMethods.GZip;

                // xreq is the "0"/"1" flag DoHttpRequest sets when the script has an
                // X-Requested-With line; the value sent is always XMLHttpRequest.
                if (xreq.Equals("1"))
                    request.Headers["X-Requested-With"] = "XMLHttpRequest";

                request.Referer = referer;
                request.UserAgent = useragent;

                if (strOrigin != null)
                    request.Headers["Origin"] = strOrigin;

                if (strAL != null)
                    request.Headers["Accept-Language"] = strAL;

                if (strAE != null)
                    request.Headers["Accept-Encoding"] = strAE;

                if (strCC != null)
                    request.Headers["Cache-Control"] = strCC;

                if (strUIR != null)
                    request.Headers["Upgrade-Insecure-Requests"] = strUIR;

                // This header is skipped when its value is empty as well as null, unlike the
                // headers above.
                if (strRelic != null && strRelic != String.Empty)
                    request.Headers["X-NewRelic-ID"] = strRelic;

                // These fetch-metadata and client-hint headers are sent on every request, whatever
                // the script contains.
                request.Headers["Sec-Fetch-Site"] = "same-origin";
                request.Headers["Sec-Fetch-Mode"] = "cors";
                request.Headers["Sec-Fetch-Dest"] = "empty";

                request.Headers["sec-ch-ua"] = "\"Microsoft Edge\";v=\"119\", \"Chromium\";v=\"119\", \"Not? A_Brand\";v=\"24\", \"Microsoft Edge WebView2\";v=\"119\"";

                request.Headers["sec-ch-ua-mobile"] = "?0";
                request.Headers["sec-ch-ua-platform"] = "\"Windows\"";

                // Only POST and PUT carry a body. It is UTF-8, with ContentLength set from the
                // byte count. A null postdata makes GetBytes throw, which the outer catch turns
                // into a null result.
                if (method.ToLowerInvariant() == "post" || method.ToLowerInvariant() == "put")
                {

                    try
                    {
                        // Turning off Expect: 100-continue sends the body without first waiting
                        // for an interim response; a failure setting it is ignored.
                        request.ServicePoint.Expect100Continue = false;
                    }
                    catch
                    {
                    }

                    byte[] requestbytes = new System.Text.UTF8Encoding().GetBytes(postdata);
                    request.ContentLength = requestbytes.Length;
                    var os = await request.GetRequestStreamAsync();

                    await os.WriteAsync(requestbytes, 0, requestbytes.Length);
                    os.Close();
                }


                String html = String.Empty;
                WebResponse objResponse = await request.GetResponseAsync();

                var response = (HttpWebResponse)objResponse;

                html = await new StreamReader(response.GetResponseStream()).ReadToEndAsync();

                // Records the final URI after any automatic redirects.
                urlresponse = response.ResponseUri.ToString();
                // For one company value, response cookies are stored under a fixed site URI;
                // otherwise they are added using their own domains.
                if (this.Company != null && this.Company == "Ancestry")
                {
                    System.Uri u = new Uri("https://www.ancestry.com");
                    cookieJar.Add(u, (response as HttpWebResponse).Cookies);
                }
                else
                {
                    cookieJar.Add((response as HttpWebResponse).Cookies);
                }
                response.Close();
                returndata = html;

                // SleepCnt is compared before it decrements, so from 60 (set after a 429) the 62nd
                // success sees -1. If Sleep is then above 2000, it drops by 500 and the count
                // restarts at 40. E.g. 5000 falls to 4500, then to 4000 after 42 more successes,
                // stopping at 2000.
                if (SleepCnt-- < 0 && Sleep > 2000)
                {
                    Sleep -= 500;
                    SleepCnt = 40;
                }
            }
            catch(OperationCanceledException ocex)
            {
                throw;
            }
            catch (Exception ex)
            {
                (ex as WebException)?.Response?.Close();
                // The error response is closed first so its connection is released. The status is
                // read from the exception message text; a later check overwrites an earlier one if
                // both match.
                if(ex.Message.Contains("(401)"))
                    returndata = "401";
                if (ex.Message.Contains("(403)"))
                    returndata = "403";
                if (ex.Message.Contains("(410)"))
                    returndata = "410";
                if (ex.Message.Contains("(503)"))
                    returndata = "503";
                if (ex.Message.Contains("(500)"))
                    returndata = "500";
                // On 429, Sleep rises to at least 5000, then grows 5000 per further 429 until it
                // passes 600000, where it stops; e.g. 500 becomes 5000, then 10000. SleepCnt is
                // set to 60, so recovery starts only after a run of successes.
                if (ex.Message.Contains("(429)"))
                {
                    {
                        if (Sleep < 5000)
                            Sleep = 5000;
                        else if (Sleep > 600000)
                        { }
                        else
                            Sleep += 5000;
                    }
                    SleepCnt = 60;
                }

                // Every failure waits twice the current Sleep, e.g. 10 seconds right after a first
                // 429; cancelling during this wait throws out of the method.
                await Task.Delay(Sleep * 2, token);
            }

            return returndata;
        }


        /// <summary>
        /// Any failure yields an empty container instead of an exception, including a missing file
        /// or a type the binder rejects.
        /// </summary>
        public static CookieContainer ReadCookiesFromDisk(string file)
        {
            try
            {
                using (Stream stream = File.Open(file, FileMode.Open))
                {
                    System.Console.Out.Write("Reading cookies from disk... ");
                    BinaryFormatter formatter = new BinaryFormatter();
                    // The binder limits which type names the formatter accepts from the file.
                    formatter.Binder = new CookieSerializationBinder();
                    System.Console.Out.WriteLine("Done.");
                    return (CookieContainer)formatter.Deserialize(stream);
                }
            }
            catch (Exception e)
            {
                return new CookieContainer();
            }
        }

        /// <summary>
        /// File.Create is outside the try, so a path that can't be created throws to the caller.
        /// Serialization errors are swallowed and may leave an empty or partial file.
        /// </summary>
        public static void WriteCookiesToDisk(string file, CookieContainer cookieJar)
        {
            using (Stream stream = File.Create(file))
            {
                try
                {
                    System.Console.Out.Write("Writing cookies to disk... ");
                    BinaryFormatter formatter = new BinaryFormatter();
                    formatter.Serialize(stream, cookieJar);
                    System.Console.Out.WriteLine("Done.");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Accepts non-generic names under System.Net and System.Collections plus a few listed
        /// framework types. Returning null lets the formatter resolve the type itself, and any
        /// other name throws, which stops the read. A backtick marks a generic type name, so all
        /// generics are rejected.
        /// </summary>
        private sealed class CookieSerializationBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName != null && !typeName.Contains("`") &&
                    (typeName.StartsWith("System.Net.") || typeName.StartsWith("System.Collections.") ||
                     typeName == "System.Uri" || typeName == "System.Version" || typeName == "System.DateTime" || typeName == "System.String" ||
                     typeName == "System.Globalization.CompareInfo"))
                    return null;
                throw new SerializationException("Unexpected type in cookie file: " + typeName);
            }
        }

        private string GetValue()
        {
            char[] digits = new char[] { 'P', 'L', 'A', 'C', 'E', 'H', 'O', 'L', 'D', 'E', 'R' };
            return new string(digits);
        }

        protected void UpdateSubProgress(int subcnt, int subtot, string Status)
        {
            token.ThrowIfCancellationRequested();
        }


        /// <summary>
        /// Throws if cancelled, then builds a new snapshot, stores it as "Main" and reports it.
        /// Percent is floating point, so 25 of 200 gives 12.5, and a total of 0 gives infinity or
        /// NaN rather than an error. A null progressReport throws after PCValues is already
        /// updated.
        /// </summary>
        protected async Task UpdateProgress(
            System.Threading.CancellationToken token,
            System.IProgress<ProgressClass> progressReport,
            int cnt,
            int total,
            string Status)
        {
            // handle the cancel, if requested.
            token.ThrowIfCancellationRequested();

            // Show the progress.
            ProgressClass p = new ProgressClass();
            p.percent = (float)(100.0 * cnt / total);
            p.message = Status;
            p.cnt = cnt;
            p.tot = total;
            PCValues["Main"] = p;
            progressReport.Report(p);
            // Yielding lets the progress handler and other queued work run before the caller
            // continues.
            await Task.Yield(); // Enable real-time updating


        }
    }

    /// <summary>
    /// Plain data holder; size is text rather than a number, so its format is up to whatever fills
    /// it.
    /// </summary>
    public class KitStat
    {
        public string name
        {get; set;}
        public string size
        {get; set;}
        public string source
        { get; set; }
    }

    /// <summary>
    /// Two-factor login state; both text properties start as empty strings rather than null, so
    /// callers can read them without null checks.
    /// </summary>
    public class FtdnaTwoFactorChallenge
    {
        public bool RememberMeIsExpired { get; set; }

        public string VerificationCodeEmail { get; set;} = string.Empty;

        public string LoginChallenge { get; set;} = string.Empty;
    }
}
