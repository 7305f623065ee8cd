/*
 * Builds an .xlsx report from clustering results with EPPlus: a "Clusters" sheet that lists each
 * primary cluster's matches, and, when requested, a "Matrix" sheet holding a color-coded heat map
 * over the leaves of the first cluster tree. GenerateExcel builds the output path and a lookup
 * from match index to match, then passes that lookup to both sheet builders before writing the
 * bytes to disk. Both sheets number clusters by their 1-based position in primaryClusters and pick
 * colors from the shared static palette by modulo, so a cluster has the same color on each sheet.
 */
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace DNAParse.SharedClustering
{
    /// <summary>
    /// Generates Excel reports for shared clustering results
    /// </summary>
    public class SharedClusteringExcelGenerator
    {
        /// <summary>
        /// Ten-color palette indexed by zero-based cluster position modulo its length, so the
        /// eleventh cluster reuses the first cluster's color.
        /// </summary>
        private static readonly Color[] ClusterColors = new[]
        {
            Color.FromArgb(102, 0, 204),    // #6600CC
            Color.FromArgb(229, 87, 29),    // #E5571D
            Color.FromArgb(53, 58, 144),    // #353A90
            Color.FromArgb(51, 102, 0),     // #336600
            Color.FromArgb(204, 0, 0),      // #CC0000
            Color.FromArgb(0, 177, 174),    // #00B1AE
            Color.FromArgb(241, 137, 175),  // #F189AF
            Color.FromArgb(95, 189, 71),    // #5FBD47
            Color.FromArgb(226, 0, 127),    // #E2007F
            Color.FromArgb(238, 156, 0)     // #EE9C00
        };

        /// <summary>
        /// Generate Excel workbook with clusters and optional heat map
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
            int maxHeatMapSize = 1000,
            HeatmapCmDisplay heatmapCmDisplay = HeatmapCmDisplay.Off,
            Dictionary<(int, int), float> icwStrength = null)
        {
            // Invalid file-name characters are replaced so the kit name can be used inside the
            // output path.
            var sanitizedKitName = SanitizeFileName(kitName);
            // Second-resolution stamp; the retry branch below adds milliseconds so that its name
            // differs from this one.
            var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var filePath = Path.Combine(outputFolder, $"{reportPrefix}-{sanitizedKitName}-{timestamp}.xlsx");

            // Pre-compute lookups for efficiency
            var matchesByIndex = matches.ToDictionary(m => m.Index);
            
            // Only this first attempt is guarded: on an IOException the catch rebuilds the whole
            // workbook and writes it under a millisecond-stamped name. An IOException during that
            // retry propagates to the caller.
            try
            {
                using (var package = new ExcelPackage())
                {
                    GenerateClustersSheet(package, primaryClusters, matchesByIndex);

                    // The heat map needs the flag, a non-empty tree list and a first root with no
                    // more than maxHeatMapSize leaves. With the default of 1000, a 1200-leaf tree
                    // produces only the Clusters sheet. Only the first ClusterNode is ever used as
                    // the root.
                    if (showHeatMap && clusterNodes != null && clusterNodes.Count > 0 && clusterNodes.First().GetOrderedLeafNodes().ToList().Count <= maxHeatMapSize)
                    {
                        GenerateMatrixSheet(package, clusterNodes.First(), primaryClusters, matchesByIndex, heatmapCmDisplay, icwStrength);
                    }

                    // The package is serialized fully in memory before a single write, which
                    // replaces any existing file at that path.
                    File.WriteAllBytes(filePath, package.GetAsByteArray());
                }
            }
            catch (IOException)
            {
                // File is locked, try with a different name
                filePath = Path.Combine(outputFolder, $"{reportPrefix}-{sanitizedKitName}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.xlsx");
                // A new package is needed because the first one was disposed when the using block
                // exited through the exception.
                using (var package = new ExcelPackage())
                {
                    GenerateClustersSheet(package, primaryClusters, matchesByIndex);
                    
                    if (showHeatMap && clusterNodes != null && clusterNodes.Count > 0 && clusterNodes.First().GetOrderedLeafNodes().ToList().Count <= maxHeatMapSize)
                    {
                        GenerateMatrixSheet(package, clusterNodes.First(), primaryClusters, matchesByIndex, heatmapCmDisplay, icwStrength);
                    }

                    File.WriteAllBytes(filePath, package.GetAsByteArray());
                }
            }

            // This is the path actually written, which may be the millisecond-stamped retry name.
            return filePath;
        }

        /// <summary>
        /// Fills the Clusters sheet with one row per leaf, walking the clusters in list order and
        /// each cluster's leaves in their tree order. A leaf whose Index has no entry in the lookup
        /// is skipped, so the row count can be smaller than the total leaf count.
        /// </summary>
        private void GenerateClustersSheet(ExcelPackage package, List<Node> primaryClusters, Dictionary<int, ClusterableMatch> matchesByIndex)
        {
            var worksheet = package.Workbook.Worksheets.Add("Clusters");

            // Header
            worksheet.Cells[1, 1].Value = ""; // Color column
            worksheet.Cells[1, 2].Value = "Cluster";
            worksheet.Cells[1, 3].Value = "Name";
            worksheet.Cells[1, 4].Value = "cM";
            worksheet.Cells[1, 5].Value = "Tree URL";
            worksheet.Cells[1, 6].Value = "Match URL";
            worksheet.Cells[1, 7].Value = "Notes";
            
            // Only the seven header cells in row 1 are bolded.
            using (var range = worksheet.Cells[1, 1, 1, 7])
            {
                range.Style.Font.Bold = true;
            }
            
            // Data starts under the header and advances only when a row is actually written, so
            // skipped leaves leave no gaps.
            var row = 2;

            // For each cluster, add matches
            for (var clusterIdx = 0; clusterIdx < primaryClusters.Count; clusterIdx++)
            {
                var cluster = primaryClusters[clusterIdx];
                // The same modulo rule is used on the Matrix sheet, where it is applied to the
                // 1-based cluster number minus one.
                var color = ClusterColors[clusterIdx % ClusterColors.Length];
                var orderedLeafNodes = cluster.GetOrderedLeafNodes().ToList();
                
                foreach (var leafNode in orderedLeafNodes)
                {
                    // Leaves without a matching entry produce no row at all.
                    if (matchesByIndex.TryGetValue(leafNode.Index, out var clusterableMatch))
                    {
                        var m = clusterableMatch.Match;

                        // Color indicator
                        worksheet.Cells[row, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                        worksheet.Cells[row, 1].Style.Fill.BackgroundColor.SetColor(color);
                        
                        // Data columns
                        worksheet.Cells[row, 2].Value = clusterIdx + 1;
                        worksheet.Cells[row, 3].Value = m.Name;
                        // Rounded to one decimal for display; for example, 87.26 becomes 87.3.
                        worksheet.Cells[row, 4].Value = Math.Round(m.SharedCentimorgans, 1);
                        
                        if (!string.IsNullOrEmpty(m.TreeUrl))
                        {
                            worksheet.Cells[row, 5].Value = "Tree";
                            // new Uri throws UriFormatException for a string that is not a valid
                            // absolute URI, and that exception leaves GenerateExcel.
                            worksheet.Cells[row, 5].Hyperlink = new Uri(m.TreeUrl);
                            worksheet.Cells[row, 5].Style.Font.Color.SetColor(Color.Blue);
                            worksheet.Cells[row, 5].Style.Font.UnderLine = true;
                        }
                        
                        if (!string.IsNullOrEmpty(m.MatchUrl))
                        {
                            worksheet.Cells[row, 6].Value = "Match";
                            worksheet.Cells[row, 6].Hyperlink = new Uri(m.MatchUrl);
                            worksheet.Cells[row, 6].Style.Font.Color.SetColor(Color.Blue);
                            worksheet.Cells[row, 6].Style.Font.UnderLine = true;
                        }
                        
                        worksheet.Cells[row, 7].Value = m.Note;
                        
                        row++;
                    }
                }
            }

            // Auto-fit columns
            worksheet.Column(1).Width = 3;
            // AutoFit runs only on columns 2 to 7. The color column keeps its fixed narrow width.
            for (var col = 2; col <= 7; col++)
            {
                // AutoFit measures text with GDI+, which some systems lack; a fixed width is used there.
                try { worksheet.Column(col).AutoFit(); }
                catch { worksheet.Column(col).Width = 20; }
            }
        }

        /// <summary>
        /// Lays out ten label columns followed by one narrow column per leaf. Leaf i occupies row
        /// i+2 and column i+11, so the diagonal pairs each leaf with itself, and the fills on
        /// either side of the diagonal match because coverage is taken as the maximum of both
        /// directions.
        /// </summary>
        private void GenerateMatrixSheet(ExcelPackage package, ClusterNode rootNode, List<Node> primaryClusters, Dictionary<int, ClusterableMatch> matchesByIndex,
            HeatmapCmDisplay cmDisplay = HeatmapCmDisplay.Off, Dictionary<(int, int), float> icwStrength = null)
        {
            var worksheet = package.Workbook.Worksheets.Add("Matrix");
            var orderedLeafNodes = rootNode.GetOrderedLeafNodes().ToList();
            // The worksheet is already added at this point, so a tree with no leaves leaves an
            // empty "Matrix" sheet in the workbook.
            if (orderedLeafNodes.Count == 0) return;
            
            const int labelCols = 10; // Extra columns before heat map: cluster info columns
            // With ten label columns, leaf 0's heat-map column is column 11.
            const int matrixStartCol = labelCols + 1;
            
            // Pre-compute lookups
            var indexToClusterNum = new Dictionary<int, int>();
            // Maps each leaf Index to its 1-based cluster number. If a leaf appears in more than
            // one cluster, the later cluster wins. Leaves in no primary cluster are absent from
            // the map and later read as cluster 0.
            for (var i = 0; i < primaryClusters.Count; i++)
            {
                foreach (var leaf in primaryClusters[i].GetOrderedLeafNodes())
                {
                    indexToClusterNum[leaf.Index] = i + 1;
                }
            }
            
            // Find cluster boundaries by leaf position
            var clusterBoundaries = new HashSet<int>();
            // Boundaries are running leaf counts at the start of each cluster after the first;
            // clusters of sizes 3, 4 and 2 give {3, 7}. These positions only line up with the heat
            // map when the root's leaf order lists each primary cluster's leaves consecutively, in
            // list order.
            var boundaryPos = 0;
            foreach (var pc in primaryClusters)
            {
                if (boundaryPos > 0)
                {
                    clusterBoundaries.Add(boundaryPos);
                }
                boundaryPos += pc.GetOrderedLeafNodes().Count();
            }
            
            // Column headers (row 1)
            worksheet.Cells[1, 1].Value = ""; // Color column
            worksheet.Cells[1, 2].Value = "Cluster";
            worksheet.Cells[1, 3].Value = "Name";
            worksheet.Cells[1, 4].Value = "Test ID";
            worksheet.Cells[1, 5].Value = "cM";
            worksheet.Cells[1, 6].Value = "Segments";
            worksheet.Cells[1, 7].Value = "Correlated Clusters";
            worksheet.Cells[1, 8].Value = "Tree";
            worksheet.Cells[1, 9].Value = "Match";
            worksheet.Cells[1, 10].Value = "Note";
            
            // The bold range covers exactly the ten label headers; the rotated leaf headers stay
            // regular weight.
            using (var range = worksheet.Cells[1, 1, 1, labelCols])
            {
                range.Style.Font.Bold = true;
            }
            
            // Vertical column headers starting at matrix column
            for (var leafIdx = 0; leafIdx < orderedLeafNodes.Count; leafIdx++)
            {
                var leaf = orderedLeafNodes[leafIdx];
                string colName;
                // A leaf with no lookup entry still gets its column, with a blank header.
                if (matchesByIndex.TryGetValue(leaf.Index, out var m))
                {
                    colName = m.Match.Name;
                }
                else
                {
                    colName = "";
                }
                
                var colIdx = leafIdx + matrixStartCol;
                worksheet.Cells[1, colIdx].Value = colName;
                // Rotated 8-point names in 3-wide columns; the tall header row set below leaves
                // room for the vertical text.
                worksheet.Cells[1, colIdx].Style.TextRotation = 90;
                worksheet.Cells[1, colIdx].Style.Font.Size = 8;
                worksheet.Column(colIdx).Width = 3;
            }
            
            worksheet.Row(1).Height = 120;

            // Matrix rows starting at row 2
            for (var leafIdx = 0; leafIdx < orderedLeafNodes.Count; leafIdx++)
            {
                var leaf = orderedLeafNodes[leafIdx];
                var row = leafIdx + 2;
                worksheet.Row(row).Height = 12;
                
                // A missed lookup leaves clusterableMatch null, which is why every later use of
                // match or clusterableMatch is null-guarded.
                matchesByIndex.TryGetValue(leaf.Index, out var clusterableMatch);
                var match = clusterableMatch?.Match;
                
                // An unmapped leaf reads as 0 here, which leaves the color cell white and the
                // cluster cell empty.
                indexToClusterNum.TryGetValue(leaf.Index, out var clusterNum);
                var rowColor = clusterNum > 0 ? ClusterColors[(clusterNum - 1) % ClusterColors.Length] : Color.White;
                
                // Color indicator
                worksheet.Cells[row, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                worksheet.Cells[row, 1].Style.Fill.BackgroundColor.SetColor(rowColor);
                
                // Data columns
                if (clusterNum > 0)
                {
                    worksheet.Cells[row, 2].Value = clusterNum;
                }
                worksheet.Cells[row, 3].Value = match?.Name ?? "";
                worksheet.Cells[row, 3].Style.Font.Size = 8;
                worksheet.Cells[row, 4].Value = match?.TestGuid ?? "";
                worksheet.Cells[row, 4].Style.Font.Size = 8;
                if (match != null)
                {
                    worksheet.Cells[row, 5].Value = Math.Round(match.SharedCentimorgans, 1);
                }
                // A zero segment count is left blank rather than written as 0.
                if (match != null && match.SharedSegments > 0)
                {
                    worksheet.Cells[row, 6].Value = match.SharedSegments;
                }

                // Correlated cluster numbers
                if (clusterableMatch != null)
                {
                    var correlatedClusters = new SortedSet<int>();
                    // Collects the distinct cluster numbers, other than this row's own, reached
                    // through this match's Coords indexes, in ascending order. For example, own
                    // cluster 2 with hits in clusters 3, 1 and 3 gives "1, 3". Indexes that belong
                    // to no primary cluster are ignored.
                    foreach (var otherIdx in clusterableMatch.Coords)
                    {
                        if (indexToClusterNum.TryGetValue(otherIdx, out var otherCluster) && otherCluster != clusterNum)
                        {
                            correlatedClusters.Add(otherCluster);
                        }
                    }
                    if (correlatedClusters.Count > 0)
                    {
                        worksheet.Cells[row, 7].Value = string.Join(", ", correlatedClusters);
                    }
                }

                // Tree and Match links
                if (match != null && !string.IsNullOrEmpty(match.TreeUrl))
                {
                    worksheet.Cells[row, 8].Value = "Tree";
                    worksheet.Cells[row, 8].Hyperlink = new Uri(match.TreeUrl);
                    worksheet.Cells[row, 8].Style.Font.Color.SetColor(Color.Blue);
                    worksheet.Cells[row, 8].Style.Font.UnderLine = true;
                }
                if (match != null && !string.IsNullOrEmpty(match.MatchUrl))
                {
                    worksheet.Cells[row, 9].Value = "Match";
                    worksheet.Cells[row, 9].Hyperlink = new Uri(match.MatchUrl);
                    worksheet.Cells[row, 9].Style.Font.Color.SetColor(Color.Blue);
                    worksheet.Cells[row, 9].Style.Font.UnderLine = true;
                }
                worksheet.Cells[row, 10].Value = match?.Note ?? "";
                
                // Mark cluster boundaries
                if (clusterBoundaries.Contains(leafIdx))
                {
                    for (var col = 1; col <= labelCols + orderedLeafNodes.Count; col++)
                    {
                        worksheet.Cells[row, col].Style.Border.Top.Style = ExcelBorderStyle.Medium;
                        worksheet.Cells[row, col].Style.Border.Top.Color.SetColor(Color.Black);
                    }
                }

                // Heat map cells

                for (var otherIdx = 0; otherIdx < orderedLeafNodes.Count; otherIdx++)
                {
                    var other = orderedLeafNodes[otherIdx];
                    var cellCol = otherIdx + matrixStartCol;
                    var cell = worksheet.Cells[row, cellCol];
                    
                    // The matching left border on the same leaf positions draws the vertical
                    // cluster lines, so the borders form a grid of cluster blocks.
                    if (clusterBoundaries.Contains(otherIdx))
                    {
                        cell.Style.Border.Left.Style = ExcelBorderStyle.Medium;
                        cell.Style.Border.Left.Color.SetColor(Color.Black);
                    }
                    
                    cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    
                    if (leafIdx == otherIdx)
                    {
                        // Diagonal (self) - blue
                        cell.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(21, 101, 192));
                    }
                    else
                    {
                        // Get highest coverage in either direction
                        double coverage = 0;
                        // Coverage is the larger value found in either leaf's Coords for the other
                        // leaf, or 0 if neither has an entry.
                        if (leaf.Coords.TryGetValue(other.Index, out var cov1))
                        {
                            coverage = Math.Max(coverage, cov1);
                        }
                        if (other.Coords.TryGetValue(leaf.Index, out var cov2))
                        {
                            coverage = Math.Max(coverage, cov2);
                        }
                        
                        // Coverage of 1.0 or more is shaded pink, deepening up to 2.0: 1.0 gives
                        // RGB (229,157,153), 1.5 gives (229,107,103), and 2.0 or above is clamped
                        // to (229,57,53).
                        if (coverage >= 1.0)
                        {
                            // Same cluster - use shades of pink
                            var intensity = Math.Min(1.0, coverage - 1.0);
                            var r = 229 + 0;
                            var g = 57 + (int)((1 - intensity) * 100);
                            var b = 53 + (int)((1 - intensity) * 100);
                            cell.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(r, g, b));

                            // The value is written whenever cmDisplay is anything other than Off;
                            // the remaining enum values are not told apart. The pair is looked up
                            // in both key orders, and the first hit is shown rounded to one
                            // decimal.
                            if (cmDisplay != HeatmapCmDisplay.Off && icwStrength != null)
                            {
                                if (icwStrength.TryGetValue((leaf.Index, other.Index), out var icw) ||
                                    icwStrength.TryGetValue((other.Index, leaf.Index), out icw))
                                {
                                    cell.Value = Math.Round(icw, 1);
                                    cell.Style.Font.Size = 7;
                                    cell.Style.Font.Color.SetColor(Color.White);
                                    cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                                }
                            }
                        }
                        else if (coverage > 0)
                        {
                            // Different cluster - use shades of gray
                            var intensity = (int)(240 - (coverage * 100));
                            // Gray level is 240 minus coverage times 100, truncated to an integer:
                            // 0.3 gives 210 and 0.9 gives 150. Because this branch needs 0 <
                            // coverage < 1, the level stays between 140 and 239.
                            cell.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(intensity, intensity, intensity));
                        }
                        else
                        {
                            // No connection - white
                            cell.Style.Fill.BackgroundColor.SetColor(Color.White);
                        }
                    }
                }
            }

            // Auto-fit key columns
            worksheet.Column(1).Width = 3;
            // This covers the nine label columns from 2 to 10; the leaf columns keep the width of
            // 3 set earlier.
            for (var col = 2; col <= labelCols; col++)
            {
                // AutoFit measures text with GDI+, which some systems lack; a fixed width is used there.
                try { worksheet.Column(col).AutoFit(); }
                catch { worksheet.Column(col).Width = 20; }
            }
        }

        /// <summary>
        /// Returns a same-length copy of the name with every character from the platform's invalid
        /// file-name set replaced by '_', so "A/B" becomes "A_B". Because the invalid set comes
        /// from the platform, the result can differ between operating systems.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var chars = new char[name.Length];
            for (var i = 0; i < name.Length; i++)
            {
                chars[i] = Array.IndexOf(invalid, name[i]) >= 0 ? '_' : name[i];
            }
            return new string(chars);
        }
    }
}
