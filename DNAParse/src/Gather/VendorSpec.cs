using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SQLite;
using static DNAParse.Gather.GdatPush;

namespace DNAParse.Gather
{
    /// <summary>
    /// One vendor's reader over a gather SQLite file: which tables it needs, the kits the file
    /// holds, a kit's relatives, segments, in-common pairs and trees, and a fingerprint that
    /// changes whenever the kit's gathered data changes.
    /// </summary>
    public abstract class VendorSpec
    {
        /// <summary>Displayed vendor name, as the gather DB and DNA_Kits.company spell it.</summary>
        public abstract string Name { get; }

        /// <summary>gDAT source code of the vendor.</summary>
        public abstract int SourceCode { get; }

        /// <summary>Tables the vendor's read path requires.</summary>
        protected abstract string[] RequiredTables { get; }

        /// <summary>True when every required table exists in the gather file.</summary>
        public bool TablesPresent(SQLiteConnection gather) => RequiredTables.All(t => TableExists(gather, t));

        /// <summary>Tokens of the kit's rows; equal fingerprints mean unchanged data.</summary>
        public abstract string Fingerprint(SQLiteConnection gather, string kitKey);

        public abstract List<KitInfo> ListKits(SQLiteConnection gather);

        public abstract List<RelativeRow> ReadRelatives(SQLiteConnection gather, string kitKey);

        /// <summary>Vendors that give no segment data (Ancestry) read none.</summary>
        public virtual List<SegmentRow> ReadSegments(SQLiteConnection gather, string kitKey) => new List<SegmentRow>();

        public abstract List<IcwRow> ReadIcws(SQLiteConnection gather, string kitKey);

        /// <summary>Vendors whose gather holds no trees for a kit's matches read none.</summary>
        public virtual List<TreeRow> ReadTrees(SQLiteConnection gather, string kitKey, Action<string> log) => new List<TreeRow>();

        protected static bool TableExists(SQLiteConnection gather, string table) =>
            gather.ExecuteScalar<int>("SELECT count(*) FROM sqlite_master WHERE type='table' AND name = ?", table) > 0;

        /// <summary>
        /// "count:maxrowid" of the rows of <paramref name="table"/> matching <paramref name="where"/>.
        /// The max rowid moves when rows are rewritten (deleted and inserted again) even if their
        /// number stays the same.
        /// </summary>
        protected static string CountAndMax(SQLiteConnection gather, string table, string where, params object[] args)
        {
            var r = gather.Query<CountMaxRow>($"SELECT count(*) AS C, max(rowid) AS M FROM \"{table}\" WHERE {where}", args)[0];
            return r.C + ":" + r.M;
        }

        /// <summary>
        /// SHA-256 (hex) over the V column of every row <paramref name="sql"/> returns. The values
        /// are sorted first, so the hash does not depend on the order SQLite returns them in.
        /// </summary>
        protected static string ContentHash(SQLiteConnection gather, string sql, params object[] args)
        {
            var values = gather.Query<ValueRow>(sql, args).Select(v => v.V ?? "").ToList();
            values.Sort(StringComparer.Ordinal);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach (var v in values)
            {
                hash.AppendData(Encoding.UTF8.GetBytes(v));
                // Record separator, so "ab","c" and "a","bc" hash differently.
                hash.AppendData(new byte[] { 30 });
            }
            return Convert.ToHexString(hash.GetHashAndReset());
        }

        private sealed class CountMaxRow
        {
            public long C { get; set; }
            public long M { get; set; }
        }

        private sealed class ValueRow
        {
            public string V { get; set; }
        }
    }
}
