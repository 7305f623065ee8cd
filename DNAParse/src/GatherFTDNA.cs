/*
 * Submits a login verification code, masks secrets in response previews for logging, counts stored
 * rows per kit, and tries one fresh login after a session expires. SubmitVerificationCode fills a
 * login template with the credentials and a nonce, adds the code fields, posts the body through
 * DoHttpRequest and reads the JSON reply into a VerifyCodeResult. On success it follows any
 * returnUrl with doRedirect switched off for that one request. TryRelogin reuses Username and
 * Password through Login and is guarded by the shared _reloginAttempted flag. GatherStats opens
 * the database before running its count queries.
 */
using CsvHelper;
using DatabaseCore;
using DGC;
using AlnoTro.Logging;
using Microsoft.CSharp;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using System;
using System.ComponentModel.Design;
using System.Threading;
using System.Threading.Tasks;


namespace DNAParse
{
    public partial class GatherFTDNA : GatherBase
    {

        private async Task<VerifyCodeResult> SubmitVerificationCode(string username, string password, string code, string nonce, CancellationToken token)
        {

            // The password is JSON-escaped, backslashes first and then quotes, so it can sit
            // inside a quoted value. The same nonce fills both the VNONCE and VSTATE placeholders.
            string login = (FTDNAResource.LoginNonce).Replace("LOGINUSER", username).Replace("LOGINPASS", password.Replace("\\", "\\\\").Replace("\"", "\\\"")).Replace("VNONCE", nonce).Replace("VSTATE", nonce);
            string jsonCode = code.Replace("\\", "\\\\").Replace("\"", "\\\"");
            // The verification fields are spliced in right after the rememberMe entry. If the
            // template lacks that exact text, the body goes out with no code in it.
            string Reqbody = login.Replace("\"rememberMe\":false,", "\"rememberMe\":false," + "\"isVerifyingCode\":true," + "\"verificationCode\":\"" + jsonCode + "\"," + "\"isVerifyingRecoveryEmail\":false,");
            string html = await DoHttpRequest(Reqbody, true, token);
            var result = new VerifyCodeResult { RawBody = html ?? string.Empty };
            // An empty or whitespace reply returns a result with Success false and RawBody set.
            if (string.IsNullOrWhiteSpace(html)) return result;
            try
            {
                dynamic resp = JsonConvert.DeserializeObject(html);
                if (resp == null) return result;
                bool hasMessage = resp.errorMessage != null;
                result.LockedOut = resp.lockedOut != null && (bool)resp.lockedOut;
                result.WrongAttempts = (resp.wrongVerificationCodeAttempts != null) ? (int)resp.wrongVerificationCodeAttempts : 0;
                string msg = hasMessage ? (string)resp.errorMessage : null;
                // Only an error message containing "Wrong code", in any case, sets WrongCode. Any
                // other non-empty message still blocks success.
                result.WrongCode = !string.IsNullOrEmpty(msg) && msg.IndexOf("Wrong code", StringComparison.OrdinalIgnoreCase) >= 0;

                if (!result.LockedOut && !result.WrongCode && string.IsNullOrEmpty(msg))
                {
                    result.Success = true;
                    if (resp.returnUrl != null)
                    {
                        try {
                            // doRedirect is cleared for the returnUrl fetch and restored in
                            // finally, so it is true again even if the request fails. Failures
                            // other than cancellation are ignored, and Success stays true.
                            doRedirect = false;
                            string ogurl = "https://www.familytreedna.com";
                            await DGC.DGHelper.GetHttp(ogurl + (string)resp.returnUrl, HttpMethod.Get, token);
                        }catch(OperationCanceledException) { throw; } catch { }
                        finally
                        {
                            doRedirect = true;
                        }
                    }
                }
            }
            catch (OperationCanceledException) { throw; } catch (JsonException) { }
            // A reply that is not valid JSON is returned with only RawBody filled.
            return result;
        }


        /// <summary>
        /// Masks the password and verificationCode values, then cuts the text to maxLen. For
        /// example, a 600-character body yields its first 500 characters plus "...(truncated)". A
        /// null or empty body gives "(empty)".
        /// </summary>
        private static string SanitizeBodyPreview(string body, int maxLen = 500)
        {
            if (string.IsNullOrEmpty(body)) return "(empty)";
            // Strip anything that looks like a password value in JSON
            string safe = System.Text.RegularExpressions.Regex.Replace(body,
                "\"password\"\\s*:\\s*\"(?:[^\"\\\\]|\\\\.)*\"", "\"password\":\"***\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            safe = System.Text.RegularExpressions.Regex.Replace(safe,
                "\"verificationCode\"\\s*:\\s*\"[^\"]*\"", "\"verificationCode\":\"***\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return safe.Length > maxLen ? safe.Substring(0, maxLen) + "...(truncated)" : safe;
        }

        public async Task<System.Collections.Generic.List<KitStat>> GatherStats(string guid)
        {
            // The database is started before any query. Each count is keyed by the kit guid and
            // returned as text.
            await dbman.StartDB();
            var stats = new System.Collections.Generic.List<KitStat>();
            stats.Add(new KitStat { name = "Matches", size = (await dbman.ExecuteScalar("select count(*) from FTDNA_Matches2 where eKit1 = ?", guid)).ToString(), source = Company });
            stats.Add(new KitStat { name = "ICW", size = (await dbman.ExecuteScalar("select count(*) from FTDNA_ICW2 where eKitKit = ?", guid)).ToString(), source = Company });
            stats.Add(new KitStat { name = "Chromosome", size = (await dbman.ExecuteScalar("select count(*) from FTDNA_Chromo2 where eKit1 = ?", guid)).ToString(), source = Company });
            // Counts the DGTree rows whose matchID is any eKit2 matched to this kit.
            stats.Add(new KitStat { name = "Tree", size = (await dbman.ExecuteScalar("select count(*) from DGTree where matchID in (select eKit2 from FTDNA_Matches2 where eKit1 = ?)", guid)).ToString(), source = Company });
            return stats;
        }
        public async Task GatherProfiles()
        {

        }

        private async Task<bool> TryRelogin(CancellationToken token)
        {
            // Only the first call can log in again; later calls return false while
            // _reloginAttempted stays set.
            if (_reloginAttempted) return false;
            _reloginAttempted = true;
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.FtdnaGatherer, "Session expired — attempting re-login", "TryRelogin");
            try
            {
                bool ok = await Login(Username, Password, token, false);
                if (ok)
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.FtdnaGatherer, "Re-login successful — resuming gather", "TryRelogin");
                    return true;
                }
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.FtdnaGatherer, "Re-login failed — credentials may be invalid", "TryRelogin");
                return false;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation propagates to the caller. Any other exception is logged and
                // reported as a failed re-login.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.FtdnaGatherer, "Re-login threw an exception", "TryRelogin");
                return false;
            }
        }
    }
}
