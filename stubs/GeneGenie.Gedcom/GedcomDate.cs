// Stand-in for GeneGenie.Gedcom's GedcomDate, which no registry serves here: parses a GEDCOM date
// value ("12 MAR 1901", "ABT 1850", "BET 1850 AND 1860", "MAR 1901", "1850") into its first date.
// Written from what AlnoTro calls; it is not the package's code.
using System.Globalization;
using System.Text.RegularExpressions;

namespace GeneGenie.Gedcom
{
    public class GedcomDate
    {
        private static readonly string[] Months = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };

        private static readonly Regex Qualifier = new Regex(@"^(ABT|ABOUT|EST|CAL|CIRCA|C\.|BEF|BEFORE|AFT|AFTER|FROM|TO|BET|BETWEEN|INT)\.?\s+", RegexOptions.IgnoreCase);

        /// <summary>The first (or only) date of the last value parsed; null when it held none.</summary>
        public DateTime? DateTime1 { get; private set; }

        public void ParseDateString(string value)
        {
            DateTime1 = null;
            if (string.IsNullOrWhiteSpace(value)) return;

            string text = value.Trim();
            while (Qualifier.IsMatch(text)) text = Qualifier.Replace(text, "");
            // A range or period keeps its first date.
            text = Regex.Split(text, @"\s+(AND|TO|-)\s+", RegexOptions.IgnoreCase)[0].Trim();

            if (DateTime.TryParseExact(text, new[] { "yyyy-MM-dd", "yyyy-M-d", "yyyy/MM/dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var iso))
            {
                DateTime1 = iso;
                return;
            }

            var parts = text.Split(new[] { ' ', ',', '-', '/' }, StringSplitOptions.RemoveEmptyEntries);
            int year = 0, month = 1, day = 1;
            bool haveYear = false;
            foreach (var part in parts)
            {
                int m = Array.FindIndex(Months, mo => part.StartsWith(mo, StringComparison.OrdinalIgnoreCase));
                if (m >= 0) { month = m + 1; continue; }
                if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int n)) return;
                if (part.Length >= 3) { year = n; haveYear = true; }
                else day = n;
            }
            if (!haveYear || year < 1 || day < 1 || day > DateTime.DaysInMonth(year, month)) return;
            DateTime1 = new DateTime(year, month, day);
        }
    }
}
