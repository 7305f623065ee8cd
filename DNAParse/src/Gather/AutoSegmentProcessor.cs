/*
 * Imports the output of an AutoSegment run into the database. ProcessFromUrl downloads the ZIP
 * into exportDir, extracts it, and picks one result HTML page. ProcessMainHtml pulls JavaScript
 * variable literals out of that page with regexes and hands them to ProcessNodes, ProcessLinks and
 * ProcessTriangulatedSegments. If the extracted folder has a "matches" folder, ProcessMatchFiles
 * then reads the per-match pages the same way. Progress and failures go to the status callback and
 * the logger; exceptions are not passed back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DatabaseCore;
using AlnoTro.Logging;
using Newtonsoft.Json.Linq;

#nullable disable
namespace DNAParse.Gather;

/// <summary>
/// Processes the results of an AutoSegment run.
/// Downloads a ZIP file containing AutoSegment HTML/JS output,
/// extracts the embedded JSON data, and imports it into the database:
///   - GM_Kit: kit metadata from node entries
///   - GM_Match: shared cM totals between kits
///   - GM_Segment: individual segment match records
///   - GM_ICW: in-common-with relationships from links
///   - GM_TriangulatedSegment: triangulated segment clusters
/// </summary>
public class AutoSegmentProcessor
{
    /// <summary>
    /// Database gateway shared by every step; GM_Match and GM_ICW rows are written one call at a
    /// time, while kits, segments and triangulated segments are written in bulk.
    /// </summary>
    private readonly DBManager _dbAdmin;
    /// <summary>
    /// Status callback that receives short progress and error strings, including the message of any
    /// exception caught in ProcessFromUrl.
    /// </summary>
    private readonly Action<string> _fireStatus;

    /// <summary>
    /// Both dependencies are stored as given and are used without null checks, so both must be
    /// non-null before any processing method runs.
    /// </summary>
    public AutoSegmentProcessor(DBManager dbAdmin, Action<string> fireStatus)
    {
        _dbAdmin = dbAdmin;
        _fireStatus = fireStatus;
    }

    /// <summary>
    /// Download and process an AutoSegment result for the given kit.
    /// </summary>
    public async Task ProcessFromUrl(string zipUrl, string baseKit, string exportDir)
    {
        // Both paths are named after baseKit, so a later run for the same kit reuses and
        // overwrites the same ZIP and folder.
        var zipPath = System.IO.Path.Combine(exportDir, $"AutoSegment_{baseKit}.zip");
        var extractDir = System.IO.Path.Combine(exportDir, $"AutoSegment_{baseKit}");

        // Every failure below, including download, extraction and file I/O, ends in the catch
        // block, so the caller only learns of errors through the status callback.
        try
        {
            _fireStatus("Downloading AutoSegment results...");
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Processing, $"Downloading AutoSegment ZIP for {baseKit}", "AutoSegmentProcessor.ProcessFromUrl");

            // Download ZIP
            using (var httpClient = new HttpClient())
            {
                // Extends the HttpClient default so a large archive can finish downloading.
                httpClient.Timeout = TimeSpan.FromMinutes(5);
                var zipBytes = await httpClient.GetByteArrayAsync(zipUrl);
                await System.IO.File.WriteAllBytesAsync(zipPath, zipBytes);
            }

            var zipInfo = new System.IO.FileInfo(zipPath);
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Processing, $"Downloaded {zipInfo.Length:N0} bytes to {zipPath}", "AutoSegmentProcessor.ProcessFromUrl");

            // Extract
            _fireStatus("Extracting AutoSegment results...");
            // Removes an earlier extraction first, because ExtractToDirectory throws when a target
            // file already exists and old files would otherwise mix with new ones.
            if (System.IO.Directory.Exists(extractDir)) System.IO.Directory.Delete(extractDir, true);
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractDir);

            // Use the first extracted subdirectory if there is one
            var autoSegDir = System.IO.Directory.GetDirectories(extractDir).FirstOrDefault() ?? extractDir;

            // Find the main result HTML file
            var resultFile = System.IO.Directory.GetFiles(autoSegDir, "*no_chart*.html").FirstOrDefault()
                          ?? System.IO.Directory.GetFiles(autoSegDir, "AutoSegment_*.html").Where(f => !f.Contains("no_chart")).FirstOrDefault();

            // Neither a "no_chart" page nor another AutoSegment_ page was found, so processing
            // stops after the warning and no database writes happen.
            if (resultFile == null)
            {
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Processing, "No AutoSegment HTML found in ZIP", "AutoSegmentProcessor.ProcessFromUrl");
                _fireStatus("Error: No AutoSegment HTML found in ZIP.");
                return;
            }

            _fireStatus("Processing AutoSegment results...");

            // Read and parse the main HTML file
            var html = await System.IO.File.ReadAllTextAsync(resultFile);
            // The main page runs fully before the match pages, so its kit and segment rows are
            // written first.
            await ProcessMainHtml(html, baseKit);

            // Process match detail files if they exist
            var matchesDir = System.IO.Path.Combine(autoSegDir, "matches");
            // The match folder is optional; without it, only data from the main page is imported.
            if (System.IO.Directory.Exists(matchesDir))
            {
                var matchFiles = System.IO.Directory.GetFiles(matchesDir, "GEDmatch_*.html");
                if (matchFiles.Length > 0)
                {
                    _fireStatus($"Processing {matchFiles.Length} match files...");
                    await ProcessMatchFiles(matchFiles, baseKit);
                }
            }

            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Processing, $"AutoSegment processing complete for {baseKit}", "AutoSegmentProcessor.ProcessFromUrl");
            _fireStatus("AutoSegment processing complete.");
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Processing, $"Error processing AutoSegment for {baseKit}", "AutoSegmentProcessor.ProcessFromUrl");
            _fireStatus($"Error processing AutoSegment: {ex.Message}");
        }
    }

    /// <summary>
    /// Parse the main AutoSegment HTML output for:
    /// - var json = {...} containing kitNum, nodes (kit entries), links (kitA-kitB edges)
    /// - var tableDataSegmentClusters = [...] containing triangulated segments
    /// </summary>
    private async Task ProcessMainHtml(string html, string baseKit)
    {
        // Extract var json from the HTML
        var jsonMatch = Regex.Match(html, @"var\s+json\s*=\s*(\{.*?\});\s*\n", RegexOptions.Singleline);
        // The lazy pattern captures from the first "{" after "var json =" up to the first "}" that
        // is followed by a semicolon and a line break. If no such text exists, nodes and links are
        // skipped but triangulated segments are still tried.
        if (jsonMatch.Success)
        {
            var jsonStr = jsonMatch.Groups[1].Value;
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Processing, $"Extracted main json ({jsonStr.Length} chars)", "AutoSegmentProcessor.ProcessMainHtml");

            try
            {
                var jCluster = JObject.Parse(jsonStr);
                // The kit number stored in the JSON takes priority over the caller's baseKit for
                // nodes and links, while triangulated segments below still use baseKit.
                var kitNum = jCluster["kitNum"]?.ToString() ?? baseKit;
                var nodes = jCluster["nodes"] as JArray;
                var links = jCluster["links"] as JArray;

                if (nodes != null && nodes.Count > 0)
                {
                    _fireStatus($"Processing {nodes.Count} AutoSegment matches...");
                    await ProcessNodes(jCluster, kitNum);
                }

                if (links != null && links.Count > 0)
                {
                    // Runs even when nodes is null or empty; ProcessLinks then returns early or
                    // finds no index mapping.
                    await ProcessLinks(nodes, links, kitNum);
                }
            }
            catch (Exception ex)
            {
                // A parse or database error here is logged and swallowed, so the cluster table
                // below is still processed.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Processing, "Error parsing main json from AutoSegment HTML", "AutoSegmentProcessor.ProcessMainHtml");
            }
        }

        // Extract tableDataSegmentClusters for triangulated segments
        var clusterMatch = Regex.Match(html, @"var\s+tableDataSegmentClusters\s*=\s*(\[.*?\]);\s*\n", RegexOptions.Singleline);
        // Uses the same lazy capture rule as the json block, ending at the first "]" followed by a
        // semicolon and a line break.
        if (clusterMatch.Success)
        {
            var clusterStr = clusterMatch.Groups[1].Value;
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Processing, $"Extracted tableDataSegmentClusters ({clusterStr.Length} chars)", "AutoSegmentProcessor.ProcessMainHtml");

            try
            {
                await ProcessTriangulatedSegments(clusterStr, baseKit);
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Processing, "Error parsing triangulated segments", "AutoSegmentProcessor.ProcessMainHtml");
            }
        }
    }

    /// <summary>
    /// Process the nodes array from the json object.
    /// Each node represents a kit that matched the base kit.
    /// </summary>
    private async Task ProcessNodes(JObject jCluster, string baseKit)
    {
        var nodes = jCluster["nodes"] as JArray;
        if (nodes == null) return;

        var kitBatch = new List<GM_Kit>();
        var segmentBatch = new List<GM_Segment>();
        // Deduplicates kits within this call only, so a kit repeated across nodes is queued once,
        // keeping the first name and email seen.
        var seenKits = new HashSet<string>();
        int matchCount = 0;

        foreach (JObject node in nodes)
        {
            var matchKit = node["kitnum"]?.ToString() ?? node["kitnumber"]?.ToString();
            // Nodes with neither "kitnum" nor "kitnumber" are skipped completely, producing no
            // kit, match or segments.
            if (string.IsNullOrEmpty(matchKit)) continue;

            var name = node["name"]?.ToString()?.Trim() ?? string.Empty;
            var email = node["email"]?.ToString();
            // An unparsable or missing value leaves sharedCm at 0, and a node with 0 cM gets no
            // GM_Match row.
            decimal.TryParse(node["cM"]?.ToString(), out var sharedCm);
            decimal.TryParse(node["largestSegment"]?.ToString(), out var largestSegment);

            // Add kit metadata
            if (seenKits.Add(matchKit))
            {
                // When the name is blank the email is stored as the name; for a node with name ""
                // and email "a@b" the kit gets name "a@b".
                kitBatch.Add(new GM_Kit
                {
                    kit_num = matchKit,
                    name = string.IsNullOrEmpty(name) ? email : name,
                    email = email
                });
            }

            // Create GM_Match record for shared cM summary
            if (sharedCm > 0)
            {
                var match = new GM_Match
                {
                    kita = baseKit,
                    kitb = matchKit,
                    shared = sharedCm,
                    largest = largestSegment,
                    matchdate = DateTime.Now
                };
                // Each match is saved right away, one call per node, unlike kits and segments,
                // which are collected and saved after the loop.
                await _dbAdmin.AddGM_Match(match);
                matchCount++;
            }

            // Parse segments from JSON string within node
            var segJson = node["segments"]?.ToString();
            // The "segments" value is a JSON array held as a string and is parsed a second time;
            // an empty string or "[]" adds nothing.
            if (!string.IsNullOrEmpty(segJson) && segJson != "[]")
            {
                try
                {
                    // Parse errors inside this block are caught per node, so segments added before
                    // the failure stay in the batch and the other nodes still run.
                    var segments = JArray.Parse(segJson);
                    foreach (JObject seg in segments)
                    {
                        // Missing fields default to 0, so a segment lacking "chromosome" is stored
                        // with chromosome 0 rather than being skipped.
                        int chromosome = seg["chromosome"]?.Value<int>() ?? 0;
                        int p1 = seg["start"]?.Value<int>() ?? 0;
                        int p2 = seg["end"]?.Value<int>() ?? 0;
                        decimal cm = decimal.TryParse(seg["seg_cm"]?.ToString(), out var segCm) ? segCm : 0;
                        int snps = seg["num_snps"]?.Value<int>() ?? 0;

                        // Every segment is stored twice, once each way between the two kits; a
                        // node with 3 segments adds 6 rows.
                        segmentBatch.Add(new GM_Segment
                        {
                            kita = baseKit,
                            kitb = matchKit,
                            chromosome = chromosome,
                            p1 = p1,
                            p2 = p2,
                            cm = cm,
                            snps = snps
                        });

                        // Also add reverse direction for symmetric queries
                        segmentBatch.Add(new GM_Segment
                        {
                            kita = matchKit,
                            kitb = baseKit,
                            chromosome = chromosome,
                            p1 = p1,
                            p2 = p2,
                            cm = cm,
                            snps = snps
                        });
                    }
                }
                catch { }
            }
        }

        // Save kits in bulk
        if (kitBatch.Count > 0)
        {
            // Kits are saved before segments, after all match rows have already been written one
            // by one in the loop.
            await _dbAdmin.AddGM_KitsBulk(kitBatch);
        }

        // Save segments in bulk
        if (segmentBatch.Count > 0)
        {
            await _dbAdmin.AddGM_SegmentsBulk(segmentBatch);
        }

        // The segments figure counts both directions, so it is twice the number of segments
        // parsed.
        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Processing, $"AutoSegment nodes: {matchCount} matches, {kitBatch.Count} kits, {segmentBatch.Count} segments", "AutoSegmentProcessor.ProcessNodes");
    }

    /// <summary>
    /// Process the links array to build ICW (in common with) relationships.
    /// Each link connects two kits via their node index reference.
    /// </summary>
    private async Task ProcessLinks(JArray nodes, JArray links, string baseKit)
    {
        // Guards against ProcessMainHtml passing a null nodes array when only links were present.
        if (nodes == null || links == null) return;

        // Build a map of node index -> kit number
        var indexToKit = new Dictionary<int, string>();
        foreach (JObject node in nodes)
        {
            // Nodes without an "index" or a kit number are left out of the map, and links that
            // point to them are dropped later.
            var index = node["index"]?.Value<int>() ?? -1;
            var kit = node["kitnum"]?.ToString() ?? node["kitnumber"]?.ToString();
            if (index >= 0 && !string.IsNullOrEmpty(kit))
            {
                // A repeated index overwrites the earlier entry, so the last node with that index
                // wins.
                indexToKit[index] = kit;
            }
        }

        int icwCount = 0;
        foreach (JObject link in links)
        {
            // Links refer to nodes by integer index; for source 0 and target 2, kitA and kitB are
            // the kits of the nodes whose "index" is 0 and 2.
            int sourceIndex = link["source"]?.Value<int>() ?? -1;
            int targetIndex = link["target"]?.Value<int>() ?? -1;

            if (indexToKit.TryGetValue(sourceIndex, out var kitA) &&
                indexToKit.TryGetValue(targetIndex, out var kitB))
            {
                // One ICW row is written per resolvable link in the order source then target; no
                // reverse row is added.
                await _dbAdmin.AddGM_ICW(new GM_ICW
                {
                    kita = kitA,
                    kitb = kitB
                });
                icwCount++;
            }
        }

        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Processing, $"AutoSegment ICW links: {icwCount}", "AutoSegmentProcessor.ProcessLinks");
    }

    /// <summary>
    /// Process tableDataSegmentClusters which contain per-segment match details.
    /// Each entry has matchurl, name, email, chr, start, stop, cM, snps, cluster, total_cM.
    /// </summary>
    private async Task ProcessTriangulatedSegments(string json, string baseKit)
    {
        // An invalid array throws here before any status message; ProcessMainHtml catches and logs
        // the exception.
        var clusters = JArray.Parse(json);
        _fireStatus($"Processing {clusters.Count} triangulated segments...");

        var batch = new List<GM_TriangulatedSegment>();

        foreach (JObject cluster in clusters)
        {
            var matchUrl = cluster["matchurl"]?.ToString() ?? string.Empty;
            // The match kit comes from the link file name inside matchurl, not from a kit field in
            // the entry.
            var matchKit = ExtractKitFromMatchUrl(matchUrl);
            // A missing or non-numeric "cluster" value leaves clusterId at 0.
            int.TryParse(cluster["cluster"]?.ToString() ?? "0", out int clusterId);

            batch.Add(new GM_TriangulatedSegment
            {
                kita = baseKit,
                kitb = matchKit,
                match_name = cluster["name"]?.ToString(),
                email = cluster["email"]?.ToString(),
                cluster = clusterId,
                chromosome = cluster["chr"]?.Value<int>() ?? 0,
                p1 = cluster["start"]?.Value<int>() ?? 0,
                p2 = cluster["stop"]?.Value<int>() ?? 0,
                cm = decimal.TryParse(cluster["cM"]?.ToString(), out var cm) ? cm : 0,
                snps = cluster["snps"]?.Value<int>() ?? 0,
                total_cM = decimal.TryParse(cluster["total_cM"]?.ToString(), out var totalCm) ? totalCm : 0
            });
        }

        // The base kit is passed as its own argument, alongside the rows that already carry it as
        // kita.
        await _dbAdmin.AddGM_TriangulatedSegmentsBulk(baseKit, batch);
        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Processing, $"Processed {batch.Count} triangulated segments for {baseKit}", "AutoSegmentProcessor.ProcessTriangulatedSegments");
        _fireStatus($"Triangulated segments: {batch.Count} records saved.");
    }

    /// <summary>
    /// Process individual GEDmatch match comparison HTML files from the ZIP.
    /// These contain per-match segment data in var tableData_linked = [...].
    /// </summary>
    private async Task ProcessMatchFiles(string[] matchFiles, string baseKit)
    {
        int processed = 0;
        var segmentBatch = new List<GM_Segment>();
        var kitBatch = new List<GM_Kit>();
        var seenKits = new HashSet<string>();

        foreach (var file in matchFiles)
        {
            try
            {
                // For a file "GEDmatch_X1.html" the match kit becomes "X1"; it serves as kita for
                // every segment in that file.
                var fileName = System.IO.Path.GetFileNameWithoutExtension(file);
                // GEDmatch_kitnum.html -> kitnum
                var matchKit = fileName.Replace("GEDmatch_", "");

                var html = await System.IO.File.ReadAllTextAsync(file);

                // Extract tableData_linked for segment details
                var linkedMatch = Regex.Match(html, @"var\s+tableData_linked\s*=\s*(\[.*?\])\s*\n", RegexOptions.Singleline);
                // Unlike the main page, this pattern needs no semicolon: the array's closing "]"
                // must be followed only by whitespace and a line break. Files without a match
                // still count as processed.
                if (linkedMatch.Success)
                {
                    var linkedJson = linkedMatch.Groups[1].Value;
                    var linkedData = JArray.Parse(linkedJson);

                    foreach (JObject entry in linkedData)
                    {
                        var matchUrl = entry["matchurl"]?.ToString() ?? string.Empty;
                        // An entry without matchurl gives an empty kit; no kit row is queued for
                        // it, but its segment is still added with kitb empty.
                        var entryKit = ExtractKitFromMatchUrl(matchUrl);
                        var entryName = entry["name"]?.ToString();
                        var entryEmail = entry["email"]?.ToString();

                        // Capture kit info from the linked data
                        if (!string.IsNullOrEmpty(entryKit) && seenKits.Add(entryKit))
                        {
                            kitBatch.Add(new GM_Kit
                            {
                                kit_num = entryKit,
                                name = entryName,
                                email = entryEmail
                            });
                        }

                        // Segments from match pages are stored only in the direction file kit to
                        // entry kit, unlike ProcessNodes, which writes both directions.
                        segmentBatch.Add(new GM_Segment
                        {
                            kita = matchKit,
                            kitb = entryKit,
                            chromosome = entry["chr"]?.Value<int>() ?? 0,
                            p1 = entry["start"]?.Value<int>() ?? 0,
                            p2 = entry["stop"]?.Value<int>() ?? 0,
                            cm = decimal.TryParse(entry["cM"]?.ToString(), out var cm) ? cm : 0,
                            snps = entry["snps"]?.Value<int>() ?? 0
                        });
                    }
                }

                // The counter is reached only when the file was read and parsed without an
                // exception, so failed files are not counted. With 120 files, status is reported
                // at 50 and 100.
                processed++;
                if (processed % 50 == 0)
                    _fireStatus($"Processing match files — {processed} of {matchFiles.Length}");
            }
            catch (Exception ex)
            {
                // A bad file is logged and skipped; rows already added to the batches from that
                // file stay there.
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Processing, $"Error processing match file {file}: {ex.Message}", "AutoSegmentProcessor.ProcessMatchFiles");
            }
        }

        // Save in bulk
        if (kitBatch.Count > 0)
        {
            // Both batches are saved once at the end, so a database failure here loses every
            // file's rows, and the exception is caught in ProcessFromUrl.
            await _dbAdmin.AddGM_KitsBulk(kitBatch);
        }

        if (segmentBatch.Count > 0)
        {
            await _dbAdmin.AddGM_SegmentsBulk(segmentBatch);
        }

        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Processing, $"Match files: {processed} processed, {kitBatch.Count} kits, {segmentBatch.Count} segments", "AutoSegmentProcessor.ProcessMatchFiles");
    }

    /// <summary>
    /// Returns the text between "GEDmatch_" and the next dot, e.g. "matches/GEDmatch_X1.html" gives
    /// "X1". A URL without that pattern is returned unchanged, and null or empty gives an empty
    /// string.
    /// </summary>
    private static string ExtractKitFromMatchUrl(string matchUrl)
    {
        if (string.IsNullOrEmpty(matchUrl)) return string.Empty;
        var match = Regex.Match(matchUrl, @"GEDmatch_([^.]+)\.html");
        return match.Success ? match.Groups[1].Value : matchUrl;
    }
}
