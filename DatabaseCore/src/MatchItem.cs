/*
 * Holds match, test and tree identifiers as public string fields; even the node count is text.
 */
using System;

namespace DatabaseCore
{
    public class MatchItem
    {
        public String matchGuid;
        public String testGuid;
        public String matchTreeId;
        public String matchTreeNodeCount;

        public MatchItem()
        {

        }
    }

}
