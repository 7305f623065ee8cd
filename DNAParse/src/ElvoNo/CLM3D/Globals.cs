/*
 * Holds per-ancestor tallies for cluster output, and the arguments for progress events.
 * AncestorStats keeps string lists that its two formatters turn into display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElvoNo.CLM3D
{
    public class AncestorStats
    {
        public List<string>    MatchNames;
        public List<string>    MatchIDs;
        public List<string>    PersonIds;
        public List<string>    ClusterNumbers;
        public string          AncestorKey;

        public AncestorStats()
        {
            MatchNames = new List<string>();
            MatchIDs = new List<string>();
            ClusterNumbers = new List<string>();
            PersonIds = new List<string>();
        }

        /// <summary>
        /// Sorts the cluster numbers as integers, so "10" comes after "2"; if any entry isn't an
        /// integer, int.Parse throws during the Join and the result is an empty string.
        /// </summary>
        public string ClusterList
        {
            get
            {
                string strList = string.Empty;

                try
                {
                    strList = string.Join(", ", ClusterNumbers.OrderBy(x => int.Parse(x)));
                }
                catch { }

                return strList;
            }
        }

        /// <summary>
        /// Sorts names with the default string comparer. When curClus is given, names that begin
        /// "Cluster &lt;curClus&gt; - " move to the front, and both groups keep their sorted order.
        /// The " - " suffix stops curClus "3" from also pulling up "Cluster 31 - " names.
        /// </summary>
        public string MatchNameList(string curClus)
        {
            IOrderedEnumerable<string> strList = MatchNames.OrderBy(x => x);

            if (!string.IsNullOrEmpty(curClus))
            {
                var strListCluster = strList.Where( m => m.StartsWith(("Cluster " + curClus) + " - " ));
                var strListExcluded = strList.Where( m => !m.StartsWith(("Cluster " + curClus) + " - " ));
                return string.Join("<br/>", Enumerable.Concat(strListCluster, strListExcluded));
            }

            return string.Join("<br/>", strList);
        }
    }

    public class ProgressEventArgs : EventArgs
    {
        public int Processed;
        public int Total;
        public string Substatus;
    }
}
