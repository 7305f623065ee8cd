using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace DNAParse.Gather {
    // 23andMe. The stored shape:
    //
    //   MeAnd23W_Relatives.psid             your kit key, same on every relative
    //   MeAnd23W_Relatives.ehid             the relative's own key
    //   MeAnd23W_Relatives.DNAShared        a FRACTION of genome, NOT centimorgans
    //   MeAnd23W_Relatives.Name             "First Last" - combined, not split
    //   MeAnd23W_Relatives.Notes            the user's own annotation
    //   MeAnd23W_Relatives.FamilyLocations  place names
    //   MeAnd23W_Relatives.FamilySurnames   surnames
    //   MeAnd23W_Relatives.Ancestry         ancestry breakdown
    //   MeAnd23W_FIANew.ShareID1            your kit key
    //   MeAnd23W_FIANew.ShareID             the relative's key
    //   MeAnd23W_FIANew.GeneticDistance     centimorgans, but a STRING - cast required
    //   MeAnd23W_ICW.id1,id2                the two keys
    //   MeAnd23W_ICW.percent_shared         likewise a fraction - total cM = that * 7440
    public sealed class TwentyThreeAndMeVendor : VendorSpec {
        public override string Name { get { return "23andMe"; } }
        public override int SourceCode { get { return 1; } }
        protected override string[] RequiredTables
            => new[] { "MeAnd23W_Relatives", "MeAnd23W_FIANew", "MeAnd23W_ICW" };

        // 23andMe stores a FRACTION of genome here, not centimorgans.
        // 7,440 = nominal autosomal genome length in centimorgans.
        private const string DnaSharedToCmExpr =
            "cast(" + "coalesce(nullif(r.DNAShared,''),'0') as float) * 7440.0";

        // Counts AND maxima — a count-only fingerprint misses an in-place value change.
        public override string Fingerprint(SQLiteConnection gather, string kitKey)
            => string.Join("|", new[] {
                "icwcm1",
                CountAndMax(gather, "MeAnd23W_Relatives", "psid = ?", kitKey),
                CountAndMax(gather, "MeAnd23W_FIANew", "ShareID1 = ?", kitKey),
                CountAndMax(gather, "MeAnd23W_ICW", "id1 in (select ehid from MeAnd23W_Relatives where psid = ?)", kitKey)
            });

        /// <summary>
        /// No name source is read for 23andMe, so the kit name is the key itself.
        /// </summary>
        public override List<GdatPush.KitInfo> ListKits(SQLiteConnection gather)
            => gather.Query<KitKeyRow>(
                    "SELECT DISTINCT psid AS K FROM MeAnd23W_Relatives WHERE ifnull(psid,'') <> ''")
                .Select(k => new GdatPush.KitInfo { KitKey = k.K ?? "", KitName = k.K ?? "" }).ToList();

        /// <summary>
        /// Parameter order matters. The first kitKey fills the ? inside the join subquery, the
        /// second fills the outer where. LongestSegment is 0 for a relative with no FIANew rows.
        /// nullif keeps empty GeneticDistance strings out of max.
        /// </summary>
        public override List<GdatPush.RelativeRow> ReadRelatives(SQLiteConnection gather, string kitKey)
            => gather.Query<GdatPush.RelativeRow>($@"
select r.ehid as RelativeKey, coalesce(r.Name,'') as RelativeName, '' as ContactName,
  upper(substr(coalesce(r.Sex,''),1,1)) as Gender, '?' as Side, '' as Email,
  coalesce(r.MaternalHaplogroup,'') as MaternalHaplogroup,
  coalesce(r.PaternalHaplogroup,'') as PaternalHaplogroup,
  ({DnaSharedToCmExpr}) as SharedCM,
  cast(coalesce(nullif(r.SegmentsShared,''),'0') as int) as Segments,
  -- 23andMe gives no longest segment; the gathered segments do, where there are any.
  cast(coalesce(mx.cm, 0) as float) as LongestSegment,
  coalesce(r.Notes,'') as Notes, coalesce(r.FamilySurnames,'') as Surnames,
  coalesce(r.Ancestry,'') as Ethnicity, coalesce(r.FamilyLocations,'') as Locations
from MeAnd23W_Relatives r
-- One pass over the kit's segments, not one per match.
left join (select ShareID, max(cast(nullif(GeneticDistance,'') as float)) as cm from MeAnd23W_FIANew
           where ShareID1 = ? group by ShareID) mx on mx.ShareID = r.ehid
where r.psid = ?", kitKey, kitKey);

        /// <summary>
        /// Every column is stored as text and cast here. Null and empty both become 0.
        /// </summary>
        public override List<GdatPush.SegmentRow> ReadSegments(SQLiteConnection gather, string kitKey)
            => gather.Query<GdatPush.SegmentRow>(@"
select f.ShareID as Id2,
  cast(coalesce(nullif(f.Chromosome,''),'0') as int) as Chr,
  cast(coalesce(nullif(f.StartPoint,''),'0') as int) as StartPoint,
  cast(coalesce(nullif(f.EndPoint,''),'0') as int) as EndPoint,
  cast(coalesce(nullif(f.GeneticDistance,''),'0') as float) as CM,
  cast(coalesce(nullif(f.SNPs,''),'0') as int) as SNPs
from MeAnd23W_FIANew f where f.ShareID1 = ?", kitKey);

        /// <summary>
        /// TotalCM takes totalCM first, then the fraction times 7440 (0.005 gives 37.2), and
        /// otherwise 0. Only id1 is limited to this kit's relatives.
        /// </summary>
        public override List<GdatPush.IcwRow> ReadIcws(SQLiteConnection gather, string kitKey)
            => gather.Query<GdatPush.IcwRow>($@"
select i.id1 as Id1, i.id2 as Id2, cast(coalesce(i.totalCM, i.percent_shared * 7440, 0) as float) as TotalCM, 0 as Segments
from MeAnd23W_ICW i
where i.id1 in (select ehid from MeAnd23W_Relatives where psid = ?)", kitKey);

        private sealed class KitKeyRow {
            public string K { get; set; }
        }
    }
}
