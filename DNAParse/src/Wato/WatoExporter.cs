using System;
using System.Linq;
using System.Text;
using DNAParse.TreeComparison;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DNAParse.Wato
{
    // Builds the JSON tree the WATO spreadsheet imports: each node carries an id, name, birth and
    // death years, gender, parentid link, and a match flag with a cM value on match nodes.
    public static class WatoExporter
    {
        public static string BuildJson(MergedTreeNode focusRoot, string subjectFirstName = null, string subjectBirthYear = null)
        {
            if (focusRoot == null) { throw new ArgumentNullException(nameof(focusRoot)); }

            // Unseeded, so ids differ on every export of the same tree.
            var rand = new Random();
            var visited = new System.Collections.Generic.HashSet<MergedTreeNode>();
            // One visited set is shared across the whole recursion, so a node with two parents
            // appears only under the first parent reached.
            var root = Convert(focusRoot, null, rand, visited);

            // subject identity lives on the root; empty strings when no subject identity is known.
            root.question = "Enter the question you are trying to answer here";
            root.description = "Click to add notes";
            root.subjectname = subjectFirstName ?? string.Empty;
            root.birthyear = subjectBirthYear ?? string.Empty;
            // focused-hypothesis flags are emitted as false on root so the importer has something
            // non-null to read.
            root.focusedHyp = false;
            root.focusedHypNo = false;

            return JsonConvert.SerializeObject(root, Formatting.None);
        }

        private static WatoExportNode Convert(MergedTreeNode src, string parentId, Random rand, System.Collections.Generic.HashSet<MergedTreeNode> visited)
        {
            // cycle guard: the merged tree may hold a node reachable from more than one parent.
            visited.Add(src);

            var node = new WatoExportNode
            {
                id = RandomId(rand),
                name = string.IsNullOrEmpty(src.DisplayName) ? "Unknown" : src.DisplayName,
                by = ExtractFirstYear(src.Years) ?? string.Empty,
                dy = ExtractSecondYear(src.Years) ?? string.Empty,
                gender = NormalizeGender(src.Gender),
                parentid = parentId,
                unk = false
            };

            if (src.IsMatch)
            {
                node.match = true;
                // cms is set only for a positive value, so a zero-cM match keeps its match flag
                // without a cM value.
                if (src.MatchSharedCm > 0m) { node.cms = (double)src.MatchSharedCm; }
            }

            foreach (var child in src.Children)
            {
                // skip children already visited elsewhere in the tree, prevents
                // infinite recursion and keeps the JSON output non-duplicative.
                if (visited.Contains(child)) { continue; }
                // Passing this node's id as parentId gives the importer the link from each child
                // back to its parent.
                node.children.Add(Convert(child, node.id, rand, visited));
            }

            return node;
        }

        // 15-digit numeric id with no leading zero.
        private static string RandomId(Random rand)
        {
            var sb = new StringBuilder(15);
            // Random.Next excludes its upper bound, so the first digit is 1 to 9 and the rest are
            // 0 to 9.
            sb.Append(rand.Next(1, 10));
            for (int i = 0; i < 14; i++) { sb.Append(rand.Next(0, 10)); }
            return sb.ToString();
        }

        // Maps a gender string to "F", "M" or "U" by its first letter.
        private static string NormalizeGender(string g)
        {
            if (string.IsNullOrEmpty(g)) { return "U"; }
            // Only the first letter counts, so "female" becomes F, "Male" becomes M, and anything
            // else becomes U.
            char c = char.ToUpperInvariant(g[0]);
            return c switch { 'F' => "F", 'M' => "M", _ => "U" };
        }

        // First 4-digit run in the text that is a plausible year (1501..2099).
        private static string ExtractFirstYear(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) { return null; }
            for (int i = 0; i + 3 < text.Length; i++)
            {
                if (!(char.IsDigit(text[i]) && char.IsDigit(text[i + 1]) && char.IsDigit(text[i + 2]) && char.IsDigit(text[i + 3]))) { continue; }
                string candidate = text.Substring(i, 4);
                // Runs outside 1501 to 2099 are skipped, so "12345" yields null: neither "1234"
                // nor "2345" is in range.
                if (int.TryParse(candidate, out int year) && year > 1500 && year < 2100) { return candidate; }
            }
            return null;
        }

        // Second plausible 4-digit year (death), skipping past the first one found. Same
        // plausibility filter as ExtractFirstYear.
        private static string ExtractSecondYear(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) { return null; }
            bool skippedFirst = false;
            for (int i = 0; i + 3 < text.Length; i++)
            {
                if (!(char.IsDigit(text[i]) && char.IsDigit(text[i + 1]) && char.IsDigit(text[i + 2]) && char.IsDigit(text[i + 3]))) { continue; }
                string candidate = text.Substring(i, 4);
                if (!(int.TryParse(candidate, out int year) && year > 1500 && year < 2100)) { continue; }
                // Adding 3 here, plus the loop's own increment, moves past the first year's four
                // digits, so its trailing digits cannot start the second year.
                if (!skippedFirst) { skippedFirst = true; i += 3; continue; }
                return candidate;
            }
            return null;
        }
    }
}
