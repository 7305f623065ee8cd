/*
 * Holds a url to visit along with its cM, url type, match guid and expected page, and defines an
 * ordering so these items can be sorted.
 */
using System;

namespace DNAParse.Gather
{
    internal class VisitItem : IComparable<VisitItem>
    {
        public decimal cM { get; set; }
        public string url { get; set; }
        public int urlType { get; set; }
        public string matchGuid { get; set; } = "";
        public int expectedCurrentPage { get; set; }
        /// <summary>
        /// Sorts by cM ascending. Ties go to the guid, ignoring case, and then to urlType.
        /// </summary>
        public int CompareTo(VisitItem other)
        {
            int result = cM.CompareTo(other.cM);
            if (result != 0) return result;
            result = string.Compare(matchGuid, other.matchGuid, StringComparison.OrdinalIgnoreCase);
            if (result != 0) return result;
            return urlType.CompareTo(other.urlType);
        }
    }
}
