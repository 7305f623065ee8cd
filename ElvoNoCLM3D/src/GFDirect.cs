/*
 * Wraps calls to a kit portal web service, each of which sends a token and call-specific fields as
 * one JSON POST and hands back the parsed reply. Every public method builds an ExpandoObject and
 * passes it to PostAsJsonAsync. They catch every exception, and all but AnonNames then return
 * null. List arguments are serialized to a JSON string first and sent as a string field inside the
 * outer JSON. UploadType and KitIdentifier go to Begin; the upload id is sent to Insert and End.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ElvoNo.CLM3D
{
    public static class GFDirect
    {
        public static async Task<object> MatchTags(string Token, string KitIdentifier, List<string> MatchKeys = null)
        {

            try 
            {
                var client = new HttpClient();
                dynamic input = new ExpandoObject();
                input.Token = Token;
                input.KitIdentifier = KitIdentifier;
                // The key list is added only when it is non-empty, so a null or empty list leaves
                // the field out of the request. For ["A","B"] the field holds the string
                // "[\"A\",\"B\"]", not a JSON array.
                if (MatchKeys != null && MatchKeys.Count > 0) input.MatchKitIdentifierList = JsonConvert.SerializeObject(MatchKeys);
                return await GFDirect.PostAsJsonAsync("https://kit-portal.example/Kit/TagInfo", input);
            }
            catch { }
            return null;
        }

        public static async Task<object> MyTags(string Token)
        {

            try 
            {
                var client = new HttpClient();
                dynamic input = new ExpandoObject();
                input.Token = Token;
                return await GFDirect.PostAsJsonAsync("https://kit-portal.example/UserTag/Mine", input);
            }
            catch { }
            return null;
        }

        public static async Task<Dictionary<string, string>> AnonNames(string Token, List<string> Names)
        {
            Dictionary<string, string> AnonResults = new Dictionary<string, string>();

            try
            {
                var client = new HttpClient();
                dynamic input = new ExpandoObject();
                input.Token = Token;
                // Unlike MatchKeys, Names is serialized even when it is null or empty.
                input.NameList = JsonConvert.SerializeObject(Names);
                dynamic output = await GFDirect.PostAsJsonAsync("https://kit-portal.example/Person/AnonNames", input);
                // The reply's AnonNames member is turned back into text and read as a
                // string-to-string map. If it is missing or not shaped that way, the catch keeps
                // the empty dictionary created above.
                AnonResults = JsonConvert.DeserializeObject<Dictionary<string, string>>(output.AnonNames.ToString());
            }
            catch { }
            return AnonResults;
        }

        public static async Task<string> BeginSynctoGF(string Token, string UploadType, string guid)
        {
            try
            {
                var client = new HttpClient();
                dynamic input = new ExpandoObject();
                input.Token = Token;
                input.UploadType = UploadType;
                input.KitIdentifier = guid;
                // Because input is dynamic, this call is bound at runtime and its object result is
                // converted to string on assignment. Any exception along the way, including from
                // that conversion, ends in null.
                string output = await GFDirect.PostAsJsonAsync("https://kit-portal.example/UserUpload/Begin", input);
                return output;
            } 
            catch { }
            return null;
        }

        public static async Task<string> EndSynctoGF(string Token, string UserUploadID)
        {
            try
            {
                var client = new HttpClient();
                dynamic input = new ExpandoObject();
                input.Token = Token;
                input.UserUploadID = UserUploadID;
                string output = await GFDirect.PostAsJsonAsync("https://kit-portal.example/UserUpload/End", input);
                return output;
            }
            catch { }
            return null;
        }

        public static async Task<object> SyncToGF(string Token, string UserUploadID, List<object> Matches = null)
        { 
            try
            {
                var client = new HttpClient();
                dynamic input = new ExpandoObject();
                input.Token = Token;
                input.UserUploadID = UserUploadID;
                input.Source = "AlnoTro Client";
                // Matches are serialized into a single JSON string field, and only when the list
                // is non-empty.
                if (Matches != null && Matches.Count > 0) input.JSON = JsonConvert.SerializeObject(Matches);
                return await GFDirect.PostAsJsonAsync("https://kit-portal.example/UserUpload/Insert", input);
            }
            catch { }
            return null;
        }

        private static async Task<object> PostAsJsonAsync(string url, object data)
        {
            var client = new HttpClient();
            // An ExpandoObject serializes as a JSON object whose properties are the ones set on
            // it, so fields left out by the callers never appear.
            System.Net.Http.StringContent sc = 
                new System.Net.Http.StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(data));
            sc.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            var response = await client.PostAsync(url, sc);
            // The body is parsed without a target type, so a JSON object comes back as a
            // Newtonsoft token that callers read dynamically. The status code is not read here.
            return JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync());
        }

    }
}
