using System;

using SQLite;

namespace DatabaseCore
{
    // FamilyTreeDNA

    /// <summary>
    /// One FTDNA Family Finder match. eKit1 is the customer's own kit, eKit2 the match's kit.
    /// Most values are kept as the text received; "true"/"false" flags are text too.
    /// </summary>
    public class FTDNA_Matches2
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        // kits
        public string? eKit1 { get; set; }
        public string? eKit2 { get; set; }

        // person
        public string? Name { get; set; }
        public string? MatchPersonName { get; set; }
        public string? Prefix { get; set; }
        public string? FirstName { get; set; }
        public string? MiddleName { get; set; }
        public string? LastName { get; set; }
        public string? Suffix { get; set; }
        public string? Email { get; set; }
        public string? HasFamilyTree { get; set; }
        public string? ThirdParty { get; set; }
        public string? Note { get; set; }
        public string? Female { get; set; }
        public string? contactId { get; set; }
        public string? AboutMe { get; set; }
        public string? PaternalAncestorName { get; set; }
        public string? MaternalAncestorName { get; set; }

        // relationship
        public string? strRbdate { get; set; }
        public string? Relationship { get; set; }
        public string? strRelationshipRange { get; set; }
        public string? strSuggestedRelationship { get; set; }
        public string? strRelationshipName { get; set; }

        // shared DNA, as text and as a number
        public string? totalCM { get; set; }
        public decimal totalCMf { get; set; }
        public string? userSurnames { get; set; }
        public string? longestCentimorgans { get; set; }
        public decimal longestCentimorgansf { get; set; }

        // Y / mt DNA
        public string? ydnaMarkers { get; set; }
        public string? mtDNAMarkers { get; set; }
        public string? yHaplo { get; set; }
        public string? mtHaplo { get; set; }
        public string? isxMatch { get; set; }
        public string? ffBack { get; set; }
        public string? bucketType { get; set; }
        public string? nRownum { get; set; }

        // trees
        public string? familyTreeUrl { get; set; }
        public string? wikiTreeUrl { get; set; }
        public string? mhTreeUrl { get; set; }
        public string? familySearchUrl { get; set; }

