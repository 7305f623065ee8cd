/*
 * Adapts a gather database's Ancestry_* tables to the vendor-neutral kit, relative, ICW and tree
 * rows. Kits are the distinct testGuid values of Ancestry_matchGroups. Every read for a kit is
 * scoped by that testGuid, either directly or through the set of matchGuid values it owns.
 * Optional tables (match profile, tree data, ethnicity, profiles) are probed with TableExists
 * before they are joined, so the SQL text itself changes with the schema present. Fingerprint
 * assembles its parts from the same tables, columns and kit scoping that the read methods use.
 * ReadTrees passes the tree rows through AncestryPedigree.Resolve before mapping them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DatabaseCore;
using static DNAParse.Gather.GdatPush;
using SQLite;

namespace DNAParse.Gather
{
    /// <summary>Ancestry vendor adapter.</summary>
    public sealed class AncestryVendor : VendorSpec
    {
        /// <summary>Displayed vendor name.</summary>
        public override string Name => "Ancestry";

        /// <summary>Source code of the vendor.</summary>
        public override int SourceCode => 5;

        /// <summary>Tables the vendor's read path requires.</summary>
        protected override string[] RequiredTables => new[] { "Ancestry_matchGroups" };

        /// <inheritdoc />
        public override string Fingerprint(SQLiteConnection gather, string kitKey)
        {
            // Builds the part for an optional child table by matching the given column against the
            // kit's matchGuid set. A missing table gives "-" instead of a query error, so the part
            // keeps its position in the joined string either way.
            string Of(string table, string column) => TableExists(gather, table)
                ? CountAndMax(gather, table, column + " in (select matchGuid from Ancestry_matchGroups where testGuid = ?)", kitKey)
                : "-";

            // Content tokens, not just counts: the values cover the matchGroups columns and,
            // when the table exists, the match profile columns that ReadRelatives emits.
            string F(string col) => "coalesce(" + col + ",'')";
            // mp drives both the extra three profile columns in the hash and the left join in the
            // query. The two must agree, or the query would name the alias mp without binding it.
            bool mp = TableExists(gather, "Ancestry_MatchProfile");
            var cols = new[] { "mg.matchGuid", "mg.sharedCentimorgans", "mg.sharedSegment",
                               "mg.longestSegmentCentimorgans", "mg.note", "mg.paternal",
                               "mg.maternal", "mg.matchTreeId", "mg.matchTestDisplayName",
                               "mg.matchTestAdminDisplayName", "mg.subjectGender" }
                .Concat(mp ? new[] { "mp.matchName", "mp.managedName", "mp.displayGender" }
                           : new string[0]);
            // Every coalesced column is joined with char(31) into one value V per row, so a single
            // NULL cannot turn the whole concatenation NULL. The separator also keeps neighbouring
            // values apart: a match with 12.5 cM and no note contributes 12.5 followed by an empty
            // field, not a merged string.
            string mgVals = "select " + string.Join(" || char(31) || ", cols.Select(F))
                          + " as V from Ancestry_matchGroups mg "
                          + (mp ? "left join Ancestry_MatchProfile mp on mp.matchGuid = mg.matchGuid " : "")
                          + "where mg.testGuid = ?";

            // The constant first part and the fixed order of the parts make the string positional.
            // Adding, removing or reordering a part changes the fingerprint of every kit.
            return string.Join("|", new[]
            {
                "tree1",
                CountAndMax(gather, "Ancestry_matchGroups", "testGuid = ?", kitKey),
                ContentHash(gather, mgVals, kitKey),
                Of("Ancestry_ICW", "matchid"),
                Of("Ancestry_matchTrees", "matchid"),
                Of("Ancestry_MatchProfile", "matchGuid"),
                Of("Ancestry_TreeData", "testGuid"),
                Of("Ancestry_MatchEthnicityRegion", "matchGuid"),
            });
        }

        /// <inheritdoc />
        public override List<KitInfo> ListKits(SQLiteConnection gather)
        {
            // ifnull(testGuid,'') <> '' drops both NULL and blank guids, and DISTINCT yields one
            // kit per guid.
            var raw = gather.Query<KitKeyRow>("SELECT DISTINCT testGuid AS K FROM Ancestry_matchGroups WHERE ifnull(testGuid,'') <> ''");

            // Each kit runs its own TableExists check and scalar lookup. max(name) picks one name
            // when a guid has several profile rows. coalesce turns the NULL from zero matching
            // rows into '', which the pattern test then sends to the guid fallback.
            return raw.Select(k => new KitInfo
            {
                KitKey = k.K ?? "",
                // The kit's holder is in Ancestry_Profiles, matched by guid. An older gather may
                // lack the table, and a guid not in the table yields an empty name; both fall
                // back to the guid.
                KitName = TableExists(gather, "Ancestry_Profiles")
                    ? (gather.ExecuteScalar<string>("SELECT coalesce(max(name),'') FROM Ancestry_Profiles WHERE guid = ?", k.K) is { Length: > 0 } n ? n : (k.K ?? ""))
                    : (k.K ?? ""),
            }).ToList();
        }

        /// <inheritdoc />
        public override List<RelativeRow> ReadRelatives(SQLiteConnection gather, string kitKey)
        {
            // The joins on the match profile, tree data and ethnicity tables are guarded,
            // since an older gather may not have those tables and the export must not fail on it.
            var profile = TableExists(gather, "Ancestry_MatchProfile");
            var tree = TableExists(gather, "Ancestry_TreeData");
            // Ethnicity needs both tables because the display name comes from
            // Ancestry_EthnicityRegion and the percentages from the per-match table. With either
            // table missing, the column is the literal ''.
            var etn = TableExists(gather, "Ancestry_MatchEthnicityRegion") && TableExists(gather, "Ancestry_EthnicityRegion");
            // nullif(...,'') lets an empty profile string fall through to the matchGroups value,
            // which plain coalesce would not do because it only skips NULL.
            string name = profile ? "coalesce(nullif(mp.matchName,''), mg.matchTestDisplayName)" : "mg.matchTestDisplayName";
            string admin = profile ? "coalesce(nullif(mp.managedName,''), nullif(mp.matchName,''), mg.matchTestAdminDisplayName)" : "mg.matchTestAdminDisplayName";
            // Only the first character of the chosen gender survives, upper-cased, so 'female'
            // becomes 'F' and an empty value stays ''.
            string gender = profile ? "coalesce(nullif(mp.displayGender,''), mg.subjectGender, '')" : "coalesce(mg.subjectGender, '')";
            // A non-blank matchTreeId is used as it stands. TreeData only adds a link where
            // none exists, it never replaces a value the gatherer stored.
            string tttUrl = tree
                ? "coalesce(nullif(mg.matchTreeId,''), case when ifnull(mt.treeid,'') <> '' then 'https://www.ancestry.com/family-tree/tree/' || mt.treeid || '/family/pedigree' end, '')"
                : "coalesce(mg.matchTreeId,'')";
            // Returns one row per matchGroups row of the kit. Side checks paternal before
            // maternal, so a row flagged both ways reads 'P'. Numeric columns are coalesced to 0
            // before the cast, so the mapped float and int properties never receive NULL. The tree
            // subquery keeps max(treeid) per testGuid and joins it on the match guid, giving at
            // most one tree per match. The ethnicity subquery yields one comma-separated list per
            // match, each entry being the region name (or its key when the name is missing)
            // followed by the percent in parentheses.
            return gather.Query<RelativeRow>($@"
select mg.matchGuid as RelativeKey,
       coalesce({name},'') as RelativeName,
       coalesce({admin},'') as ContactName,
       upper(substr({gender},1,1)) as Gender,
       case when mg.paternal = 1 then 'P' when mg.maternal = 1 then 'M' else '?' end as Side,
       cast(coalesce(mg.sharedCentimorgans,0) as float) as SharedCM,
       cast(coalesce(mg.sharedSegment,0) as int) as Segments,
       cast(coalesce(mg.longestSegmentCentimorgans,0) as float) as LongestSegment,
       coalesce(mg.note,'') as Notes,
       {tttUrl} as TreeUrl,
       'https://www.ancestry.com/discoveryui-matches/compare/' || mg.testGuid || '/with/' || mg.matchGuid as ProfileUrl,
       {(etn ? "coalesce(me.ethnicregions,'')" : "''")} as Ethnicity
from Ancestry_matchGroups mg
{(profile ? "left join Ancestry_MatchProfile mp on mp.matchGuid = mg.matchGuid" : "")}
{(tree ? "left join (select testGuid, max(treeid) as treeid from Ancestry_TreeData group by testGuid) mt on mt.testGuid = mg.matchGuid" : "")}
{(etn ? @"left join (select mer.matchGuid as matchGuid,
                         group_concat(coalesce(er.regionDisplayName, mer.regionKey) || ' (' || mer.percent || '%)', ', ') as ethnicregions
                  from Ancestry_MatchEthnicityRegion mer
                  left join Ancestry_EthnicityRegion er on er.regionKey = mer.regionKey
                  group by mer.matchGuid) me on me.matchGuid = mg.matchGuid" : "")}
where mg.testGuid = ?", kitKey);
        }

        /// <inheritdoc />
        public override List<IcwRow> ReadIcws(SQLiteConnection gather, string kitKey) =>
            gather.Query<IcwRow>(@"
select a.matchid as Id1,
       a.icwid as Id2,
       cast(coalesce(a.sharedCentimorgans,0) as float) as TotalCM,
       cast(coalesce(a.numSharedSegments,0) as int) as Segments
from Ancestry_ICW a
where a.matchid in (select matchGuid from Ancestry_matchGroups where testGuid = ?)", kitKey);

        /// <inheritdoc />
        public override List<TreeRow> ReadTrees(SQLiteConnection gather, string kitKey, Action<string> log)
        {
            // Only tree rows whose matchid belongs to one of the kit's matchGroups rows are read.
            IEnumerable<Ancestry_matchTrees> persons = gather.Query<Ancestry_matchTrees>(@"
select t.* from Ancestry_matchTrees t
where t.matchid in (select matchGuid from Ancestry_matchGroups where testGuid = ?)", kitKey);
            // Duplicate per-subject copies of a person are resolved before the rows are built.
            persons = AncestryPedigree.Resolve(persons);
            // Seq is relid trimmed and parsed, falling back to 0 when relid is null, blank or not
            // an integer. Name relies on C# concatenating null as empty and then trims, so a
            // person with only a surname gets no leading space.
            return persons.Select(t => new TreeRow
            {
                RelativeKey = t.matchid,
                Seq = int.TryParse(t.relid?.Trim(), out var seq) ? seq : 0,
                Name = (t.given + " " + t.surname).Trim(),
                GivenName = t.given ?? "",
                Surname = t.surname ?? "",
                BirthDateRaw = t.birthdate ?? "",
                BirthPlace = t.birthplace ?? "",
                DeathDateRaw = t.deathdate ?? "",
                DeathPlace = t.deathplace ?? "",
            }).ToList();
        }

        /// <summary>
        /// Mapping target for the one-column kit query; sqlite-net fills K from the column alias K.
        /// </summary>
        private sealed class KitKeyRow
        {
            public string? K { get; set; }
        }
    }
}
