using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DatabaseCore;
using ElvoNo.CLM3D;
using Newtonsoft.Json.Linq;

namespace DNAParse
{
    /// <summary>
    /// A family tree held as DGIndividual rows (keyed by personId in <see cref="dgil"/>) plus the
    /// DGTree row that describes it. Filled from a GEDCOM 5.5 file (LoadFile), from WikiTree
    /// (LoadWikiTree) or from a cluster's shared ancestors (CreateCluster); written out as a
    /// GEDCOM file (SaveFile) or stored in the gather database (DGSaveToDB).
    /// </summary>
    public class DGedcom
    {
        /// <summary>The tree's persons, keyed by personId (for a GEDCOM file, the INDI xref without @).</summary>
        public Dictionary<string, DGIndividual> dgil = new Dictionary<string, DGIndividual>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The tree row that DGSaveToDB stores.</summary>
        public DGTree dgt = new DGTree();

        private readonly string _exportDir;
        private readonly string _dbName;

        private const string WikiTreeApiUrl = "https://api.wikitree.com/api.php";
        private static readonly HttpClient _http = CreateHttpClient();

        public DGedcom()
        {
        }

        /// <param name="exportDir">Folder of the gather database (used by DGSaveToDB).</param>
        /// <param name="dbName">File name of the gather database.</param>
        public DGedcom(string exportDir, string dbName)
        {
            _exportDir = exportDir;
            _dbName = dbName;
        }

        private static HttpClient CreateHttpClient()
        {
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("AlnoTro/4.x (+https://www.alnotro.com)");
            return c;
        }

        // =====================================================================================
        // GEDCOM reading
        // =====================================================================================

        /// <summary>
        /// Reads a GEDCOM 5.5 file into <see cref="dgil"/>: INDI records (NAME with GIVN/SURN,
        /// SEX, BIRT and DEAT with DATE and PLAC) and FAM records (HUSB, WIFE, CHIL), which give
        /// each child its fatherId/motherId and each partner a spouseId. Returns "Success", or the
        /// reason the file could not be read.
        /// </summary>
        public string LoadFile(string path)
        {
            dgil.Clear();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return $"File not found: {path}";

            List<GedLine> lines;
            try
            {
                lines = ReadLines(File.ReadAllBytes(path));
            }
            catch (Exception ex)
            {
                return $"Unable to read file: {ex.Message}";
            }

            if (lines.Count == 0 || lines[0].Level != 0 || lines[0].Tag != "HEAD")
                return "Not a GEDCOM file: it does not start with a HEAD record.";

            var families = new List<GedFamily>();
            var famcByPerson = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var famsByPerson = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            int i = 0;
            while (i < lines.Count)
            {
                var rec = lines[i];
                int end = i + 1;
                while (end < lines.Count && lines[end].Level > 0) end++;

                if (rec.Level == 0 && rec.Tag == "INDI" && !string.IsNullOrEmpty(rec.XRef))
                {
                    var ind = ParseIndividual(lines, i, end, famcByPerson, famsByPerson);
                    if (!dgil.ContainsKey(ind.personId!))
                        dgil[ind.personId!] = ind;
                }
                else if (rec.Level == 0 && rec.Tag == "FAM" && !string.IsNullOrEmpty(rec.XRef))
                {
                    families.Add(ParseFamily(lines, i, end));
                }
                i = end;
            }

            LinkFamilies(families, famcByPerson, famsByPerson);

            dgt = new DGTree
            {
                name = Path.GetFileNameWithoutExtension(path),
                source = "gedcom",
                sourceFilePath = path,
                CreateDate = DateTime.Now,
                UpdateDate = DateTime.Now
            };
            return "Success";
        }

        private class GedLine
        {
            public int Level;
            public string XRef;
            public string Tag;
            public string Value;
        }

        private class GedFamily
        {
            public string Id;
            public string Husband;
            public string Wife;
            public List<string> Children = new List<string>();
        }

