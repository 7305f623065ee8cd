using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DNAParse.WikiTreeIntegration
{
    /// <summary>
    /// The public WikiTree API (<see cref="WikiTreeApi"/>), one profile at a time under the shared
    /// rate limiter. It has no batch calls; those need a WikiTree service.
    /// </summary>
    public class LiveWikiTreeProvider : IWikiTreeProvider
    {
        private readonly WikiTreeApi _api = new WikiTreeApi();

        public bool SupportsBatch => false;

        public Task<List<WikiTreePerson>> GetAncestorsAsync(string wikiTreeId, int depth, CancellationToken ct)
            => _api.GetAncestorsAsync(wikiTreeId, depth, ct);

        public Task<List<WikiTreePerson>> SearchPersonAsync(WikiTreeSearchCriteria criteria, int limit, CancellationToken ct)
            => _api.SearchPersonAsync(criteria, limit, ct);

        public Task<List<WtMatchResult>> MatchBatchAsync(List<WtPersonQuery> queries, CancellationToken ct)
            => throw new NotSupportedException(NoBatch);

        public Task<WtClusterResponse> ClusterAsync(WtClusterRequest request, CancellationToken ct)
            => throw new NotSupportedException(NoBatch);

        public Task<WtConnectResponse> ConnectAsync(List<string> handles, int depth, CancellationToken ct)
            => throw new NotSupportedException(NoBatch);

        private const string NoBatch = "The live WikiTree API has no batch calls; set a WikiTree service under Settings → WikiTree Service.";
    }
}
