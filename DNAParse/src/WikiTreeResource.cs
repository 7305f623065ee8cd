namespace DNAParse
{
    /// <summary>
    /// WikiTree API request templates, in the form GatherFTDNA.DoHttpRequest reads. WIKIID is the
    /// profile's WikiTree id (e.g. Smith-123); GatherWikiTree puts the app id in front of the
    /// "&amp;format=json" the template ends its query with.
    /// </summary>
    internal static class WikiTreeResource
    {
        /// <summary>
        /// The profile's ancestors: [{"status", "ancestors": [{"Id", "RealName", "LastNameAtBirth",
        /// "Gender", "BirthDate", "BirthLocation", "Father", "Mother", ...}]}].
        /// </summary>
        internal const string GetAncestors = @"GET https://api.wikitree.com/api.php?action=getAncestors&key=WIKIID&depth=10&fields=Id,Name,RealName,LastNameAtBirth,Gender,BirthDate,BirthDateDecade,BirthLocation,DeathDate,DeathDateDecade,DeathLocation,IsLiving,Father,Mother&format=json HTTP/1.1
Accept: application/json
User-Agent: Mozilla/5.0 (Windows NT 10.0; Win64; x64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36
GO";
    }
}
