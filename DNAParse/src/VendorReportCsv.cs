using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CsvHelper;

namespace DNAParse
{
    /// <summary>
    /// Writes the report rows of the GEDmatch, MyHeritage and 23andMe gatherers: one column per
    /// public property, with a header line, UTF-8 with a byte order mark so spreadsheets read
    /// names with accents.
    /// </summary>
    internal static class VendorReportCsv
    {
        public static void Write<T>(string path, IEnumerable<T> rows)
        {
            using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
            using var csv = new CsvWriter(writer, CultureInfo.InvariantCulture);
            csv.WriteRecords(rows);
        }

        /// <summary>
        /// The report file name for a kit: the kit's name with the characters a file name cannot
        /// hold removed, e.g. "Ann/Bo" gives "AnnBo".
        /// </summary>
        public static string FileName(string exportDir, string kitName, string suffix)
        {
            var clean = new string((kitName ?? "").Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)).ToArray()).Trim();
            return Path.Combine(exportDir, $"{clean}_{suffix}.csv");
        }
    }
}
