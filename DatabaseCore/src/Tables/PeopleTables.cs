using System;
using System.Collections.Generic;

using SQLite;

// The people registry: persons, their kits, matches and relationships, the WikiTree lookups and
// the computed common ancestors. DNA_Person and Kit_TreeAssignment are also named by code that
// only imports DatabaseCore, so they live there; the rest is reached through DatabaseCore.People.

namespace DatabaseCore
{
    /// <summary>
    /// One person of the registry. PersonGuid is the key everything else refers to; dates are text
    /// as entered (partial or free-text dates pass through).
    /// </summary>
    public class DNA_Person
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? PersonGuid { get; set; }
        public string? DisplayName { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? BirthDate { get; set; }
        public string? BirthPlace { get; set; }
        public string? DeathDate { get; set; }
        public string? DeathPlace { get; set; }
        /// <summary>"M", "F" or empty.</summary>
        public string? Gender { get; set; }
        public string? WikiTreeId { get; set; }
        public string? Email { get; set; }
        public string? Notes { get; set; }
        /// <summary>Where the person came from: "kit_import", "auto_match", "gedcom:&lt;tree&gt;", "wikitree" or "user".</summary>
        public string? Source { get; set; }
        /// <summary>The kit shown as the person's own when they test with several.</summary>
        public string? PrimaryKitGuid { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
    }

    /// <summary>
    /// The tree a kit's common ancestors are computed from: a GEDCOM tree (TreeSource "GEDCOM",
    /// TreeId = DGTree.Id) or the tree of another kit (SourceKitGuid, TreeSource = its company).
    /// One row per kit.
    /// </summary>
    public class Kit_TreeAssignment
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? KitGuid { get; set; }
        public string? Company { get; set; }
        public string? TreeSource { get; set; }
        public int TreeId { get; set; }
        public string? SourceKitGuid { get; set; }
        /// <summary>Why the tree was assigned (e.g. "Assigned from My Trees").</summary>
        public string? Notes { get; set; }
    }
}

namespace DatabaseCore.People
{
    // ---- tables -------------------------------------------------------------------------------

