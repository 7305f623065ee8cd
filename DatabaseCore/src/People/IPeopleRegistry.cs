using System.Collections.Generic;
using System.Threading.Tasks;

namespace DatabaseCore.People
{
    /// <summary>
    /// Where the people registry is kept: persons, their WikiTree lookups, the computed common
    /// ancestors and the WikiTree anchors and hubs of a kit's matches. Reached through
    /// <see cref="PeopleRegistryProvider.GetAsync"/>.
    /// </summary>
    public interface IPeopleRegistry
    {
        // ---- common-ancestor precompute ----

        /// <summary>Kits that have a tree assigned but no computed ancestor status yet.</summary>
        Task<List<Kit_TreeAssignment>> GetKitsNeedingComputation();

        /// <summary>The tree assigned to a kit, or null.</summary>
        Task<Kit_TreeAssignment> GetTreeAssignmentForKit(string kitGuid);

        Task ClearComputedAncestorsForKit(string kitGuid);

        Task SaveComputedAncestors(List<Computed_CommonAncestors> rows);

        /// <summary>Stores the kit's status row, replacing the one before.</summary>
        Task SaveComputedAncestorStatus(Computed_AncestorStatus status);

        // ---- WikiTree anchors, hubs and shared ancestors ----

        /// <summary>Per match of the kit: the tree hash its anchors were made from, their date and count.</summary>
        Task<List<AnchorMatchSummary>> GetAnchorSummaryForKit(string testGuid);

        Task<List<Computed_WikiTreeAnchor>> GetAnchorsForKit(string testGuid);

        Task ReplaceAnchorsForMatch(string testGuid, string matchGuid, List<Computed_WikiTreeAnchor> anchors);

        Task ReplaceClustersForKit(string testGuid, List<(Computed_WikiTreeCluster, List<Computed_WikiTreeClusterMember>)> clusters);

        Task SaveWikiTreeCommonAncestors(List<Computed_WikiTreeCommonAncestors> rows);

        Task ClearWikiTreeCommonAncestorsForPair(string personAGuid, string personBGuid);

        // ---- persons and their WikiTree lookups ----

        Task<DNA_Person> GetPerson(string personGuid);

        /// <summary>Persons with no WikiTree id that were not looked up in the last <paramref name="staleAfterDays"/> days.</summary>
        Task<List<DNA_Person>> GetPersonsPendingWikiTreeEnrichment(int staleAfterDays = 30);

        /// <summary>The father/mother/parent rows of the given persons, with the parents' names and birth dates.</summary>
        Task<List<PersonParentRelative>> GetParentRelativesForPersons(List<string> personGuids);

        Task UpdatePersonWikiTreeId(string personGuid, string wikiTreeId);

        Task ReplaceWikiTreeCandidates(string personGuid, List<DNA_PersonWikiTreeCandidate> candidates);

        /// <summary>Stores the person's query status row, replacing the one before.</summary>
        Task SaveWikiTreeQueryStatus(DNA_WikiTreeQueryStatus status);
    }
}
