using System.Collections.Generic;

namespace ElvoNo.ASDA
{
    public partial class CMATool
    {
        /// <summary>
        /// The kit's tags, each with the ids of the matches that carry it, as ClusterTool's
        /// TagGroups; PareMatches keeps or drops matches by them for the included and excluded tags.
        /// </summary>
        public Dictionary<string, List<string>> TagGroups
        {
            get => TagKits;
            set => TagKits = value ?? new Dictionary<string, List<string>>();
        }
    }
}
