using System.Collections.Generic;
using System.Threading.Tasks;

namespace DatabaseCore
{
    public partial class DBManager
    {
        /// <summary>
        /// The kit's match tags (DNA_Tag) as CL_Tag rows, one per match per tag, for the CLM tag
        /// grid and tag weighting. The kit id is the kit's query key (see GetCLMatch).
        /// </summary>
        public Task<List<CL_Tag>> GetCLTags(string kitId, string company)
            => dbConnection.QueryAsync<CL_Tag>(
                "select matchguid as MatchID, name as TagName from DNA_Tag where lower(company) = lower(?) and upper(testguid) = upper(?)",
                company, kitId);
    }
}