        public string? created_date { get; set; }
        // set when the in-common-with list of the match was gathered; null until then
        public DateTime? icw_date { get; set; }
    }

    /// <summary>Legacy FTDNA match row, read for the GF sync and the old tree gather.</summary>
    public class FTDNA_Matches
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? eKit1 { get; set; }
        public string? eKit2 { get; set; }
        public string? familyTreeUrl { get; set; }

        //record status (dbman.FTDNAMatchGF_Sync)
        public string? GF_Sync { get; set; }
    }

    /// <summary>
    /// One in-common-with pair of the kit eKitKit: eKitMatch1 and eKitMatch2 share DNA.
    /// Every pair is stored in both directions.
    /// </summary>
    public class FTDNA_ICW2
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? eKitKit { get; set; }
        public string? eKitMatch1 { get; set; }
        public string? eKitMatch2 { get; set; }
        public string? created_date { get; set; }
    }

    /// <summary>Legacy FTDNA in-common-with row, read for the GF sync.</summary>
    public class FTDNA_ICW
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? eKitKit { get; set; }
        public string? eKitMatch1 { get; set; }
        public string? eKitMatch2 { get; set; }

        //record status (dbman.FTDNAICWGF_Sync)
        public string? GF_Sync { get; set; }
    }

    /// <summary>One shared segment between the kit eKit1 and its match eKit2.</summary>
    public class FTDNA_Chromo2
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? eKit1 { get; set; }
        public string? eKit2 { get; set; }
        public int chromosome { get; set; }
        public int p1 { get; set; }
        public int p2 { get; set; }
        public decimal cmfloat { get; set; }
        public int snpsI { get; set; }
        public string? created_date { get; set; }

        //record status (dbman.FTDNAChromoGF_Sync)
        public string? GF_Sync { get; set; }
    }

    /// <summary>
    /// One person of an FTDNA shared tree (old tree API). Values arrive as dynamic JSON, so
    /// all of them are kept as text.
    /// </summary>
    public class FTDNA_Tree
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? treeId { get; set; }
        public string? personKitNum { get; set; }
        public string? personKitNumDirty { get; set; }
        public string? contactId { get; set; }

        // person
        public string? person_prefix { get; set; }
        public string? person_firstName { get; set; }
        public string? person_middleName { get; set; }
        public string? person_lastName { get; set; }
        public string? person_suffix { get; set; }
        public string? person_gender { get; set; }
        public string? person_birthDay { get; set; }
        public string? person_birthMonth { get; set; }
        public string? person_birthYear { get; set; }
        public string? person_birthPlace { get; set; }
        public string? person_living { get; set; }
        public string? person_deathDay { get; set; }
        public string? person_deathMonth { get; set; }
        public string? person_deathYear { get; set; }
        public string? person_deathPlace { get; set; }
        public string? person_email { get; set; }
        public string? person_location { get; set; }
        public string? person_story { get; set; }
        public string? person_pictureUrl { get; set; }
        public string? person_newPictureId { get; set; }
        public string? person_pictureCropX { get; set; }
        public string? person_pictureCropY { get; set; }
        public string? person_pictureCropW { get; set; }
        public string? person_pictureCropH { get; set; }
        public string? person_hasSurnamesChanged { get; set; }
        public string? person_surnames { get; set; }

        public string? paternalAncestor { get; set; }
        public string? maternalAncestor { get; set; }
        public string? imageFile { get; set; }
        public string? notes { get; set; }

        // family links
        public string? motherId { get; set; }
        public string? fatherId { get; set; }
        public string? spouseId { get; set; }
        public string? generation { get; set; }
        public string? dependsOnId { get; set; }
        public string? isTreeOwner { get; set; }
        public string? isFamilyPedigree { get; set; }

        // tests
        public string? yHaploGroup { get; set; }
        public string? mtHaploGroup { get; set; }
        public string? hasFamilyFinder { get; set; }
        public string? isFamilyFinderMatch { get; set; }
        public string? hasYTest { get; set; }
        public string? isyTestMatch { get; set; }
        public string? duplicateOfId { get; set; }
        public string? yTestName { get; set; }
        public string? hasMtTest { get; set; }
        public string? isMtTestMatch { get; set; }
        public string? mtMatchTest { get; set; }
        public string? isMatch { get; set; }
        public string? isLinked { get; set; }
        public string? privacyLevel { get; set; }
        public string? isInspectable { get; set; }
        public string? sendLinkNotification { get; set; }

        public string? created_date { get; set; }
    }

    /// <summary>
    /// Query-result row for the chromosome CSV export (ExportToCSVfile); the column names follow
    /// the aliases of the export SQL. Values are kept as text, as in the other export rows.
    /// </summary>
    public class FTDNAChromo
    {
        public string? Profile_Name { get; set; }
        public string? Full_Name { get; set; }
        public string? Chromosome { get; set; }
        public string? Start { get; set; }
        public string? End { get; set; }
        public string? cM { get; set; }
        public string? SNPS { get; set; }
        public string? KitID { get; set; }
    }

    /// <summary>Query-result row for the FTDNA match CSV report, one column a Family Finder field.</summary>
    public class FTDNAMatchReport
    {
        public string? Full_Name { get; set; }
        public string? First_Name { get; set; }
        public string? Middle_Name { get; set; }
        public string? Last_Name { get; set; }
        public string? Match_Date { get; set; }
        public string? Relationship_Range { get; set; }
        public string? Shared_DNA { get; set; }
        public string? Longest_Block { get; set; }
        public string? Linked_Relationship { get; set; }
        public string? Ancestral_Surnames { get; set; }
        public string? YDNA_Haplogroup { get; set; }
        public string? mtDNA_Haplogroup { get; set; }
        public string? Notes { get; set; }
        public string? Matching_Bucket { get; set; }
        public string? X_Match { get; set; }
        public string? Email { get; set; }
        public string? Family_Tree { get; set; }
        public string? KitID { get; set; }
    }

    /// <summary>Query-result row for the FTDNA in-common-with CSV report: a match and one match it shares.</summary>
    public class FTDNAICWReport
    {
        public string? Full_Name { get; set; }
        public string? KitID { get; set; }
        public string? Shared_DNA { get; set; }
        public string? ICW_Full_Name { get; set; }
        public string? ICW_KitID { get; set; }
        public string? ICW_Shared_DNA { get; set; }
    }

    /// <summary>Query-result row for the FTDNA tree CSV report: one person of a match's tree.</summary>
    public class FTDNATreeReport
    {
        public string? Full_Name { get; set; }
        public string? KitID { get; set; }
        public string? Source { get; set; }
        public string? Tree_Url { get; set; }
        public string? PersonId { get; set; }
        public string? Given { get; set; }
        public string? Surname { get; set; }
        public string? Sex { get; set; }
        public string? Birth_Date { get; set; }
        public string? Birth_Place { get; set; }
        public string? Death_Date { get; set; }
        public string? Death_Place { get; set; }
        public string? FatherId { get; set; }
        public string? MotherId { get; set; }
    }

    // GEDmatch

    /// <summary>
    /// A GEDmatch kit (the user's own or a match's). kit_num may repeat; readers group by it.
    /// </summary>
    public class GM_Kit
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? kit_num { get; set; }
        public string? name { get; set; }
        public string? email { get; set; }
        public string? sex { get; set; }
        public string? mtHaplo { get; set; }
        public string? YHaplo { get; set; }
        public string? Source { get; set; }

        // WikiTree profile of the kit (numeric id and name id, e.g. "Smith-123")
        public int WTId { get; set; }
        public string? WTNameID { get; set; }
        public int k2 { get; set; }
    }

    /// <summary>A match between kita (the user's kit) and kitb (the other kit).</summary>
    public class GM_Match
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? kita { get; set; }
        public string? kitb { get; set; }
        public decimal shared { get; set; }
        public decimal largest { get; set; }
        public decimal x_largest { get; set; }
        public decimal x_shared { get; set; }
        public decimal gen { get; set; }
        public DateTime matchdate { get; set; }
    }

    /// <summary>An in-common-with edge between two match kits, kita and kitb.</summary>
    public class GM_ICW
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? kita { get; set; }
        public string? kitb { get; set; }
        public float totalCM { get; set; }
    }

    /// <summary>One shared segment between kita and kitb; stored once from each side.</summary>
    public class GM_Segment
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? kita { get; set; }
        public string? kitb { get; set; }
        public int chromosome { get; set; }
        public int p1 { get; set; }
        public int p2 { get; set; }
        public decimal cm { get; set; }
        public int snps { get; set; }
    }

    /// <summary>A segment of a triangulation cluster of the base kit kita (AutoSegment).</summary>
    public class GM_TriangulatedSegment
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? kita { get; set; }
        public string? kitb { get; set; }
        public string? match_name { get; set; }
        public string? email { get; set; }
        public int cluster { get; set; }
        public int chromosome { get; set; }
        public int p1 { get; set; }
        public int p2 { get; set; }
        public decimal cm { get; set; }
        public int snps { get; set; }
        public decimal total_cM { get; set; }
    }

    /// <summary>A common ancestor GEDmatch reports between the base kit kita and a match.</summary>
    public class GM_CommonAncestor
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? kita { get; set; }
        public string? kitb { get; set; }
        public string? match_name { get; set; }
        public decimal match_cM { get; set; }
        public string? ancestor_name { get; set; }
        public string? first_name { get; set; }
        public string? last_name { get; set; }
        public string? birth_year { get; set; }
        public string? death_year { get; set; }
        public string? birth_location { get; set; }
        public string? death_location { get; set; }
        public string? descendant { get; set; }
        public string? tree_id { get; set; }
        public string? tree_name { get; set; }
    }

    /// <summary>A location shared between the base kit kita's tree and a match's tree.</summary>
    public class GM_CommonLocation
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? kita { get; set; }
        public string? match_name { get; set; }
        public decimal match_cM { get; set; }
        public string? location { get; set; }
        public int person_count { get; set; }
        public string? tree_persons { get; set; }
    }

    /// <summary>
    /// Query-result row: a GEDmatch match (kitb) whose kit has a WikiTree profile.
    /// </summary>
    public class GmMatchWithWikiTree
    {
        public string? kitb { get; set; }
        public int WTId { get; set; }
        public string? WTNameID { get; set; }
        public string? KitName { get; set; }
    }

    // MyHeritage

    /// <summary>One person of a MyHeritage match tree; treeid is the MH_Tree Id.</summary>
    public class MH_Ancestors
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int treeid { get; set; }
        public string? matchid { get; set; }
        public string? personId { get; set; }
        public string? relid { get; set; }
        public string? given { get; set; }
        public string? surname { get; set; }
        public string? gender { get; set; }
        public string? birthdate { get; set; }
        public string? birthplace { get; set; }
        public string? deathdate { get; set; }
        public string? deathplace { get; set; }
        public string? fatherId { get; set; }
        public string? motherId { get; set; }
    }
}
