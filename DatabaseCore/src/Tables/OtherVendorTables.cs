using SQLite;

namespace DatabaseCore
{
    // 23andMe tables. Most columns are kept as text, as the readers cast them
    // (cast(coalesce(nullif(x,''),'0') as ...)).

    /// <summary>
    /// One 23andMe relative of a kit. psid is the kit (profile) key, ehid the relative's key.
    /// </summary>
    public class MeAnd23W_Relatives
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? psid { get; set; }
        public string? ehid { get; set; }
        /// <summary>"First Last", combined.</summary>
        public string? Name { get; set; }
        public string? Sex { get; set; }
        public string? MaternalHaplogroup { get; set; }
        public string? PaternalHaplogroup { get; set; }
        /// <summary>Fraction of the genome (text); cM = value * 7440.</summary>
        public string? DNAShared { get; set; }
        public string? SegmentsShared { get; set; }
        public string? Notes { get; set; }
        public string? Ancestry { get; set; }
        public string? FamilyLocations { get; set; }
        public string? FamilySurnames { get; set; }
    }

    /// <summary>One person (node) of a kit's 23andMe family tree.</summary>
    public class MeAnd23W_FamilyTree
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? psid { get; set; }
        public string? node_id { get; set; }
        public string? last_name { get; set; }
    }

    /// <summary>
    /// In-common-with pair: id1 and id2 are the two relatives' keys. Merged by (id1, id2).
    /// </summary>
    public class MeAnd23W_ICW
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? id1 { get; set; }
        public string? id2 { get; set; }
        /// <summary>Fraction of the genome; cM = value * 7440.</summary>
        public decimal? percent_shared { get; set; }
        /// <summary>Shared cM when known; preferred over percent_shared.</summary>
        public decimal? totalCM { get; set; }
    }

    /// <summary>
    /// One shared segment (Family Inheritance: Advanced). ShareID1 is the kit key, ShareID the
    /// relative's key. All values are text.
    /// </summary>
    public class MeAnd23W_FIANew
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? ShareID1 { get; set; }
        public string? ShareID { get; set; }
        public string? Chromosome { get; set; }
        public string? StartPoint { get; set; }
        public string? EndPoint { get; set; }
        /// <summary>Centimorgans, as text.</summary>
        public string? GeneticDistance { get; set; }
        public string? SNPs { get; set; }
    }

    // LivingDNA tables. barcode is the kit; matchBarcode the relative.

    public class LivingDNA_Matches
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? barcode { get; set; }
        public int? matchId { get; set; }
        public string? matchBarcode { get; set; }
        public string? Name { get; set; }
        public string? username { get; set; }
        /// <summary>1 = male, 2 = female.</summary>
        public int? gender { get; set; }
        public string? dateOfBirth { get; set; }
        public string? countryOfBirth { get; set; }
        public string? photo { get; set; }
        public string? bio { get; set; }
        /// <summary>Relationship id; segments hang off it.</summary>
        public int? rel_id { get; set; }
        public int? segmentCount { get; set; }
        public string? predictedRelationship { get; set; }
        public string? degree { get; set; }
        /// <summary>Shared cM.</summary>
        public decimal? dnaShared { get; set; }
        public string? dnaSharedPercentage { get; set; }
        /// <summary>Longest shared segment (cM).</summary>
        public decimal? sharedSegment { get; set; }
        public int? sharedMatchesCount { get; set; }
        public bool? newRecord { get; set; }
        public bool? inNetwork { get; set; }
        public bool? messaging { get; set; }
        public string? activityLevel { get; set; }
        public string? yHaplogroup { get; set; }
        public string? mtHaplogroup { get; set; }
        /// <summary>Raw JSON of the permissionsType value.</summary>
        public string? permissionsType { get; set; }
        public int? version { get; set; }
        public string? created_date { get; set; }
    }

    public class LivingDNA_Segments
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? barcode { get; set; }
        public int rel_id { get; set; }
        public int? chromosome { get; set; }
        public decimal? cmStart { get; set; }
        public decimal? cmStop { get; set; }
        public long? bpStart { get; set; }
        public long? bpStop { get; set; }
        public string? created_date { get; set; }
    }

    /// <summary>
    /// One ancestry region of a kit's dashboard, with the kit's haplogroups repeated on every row
    /// (a single row without region when there are no regions).
    /// </summary>
    public class LivingDNA_Dashboard
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? barcode { get; set; }
        public string? regionTitle { get; set; }
        public string? regionPercentage { get; set; }
        public string? regionColour { get; set; }
        public string? maternalGroup { get; set; }
        public string? maternalPercentage { get; set; }
        public string? maternalRegion { get; set; }
        public string? paternalGroup { get; set; }
        public string? paternalPercentage { get; set; }
        public string? paternalRegion { get; set; }
        public string? created_date { get; set; }
    }

    // Genomelink tables. ownerUserId is the kit (logged-in user).

    /// <summary>One Genomelink match; keyed by (ownerUserId, userId).</summary>
    public class Genomelink_Matches
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int ownerUserId { get; set; }
        public int? userId { get; set; }
        public string? publicProfileId { get; set; }
        public string? Name { get; set; }
        public string? initials { get; set; }
        public string? pic { get; set; }
        public string? provider { get; set; }
        public string? parentship { get; set; }
        /// <summary>Raw JSON of all_parentship.</summary>
        public string? allParentship { get; set; }
        public string? primaryKinship { get; set; }
        public string? kinshipDescription { get; set; }
        public decimal? sharedCM { get; set; }
        public string? percentage { get; set; }
        public int? sharedMatchesCount { get; set; }
        public int? markersCompared { get; set; }
        public string? birthPlace { get; set; }
        public string? birthYear { get; set; }
        public string? age { get; set; }
        public string? email { get; set; }
        public string? lineage { get; set; }
        public bool? limited { get; set; }
        public bool? isPoked { get; set; }
        public bool? canPoke { get; set; }
        public bool? connectionRequest { get; set; }
        public bool? hasGedcom { get; set; }
        public bool? hasSharedSurnames { get; set; }
        public bool? hasFamilyUrls { get; set; }
        public bool? featured { get; set; }
        public int? sharedFamilySurnamesCount { get; set; }
        public int? algorithmicSortKey { get; set; }
        public string? backgroundColor { get; set; }
        public string? color { get; set; }
        public string? created_date { get; set; }
    }

    /// <summary>
    /// A match (icwUserId) shared by the owner and one of the owner's matches (matchUserId).
    /// </summary>
    public class Genomelink_ICW
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int ownerUserId { get; set; }
        public int matchUserId { get; set; }
        public int? icwUserId { get; set; }
        public string? Name { get; set; }
        public string? parentship { get; set; }
        public string? primaryKinship { get; set; }
        public decimal? sharedCM { get; set; }
        public string? percentage { get; set; }
        public string? provider { get; set; }
        public int? sharedMatchesCount { get; set; }
        public string? created_date { get; set; }
    }
}
