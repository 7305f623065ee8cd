namespace DNAParse
{
    /// <summary>
    /// FamilyTreeDNA request templates for GatherFTDNA.DoHttpRequest: one header per line, the
    /// request line with the full address, the body on a "postdata:" line, and a "GO" line that
    /// sends it. The callers fill the upper-case placeholders: LOGINUSER, LOGINPASS, VNONCE and
    /// VSTATE (sign-in), DGEKIT, DGPAGE and DGSIZE (match search: the kit, the offset and the page
    /// size), FTDNA_EKIT, XKITIDS and XREQUESTID (segments), TREEID, PERSONID and OIBEARER (tree).
    /// An "Authorization" line makes the request carry the sign-in's bearer token.
    /// </summary>
    internal static class FTDNAResource
    {
        /// <summary>The sign-in page: session cookies and the form's __RequestVerificationToken.</summary>
        internal const string LoginPage = @"GET https://www.familytreedna.com/sign-in HTTP/1.1
Accept: text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8
User-Agent: Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36
GO";

        /// <summary>
        /// The sign-in post. SubmitVerificationCode adds the e-mailed code after the exact text
        /// "rememberMe":false, so that key stays before the nonce and state.
        /// </summary>
        internal const string LoginNonce = @"POST https://www.familytreedna.com/sign-in HTTP/1.1
Accept: application/json, text/plain, */*
Content-Type: application/json;charset=UTF-8
Origin: https://www.familytreedna.com
Referer: https://www.familytreedna.com/sign-in
X-Requested-With: XMLHttpRequest
User-Agent: Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36
postdata: {""username"":""LOGINUSER"",""password"":""LOGINPASS"",""rememberMe"":false,""nonce"":""VNONCE"",""state"":""VSTATE""}
GO";

        /// <summary>The signed-in kit: {"eKit", "kitNumber", "name"}.</summary>
        internal const string Header = @"GET https://www.familytreedna.com/my/header/get-header-info HTTP/1.1
Accept: application/json, text/plain, */*
Referer: https://www.familytreedna.com/my/
X-Requested-With: XMLHttpRequest
User-Agent: Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36
GO";

        /// <summary>The bearer token of the signed-in session for the tree service: {"accessToken"}.</summary>
        internal const string TreeToken = @"GET https://www.familytreedna.com/my/family-tree/get-access-token HTTP/1.1
Accept: application/json, text/plain, */*
Referer: https://www.familytreedna.com/my/family-tree/
X-Requested-With: XMLHttpRequest
User-Agent: Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36
GO";

        /// <summary>The Family Finder page, opened before the match list is read.</summary>
        internal const string MatchStart = @"GET https://www.familytreedna.com/my/family-finder HTTP/1.1
Accept: text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8
Referer: https://www.familytreedna.com/my/
User-Agent: Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36
GO";

        /// <summary>The match list page.</summary>
        internal const string MatchStart2 = @"GET https://www.familytreedna.com/my/family-finder/matches HTTP/1.1
Accept: text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8
Referer: https://www.familytreedna.com/my/family-finder
User-Agent: Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36
GO";

        /// <summary>
        /// Asks whether the match list is up to date; with "up-to-date" replaced by
        /// "re-cache-matches" it asks the site to rebuild it.
        /// </summary>
        internal const string MatchCache = @"GET https://www.familytreedna.com/my/familyfinder/matches/up-to-date HTTP/1.1
Accept: application/json, text/plain, */*
Referer: https://www.familytreedna.com/my/family-finder/matches
X-Requested-With: XMLHttpRequest
User-Agent: Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36
GO";

        /// <summary>The match page's start-up data (filters, buckets).</summary>
        internal const string MatchInit = @"GET https://www.familytreedna.com/my/familyfinder/matches/init HTTP/1.1
Accept: application/json, text/plain, */*
Referer: https://www.familytreedna.com/my/family-finder/matches
X-Requested-With: XMLHttpRequest
User-Agent: Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36
GO";

        /// <summary>
        /// One page of the kit's matches, in the order the site lists them (closest first):
        /// {"totalCount", "matches": [...]}.
        /// DGPAGE is the offset of the page.
        /// </summary>
        internal const string Match = @"POST https://www.familytreedna.com/my/familyfinder/matches/search?ekit=DGEKIT HTTP/1.1
Accept: application/json, text/plain, */*
Content-Type: application/json;charset=UTF-8
Origin: https://www.familytreedna.com
Referer: https://www.familytreedna.com/my/family-finder/matches
X-Requested-With: XMLHttpRequest
User-Agent: Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36
postdata: {""searchRequest"":{""pageSize"":DGSIZE,""searchTerm"":"""",""searchFields"":null,""offset"":DGPAGE,""orderBy"":6,""isAscending"":true,""filter"":1,""familyTreeTypes"":[],""testsTaken"":[],""startDate"":null,""endDate"":null,""topSurnames"":[],""parentalFilter"":null,""matchEKit"":null,""commonFilterType"":null,""groupId"":null,""useExactSearch"":false}}
GO";

        /// <summary>
        /// One page of the matches shared with the match DGEKIT (the same search, filtered on
        /// that match): {"totalCount", "matches": [{"eKit"}...]}. DGPAGE is the offset.
        /// </summary>
        internal const string ICW = @"POST https://www.familytreedna.com/my/familyfinder/matches/search HTTP/1.1
Accept: application/json, text/plain, */*
Content-Type: application/json;charset=UTF-8
Origin: https://www.familytreedna.com
Referer: https://www.familytreedna.com/my/family-finder/matches
X-Requested-With: XMLHttpRequest
User-Agent: Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36
postdata: {""searchRequest"":{""pageSize"":DGSIZE,""searchTerm"":"""",""searchFields"":null,""offset"":DGPAGE,""orderBy"":6,""isAscending"":true,""filter"":1,""familyTreeTypes"":[],""testsTaken"":[],""startDate"":null,""endDate"":null,""topSurnames"":[],""parentalFilter"":null,""matchEKit"":""DGEKIT"",""commonFilterType"":1,""groupId"":null,""useExactSearch"":false}}
GO";

        /// <summary>
        /// The shared segments of the kit FTDNA_EKIT with the matches XKITIDS (quoted eKits):
        /// [{"chromosome", "startPosition", "endPosition", "numberOfSnps", "centimorgans"}...].
        /// </summary>
        internal const string ChromoNew = @"POST https://www.familytreedna.com/my/family-finder/chromosome-browser/get-matches-chromosome-segments?ekit=FTDNA_EKIT HTTP/1.1
Accept: application/json, text/plain, */*
Content-Type: application/json;charset=UTF-8
Origin: https://www.familytreedna.com
Referer: https://www.familytreedna.com/my/family-finder/chromosome-browser
Request-Id: XREQUESTID
X-Requested-With: XMLHttpRequest
User-Agent: Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36
postdata: [XKITIDS]
GO";

        /// <summary>
        /// A shared tree from its root: {"rootId", "individuals": [...], "families": [...]}.
        /// </summary>
        internal const string TreeData = @"GET https://tree.familytreedna.com/api/tree/shared/TREEID HTTP/1.1
Accept: application/json, text/plain, */*
Authorization: Bearer OIBEARER
Origin: https://tree.familytreedna.com
Referer: https://tree.familytreedna.com/?sharedView=TREEID
User-Agent: Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36
GO";

        /// <summary>The same tree seen from the person PERSONID, in the same shape as TreeData.</summary>
        internal const string TreeInd = @"GET https://tree.familytreedna.com/api/tree/shared/TREEID/person/PERSONID HTTP/1.1
Accept: application/json, text/plain, */*
Authorization: Bearer OIBEARER
Origin: https://tree.familytreedna.com
Referer: https://tree.familytreedna.com/?sharedView=TREEID
User-Agent: Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36
GO";
    }
}