        /// <summary>
        /// Splits the file into GEDCOM lines ("level [@xref@] TAG [value]"). A byte-order mark
        /// picks the encoding; otherwise UTF-8 is tried and Latin-1 used when the bytes are not
        /// valid UTF-8. CONC and CONT lines are joined onto the line they continue.
        /// </summary>
        private static List<GedLine> ReadLines(byte[] bytes)
        {
            string text;
            if (bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF)
                text = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
            else if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
                text = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
            else if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
                text = Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
            else
            {
                try
                {
                    text = new UTF8Encoding(false, true).GetString(bytes);
                }
                catch (DecoderFallbackException)
                {
                    text = Encoding.Latin1.GetString(bytes);
                }
            }

            var result = new List<GedLine>();
            foreach (var raw in text.Split('\n'))
            {
                string line = raw.Trim('\r', ' ', '\t', '\uFEFF');
                if (line.Length == 0) continue;

                int sp = line.IndexOf(' ');
                string levelText = sp < 0 ? line : line.Substring(0, sp);
                if (!int.TryParse(levelText, NumberStyles.None, CultureInfo.InvariantCulture, out int level))
                    continue;
                string rest = sp < 0 ? string.Empty : line.Substring(sp + 1).TrimStart();

                string xref = null;
                if (rest.StartsWith("@"))
                {
                    int close = rest.IndexOf('@', 1);
                    if (close > 0)
                    {
                        xref = rest.Substring(1, close - 1);
                        rest = rest.Substring(close + 1).TrimStart();
                    }
                }

                int tsp = rest.IndexOf(' ');
                string tag = (tsp < 0 ? rest : rest.Substring(0, tsp)).ToUpperInvariant();
                // One delimiter space separates tag and value; the value keeps any further spaces.
                string value = tsp < 0 ? string.Empty : rest.Substring(tsp + 1);
                value = value.Replace("@@", "@");

                if ((tag == "CONC" || tag == "CONT") && result.Count > 0)
                {
                    var prev = result[result.Count - 1];
                    prev.Value += (tag == "CONT" ? "\n" : string.Empty) + value;
                    continue;
                }

                result.Add(new GedLine { Level = level, XRef = xref, Tag = tag, Value = value });
            }
            return result;
        }

        private static DGIndividual ParseIndividual(List<GedLine> lines, int start, int end,
            Dictionary<string, List<string>> famcByPerson, Dictionary<string, List<string>> famsByPerson)
        {
            string id = lines[start].XRef;
            var ind = new DGIndividual { personId = id, source = "gedcom" };
            bool haveName = false, haveBirth = false, haveDeath = false;

            int k = start + 1;
            while (k < end)
            {
                var l = lines[k];
                int subEnd = k + 1;
                while (subEnd < end && lines[subEnd].Level > l.Level) subEnd++;

                if (l.Level == 1)
                {
                    switch (l.Tag)
                    {
                        case "NAME":
                            // Only the first NAME is used; GIVN and SURN under it override the
                            // parts read from the "Given /Surname/" form.
                            if (!haveName)
                            {
                                haveName = true;
                                SplitName(l.Value, out string given, out string surname);
                                for (int s = k + 1; s < subEnd; s++)
                                {
                                    if (lines[s].Level != 2) continue;
                                    if (lines[s].Tag == "GIVN" && lines[s].Value.Trim().Length > 0) given = lines[s].Value.Trim();
                                    if (lines[s].Tag == "SURN" && lines[s].Value.Trim().Length > 0) surname = lines[s].Value.Trim();
                                }
                                ind.given = given;
                                ind.surname = surname;
                            }
                            break;
                        case "SEX":
                            string sex = l.Value.Trim().ToUpperInvariant();
                            ind.sex = sex.StartsWith("M") ? "M" : sex.StartsWith("F") ? "F" : "U";
                            break;
                        case "BIRT":
                            if (!haveBirth)
                            {
                                haveBirth = true;
                                ReadEvent(lines, k, subEnd, out string date, out string place);
                                ind.birthdate = date;
                                ind.birthplace = place;
                                ParseDateRange(date, out var d1, out var d2);
                                ind.birthdt1 = d1;
                                ind.birthdt2 = d2;
                            }
                            break;
                        case "DEAT":
                            if (!haveDeath)
                            {
                                haveDeath = true;
                                ReadEvent(lines, k, subEnd, out string date, out string place);
                                ind.deathdate = date;
                                ind.deathplace = place;
                                ParseDateRange(date, out var d1, out var d2);
                                ind.deathdt1 = d1;
                                ind.deathdt2 = d2;
                            }
                            break;
                        case "FAMC":
                            AddPointer(famcByPerson, id, l.Value);
                            break;
                        case "FAMS":
                            AddPointer(famsByPerson, id, l.Value);
                            break;
                    }
                }
                k = subEnd;
            }

            if (string.IsNullOrEmpty(ind.sex)) ind.sex = "U";
            return ind;
        }

        private static GedFamily ParseFamily(List<GedLine> lines, int start, int end)
        {
            var fam = new GedFamily { Id = lines[start].XRef };
            for (int k = start + 1; k < end; k++)
            {
                var l = lines[k];
                if (l.Level != 1) continue;
                string ptr = Pointer(l.Value);
                if (ptr == null) continue;
                if (l.Tag == "HUSB" && fam.Husband == null) fam.Husband = ptr;
                else if (l.Tag == "WIFE" && fam.Wife == null) fam.Wife = ptr;
                else if (l.Tag == "CHIL") fam.Children.Add(ptr);
            }
            return fam;
        }

