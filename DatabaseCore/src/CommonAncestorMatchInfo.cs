namespace DatabaseCore
{
    /// <summary>
    /// A match of a kit as the WikiTree anchoring sees it: its shared cM and how many persons of its
    /// gathered tree are stored (0 = no tree).
    /// </summary>
    public class CommonAncestorMatchInfo
    {
        public string MatchGuid { get; set; }
        public string DisplayName { get; set; }
        public decimal SharedCm { get; set; }
        public int TreeNodeCount { get; set; }
    }
}
