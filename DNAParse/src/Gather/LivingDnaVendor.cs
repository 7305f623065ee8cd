/*
 * Reads a LivingDNA gather database into GdatPush rows for one of your kits: barcode selects the
 * kit and matchBarcode the relative. Only LivingDNA_Matches is required. LivingDNA_Segments and
 * DNA_Kits are optional, and every use of them checks TableExists first. Without them, the code
 * falls back to the barcode as the name, an empty segment list, or "-" in the fingerprint.
 * ReadIcws never reads anything.
 */
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace DNAParse.Gather {
    // Living DNA. LivingDNA_Matches.barcode is YOUR kit; matchBarcode is the relative.
    // Segments, where gathered, hang off the match row by rel_id.
    public sealed class LivingDnaVendor : VendorSpec {
        public override string Name { get { return "LivingDNA"; } }
        public override int SourceCode { get { return 8; } }
        protected override string[] RequiredTables => new[] { "LivingDNA_Matches" };

        /// <summary>
        /// The second part covers only matches with a rel_id, the link to segment rows. A missing
        /// segments table gives "-", so the string still has three parts.
        /// </summary>
        public override string Fingerprint(SQLiteConnection gather, string kitKey)
            => string.Join("|",
                CountAndMax(gather, "LivingDNA_Matches", "barcode = ?", kitKey),
                CountAndMax(gather, "LivingDNA_Matches", "barcode = ? and rel_id is not null", kitKey),
                TableExists(gather, "LivingDNA_Segments")
                    ? CountAndMax(gather, "LivingDNA_Segments",
                        "rel_id in (select rel_id from LivingDNA_Matches where barcode = ?)", kitKey)
                    : "-");


        /// <summary>
        /// &amp;&amp; short-circuits, so DNA_Kits is queried only when it exists. An absent or
        /// empty name falls back to the barcode.
        /// </summary>
        public override List<GdatPush.KitInfo> ListKits(SQLiteConnection gather)
            => gather.Query<KitKeyRow>(
                    "SELECT DISTINCT barcode AS K FROM LivingDNA_Matches WHERE ifnull(barcode,'') <> ''")
                .Select(k => new GdatPush.KitInfo
                {
                    KitKey = k.K ?? "",
                    KitName = TableExists(gather, "DNA_Kits")
                        && gather.ExecuteScalar<string>(
                            "SELECT coalesce(max(name),'') FROM DNA_Kits WHERE company = 'LivingDNA' AND guid = ?", k.K) is string n
                        && n.Length > 0
                        ? n : k.K ?? "",
                }).ToList();

        /// <summary>
        /// Gender code 2 maps to F and 1 to M; any other value gives ''. Rows with an empty
        /// matchBarcode are dropped. ProfileUrl appends matchBarcode to a fixed profile path.
        /// </summary>
        public override List<GdatPush.RelativeRow> ReadRelatives(SQLiteConnection gather, string kitKey)
            => gather.Query<GdatPush.RelativeRow>(@"
select m.matchBarcode as RelativeKey, coalesce(m.Name,'') as RelativeName, '' as ContactName,
  case m.gender when 2 then 'F' when 1 then 'M' else '' end as Gender, '?' as Side, '' as Email,
  coalesce(m.mtHaplogroup,'') as MaternalHaplogroup, coalesce(m.yHaplogroup,'') as PaternalHaplogroup,
  cast(coalesce(m.dnaShared,0) as float) as SharedCM,
  cast(coalesce(m.segmentCount,0) as int) as Segments,
  cast(coalesce(m.sharedSegment,0) as float) as LongestSegment,
  '' as Notes, -- bio is the match's own profile text, not a note about the match
  'https://my.livingdna.com/family-matching/profile/' || m.matchBarcode as ProfileUrl
from LivingDNA_Matches m
where m.barcode = ? and ifnull(m.matchBarcode,'') <> ''", kitKey);

        /// <summary>
        /// CM is derived as cmStop minus cmStart, so a start of 10.5 and a stop of 25.0 give 14.5.
        /// SNPs is always 0. The join through rel_id supplies matchBarcode as Id2 and restricts
        /// rows to your kit.
        /// </summary>
        public override List<GdatPush.SegmentRow> ReadSegments(SQLiteConnection gather, string kitKey)
            => TableExists(gather, "LivingDNA_Segments")
                ? gather.Query<GdatPush.SegmentRow>(@"
select distinct m.matchBarcode as Id2, cast(coalesce(s.chromosome,0) as int) as Chr,
  cast(coalesce(s.bpStart,0) as int) as StartPoint, cast(coalesce(s.bpStop,0) as int) as EndPoint,
  cast(coalesce(s.cmStop,0) - coalesce(s.cmStart,0) as float) as CM, 0 as SNPs
from LivingDNA_Segments s
join LivingDNA_Matches m on m.rel_id = s.rel_id
where m.barcode = ? and ifnull(m.matchBarcode,'') <> ''", kitKey)
                : new List<GdatPush.SegmentRow>();

        /// <summary>
        /// Returns a new empty list for every kit.
        /// </summary>
        public override List<GdatPush.IcwRow> ReadIcws(SQLiteConnection gather, string kitKey)
            => new List<GdatPush.IcwRow>();

        /// <summary>
        /// Receives the single column aliased K from the ListKits query.
        /// </summary>
        private sealed class KitKeyRow {
            public string K { get; set; }
        }
    }
}
