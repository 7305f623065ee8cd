using System;
using System.Collections.Generic;

using SQLite;

namespace DatabaseCore
{
    // AncestryDNA. DBAncestry.AncestryCreateDB creates these tables and their indexes.
    // GUIDs are stored in upper case (MigrateAncestryGuidsToUpperCase).

    /// <summary>An Ancestry login recorded by the old HTTP client (AncestryParse.Login).</summary>
    public class Ancestry_Kit
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? username { get; set; }
        public string? password { get; set; }
        public string? created_date { get; set; }
    }

    /// <summary>One test (kit) of the logged-in account. treeId is the holder's own tree.</summary>
    public class Ancestry_Profiles
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? guid { get; set; }
        public string? name { get; set; }
        public string? treeId { get; set; }
    }

    /// <summary>The linked tree of a test; one row per TestGuid (unique index). TestGuid is the match's guid.</summary>
    public class Ancestry_TreeData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? TestGuid { get; set; }
        public string? TreeId { get; set; }
    }

    /// <summary>
    /// One common-ancestor couple shown on a match's compare page; one row per
    /// (TestGuid, MatchGuid) (unique index).
    /// </summary>
    public class AncestryAncestorCouple
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? TestGuid { get; set; }
        public string? MatchGuid { get; set; }

        // father
        public string? FatherAmtGid { get; set; }
        public string? FatherBigTreeGid { get; set; }
        public string? FatherKinshipPathToSampleId { get; set; }
        public string? FatherKinshipPathFromSampleToMatch { get; set; }
        public bool FatherPotential { get; set; }
        public bool FatherInMatchTree { get; set; }
        public bool FatherInBestContributorTree { get; set; }
        public string? FatherDisplayName { get; set; }
        public string? FatherBirthYear { get; set; }
        public string? FatherDeathYear { get; set; }
        public bool FatherIsMale { get; set; }
        public bool FatherNotFound { get; set; }
        public bool FatherVeiled { get; set; }
        public string? FatherRelationshipToSampleId { get; set; }
        public string? FatherRelationshipFromSampleToMatch { get; set; }

        // mother
        public string? MotherAmtGid { get; set; }
        public string? MotherBigTreeGid { get; set; }
        public string? MotherKinshipPathToSampleId { get; set; }
        public string? MotherKinshipPathFromSampleToMatch { get; set; }
        public bool MotherPotential { get; set; }
        public bool MotherInMatchTree { get; set; }
        public bool MotherInBestContributorTree { get; set; }
        public string? MotherDisplayName { get; set; }
        public string? MotherBirthYear { get; set; }
        public string? MotherDeathYear { get; set; }
        public bool MotherIsFemale { get; set; }
        public bool MotherNotFound { get; set; }
        public bool MotherVeiled { get; set; }
        public string? MotherRelationshipToSampleId { get; set; }
        public string? MotherRelationshipFromSampleToMatch { get; set; }
    }

    /// <summary>Ethnicity region code and display name, from the site's resource bundle.</summary>
    public class Ancestry_Ethnicity
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? code { get; set; }
        public string? value { get; set; }
    }

    /// <summary>
    /// One match of a test (testGuid = the kit, matchGuid = the match); one row per
    /// (testGuid, matchGuid) (unique index). starred/viewed hold "True"/"False".
    /// </summary>
    public class Ancestry_matchGroups
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? testGuid { get; set; }
        public string? matchGuid { get; set; }

        // match person
        public string? matchTestDisplayName { get; set; }
        public string? matchTestAdminDisplayName { get; set; }
        public string? matchTestAdminUcdmId { get; set; }
        public string? subjectGender { get; set; }
        public string? userPhoto { get; set; }
        public string? lastLoggedInDate { get; set; }

        // relationship and shared DNA
        public string? groupName { get; set; }
        public float? confidence { get; set; }
        public decimal sharedCentimorgans { get; set; }
        public decimal? totalSharedCentimorgans { get; set; }
        public decimal? longestSegmentCentimorgans { get; set; }
        public int? sharedSegment { get; set; }
        public int? meiosisValue { get; set; }
        public bool paternal { get; set; }
        public bool maternal { get; set; }
        public string? parentCluster { get; set; }
        /// <summary>Percent of DNA shared, from the kit's relationship data (UpdateRelationshipData).</summary>
        public int? percentDna { get; set; }

        // user marks
        public string? starred { get; set; }
        public string? viewed { get; set; }
        public string? note { get; set; }
        public bool? hasHint { get; set; }

        // match tree
        public string? matchTreeId { get; set; }
        public string? treeId { get; set; }
        public string? matchTreeIsPrivate { get; set; }
        public int? matchTreeNodeCount { get; set; }

        public string? created_date { get; set; }

        // last visits ("yyyy-MM-dd"), read to decide what to gather again
        public string? treeRunDate { get; set; }
        public string? icwRunDate { get; set; }
        public string? matchRunDate { get; set; }

        // record status (dbman.AncestryMatchGF_Sync), as in Ancestry_matchTrees
        public string? sync { get; set; }
    }

    /// <summary>Details of a match from its compare page; one row per (testGuid, matchGuid) (unique index).</summary>
    public class Ancestry_matchDetail
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? testGuid { get; set; }
        public string? matchGuid { get; set; }
        public string? matchTestAdminUcdmId { get; set; }
        public int? sharedSegments { get; set; }
        public string? matchMemberSinceYear { get; set; }
    }

    /// <summary>
    /// A shared match: icwid is in common with matchid. Each pair is stored in both directions;
    /// one row per (matchid, icwid) (unique index). Id is nullable as in Ancestry_matchTrees.
    /// </summary>
    public class Ancestry_ICW
    {
        [PrimaryKey, AutoIncrement]
        public int? Id { get; set; }
        public string? matchid { get; set; }
        public string? icwid { get; set; }
        public int? meiosis { get; set; }
        public decimal? confidence { get; set; }
        public decimal? sharedCentimorgans { get; set; }
        public int? numSharedSegments { get; set; }
        public string? created_date { get; set; }

        // record status (dbman.AncestryICWGF_Sync), as in Ancestry_matchTrees
        public string? sync { get; set; }
    }

    /// <summary>A birth location named in a linked tree; one row per locationName (unique index).</summary>
    public class Ancestry_Locations
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? locationName { get; set; }
        public string? coords { get; set; }
    }

    /// <summary>
    /// A birth location shared by the kit's and the match's trees. locationId is
    /// Ancestry_Locations.Id; samplePeople/matchPeople are comma-separated person lists.
    /// </summary>
    public class Ancestry_SharedBirthLocations
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? testGuid { get; set; }
        public string? matchGuid { get; set; }
        public int locationId { get; set; }
        public string? samplePeople { get; set; }
        public string? matchPeople { get; set; }
        public int? personCount { get; set; }
    }

    /// <summary>One predicted relationship path for a match, with its probability and rank.</summary>
    public class Ancestry_RelationshipPredictions
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? testGuid { get; set; }
        public string? matchGuid { get; set; }
        public string? label { get; set; }
        public string? path { get; set; }
        public int distributionProbability { get; set; }
        public int predictionRank { get; set; }
        public string? created_date { get; set; }
    }

    /// <summary>Ethnicity region lookup (key → display names).</summary>
    public class Ancestry_EthnicityRegion
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? regionKey { get; set; }
        public string? regionDisplayName { get; set; }
        public string? macroRegionKey { get; set; }
        public string? macroRegionDisplayName { get; set; }
        public int version { get; set; }
    }

    /// <summary>A match's share of one ethnicity region, in percent.</summary>
    public class Ancestry_MatchEthnicityRegion
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? matchGuid { get; set; }
        public string? regionKey { get; set; }
        public int percent { get; set; }
        public string? created_date { get; set; }
    }

    /// <summary>Ethnicity chromosome segments of a kit (indexed by testGuid, version).</summary>
    public class Ancestry_EthnicitySegment
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? testGuid { get; set; }
        public int version { get; set; }
    }

    /// <summary>A migration journey shared by the kit and a match.</summary>
    public class Ancestry_SharedJourneys
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? testGuid { get; set; }
        public string? matchGuid { get; set; }
        public string? journeyId { get; set; }
        public string? displayName { get; set; }
        public string? created_date { get; set; }
    }

    /// <summary>A match's profile (names, gender, photo, manager); one row per matchGuid (upserted).</summary>
    public class Ancestry_MatchProfile
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string? matchGuid { get; set; }
        public string? matchUcdmid { get; set; }
        public string? matchName { get; set; }
        public string? managedUcdmid { get; set; }
        public string? managedName { get; set; }
        public string? displayGender { get; set; }
        public string? photoUrl { get; set; }
    }

    // ---- parameter objects (no table) ---------------------------------------------------------

    /// <summary>A match's photo URL, passed to UpdateMatchPhotoAsync.</summary>
    public class Ancestry_MatchPhoto
    {
        public string? matchid { get; set; }
        public string? matchphotourl { get; set; }
    }

    /// <summary>
    /// Viewed/starred/note and tag names of one match, parsed from the match-tags response and
    /// passed to ApplyAncestryMatchTags. TagNames is null when a tag had no known label.
    /// </summary>
    public class AncestryMatchTagState
    {
        public string? MatchGuid { get; set; }
        public bool Viewed { get; set; }
        public bool Starred { get; set; }
        public string? Note { get; set; }
        public List<string>? TagNames { get; set; }
    }
}
