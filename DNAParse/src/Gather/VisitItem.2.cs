/*
 * Holds a cM value, match id, URL and page numbers for one item, and sorts items by cM, then match
 * id ignoring case, then URL type.
 */
using System;
namespace DNAParse.Gather
{
    internal class VisitItem : IComparable<VisitItem>
    {
        public decimal cM { get; set; }
        public string matchGuid { get; set; } = "";
        public string url { get; set; }
        public int urlType { get; set; }
        public int expectedCurrentPage { get; set; }

        public int CompareTo(VisitItem other)
        {
            int result = cM.CompareTo(other.cM);
            if (result != 0)
            {
                return result;
            }
            result = string.Compare(matchGuid, other.matchGuid, StringComparison.OrdinalIgnoreCase);
            if (result != 0)
            {
                return result;
            }
            // The url and expectedCurrentPage values play no part in the order, so two items that
            // differ only there compare as equal.
            return urlType.CompareTo(other.urlType);
        }
    }
}
