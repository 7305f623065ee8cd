/*
 * Builds one self-contained HTML report from clustered match data and writes it to a timestamped
 * file in the output folder. GenerateHtml first builds lookups that every section shares. It
 * settles the leaf order, maps each match index to its match, maps each clustered leaf index to
 * its 1-based cluster number and color, and keys cluster details by the same 1-based number.
 * Sections are then appended in page order into one StringBuilder: CSS, nav bar, stats, cluster
 * table, heat map, detail blocks, ancestors, legend, and finally the script. The script binds to
 * the ids, classes and data attributes the C# side emits, so renaming any of them must be done on
 * both sides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DNAParse.GarravikClustering;

namespace DNAParse.SharedClustering
{
    /// <summary>
    /// Generates HTML reports for shared clustering results.
    /// </summary>
    public class SharedClusteringHtmlGenerator
    {
        /// <summary>
        /// Generates an HTML report with cluster table, heat map, and ancestors table.
        /// Returns the path to the written file.
        /// </summary>
        /// <param name="clusterNodes">The dendrogram root nodes</param>
        /// <param name="primaryClusters">The primary clusters extracted</param>
        /// <param name="matches">All matches with coordinates</param>
        /// <param name="kitName">Kit owner's name</param>
        /// <param name="minCm">Minimum cM threshold</param>
        /// <param name="maxCm">Maximum cM threshold</param>
        /// <param name="outputFolder">Where to save the HTML</param>
        /// <param name="showHeatMap">Whether to include the ICW heat map</param>
        /// <param name="reportPrefix">Prefix for the filename (default SharedClustering)</param>
        /// <param name="allAncestors">All shared ancestors: Surname, GivenName, Years, SharedWithClusters, MatchCount, Source</param>
        /// <param name="maxHeatMapSize">Maximum number of matches for which to render the heat map</param>
        /// <param name="heatmapCmDisplay">How (or whether) to display cM values in the heat map</param>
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
            List<(string Surname, string GivenName, string Years, string SharedWithClusters, int MatchCount, string Source)> allAncestors = null,
            int maxHeatMapSize = 1000,
            HeatmapCmDisplay heatmapCmDisplay = HeatmapCmDisplay.Off,
            Dictionary<(int, int), float> icwStrength = null,
            List<LeafNode> orderedLeaves = null,
            List<WicClusterDetail> clusterDetails = null)
        {
            // Get ordered leaf nodes for the heat map (match ICW's dendrogram order)
            // Derive from the tree if available, otherwise use the provided order
            var ordered = clusterNodes != null && clusterNodes.Count > 0
                ? clusterNodes.First().GetOrderedLeafNodes().ToList()
                : orderedLeaves;

            // Cluster sections are rendered only when there are leaves and primary clusters
            bool wicMode = ordered != null && ordered.Count > 0 && primaryClusters != null;

            // Build per-cluster detail lookup (1-based to match the report's cluster IDs)
            var detailsByNum = new Dictionary<int, WicClusterDetail>();
            // Details are keyed by ClusterId + 1, so a zero-based ClusterId of 0 becomes key 1.
            // That is the same number the table and heat map give the first primary cluster. If
            // two details share a ClusterId, the later one overwrites the earlier one.
            if (clusterDetails != null)
                foreach (var d in clusterDetails)
                    detailsByNum[d.ClusterId + 1] = d;

            // Build filename
            var sanitizedName = SanitizeFileName(kitName);
            // The file name joins the prefix, the sanitized kit name and the local time to the
            // second. Two reports with the same prefix and kit name written within the same second
            // get the same path, and the second write replaces the first.
            var filename = Path.Combine(
                outputFolder,
                $"{reportPrefix}-{sanitizedName}-{DateTime.Now:yyyyMMdd-HHmmss}.html");

            // ToDictionary throws ArgumentException if two matches share an Index. Every later
            // lookup of a leaf or coordinate goes through this dictionary by Index.
            var matchesByIndex = matches.ToDictionary(m => m.Index, m => m);

            // Build index -> (cluster number 1-based, color) mapping
            var leafClusterInfo = new Dictionary<int, (int ClusterNum, string Color)>();
            // Each leaf of the primary cluster at position ci maps to cluster number ci + 1 and
            // palette color ci mod 10. For example, leaves of the third cluster get number 3 and
            // ClusterColors[2]. If a leaf index appears under two clusters, the later cluster
            // wins. Leaves absent from this map are treated as unclustered everywhere else in the
            // report.
            if (primaryClusters != null)
            {
                for (int ci = 0; ci < primaryClusters.Count; ci++)
                {
                    // The palette has ten entries, so colors repeat from the eleventh cluster on:
                    // cluster 11 shares cluster 1's color.
                    string color = ClusterColors[ci % ClusterColors.Length];
                    foreach (var leaf in primaryClusters[ci].GetOrderedLeafNodes())
                        leafClusterInfo[leaf.Index] = (ClusterNum: ci + 1, Color: color);
                }
            }

            // The whole document is buffered in memory and written in one call at the end, so
            // nothing reaches disk if any section throws.
            var html = new StringBuilder();
            html.AppendLine("<!DOCTYPE html>");
            html.AppendLine("<html>");
            html.AppendLine("<head>");
            html.AppendLine("    <meta charset='UTF-8'>");
            // The prefix and kit name are user-supplied text, so they go through HtmlEncode in
            // both the title and the h1.
            html.AppendLine($"    <title>{HtmlEncode(reportPrefix)} - {HtmlEncode(kitName)}</title>");
            html.AppendLine("    <style>");
            AppendCss(html);
            html.AppendLine("    </style>");
            html.AppendLine("</head>");
            html.AppendLine("<body>");

            // Sticky nav bar
            html.AppendLine("<nav id='nav'>");
            html.AppendLine("  <a href='#stats'>Stats</a>");
            html.AppendLine("  <a href='#cluster-table'>Clusters</a>");
            // The optional links follow showHeatMap, whether any detail exists, and whether the
            // ancestors list is non-empty. The Stats, Clusters and Legend links are always
            // written.
            if (showHeatMap) html.AppendLine("  <a href='#heatmap-section'>Heat Map</a>");
            if (detailsByNum.Count > 0) html.AppendLine("  <a href='#details-section'>Cluster Details</a>");
            if (allAncestors != null && allAncestors.Count > 0)
                html.AppendLine("  <a href='#ancestors-section'>Ancestors</a>");
            html.AppendLine("  <a href='#legend-section'>Legend</a>");
            html.AppendLine("</nav>");

            // The page heading repeats the encoded prefix and kit name.
            html.AppendLine($"<h1>{HtmlEncode(reportPrefix)} Results - {HtmlEncode(kitName)}</h1>");

            // Stats (wrapped in anchor target)
            if (wicMode)
            {
                // This block runs only when there are ordered leaves and primaryClusters is not
                // null. Without both, the stats, cluster table and heat map are omitted, while
                // detail blocks, ancestors and legend still render.
                var stats = ClusterAnalyzer.Analyze(primaryClusters);
                html.AppendLine("<div class='info' id='stats'>");
                html.AppendLine($"    <p><strong>Generated:</strong> {DateTime.Now:yyyy-MM-dd HH:mm:ss}</p>");
                // minCm and maxCm are printed with default double formatting in the current
                // culture, not a fixed number of decimals.
                html.AppendLine($"    <p><strong>cM Range:</strong> {minCm} - {maxCm}</p>");
                // This counts every entry in matches, whether clustered, unclustered or left out
                // of the table.
                html.AppendLine($"    <p><strong>Total Matches:</strong> {matches.Count}</p>");
                html.AppendLine($"    <p><strong>Primary Clusters:</strong> {stats.NumberOfClusters}</p>");
                html.AppendLine($"    <p><strong>Average Cluster Size:</strong> {stats.AverageClusterSize:F1}</p>");
                html.AppendLine($"    <p><strong>Largest Cluster:</strong> #{stats.LargestClusterIndex} ({stats.LargestClusterSize} matches)</p>");
                html.AppendLine($"    <p><strong>Singletons:</strong> {stats.Singletons}</p>");
                html.AppendLine("</div>");

                // detailsByNum is passed so each cluster header row can link to its detail block
                // when one exists.
                GenerateClusterTable(html, primaryClusters, matchesByIndex, leafClusterInfo, detailsByNum);

                if (showHeatMap)
                {
                    // The heat map uses the same ordered leaves as the stats check, whether they
                    // came from the tree or from the orderedLeaves argument.
                    GenerateHeatMap(html, ordered, primaryClusters, matchesByIndex, leafClusterInfo, maxHeatMapSize, heatmapCmDisplay, icwStrength);
                }
            }

            // Per-cluster detail blocks (ancestors, segments touched, member segments)
            if (detailsByNum.Count > 0)
                GenerateClusterDetails(html, detailsByNum);

            // The ancestors table appears only for a non-empty list. A null list and an empty list
            // are treated the same.
            if (allAncestors != null && allAncestors.Count > 0)
            {
                GenerateAncestorsTable(html, allAncestors);
            }

            // The legend is written unconditionally, even when no heat map or table was produced.
            GenerateLegend(html);

            html.AppendLine("<hr class='footer-rule' />");
            html.AppendLine("<p class='footer'>");
            html.AppendLine("    Based on the original <a href='https://clustering-project.example/'>Shared Clustering</a> by Pat Sample.");
            html.AppendLine("</p>");
            // The script comes last in the body so its immediately-invoked function can find the
            // table, heat map, filter and search box when it runs. The per-heat-map data scripts
            // written earlier have already set window._hmNames and window._hmColCluster by then.
            html.AppendLine("<script>");
            AppendJavaScript(html);
            html.AppendLine("</script>");
            html.AppendLine("</body>");
            html.AppendLine("</html>");

            // File.WriteAllText writes UTF-8, which matches the meta charset. It throws if
            // outputFolder does not exist. The returned value is the full combined path.
            File.WriteAllText(filename, html.ToString());
            return filename;
        }

        /// <summary>
        /// Writes the sortable, search-filterable cluster table.
        /// </summary>
        private void GenerateClusterTable(
            StringBuilder html,
            List<Node> primaryClusters,
            Dictionary<int, ClusterableMatch> matchesByIndex,
            Dictionary<int, (int ClusterNum, string Color)> leafClusterInfo,
            Dictionary<int, WicClusterDetail> detailsByNum = null)
        {
            // The reset link and search box ids are what the script binds to. The reset clears the
            // stored column order and reloads the page, and the search filters rows as the user
            // types.
            html.AppendLine("<div id='cluster-header'>");
            html.AppendLine("  <h2 id='cluster-table' style='margin:0'>Clusters</h2>");
            html.AppendLine("  <span id='reset-cols' title='Reset column order to default'>Reset columns</span>");
            html.AppendLine("  <input type='text' id='search-box' placeholder='Search matches...' />");
            html.AppendLine("</div>");
            // The script finds this table by its id for search, toggling, sorting and column
            // dragging.
            html.AppendLine("<table class='cl-table' id='cl-table'>");
            html.AppendLine("<thead><tr>");
            // The swatch header stays at cell index 0. The drag script starts from index 1 and
            // rejects drops on 0, so the colored strip always remains the first column. The table
            // has 13 columns in all, which is why header rows use one swatch cell plus colspan 12.
            html.AppendLine("  <th class='cl-swatch'></th>");
            // data-col names a column independently of its position, so after a drag reorder the
            // sort still finds the right cell by scanning headers. Numeric columns are read with
            // parseFloat, where blank or non-numeric text counts as 0; string columns use
            // localeCompare. Sorting on column 1 keeps rows grouped under their cluster headers.
            // Any other column hides the headers and lists all rows flat.
            html.AppendLine("  <th class='cl-sortable' data-col='1' data-type='num'>Cluster</th>");
            html.AppendLine("  <th class='cl-sortable' data-col='2' data-type='str'>Name</th>");
            html.AppendLine("  <th class='cl-sortable' data-col='3' data-type='num'>cM</th>");
            html.AppendLine("  <th class='cl-sortable' data-col='4' data-type='num'>Seg</th>");
            html.AppendLine("  <th class='cl-sortable' data-col='5' data-type='num'>Longest</th>");
            html.AppendLine("  <th class='cl-sortable' data-col='6' data-type='str'>Tree Type</th>");
            html.AppendLine("  <th class='cl-sortable' data-col='7' data-type='num'>Tree Size</th>");
            // The header text is the star character (&#9733;). The column is sorted as text, so
            // starred rows ("*") and blank rows group together.
            html.AppendLine("  <th class='cl-sortable' data-col='8' data-type='str'>&#9733;</th>");
            html.AppendLine("  <th class='cl-sortable' data-col='9' data-type='str'>Hint</th>");
            html.AppendLine("  <th class='cl-sortable' data-col='10' data-type='str'>Correlated</th>");
            html.AppendLine("  <th>Links</th>");
            html.AppendLine("  <th>Notes</th>");
            html.AppendLine("</tr></thead>");
            html.AppendLine("<tbody>");

            // Group by primary cluster
            for (int ci = 0; ci < primaryClusters.Count; ci++)
            {
                // Cluster number, color and leaf order are derived from the list position exactly
                // as in leafClusterInfo, so row colors agree with the heat map strip.
                var cluster = primaryClusters[ci];
                var leaves = cluster.GetOrderedLeafNodes().ToList();
                string color = ClusterColors[ci % ClusterColors.Length];
                int clusterNum = ci + 1;

                // Compute cluster cM range
                double minCluster = double.MaxValue, maxCluster = 0;
                // Only leaves that have an entry in matchesByIndex are counted. The header's match
                // count can therefore be lower than the cluster's leaf count shown in the heat map
                // filter.
                int memberCount = 0;
                foreach (var leaf in leaves)
                {
                    // A leaf whose index has no match is skipped both here and in the row loop
                    // below, so it gets no row.
                    if (!matchesByIndex.TryGetValue(leaf.Index, out var m)) continue;
                    memberCount++;
                    double cm = m.Match.SharedCentimorgans;
                    if (cm < minCluster) minCluster = cm;
                    if (cm > maxCluster) maxCluster = cm;
                }
                // If no leaf matched, minCluster would still be double.MaxValue. It is reset so
                // the header reads "0 matches, 0.0 – 0.0 cM". maxCluster starts at 0, which
                // assumes cM values are not negative.
                if (minCluster == double.MaxValue) minCluster = 0;

                // Cluster group header row (clickable to collapse/expand)
                html.Append($"<tr class='cl-cluster-hdr' data-cluster='{clusterNum}'>");
                // The header row has one swatch cell plus one cell spanning the other 12 columns.
                // Column drag skips rows with class cl-cluster-hdr because this spanning cell
                // cannot be moved like a normal cell.
                html.Append($"<td style='background-color:{color}'></td>");
                // toggleCluster flips every .cl-row carrying this data-cluster value. It decides
                // between hiding and showing from the first row's display, and swaps the ▼/▶ glyph
                // in cl-toggle-N.
                html.Append($"<td colspan='12' style='color:{color}; cursor:pointer' onclick='toggleCluster({clusterNum})'>");
                html.Append($"<strong>Cluster {clusterNum}</strong> &mdash; {memberCount} matches, {minCluster:F1} &ndash; {maxCluster:F1} cM");
                html.Append($" <span class='cl-toggle' id='cl-toggle-{clusterNum}'>&#9660;</span>");
                // The detail link sits inside the cell whose onclick toggles the cluster.
                // stopPropagation keeps a click on the link from also collapsing the cluster.
                if (detailsByNum != null && detailsByNum.ContainsKey(clusterNum))
                    html.Append($" <a class='cl-detail-link' href='#cluster-detail-{clusterNum}' onclick='event.stopPropagation()'>details</a>");
                html.Append("</td></tr>\n");

                // Match rows
                foreach (var leaf in leaves)
                {
                    // Rows are written in the cluster's dendrogram leaf order.
                    if (!matchesByIndex.TryGetValue(leaf.Index, out var m)) continue;
                    var match = m.Match;

                    // Cross-cluster correlations
                    var correlatedClusters = new SortedSet<int>();
                    // The match's Coords are enumerated as leaf indices. Each index that belongs
                    // to a different primary cluster adds that cluster's number. The SortedSet
                    // removes repeats and orders them ascending; for example, coords in clusters
                    // 5, 1 and 5 for a match in cluster 2 give "1, 5".
                    foreach (var coordIdx in m.Coords)
                    {
                        if (leafClusterInfo.TryGetValue(coordIdx, out var info) && info.ClusterNum != clusterNum)
                            correlatedClusters.Add(info.ClusterNum);
                    }

                    // The tree label is computed once per row and reused for the Tree Type cell.
                    string treeType = GetTreeType(match);

                    // data-cluster drives three things in the script: the search decides which
                    // cluster headers stay visible, toggleCluster selects rows, and the cluster
                    // sort regroups rows under headers.
                    html.Append($"<tr class='cl-row' data-cluster='{clusterNum}'>");
                    html.Append($"<td class='cl-swatch' style='background-color:{color}'></td>");
                    // The visible cluster number is what the numeric sort on column 1 reads.
                    html.Append($"<td class='cl-num'>{clusterNum}</td>");

                    // Name with match link
                    html.Append("<td class='cl-name'>");
                    // HtmlEncode turns quotes into entities, so URL text cannot end the
                    // single-quoted href attribute early. The name is encoded whether or not it is
                    // linked.
                    if (!string.IsNullOrEmpty(match.MatchUrl))
                        html.Append($"<a href='{HtmlEncode(match.MatchUrl)}' target='_blank'>{HtmlEncode(match.Name)}</a>");
                    else
                        html.Append(HtmlEncode(match.Name));
                    html.Append("</td>");

                    // cM always shows one decimal, so the numeric sort parses a consistent format.
                    html.Append($"<td class='cl-cm'>{match.SharedCentimorgans:F1}</td>");
                    // Zero segment counts and zero longest blocks render as blank cells. The
                    // numeric sort treats a blank as 0, so these rows still sort next to real
                    // zeros.
                    html.Append($"<td class='cl-seg'>{(match.SharedSegments > 0 ? match.SharedSegments.ToString() : "")}</td>");
                    html.Append($"<td class='cl-longest'>{(match.LongestBlock > 0 ? match.LongestBlock.ToString("F1") : "")}</td>");
                    html.Append($"<td class='cl-treetype'>{HtmlEncode(treeType)}</td>");

                    // Tree size (linked to tree URL if available)
                    html.Append("<td class='cl-tree'>");
                    // A tree size of 0 leaves the cell empty even when a tree URL exists. The size
                    // becomes a link only when both are present.
                    if (match.TreeSize > 0)
                    {
                        if (!string.IsNullOrEmpty(match.TreeUrl))
                            html.Append($"<a href='{HtmlEncode(match.TreeUrl)}' target='_blank' title='View tree'>{match.TreeSize}</a>");
                        else
                            html.Append(match.TreeSize);
                    }
                    html.Append("</td>");

                    // Starred
                    html.Append($"<td class='cl-star'>{(match.Starred ? "*" : "")}</td>");

                    // Hint
                    html.Append($"<td class='cl-hint'>{(match.HasHint ? "*" : "")}</td>");

                    // Correlated
                    html.Append("<td class='cl-corr'>");
                    // Each correlated number takes its own cluster's color via (number − 1) mod
                    // 10, matching that cluster's swatch.
                    if (correlatedClusters.Count > 0)
                    {
                        var corrParts = new List<string>();
                        foreach (int ccNum in correlatedClusters)
                        {
                            string ccColor = ClusterColors[(ccNum - 1) % ClusterColors.Length];
                            corrParts.Add($"<span style='color:{ccColor}; font-weight:bold'>{ccNum}</span>");
                        }
                        // Numbers are joined with ", ". The CSS clips this cell at 150px with an
                        // ellipsis, so long lists are cut off visually.
                        html.Append(string.Join(", ", corrParts));
                    }
                    html.Append("</td>");

                    // Links (match + tree badges when URLs exist)
                    html.Append("<td class='cl-links'>");
                    // The match and tree badges repeat the URLs already used for the name and tree
                    // size, so a row can be opened even after the Name column is moved.
                    if (!string.IsNullOrEmpty(match.MatchUrl))
                        html.Append($"<a href='{HtmlEncode(match.MatchUrl)}' target='_blank' title='Match profile'>match</a>");
                    if (!string.IsNullOrEmpty(match.TreeUrl))
                    {
                        // A separating space is added only when both badges are written.
                        if (!string.IsNullOrEmpty(match.MatchUrl)) html.Append(" ");
                        html.Append($"<a href='{HtmlEncode(match.TreeUrl)}' target='_blank' title='View tree'>tree</a>");
                    }
                    html.Append("</td>");

                    // Notes
                    html.Append($"<td class='cl-notes'>{HtmlEncode(match.Note)}</td>");
                    // Notes are encoded. The CSS keeps them on one line and clips them at 250px.
                    html.AppendLine("</tr>");
                }
            }

            // Unclustered matches (matches not assigned to any primary cluster)
            var clusteredIndices = new HashSet<int>(leafClusterInfo.Keys);
            // Unclustered rows cover matches that no primary cluster claims.
            var unclustered = new List<ClusterableMatch>();
            foreach (var cm in matchesByIndex.Values)
            {
                // A match enters this group only if it has at least one coordinate. Matches with
                // null or empty Coords that are not in any cluster get no row anywhere in the
                // table.
                if (!clusteredIndices.Contains(cm.Index) && cm.Coords != null && cm.Coords.Count > 0)
                    unclustered.Add(cm);
            }
            // The group is sorted by shared cM descending before writing. List.Sort is not stable,
            // so ties can appear in any order.
            if (unclustered.Count > 0)
            {
                // Sort by cM descending
                unclustered.Sort((a, b) => b.Match.SharedCentimorgans.CompareTo(a.Match.SharedCentimorgans));

                // Cluster number 0 stands for unclustered in the toggle, the search and the
                // heat-map filter. The gray #999 lies outside the palette so this group is never
                // confused with a numbered cluster.
                html.Append($"<tr class='cl-cluster-hdr' data-cluster='0'>");
                html.Append($"<td style='background-color:#999'></td>");
                html.Append($"<td colspan='12' style='color:#999; cursor:pointer' onclick='toggleCluster(0)'>");
                html.Append($"<strong>Unclustered</strong> &mdash; {unclustered.Count} matches");
                html.Append($" <span class='cl-toggle' id='cl-toggle-0'>&#9660;</span>");
                html.AppendLine("</td></tr>");

                // Each row has the same 13 cells as a clustered row, so sorting and column
                // reordering treat both kinds alike.
                foreach (var cm in unclustered)
                {
                    var match = cm.Match;
                    string treeType = GetTreeType(match);

                    html.Append("<tr class='cl-row' data-cluster='0'>");
                    html.Append($"<td class='cl-swatch' style='background-color:#999'></td>");
                    // The cluster cell shows an en dash. parseFloat returns NaN for it, which the
                    // sort turns into 0, so unclustered rows sort below cluster 1 when ascending.
                    html.Append($"<td class='cl-num'>&ndash;</td>");
                    html.Append("<td class='cl-name'>");
                    if (!string.IsNullOrEmpty(match.MatchUrl))
                        html.Append($"<a href='{HtmlEncode(match.MatchUrl)}' target='_blank'>{HtmlEncode(match.Name)}</a>");
                    else
                        html.Append(HtmlEncode(match.Name));
                    html.Append("</td>");

                    html.Append($"<td class='cl-cm'>{match.SharedCentimorgans:F1}</td>");
                    html.Append($"<td class='cl-seg'>{(match.SharedSegments > 0 ? match.SharedSegments.ToString() : "")}</td>");
                    html.Append($"<td class='cl-longest'>{(match.LongestBlock > 0 ? match.LongestBlock.ToString("F1") : "")}</td>");
                    html.Append($"<td class='cl-treetype'>{HtmlEncode(treeType)}</td>");

                    html.Append("<td class='cl-tree'>");
                    if (match.TreeSize > 0)
                    {
                        if (!string.IsNullOrEmpty(match.TreeUrl))
                            html.Append($"<a href='{HtmlEncode(match.TreeUrl)}' target='_blank' title='View tree'>{match.TreeSize}</a>");
                        else
                            html.Append(match.TreeSize);
                    }
                    html.Append("</td>");

                    html.Append($"<td class='cl-star'>{(match.Starred ? "*" : "")}</td>");
                    html.Append($"<td class='cl-hint'>{(match.HasHint ? "*" : "")}</td>");
                    html.Append("<td class='cl-corr'>");

                    // An unclustered match has no cluster of its own to exclude. Every primary
                    // cluster found among its coordinates is listed.
                    var corrClusters = new SortedSet<int>();
                    foreach (var coordIdx in cm.Coords)
                    {
                        if (leafClusterInfo.TryGetValue(coordIdx, out var cInfo))
                            corrClusters.Add(cInfo.ClusterNum);
                    }
                    if (corrClusters.Count > 0)
                    {
                        var corrParts = new List<string>();
                        foreach (int cn in corrClusters)
                        {
                            // Colors are chosen the same way as for clustered rows: (number − 1)
                            // mod 10.
                            string cc = ClusterColors[(cn - 1) % ClusterColors.Length];
                            corrParts.Add($"<span style='color:{cc}; font-weight:bold'>{cn}</span>");
                        }
                        html.Append(string.Join(", ", corrParts));
                    }
                    html.Append("</td>");

                    html.Append("<td class='cl-links'>");
                    if (!string.IsNullOrEmpty(match.MatchUrl))
                        html.Append($"<a href='{HtmlEncode(match.MatchUrl)}' target='_blank' title='Match profile'>match</a>");
                    if (!string.IsNullOrEmpty(match.TreeUrl))
                    {
                        if (!string.IsNullOrEmpty(match.MatchUrl)) html.Append(" ");
                        html.Append($"<a href='{HtmlEncode(match.TreeUrl)}' target='_blank' title='View tree'>tree</a>");
                    }
                    html.Append("</td>");
                    html.Append($"<td class='cl-notes'>{HtmlEncode(match.Note)}</td>");
                    html.AppendLine("</tr>");
                }
            }

            // One tbody holds every header and data row. The script's sort rebuilds it by removing
            // and re-appending these rows.
            html.AppendLine("</tbody></table>");
        }

        /// <summary>
        /// Determines the tree type label for a match.
        /// </summary>
        private static string GetTreeType(Match match)
        {
            // No URL and size 0 gives None. A URL with size 0 gives Unlinked. Any positive size
            // gives Private or Public from TreePrivate, whether or not a URL exists. For example,
            // TreeSize 0 with a TreeUrl set yields "Unlinked".
            if (string.IsNullOrEmpty(match.TreeUrl) && match.TreeSize == 0) return "None";
            // Reached only when a tree URL exists.
            if (match.TreeSize == 0) return "Unlinked";
            // A private flag is only consulted once the tree has a size.
            return match.TreePrivate ? "Private" : "Public";
        }

        /// <summary>
        /// Writes the ICW heat map grid table with cluster color strips,
        /// rotated column headers, and click-to-sort.
        /// </summary>
        private void GenerateHeatMap(
            StringBuilder html,
            List<LeafNode> orderedLeaves,
            List<Node> primaryClusters,
            Dictionary<int, ClusterableMatch> matchesByIndex,
            Dictionary<int, (int ClusterNum, string Color)> leafClusterInfo,
            int maxHeatMapSize,
            HeatmapCmDisplay cmDisplay = HeatmapCmDisplay.Off,
            Dictionary<(int, int), float> icwStrength = null)
        {
            // The size limit is checked before anything else is written. With 1200 leaves and the
            // default limit of 1000, only an info note appears, and neither the heading with id
            // heatmap-section nor the table is written.
            if (orderedLeaves.Count > maxHeatMapSize)
            {
                html.AppendLine("<div class='info'>");
                html.AppendLine($"    <p><strong>Heat map skipped:</strong> {orderedLeaves.Count} matches exceeds the {maxHeatMapSize} match limit for browser rendering.</p>");
                html.AppendLine("</div>");
                return;
            }

            // No leaves means no heading and no table at all.
            if (orderedLeaves.Count == 0) return;

            html.AppendLine("<h2 id='heatmap-section'>ICW Heat Map</h2>");
            html.AppendLine("<div class='hm-filter'>");

            // Per-cluster checkboxes with match counts, plus "Unclustered" checkbox
            html.Append("  <span class='hm-filter-label'>Filter clusters:</span> ");
            // One checkbox per primary cluster, all checked at first. The count is the cluster's
            // tree leaf count, which includes leaves that have no match entry.
            for (int i = 0; i < primaryClusters.Count; i++)
            {
                string color = ClusterColors[i % ClusterColors.Length];
                int clusterNum = i + 1;
                int matchCount = primaryClusters[i].GetOrderedLeafNodes().Count();

                // The data-hm-filter value is the cluster number. applyHmFilter collects unchecked
                // values into its hidden set.
                html.Append($"<label class='hm-filter-cb'><input type='checkbox' checked data-hm-filter='{clusterNum}' />");
                html.Append($" <span style='color:{color}; font-weight:bold'>{clusterNum}</span>");
                html.Append($" <span class='hm-filter-count'>({matchCount})</span></label> ");
            }
            // All and None set only the per-cluster checkboxes. The Unclustered checkbox keeps its
            // own state.
            html.Append("  <button id='hm-filter-all' class='hm-filter-btn'>All</button> ");
            html.Append("<button id='hm-filter-none' class='hm-filter-btn'>None</button> ");
            // The Unclustered box starts unchecked. The script runs applyHmFilter on load, so rows
            // and columns for cluster 0 start hidden.
            html.AppendLine("<label class='hm-filter-cb'><input type='checkbox' id='show-unclustered' /> <span style='color:#999; font-weight:bold'>Unclustered</span></label>");

            html.AppendLine("</div>");
            // The script fills this empty style element with display: none rules for hidden rows
            // and columns. It rewrites the whole rule text on each change instead of touching
            // individual cells.
            html.AppendLine("<style id='hm-filter-style'></style>");

            // Scrollable container — the heat map grows with the number of matches
            html.AppendLine("<div class='heatmap-container'>");

            // JS data for tooltips and crosshair
            html.Append("<script>window._hmNames=[");
            // _hmNames holds one "Name (cM)" string per ordered leaf, in the same order as rows
            // and columns. The tooltip indexes it by row and column. A leaf with no match becomes
            // " (0.0)".
            for (int i = 0; i < orderedLeaves.Count; i++)
            {
                if (i > 0) html.Append(',');
                string name = "";
                double cm = 0;
                if (matchesByIndex.TryGetValue(orderedLeaves[i].Index, out var cm2))
                { name = cm2.Match.Name; cm = cm2.Match.SharedCentimorgans; }
                html.Append('"');
                // The name sits inside a double-quoted literal inside a script block, so it is
                // JS-escaped, not HTML-encoded.
                html.Append(JsStringEscape(name));
                html.Append($" ({cm:F1})");
                html.Append('"');
            }
            html.AppendLine("];</script>");

            // Column cluster assignments for filter
            html.Append("<script>window._hmColCluster=[");
            // _hmColCluster gives each column's cluster number, with 0 for leaves in no primary
            // cluster. The filter hides column c through the selector nth-child(c + 3) in every
            // row.
            for (int i = 0; i < orderedLeaves.Count; i++)
            {
                if (i > 0) html.Append(',');
                int cn = leafClusterInfo.TryGetValue(orderedLeaves[i].Index, out var ci) ? ci.ClusterNum : 0;
                html.Append(cn);
            }
            html.AppendLine("];</script>");

            // InCell adds a class that widens cells from 6px to fit the cM text. Tooltip and Off
            // keep the compact grid.
            string cmClass = cmDisplay == HeatmapCmDisplay.InCell ? " hm-cm-incell" : "";
            html.AppendLine("<table class='heatmap" + cmClass + "'>");

            // Compute boundary columns for thick borders between adjacent clusters
            var boundaries = new HashSet<int>();
            // Track which cluster each boundary column starts (the cluster ends on the previous column)
            var boundaryClusterNum = new Dictionary<int, int>();
            {
                // A running column position records where each cluster starts. With cluster sizes
                // 3, 5 and 2, starts are 0, 3 and 8, boundaries is {3, 8} and boundaryClusterNum
                // is {0:1, 3:2, 8:3}. These positions match the strip colors only if the ordered
                // leaves list each cluster's leaves consecutively, in primaryClusters order.
                int pos = 0;
                for (int ci = 0; ci < primaryClusters.Count; ci++)
                {
                    boundaryClusterNum[pos] = ci + 1; // 1-based
                    if (pos > 0) boundaries.Add(pos);
                    pos += primaryClusters[ci].GetOrderedLeafNodes().Count();
                }
            }

            // -- Header area: cluster color strip row + match-name row --
            html.AppendLine("<thead>");

            // Cluster color strip row (2 corner cells + one per match column)
            html.Append("<tr class='hm-color-strip'><th></th><th></th>");
            // Each header row has two leading cells, and there are two thead rows. The script
            // subtracts 2 from rowIndex and cellIndex and uses nth-child(c + 3), so adding a
            // header row or leading cell would shift tooltips, crosshair and filtering. Leaves
            // with no cluster get a #ccc strip.
            for (int c = 0; c < orderedLeaves.Count; c++)
            {
                var leaf = orderedLeaves[c];
                string color = leafClusterInfo.TryGetValue(leaf.Index, out var ci) ? ci.Color : "#ccc";
                string bl = boundaries.Contains(c) ? " hm-bl" : "";
                html.Append($"<th class='hm-strip{bl}' style='background-color:{color}'></th>");
            }
            html.AppendLine("</tr>");

            // Match column headers — rotated 90° via CSS, with data-ci for sort
            html.Append("<tr><th></th><th></th>");
            // Column headers are rotated by the CSS writing-mode and colored with their cluster's
            // color. data-ci records the column position.
            for (int c = 0; c < orderedLeaves.Count; c++)
            {
                var leaf = orderedLeaves[c];
                string name = "";
                if (matchesByIndex.TryGetValue(leaf.Index, out var m))
                    name = $"{m.Match.Name} ({m.Match.SharedCentimorgans:F1})";

                string bl = boundaries.Contains(c) ? " hm-bl" : "";
                string textColor = leafClusterInfo.TryGetValue(leaf.Index, out var ci2)
                    ? $" style='color:{ci2.Color}'" : "";
                // The name combines match data, so it is HTML-encoded before it goes into the
                // header cell.
                html.Append($"<th class='rotated{bl}'{textColor} data-ci='{c}'>{HtmlEncode(name)}</th>");
            }
            html.AppendLine("</tr>");
            html.AppendLine("</thead>");

            // -- Body rows --
            html.AppendLine("<tbody>");
            // Rows use the same leaf order as columns, so cell (r, c) pairs leaf r with leaf c and
            // the diagonal is r == c.
            for (int r = 0; r < orderedLeaves.Count; r++)
            {
                var leaf = orderedLeaves[r];
                string name = "";
                if (matchesByIndex.TryGetValue(leaf.Index, out var m))
                    name = $"{m.Match.Name} ({m.Match.SharedCentimorgans:F1})";

                // A row that starts a cluster, other than the first row, gets a thick top border,
                // matching the column boundary.
                string bt = boundaries.Contains(r) ? " hm-bt" : "";
                string textColor = leafClusterInfo.TryGetValue(leaf.Index, out var ci)
                    ? $" style='color:{ci.Color}'" : "";
                // The strip cell falls back to #ccc for a leaf outside every cluster, like the
                // column strip.
                string strip = leafClusterInfo.TryGetValue(leaf.Index, out var si) ? si.Color : "#ccc";
                string stripBt = boundaries.Contains(r) ? " hm-bt" : "";

                // data-hm-cluster is what the filter CSS matches to hide a whole row.
                int rowCluster = leafClusterInfo.TryGetValue(leaf.Index, out var ri2) ? ri2.ClusterNum : 0;
                html.Append($"<tr data-hm-cluster='{rowCluster}'>");

                // Cluster color strip (first cell in row)
                if (boundaryClusterNum.ContainsKey(r))
                {
                    // Only the first row of each cluster carries a "Cluster N" title on its strip
                    // cell.
                    int cn = boundaryClusterNum[r];
                    html.Append($"<th class='hm-strip{stripBt}' style='background-color:{strip}' title='Cluster {cn}'></th>");
                }
                else
                {
                    // Other rows get a strip cell with no tooltip.
                    html.Append($"<th class='hm-strip{stripBt}' style='background-color:{strip}'></th>");
                }

                // Row label (match name)
                html.Append($"<th class='row-label{bt}'{textColor}>{HtmlEncode(name)}</th>");

                // Data cells — max of both directions, like ICW
                for (int c = 0; c < orderedLeaves.Count; c++)
                {
                    // Boundary classes are added per cell, so the thick lines run through the
                    // whole grid body.
                    var col = orderedLeaves[c];
                    string cellClass = "";
                    if (boundaries.Contains(c)) cellClass += " hm-bl";
                    if (boundaries.Contains(r)) cellClass += " hm-bt";

                    // Diagonal cells get no inline color. The .hm-d CSS rule paints them blue.
                    if (r == c)
                    {
                        html.Append($"<td class='hm-d{cellClass}'></td>");
                    }
                    else
                    {
                        // The value is the larger of the two directional entries in the leaves'
                        // Coords dictionaries. A missing entry counts as 0, so the grid is
                        // symmetric even when only one direction is stored.
                        double bestCorr = 0;
                        if (leaf.Coords.TryGetValue(col.Index, out double corr1))
                            bestCorr = Math.Max(bestCorr, corr1);
                        if (col.Coords.TryGetValue(leaf.Index, out double corr2))
                            bestCorr = Math.Max(bestCorr, corr2);

                        string bgStyle, tooltip = "", displayText = "";

                        // Values of 1 or more map to red, with grad = min(1, value − 1). A value
                        // of 1.0 gives rgb(229,157,153), 1.5 gives rgb(229,107,103), and 2 or more
                        // gives rgb(229,57,53).
                        if (bestCorr >= 1.0)
                        {
                            // Red gradient, darker = stronger correlation
                            double grad = Math.Min(1.0, bestCorr - 1.0);
                            int r2 = 0xE5;
                            int g2 = (int)(0x39 + (1 - grad) * 100);
                            int b2 = (int)(0x35 + (1 - grad) * 100);
                            bgStyle = $" style='background-color:rgb({r2},{g2},{b2})'";
                        }
                        else if (bestCorr > 0)
                        {
                            // Values between 0 and 1 map to gray as 240 − value×100. For example,
                            // 0.6 gives rgb(180,180,180), and values near 1 approach 140.
                            int grayVal = (int)(0xF0 - bestCorr * 100);
                            bgStyle = $" style='background-color:rgb({grayVal},{grayVal},{grayVal})'";
                        }
                        else
                        {
                            // Zero or negative correlation leaves the cell white.
                            bgStyle = " style='background-color:#fff'";
                        }

                        // cM appears only on cells of 1 or more, only when display is on and
                        // strengths were supplied. The lookup tries (row, column) and then
                        // (column, row), so one stored direction covers both cells.
                        if (cmDisplay != HeatmapCmDisplay.Off && bestCorr >= 1.0 && icwStrength != null)
                        {
                            // Direct ICW: look up the actual strength value
                            bool found = icwStrength.TryGetValue((leaf.Index, col.Index), out float cm);
                            if (!found) found = icwStrength.TryGetValue((col.Index, leaf.Index), out cm);
                            if (found)
                            {
                                // Tooltip mode puts one decimal in a title attribute. InCell mode
                                // writes the whole-number value as cell text.
                                if (cmDisplay == HeatmapCmDisplay.Tooltip)
                                    tooltip = $" title='{cm:F1} cM'";
                                else
                                    displayText = $"{cm:F0}";
                            }
                        }

                        // cellClass was built with leading spaces, which TrimStart removes. Cells
                        // with no boundary end up with an empty class attribute.
                        html.Append($"<td class='{cellClass.TrimStart()}'{bgStyle}{tooltip}>{displayText}</td>");
                    }
                }
                html.AppendLine("</tr>");
            }
            html.AppendLine("</tbody>");
            html.AppendLine("</table>");
            // This closes the scrollable container. The script inserts the zoom controls at its
            // start and attaches drag-to-pan to it.
            html.AppendLine("</div>"); // End heatmap-container
        }

        /// <summary>
        /// Writes the per-cluster detail blocks: shared ancestors, overlapping
        /// segments, and each member's individual shared segments with the query person.
        /// </summary>
        private void GenerateClusterDetails(StringBuilder html, Dictionary<int, WicClusterDetail> detailsByNum)
        {
            // This heading is the target of the nav's Cluster Details link.
            html.AppendLine("<h2 id='details-section'>Cluster Details</h2>");

            // Blocks are ordered by cluster number, whatever order clusterDetails arrived in.
            foreach (var kvp in detailsByNum.OrderBy(k => k.Key))
            {
                int clusterNum = kvp.Key;
                WicClusterDetail d = kvp.Value;
                // The color index assumes a key of at least 1, which holds for any ClusterId of 0
                // or more.
                string color = ClusterColors[(clusterNum - 1) % ClusterColors.Length];

                // The id cluster-detail-N is the target of the "details" link in the matching
                // table header row. The left border takes the cluster's color.
                html.AppendLine($"<div class='cd-block' id='cluster-detail-{clusterNum}' style='border-left-color:{color}'>");
                // The heading uses the detail's own member count and cM range, which can differ
                // from the table header's figures because the table counts only leaves that have
                // match data.
                html.AppendLine($"<h3 style='color:{color}'>Cluster {clusterNum} &mdash; {d.Members.Count} matches, {d.MinCm:F1} &ndash; {d.MaxCm:F1} cM"
                    + $" <a class='cd-back' href='#cluster-table'>back to clusters</a></h3>");

                // The parent-sides line is written only when there is text for it.
                if (!string.IsNullOrEmpty(d.SidesDisplay))
                    html.AppendLine($"<p><strong>Parent sides:</strong> {HtmlEncode(d.SidesDisplay)}</p>");

                // 1) Possible common ancestors
                html.AppendLine("<h4>Possible common ancestors</h4>");
                // With no ancestors, the detail's summary text is shown instead of an empty table.
                if (d.Ancestors.Count == 0)
                {
                    html.AppendLine($"<p class='cd-none'>{HtmlEncode(d.AncestorsSummary)}</p>");
                }
                else
                {
                    html.AppendLine("<table class='anc-table'><thead><tr>"
                        + "<th>Ancestor</th><th>Years</th><th>MRCA</th><th>Shared by</th>"
                        + "</tr></thead><tbody>");
                    // The MRCA column shows "Yes" or stays blank. Names, years and sharer lists
                    // are encoded.
                    foreach (var a in d.Ancestors)
                    {
                        html.AppendLine("<tr>"
                            + "<td>" + HtmlEncode(a.Name) + "</td>"
                            + "<td>" + HtmlEncode(a.Years) + "</td>"
                            + "<td>" + (a.IsMrca ? "Yes" : "") + "</td>"
                            + "<td>" + HtmlEncode(a.SharedByDisplay) + "</td>"
                            + "</tr>");
                    }
                    html.AppendLine("</tbody></table>");
                }

                // 2) Overlapping segments
                html.AppendLine("<h4>Overlapping segments</h4>");
                // With no overlapping segments, the segment summary text is shown instead.
                if (d.OverlappingSegments.Count == 0)
                {
                    html.AppendLine($"<p class='cd-none'>{HtmlEncode(d.SegmentsSummary)}</p>");
                }
                else
                {
                    html.AppendLine("<table class='anc-table'><thead><tr>"
                        + "<th>Chr</th><th>Start (Mb)</th><th>End (Mb)</th><th>Matches</th><th>Who</th>"
                        + "</tr></thead><tbody>");
                    foreach (var s in d.OverlappingSegments)
                    {
                        // Start and end positions are formatted by SegmentOverlaps.Mb. The member
                        // list is encoded.
                        html.AppendLine($"<tr><td>{s.ChromosomeDisplay}</td>"
                            + $"<td class='num'>{SegmentOverlaps.Mb(s.Start)}</td>"
                            + $"<td class='num'>{SegmentOverlaps.Mb(s.End)}</td>"
                            + $"<td class='num'>{s.MemberCount}</td>"
                            + $"<td>{HtmlEncode(s.MembersDisplay)}</td></tr>");
                    }
                    html.AppendLine("</tbody></table>");
                }

                // 3) Per-member segments with the query person
                if (d.HasSegments)
                {
                    // This table is written only when HasSegments is true.
                    html.AppendLine("<h4>Members' segments with you</h4>");
                    html.AppendLine("<table class='anc-table'><thead><tr>"
                        + "<th>Match</th><th>cM</th><th>Chr</th><th>Start (Mb)</th><th>End (Mb)</th><th>Segment cM</th>"
                        + "</tr></thead><tbody>");
                    // Members with no segments are skipped. For each remaining member, the first
                    // segment row carries name and cM cells with rowspan equal to the segment
                    // count. For example, a member with 3 segments gets one name cell spanning 3
                    // rows.
                    foreach (var m in d.Members.Where(x => x.Segments.Count > 0))
                    {
                        bool first = true;
                        foreach (var seg in m.Segments)
                        {
                            // Chromosome 23 is shown as X. Any other number is printed as is.
                            string chrStr = seg.Chromosome == 23 ? "X" : seg.Chromosome.ToString();
                            string nameCell = first
                                ? $"<td rowspan='{m.Segments.Count}'>{HtmlEncode(m.Name)}</td>"
                                  + $"<td class='num' rowspan='{m.Segments.Count}'>{m.SharedCm:F1}</td>"
                                : "";
                            html.AppendLine($"<tr>{nameCell}"
                                + $"<td>{chrStr}</td>"
                                + $"<td class='num'>{SegmentOverlaps.Mb(seg.Start)}</td>"
                                + $"<td class='num'>{SegmentOverlaps.Mb(seg.End)}</td>"
                                + $"<td class='num'>{seg.Cm:F1}</td></tr>");
                            // After the first row, later rows of the same member omit the spanned
                            // name and cM cells.
                            first = false;
                        }
                    }
                    html.AppendLine("</tbody></table>");
                }

                html.AppendLine("</div>");
            }
        }

        /// <summary>
        /// Writes the all-ancestors summary table.
        /// </summary>
        private void GenerateAncestorsTable(
            StringBuilder html,
            List<(string Surname, string GivenName, string Years, string SharedWithClusters, int MatchCount, string Source)> allAncestors)
        {
            // This heading is the target of the nav's Ancestors link.
            html.AppendLine("<h2 id='ancestors-section'>All Shared Ancestors</h2>");
            html.AppendLine("<table class='anc-table'>");
            html.AppendLine("<thead><tr>");
            html.AppendLine("  <th>Surname</th><th>Given</th><th>Years</th><th>Clusters</th><th>Matches</th><th>Source</th>");
            html.AppendLine("</tr></thead>");
            html.AppendLine("<tbody>");

            // Rows are written in list order with no sorting. Every text field is encoded, and the
            // match count is right-aligned.
            foreach (var a in allAncestors)
            {
                html.AppendLine("<tr>");
                html.AppendLine($"  <td>{HtmlEncode(a.Surname)}</td>");
                html.AppendLine($"  <td>{HtmlEncode(a.GivenName)}</td>");
                html.AppendLine($"  <td>{HtmlEncode(a.Years)}</td>");
                html.AppendLine($"  <td>{HtmlEncode(a.SharedWithClusters)}</td>");
                html.AppendLine($"  <td class='num'>{a.MatchCount}</td>");
                html.AppendLine($"  <td>{HtmlEncode(a.Source)}</td>");
                html.AppendLine("</tr>");
            }

            html.AppendLine("</tbody></table>");
        }

        /// <summary>
        /// Writes the legend explaining heat map colors and table columns.
        /// </summary>
        private void GenerateLegend(StringBuilder html)
        {
            // The legend is static text. Its swatches mirror the colors GenerateHeatMap computes.
            html.AppendLine("<div class='legend' id='legend-section'>");
            html.AppendLine("  <h3>Legend</h3>");
            html.AppendLine("  <div class='legend-grid'>");

            // Left column: heat map colors
            html.AppendLine("    <div class='legend-col'>");
            html.AppendLine("      <h4>Heat Map Colors</h4>");
            // rgb(229,57,53) is the strongest direct color (2 or more), and rgb(180,180,180) is
            // the gray for a value of 0.6. #1565C0 is the same blue the .hm-d rule gives diagonal
            // cells.
            html.AppendLine("      <div class='legend-row'><span class='legend-swatch' style='background-color:rgb(229,57,53)'></span> Direct ICW (shared match confirmed)</div>");
            html.AppendLine("      <div class='legend-row'><span class='legend-swatch' style='background-color:rgb(180,180,180)'></span> Indirect correlation (transitive)</div>");
            html.AppendLine("      <div class='legend-row'><span class='legend-swatch' style='background-color:#fff; border:1px solid #ccc'></span> No correlation</div>");
            html.AppendLine("      <div class='legend-row'><span class='legend-swatch' style='background-color:#1565C0'></span> Diagonal (self)</div>");
            html.AppendLine("    </div>");

            // Right column: table columns
            html.AppendLine("    <div class='legend-col'>");
            html.AppendLine("      <h4>Columns</h4>");
            // These entries explain the star, Hint, Correlated and Tree Type columns of the
            // cluster table.
            html.AppendLine("      <div class='legend-row'><strong>&#9733;</strong> Starred match on Ancestry</div>");
            html.AppendLine("      <div class='legend-row'><strong>Hint</strong> Common Ancestor Hint from Ancestry</div>");
            html.AppendLine("      <div class='legend-row'><strong>Correlated</strong> Other cluster numbers this match also overlaps with</div>");
            html.AppendLine("      <div class='legend-row'><strong>Tree Type</strong> None / Unlinked / Private / Public</div>");
            html.AppendLine("    </div>");
            html.AppendLine("  </div>");
            html.AppendLine("</div>");
        }

        /// <summary>
        /// Appends all CSS for the report.
        /// </summary>
        private static void AppendCss(StringBuilder html)
        {
            // All CSS is one verbatim string. The sticky offsets stack on each other: the fixed
            // nav, the cluster header at 37px, and the table header at 80px. Changing the nav's
            // height means adjusting both offsets. The print block hides the nav, search, filter
            // and zoom controls, and turns sticky headers static.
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
.heatmap.hm-cm-incell td { width: auto; height: auto; min-width: 24px; min-height: 14px; font-size: 7px; text-align: center; color: #fff; text-shadow: 0 0 2px rgba(0,0,0,0.7); }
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

/* ---- Cluster details ---- */
.cd-block { background: #fff; border-left: 6px solid #ccc; padding: 8px 15px; margin: 12px 0; border-radius: 4px; }
.cd-block h3 { margin: 4px 0 8px 0; }
.cd-block h4 { margin: 10px 0 4px 0; font-size: 13px; color: #555; }
.cd-none { color: #888; font-size: 12px; margin: 2px 0; }
.cd-back, .cl-detail-link { font-size: 11px; font-weight: normal; margin-left: 8px; }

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

        /// <summary>
        /// Appends all JavaScript for search, collapse, sorting, tooltips, and crosshair.
        /// </summary>
        private static void AppendJavaScript(StringBuilder html)
        {
            // All script is one verbatim string, so every double quote in it is written as "" and
            // must stay doubled when edited. A single immediately-invoked function holds shared
            // isDragging and currentZoom state. Panning sets isDragging after 3px of movement,
            // which suppresses hover highlights. Zoom uses CSS zoom, clamped to 0.5–3 in 0.25
            // steps around a pivot point. Column order is saved to localStorage under
            // "sc-col-order" and restored on load only when the column count matches.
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

        /// <summary>
        /// HTML-encodes a string to prevent XSS.
        /// </summary>
        private static string HtmlEncode(string text)
        {
            // Null and empty both return an empty string. & is replaced first so the entities
            // added afterwards are not encoded again; for example, "A&B <x>" becomes "A&amp;B
            // &lt;x&gt;". The single quote is encoded because every attribute in the report is
            // single-quoted.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&#39;");
        }

        /// <summary>
        /// Escapes a string for safe embedding in a JavaScript double-quoted string literal.
        /// </summary>
        private static string JsStringEscape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\n", "\\n")
                .Replace("\r", "\\r")
                .Replace("<", "\\u003c")
                .Replace(">", "\\u003e")
                .Replace("\u2028", "\\u2028")
                .Replace("\u2029", "\\u2029");
        }

        /// <summary>
        /// Removes invalid filename characters.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            // The invalid set comes from the running platform, so the result can differ between
            // operating systems. A null name throws at name.Length.
            char[] invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);
            // Each invalid character becomes '_' and everything else is kept. For example,
            // "Smith/Jones" becomes "Smith_Jones".
            foreach (char c in name)
                sb.Append(invalid.Contains(c) ? '_' : c);
            return sb.ToString();
        }

        /// <summary>
        /// Ten colors indexed by (cluster number − 1) mod 10 in the table, heat map, correlated
        /// lists and detail blocks, so one cluster has one color throughout. Gray #999 for
        /// unclustered rows and #ccc for unassigned heat-map leaves sit outside this palette.
        /// </summary>
        private static readonly string[] ClusterColors = new string[]
        {
            "rgb(102,0,204)",
            "rgb(229,87,29)",
            "rgb(53,58,144)",
            "rgb(51,102,0)",
            "rgb(204,0,0)",
            "rgb(0,177,174)",
            "rgb(241,137,175)",
            "rgb(95,189,71)",
            "rgb(226,0,127)",
            "rgb(238,156,0)"
        };
    }
}
