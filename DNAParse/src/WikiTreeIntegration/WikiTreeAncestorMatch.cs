namespace DNAParse.WikiTreeIntegration
{
    /// <summary>An ancestor the user's WikiTree profile shares with a GEDmatch match's profile.</summary>
    public class WikiTreeAncestorMatch
    {
        /// <summary>The match's GEDmatch kit (kitb).</summary>
        public string MatchKitGuid { get; set; }
        public string MatchWikiTreeId { get; set; }
        /// <summary>The shared ancestor, as found among the user's ancestors.</summary>
        public WikiTreePerson Ancestor { get; set; }
        /// <summary>Generations up from the user, estimated from the ancestor's place in the user's list.</summary>
        public int Generation { get; set; }
    }
}
