/*
 * Builds one self-contained HTML report for clustered DNA matches, writes it to a time-stamped
 * file in the output folder and returns that path. GenerateHtml first maps every leaf of each
 * primary cluster to a 1-based cluster number and a palette color. It hands that map and a
 * match-by-index dictionary to the cluster table and heat map builders, so both sections agree on
 * numbering and colors. All markup goes into one StringBuilder in document order, with the CSS in
 * the head and the script last in the body. The script adds heat map tooltips, panning, zoom and
 * cluster filtering, plus search, collapsing, sorting and saved column reordering for the cluster
 * table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DNAParse.SharedClustering
{
    /// <summary>
    /// Generates an interactive HTML report for Shared Clustering results.
    /// Includes a sortable cluster table, optional heat map, and legend.
    /// </summary>
    public class SharedClusteringHtmlGenerator
    {
        /// <summary>
        /// Ten-color palette indexed by zero-based cluster position modulo its length, so cluster
        /// 11 reuses the color of cluster 1 and cluster 12 that of cluster 2. Every place that
        /// colors a cluster takes its entry from here, either from the loop index i or from the
        /// 1-based number n as (n - 1) % Length, and both give the same entry for the same cluster.
        /// </summary>
        private static readonly string[] ClusterColors = new[]
        {
            "rgb(102,0,204)", "rgb(229,87,29)", "rgb(53,58,144)", "rgb(51,102,0)", "rgb(204,0,0)",
            "rgb(0,177,174)", "rgb(241,137,175)", "rgb(95,189,71)", "rgb(226,0,127)", "rgb(238,156,0)"
        };

        /// <summary>
        /// Generates a full HTML report and writes it to the given output folder.
        /// Returns the path to the generated file.
        /// </summary>
        public string GenerateHtml(
            List<ClusterNode> clusterNodes,
            List<Node> primaryClusters,
            List<ClusterableMatch> matches,
            string kitName,
            double minCm,
            double maxCm,
            string outputFolder,
            bool showHeatMap = false,
            string reportPrefix = "SharedClustering",
            List<(string Surname, string GivenNames, string BirthPlace, string MatchNames, int MatchCount, string Source)> allAncestors = null,
            int maxHeatMapSize = 1000)
        {
            // kitName must not be null, because SanitizeFileName reads its Length before anything
            // else runs. The sanitized form is used only in the file name; the title and heading
            // show the raw kitName through HtmlEncode.
            string safeName = SanitizeFileName(kitName);
            // The local-time stamp has one-second resolution, so two reports with the same prefix
            // and kit written within the same second get the same path, and the later
            // File.WriteAllText replaces the earlier file.
            string fileName = $"{reportPrefix}-{safeName}-{DateTime.Now:yyyyMMdd-HHmmss}.html";
            // outputFolder must already exist; nothing here creates it, and the final write throws
            // if it is missing. The ToDictionary call just below also throws if two matches share
            // an Index, since every match must be reachable by its leaf index.
            string filePath = Path.Combine(outputFolder, fileName);

            // Build lookup dictionaries
            var matchesByIndex = matches.ToDictionary(m => m.Index);

            // Build a map from leaf index -> (cluster number, color) for highlighting heat map
            var leafClusterInfo = new Dictionary<int, (int ClusterNum, string Color)>();
            // A null list leaves the map empty, and this map is what every later section uses to
            // tell clustered leaves from unclustered ones.
            if (primaryClusters != null)
            {
                // The cluster numbers shown in the page are this loop index plus one.
                // GenerateClusterTable and GenerateHeatMap recompute the same i + 1 from their own
                // loops, so all three must walk primaryClusters in the same order.
                for (int i = 0; i < primaryClusters.Count; i++)
                {
                    string color = ClusterColors[i % ClusterColors.Length];
                    var leaves = primaryClusters[i].GetOrderedLeafNodes();
                    foreach (var leaf in leaves)
                    {
                        // Indexer assignment means a leaf listed under more than one primary
                        // cluster keeps the last one. A leaf in both clusters 2 and 5 is recorded
                        // as cluster 5, with cluster 5's color.
                        leafClusterInfo[leaf.Index] = (i + 1, color);
                    }
                }
            }

            // The whole page is assembled in memory and written in one call at the end. Its size
            // grows with the square of the heat map's leaf count, which is what the heat map size
            // limit keeps in check.
            var html = new StringBuilder();
            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html>");
            html.AppendLine("<head>");
            html.AppendLine("    <meta charset='UTF-8'>");
            // Both reportPrefix and kitName are caller-supplied text, so they are HTML-encoded
            // before going into the title.
            html.AppendLine("    <title>" + HtmlEncode(reportPrefix) + " - " + HtmlEncode(kitName) + "</title>");
            html.AppendLine("    <style>");
            AppendCss(html);
            html.AppendLine("    </style>");
            html.AppendLine("</head>");
            html.AppendLine("<body>");

            // Navigation links
            html.AppendLine("<nav id='nav'>");
            // Each anchor targets an id emitted further down: 'stats' on the info panel,
            // 'cluster-table' on the table heading, and 'heatmap-section', 'ancestors-section' and
            // 'legend-section' on their sections. The first two targets exist only when
            // clusterNodes is non-empty.
            html.AppendLine("  <a href='#stats'>Stats</a>");
            html.AppendLine("  <a href='#cluster-table'>Clusters</a>");
            if (showHeatMap)
                html.AppendLine("  <a href='#heatmap-section'>Heat Map</a>");
            if (allAncestors != null && allAncestors.Count > 0)
                html.AppendLine("  <a href='#ancestors-section'>Ancestors</a>");
            html.AppendLine("  <a href='#legend-section'>Legend</a>");
            html.AppendLine("</nav>");

            // Title
            html.AppendLine("<h1>" + HtmlEncode(reportPrefix) + " Results - " + HtmlEncode(kitName) + "</h1>");

            // Stats, the cluster table and the heat map all require at least one cluster node.
            // With none, the page still has the nav bar, title, optional ancestors table, legend,
            // footer and script.
            if (clusterNodes != null && clusterNodes.Count > 0)
            {
                // Stats
                var stats = ClusterAnalyzer.Analyze(primaryClusters);
                // The 'info' class gives the white panel, and the 'stats' id is the target of the
                // Stats nav link.
                html.AppendLine("<div class='info' id='stats'>");
                // This reads the clock again instead of reusing the file-name stamp, so the two
                // can differ by a second if generation crosses a second boundary.
                html.AppendLine($"    <p><strong>Generated:</strong> {DateTime.Now:yyyy-MM-dd HH:mm:ss}</p>");
                // minCm and maxCm are printed with default double formatting in the current
                // culture; for example, 20 and 400 print as '20 - 400'.
                html.AppendLine($"    <p><strong>cM Range:</strong> {minCm} - {maxCm}</p>");
                // Total Matches counts every entry in the matches list. That includes matches in
                // no cluster and matches left out of the table entirely because they have no
                // Coords.
                html.AppendLine($"    <p><strong>Total Matches:</strong> {matches.Count}</p>");
                html.AppendLine($"    <p><strong>Primary Clusters:</strong> {stats.NumberOfClusters}</p>");
                html.AppendLine($"    <p><strong>Average Cluster Size:</strong> {stats.AverageClusterSize:F1}</p>");
                html.AppendLine($"    <p><strong>Largest Cluster:</strong> #{stats.LargestClusterIndex} ({stats.LargestClusterSize} matches)</p>");
                html.AppendLine($"    <p><strong>Singletons:</strong> {stats.Singletons}</p>");
                html.AppendLine("</div>");

                // Cluster table
                GenerateClusterTable(html, primaryClusters, matchesByIndex, leafClusterInfo);

                // Heat map
                if (showHeatMap)
                {
                    // Only the first cluster node is passed. Its ordered leaves set both the row
                    // and the column order of the heat map, while primaryClusters supplies the
                    // cluster boundaries and the filter checkboxes.
                    GenerateHeatMap(html, clusterNodes.First(), primaryClusters,
                        matchesByIndex, leafClusterInfo, maxHeatMapSize);
                }
            }

            // Ancestors table
            if (allAncestors != null && allAncestors.Count > 0)
            {
                GenerateAncestorsTable(html, allAncestors);
            }

            // Legend
            GenerateLegend(html);

            // Footer
            html.AppendLine("<hr class='footer-rule' />");
            // Static attribution footer; nothing in it depends on the report inputs.
            html.AppendLine("<p class='footer'>");
            html.AppendLine("    Based on the original <a href='https://clustering-origin.example/'>Shared Clustering</a> by Alex Rivers.");
            html.AppendLine("</p>");

            // JavaScript
            html.AppendLine("<script>");
            // The script is appended after all markup, so its lookups by id and class find the
            // table, heat map and controls already parsed. The window._hmNames and
            // window._hmColCluster arrays it reads are set by inline scripts inside the heat map
            // container earlier in the page.
            AppendJavaScript(html);
            html.AppendLine("</script>");

            html.AppendLine("</body>");
            html.AppendLine("</html>");

            // File.WriteAllText without an encoding argument writes UTF-8 without a byte order
            // mark, which matches the meta charset, and it overwrites any existing file at that
            // path.
            File.WriteAllText(filePath, html.ToString());
            return filePath;
        }

        // ================================================================
        //  Wiki-style interactive cluster table
        // ================================================================

        private void GenerateClusterTable(
            StringBuilder html,
            List<Node> primaryClusters,
            Dictionary<int, ClusterableMatch> matchesByIndex,
            Dictionary<int, (int ClusterNum, string Color)> leafClusterInfo)
        {
            // The search box filters as you type, with a case-insensitive substring match on
            // either the name or the note text. A cluster header stays visible only while at least
            // one of its rows does. Clearing the box shows every row and header again, including
            // rows of collapsed clusters.
            html.AppendLine("<div id='cluster-header'>");
            html.AppendLine("  <h2 id='cluster-table' style='margin:0'>Clusters</h2>");
            // Reset columns deletes the saved column order from the browser's localStorage and
            // reloads the page, so the table comes back in the order written here.
            html.AppendLine("  <span id='reset-cols' title='Reset column order to default'>Reset columns</span>");
            html.AppendLine("  <input type='text' id='search-box' placeholder='Search matches...' />");
            html.AppendLine("</div>");
            // Dropping a dragged header moves the matching cell in every row except cluster header
            // rows, then saves the order under 'sc-col-order' in localStorage. On load, a saved
            // order is reapplied only if it has the same number of columns. A drop also flags the
            // dragged header, so a click that follows the drag does not sort.
            html.AppendLine("<table class='cl-table' id='cl-table'>");
            html.AppendLine("<thead><tr>");
            // The swatch column has no data-col and is the only header the script never makes
            // draggable, so it stays at index 0. Links and Notes are draggable but not sortable,
            // and they are saved in the column order as 'c' plus their position.
            html.AppendLine("  <th class='cl-swatch'></th>");
            // The data-col values 1 to 10 are stable column identities. The sort handler finds a
            // column's current position by this attribute, so it still reads the right cells after
            // drag reordering, and the saved column order stores these values. A data-type of
            // 'num' sorts by parseFloat, with empty or unparsable text counted as 0; 'str' uses
            // localeCompare.
            html.AppendLine("  <th class='cl-sortable' data-col='1' data-type='num'>Cluster</th>");
            html.AppendLine("  <th class='cl-sortable' data-col='2' data-type='str'>Name</th>");
            html.AppendLine("  <th class='cl-sortable' data-col='3' data-type='num'>cM</th>");
            // Each header keeps its own direction, so the first click on a column sorts ascending
            // and the next sorts descending. Sorting by Cluster keeps the grouped layout,
            // re-showing header rows in their original order with their rows sorted beneath them.
            // Any other column hides the header rows and lists all match rows flat.
            html.AppendLine("  <th class='cl-sortable' data-col='4' data-type='num'>Seg</th>");
            html.AppendLine("  <th class='cl-sortable' data-col='5' data-type='num'>Longest</th>");
            html.AppendLine("  <th class='cl-sortable' data-col='6' data-type='str'>Tree Type</th>");
            html.AppendLine("  <th class='cl-sortable' data-col='7' data-type='num'>Tree Size</th>");
            // Star and Hint cells hold '*' or nothing, so a string sort groups the marked rows
            // together; when ascending, empty cells come before '*'.
            html.AppendLine("  <th class='cl-sortable' data-col='8' data-type='str'>&#9733;</th>");
            html.AppendLine("  <th class='cl-sortable' data-col='9' data-type='str'>Hint</th>");
            // Correlated cells hold comma-separated numbers such as '1, 3', compared as text, so
            // '10' sorts before '2'.
            html.AppendLine("  <th class='cl-sortable' data-col='10' data-type='str'>Correlated</th>");
            html.AppendLine("  <th>Links</th>");
            html.AppendLine("  <th>Notes</th>");
            html.AppendLine("</tr></thead>");
            html.AppendLine("<tbody>");

            for (int clusterIdx = 0; clusterIdx < primaryClusters.Count; clusterIdx++)
            {
                // Materialized once because the leaves are walked twice, first for the header
                // summary and then for the rows.
                var leaves = primaryClusters[clusterIdx].GetOrderedLeafNodes().ToList();
                // This gives the same color that leafClusterInfo recorded for this cluster's
                // leaves, since both use the loop index modulo the palette length.
                string color = ClusterColors[clusterIdx % ClusterColors.Length];
                int clusterNum = clusterIdx + 1;

                // Cluster header row
                double minCM = double.MaxValue, maxCM = 0;
                // count, minCM and maxCM cover only leaves that have an entry in matchesByIndex;
                // leaves without one are skipped here and produce no row below. Example: cM values
                // 30.5, 88 and 12 give a header of '3 matches, 12.0 – 88.0 cM'.
                int count = 0;
                foreach (var leaf in leaves)
                {
                    if (matchesByIndex.TryGetValue(leaf.Index, out var cm))
                    {
                        count++;
                        double c = cm.Match.SharedCentimorgans;
                        if (c < minCM) minCM = c;
                        if (c > maxCM) maxCM = c;
                    }
                }
                // Without this reset, a cluster whose leaves all lack a match would print
                // double.MaxValue as its minimum; instead the header reads '0 matches, 0.0 – 0.0
                // cM'.
                if (minCM == double.MaxValue) minCM = 0;

                // The header spans the table as one swatch cell plus a 12-column cell, matching
                // the 13 header cells. Its data-cluster lets the search hide it when none of its
                // rows match, and lets the Cluster sort put rows back under it. Clicking the text
                // calls toggleCluster with this number.
                html.Append($"<tr class='cl-cluster-hdr' data-cluster='{clusterNum}'>");
                html.Append($"<td style='background-color:{color}'></td>");
                html.Append($"<td colspan='12' style='color:{color}; cursor:pointer' onclick='toggleCluster({clusterNum})'>");
                html.Append($"<strong>Cluster {clusterNum}</strong> &mdash; {count} matches, {minCM:F1} &ndash; {maxCM:F1} cM");
                // toggleCluster checks whether the cluster's first row is hidden and flips all its
                // rows together, switching this arrow between down (shown) and right (collapsed).
                // A cluster with no rows leaves the arrow unchanged.
                html.Append($" <span class='cl-toggle' id='cl-toggle-{clusterNum}'>&#9660;</span>");
                html.Append("</td></tr>\n");

                // Match rows
                foreach (var leaf in leaves)
                {
                    if (!matchesByIndex.TryGetValue(leaf.Index, out var cm))
                        continue;

                    var m = cm.Match;

                    // Find overlapping clusters for "Correlated" column
                    var overlapping = new SortedSet<int>();
                    // Each value in cm.Coords is looked up as a leaf index in leafClusterInfo. A
                    // value that falls in a different primary cluster adds that cluster's number.
                    // The SortedSet drops repeats and keeps numbers ascending, so links into
                    // clusters 3, 1 and 3 print as '1, 3'. Values in the match's own cluster or
                    // outside every cluster add nothing.
                    foreach (var coordIdx in cm.Coords)
                    {
                        if (leafClusterInfo.TryGetValue(coordIdx, out var info) && info.ClusterNum != clusterNum)
                            overlapping.Add(info.ClusterNum);
                    }

                    string treeType = GetTreeType(m);

                    // Every match row carries its cluster number in data-cluster. Collapsing,
                    // search and the Cluster sort all find rows through this attribute and the
                    // cl-row class.
                    html.Append($"<tr class='cl-row' data-cluster='{clusterNum}'>");

                    // Color swatch
                    html.Append($"<td class='cl-swatch' style='background-color:{color}'></td>");

                    // Cluster number
                    html.Append($"<td class='cl-num'>{clusterNum}</td>");

                    // Name
                    html.Append("<td class='cl-name'>");
                    // The name links to the match page when a URL exists. Both the URL and the
                    // name are HTML-encoded, because one goes inside a single-quoted attribute and
                    // the other is element text.
                    if (!string.IsNullOrEmpty(m.MatchUrl))
                        html.Append("<a href='" + HtmlEncode(m.MatchUrl) + "' target='_blank'>" + HtmlEncode(m.Name) + "</a>");
                    else
                        html.Append(HtmlEncode(m.Name));
                    html.Append("</td>");

                    // cM
                    html.Append($"<td class='cl-cm'>{m.SharedCentimorgans:F1}</td>");

                    // Segments
                    html.Append($"<td class='cl-seg'>{(m.SharedSegments > 0 ? m.SharedSegments.ToString() : "")}</td>");

                    // Longest
                    html.Append($"<td class='cl-longest'>{(m.LongestBlock > 0 ? m.LongestBlock.ToString("F1") : "")}</td>");

                    // Tree type
                    html.Append($"<td class='cl-treetype'>{HtmlEncode(treeType)}</td>");

                    // Tree size
                    html.Append("<td class='cl-tree'>");
                    // Tree size shows only when positive, and is linked when a tree URL exists.
                    // Zero leaves the cell empty, which the numeric sort reads as 0.
                    if (m.TreeSize > 0)
                    {
                        if (!string.IsNullOrEmpty(m.TreeUrl))
                            html.Append($"<a href='{HtmlEncode(m.TreeUrl)}' target='_blank' title='View tree'>{m.TreeSize}</a>");
                        else
                            html.Append(m.TreeSize);
                    }
                    html.Append("</td>");

                    // Star
                    html.Append($"<td class='cl-star'>{(m.Starred ? "*" : "")}</td>");

                    // Hint
                    html.Append($"<td class='cl-hint'>{(m.HasHint ? "*" : "")}</td>");

                    // Correlated (other cluster numbers)
                    html.Append("<td class='cl-corr'>");
                    if (overlapping.Count > 0)
                    {
                        var parts = new List<string>();
                        foreach (int ov in overlapping)
                        {
                            // This turns a 1-based cluster number back into its palette slot:
                            // cluster 12 gives (12 - 1) % 10 = 1, the same color as cluster 2.
                            // That matches the swatch cluster 12 received from its loop index 11.
                            string ovColor = ClusterColors[(ov - 1) % ClusterColors.Length];
                            parts.Add($"<span style='color:{ovColor}; font-weight:bold'>{ov}</span>");
                        }
                        html.Append(string.Join(", ", parts));
                    }
                    html.Append("</td>");

                    // Link icons (match profile + tree)
                    html.Append("<td class='cl-links'>");
                    // A space separates the two links only when both are present, so a match with
                    // only a tree URL shows 'tree' alone.
                    if (!string.IsNullOrEmpty(m.MatchUrl))
                        html.Append("<a href='" + HtmlEncode(m.MatchUrl) + "' target='_blank' title='Match profile'>match</a>");
                    if (!string.IsNullOrEmpty(m.TreeUrl))
                    {
                        if (!string.IsNullOrEmpty(m.MatchUrl))
                            html.Append(" ");
                        html.Append("<a href='" + HtmlEncode(m.TreeUrl) + "' target='_blank' title='View tree'>tree</a>");
                    }
                    html.Append("</td>");

                    // Notes (plain text)
                    html.Append("<td class='cl-notes'>" + HtmlEncode(m.Note) + "</td>");

                    html.AppendLine("</tr>");
                }
            }

            // Unclustered matches grouped separately
            var clusteredIndices = new HashSet<int>(leafClusterInfo.Keys);
            // A match counts as unclustered only when its index is in no primary cluster and its
            // Coords has at least one entry. A match with null or empty Coords appears nowhere in
            // the table, though Total Matches still counts it.
            var unclustered = new List<ClusterableMatch>();
            foreach (var kvp in matchesByIndex)
            {
                if (!clusteredIndices.Contains(kvp.Key) && kvp.Value.Coords != null && kvp.Value.Coords.Count > 0)
                    unclustered.Add(kvp.Value);
            }

            // The group is emitted only when non-empty and is sorted by shared cM from highest to
            // lowest. List.Sort is not stable, so matches with equal cM can appear in any order.
            // The group uses number 0 and gray #999; toggleCluster, the search and the heat map
            // filter all treat 0 as the unclustered group.
            if (unclustered.Count > 0)
            {
                // Sort by cM descending
                unclustered.Sort((a, b) => b.Match.SharedCentimorgans.CompareTo(a.Match.SharedCentimorgans));

                html.Append("<tr class='cl-cluster-hdr' data-cluster='0'>");
                html.Append("<td style='background-color:#999'></td>");
                html.Append("<td colspan='12' style='color:#999; cursor:pointer' onclick='toggleCluster(0)'>");
                html.Append($"<strong>Unclustered</strong> &mdash; {unclustered.Count} matches");
                html.Append(" <span class='cl-toggle' id='cl-toggle-0'>&#9660;</span>");
                html.AppendLine("</td></tr>");

                // These rows mirror the clustered rows cell for cell, so drag reordering and
                // sorting see the same 13 columns.
                foreach (var cm in unclustered)
                {
                    var m = cm.Match;
                    string treeType2 = GetTreeType(m);

                    html.Append("<tr class='cl-row' data-cluster='0'>");
                    html.Append("<td class='cl-swatch' style='background-color:#999'></td>");
                    // The Cluster cell holds an en dash. The numeric sort's parseFloat cannot read
                    // it, so these rows sort as cluster 0 and stay under the Unclustered header
                    // when sorted by Cluster.
                    html.Append("<td class='cl-num'>&ndash;</td>");
                    html.Append("<td class='cl-name'>");
                    if (!string.IsNullOrEmpty(m.MatchUrl))
                        html.Append("<a href='" + HtmlEncode(m.MatchUrl) + "' target='_blank'>" + HtmlEncode(m.Name) + "</a>");
                    else
                        html.Append(HtmlEncode(m.Name));
                    html.Append("</td>");
                    html.Append($"<td class='cl-cm'>{m.SharedCentimorgans:F1}</td>");
                    html.Append($"<td class='cl-seg'>{(m.SharedSegments > 0 ? m.SharedSegments.ToString() : "")}</td>");
                    html.Append($"<td class='cl-longest'>{(m.LongestBlock > 0 ? m.LongestBlock.ToString("F1") : "")}</td>");
                    html.Append($"<td class='cl-treetype'>{HtmlEncode(treeType2)}</td>");
                    html.Append("<td class='cl-tree'>");
                    if (m.TreeSize > 0)
                    {
                        if (!string.IsNullOrEmpty(m.TreeUrl))
                            html.Append($"<a href='{HtmlEncode(m.TreeUrl)}' target='_blank' title='View tree'>{m.TreeSize}</a>");
                        else
                            html.Append(m.TreeSize);
                    }
                    html.Append("</td>");
                    html.Append($"<td class='cl-star'>{(m.Starred ? "*" : "")}</td>");
                    html.Append($"<td class='cl-hint'>{(m.HasHint ? "*" : "")}</td>");
                    // Correlated: find overlapping clusters
                    html.Append("<td class='cl-corr'>");
                    // These matches have no cluster of their own to exclude, so every linked leaf
                    // that lies in any primary cluster adds its number.
                    var unclOverlap = new SortedSet<int>();
                    foreach (var coordIdx in cm.Coords)
                    {
                        if (leafClusterInfo.TryGetValue(coordIdx, out var info))
                            unclOverlap.Add(info.ClusterNum);
                    }
                    if (unclOverlap.Count > 0)
                    {
                        var parts = new List<string>();
                        foreach (int ov in unclOverlap)
                        {
                            string ovColor = ClusterColors[(ov - 1) % ClusterColors.Length];
                            parts.Add($"<span style='color:{ovColor}; font-weight:bold'>{ov}</span>");
                        }
                        html.Append(string.Join(", ", parts));
                    }
                    html.Append("</td>");
                    html.Append("<td class='cl-links'>");
                    if (!string.IsNullOrEmpty(m.MatchUrl))
                        html.Append("<a href='" + HtmlEncode(m.MatchUrl) + "' target='_blank' title='Match profile'>match</a>");
                    if (!string.IsNullOrEmpty(m.TreeUrl))
                    {
                        if (!string.IsNullOrEmpty(m.MatchUrl))
                            html.Append(" ");
                        html.Append("<a href='" + HtmlEncode(m.TreeUrl) + "' target='_blank' title='View tree'>tree</a>");
                    }
                    html.Append("</td>");
                    html.Append("<td class='cl-notes'>" + HtmlEncode(m.Note) + "</td>");
                    html.AppendLine("</tr>");
                }
            }

            html.AppendLine("</tbody></table>");
        }

        /// <summary>
        /// The order of the checks matters. A match with neither a tree URL nor a tree size is
        /// 'None', and one with a URL but size 0 is 'Unlinked'. Only a nonzero size reaches the
        /// privacy flag, which gives 'Private' or 'Public' whether or not a URL exists. Example:
        /// TreeUrl set, TreeSize 0 gives 'Unlinked' even when TreePrivate is true.
        /// </summary>
        private static string GetTreeType(Match match)
        {
            if (string.IsNullOrEmpty(match.TreeUrl) && match.TreeSize == 0)
                return "None";
            if (match.TreeSize == 0)
                return "Unlinked";
            if (match.TreePrivate)
                return "Private";
            return "Public";
        }

        // ================================================================
        //  Heat map with row/col highlight
        // ================================================================

        private void GenerateHeatMap(
            StringBuilder html,
            ClusterNode rootNode,
            List<Node> primaryClusters,
            Dictionary<int, ClusterableMatch> matchesByIndex,
            Dictionary<int, (int ClusterNum, string Color)> leafClusterInfo,
            int maxHeatMapSize)
        {
            // The limit is checked before the empty check and before any heading is written, so an
            // oversized map leaves only the notice. At 1000 leaves the table already has 1,000,000
            // body cells.
            var orderedLeaves = rootNode.GetOrderedLeafNodes().ToList();
            if (orderedLeaves.Count > maxHeatMapSize)
            {
                html.AppendLine("<div class='info'>");
                html.AppendLine($"    <p><strong>Heat map skipped:</strong> {orderedLeaves.Count} matches exceeds the {maxHeatMapSize} match limit for browser rendering.</p>");
                html.AppendLine("</div>");
                return;
            }
            // With no leaves there is no heading, filter or table at all.
            if (orderedLeaves.Count == 0)
                return;

            html.AppendLine("<h2 id='heatmap-section'>ICW Heat Map</h2>");

            // Cluster filter checkboxes
            html.AppendLine("<div class='hm-filter'>");
            html.Append("  <span class='hm-filter-label'>Filter clusters:</span> ");
            // One checkbox per primary cluster, all checked at first, keyed by the same 1-based
            // number written into data-hm-cluster and _hmColCluster. Unchecking one hides that
            // cluster's rows and columns. All and None set every cluster box but leave the
            // Unclustered box alone.
            for (int ci = 0; ci < primaryClusters.Count; ci++)
            {
                string color = ClusterColors[ci % ClusterColors.Length];
                int num = ci + 1;
                // The count is the cluster's leaf count, which can be larger than its row count in
                // the cluster table when some leaves have no match.
                int size = primaryClusters[ci].GetOrderedLeafNodes().Count();
                html.Append($"<label class='hm-filter-cb'><input type='checkbox' checked data-hm-filter='{num}' />");
                html.Append($" <span style='color:{color}; font-weight:bold'>{num}</span>");
                html.Append($" <span class='hm-filter-count'>({size})</span></label> ");
            }
            html.Append("  <button id='hm-filter-all' class='hm-filter-btn'>All</button> ");
            html.Append("<button id='hm-filter-none' class='hm-filter-btn'>None</button> ");
            // The Unclustered box starts unchecked, and the script applies the filter once at
            // load, so rows and columns with cluster 0 stay hidden until the box is ticked.
            html.AppendLine("<label class='hm-filter-cb'><input type='checkbox' id='show-unclustered' /> <span style='color:#999; font-weight:bold'>Unclustered</span></label>");
            html.AppendLine("</div>");
            // On every filter change, the script rewrites this empty style element with
            // display:none rules. Hiding therefore works through CSS selectors instead of touching
            // each of the n² cells.
            html.AppendLine("<style id='hm-filter-style'></style>");

            html.AppendLine("<div class='heatmap-container'>");

            // Store names and cluster per column for JS tooltip/hide
            html.Append("<script>window._hmNames=[");
            // _hmNames has one entry per heat map position, in the same order as the rows and
            // columns, formatted as 'name (cM)'. The tooltip shows the row entry and the column
            // entry joined by an arrow. Each name goes through JsStringEscape because it sits
            // inside a double-quoted JavaScript literal within a script element.
            for (int i = 0; i < orderedLeaves.Count; i++)
            {
                if (i > 0) html.Append(',');
                // A leaf with no match still takes a slot, as ' (0.0)', so array positions keep
                // matching column positions.
                string n = "";
                double cm = 0;
                if (matchesByIndex.TryGetValue(orderedLeaves[i].Index, out var match))
                {
                    n = match.Match.Name;
                    cm = match.Match.SharedCentimorgans;
                }
                html.Append('"');
                html.Append(JsStringEscape(n));
                html.Append($" ({cm:F1})");
                html.Append('"');
            }
            html.AppendLine("];</script>");

            // Store cluster number per column for filtering
            html.Append("<script>window._hmColCluster=[");
            // _hmColCluster holds the cluster number for each column, 0 for leaves in no primary
            // cluster. The filter turns column position c into the selector :nth-child(c + 3),
            // skipping the two leading header cells of every row.
            for (int i = 0; i < orderedLeaves.Count; i++)
            {
                if (i > 0) html.Append(',');
                int cn = leafClusterInfo.TryGetValue(orderedLeaves[i].Index, out var ci) ? ci.ClusterNum : 0;
                html.Append(cn);
            }
            html.AppendLine("];</script>");

            html.AppendLine("<table class='heatmap'>");

            // Pre-compute cluster strip colors and cluster boundaries
            var bl = new HashSet<int>(); // column indices that are cluster boundaries
            // Boundary positions come from summing cluster sizes in list order. They fall on
            // cluster edges when the root's leaf order lists the primary clusters back to back
            // from position 0, in the same order. Example: sizes 4, 6 and 3 give clusterRowMap
            // {0:1, 4:2, 10:3} and boundaries {4, 10}; position 0 gets no border because nothing
            // precedes it.
            var clusterRowMap = new Dictionary<int, int>(); // leaf order index -> cluster number (for boundary rows)
            int rOff = 0;
            for (int k = 0; k < primaryClusters.Count; k++)
            {
                clusterRowMap[rOff] = k + 1;
                if (rOff > 0) bl.Add(rOff);
                rOff += primaryClusters[k].GetOrderedLeafNodes().Count();
            }

            // Header row: single strip cell per column + rotated name (no cluster letters)
            html.AppendLine("<thead>");
            // Color strip thead row
            html.Append("<tr class='hm-color-strip'><th></th><th></th>");
            // Thin color strip across the top: each column takes its cluster's color, or #ccc when
            // unclustered, and boundary columns get a heavy left border (hm-bl).
            for (int ci = 0; ci < orderedLeaves.Count; ci++)
            {
                var leaf = orderedLeaves[ci];
                string stripColor = leafClusterInfo.TryGetValue(leaf.Index, out var ckInfo) ? ckInfo.Color : "#ccc";
                string blClass = bl.Contains(ci) ? " hm-bl" : "";
                html.Append("<th class='hm-strip" + blClass + "' style='background-color:" + stripColor + "'></th>");
            }
            html.AppendLine("</tr>");

            // Name thead row
            html.Append("<tr><th></th><th></th>");
            // Names here are HTML-encoded, not JS-escaped, and CSS rotates them; a leaf without a
            // match gets an empty header. Both header rows start with two empty cells, so every
            // column lines up with the two leading cells of the body rows.
            for (int ci = 0; ci < orderedLeaves.Count; ci++)
            {
                var leaf = orderedLeaves[ci];
                string matchName = "";
                if (matchesByIndex.TryGetValue(leaf.Index, out var match))
                    matchName = $"{match.Match.Name} ({match.Match.SharedCentimorgans:F1})";

                string blClass = bl.Contains(ci) ? " hm-bl" : "";
                string nameColor = leafClusterInfo.TryGetValue(leaf.Index, out var nameInfo) ? " style='color:" + nameInfo.Color + "'" : "";

                html.Append($"<th class='rotated{blClass}'{nameColor} data-ci='{ci}'>{HtmlEncode(matchName)}</th>");
            }
            html.AppendLine("</tr>");
            html.AppendLine("</thead>");

            // Body
            html.AppendLine("<tbody>");
            for (int ri = 0; ri < orderedLeaves.Count; ri++)
            {
                var rowLeaf = orderedLeaves[ri];

                // Row name (no leading cluster letter)
                string rowName = "";
                if (matchesByIndex.TryGetValue(rowLeaf.Index, out var rowMatch))
                    rowName = $"{rowMatch.Match.Name} ({rowMatch.Match.SharedCentimorgans:F1})";

                // A row that starts a new cluster gets a heavy top border (hm-bt), the row
                // counterpart of the column boundary.
                string rowBl = bl.Contains(ri) ? " hm-bt" : "";

                // Cluster color for row label text and cluster strip
                string rowClusterColor = "";
                string rowLabelColor = "";
                // Unclustered rows keep the default label color and a #ccc strip.
                if (leafClusterInfo.TryGetValue(rowLeaf.Index, out var rowCluster))
                {
                    rowLabelColor = $" style='color:{rowCluster.Color}'";
                    rowClusterColor = rowCluster.Color;
                }
                else
                {
                    rowClusterColor = "#ccc";
                }

                string rowSt = bl.Contains(ri) ? " hm-bt" : "";
                // The filter CSS matches data-hm-cluster to hide whole rows; 0 marks rows outside
                // every primary cluster.
                int rowClusterNum = leafClusterInfo.TryGetValue(rowLeaf.Index, out var rci2) ? rci2.ClusterNum : 0;
                html.Append($"<tr data-hm-cluster='{rowClusterNum}'>");
                // Single cluster color strip cell at left of row header
                if (clusterRowMap.ContainsKey(ri))
                {
                    // Only a cluster's first row carries the 'Cluster n' title on its strip cell,
                    // while every row gets the colored strip.
                    int cn = clusterRowMap[ri];
                    html.Append($"<th class='hm-strip{rowSt}' style='background-color:{rowClusterColor}' title='Cluster {cn}'></th>");
                }
                else
                {
                    html.Append($"<th class='hm-strip{rowSt}' style='background-color:{rowClusterColor}'></th>");
                }
                html.Append($"<th class='row-label{rowBl}'{rowLabelColor}>{HtmlEncode(rowName)}</th>");

                // Each body row is two header cells followed by one td per column. The tooltip
                // script subtracts 2 from the cell index, and 2 from the row index for the two
                // header rows, to recover positions in _hmNames.
                for (int ci = 0; ci < orderedLeaves.Count; ci++)
                {
                    var colLeaf = orderedLeaves[ci];
                    string cSt = "";
                    if (bl.Contains(ci)) cSt += " hm-bl";
                    if (bl.Contains(ri)) cSt += " hm-bt";

                    // The diagonal holds no value; the hm-d class draws it solid blue.
                    if (ri == ci)
                    {
                        html.Append("<td class='hm-d" + cSt + "'></td>");
                    }
                    else
                    {
                        // The value is read from both leaves' Coords dictionaries and the larger
                        // one kept, so the cell is the same whichever side stores the link and the
                        // grid is symmetric. A pair found on neither side stays 0 and is drawn
                        // white.
                        double maxOverlap = 0;
                        if (rowLeaf.Coords.TryGetValue(colLeaf.Index, out double ov1))
                            maxOverlap = Math.Max(maxOverlap, ov1);
                        if (colLeaf.Coords.TryGetValue(rowLeaf.Index, out double ov2))
                            maxOverlap = Math.Max(maxOverlap, ov2);

                        string bgStyle;
                        // Values of 1.0 and above use the red scale: 1.0 gives rgb(229,157,157),
                        // 1.5 gives normalized 0.5 and rgb(229,107,107), and 2.0 or more caps at
                        // rgb(229,57,57).
                        if (maxOverlap >= 1.0)
                        {
                            // Direct overlap (ICW): red gradient — stronger = more red
                            // Map overlap 1.0+ to a range from medium red to deep red
                            double normalized = Math.Min(1.0, maxOverlap - 1.0); // 0..1 for overlap 1.0..2.0+
                            int red = 229; // consistent red base
                            int green = (int)(57 + (1.0 - normalized) * 100);  // 157 at overlap=1, 57 at overlap>=2
                            int blue = (int)(53 + (1.0 - normalized) * 100);   // ditto
                            bgStyle = $" style='background-color:rgb({red},{green},{blue})'";
                        }
                        else if (maxOverlap > 0)
                        {
                            // Indirect overlap: white to gray gradient
                            int gray = (int)(240 - (maxOverlap * 100)); // 240 at 0.0, 140 at 1.0
                            // Values strictly between 0 and 1 use a gray that darkens as the value
                            // grows, truncated by the cast: 0.4 gives rgb(200,200,200) and 0.95
                            // gives rgb(145,145,145).
                            bgStyle = $" style='background-color:rgb({gray},{gray},{gray})'";
                        }
                        else
                        {
                            // Zero and any negative value are drawn white.
                            bgStyle = " style='background-color:#fff'";
                        }

                        // TrimStart drops the leading space from the boundary classes, so the
                        // attribute is empty, 'hm-bl', 'hm-bt' or 'hm-bl hm-bt'.
                        html.Append("<td class='" + cSt.TrimStart() + "'" + bgStyle + "></td>");
                    }
                }

                html.AppendLine("</tr>");
            }

            html.AppendLine("</tbody>");
            html.AppendLine("</table>");
            html.AppendLine("</div>");
        }

        // ================================================================
        //  Ancestors table
        // ================================================================

        private void GenerateAncestorsTable(
            StringBuilder html,
            List<(string Surname, string GivenNames, string BirthPlace, string MatchNames, int MatchCount, string Source)> allAncestors)
        {
            // One row per tuple in the order given, with no sorting or grouping. Every text field
            // is HTML-encoded, and null fields become empty cells. The six header labels pair by
            // position with Surname, GivenNames, BirthPlace, MatchNames, MatchCount and Source.
            html.AppendLine("<h2 id='ancestors-section'>All Shared Ancestors</h2>");
            html.AppendLine("<table class='anc-table'>");
            html.AppendLine("<thead><tr>");
            html.AppendLine("  <th>Surname</th><th>Given</th><th>Years</th><th>Clusters</th><th>Matches</th><th>Source</th>");
            html.AppendLine("</tr></thead>");
            html.AppendLine("<tbody>");

            foreach (var anc in allAncestors)
            {
                html.AppendLine("<tr>");
                html.AppendLine("  <td>" + HtmlEncode(anc.Surname) + "</td>");
                html.AppendLine("  <td>" + HtmlEncode(anc.GivenNames) + "</td>");
                html.AppendLine("  <td>" + HtmlEncode(anc.BirthPlace) + "</td>");
                html.AppendLine("  <td>" + HtmlEncode(anc.MatchNames) + "</td>");
                // MatchCount is an int, so it is the only field written without encoding; the
                // 'num' class right-aligns it.
                html.AppendLine($"  <td class='num'>{anc.MatchCount}</td>");
                html.AppendLine("  <td>" + HtmlEncode(anc.Source) + "</td>");
                html.AppendLine("</tr>");
            }

            html.AppendLine("</tbody></table>");
        }

        // ================================================================
        //  Legend
        // ================================================================

        private void GenerateLegend(StringBuilder html)
        {
            // Static legend whose swatch colors are fixed values, not computed from the heat map
            // data.
            html.AppendLine("<div class='legend' id='legend-section'>");
            html.AppendLine("  <h3>Legend</h3>");
            html.AppendLine("  <div class='legend-grid'>");
            html.AppendLine("    <div class='legend-col'>");
            html.AppendLine("      <h4>Heat Map Colors</h4>");
            html.AppendLine("      <div class='legend-row'><span class='legend-swatch' style='background-color:rgb(229,57,53)'></span> Direct ICW (shared match confirmed)</div>");
            html.AppendLine("      <div class='legend-row'><span class='legend-swatch' style='background-color:rgb(180,180,180)'></span> Indirect correlation (transitive)</div>");
            html.AppendLine("      <div class='legend-row'><span class='legend-swatch' style='background-color:#fff; border:1px solid #ccc'></span> No correlation</div>");
            html.AppendLine("      <div class='legend-row'><span class='legend-swatch' style='background-color:#1565C0'></span> Diagonal (self)</div>");
            html.AppendLine("    </div>");
            html.AppendLine("    <div class='legend-col'>");
            html.AppendLine("      <h4>Columns</h4>");
            html.AppendLine("      <div class='legend-row'><strong>&#9733;</strong> Starred match on Ancestry</div>");
            html.AppendLine("      <div class='legend-row'><strong>Hint</strong> Common Ancestor Hint from Ancestry</div>");
            html.AppendLine("      <div class='legend-row'><strong>Correlated</strong> Other cluster numbers this match also overlaps with</div>");
            html.AppendLine("      <div class='legend-row'><strong>Tree Type</strong> None / Unlinked / Private / Public</div>");
            html.AppendLine("    </div>");
            html.AppendLine("  </div>");
            html.AppendLine("</div>");
        }

        // ================================================================
        //  CSS
        // ================================================================

        private static void AppendCss(StringBuilder html)
        {
            // The sticky offsets are stacked: the nav bar is fixed at the top, the cluster header
            // sticks at 37px just below it, and the table's header row sticks at 80px below both.
            // Changing the nav or header height means updating these numbers. Some classes here
            // (hm-hl, hm-pannable, hm-panning, drag-over, dragging, hm-zoom-controls, hm-tooltip)
            // are added only by the script. The print block hides the interactive controls and
            // removes sticky positioning.
            html.AppendLine(@"
/* ---- Base ---- */
body { font-family: 'Segoe UI', Arial, sans-serif; margin: 0; padding: 20px; padding-top: 50px; background: #f5f5f5; color: #333; }
h1 { color: #333; margin-top: 0; }
h2 { margin-top: 30px; }
a { color: #1976D2; }

/* ---- Navigation bar ---- */
#nav { position: fixed; top: 0; left: 0; right: 0; z-index: 200; background: #fff; border-bottom: 1px solid #ccc; padding: 8px 20px; display: flex; align-items: center; gap: 12px; font-size: 13px; }
#nav a { text-decoration: none; color: #1976D2; }
#nav a:hover { text-decoration: underline; }
.nav-sep { color: #ccc; }
#search-box { margin-left: auto; padding: 3px 8px; border: 1px solid #ccc; border-radius: 3px; font-size: 13px; width: 180px; }

/* ---- Cluster header bar (sticky) ---- */
#cluster-header { position: sticky; top: 37px; z-index: 15; background: #f5f5f5; padding: 8px 0; display: flex; align-items: center; gap: 12px; border-bottom: 1px solid #ddd; }
#cluster-header h2 { margin: 0; }

/* ---- Info / Stats ---- */
.info { background: #fff; padding: 15px; border-radius: 5px; margin-bottom: 15px; }
.stats { padding: 10px 15px; background: #e3f2fd; border-radius: 5px; margin-bottom: 15px; }

/* ---- Cluster table ---- */
.cl-table { border-collapse: collapse; width: 100%; margin-bottom: 20px; background: #fff; font-size: 13px; }
.cl-table thead th { position: sticky; top: 80px; z-index: 10; background: #e8e8e8; padding: 6px 8px; text-align: left; border-bottom: 2px solid #999; white-space: nowrap; cursor: default; resize: horizontal; overflow: hidden; }
.cl-table th.cl-sortable { cursor: pointer; user-select: none; }
.cl-table th.cl-sortable:hover { background: #d0d0d0; }
.cl-table th.cl-sortable::after { content: ' \25B4\25BE'; font-size: 9px; color: #999; }
.cl-table td { padding: 4px 8px; border-bottom: 1px solid #eee; }
.cl-table td.cl-swatch { width: 6px; padding: 0; }
.cl-table td.cl-num { text-align: center; color: #888; }
.cl-table td.cl-cm, .cl-table td.cl-seg, .cl-table td.cl-longest, .cl-table td.cl-tree { text-align: right; }
.cl-table td.cl-treetype { font-size: 12px; color: #666; white-space: nowrap; }
.cl-table td.cl-star, .cl-table td.cl-hint { text-align: center; color: #999; }
.cl-table td.cl-corr { font-size: 12px; white-space: nowrap; max-width: 150px; overflow: hidden; text-overflow: ellipsis; }
.cl-table td.cl-name a { text-decoration: none; color: #1976D2; }
.cl-table td.cl-name a:hover { text-decoration: underline; }
.cl-table td.cl-links { white-space: nowrap; font-size: 12px; }
.cl-table td.cl-links a { margin-right: 4px; font-size: 11px; }
.cl-table td.cl-notes { color: #666; font-size: 12px; max-width: 250px; overflow: hidden; text-overflow: ellipsis; white-space: nowrap; }
.cl-table .cl-cluster-hdr td { padding: 6px 8px; background: #f0f0f0; border-bottom: 2px solid #ccc; font-size: 13px; }
.cl-table .cl-row:hover td { background: #f5f9ff; }
.cl-toggle { font-size: 10px; color: #888; margin-left: 6px; }

/* ---- Badges ---- */
.badge { display: inline-block; padding: 1px 4px; border-radius: 3px; font-size: 11px; margin-left: 2px; vertical-align: middle; text-decoration: none; }
.badge-star { background: #fff9c4; color: #f9a825; }
.badge-hint { background: #e8f5e9; color: #2e7d32; }
.badge-tree { background: #e3f2fd; color: #1565C0; }
a.badge:hover { opacity: 0.8; }

/* ---- Heatmap cluster filter ---- */
.hm-filter { margin: 10px 0; padding: 8px 12px; background: #fff; border: 1px solid #ddd; border-radius: 5px; display: flex; align-items: center; flex-wrap: wrap; gap: 4px 10px; font-size: 13px; }
.hm-filter-label { font-weight: bold; color: #555; margin-right: 4px; }
.hm-filter-cb { cursor: pointer; white-space: nowrap; display: inline-flex; align-items: center; gap: 2px; }
.hm-filter-cb input { cursor: pointer; }
.hm-filter-count { color: #999; font-size: 11px; }
.hm-filter-btn { padding: 2px 10px; border: 1px solid #ccc; border-radius: 3px; background: #f5f5f5; cursor: pointer; font-size: 12px; }
.hm-filter-btn:hover { background: #e3f2fd; }

/* ---- Heatmap ---- */
.heatmap-container { overflow: auto; margin: 20px 0; max-width: 100%; position: relative; }
.heatmap-container.hm-pannable { cursor: grab; }
.heatmap-container.hm-panning { cursor: grabbing; user-select: none; }
.hm-zoom-controls { position: sticky; top: 0; right: 0; float: right; z-index: 100; background: rgba(255,255,255,0.92); border: 1px solid #ccc; border-radius: 4px; padding: 4px; display: flex; align-items: center; gap: 2px; font-size: 12px; }
.hm-zoom-controls button { width: 28px; height: 28px; border: 1px solid #ccc; border-radius: 3px; background: #fff; cursor: pointer; font-size: 14px; line-height: 1; display: flex; align-items: center; justify-content: center; }
.hm-zoom-controls button:hover { background: #e3f2fd; }
.hm-zoom-label { min-width: 36px; text-align: center; color: #555; }
.heatmap { border-collapse: collapse; }
.heatmap td { width: 6px; height: 6px; min-width: 6px; min-height: 6px; padding: 0; }
.heatmap .hm-d { background-color: #1565C0; }
.heatmap .hm-bl { border-left: 2px solid #000; }
.heatmap .hm-bt { border-top: 2px solid #000; }
.heatmap thead th { font-size: 10px; font-weight: normal; padding: 1px; white-space: nowrap; position: sticky; top: 0; z-index: 2; background: #f5f5f5; }
.heatmap th.rotated { writing-mode: vertical-rl; text-orientation: mixed; max-height: 150px; overflow: hidden; }
.heatmap th.row-label { text-align: right; padding-right: 4px; max-width: 180px; overflow: hidden; text-overflow: ellipsis; font-size: 10px; font-weight: normal; position: sticky; left: 6px; z-index: 1; background: #f5f5f5; white-space: nowrap; }
.heatmap th.hm-strip { width: 6px; min-width: 6px; max-width: 6px; padding: 0; }
.hm-color-strip th.hm-strip { height: 6px; }
.hm-hl { outline: 1px solid rgba(0,0,0,0.3); }
#hm-tooltip { position: fixed; background: rgba(0,0,0,0.85); color: #fff; padding: 4px 8px; border-radius: 4px; font-size: 12px; pointer-events: none; z-index: 300; display: none; white-space: nowrap; }

/* ---- Ancestors table ---- */
.anc-table { border-collapse: collapse; width: 100%; margin: 10px 0; background: #fff; font-size: 13px; }
.anc-table thead tr { background: #e3f2fd; }
.anc-table th { padding: 6px 8px; text-align: left; border-bottom: 2px solid #999; }
.anc-table td { padding: 4px 8px; border-bottom: 1px solid #eee; }
.anc-table td.num { text-align: right; }

/* ---- Legend ---- */
.legend { margin-top: 20px; padding: 15px; background: #fff; border-radius: 5px; }
.legend h3 { margin-top: 0; color: #333; }
.legend h4 { margin: 0 0 6px 0; font-size: 13px; color: #555; }
.legend-grid { display: flex; gap: 40px; flex-wrap: wrap; }
.legend-col { min-width: 220px; }
.legend-row { margin: 4px 0; display: flex; align-items: center; gap: 8px; font-size: 13px; }
.legend-swatch { display: inline-block; width: 16px; height: 16px; border-radius: 2px; flex-shrink: 0; }

/* ---- Footer ---- */
.footer-rule { margin-top: 30px; border: none; border-top: 1px solid #ccc; }
.footer { color: #888; font-size: 12px; }
.footer a { color: #1976D2; }

/* ---- Drag-and-drop column reordering ---- */
.cl-table thead th[draggable='true'] { cursor: grab; }
.cl-table thead th.drag-over { background: #b3d4fc !important; }
.cl-table thead th.dragging { opacity: 0.4; }
#reset-cols { cursor: pointer; color: #1976D2; font-size: 12px; text-decoration: underline; }
#reset-cols:hover { color: #0d47a1; }

/* ---- Print ---- */
@media print {
    #nav, #search-box, #reset-cols, .hm-filter { display: none !important; }
    body { padding-top: 0; background: #fff; }
    .cl-table thead th { position: static; }
    .heatmap thead th, .heatmap th.row-label { position: static; }
    .cl-cluster-hdr { break-inside: avoid; }
    .cl-row { break-inside: avoid; }
    .heatmap-container { overflow: visible; }
    .hm-zoom-controls { display: none !important; }
    .legend, .stats, .info { break-inside: avoid; }
}");
        }

        // ================================================================
        //  JavaScript
        // ================================================================

        private static void AppendJavaScript(StringBuilder html)
        {
            // The script is one immediately invoked function, and each feature checks for its
            // elements first, so a report without a heat map still gets search, collapsing,
            // sorting and column reordering. Panning starts only after the pointer moves 3 pixels
            // with the left button held. isDragging stays set until after the mouseup is handled,
            // so the hover tooltip stays off during a pan. Zoom is clamped to 0.5–3 in steps of
            // 0.25 and adjusts scroll so the point under the cursor, or the view centre, stays
            // put. Ctrl plus wheel zooms through a non-passive listener, which suppresses the
            // browser's page zoom.
            html.AppendLine(@"
(function(){
    var isDragging = false;
    var currentZoom = 1;

    // --- Heatmap tooltip + crosshair ---
    var tip = document.createElement('div');
    tip.id = 'hm-tooltip';
    document.body.appendChild(tip);

    var tbl = document.querySelector('.heatmap');
    if (tbl) {
        var names = window._hmNames || [];
        var lastRow = -1, lastCol = -1;

        tbl.addEventListener('mouseover', function(e) {
            if (isDragging) return;
            var td = e.target.closest('td');
            if (!td) { hideTip(); clearHL(); return; }
            var tr = td.parentElement;
            var ri = tr.rowIndex - 2; // -2 for two thead rows (strip + names)
            var ci = td.cellIndex - 2; // -2 for strip th + row-label th
            if (ri < 0 || ci < 0) { hideTip(); clearHL(); return; }

            if (ri !== lastRow || ci !== lastCol) {
                clearHL();
                var rows = tbl.tBodies[0].rows;
                for (var i = 0; i < rows.length; i++) {
                    if (rows[i].cells[ci + 2]) rows[i].cells[ci + 2].classList.add('hm-hl');
                }
                var cells = tr.cells;
                for (var j = 0; j < cells.length; j++) cells[j].classList.add('hm-hl');
                lastRow = ri; lastCol = ci;
            }

            if (names.length > 0 && ri < names.length && ci < names.length) {
                tip.textContent = names[ri] + ' \u2194 ' + names[ci];
                tip.style.display = 'block';
                tip.style.left = (e.clientX + 14) + 'px';
                tip.style.top = (e.clientY + 14) + 'px';
            }
        });

        tbl.addEventListener('mousemove', function(e) {
            if (tip.style.display === 'block') {
                tip.style.left = (e.clientX + 14) + 'px';
                tip.style.top = (e.clientY + 14) + 'px';
            }
        });

        tbl.addEventListener('mouseleave', function() { hideTip(); clearHL(); });
    }

    function hideTip() { tip.style.display = 'none'; }
    function clearHL() {
        if (!tbl) return;
        var hl = tbl.querySelectorAll('.hm-hl');
        for (var i = 0; i < hl.length; i++) hl[i].classList.remove('hm-hl');
    }

    // --- Drag-to-pan ---
    var container = document.querySelector('.heatmap-container');
    if (container) {
        container.classList.add('hm-pannable');
        var panStartX, panStartY, panScrollX, panScrollY, panMoved;

        container.addEventListener('mousedown', function(e) {
            if (e.button !== 0) return;
            if (e.target.closest('.hm-zoom-controls')) return;
            isDragging = false;
            panMoved = false;
            panStartX = e.clientX;
            panStartY = e.clientY;
            panScrollX = container.scrollLeft;
            panScrollY = container.scrollTop;
            container.classList.add('hm-panning');
            e.preventDefault();

            function onMove(ev) {
                var dx = ev.clientX - panStartX;
                var dy = ev.clientY - panStartY;
                if (!panMoved && Math.abs(dx) < 3 && Math.abs(dy) < 3) return;
                panMoved = true;
                isDragging = true;
                container.scrollLeft = panScrollX - dx;
                container.scrollTop = panScrollY - dy;
            }

            function onUp() {
                container.classList.remove('hm-panning');
                document.removeEventListener('mousemove', onMove);
                document.removeEventListener('mouseup', onUp);
                if (isDragging) {
                    setTimeout(function() { isDragging = false; }, 0);
                }
            }

            document.addEventListener('mousemove', onMove);
            document.addEventListener('mouseup', onUp);
        });
    }

    // --- Zoom ---
    if (container) {
        function applyZoom(newZoom, pivotX, pivotY) {
            newZoom = Math.max(0.5, Math.min(3, newZoom));
            if (newZoom === currentZoom) return;

            // Calculate scroll position to keep pivot point stable
            var rect = container.getBoundingClientRect();
            var relX = (container.scrollLeft + pivotX - rect.left) / currentZoom;
            var relY = (container.scrollTop + pivotY - rect.top) / currentZoom;

            currentZoom = newZoom;
            tbl.style.zoom = currentZoom;
            zoomLabel.textContent = Math.round(currentZoom * 100) + '%';

            container.scrollLeft = relX * currentZoom - (pivotX - rect.left);
            container.scrollTop = relY * currentZoom - (pivotY - rect.top);
        }

        // Build zoom controls
        var zoomCtrl = document.createElement('div');
        zoomCtrl.className = 'hm-zoom-controls';

        var btnMinus = document.createElement('button');
        btnMinus.textContent = '\u2212';
        btnMinus.title = 'Zoom out';
        btnMinus.addEventListener('click', function() {
            var rect = container.getBoundingClientRect();
            applyZoom(currentZoom - 0.25, rect.left + rect.width / 2, rect.top + rect.height / 2);
        });

        var btnPlus = document.createElement('button');
        btnPlus.textContent = '+';
        btnPlus.title = 'Zoom in';
        btnPlus.addEventListener('click', function() {
            var rect = container.getBoundingClientRect();
            applyZoom(currentZoom + 0.25, rect.left + rect.width / 2, rect.top + rect.height / 2);
        });

        var btnReset = document.createElement('button');
        btnReset.textContent = '\u21BA';
        btnReset.title = 'Reset zoom';
        btnReset.addEventListener('click', function() {
            var rect = container.getBoundingClientRect();
            applyZoom(1, rect.left + rect.width / 2, rect.top + rect.height / 2);
        });

        var zoomLabel = document.createElement('span');
        zoomLabel.className = 'hm-zoom-label';
        zoomLabel.textContent = '100%';

        zoomCtrl.appendChild(btnMinus);
        zoomCtrl.appendChild(zoomLabel);
        zoomCtrl.appendChild(btnPlus);
        zoomCtrl.appendChild(btnReset);
        container.insertBefore(zoomCtrl, container.firstChild);

        // Ctrl+mousewheel zoom
        container.addEventListener('wheel', function(e) {
            if (!e.ctrlKey) return;
            e.preventDefault();
            var delta = e.deltaY > 0 ? -0.25 : 0.25;
            applyZoom(currentZoom + delta, e.clientX, e.clientY);
        }, { passive: false });
    }

    // --- Heatmap cluster filter ---
    var hmFilterDiv = document.querySelector('.hm-filter');
    if (hmFilterDiv && tbl) {
        var colCluster = window._hmColCluster || [];
        var filterChecks = hmFilterDiv.querySelectorAll('input[data-hm-filter]');
        var filterStyle = document.getElementById('hm-filter-style');

        var unclusteredCb = document.getElementById('show-unclustered');

        function applyHmFilter() {
            var hidden = {};
            for (var fi = 0; fi < filterChecks.length; fi++) {
                if (!filterChecks[fi].checked)
                    hidden[filterChecks[fi].getAttribute('data-hm-filter')] = true;
            }
            // Unclustered (cluster 0) hidden unless checkbox checked
            if (!unclusteredCb || !unclusteredCb.checked) hidden['0'] = true;

            var css = '';

            // Hide rows by cluster
            for (var cn in hidden) {
                css += '.heatmap tbody tr[data-hm-cluster=""' + cn + '""] { display: none; }\n';
            }

            // Collect hidden column indices
            var hiddenTheadSel = [], hiddenTbodySel = [];
            for (var c = 0; c < colCluster.length; c++) {
                if (hidden['' + colCluster[c]]) {
                    // thead rows: 2 corner ths before data, so child index = c+3 (1-indexed)
                    hiddenTheadSel.push('.heatmap thead tr > :nth-child(' + (c + 3) + ')');
                    // tbody rows: 2 header ths before data, so child index = c+3 (1-indexed)
                    hiddenTbodySel.push('.heatmap tbody tr > :nth-child(' + (c + 3) + ')');
                }
            }
            if (hiddenTheadSel.length > 0) {
                css += hiddenTheadSel.join(',') + ' { display: none; }\n';
                css += hiddenTbodySel.join(',') + ' { display: none; }\n';
            }

            if (filterStyle) filterStyle.textContent = css;
        }

        for (var fci = 0; fci < filterChecks.length; fci++) {
            filterChecks[fci].addEventListener('change', applyHmFilter);
        }

        var btnAll = document.getElementById('hm-filter-all');
        if (btnAll) btnAll.addEventListener('click', function() {
            for (var fi = 0; fi < filterChecks.length; fi++) filterChecks[fi].checked = true;
            applyHmFilter();
        });

        var btnNone = document.getElementById('hm-filter-none');
        if (btnNone) btnNone.addEventListener('click', function() {
            for (var fi = 0; fi < filterChecks.length; fi++) filterChecks[fi].checked = false;
            applyHmFilter();
        });

        if (unclusteredCb) unclusteredCb.addEventListener('change', applyHmFilter);

        // Apply initial filter state (unclustered hidden by default)
        applyHmFilter();
    }

    // --- Search / filter ---
    var searchBox = document.getElementById('search-box');
    if (searchBox) {
        searchBox.addEventListener('input', function() {
            var q = this.value.toLowerCase();
            var rows = document.querySelectorAll('#cl-table .cl-row');
            var hdrs = document.querySelectorAll('#cl-table .cl-cluster-hdr');
            var clusterHasVisible = {};

            for (var i = 0; i < rows.length; i++) {
                var name = rows[i].querySelector('.cl-name');
                var text = name ? name.textContent.toLowerCase() : '';
                var notes = rows[i].querySelector('.cl-notes');
                var noteText = notes ? notes.textContent.toLowerCase() : '';
                var show = q === '' || text.indexOf(q) >= 0 || noteText.indexOf(q) >= 0;
                rows[i].style.display = show ? '' : 'none';
                if (show) {
                    var cn = rows[i].getAttribute('data-cluster');
                    clusterHasVisible[cn] = true;
                }
            }

            for (var j = 0; j < hdrs.length; j++) {
                var cn2 = hdrs[j].getAttribute('data-cluster');
                hdrs[j].style.display = (q === '' || clusterHasVisible[cn2]) ? '' : 'none';
            }
        });
    }

    // --- Collapsible clusters ---
    window.toggleCluster = function(num) {
        var rows = document.querySelectorAll('#cl-table .cl-row[data-cluster=""' + num + '""]');
        var toggle = document.getElementById('cl-toggle-' + num);
        if (!rows.length) return;
        var hidden = rows[0].style.display === 'none';
        for (var i = 0; i < rows.length; i++) {
            rows[i].style.display = hidden ? '' : 'none';
        }
        if (toggle) toggle.innerHTML = hidden ? '&#9660;' : '&#9654;';
    };

    // --- Sortable cluster table ---
    // Sort uses data-col to find the right cell by scanning for matching data-col attribute,
    // which works correctly regardless of visual column position after drag reorder.
    var sortHeaders = document.querySelectorAll('.cl-sortable');
    for (var h = 0; h < sortHeaders.length; h++) {
        sortHeaders[h].addEventListener('click', function(evt) {
            // Ignore clicks during drag operations
            if (this._wasDragged) { this._wasDragged = false; return; }

            var dataCol = this.getAttribute('data-col');
            var isNum = this.getAttribute('data-type') === 'num';
            var tbody = document.querySelector('#cl-table tbody');
            if (!tbody) return;

            // Find the current visual index of this column by scanning the header row
            var headerRow = this.parentElement;
            var colIdx = -1;
            for (var ci = 0; ci < headerRow.cells.length; ci++) {
                if (headerRow.cells[ci].getAttribute('data-col') === dataCol) { colIdx = ci; break; }
            }
            if (colIdx < 0) return;

            var allRows = Array.prototype.slice.call(tbody.rows);
            var dataRows = allRows.filter(function(r) { return r.classList.contains('cl-row'); });

            var asc = this._sortAsc = !this._sortAsc;

            dataRows.sort(function(a, b) {
                var av = a.cells[colIdx] ? a.cells[colIdx].textContent.trim() : '';
                var bv = b.cells[colIdx] ? b.cells[colIdx].textContent.trim() : '';
                if (isNum) {
                    av = parseFloat(av) || 0;
                    bv = parseFloat(bv) || 0;
                    return asc ? av - bv : bv - av;
                } else {
                    return asc ? av.localeCompare(bv) : bv.localeCompare(av);
                }
            });

            var hdrRows = allRows.filter(function(r) { return r.classList.contains('cl-cluster-hdr'); });
            while (tbody.firstChild) tbody.removeChild(tbody.firstChild);
            if (dataCol === '1' && isNum) {
                for (var gi = 0; gi < hdrRows.length; gi++) {
                    hdrRows[gi].style.display = '';
                    tbody.appendChild(hdrRows[gi]);
                    var cn = hdrRows[gi].getAttribute('data-cluster');
                    for (var di = 0; di < dataRows.length; di++) {
                        if (dataRows[di].getAttribute('data-cluster') === cn) {
                            tbody.appendChild(dataRows[di]);
                        }
                    }
                }
            } else {
                for (var si = 0; si < hdrRows.length; si++) hdrRows[si].style.display = 'none';
                for (var ri = 0; ri < hdrRows.length; ri++) tbody.appendChild(hdrRows[ri]);
                for (var fi = 0; fi < dataRows.length; fi++) tbody.appendChild(dataRows[fi]);
            }
        });
    }

    // --- Drag-and-drop column reordering ---
    (function() {
        var table = document.getElementById('cl-table');
        if (!table) return;
        var thead = table.querySelector('thead');
        if (!thead) return;
        var headerRow = thead.querySelector('tr');
        if (!headerRow) return;

        var dragSrcIdx = null;

        // Make all headers except the first (color swatch, index 0) draggable
        function initDraggable() {
            var ths = headerRow.cells;
            for (var i = 1; i < ths.length; i++) {
                ths[i].setAttribute('draggable', 'true');
                ths[i].addEventListener('dragstart', onDragStart);
                ths[i].addEventListener('dragover', onDragOver);
                ths[i].addEventListener('dragenter', onDragEnter);
                ths[i].addEventListener('dragleave', onDragLeave);
                ths[i].addEventListener('drop', onDrop);
                ths[i].addEventListener('dragend', onDragEnd);
            }
        }

        function onDragStart(e) {
            dragSrcIdx = this.cellIndex;
            this.classList.add('dragging');
            e.dataTransfer.effectAllowed = 'move';
            e.dataTransfer.setData('text/plain', '' + dragSrcIdx);
        }

        function onDragOver(e) {
            e.preventDefault();
            e.dataTransfer.dropEffect = 'move';
        }

        function onDragEnter(e) {
            e.preventDefault();
            if (this.cellIndex !== dragSrcIdx && this.cellIndex > 0)
                this.classList.add('drag-over');
        }

        function onDragLeave() {
            this.classList.remove('drag-over');
        }

        function onDrop(e) {
            e.preventDefault();
            e.stopPropagation();
            this.classList.remove('drag-over');
            var targetIdx = this.cellIndex;
            if (targetIdx === 0 || dragSrcIdx === null || targetIdx === dragSrcIdx) return;

            // Flag that a drag happened so the click handler on sortable headers ignores this
            var srcTh = headerRow.cells[dragSrcIdx];
            if (srcTh) srcTh._wasDragged = true;

            reorderColumns(dragSrcIdx, targetIdx);
            saveColumnOrder();
        }

        function onDragEnd() {
            this.classList.remove('dragging');
            var ths = headerRow.cells;
            for (var i = 0; i < ths.length; i++) ths[i].classList.remove('drag-over');
            dragSrcIdx = null;
        }

        function reorderColumns(fromIdx, toIdx) {
            // Move cells in every row of the table (thead + tbody)
            var allRows = table.querySelectorAll('tr');
            for (var r = 0; r < allRows.length; r++) {
                var row = allRows[r];
                // Skip cluster header rows (they have a colspan cell)
                if (row.classList.contains('cl-cluster-hdr')) continue;
                if (row.cells.length <= Math.max(fromIdx, toIdx)) continue;

                var cell = row.cells[fromIdx];
                var refCell = row.cells[toIdx];
                if (fromIdx < toIdx) {
                    // Moving right: insert after target
                    row.insertBefore(cell, refCell.nextSibling);
                } else {
                    // Moving left: insert before target
                    row.insertBefore(cell, refCell);
                }
            }
        }

        function saveColumnOrder() {
            var order = [];
            var ths = headerRow.cells;
            for (var i = 0; i < ths.length; i++) {
                var dc = ths[i].getAttribute('data-col');
                order.push(dc !== null ? dc : 'c' + i);
            }
            try { localStorage.setItem('sc-col-order', JSON.stringify(order)); } catch(ex) {}
        }

        function restoreColumnOrder() {
            var saved;
            try { saved = JSON.parse(localStorage.getItem('sc-col-order')); } catch(ex) { return; }
            if (!saved || !Array.isArray(saved)) return;

            // Build current order
            var ths = headerRow.cells;
            var currentOrder = [];
            for (var i = 0; i < ths.length; i++) {
                var dc = ths[i].getAttribute('data-col');
                currentOrder.push(dc !== null ? dc : 'c' + i);
            }

            // Only restore if the saved order has the same columns
            if (saved.length !== currentOrder.length) return;

            // Apply saved order by moving columns one by one
            for (var t = 0; t < saved.length; t++) {
                // Find where saved[t] currently is
                var curIdx = -1;
                var curThs = headerRow.cells;
                for (var c = t; c < curThs.length; c++) {
                    var dc2 = curThs[c].getAttribute('data-col');
                    var id2 = dc2 !== null ? dc2 : 'c' + c;
                    if (id2 === saved[t]) { curIdx = c; break; }
                }
                if (curIdx >= 0 && curIdx !== t) {
                    reorderColumns(curIdx, t);
                }
            }
        }

        // Reset button
        var resetBtn = document.getElementById('reset-cols');
        if (resetBtn) {
            resetBtn.addEventListener('click', function() {
                try { localStorage.removeItem('sc-col-order'); } catch(ex) {}
                location.reload();
            });
        }

        initDraggable();
        restoreColumnOrder();
    })();
})();");
        }

        // ================================================================
        //  Helpers
        // ================================================================

        private static string HtmlEncode(string text)
        {
            // Null and empty both give an empty string, so missing names, notes or URLs produce
            // empty cells or attributes instead of an exception.
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // The ampersand must be replaced first, or the entities produced by the later
            // replacements would be encoded a second time (for example "<" would end up as
            // "&amp;lt;"). Both quote kinds are encoded because attribute values in this page are
            // written with single quotes.
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&#39;");
        }

        /// <summary>
        /// Escapes text for a double-quoted JavaScript string literal inside a script element.
        /// Single quotes are left as they are because the literal is double-quoted.
        /// </summary>
        private static string JsStringEscape(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            return text.Replace("\\", "\\\\")
                       .Replace("\"", "\\\"")
                       .Replace("\n", "\\n")
                       .Replace("\r", "\\r")
                       .Replace("<", "\\u003c")
                       .Replace(">", "\\u003e")
                       .Replace("\u2028", "\\u2028")
                       .Replace("\u2029", "\\u2029");
        }

        /// <summary>
        /// Replaces every character that Path.GetInvalidFileNameChars reports with '_' and keeps
        /// everything else, including spaces, dots and length. The set depends on the platform and
        /// is much smaller on Linux and macOS than on Windows: 'Kit: A/B' becomes 'Kit_ A_B' on
        /// Windows but 'Kit: A_B' on Linux.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            var chars = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                sb.Append(chars.Contains(c) ? '_' : c);
            }
            return sb.ToString();
        }
    }
}
