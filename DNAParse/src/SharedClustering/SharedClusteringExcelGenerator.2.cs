/*
 * Builds an Excel workbook from shared-clustering results and saves it in the output folder.
 * GenerateExcel indexes the matches by their Index and always adds a Clusters sheet, which lists
 * each primary cluster's leaves in tree order. It adds a Matrix heat-map sheet only when the heat
 * map is requested and the first cluster node's leaf count is within maxHeatMapSize. Both sheets
 * take colors from the shared ClusterColors palette by a cluster's zero-based position in
 * primaryClusters, so a cluster has the same color on both sheets. If saving throws an
 * IOException, the whole workbook is rebuilt and saved once more under a name with milliseconds.
 */
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DNAParse.SharedClustering
{
    /// <summary>
    /// Generates Excel reports for shared cluster analysis.
    /// </summary>
    public class SharedClusteringExcelGenerator
    {
        /// <summary>
        /// Ten colors, used in turn by cluster position modulo the array length, so clusters 1 and
        /// 11 (positions 0 and 10) share the first color.
        /// </summary>
        private static readonly System.Drawing.Color[] ClusterColors =
        {
            System.Drawing.Color.FromArgb(102, 0, 204),    // 6600CC
            System.Drawing.Color.FromArgb(229, 87, 29),    // E5571D
            System.Drawing.Color.FromArgb(53, 58, 144),    // 353A90
            System.Drawing.Color.FromArgb(51, 102, 0),     // 336600
            System.Drawing.Color.FromArgb(204, 0, 0),      // CC0000
            System.Drawing.Color.FromArgb(0, 177, 174),    // 00B1AE
            System.Drawing.Color.FromArgb(241, 137, 175),  // F189AF
            System.Drawing.Color.FromArgb(95, 189, 71),    // 5FBD47
            System.Drawing.Color.FromArgb(226, 0, 127),    // E2007F
            System.Drawing.Color.FromArgb(238, 156, 0)     // EE9C00
        };

        /// <summary>
        /// Generate an Excel file with Clusters and Matrix sheets for shared cluster results.
        /// </summary>
        public string GenerateExcel(
            List<ClusterNode> clusterNodes,
            List<Node> primaryClusters,
            List<ClusterableMatch> matches,
            string kitName,
            double minCm,
            double maxCm,
            string outputFolder,
            bool showHeatMap = false,
            string reportPrefix = "SharedClustering",
            int maxHeatMapSize = 1000)
        {
            // Each character that is invalid in a file name becomes an underscore, so the kit name
            // can sit inside the file name.
            string safeKit = SanitizeFileName(kitName);
            // Seconds precision only: two reports for the same prefix and kit within one second
            // would map to the same path.
            string timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string xlsPath = Path.Combine(outputFolder, $"{reportPrefix}-{safeKit}-{timestamp}.xlsx");

            // Build a dictionary for fast match lookup by index
            var matchesByIndex = matches.ToDictionary(m => m.Index);

            // Duplicate Index values make the ToDictionary call above throw before this try, so
            // that failure reaches the caller and is not handled by the IOException branch.
            try
            {
                // The package is disposed when the try block ends, which is why the catch branch
                // builds a new one rather than reusing it.
                using var package = new ExcelPackage();

                GenerateClustersSheet(package, primaryClusters, matchesByIndex);

                // Only the first cluster node serves as the matrix root, and its leaves are
                // counted in full each time; with the default limit, a root with 1200 leaves gets
                // no Matrix sheet.
                if (showHeatMap && clusterNodes != null && clusterNodes.Count > 0
                    && clusterNodes.First().GetOrderedLeafNodes().ToList().Count <= maxHeatMapSize)
                {
                    GenerateMatrixSheet(package, clusterNodes.First(), primaryClusters, matchesByIndex);
                }

                // GetAsByteArray builds the whole workbook in memory, and WriteAllBytes replaces
                // any existing file at that path; an IOException, such as a file held open
                // elsewhere, moves control to the catch branch.
                File.WriteAllBytes(xlsPath, package.GetAsByteArray());
            }
            catch (IOException)
            {
                // The milliseconds suffix gives a different name from the first attempt, and an
                // IOException thrown during this second save goes to the caller.
                xlsPath = Path.Combine(outputFolder, $"{reportPrefix}-{safeKit}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.xlsx");

                using var package = new ExcelPackage();
                GenerateClustersSheet(package, primaryClusters, matchesByIndex);
                if (showHeatMap && clusterNodes != null && clusterNodes.Count > 0
                    && clusterNodes.First().GetOrderedLeafNodes().ToList().Count <= maxHeatMapSize)
                {
                    GenerateMatrixSheet(package, clusterNodes.First(), primaryClusters, matchesByIndex);
                }
                File.WriteAllBytes(xlsPath, package.GetAsByteArray());
            }

            // The returned path is the one actually written, which is the retry name if the first
            // save failed.
            return xlsPath;
        }

        // ── Clusters Sheet ──
        private void GenerateClustersSheet(ExcelPackage package, List<Node> primaryClusters, Dictionary<int, ClusterableMatch> matchesByIndex)
        {
            // One data row per leaf that has a match, below a bold header row.
            var sheet = package.Workbook.Worksheets.Add("Clusters");

            // Headers
            sheet.Cells[1, 1].Value = "";
            sheet.Cells[1, 2].Value = "Cluster";
            sheet.Cells[1, 3].Value = "Name";
            sheet.Cells[1, 4].Value = "cM";
            sheet.Cells[1, 5].Value = "Tree URL";
            sheet.Cells[1, 6].Value = "Match URL";
            sheet.Cells[1, 7].Value = "Notes";

            // The range covers A1:G1; only the header row is bolded.
            using (var headerRange = sheet.Cells[1, 1, 1, 7])
            {
                headerRange.Style.Font.Bold = true;
            }

            // The row counter moves on only when a row is written, so skipped leaves leave no
            // blank rows and clusters follow each other directly.
            int row = 2;
            for (int clusterI = 0; clusterI < primaryClusters.Count; clusterI++)
            {
                var cluster = primaryClusters[clusterI];
                var orderedLeaves = cluster.GetOrderedLeafNodes().ToList();
                // Position modulo palette size, e.g. cluster position 12 uses color 2.
                var clusterColor = ClusterColors[clusterI % ClusterColors.Length];

                foreach (var leaf in orderedLeaves)
                {
                    // Leaves whose Index has no match entry are left out of this sheet without
                    // notice.
                    if (!matchesByIndex.TryGetValue(leaf.Index, out var clusterableMatch))
                        continue;

                    var match = clusterableMatch.Match;

                    // Cluster color in column A
                    sheet.Cells[row, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    sheet.Cells[row, 1].Style.Fill.BackgroundColor.SetColor(clusterColor);

                    // The cluster number shown is one-based, so position 0 shows as cluster 1.
                    sheet.Cells[row, 2].Value = clusterI + 1;
                    sheet.Cells[row, 3].Value = match.Name;
                    // Rounded to one decimal place, e.g. 45.67 becomes 45.7.
                    sheet.Cells[row, 4].Value = Math.Round(match.SharedCentimorgans, 1);

                    if (!string.IsNullOrEmpty(match.TreeUrl))
                    {
                        sheet.Cells[row, 5].Value = "Tree";
                        // new Uri needs an absolute, well-formed URL; any other value throws
                        // UriFormatException, which nothing in this method catches.
                        sheet.Cells[row, 5].Hyperlink = new Uri(match.TreeUrl);
                        sheet.Cells[row, 5].Style.Font.Color.SetColor(System.Drawing.Color.Blue);
                        sheet.Cells[row, 5].Style.Font.UnderLine = true;
                    }

                    if (!string.IsNullOrEmpty(match.MatchUrl))
                    {
                        sheet.Cells[row, 6].Value = "Match";
                        sheet.Cells[row, 6].Hyperlink = new Uri(match.MatchUrl);
                        sheet.Cells[row, 6].Style.Font.Color.SetColor(System.Drawing.Color.Blue);
                        sheet.Cells[row, 6].Style.Font.UnderLine = true;
                    }

                    // The note is written as it stands; a null note leaves the cell empty.
                    sheet.Cells[row, 7].Value = match.Note;

                    row++;
                }
            }

            // Auto-fit columns (except cluster color column at narrow)
            sheet.Column(1).Width = 3;
            // Columns B to G are auto-fitted after all rows are written, so their widths follow
            // the content.
            for (int col = 2; col <= 7; col++)
            {
                sheet.Column(col).AutoFit();
            }
        }

        // ── Matrix Sheet ──
        private void GenerateMatrixSheet(ExcelPackage package, ClusterNode rootNode, List<Node> primaryClusters, Dictionary<int, ClusterableMatch> matchesByIndex)
        {
            // The sheet is added before the empty check, so a root with no leaves still leaves an
            // empty Matrix sheet in the workbook.
            var sheet = package.Workbook.Worksheets.Add("Matrix");
            // One list gives the order of both the rows and the matrix columns, so leaf i is row
            // i+2 and column i+11, and the diagonal is where the two meet.
            var orderedLeaves = rootNode.GetOrderedLeafNodes().ToList();
            int n = orderedLeaves.Count;

            if (n == 0) return;

            // Columns A to J hold the per-match details and the matrix starts at column K (11).
            int NAME_COL = 11; // First column for name headers
            int matrixColBase = NAME_COL;

            // Build cluster index mapping
            var nodeToCluster = new Dictionary<int, int>(); // leaf index -> cluster number (1-based)
            // A leaf found in more than one primary cluster keeps the last cluster's number, and a
            // leaf in none gets no entry, so it reads as cluster 0 below.
            for (int ci = 0; ci < primaryClusters.Count; ci++)
            {
                var leaves = primaryClusters[ci].GetOrderedLeafNodes().ToList();
                foreach (var leaf in leaves)
                {
                    nodeToCluster[leaf.Index] = ci + 1;
                }
            }

            // Row boundaries between clusters (for thick borders)
            var rowBoundaries = new HashSet<int>(); // row offsets (0-based) where new cluster starts
            // Offsets are running totals of cluster sizes, leaving out zero; sizes 3, 2 and 4 give
            // {3, 5}. They mark cluster changes in the matrix only when the root's leaf order
            // lists each primary cluster's leaves together and in this same order.
            int currentRow = 0;
            foreach (var cluster in primaryClusters)
            {
                if (currentRow > 0)
                    rowBoundaries.Add(currentRow);
                currentRow += cluster.GetOrderedLeafNodes().Count();
            }

            // Header rows
            sheet.Cells[1, 1].Value = "";
            sheet.Cells[1, 2].Value = "Cluster";
            sheet.Cells[1, 3].Value = "Name";
            sheet.Cells[1, 4].Value = "Test ID";
            sheet.Cells[1, 5].Value = "cM";
            sheet.Cells[1, 6].Value = "Segments";
            sheet.Cells[1, 7].Value = "Correlated Clusters";
            sheet.Cells[1, 8].Value = "Tree";
            sheet.Cells[1, 9].Value = "Match";
            sheet.Cells[1, 10].Value = "Note";

            using (var headerRange = sheet.Cells[1, 1, 1, 10])
            {
                headerRange.Style.Font.Bold = true;
            }

            // Column headers (rotated, vertical)
            for (int i = 0; i < n; i++)
            {
                var leaf = orderedLeaves[i];
                // A leaf without a match gets a blank column header.
                string colName = matchesByIndex.TryGetValue(leaf.Index, out var m) ? m.Match.Name : "";
                int excelCol = i + NAME_COL;

                sheet.Cells[1, excelCol].Value = colName;
                // The names are rotated to vertical text in narrow columns, and the header row is
                // made tall below so they fit.
                sheet.Cells[1, excelCol].Style.TextRotation = 90;
                sheet.Cells[1, excelCol].Style.Font.Size = 8;
                sheet.Column(excelCol).Width = 3;
            }

            sheet.Row(1).Height = 120;

            // Data rows
            for (int i = 0; i < n; i++)
            {
                var leaf1 = orderedLeaves[i];
                // Leaf i = 0 lands on sheet row 2, directly under the header row.
                int excelRow = i + 2; // +2 for 1-based and header row

                sheet.Row(excelRow).Height = 12;

                // A missing entry leaves clusterableMatch null, and the null-conditional reads
                // below carry that null on instead of throwing.
                matchesByIndex.TryGetValue(leaf1.Index, out var clusterableMatch);
                var match = clusterableMatch?.Match;
                var testGuid = match?.TestGuid;

                // Get cluster info
                nodeToCluster.TryGetValue(leaf1.Index, out int clusterNum);
                // A cluster number of 0 means no primary cluster, giving a white cell and an empty
                // Cluster column; cluster 11 gives (11-1) % 10 = 0, the same color as cluster 1.
                var clusterColor = clusterNum > 0
                    ? ClusterColors[(clusterNum - 1) % ClusterColors.Length]
                    : System.Drawing.Color.White;

                // Cluster color column
                sheet.Cells[excelRow, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                sheet.Cells[excelRow, 1].Style.Fill.BackgroundColor.SetColor(clusterColor);

                if (clusterNum > 0)
                    sheet.Cells[excelRow, 2].Value = clusterNum;

                sheet.Cells[excelRow, 3].Value = match?.Name ?? "";
                sheet.Cells[excelRow, 3].Style.Font.Size = 8;
                sheet.Cells[excelRow, 4].Value = testGuid ?? "";
                sheet.Cells[excelRow, 4].Style.Font.Size = 8;

                if (match != null)
                    sheet.Cells[excelRow, 5].Value = Math.Round(match.SharedCentimorgans, 1);
                // The segment count is written only when it is positive, so zero shows as an empty
                // cell.
                if (match != null && match.SharedSegments > 0)
                    sheet.Cells[excelRow, 6].Value = match.SharedSegments;

                // Correlated clusters
                if (clusterableMatch != null)
                {
                    // The sorted set removes duplicates and orders the numbers; coords in clusters
                    // 5, 2 and 5 give "2, 5". The row's own cluster and coords outside every
                    // primary cluster are left out.
                    var corrClusters = new SortedSet<int>();
                    foreach (var coordIdx in clusterableMatch.Coords)
                    {
                        if (nodeToCluster.TryGetValue(coordIdx, out int otherCluster) && otherCluster != clusterNum)
                        {
                            corrClusters.Add(otherCluster);
                        }
                    }
                    if (corrClusters.Count > 0)
                    {
                        sheet.Cells[excelRow, 7].Value = string.Join(", ", corrClusters);
                    }
                }

                // Hyperlinks
                if (match != null && !string.IsNullOrEmpty(match.TreeUrl))
                {
                    sheet.Cells[excelRow, 8].Value = "Tree";
                    sheet.Cells[excelRow, 8].Hyperlink = new Uri(match.TreeUrl);
                    sheet.Cells[excelRow, 8].Style.Font.Color.SetColor(System.Drawing.Color.Blue);
                    sheet.Cells[excelRow, 8].Style.Font.UnderLine = true;
                }
                if (match != null && !string.IsNullOrEmpty(match.MatchUrl))
                {
                    sheet.Cells[excelRow, 9].Value = "Match";
                    sheet.Cells[excelRow, 9].Hyperlink = new Uri(match.MatchUrl);
                    sheet.Cells[excelRow, 9].Style.Font.Color.SetColor(System.Drawing.Color.Blue);
                    sheet.Cells[excelRow, 9].Style.Font.UnderLine = true;
                }

                sheet.Cells[excelRow, 10].Value = match?.Note ?? "";

                // Cluster boundary top border for rows at cluster transitions
                if (rowBoundaries.Contains(i))
                {
                    // The last matrix column is (n-1)+11 = 10+n, so this border spans the detail
                    // columns and the whole matrix row.
                    for (int col = 1; col <= 10 + n; col++)
                    {
                        sheet.Cells[excelRow, col].Style.Border.Top.Style = ExcelBorderStyle.Thick;
                        sheet.Cells[excelRow, col].Style.Border.Top.Color.SetColor(System.Drawing.Color.Black);
                    }
                }

                // Matrix cells
                for (int j = 0; j < n; j++)
                {
                    var leaf2 = orderedLeaves[j];
                    int excelCol = j + matrixColBase;

                    // Thick black left border at cluster boundaries
                    if (rowBoundaries.Contains(j))
                    {
                        // The same offsets used for rows draw left borders here, so rows and
                        // columns split the matrix into one block per cluster.
                        sheet.Cells[excelRow, excelCol].Style.Border.Left.Style = ExcelBorderStyle.Thick;
                        sheet.Cells[excelRow, excelCol].Style.Border.Left.Color.SetColor(System.Drawing.Color.Black);
                    }

                    sheet.Cells[excelRow, excelCol].Style.Fill.PatternType = ExcelFillStyle.Solid;

                    // Each leaf's match with itself is shaded a fixed dark blue and not looked up.
                    if (i == j)
                    {
                        sheet.Cells[excelRow, excelCol].Style.Fill.BackgroundColor.SetColor(
                            System.Drawing.Color.FromArgb(21, 101, 192)); // #1565C0 dark blue
                    }
                    else
                    {
                        // Get coefficient
                        double coeff = 0;
                        // The larger of the two directions is used, so the matrix is colored
                        // symmetrically even if only one leaf's Coords holds the pair; when
                        // neither has it the value stays 0 and the cell is white.
                        if (leaf1.Coords.TryGetValue(leaf2.Index, out double c1))
                            coeff = Math.Max(coeff, c1);
                        if (leaf2.Coords.TryGetValue(leaf1.Index, out double c2))
                            coeff = Math.Max(coeff, c2);

                        // Heat-map color
                        if (coeff >= 1.0)
                        {
                            // Red for coefficients of 1 or more
                            double factor = Math.Min(1.0, coeff - 1.0);
                            // The factor is clamped to [0, 1]: a value of 1.0 gives (229, 157,
                            // 153), 1.5 gives (229, 107, 103), and 2.0 or more gives (229, 57,
                            // 53), so darker red means a higher value.
                            int r = 229;
                            int g = (int)(57 + (1.0 - factor) * 100);
                            int b = (int)(53 + (1.0 - factor) * 100);
                            sheet.Cells[excelRow, excelCol].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(r, g, b));
                        }
                        else if (coeff > 0)
                        {
                            // Values between 0 and 1 map to grays from just under 240 down toward
                            // 140; for example 0.5 gives (190, 190, 190).
                            int gray = (int)(240 - coeff * 100);
                            sheet.Cells[excelRow, excelCol].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(gray, gray, gray));
                        }
                        else
                        {
                            sheet.Cells[excelRow, excelCol].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.White);
                        }
                    }
                }
            }

            // Auto-fit narrow columns
            sheet.Column(1).Width = 3;
            // Only detail columns B to J are auto-fitted, and the matrix columns keep their width
            // of 3.
            for (int col = 2; col <= 10; col++)
            {
                sheet.Column(col).AutoFit();
            }
        }

        /// <summary>
        /// Returns a copy of the same length in which each character found in
        /// GetInvalidFileNameChars is replaced by '_', e.g. "A/B" becomes "A_B"; an empty name
        /// comes back empty.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            char[] chars = new char[name.Length];
            for (int i = 0; i < name.Length; i++)
                chars[i] = Array.IndexOf(invalid, name[i]) >= 0 ? '_' : name[i];
            return new string(chars);
        }
    }
}