        /// <summary>
        /// A child takes its parents from the first family it names in FAMC (or, with no FAMC, the
        /// first FAM that lists it as CHIL). A partner's spouseId is the other partner of the first
        /// family it names in FAMS (or the first FAM it heads).
        /// </summary>
        private void LinkFamilies(List<GedFamily> families,
            Dictionary<string, List<string>> famcByPerson, Dictionary<string, List<string>> famsByPerson)
        {
            var famById = new Dictionary<string, GedFamily>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in families)
                if (!famById.ContainsKey(f.Id)) famById[f.Id] = f;

            var parentsSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var spouseSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var kv in famcByPerson)
            {
                if (!dgil.TryGetValue(kv.Key, out var child)) continue;
                foreach (var famId in kv.Value)
                {
                    if (!famById.TryGetValue(famId, out var fam)) continue;
                    SetParents(child, fam);
                    parentsSet.Add(kv.Key);
                    break;
                }
            }
            foreach (var kv in famsByPerson)
            {
                if (!dgil.TryGetValue(kv.Key, out var person)) continue;
                foreach (var famId in kv.Value)
                {
                    if (!famById.TryGetValue(famId, out var fam)) continue;
                    string other = string.Equals(fam.Husband, kv.Key, StringComparison.OrdinalIgnoreCase) ? fam.Wife : fam.Husband;
                    if (other != null && dgil.ContainsKey(other))
                    {
                        person.spouseId = other;
                        spouseSet.Add(kv.Key);
                        break;
                    }
                }
            }

