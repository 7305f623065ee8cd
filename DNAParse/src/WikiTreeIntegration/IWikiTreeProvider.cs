using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DNAParse.WikiTreeIntegration
{
    /// <summary>
    /// A source of WikiTree data: the live WikiTree API (<see cref="LiveWikiTreeProvider"/>) or a
    /// WikiTree dump service (<see cref="DumpServiceWikiTreeProvider"/>), which alone answers the
    /// batch calls. <see cref="WikiTreeProviderFactory"/> picks one.
    /// </summary>
    public interface IWikiTreeProvider
    {
        /// <summary>True when <see cref="MatchBatchAsync"/>, <see cref="ClusterAsync"/> and <see cref="ConnectAsync"/> are served.</summary>
        bool SupportsBatch { get; }

        /// <summary>The ancestors of a profile (WikiTree name id or numeric id) up to <paramref name="depth"/> generations.</summary>
        Task<List<WikiTreePerson>> GetAncestorsAsync(string wikiTreeId, int depth, CancellationToken ct);

        Task<List<WikiTreePerson>> SearchPersonAsync(WikiTreeSearchCriteria criteria, int limit, CancellationToken ct);

        /// <summary>Places each queried person on WikiTree; each result carries its query's Id.</summary>
        Task<List<WtMatchResult>> MatchBatchAsync(List<WtPersonQuery> queries, CancellationToken ct);

        /// <summary>Groups the members by the WikiTree ancestors they share.</summary>
        Task<WtClusterResponse> ClusterAsync(WtClusterRequest request, CancellationToken ct);

        /// <summary>How the given profiles connect: one pair per two handles, with their common ancestors.</summary>
        Task<WtConnectResponse> ConnectAsync(List<string> handles, int depth, CancellationToken ct);
    }
}
