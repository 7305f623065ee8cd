/*
 * Sends a kit's stored match, in-common-with and chromosome rows to a remote service in pages of
 * 200 within one upload session, and replays scripted HTTP requests against a web site. SyncToGF
 * reads rows through dbman, sends each page through CLM3D.GFDirect, flags the sent rows in the
 * database and reports progress per page. DoHttpRequest parses a text script of request lines and
 * header lines and, at each GO line, passes the values collected so far to DoRawHttpRequest, which
 * sends the request through the shared cookie jar. The doBearer field links the two: the parser
 * sets it and the raw request reads it. DecodeFromUtf8 and ExtractFormData work on strings alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DatabaseCore;
using CLM3D = ElvoNo.CLM3D;
namespace DNAParse;
    public partial class GatherFTDNA : GatherBase
{
    /// <summary>
    /// Reset to false at the start of each DoHttpRequest script and set to true by an Authorization
    /// line, so every GO request after that line in the same script carries the bearer token and
    /// the extra browser headers.
    /// </summary>
    private bool doBearer = false;
    #region privates

    /// <summary>
    /// The call order matters: BeginSynctoGF opens an upload session and returns the UserUploadID
    /// that every page and EndSynctoGF must use. If cancellation or a failed call throws partway,
    /// the exception leaves the method and EndSynctoGF is not called for that session.
    /// </summary>
    public async Task SyncToGF(string guid, string GFToken, CancellationToken token, IProgress<ProgressClass> progressReport, decimal mincM, decimal maxcM, bool includeICW, bool includeChromo)
    {
        await dbman.StartDB();
        string FTDNAKit = await dbman.GetFTDNAeKitForGuid(guid);
        string UserUploadID = await CLM3D.GFDirect.BeginSynctoGF(GFToken, "AlnoTro FTDNA", FTDNAKit);
        List<DatabaseCore.FTDNA_Matches> matches;
        matches = await dbman.GetFTDNAMatchDataForGuid(guid);
        // Float division, then rounding up. For example, 450 matches give 450/200 = 2.25, so 3
        // pages of 200, 200 and 50 rows. 0 matches give 0 pages, and the loop is skipped.
        int chunks = (int)Math.Ceiling(((float)matches.Count) / 200);
        int i = 0;
        ProgressClass pc;
        while (i < chunks)
        {
            token.ThrowIfCancellationRequested();
            // The percent is computed before the page is sent. With 3 pages it reports 0, 33.3 and
            // 66.7, and 100 appears only in the final report after EndSynctoGF.
            pc = new ProgressClass { percent = ((float)i / (float)chunks) * 100, message = " match pages ", cnt = i + 1, tot = chunks };
            List<object> p = new List<object>();
            // The bound check lets the last page be shorter than 200. For page 2 of 450 rows, j
            // runs over indexes 400 to 599 but only adds 400 to 449.
            for (int j = 0; j < 200; j++)
            {
                if (i * 200 + j < matches.Count)
                {
                    p.Add(matches[i * 200 + j]);
                }
            }
            var ein = await CLM3D.GFDirect.SyncToGF(GFToken, UserUploadID, p);
            // Rows are flagged only after SyncToGF has returned for their page, with one database
            // call per row. If a send throws, the rows of that page stay unflagged, while rows of
            // earlier pages stay flagged.
            for (int j = 0; j < 200; j++)
            {
                if (i * 200 + j < matches.Count)
                {
                    await dbman.FTDNAMatchGF_Sync(matches[i * 200 + j].Id);
                }
            }
            progressReport.Report(pc);
            i++;
        }
        // The ICW and chromosome sections repeat the same paging under the same UserUploadID. Each
        // recomputes chunks from its own row count, and its progress numbering restarts at page 1.
        if (includeICW)
        {
            List<DatabaseCore.FTDNA_ICW> icw;
            icw = await dbman.GetFTDNAICWDataForGuid(guid);
            chunks = (int)Math.Ceiling(((float)icw.Count) / 200);
            i = 0;
            while (i < chunks)
            {
                token.ThrowIfCancellationRequested();
                pc = new ProgressClass { percent = ((float)i / (float)chunks) * 100, message = " ICW pages ", cnt = i + 1, tot = chunks };
                List<object> p = new List<object>();
                for (int j = 0; j < 200; j++)
                {
                    if (i * 200 + j < icw.Count)
                    {
                        p.Add(icw[i * 200 + j]);
                    }
                }
                var ein = await CLM3D.GFDirect.SyncToGF(GFToken, UserUploadID, p);
                for (int j = 0; j < 200; j++)
                {
                    if (i * 200 + j < icw.Count)
                    {
                        await dbman.FTDNAICWGF_Sync(icw[i * 200 + j].Id);
                    }
                }
                progressReport.Report(pc);
                i++;
            }
        }
        if (includeChromo)
        {
            List<DatabaseCore.FTDNA_Chromo2> chromo;
            chromo = await dbman.GetFTDNAChromoDataForGuid(guid);
            chunks = (int)Math.Ceiling(((float)chromo.Count) / 200);
            i = 0;
            while (i < chunks)
            {
                token.ThrowIfCancellationRequested();
                pc = new ProgressClass { percent = ((float)i / (float)chunks) * 100, message = " chromo pages ", cnt = i + 1, tot = chunks };
                List<object> p = new List<object>();
                for (int j = 0; j < 200; j++)
                {
                    if (i * 200 + j < chromo.Count)
                    {
                        p.Add(chromo[i * 200 + j]);
                    }
                }
                var ein = await CLM3D.GFDirect.SyncToGF(GFToken, UserUploadID, p);
                for (int j = 0; j < 200; j++)
                {
                    if (i * 200 + j < chromo.Count)
                    {
                        await dbman.FTDNAChromoGF_Sync(chromo[i * 200 + j].Id);
                    }
                }
                progressReport.Report(pc);
                i++;
            }
        }
        // Closes the session only after every requested section has been sent.
        var ein2 = await CLM3D.GFDirect.EndSynctoGF(GFToken, UserUploadID);
        pc = new ProgressClass { percent = 100, message = " sync complete ", cnt = 1, tot = 1 };
        progressReport.Report(pc);

    }
    private async Task FinishProgress(IProgress<ProgressClass> progressReport, string Status)
    {
        await Task.CompletedTask;
    }



    /// <summary>
    /// Finds the first occurrence of val in s, then the first value=" after it, and returns the
    /// text up to the next quote. For example, s = name="kit" value="123" with val = kit returns
    /// 123. If val is absent, startpos is -1 and IndexOf throws ArgumentOutOfRangeException.
    /// </summary>
    private string ExtractFormData(string val, string s)
    {
        string jsonval = val;
        string SearchText = "value=\"";
        int startpos = s.IndexOf(jsonval);
        int pos1 = s.IndexOf(SearchText, startpos) + SearchText.Length;
        int pos2 = s.IndexOf("\"", pos1);
        return s.Substring(pos1, pos2 - pos1);
    }



    /// <summary>
    /// The script holds one item per line: a request line, header lines, an optional postdata line
    /// and GO lines. Values build up across lines, and each GO sends a request with the current
    /// values. The method returns the response of the first GO when returnhtml is true. Otherwise
    /// it runs every GO and returns null, because res is set only on the returnhtml path.
    /// </summary>
    protected async override Task<string> DoHttpRequest(string reqs, bool returnhtml, CancellationToken token)
    {
        string res = null;
        string accept = null;
        string contenttype = null;
        string postdata = null;
        string url = null;
        string method = null;
        string referer = null;
        string xreq2 = "0";
        string useragent = null;
        string strAE = null;
        string strAL = null;
        string strCC = null;
        string strUIR = null;
        string strOrigin = null;
        string strCon = null;
        doBearer = false;
        {
            try
            {
                // The line separator is tried as CRLF, then CR, then LF. Each fallback runs only
                // when the previous split produced exactly one line. An empty script gives zero
                // lines, no fallback and no loop, so null is returned.
                string[] reqparts = reqs.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                int i = reqparts.Count() - 1;
                if (i == 0)
                    reqparts = reqs.Split(new string[] { "\r" }, StringSplitOptions.RemoveEmptyEntries);
                i = reqparts.Count() - 1;
                if (i == 0)
                    reqparts = reqs.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                int last = reqparts.Count() - 1;
                i = 0;
                while (i <= last)
                {
                    token.ThrowIfCancellationRequested();
                    if (reqparts[i].StartsWith("POST"))
                    {
                        method = "POST";
                        // The request line "POST /path HTTP/1.1" becomes the bare URL. Replace
                        // removes every occurrence of "POST ", not only the leading one.
                        url = reqparts[i].Replace("POST ", "");
                        url = url.Replace(" HTTP/1.1", "");
                    }
                    if (reqparts[i].StartsWith("GET"))
                    {
                        method = "GET";
                        url = reqparts[i].Replace("GET ", "");
                        url = url.Replace(" HTTP/1.1", "");
                    }
                    if (reqparts[i].StartsWith("X-Requested-With"))
                    {
                        xreq2 = "1";
                    }
                    if (reqparts[i].StartsWith("postdata"))
                    {
                        postdata = reqparts[i].Replace("postdata: ", "");
                    }
                    if (reqparts[i].StartsWith("User-Agent"))
                    {
                        useragent = reqparts[i].Replace("User-Agent: ", "");
                    }
                    if (reqparts[i].StartsWith("Content-Type"))
                    {
                        contenttype = reqparts[i].Replace("Content-Type: ", "");
                    }
                    // The colons in the "Referer:" and "Accept:" prefixes keep "Accept-Encoding:"
                    // and "Accept-Language:" lines from also overwriting accept.
                    if (reqparts[i].StartsWith("Referer:"))
                    {
                        referer = reqparts[i].Replace("Referer: ", "");
                    }
                    if (reqparts[i].StartsWith("Accept:"))
                    {
                        accept = reqparts[i].Replace("Accept: ", "");
                    }
                    if (reqparts[i].StartsWith("Origin:"))
                    {
                        strOrigin = reqparts[i].Replace("Origin: ", "");
                    }
                    if (reqparts[i].StartsWith("Accept-Encoding:"))
                    {
                        strAE = reqparts[i].Replace("Accept-Encoding: ", "");
                    }
                    if (reqparts[i].StartsWith("Accept-Language:"))
                    {
                        strAL = reqparts[i].Replace("Accept-Language: ", "");
                    }
                    if (reqparts[i].StartsWith("Cache-Control:"))
                    {
                        strCC = reqparts[i].Replace("Cache-Control: ", "");
                    }
                    if (reqparts[i].StartsWith("Upgrade-Insecure-Requests:"))
                    {
                        strUIR = reqparts[i].Replace("Upgrade-Insecure-Requests: ", "");
                    }
                    if (reqparts[i].StartsWith("Connection:"))
                    {
                        strCon = reqparts[i].Replace("Connection: ", "");
                    }
                    // Only the presence of the header is recorded. Its value in the script is not
                    // used, and the token sent comes from Bearer.
                    if (reqparts[i].StartsWith("Authorization"))
                    {
                        doBearer = true;
                    }

                    if (reqparts[i].StartsWith("GO"))
                    {
                        string h = await DoRawHttpRequest(url, method, referer, postdata, useragent, accept, contenttype, xreq2, strOrigin, strAE, strAL, strCC, strUIR, strCon);
                        // Clearing url and postdata keeps a later GO from resending the same body.
                        // All other collected headers, and doBearer, carry over to the next
                        // request.
                        if (!returnhtml)
                        {
                            url = string.Empty;
                            postdata = string.Empty;
                        }
                        else
                        {
                            res = h;
                            return res;
                        }
                    }
                    i++;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }
        return res;
    }

    /// <summary>
    /// Do the actual HTTP request
    /// </summary>
    /// <param name="url"></param>
    /// <param name="method"></param>
    /// <param name="referer"></param>
    /// <param name="postdata"></param>
    /// <param name="useragent"></param>
    /// <param name="accept"></param>
    /// <param name="contenttype"></param>
    /// <param name="xreq"></param>
    /// <returns></returns>
    private async Task<string> DoRawHttpRequest(string url, string method, string referer, string postdata, string useragent, string accept, string contenttype, string xreq, string strOrigin, string strAE, string strAL, string strCC, string strUIR, string strCon)
    {
        // Returns "302", "403", "401" or "404" when a WebException message contains that code.
        // Otherwise it returns the response body, an empty string after any other WebException, or
        // the message of any other exception. Cookies set by a successful response are merged into
        // cookieJar, so later requests in the same script send them.
        string result = null;
        string res = string.Empty;
        bool com401 = false;
        token.ThrowIfCancellationRequested();
        while (true)
        {
            try
            {
                token.ThrowIfCancellationRequested();

                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                httpWebRequest.Method = method;
                // Redirect handling, the cookie jar, strRVT, Bearer and token are instance members
                // shared by every request this object makes.
                httpWebRequest.AllowAutoRedirect = doRedirect;
                // Both the connection wait and each stream read or write are limited to 30
                // seconds.
                httpWebRequest.Timeout = 30000;
                httpWebRequest.ReadWriteTimeout = 30000;
                httpWebRequest.CookieContainer = cookieJar;
                httpWebRequest.Accept = accept;
                httpWebRequest.ContentType = contenttype;
                httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip;
                // The parser sets xreq to "1" when the script had any X-Requested-With line.
                // Whatever value that line had, the header is always sent as XMLHttpRequest.
                if (xreq != null && xreq == "1")
                    httpWebRequest.Headers["X-Requested-With"] = "XMLHttpRequest";
                if (strRVT != null)
                    httpWebRequest.Headers["__RequestVerificationToken"] = strRVT;
                httpWebRequest.Referer = referer;
                httpWebRequest.UserAgent = useragent;
                if (strOrigin != null)
                {
                    httpWebRequest.Headers["Origin"] = strOrigin;
                }
                if (strAL != null)
                {
                    httpWebRequest.Headers["Accept-Language"] = strAL;
                }
                if (strAE != null)
                {
                    httpWebRequest.Headers["Accept-Encoding"] = strAE;
                }
                if (strCC != null)
                {
                    httpWebRequest.Headers["Cache-Control"] = strCC;
                }
                if (strUIR != null)
                {
                    httpWebRequest.Headers["Upgrade-Insecure-Requests"] = strUIR;
                }
                // KeepAlive is forced on only for values starting with "Keep-Alive". Any other
                // Connection value leaves the HttpWebRequest default.
                if (strCon != null && strCon.StartsWith("Keep-Alive"))
                {
                    httpWebRequest.KeepAlive = true;
                }

                if (this.doBearer)
                {
                    httpWebRequest.Headers[System.Net.HttpRequestHeader.Authorization] = "Bearer " + Bearer;
                    httpWebRequest.Headers["Sec-Fetch-Site"] = "same-origin";
                    httpWebRequest.Headers["Sec-Fetch-Mode"] = "cors";
                    httpWebRequest.Headers["Sec-Fetch-Dest"] = "empty";
                    httpWebRequest.Headers["DNT"] = "1";
                    httpWebRequest.Headers["sec-ch-ua"] = " \" Not;A Brand\";v=\"99\", \"Google Chrome\";v=\"91\", \"Chromium\";v=\"91\"";
                    httpWebRequest.Headers["sec-ch-ua-mobile"] = "?0";
                }

                // Only POST and PUT send a body. A null postdata becomes an empty body with
                // ContentLength 0, and the text is sent as UTF-8 bytes.
                if (method.ToLowerInvariant() == "post" || method.ToLowerInvariant() == "put")
                {
                    if (postdata == null)
                        postdata = string.Empty;
                    var postBytes = new UTF8Encoding().GetBytes(postdata);
                    httpWebRequest.ContentLength = postBytes.Length;
                    var requestStream = await httpWebRequest.GetRequestStreamAsync();
                    await requestStream.WriteAsync(postBytes, 0, postBytes.Length);
                    requestStream.Close();
                    postBytes = null;
                    requestStream = null;
                }

                res = string.Empty;
                HttpWebResponse httpResponse = null;
                try
                {
                    var task = await httpWebRequest.GetResponseAsync();
                    httpResponse = (HttpWebResponse)task;

                    // The body is always decoded as UTF-8, whatever charset the response declares.
                    var sr = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8);
                    res = await sr.ReadToEndAsync();
                }
                catch (OperationCanceledException) { throw; }
                catch (WebException e)
                {
                    e.Response?.Close();
                    if (e.Message.Contains("302"))
                    {
                        result = "302";
                        break;
                    }
                    if (e.Message.Contains("403"))
                    {
                        try { httpResponse.Close(); } catch { }
                        result = "403";
                        break;
                    }
                    if (e.Message.Contains("401"))
                    {
                        try { httpResponse.Close(); } catch { }
                        com401 = true;
                        result = "401";
                        break;
                    }
                    if (e.Message.Contains("404"))
                    {
                        try { httpResponse.Close(); } catch { }
                        com401 = true;
                        result = "404";
                        break;
                    }
                }
                catch (Exception ex)
                {
                    AlnoTro.Logging.AppInsightsLogger.LogError(ex, AlnoTro.Logging.AppInsightsLogger.ServiceArea.Network, "HTTP error — " + ex.Message, "DoRawHttpRequest");
                    throw;
                }
                // After an unmatched WebException, httpResponse is still null. The resulting
                // exception is swallowed here, so the empty res is returned.
                try
                {
                    cookieJar.Add(httpResponse.Cookies);
                    httpResponse.Close();
                }
                catch { }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception wex)
            {
                if (!com401)
                {
                    try
                    {
                        res = wex.Message;
                    }
                    catch { }
                }
            }
            // Every path that sets com401 breaks out of the loop before reaching this check. So
            // here com401 is false, and the loop ends with result taken from res.
            if (com401)
            {
                com401 = false;
            }
            else
            {
                result = res;
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Reinterprets each character as a byte and decodes the bytes as UTF-8.
    /// </summary>
    public string DecodeFromUtf8(string utf8String)
    {
        // Each character is cast to a byte, which keeps only its low 8 bits, and the bytes are
        // then decoded as UTF-8. For example, the two characters U+00C3 U+00A9 become bytes C3 A9,
        // which decode to "é". Characters above U+00FF lose their high bits.
        byte[] array = new byte[utf8String.Length];
        for (int i = 0; i < utf8String.Length; i++)
        {
            {
                byte b = (byte)utf8String[i];
                array[i] = b;
            }
        }
        return Encoding.UTF8.GetString(array, 0, array.Length);
    }

    /// <summary>
    /// Copies the characters of the literal into a new string, so the result is equal to the
    /// literal but is a separate instance.
    /// </summary>
    private string GetValue()
    {
        char[] array = "VALUE_PLACEHOLDER".ToCharArray();
        return new string(array);
    }

    #endregion
}
