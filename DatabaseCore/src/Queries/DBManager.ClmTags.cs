using System.Collections.Generic;
using System.Threading.Tasks;

namespace DatabaseCore
{
    public partial class DBManager
    {
        /// <summary>
        /// The kit's match tags (DNA_Tag) as CL_Tag rows, one per match per tag, for the CLM and
        /// CMA tag grids and tag weighting. The tags are stored under the kit's query key (see
        /// GetCLMatch): id3 for FTDNA kits, the "D-" id for the others.
        /// </summary>
        public Task<List<CL_Tag>> GetCLTags(DNA_Kits kit)
            => dbConnection.QueryAsync<CL_Tag>(
                "select matchguid as MatchID, name as TagName from DNA_Tag where lower(company) = lower(?) and upper(testguid) = upper(?)",
                kit.company, kit.company == "FTDNA" ? kit.id3 : kit.guid.Replace("dnakit-", "D-"));
    }
}
