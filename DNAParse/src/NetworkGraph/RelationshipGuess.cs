/*
 * Maps a shared cM total to a coarse relationship label by testing thresholds from highest to
 * lowest, so the first bound the value reaches wins.
 */
namespace DNAParse.NetworkGraph
{
    /// <summary>
    /// A very rough relationship guess from shared cM.
    /// </summary>
    public static class RelationshipGuess
    {
        public static string FromCm(double cm)
        {
            // Zero or negative cM gives an empty label. For example, 600 first passes the 575
            // bound and returns the 1st cousin label.
            if (cm <= 0) return string.Empty;
            if (cm >= 3300) return "Parent / child";
            if (cm >= 2450) return "Full sibling";
            if (cm >= 1300) return "Half sibling, grandparent, aunt / uncle";
            if (cm >= 575) return "1st cousin, half aunt / uncle, great-grandparent";
            if (cm >= 300) return "1C1R, half 1st cousin, great-aunt / uncle";
            if (cm >= 150) return "2nd cousin, 1C2R";
            if (cm >= 75) return "2C1R, 3rd cousin";
            if (cm >= 40) return "3rd to 4th cousin";
            if (cm >= 20) return "4th to 5th cousin";
            return "Distant cousin";
        }
    }
}
