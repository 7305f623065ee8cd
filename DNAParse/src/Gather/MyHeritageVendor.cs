/*
 * Reads the MH_* tables of a gather into vendor-neutral rows, scoping each query to the kit
 * through MH_Match.testid, either directly or through its matchid set. Relatives take their
 * longest segment from the gathered segments when the match row stores none. Trees need both
 * MH_Tree and MH_Ancestors. Matches reach trees through their tree url, persons from all linked
 * trees are pooled by personId, and each match with a person url is walked from the id parsed out
 * of that url. Fingerprint scopes its tree parts through the same url join.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static DNAParse.Gather.GdatPush;
using SQLite;

namespace DNAParse.Gather
{
    /// <summary>MyHeritage vendor adapter.</summary>
    public sealed class MyHeritageVendor : VendorSpec
    {
        /// <summary>Displayed vendor name.</summary>
        public override string Name => "MyHeritage";

        /// <summary>Source code of the vendor.</summary>
        public override int SourceCode => 6;

        /// <summary>Tables the vendor's read path requires.</summary>
        protected override string[] RequiredTables => new[] { "MH_Match", "MH_Chromo", "MH_ICW" };

        /// <inheritdoc />
        public override string Fingerprint(SQLiteConnection gather, string kitKey)
        {
            // Both tree parts are "-" unless both tree tables exist, the same condition that
            // guards ReadTrees.
            bool tree = TableExists(gather, "MH_Tree") && TableExists(gather, "MH_Ancestors");
            return string.Join("|", new[]
            {
                "tree1",
                CountAndMax(gather, "MH_Match", "testid = ?", kitKey),
                CountAndMax(gather, "MH_Chromo", "guid1 = ?", kitKey),
                CountAndMax(gather, "MH_ICW", "id1 in (select matchid from MH_Match where testid = ?)", kitKey),
                tree ? CountAndMax(gather, "MH_Tree", "id in (select t.id from MH_Tree t join MH_Match m on m.tree_url = t.treeurl where m.testid = ?)", kitKey) : "-",
                tree ? CountAndMax(gather, "MH_Ancestors", "treeid in (select t.id from MH_Tree t join MH_Match m on m.tree_url = t.treeurl where m.testid = ?)", kitKey) : "-",
            });
        }

        /// <inheritdoc />
        public override List<KitInfo> ListKits(SQLiteConnection gather)
        {
            // Kits are the distinct non-blank testid values. No name source is read, so the kit
            // key is also the kit name.
            var raw = gather.Query<KitKeyRow>("SELECT DISTINCT testid AS K FROM MH_Match WHERE ifnull(testid,'') <> ''");
            return raw.Select(k => new KitInfo { KitKey = k.K ?? "", KitName = k.K ?? "" }).ToList();
        }

        /// <inheritdoc />
        public override List<RelativeRow> ReadRelatives(SQLiteConnection gather, string kitKey)
        {
            // kitKey is bound twice, in the order the ? marks appear: first in the segment
            // subquery, then in the outer where. nullif(m.largestCM,0) treats a stored 0 as
            // missing. So a match with largestCM 0 and segments of 8.2 and 15.1 cM reports 15.1,
            // and one with no segments reports 0.
            return gather.Query<RelativeRow>(@"
select m.matchid as RelativeKey, coalesce(m.name,'') as RelativeName, coalesce(m.manager,'') as ContactName,
  upper(substr(coalesce(m.gender,''),1,1)) as Gender, '?' as Side,
  cast(coalesce(m.totalCM,0) as float) as SharedCM, cast(coalesce(m.num_segments,0) as int) as Segments,
  -- MyHeritage rarely gives the longest segment; the gathered segments do.
  cast(coalesce(nullif(m.largestCM,0), mx.cm, 0) as float) as LongestSegment,
  coalesce(m.notes,'') as Notes,
  coalesce(m.surnames,'') as Surnames, coalesce(m.tree_url,'') as TreeUrl, coalesce(m.person_url,'') as ProfileUrl
from MH_Match m
-- One pass over the kit's segments, not one per match.
left join (select guid2, max(cm) as cm from MH_Chromo where guid1 = ? group by guid2) mx on mx.guid2 = m.matchid
where m.testid = ?", kitKey, kitKey);
        }

        /// <inheritdoc />
        public override List<SegmentRow> ReadSegments(SQLiteConnection gather, string kitKey) =>
            gather.Query<SegmentRow>(@"
select mc.guid2 as Id2, cast(coalesce(mc.chromosome,0) as int) as Chr,
  cast(coalesce(mc.start,0) as int) as StartPoint, cast(coalesce(mc.end,0) as int) as EndPoint,
  cast(coalesce(mc.cm,0) as float) as CM, cast(coalesce(mc.snps,0) as int) as SNPs
from MH_Chromo mc where mc.guid1 = ?", kitKey);

        /// <inheritdoc />
        public override List<IcwRow> ReadIcws(SQLiteConnection gather, string kitKey) =>
            gather.Query<IcwRow>(@"
select i.id1 as Id1, i.id2 as Id2, cast(coalesce(i.totalCM,0) as float) as TotalCM,
  cast(coalesce(i.triSegments,0) as int) as Segments
from MH_ICW i where i.id1 in (select matchid from MH_Match where testid = ?)", kitKey);

        /// <inheritdoc />
        public override List<TreeRow> ReadTrees(SQLiteConnection gather, string kitKey, Action<string> log)
        {
            var output = new List<TreeRow>();

            var hasTree = TableExists(gather, "MH_Tree") && TableExists(gather, "MH_Ancestors");
            if (!hasTree)
                return output;

            // Every relative with a person_url is walked from the root person read out of that url.
            var matches = gather.Query<TreeMeta>(@"
select matchid as RelativeKey, coalesce(person_url,'') as RootPersonId
from MH_Match where testid = ? and ifnull(person_url,'') <> ''", kitKey);
            if (matches.Count == 0)
                return output;

            // The persons of the trees linked to the kit's matches, joined on the tree url.
            var nodes = gather.Query<PersonNode>(@"
select a.personId as PersonId, coalesce(a.given,'') as GivenName,
       coalesce(a.surname,'') as Surname, coalesce(a.birthdate,'') as BirthDateRaw,
       coalesce(a.birthplace,'') as BirthPlace, coalesce(a.deathdate,'') as DeathDateRaw,
       coalesce(a.deathplace,'') as DeathPlace, coalesce(a.fatherId,'') as FatherId,
       coalesce(a.motherId,'') as MotherId
from MH_Ancestors a
inner join MH_Tree t on a.treeid = t.id
inner join MH_Match m on m.tree_url = t.treeurl
where m.testid = ?", kitKey);
            // A personId can repeat (per-match copies); the last one read is kept.
            var byId = new Dictionary<string, PersonNode>(StringComparer.OrdinalIgnoreCase);
            // Empty ids are skipped, since no walk could look them up. The pooled dictionary is
            // shared by the walks of every match, whichever tree a person came from.
            foreach (var n in nodes)
            {
                if (!string.IsNullOrEmpty(n.PersonId))
                    byId[n.PersonId!] = n;
            }

            foreach (var m in matches)
            {
                // A url that parses to an empty id starts no walk, so that match contributes no
                // tree rows.
                var root = ParseMhPersonId(m.RootPersonId);
                if (!string.IsNullOrEmpty(root))
                    WalkAhnentafel(byId, root, 1, m.RelativeKey, output);
            }
            return output;
        }

        // Remove the pedigree-tree url prefix and keep the first 17 characters of the id.
        private static string ParseMhPersonId(string? personUrl)
        {
            // Null, empty or whitespace-only urls give '', which the caller treats as having no
            // root.
            if (string.IsNullOrWhiteSpace(personUrl)) return string.Empty;
            // Replace removes the prefix wherever it occurs. A url without the prefix passes
            // through unchanged and is still cut to 17 characters.
            var id = personUrl!.Replace("https://www.myheritage.com/pedigree-tree-", "");
            return id.Length > 17 ? id.Substring(0, 17) : id;
        }

        private sealed class KitKeyRow
        {
            public string? K { get; set; }
        }

        /// <summary>
        /// Row of the match query: RelativeKey is the matchid, and RootPersonId holds the full
        /// person url until ParseMhPersonId cuts it down.
        /// </summary>
        private sealed class TreeMeta
        {
            public string? RelativeKey { get; set; }
            public string? RootPersonId { get; set; }
        }
    }
}
