/*
 * Reads a GEDmatch gather database into GdatPush rows for one of your kits, chosen by matching
 * kitKey against kita. ListKits finds the kits from distinct kita values in GM_Match and names
 * them from GM_Kit. ReadRelatives, ReadSegments and ReadIcws each filter by that kit key.
 * Fingerprint joins one CountAndMax summary per data table into a '|'-separated string.
 */
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace DNAParse.Gather {
    // GEDmatch. GM_Match.kita is YOUR kit; GM_Match.kitb is the other kit. GM_Segment holds
    // one row per segment per pair, with kita and kitb on each segment row, so the match
    // falls out already keyed - no join back to the match row.
    public sealed class GedmatchVendor : VendorSpec {
        public override string Name { get { return "GEDmatch"; } }
        public override int SourceCode { get { return 3; } }
        protected override string[] RequiredTables
            => new[] { "GM_Match", "GM_Segment", "GM_ICW", "GM_Kit" };

        /// <summary>
        /// The ICW part filters on the kit's matches, not on kitKey itself, because GM_ICW rows are
        /// keyed by the two relatives.
        /// </summary>
        public override string Fingerprint(SQLiteConnection gather, string kitKey)
            => string.Join("|",
                CountAndMax(gather, "GM_Match", "kita = ?", kitKey),
                CountAndMax(gather, "GM_Segment", "kita = ?", kitKey),
                CountAndMax(gather, "GM_ICW",
                    "kita in (select kitb from GM_Match where kita = ?)", kitKey));


        /// <summary>
        /// coalesce(max(name),'') returns '' when GM_Kit has no row for the kit. The Length check
        /// then falls back to the key, so kit "X" with no name is listed as "X".
        /// </summary>
        public override List<GdatPush.KitInfo> ListKits(SQLiteConnection gather)
            => gather.Query<KitKeyRow>(
                    "SELECT DISTINCT kita AS K FROM GM_Match WHERE ifnull(kita,'') <> ''")
                .Select(k => new GdatPush.KitInfo
                {
                    KitKey = k.K ?? "",
                    KitName = gather.ExecuteScalar<string>(
                        "SELECT coalesce(max(name),'') FROM GM_Kit WHERE kit_num = ?", k.K) is string n && n.Length > 0
                        ? n : k.K ?? "",
                }).ToList();

        /// <summary>
        /// GM_Kit is grouped by kit_num with max(), so duplicate kit rows cannot multiply a match.
        /// The left join keeps matches with no kit row, giving them empty fields. Gender keeps the
        /// first letter, uppercased, so "female" becomes "F". Segments is counted for each pair
        /// from GM_Segment.
        /// </summary>
        public override List<GdatPush.RelativeRow> ReadRelatives(SQLiteConnection gather, string kitKey)
            => gather.Query<GdatPush.RelativeRow>(@"
select m.kitb as RelativeKey, coalesce(k.name,'') as RelativeName, '' as ContactName,
  upper(substr(coalesce(k.sex,''),1,1)) as Gender, '?' as Side, coalesce(k.email,'') as Email,
  coalesce(k.mtHaplo,'') as MaternalHaplogroup, coalesce(k.YHaplo,'') as PaternalHaplogroup,
  cast(coalesce(m.shared,0) as float) as SharedCM,
  (select count(*) from GM_Segment s where s.kita = m.kita and s.kitb = m.kitb) as Segments,
  cast(coalesce(m.largest,0) as float) as LongestSegment
from GM_Match m
left join (select kit_num, max(name) as name, max(sex) as sex, max(email) as email,
                  max(mtHaplo) as mtHaplo, max(YHaplo) as YHaplo from GM_Kit group by kit_num) k
  on k.kit_num = m.kitb
where m.kita = ?", kitKey);

        /// <summary>
        /// distinct drops repeated segment rows, and null columns become 0.
        /// </summary>
        public override List<GdatPush.SegmentRow> ReadSegments(SQLiteConnection gather, string kitKey)
            => gather.Query<GdatPush.SegmentRow>(@"
select distinct s.kitb as Id2, cast(coalesce(s.chromosome,0) as int) as Chr,
  cast(coalesce(s.p1,0) as int) as StartPoint, cast(coalesce(s.p2,0) as int) as EndPoint,
  cast(coalesce(s.cm,0) as float) as CM, cast(coalesce(s.snps,0) as int) as SNPs
from GM_Segment s where s.kita = ?", kitKey);

        /// <summary>
        /// Both ends of a pair must be among the kit's matches, so kitKey is bound twice. Segments
        /// is always 0.
        /// </summary>
        public override List<GdatPush.IcwRow> ReadIcws(SQLiteConnection gather, string kitKey)
            => gather.Query<GdatPush.IcwRow>(@"
select distinct gi.kita as Id1, gi.kitb as Id2, cast(coalesce(gi.totalCM,0) as float) as TotalCM, 0 as Segments
from GM_ICW gi
where gi.kita in (select kitb from GM_Match where kita = ?)
  and gi.kitb in (select kitb from GM_Match where kita = ?)", kitKey, kitKey);

        /// <summary>
        /// Receives the single column aliased K from the ListKits query.
        /// </summary>
        private sealed class KitKeyRow {
            public string K { get; set; }
        }
    }
}