            foreach (var fam in families)
            {
                foreach (var c in fam.Children)
                {
                    if (parentsSet.Contains(c) || !dgil.TryGetValue(c, out var child)) continue;
                    SetParents(child, fam);
                    parentsSet.Add(c);
                }
                if (fam.Husband != null && fam.Wife != null && dgil.ContainsKey(fam.Husband) && dgil.ContainsKey(fam.Wife))
                {
                    if (spouseSet.Add(fam.Husband)) dgil[fam.Husband].spouseId = fam.Wife;
                    if (spouseSet.Add(fam.Wife)) dgil[fam.Wife].spouseId = fam.Husband;
                }
            }
        }

        private void SetParents(DGIndividual child, GedFamily fam)
        {
            if (fam.Husband != null && dgil.ContainsKey(fam.Husband)) child.fatherId = fam.Husband;
            if (fam.Wife != null && dgil.ContainsKey(fam.Wife)) child.motherId = fam.Wife;
        }

        private static void ReadEvent(List<GedLine> lines, int start, int end, out string date, out string place)
        {
            date = null;
            place = null;
            int eventLevel = lines[start].Level;
            for (int s = start + 1; s < end; s++)
            {
                if (lines[s].Level != eventLevel + 1) continue;
                if (lines[s].Tag == "DATE" && date == null) date = lines[s].Value.Trim();
                if (lines[s].Tag == "PLAC" && place == null) place = lines[s].Value.Trim();
            }
        }

        private static void AddPointer(Dictionary<string, List<string>> map, string person, string value)
        {
            string ptr = Pointer(value);
            if (ptr == null) return;
            if (!map.TryGetValue(person, out var list)) { list = new List<string>(); map[person] = list; }
            list.Add(ptr);
        }

        private static string Pointer(string value)
        {
            string v = value?.Trim() ?? string.Empty;
            if (v.Length < 3 || v[0] != '@' || v[v.Length - 1] != '@') return null;
            return v.Substring(1, v.Length - 2);
        }

        /// <summary>
        /// "John Henry /Smith/ Jr." gives given "John Henry" and surname "Smith" (the suffix after
        /// the surname is left out); "/Smith/ John" gives given "John".
        /// </summary>
        private static void SplitName(string value, out string given, out string surname)
        {
            string v = value ?? string.Empty;
            int a = v.IndexOf('/');
            int b = a >= 0 ? v.IndexOf('/', a + 1) : -1;
            if (a >= 0 && b > a)
            {
                surname = v.Substring(a + 1, b - a - 1).Trim();
                given = v.Substring(0, a).Trim();
                if (given.Length == 0) given = v.Substring(b + 1).Trim();
            }
            else if (a >= 0)
            {
                surname = v.Substring(a + 1).Trim();
                given = v.Substring(0, a).Trim();
            }
            else
            {
                surname = string.Empty;
                given = v.Trim();
            }
            given = System.Text.RegularExpressions.Regex.Replace(given, @"\s+", " ");
        }

        private static readonly string[] Months = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
        private static readonly string[] MonthNames = { "JANUARY", "FEBRUARY", "MARCH", "APRIL", "MAY", "JUNE", "JULY", "AUGUST", "SEPTEMBER", "OCTOBER", "NOVEMBER", "DECEMBER" };

        /// <summary>
        /// The earliest and latest day a GEDCOM date can mean: "12 MAR 1850" is that day, "MAR
        /// 1850" the month, "1850" (also ABT/EST/CAL 1850) the year, "BET 1850 AND 1855" and "FROM
        /// 1850 TO 1855" the span. BEF leaves the start and AFT the end at default(DateTime), as
        /// does a date that cannot be read.
        /// </summary>
        private static void ParseDateRange(string date, out DateTime from, out DateTime to)
        {
            from = default;
            to = default;
            if (string.IsNullOrWhiteSpace(date)) return;

            string d = System.Text.RegularExpressions.Regex.Replace(date.ToUpperInvariant(), @"@#D[^@]*@", " ");
            d = d.Replace("(", " ").Replace(")", " ").Trim();
            var tokens = d.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (tokens.Count == 0) return;

            string first = tokens[0];
            if (first == "BET" || first == "FROM")
            {
                int sep = tokens.FindIndex(t => t == "AND" || t == "TO");
                if (sep > 0)
                {
                    if (ParseSimpleDate(tokens.Skip(1).Take(sep - 1).ToList(), out var a1, out _)) from = a1;
                    if (ParseSimpleDate(tokens.Skip(sep + 1).ToList(), out _, out var b2)) to = b2;
                }
                else if (ParseSimpleDate(tokens.Skip(1).ToList(), out var f1, out var f2))
                {
                    from = f1;
                    if (first == "FROM") to = f2;
                }
                return;
            }
            if (first == "TO")
            {
                if (ParseSimpleDate(tokens.Skip(1).ToList(), out _, out var t2)) to = t2;
                return;
            }
            if (first == "BEF")
            {
                if (ParseSimpleDate(tokens.Skip(1).ToList(), out _, out var e2)) to = e2;
                return;
            }
            if (first == "AFT")
            {
                if (ParseSimpleDate(tokens.Skip(1).ToList(), out var s1, out _)) from = s1;
                return;
            }
            if (first == "ABT" || first == "EST" || first == "CAL" || first == "INT")
                tokens.RemoveAt(0);

            if (ParseSimpleDate(tokens, out var x1, out var x2))
            {
                from = x1;
                to = x2;
            }
        }

        private static bool ParseSimpleDate(List<string> tokens, out DateTime from, out DateTime to)
        {
            from = default;
            to = default;
            int day = 0, month = 0, year = 0;
            foreach (var t in tokens)
            {
                // GEDCOM's three-letter months; a month written out in full is read too.
                int mi = Array.IndexOf(Months, t.Length >= 3 ? t.Substring(0, 3) : t);
                if (mi >= 0 && (t.Length == 3 || MonthNames[mi].StartsWith(t, StringComparison.Ordinal)))
                {
                    month = mi + 1;
                    continue;
                }
                // A dual year such as 1750/51 counts as its first year.
                string num = t.Contains('/') ? t.Substring(0, t.IndexOf('/')) : t;
                if (!int.TryParse(num, NumberStyles.None, CultureInfo.InvariantCulture, out int n)) continue;
                if (num.Length <= 2 && month == 0 && year == 0 && n >= 1 && n <= 31) day = n;
                else if (n >= 1 && n <= 9999) year = n;
            }
            if (year == 0) return false;
            try
            {
                if (month == 0)
                {
                    from = new DateTime(year, 1, 1);
                    to = new DateTime(year, 12, 31);
                }
                else if (day == 0 || day > DateTime.DaysInMonth(year, month))
                {
                    from = new DateTime(year, month, 1);
                    to = new DateTime(year, month, DateTime.DaysInMonth(year, month));
                }
                else
                {
                    from = to = new DateTime(year, month, day);
                }
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        // =====================================================================================
        // GEDCOM writing
        // =====================================================================================

        /// <summary>
        /// Writes <see cref="dgil"/> as a GEDCOM 5.5.1 file (UTF-8): one INDI per person and one
        /// FAM per father/mother pair that has children or is joined by spouseId.
        /// </summary>
        public void SaveFile(string path)
        {
            var people = dgil.Values.ToList();
            var xref = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int n = 0;
            foreach (var p in people)
            {
                string key = p.personId ?? string.Empty;
                if (key.Length == 0 || xref.ContainsKey(key)) continue;
                xref[key] = "I" + (++n).ToString(CultureInfo.InvariantCulture);
            }
            string X(string id) => id != null && xref.TryGetValue(id, out var x) ? x : null;

            // Families keyed by "fatherXref|motherXref".
            var fams = new Dictionary<string, (string Id, string Husb, string Wife, List<string> Children)>();
            var famOrder = new List<string>();
            (string Id, string Husb, string Wife, List<string> Children) GetFam(string husb, string wife)
            {
                string k = (husb ?? "") + "|" + (wife ?? "");
                if (!fams.TryGetValue(k, out var f))
                {
                    f = ("F" + (fams.Count + 1).ToString(CultureInfo.InvariantCulture), husb, wife, new List<string>());
                    fams[k] = f;
                    famOrder.Add(k);
                }
                return f;
            }

            var famc = new Dictionary<string, string>();
            var famsOf = new Dictionary<string, List<string>>();
            void AddFams(string person, string famId)
            {
                if (person == null) return;
                if (!famsOf.TryGetValue(person, out var l)) { l = new List<string>(); famsOf[person] = l; }
                if (!l.Contains(famId)) l.Add(famId);
            }

            foreach (var p in people)
            {
                string me = X(p.personId);
                if (me == null) continue;
                string fx = X(p.fatherId), mx = X(p.motherId);
                if (fx == null && mx == null) continue;
                var f = GetFam(fx, mx);
                f.Children.Add(me);
                famc[me] = f.Id;
                AddFams(fx, f.Id);
                AddFams(mx, f.Id);
            }
            foreach (var p in people)
            {
                string me = X(p.personId), sp = X(p.spouseId);
                if (me == null || sp == null) continue;
                bool meFemale = string.Equals(p.sex, "F", StringComparison.OrdinalIgnoreCase);
                string husb = meFemale ? sp : me, wife = meFemale ? me : sp;
                if (fams.ContainsKey(husb + "|" + wife) || fams.ContainsKey(wife + "|" + husb)) continue;
                var f = GetFam(husb, wife);
                AddFams(husb, f.Id);
                AddFams(wife, f.Id);
            }

            var w = new StringBuilder();
            void Line(int level, string tag, string value = null, string id = null)
            {
                string head = level.ToString(CultureInfo.InvariantCulture) + (id != null ? " @" + id + "@" : "") + " " + tag;
                if (string.IsNullOrEmpty(value)) { w.Append(head).Append("\r\n"); return; }
                string v = value.Replace("@", "@@").Replace("\r", "").Replace("\n", " ");
                // Long values are split into CONC lines of at most 200 characters.
                const int max = 200;
                w.Append(head).Append(' ').Append(v.Length > max ? v.Substring(0, max) : v).Append("\r\n");
                for (int pos = max; pos < v.Length; pos += max)
                    w.Append((level + 1).ToString(CultureInfo.InvariantCulture)).Append(" CONC ")
                     .Append(v.Substring(pos, Math.Min(max, v.Length - pos))).Append("\r\n");
            }

            Line(0, "HEAD");
            Line(1, "SOUR", "AlnoTro");
            Line(2, "NAME", "AlnoTro");
            Line(1, "DATE", DateTime.Now.ToString("d MMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant());
            PointerLine(w, 1, "SUBM", "U1");
            Line(1, "FILE", Path.GetFileName(path));
            Line(1, "GEDC");
            Line(2, "VERS", "5.5.1");
            Line(2, "FORM", "LINEAGE-LINKED");
            Line(1, "CHAR", "UTF-8");
            if (!string.IsNullOrEmpty(dgt?.name))
                Line(1, "NOTE", dgt.name);
            Line(0, "SUBM", null, "U1");
            Line(1, "NAME", "AlnoTro");

            foreach (var p in people)
            {
                string me = X(p.personId);
                if (me == null) continue;
                Line(0, "INDI", null, me);
                string given = p.given?.Trim() ?? string.Empty;
                string surname = p.surname?.Trim() ?? string.Empty;
                Line(1, "NAME", (given + " /" + surname + "/").Trim());
                if (given.Length > 0) Line(2, "GIVN", given);
                if (surname.Length > 0) Line(2, "SURN", surname);
                string sex = (p.sex ?? "").Trim().ToUpperInvariant();
                Line(1, "SEX", sex.StartsWith("M") ? "M" : sex.StartsWith("F") ? "F" : "U");
                WriteEvent(Line, "BIRT", p.birthdate, p.birthplace);
                WriteEvent(Line, "DEAT", p.deathdate, p.deathplace);
                if (famc.TryGetValue(me, out var fc)) PointerLine(w, 1, "FAMC", fc);
                if (famsOf.TryGetValue(me, out var fsl))
                    foreach (var fs in fsl) PointerLine(w, 1, "FAMS", fs);
            }

            foreach (var k in famOrder)
            {
                var f = fams[k];
                Line(0, "FAM", null, f.Id);
                if (f.Husb != null) PointerLine(w, 1, "HUSB", f.Husb);
                if (f.Wife != null) PointerLine(w, 1, "WIFE", f.Wife);
                foreach (var c in f.Children) PointerLine(w, 1, "CHIL", c);
            }
            Line(0, "TRLR");

            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, w.ToString(), new UTF8Encoding(false));
        }

        private static void WriteEvent(Action<int, string, string, string> line, string tag, string date, string place)
        {
            bool hasDate = !string.IsNullOrWhiteSpace(date), hasPlace = !string.IsNullOrWhiteSpace(place);
            if (!hasDate && !hasPlace) return;
            line(1, tag, null, null);
            if (hasDate) line(2, "DATE", date.Trim(), null);
            if (hasPlace) line(2, "PLAC", place.Trim(), null);
        }

        private static void PointerLine(StringBuilder w, int level, string tag, string id)
            => w.Append(level.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(tag).Append(" @").Append(id).Append("@\r\n");

        // =====================================================================================
        // Cluster tree
        // =====================================================================================

        /// <summary>
        /// Builds the tree of one cluster: every shared ancestor once, and for each match that has
        /// it, the line of descent in that match's tree (<paramref name="allAncestors"/>) from the
        /// ancestor down to the match's root person. Persons of one match's line are kept apart
        /// from other matches' lines, so only the shared ancestors join them.
        /// </summary>
        public void CreateCluster(string name, KeyValuePair<CL_Ancestor, AncestorStats>[] ancestors, List<CL_Ancestor> allAncestors)
        {
            dgil.Clear();
            dgt = new DGTree { name = name, source = "cluster", CreateDate = DateTime.Now, UpdateDate = DateTime.Now };
            if (ancestors == null || allAncestors == null) return;

            var byMatch = allAncestors
                .Where(a => !string.IsNullOrEmpty(a.MatchID))
                .GroupBy(a => a.MatchID, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

            int ancestorNo = 0;
            foreach (var kv in ancestors)
            {
                ancestorNo++;
                CL_Ancestor anc = kv.Key;
                AncestorStats st = kv.Value;
                string ancKey = "A" + ancestorNo.ToString(CultureInfo.InvariantCulture);
                // Persons already drawn for a match's tree map to their key in this file, so
                // lines of two shared ancestors of the same match (a couple) meet in one child.
                DGIndividual ancInd = null;

                foreach (string matchId in st?.MatchIDs ?? new List<string> { anc.MatchID })
                {
                    if (string.IsNullOrEmpty(matchId) || !byMatch.TryGetValue(matchId, out var tree)) continue;

                    // The person in this match's tree: one of the recorded PersonIds that equals the
                    // ancestor by name and dates, else any person equal to it.
                    CL_Ancestor start = tree.FirstOrDefault(t => t == anc && st != null && !string.IsNullOrEmpty(t.PersonId) && st.PersonIds.Contains(t.PersonId))
                                        ?? tree.FirstOrDefault(t => t == anc);
                    if (start == null) continue;

                    var line = DescentLine(start, tree);
                    if (ancInd == null)
                    {
                        ancInd = ToIndividual(anc, ancKey, matchId);
                        ancInd.matchid = null;
                        dgil[ancKey] = ancInd;
                    }

                    string prevKey = ancKey;
                    CL_Ancestor prev = start;
                    foreach (var person in line.Skip(1))
                    {
                        string key = matchId + ":" + (string.IsNullOrEmpty(person.PersonId) ? "R" + person.RelId.ToString(CultureInfo.InvariantCulture) : person.PersonId);
                        if (!dgil.TryGetValue(key, out var ind))
                        {
                            ind = ToIndividual(person, key, matchId);
                            dgil[key] = ind;
                        }
                        bool prevIsFather = IsFatherOf(prev, person);
                        if (prevIsFather) ind.fatherId = prevKey; else ind.motherId = prevKey;
                        var prevInd = dgil[prevKey];
                        if (string.IsNullOrEmpty(prevInd.sex) || prevInd.sex == "U")
                            prevInd.sex = prevIsFather ? "M" : "F";
                        prevKey = key;
                        prev = person;
                    }
                }
            }
        }

        private static DGIndividual ToIndividual(CL_Ancestor a, string key, string matchId) => new DGIndividual
        {
            personId = key,
            matchid = matchId,
            given = a.Given,
            surname = a.Surname,
            birthdate = a.BirthDate,
            deathdate = a.DeathDate,
            birthplace = a.BirthPlace,
            deathplace = a.DeathPlace,
            relid = a.RelId > 0 ? a.RelId.ToString(CultureInfo.InvariantCulture) : null,
            sex = "U",
            source = "cluster"
        };

        /// <summary>
        /// True when <paramref name="parent"/> is the father of <paramref name="child"/>: by
        /// FatherId, else by Ahnentafel number (fathers are even).
        /// </summary>
        private static bool IsFatherOf(CL_Ancestor parent, CL_Ancestor child)
        {
            if (!string.IsNullOrEmpty(parent.PersonId))
            {
                if (string.Equals(child.FatherId, parent.PersonId, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(child.MotherId, parent.PersonId, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return parent.RelId > 0 ? parent.RelId % 2 == 0 : true;
        }

        /// <summary>
        /// The persons from <paramref name="start"/> down to the tree's root: by Ahnentafel number
        /// (n, n/2, …, 1) when the start has one, else by following the person who names the
        /// current one as father or mother until nobody does.
        /// </summary>
        private static List<CL_Ancestor> DescentLine(CL_Ancestor start, List<CL_Ancestor> tree)
        {
            var line = new List<CL_Ancestor> { start };
            if (start.RelId > 1)
            {
                var byRel = new Dictionary<int, CL_Ancestor>();
                foreach (var t in tree)
                    if (t.RelId > 0 && !byRel.ContainsKey(t.RelId)) byRel[t.RelId] = t;
                for (int r = start.RelId / 2; r >= 1; r /= 2)
                    if (byRel.TryGetValue(r, out var p)) line.Add(p);
                return line;
            }

            var seen = new HashSet<CL_Ancestor>(ReferenceEqualityComparer.Instance) { start };
            var current = start;
            while (!string.IsNullOrEmpty(current.PersonId))
            {
                var child = tree.FirstOrDefault(t => !seen.Contains(t) &&
                    (string.Equals(t.FatherId, current.PersonId, StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(t.MotherId, current.PersonId, StringComparison.OrdinalIgnoreCase)));
                if (child == null) break;
                seen.Add(child);
                line.Add(child);
                current = child;
            }
            return line;
        }

        // =====================================================================================
        // WikiTree
        // =====================================================================================

        /// <summary>
        /// Loads the ancestors of the WikiTree profile <paramref name="wikiTreeId"/> (e.g.
        /// "Smith-123") into <see cref="dgil"/> and sets up <see cref="dgt"/> as a WikiTree tree
        /// keyed by that id. The profile itself gets relid 1, fathers 2n and mothers 2n+1.
        /// <paramref name="matchId"/> (default: the WikiTree id) and <paramref name="treeName"/>
        /// (default: the WikiTree id) label the tree.
        /// Throws when WikiTree cannot be reached or returns no ancestors, so nothing is saved.
        /// </summary>
        public async Task LoadWikiTree(string wikiTreeId, string matchId, string treeName)
        {
            dgil.Clear();
            if (string.IsNullOrWhiteSpace(wikiTreeId))
                throw new ArgumentException("A WikiTree ID is required.", nameof(wikiTreeId));
            wikiTreeId = wikiTreeId.Trim();

            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("action", "getAncestors"),
                new KeyValuePair<string, string>("key", wikiTreeId),
                new KeyValuePair<string, string>("depth", "10"),
                new KeyValuePair<string, string>("fields", "Id,Name,FirstName,RealName,LastNameAtBirth,BirthDate,DeathDate,BirthLocation,DeathLocation,Gender,Father,Mother")
            });

            string json;
            using (var response = await _http.PostAsync(WikiTreeApiUrl, content))
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"WikiTree returned {(int)response.StatusCode} for {wikiTreeId}.");
                json = await response.Content.ReadAsStringAsync();
            }

            var arr = JArray.Parse(json);
            var payload = arr.Count > 0 ? arr[0] as JObject : null;
            var ancestorsToken = payload?["ancestors"];
            var profiles = new List<JToken>();
            if (ancestorsToken is JArray a) profiles.AddRange(a);
            else if (ancestorsToken is JObject o) profiles.AddRange(o.Properties().Select(p => p.Value));
            if (profiles.Count == 0)
                throw new InvalidOperationException($"WikiTree returned no ancestors for {wikiTreeId} ({payload?["status"]}).");

            string rootId = null;
            foreach (var p in profiles)
            {
                string id = p["Id"]?.ToString();
                if (string.IsNullOrEmpty(id) || dgil.ContainsKey(id)) continue;
                string gender = p["Gender"]?.ToString() ?? string.Empty;
                string first = p["FirstName"]?.ToString();
                var ind = new DGIndividual
                {
                    personId = id,
                    matchid = string.IsNullOrEmpty(matchId) ? null : matchId,
                    given = string.IsNullOrEmpty(first) ? p["RealName"]?.ToString() ?? string.Empty : first,
                    surname = p["LastNameAtBirth"]?.ToString() ?? string.Empty,
                    sex = gender == "Male" ? "M" : gender == "Female" ? "F" : "U",
                    birthdate = WikiTreeDate(p["BirthDate"]?.ToString()),
                    deathdate = WikiTreeDate(p["DeathDate"]?.ToString()),
                    birthplace = p["BirthLocation"]?.ToString() ?? string.Empty,
                    deathplace = p["DeathLocation"]?.ToString() ?? string.Empty,
                    fatherId = ParentId(p["Father"]),
                    motherId = ParentId(p["Mother"]),
                    source = "WikiTree"
                };
                ParseDateRange(ind.birthdate, out var b1, out var b2);
                ind.birthdt1 = b1; ind.birthdt2 = b2;
                ParseDateRange(ind.deathdate, out var d1, out var d2);
                ind.deathdt1 = d1; ind.deathdt2 = d2;
                dgil[id] = ind;
                if (rootId == null && string.Equals(p["Name"]?.ToString(), wikiTreeId, StringComparison.OrdinalIgnoreCase))
                    rootId = id;
            }
            rootId ??= profiles[0]["Id"]?.ToString();

            // Ahnentafel numbers from the profile up through father/mother links.
            var queue = new Queue<(string Id, long Rel)>();
            var numbered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (rootId != null && dgil.ContainsKey(rootId)) { queue.Enqueue((rootId, 1)); numbered.Add(rootId); }
            while (queue.Count > 0)
            {
                var (id, rel) = queue.Dequeue();
                var ind = dgil[id];
                ind.relid = rel.ToString(CultureInfo.InvariantCulture);
                if (rel > long.MaxValue / 4) continue;
                if (ind.fatherId != null && dgil.ContainsKey(ind.fatherId) && numbered.Add(ind.fatherId)) queue.Enqueue((ind.fatherId, rel * 2));
                if (ind.motherId != null && dgil.ContainsKey(ind.motherId) && numbered.Add(ind.motherId)) queue.Enqueue((ind.motherId, rel * 2 + 1));
            }

            dgt = new DGTree
            {
                name = string.IsNullOrEmpty(treeName) ? wikiTreeId : treeName,
                treeid = wikiTreeId,
                treeurl = "https://www.wikitree.com/wiki/" + wikiTreeId,
                basePersonId = rootId,
                // Without a match the tree is filed under its WikiTree id, which is how GEDmatch
                // match kits (GM_Kit.WTNameID) find it.
                matchID = string.IsNullOrEmpty(matchId) ? wikiTreeId : matchId,
                source = "WikiTree",
                CreateDate = DateTime.Now,
                UpdateDate = DateTime.Now
            };
        }

        /// <summary>"1850-03-12" stays, "1850-00-00" gives "1850", "1850-03-00" gives "1850-03", "0000-00-00" gives "".</summary>
        private static string WikiTreeDate(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw) || raw.StartsWith("0000")) return string.Empty;
            if (raw.EndsWith("-00-00")) return raw.Substring(0, raw.Length - 6);
            if (raw.EndsWith("-00")) return raw.Substring(0, raw.Length - 3);
            return raw;
        }

        private static string ParentId(JToken t)
        {
            string v = t?.ToString();
            return string.IsNullOrEmpty(v) || v == "0" ? null : v;
        }

        // =====================================================================================
        // Database
        // =====================================================================================

        /// <summary>
        /// Stores <see cref="dgt"/> and the persons of <see cref="dgil"/> in the gather database
        /// given to the constructor; each person gets the new tree's row id as treeid. A WikiTree
        /// tree replaces any stored tree with the same WikiTree id, so a refresh keeps one copy.
        /// Returns the tree's row id (0 when there was nothing to store).
        /// </summary>
        public async Task<int> DGSaveToDB()
        {
            if (dgil.Count == 0) return 0;
            var db = new DBManager { ExportDir = _exportDir };
            if (!await db.InitDB(_dbName, false))
                throw new InvalidOperationException("Unable to open database: " + string.Join("; ", db.ErrorMessages));

            if (!string.IsNullOrEmpty(dgt.treeid) && string.Equals(dgt.source, "WikiTree", StringComparison.OrdinalIgnoreCase))
            {
                var old = await db.QueryAsync<DGTree>("select * from DGTree where treeid = ? and source = ?", dgt.treeid, dgt.source);
                foreach (var t in old)
                    await db.DeleteGedcomTree(t.Id);
            }

            dgt.UpdateDate = DateTime.Now;
            if (dgt.CreateDate == default) dgt.CreateDate = dgt.UpdateDate;
            int treeId = await db.InsertGedcomTree(dgt);

            string now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            var rows = dgil.Values.ToList();
            foreach (var ind in rows)
            {
                ind.treeid = treeId;
                ind.source ??= dgt.source;
                ind.created_date ??= now;
            }
            await db.InsertGedcomPersons(rows);
            return treeId;
        }
    }
}
