using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AlnoTro.Logging;
using DatabaseCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DNAParse
{
    /// <summary>
    /// FamilyTreeDNA gatherer over plain HTTP: signs in with the kit number and password (and the
    /// code the site e-mails when it asks for one), then reads the kit's matches and, per match,
    /// the segments, the shared matches and the linked trees.
    /// </summary>
    public partial class GatherFTDNA : GatherBase
    {
        public override string Company { get; set; } = "FTDNA";

        /// <summary>The kit number and password of the last sign-in; TryRelogin signs in again with them.</summary>
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>The signed-in kit's encrypted kit number, the id its matches are stored under.</summary>
        public string eKit { get; set; } = string.Empty;

        /// <summary>Segments smaller than this many cM are not stored.</summary>
        public decimal ChromoCm { get; set; }

        /// <summary>
        /// Asks the user for the code FamilyTreeDNA e-mailed; set by the page before Login. A null
        /// or empty answer cancels the sign-in.
        /// </summary>
        public Func<FtdnaTwoFactorChallenge, CancellationToken, Task<string>> TwoFactorPromptAsync { get; set; }

        /// <summary>The sign-in's bearer token, sent to the tree service.</summary>
        protected string Bearer = string.Empty;

        /// <summary>Whether requests follow redirects; off while the sign-in's return address is read.</summary>
        protected bool doRedirect = true;

        /// <summary>The sign-in form's anti-forgery token, sent with every request once known.</summary>
        protected string strRVT;

        /// <summary>Set once a gather run has signed in again, so it does so at most once.</summary>
        private bool _reloginAttempted;

        // Unbroken runs of "404" and "{}" segment replies; five in a row mean the kit is locked.
        private int _chromoConsecutive404;
        private int _chromoConsecutiveEmpty;

        /// <summary>The tree people visited while one match's tree is read.</summary>
        protected List<string> personList = new List<string>();

        /// <summary>Set when the tree service refused the session; later trees are skipped.</summary>
        protected bool treeProblem;

        public GatherFTDNA(string exportDir, string dbName, string token) : base(exportDir, dbName, token)
        {
        }

        /// <summary>
        /// Signs in, asking for the e-mailed code through TwoFactorPromptAsync when the site wants
        /// one, then reads the kit: eKit, the profile in pil and the DNA_Kits row. Returns false
        /// with ErrorMsg set when any step fails; only cancellation throws.
        /// </summary>
        public async Task<bool> Login(string username, string password, CancellationToken token, bool rememberMe)
        {
            this.token = token;
            Username = username;
            Password = password;
            ErrorMsg = string.Empty;
            try
            {
                await dbman.StartDB();

                // The sign-in page sets the session cookies and carries the form's anti-forgery
                // token; a site that cannot be reached gives an empty reply or a bare status code.
                string page = await DoHttpRequest(FTDNAResource.LoginPage, true, token);
                if (string.IsNullOrEmpty(page) || MyHeritageTreePage.IsStatusOnly(page))
                {
                    ErrorMsg = "FamilyTreeDNA could not be reached. Please check your connection and retry.";
                    return false;
                }
                try { strRVT = ExtractFormData("__RequestVerificationToken", page); }
                catch { strRVT = null; }

                // The client picks the nonce; the same value fills the state and is sent again with
                // the e-mailed code.
                string nonce = Guid.NewGuid().ToString("N");
                string body = FTDNAResource.LoginNonce.Replace("LOGINUSER", username).Replace("LOGINPASS", password.Replace("\\", "\\\\").Replace("\"", "\\\"")).Replace("VNONCE", nonce).Replace("VSTATE", nonce);
                if (rememberMe) body = body.Replace("\"rememberMe\":false", "\"rememberMe\":true");
                string reply = await DoHttpRequest(body, true, token);
                JObject resp = ParseObject(reply);
                if (resp == null)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.FtdnaGatherer, "Sign-in reply is not JSON: " + SanitizeBodyPreview(reply), "Login");
                    ErrorMsg = "FamilyTreeDNA did not accept the sign-in. Please retry later.";
                    return false;
                }

                string codeEmail = (string)resp["verificationCodeEmail"];
                if (!string.IsNullOrEmpty(codeEmail))
                {
                    if (!await SignInWithCode(resp, username, password, nonce, token)) return false;
                }
                else
                {
                    string msg = (string)resp["errorMessage"];
                    if ((bool?)resp["lockedOut"] == true)
                    {
                        ErrorMsg = "FamilyTreeDNA has locked this sign-in. Please wait and retry later.";
                        return false;
                    }
                    if (!string.IsNullOrEmpty(msg))
                    {
                        ErrorMsg = msg;
                        return false;
                    }
                    string returnUrl = (string)resp["returnUrl"];
                    if (!string.IsNullOrEmpty(returnUrl))
                    {
                        // As after a verified code: the return address finishes the sign-in, and a
                        // failure to read it does not undo it.
                        try
                        {
                            doRedirect = false;
                            await DGC.DGHelper.GetHttp("https://www.familytreedna.com" + returnUrl, System.Net.Http.HttpMethod.Get, token);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch { }
                        finally
                        {
                            doRedirect = true;
                        }
                    }
                }

                return await ReadSignedInKit(username, token);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.FtdnaGatherer, "Sign-in failed — " + ex.Message, "Login");
                ErrorMsg = "Problem signing in to FamilyTreeDNA. Please retry later.";
                return false;
            }
        }

        /// <summary>
        /// The site e-mailed a code: asks for it until it is accepted, the user gives none, the
        /// site locks the sign-in or refuses it for another reason.
        /// </summary>
        private async Task<bool> SignInWithCode(JObject resp, string username, string password, string nonce, CancellationToken token)
        {
            var challenge = new FtdnaTwoFactorChallenge
            {
                RememberMeIsExpired = (bool?)resp["rememberMeIsExpired"] ?? false,
                VerificationCodeEmail = (string)resp["verificationCodeEmail"],
                LoginChallenge = (string)resp["loginChallenge"] ?? string.Empty
            };
            if (TwoFactorPromptAsync == null)
            {
                ErrorMsg = "FamilyTreeDNA sent a verification code to " + challenge.VerificationCodeEmail + ", but no code can be asked for here.";
                return false;
            }
            while (true)
            {
                string code = await TwoFactorPromptAsync(challenge, token);
                if (string.IsNullOrWhiteSpace(code))
                {
                    ErrorMsg = "Sign-in cancelled: no verification code was entered.";
                    return false;
                }
                VerifyCodeResult result = await SubmitVerificationCode(username, password, code.Trim(), nonce, token);
                if (result.Success) return true;
                if (result.LockedOut)
                {
                    ErrorMsg = "FamilyTreeDNA has locked this sign-in after " + result.WrongAttempts + " wrong codes. Please wait and retry later.";
                    return false;
                }
                if (!result.WrongCode)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.FtdnaGatherer, "Verification refused: " + SanitizeBodyPreview(result.RawBody), "Login");
                    ErrorMsg = "FamilyTreeDNA did not accept the verification code. Please retry later.";
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads the signed-in kit and the tree service's bearer token, and records the kit as the
        /// one profile of this account.
        /// </summary>
        private async Task<bool> ReadSignedInKit(string username, CancellationToken token)
        {
            JObject kit = ParseObject(await DoHttpRequest(FTDNAResource.Header, true, token));
            string ekit = (string)kit?["eKit"];
            if (string.IsNullOrEmpty(ekit))
            {
                ErrorMsg = "Signed in, but FamilyTreeDNA did not name the kit. Please retry later.";
                return false;
            }
            eKit = ekit;
            string name = (string)kit["name"];
            if (string.IsNullOrEmpty(name)) name = username;

            // Without a token the tree service refuses the requests and tree gathering stops.
            Bearer = (string)ParseObject(await DoHttpRequest(FTDNAResource.TreeToken, true, token))?["accessToken"] ?? string.Empty;

            pil.Clear();
            pil.Add(new ProfileItem { name = name, guid = eKit, source = Company });
            await dbman.Add_DNAKit(new DNA_Kits { company = Company, guid = eKit, id2 = (string)kit["kitNumber"] ?? username, id3 = eKit, name = name });
            return true;
        }

        /// <summary>The reply as a JSON object, or null when it is empty, a status code, or not an object.</summary>
        private static JObject ParseObject(string reply)
        {
            if (string.IsNullOrWhiteSpace(reply)) return null;
            try { return JsonConvert.DeserializeObject(reply) as JObject; }
            catch (JsonException) { return null; }
        }

        // ---- MyHeritage pedigree trees linked from FTDNA matches ----------------------------------

        private const string MhUserAgent = "User-Agent: Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36";

        /// <summary>The request for a match's public pedigree-tree page.</summary>
        private static string BuildMyHeritagePageRequest(string mhUrl)
        {
            return "GET " + mhUrl + " HTTP/1.1\r\n"
                + "Accept: text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8\r\n"
                + MhUserAgent + "\r\n"
                + "GO";
        }

        /// <summary>
        /// The request for the tree's JSON, sent as the page's own script sends it: from the page,
        /// with the page's token already in <paramref name="apiUrl"/>.
        /// </summary>
        private static string BuildMyHeritageApiRequest(string apiUrl, string mhUrl, string csrfToken)
        {
            return "GET " + apiUrl + " HTTP/1.1\r\n"
                + "Accept: application/json, text/javascript, */*; q=0.01\r\n"
                + "Referer: " + mhUrl + "\r\n"
                + "X-Requested-With: XMLHttpRequest\r\n"
                + MhUserAgent + "\r\n"
                + "GO";
        }

        // https://www.myheritage.com/pedigree-tree-{siteId}-{rootPersonId}/{treeName}
        private static readonly Regex MhTreeUrl = new Regex(@"pedigree-tree-(?<site>\d+)-(?<root>\d+)/(?<name>[^/?#]+)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>The family site id of a pedigree-tree address, or null.</summary>
        private static string ExtractMhTreeId(string mhUrl)
        {
            var m = MhTreeUrl.Match(mhUrl ?? string.Empty);
            return m.Success ? m.Groups["site"].Value : null;
        }

        /// <summary>The tree's name part of a pedigree-tree address (the last path segment), or null.</summary>
        private static string ExtractMhTreeName(string mhUrl)
        {
            var m = MhTreeUrl.Match(mhUrl ?? string.Empty);
            return m.Success ? m.Groups["name"].Value : null;
        }

        // "rootPersonId":"individual-123-1500001" as the page embeds it in its state or a script.
        private static readonly Regex RootPersonId = new Regex(@"rootPersonId\\?[""']?\s*[:=]\s*\\?[""']?(?<v>[A-Za-z0-9\-]+)",
            RegexOptions.CultureInvariant);

        /// <summary>The tree's root person as the page names it, or null when the page has none.</summary>
        private static string ExtractRootPersonId(string html)
        {
            var m = RootPersonId.Match(html ?? string.Empty);
            return m.Success ? m.Groups["v"].Value : null;
        }
    }
}
