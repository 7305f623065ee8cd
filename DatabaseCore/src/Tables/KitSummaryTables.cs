using System;

using SQLite;

namespace DatabaseCore
{
    /// <summary>
    /// Rollup of the per-kit counts that KSLoadKits computes, so the kit list loads without the
    /// big query. One row per kit identifier (UpdateKitSummary replaces it); LastUpdated is
    /// "yyyy-MM-dd HH:mm:ss".
    /// </summary>
    public class DNA_KitSummary
    {
        [PrimaryKey]
        public string? KitIdentifier { get; set; }
        public string? Company { get; set; }
        public string? KitName { get; set; }
        public int MatchCount { get; set; }
        public int ICWCount { get; set; }
        public int ChromosomeCount { get; set; }
        public int SurnameCount { get; set; }
        public int AncestorCount { get; set; }
        public int TreeCount { get; set; }
        public string? LastUpdated { get; set; }
    }

    // ---- query results ---------------------------------------------------------------------------

    /// <summary>One kit with its counts (KSLoadKits / KSLoadKitsFromRollup). LastUpdated is null from KSLoadKits.</summary>
    public class KSKit
    {
        public string? Company { get; set; }
        public string? KitIdentifier { get; set; }
        public string? KitName { get; set; }
        public int MatchCount { get; set; }
        public int ICWCount { get; set; }
        public int ChromosomeCount { get; set; }
        public int SurnameCount { get; set; }
        public int AncestorCount { get; set; }
        public int TreeCount { get; set; }
        public string? LastUpdated { get; set; }
    }

    /// <summary>A surname in a kit's match trees, with the number of distinct given names and trees carrying it.</summary>
    public class KSSurname
    {
        public string? Surname { get; set; }
        public int NameCount { get; set; }
        public int TreeCount { get; set; }
    }

    /// <summary>A person (given name and surname, dates and places) found in a kit's match trees.</summary>
    public class KSName
    {
        public string? Name { get; set; }
        public string? Surname { get; set; }
        public string? BirthDate { get; set; }
        public string? DeathDate { get; set; }
        public string? BirthPlace { get; set; }
        public string? DeathPlace { get; set; }
        public int TreeCount { get; set; }
    }

    /// <summary>A match tree holding a given person, with links to the match and the tree.</summary>
    public class KSTree
    {
        public string? MatchName { get; set; }
        public string? TreeName { get; set; }
        public string? TreeLink { get; set; }
        public string? MatchLink { get; set; }
        public decimal cM { get; set; }
        public string? NodeCount { get; set; }
    }

    /// <summary>One match of a kit, as listed in the match search.</summary>
    public class KSMatch
    {
        public string? Id { get; set; }
        public string? MatchId { get; set; }
        public string? Name { get; set; }
        public decimal SharedCM { get; set; }
        public decimal LargestCM { get; set; }
        public int NumberOfSegments { get; set; }
        public string? ActualRelationship { get; set; }
        public string? CompanyRelationship { get; set; }
        /// <summary>Text; the view keeps it only when it is a whole number.</summary>
        public string? MatchBirthYear { get; set; }
        public string? CalculatedRelationship { get; set; }
        public string? FamilyTree { get; set; }
        public string? Contact { get; set; }
        public string? Notes { get; set; }
        public string? ChromoBrowser { get; set; }
        /// <summary>Not a column: filled in by the loader after the query.</summary>
        [Ignore]
        public string[]? Tags { get; set; }
        public int TreeCount { get; set; }
        public string? MatchLink { get; set; }
    }

    /// <summary>
    /// An Ancestry common-ancestor couple of a match, with the match's DNA figures. Father/Mother
    /// fields come from AncestryAncestorCouple; a veiled parent is private.
    /// </summary>
    public class CommonAncestorMatch
    {
        public string? TestGuid { get; set; }
        public string? MatchGuid { get; set; }
        public string? MatchDisplayName { get; set; }
        public decimal SharedCm { get; set; }
        public int SharedSegments { get; set; }
        public decimal LongestSegmentCm { get; set; }
        public string? PredictedRelationship { get; set; }

        public string? FatherDisplayName { get; set; }
        public string? FatherBirthYear { get; set; }
        public string? FatherDeathYear { get; set; }
        public bool FatherVeiled { get; set; }
        public bool FatherPotential { get; set; }
        public string? FatherKinshipPathToSampleId { get; set; }
        public string? FatherRelationshipToSampleId { get; set; }
        public string? FatherKinshipPathFromSampleToMatch { get; set; }
        public string? FatherRelationshipFromSampleToMatch { get; set; }

        public string? MotherDisplayName { get; set; }
        public string? MotherBirthYear { get; set; }
        public string? MotherDeathYear { get; set; }
        public bool MotherVeiled { get; set; }
        public bool MotherPotential { get; set; }
        public string? MotherKinshipPathToSampleId { get; set; }
        public string? MotherRelationshipToSampleId { get; set; }
        public string? MotherKinshipPathFromSampleToMatch { get; set; }
        public string? MotherRelationshipFromSampleToMatch { get; set; }

        /// <summary>A father is present when he has a name or is private.</summary>
        public bool HasFather => FatherVeiled || !string.IsNullOrEmpty(FatherDisplayName);
        public bool HasMother => MotherVeiled || !string.IsNullOrEmpty(MotherDisplayName);

        /// <summary>
        /// The couple's names joined by " &amp; ", a private parent as "(Private)"; "" when neither
        /// is present. Never null.
        /// </summary>
        public string AncestorSummary
        {
            get
            {
                string? father = HasFather ? (FatherVeiled ? "(Private)" : FatherDisplayName) : null;
                string? mother = HasMother ? (MotherVeiled ? "(Private)" : MotherDisplayName) : null;
                if (father != null && mother != null) return father + " & " + mother;
                return father ?? mother ?? string.Empty;
            }
        }
    }

    /// <summary>A match (or tree) taking part in a tree comparison, with its DNA figures.</summary>
    public class MatchInfo
    {
        public string? MatchGuid { get; set; }
        public string? DisplayName { get; set; }
        public decimal SharedCm { get; set; }
        public int SharedSegments { get; set; }
    }
}
