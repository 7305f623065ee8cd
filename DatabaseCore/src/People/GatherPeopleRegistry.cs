using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DatabaseCore.People
{
    /// <summary>
    /// The people registry kept in the gather database (the DNA_Person*, Computed_* and
    /// Kit_TreeAssignment tables InitDB creates). Guids are compared ignoring case.
    /// </summary>
    public class GatherPeopleRegistry : IPeopleRegistry
    {
        /// <summary>At most this many guids go into one IN (…) list.</summary>
        private const int InListChunk = 500;

        public GatherPeopleRegistry(DBManager gather)
        {
            Gather = gather ?? throw new ArgumentNullException(nameof(gather));
        }

        /// <summary>The gather database the registry reads and writes.</summary>
        protected DBManager Gather { get; }

        // ---- common-ancestor precompute ------------------------------------------------------

        public virtual Task<List<Kit_TreeAssignment>> GetKitsNeedingComputation()
            => Gather.Connection.QueryAsync<Kit_TreeAssignment>(
                "SELECT a.* FROM Kit_TreeAssignment a WHERE NOT EXISTS " +
                "(SELECT 1 FROM Computed_AncestorStatus s WHERE s.KitGuid = a.KitGuid COLLATE NOCASE) ORDER BY a.Id");

        public virtual async Task<Kit_TreeAssignment> GetTreeAssignmentForKit(string kitGuid)
            => (await Gather.Connection.QueryAsync<Kit_TreeAssignment>(
                "SELECT * FROM Kit_TreeAssignment WHERE KitGuid = ? COLLATE NOCASE ORDER BY Id DESC LIMIT 1", kitGuid)
                .ConfigureAwait(false)).FirstOrDefault();

        public virtual Task ClearComputedAncestorsForKit(string kitGuid)
            => Gather.Connection.ExecuteAsync("DELETE FROM Computed_CommonAncestors WHERE KitGuid = ? COLLATE NOCASE", kitGuid);

        public virtual Task SaveComputedAncestors(List<Computed_CommonAncestors> rows)
        {
            if (rows == null || rows.Count == 0) return Task.CompletedTask;
            return Gather.RunInTransactionGatedAsync(c =>
            {
                foreach (var row in rows) c.Insert(row);
            });
        }

        public virtual Task SaveComputedAncestorStatus(Computed_AncestorStatus status)
            => Gather.RunInTransactionGatedAsync(c =>
            {
                c.Execute("DELETE FROM Computed_AncestorStatus WHERE KitGuid = ? COLLATE NOCASE", status.KitGuid);
                c.Insert(status);
            });

        // ---- WikiTree anchors, hubs and shared ancestors ---------------------------------------

        public virtual async Task<List<AnchorMatchSummary>> GetAnchorSummaryForKit(string testGuid)
            => (await GetAnchorsForKit(testGuid).ConfigureAwait(false))
                .Where(a => !string.IsNullOrEmpty(a.MatchGuid))
                .GroupBy(a => a.MatchGuid, StringComparer.OrdinalIgnoreCase)
                .Select(g => new AnchorMatchSummary
                {
                    MatchGuid = g.Key,
                    TreeHash = g.Select(a => a.TreeHash).FirstOrDefault(h => !string.IsNullOrEmpty(h)),
                    ComputeDate = g.Max(a => a.ComputeDate),
                    // The "(no anchors)" row of a match kept only for its hash has no WikiTree id.
                    AnchorCount = g.Count(a => !string.IsNullOrEmpty(a.WikiTreeId)),
                })
                .ToList();

        public virtual Task<List<Computed_WikiTreeAnchor>> GetAnchorsForKit(string testGuid)
            => Gather.Connection.QueryAsync<Computed_WikiTreeAnchor>(
                "SELECT * FROM Computed_WikiTreeAnchor WHERE TestGuid = ? COLLATE NOCASE ORDER BY Id", testGuid);

        public virtual Task ReplaceAnchorsForMatch(string testGuid, string matchGuid, List<Computed_WikiTreeAnchor> anchors)
            => Gather.RunInTransactionGatedAsync(c =>
            {
                c.Execute("DELETE FROM Computed_WikiTreeAnchor WHERE TestGuid = ? COLLATE NOCASE AND MatchGuid = ? COLLATE NOCASE",
                    testGuid, matchGuid);
                foreach (var anchor in anchors ?? new List<Computed_WikiTreeAnchor>()) c.Insert(anchor);
            });

        public virtual Task ReplaceClustersForKit(string testGuid, List<(Computed_WikiTreeCluster, List<Computed_WikiTreeClusterMember>)> clusters)
            => Gather.RunInTransactionGatedAsync(c =>
            {
                c.Execute("DELETE FROM Computed_WikiTreeClusterMember WHERE ClusterId IN " +
                          "(SELECT Id FROM Computed_WikiTreeCluster WHERE TestGuid = ? COLLATE NOCASE)", testGuid);
                c.Execute("DELETE FROM Computed_WikiTreeCluster WHERE TestGuid = ? COLLATE NOCASE", testGuid);
                foreach (var (cluster, members) in clusters ?? new List<(Computed_WikiTreeCluster, List<Computed_WikiTreeClusterMember>)>())
                {
                    // Insert fills in the hub's Id, which its members refer to.
                    c.Insert(cluster);
                    foreach (var member in members ?? new List<Computed_WikiTreeClusterMember>())
                    {
                        member.ClusterId = cluster.Id;
                        c.Insert(member);
                    }
                }
            });

        public virtual Task SaveWikiTreeCommonAncestors(List<Computed_WikiTreeCommonAncestors> rows)
        {
            if (rows == null || rows.Count == 0) return Task.CompletedTask;
            return Gather.RunInTransactionGatedAsync(c =>
            {
                foreach (var row in rows) c.Insert(row);
            });
        }

        public virtual Task ClearWikiTreeCommonAncestorsForPair(string personAGuid, string personBGuid)
            => Gather.Connection.ExecuteAsync(
                "DELETE FROM Computed_WikiTreeCommonAncestors WHERE PersonAGuid = ? COLLATE NOCASE AND PersonBGuid = ? COLLATE NOCASE",
                personAGuid, personBGuid);

        // ---- persons and their WikiTree lookups ---------------------------------------------------

        public virtual async Task<DNA_Person> GetPerson(string personGuid)
        {
            if (string.IsNullOrEmpty(personGuid)) return null;
            return (await Gather.Connection.QueryAsync<DNA_Person>(
                "SELECT * FROM DNA_Person WHERE PersonGuid = ? COLLATE NOCASE LIMIT 1", personGuid)
                .ConfigureAwait(false)).FirstOrDefault();
        }

        public virtual Task<List<DNA_Person>> GetPersonsPendingWikiTreeEnrichment(int staleAfterDays = 30)
            => Gather.Connection.QueryAsync<DNA_Person>(
                "SELECT p.* FROM DNA_Person p WHERE (p.WikiTreeId IS NULL OR p.WikiTreeId = '') AND NOT EXISTS " +
                "(SELECT 1 FROM DNA_WikiTreeQueryStatus s WHERE s.PersonGuid = p.PersonGuid COLLATE NOCASE AND s.LastQueriedDate >= ?) " +
                "ORDER BY p.Id",
                DateTime.UtcNow.AddDays(-staleAfterDays));

        public virtual async Task<List<PersonParentRelative>> GetParentRelativesForPersons(List<string> personGuids)
        {
            var result = new List<PersonParentRelative>();
            var guids = (personGuids ?? new List<string>()).Where(g => !string.IsNullOrEmpty(g)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            for (int i = 0; i < guids.Count; i += InListChunk)
            {
                var chunk = guids.Skip(i).Take(InListChunk).ToArray();
                string marks = string.Join(",", chunk.Select(_ => "?"));
                result.AddRange(await Gather.Connection.QueryAsync<PersonParentRelative>(
                    "SELECT r.PersonGuid AS ChildPersonGuid, lower(r.RelationType) AS RelationType, " +
                    "p.FirstName AS FirstName, p.LastName AS LastName, p.BirthDate AS BirthDate " +
                    "FROM DNA_PersonRelationship r JOIN DNA_Person p ON p.PersonGuid = r.RelatedPersonGuid COLLATE NOCASE " +
                    "WHERE lower(r.RelationType) IN ('father', 'mother', 'parent') AND r.PersonGuid COLLATE NOCASE IN (" + marks + ") " +
                    "ORDER BY r.Id",
                    chunk.Cast<object>().ToArray()).ConfigureAwait(false));
            }
            return result;
        }

        public virtual Task UpdatePersonWikiTreeId(string personGuid, string wikiTreeId)
            => Gather.Connection.ExecuteAsync(
                "UPDATE DNA_Person SET WikiTreeId = ?, UpdatedDate = ? WHERE PersonGuid = ? COLLATE NOCASE",
                wikiTreeId, DateTime.UtcNow, personGuid);

        public virtual Task ReplaceWikiTreeCandidates(string personGuid, List<DNA_PersonWikiTreeCandidate> candidates)
            => Gather.RunInTransactionGatedAsync(c =>
            {
                c.Execute("DELETE FROM DNA_PersonWikiTreeCandidate WHERE PersonGuid = ? COLLATE NOCASE", personGuid);
                foreach (var candidate in candidates ?? new List<DNA_PersonWikiTreeCandidate>()) c.Insert(candidate);
            });

        public virtual Task SaveWikiTreeQueryStatus(DNA_WikiTreeQueryStatus status)
            => Gather.RunInTransactionGatedAsync(c =>
            {
                c.Execute("DELETE FROM DNA_WikiTreeQueryStatus WHERE PersonGuid = ? COLLATE NOCASE", status.PersonGuid);
                c.Insert(status);
            });
    }
}