    /// <summary>A kit that belongs to a person (the person is its tester).</summary>
    public class DNA_PersonKit
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? PersonKitGuid { get; set; }
        public string? PersonGuid { get; set; }
        public string? Company { get; set; }
        public string? KitGuid { get; set; }
        public string? KitName { get; set; }
    }

    /// <summary>A match identity (a company's match guid) that belongs to a person.</summary>
    public class DNA_PersonMatch
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? PersonMatchGuid { get; set; }
        public string? PersonGuid { get; set; }
        public string? MatchGuid { get; set; }
        public string? Company { get; set; }
    }

    /// <summary>
    /// A relationship between two persons. Parent rows hold the child as PersonGuid and the
    /// parent as RelatedPersonGuid, with RelationType "father", "mother" or "parent".
    /// </summary>
    public class DNA_PersonRelationship
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? RelationshipGuid { get; set; }
        public string? PersonGuid { get; set; }
        public string? RelatedPersonGuid { get; set; }
        public string? RelationType { get; set; }
        /// <summary>Whole-number percent.</summary>
        public int Confidence { get; set; }
        public string? ConfidenceLabel { get; set; }
        public string? Sources { get; set; }
        public bool DnaConfirmed { get; set; }
        public string? Notes { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
    }

    /// <summary>
    /// A match entered by hand for a kit. SyntheticMatchGuid is "manual:" + ManualMatchGuid and
    /// stands in for a company match guid.
    /// </summary>
    public class Manual_Match
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? ManualMatchGuid { get; set; }
        public string? SyntheticMatchGuid { get; set; }
        public string? KitGuid { get; set; }
        public string? KitCompany { get; set; }
        public string? DisplayName { get; set; }
        public decimal SharedCm { get; set; }
        /// <summary>The person the match is placed on, if any.</summary>
        public string? PersonGuid { get; set; }
        /// <summary>"NONE" when the match has no tree.</summary>
        public string? TreeSource { get; set; }
        /// <summary>DGTree.Id of the match's tree, if any.</summary>
        public int? TreeId { get; set; }
        public string? WikiTreeAnchorId { get; set; }
        public string? Notes { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime UpdatedDate { get; set; }
    }

    /// <summary>Two spellings of one surname.</summary>
    public class Surname_Variant
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? PrimarySurname { get; set; }
        public string? AlternateSurname { get; set; }
        public string? Source { get; set; }
        public DateTime CreatedDate { get; set; }
    }

    /// <summary>A WikiTree profile suggested (or confirmed/rejected) for a person.</summary>
    public class DNA_PersonWikiTreeCandidate
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? PersonGuid { get; set; }
        /// <summary>The WikiTree name id, e.g. "Smith-123".</summary>
        public string? WikiTreeId { get; set; }
        public string? WikiTreeNumericId { get; set; }
        public string? CandidateFirstName { get; set; }
        public string? CandidateLastName { get; set; }
        public string? CandidateBirthDate { get; set; }
        public string? CandidateDeathDate { get; set; }
        public string? CandidateGender { get; set; }
        public int Confidence { get; set; }
        public string? MatchReason { get; set; }
        /// <summary>"suggested", "confirmed" or "rejected".</summary>
        public string? Status { get; set; }
        public DateTime LastQueriedDate { get; set; }
    }

    /// <summary>When a person was last looked up on WikiTree, and with what result. One row per person.</summary>
    public class DNA_WikiTreeQueryStatus
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? PersonGuid { get; set; }
        public DateTime LastQueriedDate { get; set; }
        public int LastQueryResultCount { get; set; }
        public string? LastError { get; set; }
    }

    /// <summary>A WikiTree profile as fetched, keyed by its WikiTree id. FetchedAt is Unix seconds.</summary>
    public class WikiTreePersonRow
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? WikiTreeId { get; set; }
        public string? FirstName { get; set; }
        public string? LastNameAtBirth { get; set; }
        public string? BirthDate { get; set; }
        public string? DeathDate { get; set; }
        public string? Gender { get; set; }
        public long FetchedAt { get; set; }
    }

    /// <summary>Progress of the last common-ancestor computation for a kit. One row per kit.</summary>
    public class Computed_AncestorStatus
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? KitGuid { get; set; }
        public string? Company { get; set; }
        public int MatchLevel { get; set; }
        public DateTime LastComputeDate { get; set; }
        public int MatchesProcessed { get; set; }
        public int AncestorsFound { get; set; }
    }

    /// <summary>
    /// An ancestor shared by a kit's tree and a match's tree. Years are text ("1850"); MatchLevel
    /// is the name-matching level used, 0 for the WikiTree path.
    /// </summary>
    public class Computed_CommonAncestors
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? KitGuid { get; set; }
        public string? MatchGuid { get; set; }
        public string? Company { get; set; }
        public string? AncestorName { get; set; }
        public string? AncestorBirthYear { get; set; }
        public string? AncestorDeathYear { get; set; }
        public string? AncestorGender { get; set; }
        /// <summary>Generations up from the kit's side.</summary>
        public int Generation { get; set; }
        public int MatchLevel { get; set; }
        public bool IsMRCA { get; set; }
        public DateTime ComputeDate { get; set; }
    }

    /// <summary>
    /// An ancestor of a match's tree placed on WikiTree. A match with no confident anchor keeps one
    /// row with an empty WikiTreeId, so the tree (TreeHash) is not sent again while unchanged.
    /// </summary>
    public class Computed_WikiTreeAnchor
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? TestGuid { get; set; }
        public string? MatchGuid { get; set; }
        public string? Company { get; set; }
        public string? WikiTreeId { get; set; }
        public string? WikiTreeNumericId { get; set; }
        /// <summary>Generation of the ancestor in the match's tree.</summary>
        public int Depth { get; set; }
        public string? TreeName { get; set; }
        public int Confidence { get; set; }
        public string? TreeHash { get; set; }
        public DateTime ComputeDate { get; set; }
    }

    /// <summary>An ancestral hub: a WikiTree ancestor several of a kit's matches descend from.</summary>
    public class Computed_WikiTreeCluster
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? TestGuid { get; set; }
        public string? Company { get; set; }
        public string? AncestorWikiTreeId { get; set; }
        public string? AncestorName { get; set; }
        public string? AncestorBirthYear { get; set; }
        public string? AncestorDeathYear { get; set; }
        public string? AncestorGender { get; set; }
        public int MemberCount { get; set; }
        public int MinGeneration { get; set; }
        public DateTime ComputeDate { get; set; }
    }

    /// <summary>A match in a hub (ClusterId = Computed_WikiTreeCluster.Id), reached through ViaHandle.</summary>
    public class Computed_WikiTreeClusterMember
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int ClusterId { get; set; }
        public string? MatchGuid { get; set; }
        public string? ViaHandle { get; set; }
        public int Generation { get; set; }
        public double? SharedCm { get; set; }
    }

    /// <summary>
    /// A WikiTree ancestor shared by two persons or two matches (SubjectType "person"/"match"),
    /// with the generations from each side.
    /// </summary>
    public class Computed_WikiTreeCommonAncestors
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? PersonAGuid { get; set; }
        public string? PersonBGuid { get; set; }
        public string? AncestorWikiTreeId { get; set; }
        public string? AncestorName { get; set; }
        public string? AncestorBirthYear { get; set; }
        public string? AncestorDeathYear { get; set; }
        public int GenerationFromA { get; set; }
        public int GenerationFromB { get; set; }
        public bool IsMRCA { get; set; }
        public DateTime ComputeDate { get; set; }
        public string? SubjectType { get; set; }
    }

    // ---- query results / DTOs -----------------------------------------------------------------

    /// <summary>A match guid and the person it is bound to.</summary>
    public class MatchPersonBindingRow
    {
        public string? MatchGuid { get; set; }
        public string? PersonGuid { get; set; }
        public string? Company { get; set; }
        public string? DisplayName { get; set; }
    }

    /// <summary>The WikiTree id recorded for a tree merge key.</summary>
    public class WikiTreeMergeKeyAssignment
    {
        public string? MergeKey { get; set; }
        public string? WikiTreeId { get; set; }
        public string? DisplayName { get; set; }
        public string? Years { get; set; }
        public DateTime AssignedAt { get; set; }
    }

    /// <summary>A tree merge key declared the same person as another (canonical) key.</summary>
    public class MergeKeyAlias
    {
        public string? AliasMergeKey { get; set; }
        public string? CanonicalMergeKey { get; set; }
        public string? AliasDisplayName { get; set; }
        public string? CanonicalDisplayName { get; set; }
        public DateTime AssignedAt { get; set; }
    }

    /// <summary>One merge in a person's history; MergeId is what UndoMerge takes.</summary>
    public class PersonMergeRecord
    {
        public long MergeId { get; set; }
        public string? MergedName { get; set; }
        /// <summary>The stamp as stored.</summary>
        public string? MergedDate { get; set; }
        public string? Method { get; set; }
        public bool CanUndo { get; set; }
    }

    /// <summary>A person source (e.g. "gedcom:&lt;tree&gt;") and how many persons came from it.</summary>
    public class PersonSourceCount
    {
        public string? Source { get; set; }
        public int Count { get; set; }
    }

    /// <summary>One ancestor of a person's gathered tree; Number is the pedigree (Sosa) position.</summary>
    public class PersonTreeEntry
    {
        public long Number { get; set; }
        public string? Name { get; set; }
        public string? Sex { get; set; }
        public int? BirthYear { get; set; }
        public string? BirthPlace { get; set; }
        public int? DeathYear { get; set; }
        public string? DeathPlace { get; set; }
    }

    /// <summary>What a person's matches say about them, with one entry per kit they match.</summary>
    public class PersonMatchFacts
    {
        public string? ManagedBy { get; set; }
        public string? Surnames { get; set; }
        public string? MaternalHaplogroup { get; set; }
        public string? PaternalHaplogroup { get; set; }
        public int TreePeople { get; set; }
        public int SharedMatches { get; set; }
        public List<PersonKitMatch> Kits { get; set; } = new List<PersonKitMatch>();
    }

    /// <summary>How a person matches one kit. Side is "Maternal", "Paternal", "Both sides" or null.</summary>
    public class PersonKitMatch
    {
        public string? KitName { get; set; }
        public double? SharedCm { get; set; }
        public int? Segments { get; set; }
        public double? LargestSegment { get; set; }
        public string? Relationship { get; set; }
        public string? Side { get; set; }
        public string? Group { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>
    /// A match handed to ImportMatchesAsPersons. No caller reads any field of it yet.
    /// </summary>
    public class MatchImportRow
    {
    }
}
