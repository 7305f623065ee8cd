/*
 * Reads match, ICW and tree CSV exports, groups the matches into clusters of matches that share
 * each other, and writes an Excel workbook, an HTML grid page and a cluster CSV. Each call builds
 * on the one before: set Options, then ReadMatches (which applies the cM range), then ReadICWs and
 * ReadTree (which keep only rows for loaded matches), then FindClusters, WriteData and
 * BuildClusterTrees. FindClusters builds the ICW lookups that the clustering and painting code
 * share, and leaves its result in Clusters. WriteData fills the ancestor stats and maxCluster that
 * BuildClusterTrees reads. FromFolder reads settings back from the meta tags of earlier pages.
 */
using CsvHelper;
using CsvHelper.Configuration;
using DatabaseCore;
using AlnoTro.Logging;
using DNAParse;
using DNAParse.SharedClustering;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ElvoNo.CLM3D
{
    /// <summary>
    /// One instance carries a whole run. Inputs arrive through the public fields and the Read
    /// methods, FindClusters leaves the final clusters in Clusters, and WriteData leaves ancestor
    /// stats and maxCluster for BuildClusterTrees. Later steps read what earlier ones stored, so a
    /// step called out of order works on whatever the fields hold at that moment. Right after
    /// construction that is mostly empty collections or null.
    /// </summary>
    public class ClusterTool
    {
        /// <summary>
        /// Checked after each cluster is added in FindClusters. Once it is true, the peeling loop
        /// stops and the clusters found so far go on to the singleton merge step.
        /// </summary>
        bool Cancel = false;
        /// <summary>
        /// Each entry links MatchID (the match row) to ICWID (a match it shares). ReadICWs fills
        /// it, the run filter in FindClusters replaces it, and PareMatches drops exact duplicate
        /// pairs before the lookups are built from it.
        /// </summary>
        public List<CL_ICW> ICWs = null;
        /// <summary>
        /// Pairs made up from tags rather than read from a file. In FindClusters, every two
        /// different kits that share a tag give one pair in each direction. It is set to a new list
        /// on each FindClusters call and filled only when a tag weight option is on.
        /// </summary>
        public List<CL_ICW> TagICWs = null;

        /// <summary>
        /// Tree rows for loaded matches, filled by ReadTree. PareMatches trims their dates to a
        /// year, WriteData groups them into CompactAncestors, and BuildClusterTrees passes the
        /// whole list to DGedcom.
        /// </summary>
        public List<CL_Ancestor> Ancestors = null;
        /// <summary>
        /// Chromosome segment rows keyed by KitID. PareMatches keeps only rows whose KitID is still
        /// in Matches, and WriteData writes them into the page as the chromoData array.
        /// </summary>
        public List<CMA_Chromo> Chromos = null;
        /// <summary>
        /// Maps match ID to match. ReadMatches fills it with only the matches inside the
        /// mincM..maxcM range, and every other structure is checked against these keys. PareMatches
        /// removes entries, so after FindClusters it holds only the matches that take part in
        /// clustering.
        /// </summary>
        public Dictionary<string,CL_Match> Matches = null;
        /// <summary>
        /// Final clusters, each a list of match IDs, set at the end of FindClusters. A match sits
        /// in at most one list. WriteData orders and draws them.
        /// </summary>
        List<List<string>> Clusters = null;
        /// <summary>
        /// Fallback tag source, read dynamically when TagGroups is null. FindClusters expects a
        /// Data sequence whose items carry KitIdentifier and Tags, each tag with TagText. If it is
        /// null or shaped differently, FindClusters swallows the exception and the run goes on
        /// without those tags.
        /// </summary>
        public dynamic TagInfo = null;
        /// <summary>
        /// Maps a tag name to kit IDs and is the preferred tag source. FindClusters maps each ID
        /// onto the casing used in Matches and keeps only IDs that appear in a remaining ICW, then
        /// copies the group into TagKits.
        /// </summary>
        public Dictionary<string, List<string>> TagGroups = null;
        /// <summary>
        /// Largest tag group that still gets synthetic pairs. A group of n kits yields n × (n − 1)
        /// pairs, so 1,000 kits already make 999,000. Bigger groups are skipped and counted in
        /// SkippedLargeTagGroups.
        /// </summary>
        public const int MaxTagWeightGroupSize = 1000;
        /// <summary>
        /// Reset to zero at the start of FindClusters and raised once for each tag group skipped
        /// for being larger than MaxTagWeightGroupSize.
        /// </summary>
        public int SkippedLargeTagGroups { get; private set; }
        /// <summary>
        /// Raised only through UpdateStatus, which drops calls that come within 250 ms of the last
        /// event unless they are forced.
        /// </summary>
        public event EventHandler<ProgressEventArgs> ProgressChanged;
        /// <summary>
        /// Highest cluster number drawn by WriteData. It is only ever raised. BuildClusterTrees
        /// loops from 1 up to it, so it finds nothing to do until WriteData has run.
        /// </summary>
        public int maxCluster = 0; // total number of clusters in this analysis
        // Optimization caches — rebuilt each FindClusters() call
        Dictionary<string, HashSet<string>> _icwByIcwId = null;
        /// <summary>
        /// Maps ICWID to the set of MatchIDs taken from TagICWs, the tag counterpart of the ICW
        /// index. FindClusters assigns it only when TagICWs is non-empty, and the ClusterWeight and
        /// SuperCluster scoring read it.
        /// </summary>
        Dictionary<string, HashSet<string>> _tagIcwByIcwId = null;
        /// <summary>(ICWID, MatchID) → cM, built from ICWs; used for the heatmap cell display.</summary>
        Dictionary<(string, string), decimal> _icwCmLookup = null;

        /// <summary>
        /// Lists saved run settings from earlier HTML pages in a folder. Only files named
        /// clm3d*.html directly in the folder are read, each in full. Every meta tag that matches
        /// the regex is copied onto a new MetaData, and MetaExists becomes true once any tag is
        /// found. With an empty KitID every page is returned; otherwise only pages whose KitID
        /// equals it, ignoring case.
        /// </summary>
        public static List<MetaData> FromFolder(string Folder, string KitID = "")
        {
            var options = new List<MetaData>();
            DirectoryInfo dir = new DirectoryInfo(Folder);

            foreach (FileInfo fi in dir.GetFiles("clm3d*.html")) {
                MetaData myOptions = new MetaData();
                myOptions.FileName = fi.Name;
                myOptions.FullFilePath = fi.FullName;
                // Each page is read whole into memory before searching, so the regex can span the
                // whole head section at once.
                using (StreamReader sr = new StreamReader(fi.FullName)) {
                    string contents = sr.ReadToEnd();
                    // Matches the shape HTMLLead writes, for example <meta name='MinIcwCm'
                    // content='7.5' >: single quotes, at most one whitespace character between the
                    // parts, and a non-empty name and content. The charset meta has no name
                    // attribute, so it is not picked up.
                    Regex MyRegex = new Regex("<meta\\s?name='(.+?)'\\s?content='(.+?)'\\s?>",
                        RegexOptions.IgnoreCase);
                    Dictionary<string, string> Tags = new Dictionary<string, string>();
                    foreach (System.Text.RegularExpressions.Match m in MyRegex.Matches(contents)) {
                        myOptions.MetaExists = true;
                        // Names are compared case-sensitively against these exact spellings. Meta
                        // names with no case here, such as Name, are matched by the regex but
                        // ignored.
                        switch (m.Groups[1].Value) {
                            case "KitID":
                                myOptions.KitID = m.Groups[2].Value;
                                break;
                            case "HightlightMidline":
                                // TryParse writes its out argument even when it fails. An
                                // unparsable value therefore leaves the field at false, zero or
                                // the enum's default member, not at its earlier value.
                                bool.TryParse(m.Groups[2].Value, out myOptions.HightlightMidline);
                                break;
                            case "SortBy":
                                Enum.TryParse<SortOption>(m.Groups[2].Value, out myOptions.SortBy);
                                break;
                            case "Threshold":
                                Enum.TryParse<InclusionThreshold>(m.Groups[2].Value, out myOptions.Threshold);
                                break;
                            case "ClusterSort":
                                Enum.TryParse<ClusterSortOption>(m.Groups[2].Value, out myOptions.ClusterSort);
                                break;
                            case "TagWeight":
                                Enum.TryParse<TagWeightOption>(m.Groups[2].Value, out myOptions.TagWeight);
                                break;
                            case "IncludeOrphans":
                                bool.TryParse(m.Groups[2].Value, out myOptions.IncludeOrphans);
                                break;
                            case "minCm":
                                // Parsed with the current culture. WriteData writes mincM and
                                // maxcM with the current culture too, so the two sides agree on
                                // the same machine.
                                decimal.TryParse(m.Groups[2].Value, out myOptions.mincM);
                                break;
                            case "maxCm":
                                decimal.TryParse(m.Groups[2].Value, out myOptions.maxcM);
                                break;
                            case "IncludeTags":
                                // Comma-separated list. Empty pieces are dropped and the rest are
                                // appended to the list already on the MetaData.
                                foreach (string s in m.Groups[2].Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                                    myOptions.IncludeTags.Add(s);
                                break;
                            case "ExcludeTags":
                                foreach (string s in m.Groups[2].Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                                    myOptions.ExcludeTags.Add(s);
                                break;
                            case "ParentSide":
                                Enum.TryParse<ParentSideFilter>(m.Groups[2].Value, out myOptions.ParentSide);
                                break;
                            case "MinIcwCm":
                                // MinIcwCm is parsed with the invariant culture, as WriteData
                                // writes it, so 7.5 round-trips whatever the machine's culture is.
                                decimal.TryParse(m.Groups[2].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out myOptions.MinIcwCm);
                                break;
                            // Excluded match IDs are read back the same way as the tag lists:
                            // comma-separated, with empty pieces dropped.
                            case "ExcludedMatches":
                                foreach (string s in m.Groups[2].Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                                    myOptions.ExcludedMatchIds.Add(s);
                                break;
                        }
                    }
                    // Pages are matched to the requested kit ignoring case, so kit abc finds a
                    // page saved for ABC.
                    if (String.IsNullOrEmpty(KitID) || KitID.ToUpper()==myOptions.KitID.ToUpper()) {
                        options.Add(myOptions);
                    }
                }
            }
            return options;
        }

        /// <summary>
        /// Summary of what the run filters removed. Every FindClusters call replaces it with the
        /// result of ClmRunFilter.Apply.
        /// </summary>
        public ClmFilterResult FilterResult { get; private set; } = new ClmFilterResult();

        /// <summary>
        /// One AncestorStats per distinct ancestor entry. WriteData fills each with the match IDs,
        /// match labels, person IDs and cluster numbers that share that ancestor, and
        /// BuildClusterTrees selects from it by cluster number.
        /// </summary>
        private Dictionary<CL_Ancestor, AncestorStats> CompactAncestors = new Dictionary<CL_Ancestor, AncestorStats>();
        /// <summary>
        /// Maps a tag name to kit IDs for the current run and is rebuilt in FindClusters.
        /// PareMatches reads it for the include and exclude filters. In ClusterFull mode each
        /// FindHighestClusters call removes the tag it used, so each new cluster is seeded from the
        /// largest tag still left.
        /// </summary>
        private Dictionary<string, List<string>> TagKits = new Dictionary<string, List<string>>();
        /// <summary>
        /// Run settings read by every step: the cM range in ReadMatches and ReadICWs, the tag
        /// filters in PareMatches, the threshold and tag weight in clustering, and the sort, orphan
        /// and display choices in WriteData.
        /// </summary>
        public MetaData Options = new MetaData();
        /// <summary>
        /// Folder for the cluster .ged files. WriteData sets it to its own output folder, so
        /// BuildClusterTrees writes beside the workbook.
        /// </summary>
        public string ExportDir = @".\";

        /// <summary>
        /// Excel's worksheet row limit; rows past it are counted and left out.
        /// </summary>
        internal int ExcelMaxRows { get; set; } = 1048576;
        /// <summary>
        /// Cluster fill colors for the Excel sheets. WriteData picks entry (clusterNumber − 1) % 9,
        /// so cluster 10 takes the same color as cluster 1.
        /// </summary>
        private List<System.Drawing.Color> ExcelColorChoices = new List<System.Drawing.Color>() { System.Drawing.Color.FromArgb(102, 0, 204), System.Drawing.Color.FromArgb(229, 87, 29), System.Drawing.Color.FromArgb(53, 58, 144), System.Drawing.Color.FromArgb(51, 102, 0), System.Drawing.Color.FromArgb(204, 0, 0), System.Drawing.Color.FromArgb(0, 177, 174), System.Drawing.Color.FromArgb(241, 137, 175), System.Drawing.Color.FromArgb(95, 189, 71), System.Drawing.Color.FromArgb(226, 0, 127), System.Drawing.Color.FromArgb(238, 156, 0) };
        /// <summary>
        /// The same ten colors as CSS rgba strings, after an empty entry at index 0. The stylesheet
        /// in HTMLLead uses these values for its ten cluster classes.
        /// </summary>
        private List<string> ColorChoices = new List<string>() { "", "rgba(102, 0, 204, 1)", "rgba(229, 87, 29, 1)", "rgba(53, 58, 144, 1)", "rgba(051, 102, 000, 1)", "rgba(204, 0, 0, 1)", "rgba(0, 177, 174, 1)", "rgba(241, 137, 175, 1)", "rgba(95, 189, 71, 1)", "rgba(226, 0, 127, 1)", "rgba(238, 156, 0, 1)" };

        /// <summary>
        /// Head of the HTML page, ending with the head element still open. WriteData replaces each
        /// %placeholder% with a run setting, and the resulting meta tags are what FromFolder parses
        /// back. The stylesheet defines the gf-relation-*-cluster-1 to -10 classes that WriteData
        /// picks with (cluster − 1) % 10 + 1. The script block that WriteData writes after this
        /// text closes the head.
        /// </summary>
        private string HTMLLead = @"<!doctype html>
<html>
    <head>
        <meta charset='utf-8'>
        <meta name='Name' content='%name%' >
        <meta name='KitID' content='%kitid%' >
        <meta name='HightlightMidline' content='%midline%' >
        <meta name='SortBy' content='%sortby%' >
        <meta name='Threshold' content='%threshold%' >
        <meta name='ClusterSort' content='%clustersort%' >
        <meta name='TagWeight' content='%tagweight%' >
        <meta name='IncludeOrphans' content='%includeorphans%' >
        <meta name='minCm' content='%mincm%' >
        <meta name='maxCm' content='%maxcm%' >
        <meta name='IncludeTags' content='%includetags%' >
        <meta name='ExcludeTags' content='%excludetags%' >
        <meta name='Surname' content='%surname%' >
        <meta name='ParentSide' content='%parentside%' >
        <meta name='MinIcwCm' content='%minicwcm%' >
        <meta name='ExcludedMatches' content='%excludedmatches%' >
        <title>Collins Leeds Chart</title>
<script src=""https://code.jquery.com/jquery-3.3.1.min.js"" crossorigin=""anonymous""></script>
<script src=""https://cdnjs.cloudflare.com/ajax/libs/lodash.js/4.17.11/lodash.min.js"" integrity=""sha256-7/yoZS3548fXSRXqc/xYzjsmuW3sFKzuvOCHd06Pmps="" crossorigin=""anonymous""></script>
<script src=""https://elvono/scripts/CLM/PaiThai_1_0.js""></script>
<script src=""https://elvono/scripts/CLM/main_1_0.js""></script>
<link rel=""stylesheet"" href=""https://cdnjs.cloudflare.com/ajax/libs/pure/1.0.0/tables.css"" integrity=""sha256-4Q3WZbuicGPq4HThPXJpc79rd+vOhW6AE/OPIt4QU+A="" crossorigin=""anonymous"" />
<link rel=""stylesheet"" href=""https://use.fontawesome.com/releases/v5.6.3/css/all.css"" integrity=""sha384-UHRtZLI+pbxtHCWp1t77Bi1L4ZtiqrqD80Kn4Z8NTSRyMA2Fd33n5dQ8lWUE00s/"" crossorigin=""anonymous"">
<style Type=""text/css"">
.pop-up-form {
    /* This way it could be display flex or grid or whatever also. */
    display: none;
    /* Probably need media queries here */
    width: 300px;
    max-width: 100%;
    height: 440px;
    max-height: 100%;
    position: fixed;
    z-index: 100;
    left: 50%;
    top: 50%;
    /* Use this for centering if unknown width/height */
    transform: translate(-50%, -50%);
    /* If known, negative margins are probably better (less chance of blurry text). */
    /* margin: -200px 0 0 -200px; */
    background: white;
    box-shadow: 0 0 60px 10px rgba(0, 0, 0, 0.9);
    z-index: 100000;
}


/* Add styles to the form container */

.form-container {
    max-width: 300px;
    padding: 10px;
    background-color: white;
}


    /* Full-width input fields */

    .form-container input[type=text],
    .form-container input[type=password],
    .form-container select {
        width: calc(100% - 30px);
        padding: 15px;
        margin: 5px 0 22px 0;
        border: none;
        background: #f1f1f1;
    }

    .form-container select {
        width: 100%;
    }


    /* When the inputs get focus, do something */

    .form-container input[type=text]:focus,
    .form-container input[type=password]:focus .form-container select:focus {
        background-color: #ddd;
        outline: none;
    }


    /* Set a style for the submit/login button */

    .form-container .btn {
        background-color: #4CAF50;
        color: white;
        padding: 16px 20px;
        border: none;
        cursor: pointer;
        width: 100%;
        margin-bottom: 10px;
        opacity: 0.8;
    }


    /* Add a red background color to the cancel button */

    .form-container .cancel {
        background-color: red;
    }


    /* Add some hover effects to buttons */

    .form-container .btn:hover,
    .open-button:hover {
        opacity: 1;
    }

.gf-tag-container {
    display: inline-block;
    width: 25px;
}

    .gf-tag-container img {
        height: 22px;
        margin-bottom: -4px;
    }

    .gf-tag-container.no-style {
        width: fit-content !important;
        margin-left: 7px;
    }

.gf-shape-circle {
    height: 19px;
    width: 19px;
    border-radius: 50%;
    display: inline-block;
    border: 1px solid rgba(0, 0, 0, .25);
    margin-left: 5px;
    margin-bottom: -3px;
}

.gf-shape-heart {
    position: relative;
    width: 25px;
    height: 22px;
    margin: 0px 3px;
}

    .gf-shape-heart:before,
    .gf-shape-heart:after {
        position: absolute;
        content: "";
        left: 12px;
        top: 0;
        width: 12px;
        height: 20px;
        border-radius: 12px 12px 0 0;
        transform: rotate(-45deg);
        transform-origin: 0 100%;
    }

    .gf-shape-heart:after {
        left: 0;
        transform: rotate(45deg);
        transform-origin: 100% 100%;
    }

.gf-color-red,
.gf-color-red.gf-shape-heart:before,
.gf-color-red.gf-shape-heart:after {
    background-color: #fea3aa;
}

.gf-color-orange,
.gf-color-orange.gf-shape-heart:before,
.gf-color-orange.gf-shape-heart:after {
    background-color: #f8b88b;
}

.gf-color-yellow,
.gf-color-yellow.gf-shape-heart:before,
.gf-color-yellow.gf-shape-heart:after {
    background-color: #faf884;
}

.gf-color-green,
.gf-color-green.gf-shape-heart:before,
.gf-color-green.gf-shape-heart:after {
    background-color: #baed91;
}

.gf-color-blue,
.gf-color-blue.gf-shape-heart:before,
.gf-color-blue.gf-shape-heart:after {
    background-color: #b2cefe;
}

.gf-color-purple,
.gf-color-purple.gf-shape-heart:before,
.gf-color-purple.gf-shape-heart:after {
    background-color: #f2a2e8;
}

body {
    padding: 0px 10px 10px 10px;
    font-family: 'Helvetica', 'Arial', sans-serif;
}

    body a {
        font-family: 'Helvetica', 'Arial', sans-serif;
        color: black;
        text-decoration: none;
    }

.gf-table {
    margin: 10px 0px 0px 10px;
    font-family: 'Helvetica', 'Arial', sans-serif;
    white-space: nowrap;
}

.gf-row div {
    text-align: right;
}

.gf-header,
.gf-row {
    font-size: 0;
}

.gf-header {
    height: 175px;
}

    .gf-header div {
        transform: rotate(180deg);
        width: 20px;
        overflow: hidden;
        height: 170px !important;
        writing-mode: vertical-lr;
        text-orientation: mixed;
        padding-top: 5px !important;
    }

    .gf-header div,
    .gf-row div {
        display: inline-block;
        border: 1px solid rgba(211,211,211,.5);
        padding: 0px;
        font-size: 16px;
        height: 20px;
        vertical-align: top;
        border-collapse: collapse;
    }

.gf-row-name {
    vertical-align: top;
    width: 170px !important;
    overflow: hidden;
}

.gf-row-holder {
    width: 268px !important;
}

.gf-row-cm {
    width: 74px !important;
}

.gf-row-tree {
    width: 20px !important;
}

.gf-row div:not(:first-child) {
    width: 20px;
    height: 20px;
}

.gf-relation-inside-cluster-7 {
    background-color: rgba(241, 137, 175, 1);
}

.gf-relation-outside-top-cluster-7 {
    background: linear-gradient(to bottom, rgba(241, 137, 175, 1), 10%,rgba(241, 137, 175, 0));
}

.gf-relation-outside-bottom-cluster-7 {
    background: linear-gradient(to bottom, rgba(241, 137, 175, 0), 90%,rgba(241, 137, 175, 1));
    width: 20px !important;
}

.gf-highlight-cluster-7 {
    background: linear-gradient(to left, rgba(241, 137, 175, 0), 95%,rgba(241, 137, 175, 1));
}

.gf-relation-inside-cluster-9 {
    background-color: rgba(226, 0, 127, 1);
}

.gf-relation-outside-top-cluster-9 {
    background: linear-gradient(to bottom, rgba(226, 0, 127, 1), 10%,rgba(226, 0, 127, 0));
}

.gf-relation-outside-bottom-cluster-9 {
    background: linear-gradient(to bottom, rgba(226, 0, 127, 0), 90%,rgba(226, 0, 127, 1));
    width: 20px !important;
}

.gf-highlight-cluster-9 {
    background: linear-gradient(to left, rgba(226, 0, 127, 0), 95%,rgba(226, 0, 127, 1));
}


.gf-relation-inside-cluster-8 {
    background-color: rgba(95, 189, 71, 1);
}

.gf-relation-outside-top-cluster-8 {
    background: linear-gradient(to bottom, rgba(95, 189, 71, 1), 10%,rgba(95, 189, 71, 0));
}

.gf-relation-outside-bottom-cluster-8 {
    background: linear-gradient(to bottom, rgba(95, 189, 71, 0), 90%,rgba(95, 189, 71, 1));
    width: 20px !important;
}

.gf-highlight-cluster-8 {
    background: linear-gradient(to left, rgba(95, 189, 71, 0), 95%,rgba(95, 189, 71, 1));
}


.gf-relation-inside-cluster-10 {
    background-color: rgba(238, 156, 0, 1);
}

.gf-relation-outside-top-cluster-10 {
    background: linear-gradient(to bottom, rgba(238, 156, 0, 1), 10%,rgba(238, 156, 0, 0));
}

.gf-relation-outside-bottom-cluster-10 {
    background: linear-gradient(to bottom, rgba(238, 156, 0, 0), 90%,rgba(238, 156, 0, 1));
    width: 20px !important;
}

.gf-highlight-cluster-10 {
    background: linear-gradient(to left, rgba(238, 156, 0, 0), 95%,rgba(238, 156, 0, 1));
}


.gf-relation-inside-cluster-5 {
    background-color: rgba(204, 0, 0, 1);
}

.gf-relation-outside-top-cluster-5 {
    background: linear-gradient(to bottom, rgba(204, 0, 0, 1), 10%,rgba(204, 0, 0, 0));
}

.gf-relation-outside-bottom-cluster-5 {
    background: linear-gradient(to bottom, rgba(204, 0, 0, 0), 90%,rgba(204, 0, 0, 1));
    width: 20px !important;
}

.gf-highlight-cluster-5 {
    background: linear-gradient(to left, rgba(204, 0, 0, 0), 95%,rgba(204, 0, 0, 1));
}

.gf-relation-inside-cluster-4 {
    background-color: rgba(051, 102, 000, 1);
}

.gf-relation-outside-top-cluster-4 {
    background: linear-gradient(to bottom, rgba(051, 102, 000, 1), 10%,rgba(051, 102, 000, 0));
}

.gf-relation-outside-bottom-cluster-4 {
    background: linear-gradient(to bottom, rgba(051, 102, 000, 0), 90%,rgba(051, 102, 000, 1));
    width: 20px !important;
}

.gf-highlight-cluster-4 {
    background: linear-gradient(to left, rgba(051, 102, 000, 0), 95%,rgba(051, 102, 000, 1));
}

.gf-relation-inside-cluster-6 {
    background-color: rgba(0, 177, 174, 1);
}

.gf-relation-outside-top-cluster-6 {
    background: linear-gradient(to bottom, rgba(0, 177, 174, 1), 10%,rgba(0, 177, 174, 0));
}

.gf-relation-outside-bottom-cluster-6 {
    background: linear-gradient(to bottom, rgba(0, 177, 174, 0), 90%,rgba(0, 177, 174, 1));
    width: 20px !important;
}

.gf-highlight-cluster-6 {
    background: linear-gradient(to left, rgba(0, 177, 174, 0), 95%,rgba(0, 177, 174, 1));
}

.gf-relation-inside-cluster-2 {
    background-color: rgba(229, 87, 29, 1);
}

.gf-relation-outside-top-cluster-2 {
    background: linear-gradient(to bottom, rgba(229, 87, 29, 1), 10%,rgba(229, 87, 29, 0));
}

.gf-relation-outside-bottom-cluster-2 {
    background: linear-gradient(to bottom, rgba(229, 87, 29, 0), 90%,rgba(229, 87, 29, 1));
    width: 20px !important;
}

.gf-highlight-cluster-2 {
    background: linear-gradient(to left, rgba(229, 87, 29, 0), 95%,rgba(229, 87, 29, 1));
}

.gf-relation-inside-cluster-3 {
    background-color: rgba(53, 58, 144, 1);
}

.gf-relation-outside-top-cluster-3 {
    background: linear-gradient(to bottom, rgba(53, 58, 144, 1), 10%,rgba(53, 58, 144, 0));
}

.gf-relation-outside-bottom-cluster-3 {
    background: linear-gradient(to bottom, rgba(53, 58, 144, 0), 90%,rgba(53, 58, 144, 1));
    width: 20px !important;
}

.gf-highlight-cluster-3 {
    background: linear-gradient(to left, rgba(53, 58, 144, 0), 95%,rgba(53, 58, 144, 1));
}

.gf-relation-inside-cluster-1 {
    background-color: rgba(102, 0, 204, 1);
}

.gf-relation-outside-top-cluster-1 {
    background: linear-gradient(to bottom, rgba(102, 0, 204, 1), 10%,rgba(102, 0, 204, 0));
}

.gf-relation-outside-bottom-cluster-1 {
    background: linear-gradient(to bottom, rgba(102, 0, 204, 0), 90%,rgba(102, 0, 204, 1));
    width: 20px !important;
}

.gf-highlight-cluster-1 {
    background: linear-gradient(to left, rgba(102, 0, 204, 0), 95%,rgba(102, 0, 204, 1));
}

.gf-relation-outside {
    background-color: #E8E8E8;
}

.menu {
    z-index: 100000;
    width: 200px;
    box-shadow: 0 4px 5px 3px rgba(0, 0, 0, 0.2);
    background: white;
    position: absolute;
    display: none;
}

.menu-options {
    list-style: none;
    padding: 0;
    margin: 0;
}

.menu-option {
    font-weight: 500;
    font-size: 14px;
    padding: 10px 20px 10px 20px;
    cursor: pointer;
}

    .menu-option:hover {
        background: rgba(0, 0, 0, 0.2);
    }

@import 'https://fonts.googleapis.com/css?family=Prompt:400,700';

.modal {
    /* This way it could be display flex or grid or whatever also. */
    display: block;
    /* Probably need media queries here */
    width: 90%;
    max-width: 100%;
    height: 600px;
    max-height: 100%;
    position: fixed;
    z-index: 100;
    left: 50%;
    top: 50%;
    /* Use this for centering if unknown width/height */
    transform: translate(-50%, -50%);
    /* If known, negative margins are probably better (less chance of blurry text). */
    /* margin: -200px 0 0 -200px; */
    background: white;
    box-shadow: 0 0 60px 10px rgba(0, 0, 0, 0.9);
}

.closed {
    display: none;
}

.modal-overlay {
    position: fixed;
    top: 0;
    left: 0;
    width: 100%;
    height: 100%;
    z-index: 50;
    background: rgba(0, 0, 0, 0.6);
}

.modal-guts {
    position: absolute;
    top: 0;
    left: 0;
    width: calc(100% - 40px);
    height: calc(100% - 40px);
    overflow: auto;
    padding: 20px 20px 20px 20px;
}

.modal .close-button {
    position: absolute;
    /* don't need to go crazy with z-index here, just sits over .modal-guts */
    z-index: 1;
    top: 10px;
    /* needs to look OK with or without scrollbar */
    right: 20px;
    border: 0;
    padding: 5px 10px;
    font-size: 1.3rem;
}

.open-button {
    border: 0;
    position: absolute;
    top: 50%;
    left: 50%;
    transform: translate(-50%, -50%);
    background: lightgreen;
    color: white;
    padding: 10px 20px;
    border-radius: 10px;
    font-size: 21px;
}

.modal-guts table {
    width: 100%;
}

.gf-self {
    background-color: #000000;
    color:#ffffff;
}

.gf-superborder-top {
    border-top: solid 1px #C0C0C0 !important;
    z-index: 5;
}

.gf-superborder-bottom {
    border-bottom: solid 1px #C0C0C0 !important;
    z-index: 5;
}

.gf-superborder-left {
    border-left: solid 1px #C0C0C0 !important;
    z-index: 5;
}

.gf-superborder-right {
    border-right: solid 1px #C0C0C0 !important;
    z-index: 5;
}

.gf-border-top {
    border-top: solid 1px #000000 !important;
    z-index: 10;
}

.gf-border-bottom {
    border-bottom: solid 1px #000000 !important;
    z-index: 10;
}

.gf-border-left {
    border-left: solid 1px #000000 !important;
    z-index: 10;
}

.gf-border-right {
    border-right: solid 1px #000000 !important;
    z-index: 10;
}

.gf-tree-private {
    text-decoration: line-through;
    text-decoration-color: red;
}
</style>
<style>
	.chromo-modal-guts {
		position: absolute;
		top: 0;
		left: 0;
		width: calc(100% - 40px);
		height: calc(100% - 40px);
		overflow: auto;
		padding: 20px 20px 20px 20px;
	}

    .chromosome-group {
        vertical-align: top;
        margin-top: 10px;
    }

    .chromosome-inner {
        /*display: inline-flex;*/
        height: 10px;
        margin-top: 1px;
        background-color: #e2e7f8;
        position:relative;
    }

    .chromosome-group .number {
        float: left;
        /*display: inline-flex;*/
        height: 20px;
        width: 25px;
        margin: 5px 0px 5px 0px;
        padding-left: 5px;
        font-family: Gotham, 'Helvetica Neue', Helvetica, Arial, 'sans-serif';
        line-height: 10px;
        text-align: center;
        vertical-align: super;
    }

    .chromosome-group .chromosome {
        float: left;
        width: calc(100% - 25px);
        height: 10px;
        line-height: 10px;
        background: #eee;
        background-image: background: -webkit-linear-gradient(bottom, rgba(255,255,255,1) 0%, rgba(246,246,246,1) 3%, rgba(237,237,237,1) 100%);
        background-image: background: -o-linear-gradient(bottom, rgba(255,255,255,1) 0%, rgba(246,246,246,1) 3%, rgba(237,237,237,1) 100%);
        background-image: background: linear-gradient(to top, rgba(255,255,255,1) 0%, rgba(246,246,246,1) 3%, rgba(237,237,237,1) 100%);
    }

	.chromosome-group .chromosome .gene {
		height: 10px;
		/*background: #FFA500;*/
		position: absolute;
		left: 0;
	}
	.soft-border {
		float: left;
		width: 33%;
		vertical-align: top;
		overflow: hidden;
		height: 1em;
	}
</style>
";

        /// <summary>
        /// Starts with empty ICW, match and cluster collections. Ancestors, Chromos, TagICWs,
        /// TagGroups and TagInfo stay null until a Read method, the caller or FindClusters sets
        /// them.
        /// </summary>
        public ClusterTool()
        {
            ICWs = new List<CL_ICW>();
            Matches = new Dictionary<string, CL_Match>();
            Clusters = new List<List<string>>();
        }

        /// <summary>
        /// Builds the key that groups ancestors by name. Apostrophes are removed from the surname
        /// and dots from the given name, both are uppercased, and they are joined with a bar. For
        /// example O'Neil and J. R. give ONEIL|J R. A null part adds nothing, so a null given name
        /// gives ONEIL|.
        /// </summary>
        private string AncestorNameKey(CL_Ancestor cls)
        {
            return cls.Surname?.Replace("'", "").ToUpper() + "|" + cls.Given?.Replace(".", "").ToUpper();
        }

        /// <summary>
        /// Fraction of the other candidates a match must share ICWs with to stay in a cluster:
        /// 0.33, 0.50 or 0.65. Any value other than Lenient or Standard gets 0.65. The same
        /// fraction decides, in FindClusters, when a singleton joins a cluster.
        /// </summary>
        double ThresholdWeight(InclusionThreshold Threshold)
        {

            switch (Threshold) {
                case InclusionThreshold.Lenient:
                    return 0.33;
                case InclusionThreshold.Standard:
                    return 0.50;
                case InclusionThreshold.Stringent:
                default:
                    return 0.65;
            }

        }

        /// <summary>
        /// Time of the last progress event sent. UpdateStatus compares UtcNow against it to
        /// throttle updates.
        /// </summary>
        DateTime _lastStatusUpdate = DateTime.MinValue;
        Stopwatch _sectionTimer = new Stopwatch();
        /// <summary>
        /// Sends a progress event at most every 250 ms unless force is true, so tight loops can
        /// call it on every pass. Skipped calls are lost, which is why the final status in
        /// WriteData is forced. With no subscriber nothing happens and the timestamp does not move.
        /// </summary>
        void UpdateStatus(int processed, int total, string message, bool force = false)
        {
            if (ProgressChanged != null) {
                DateTime now = DateTime.UtcNow;
                if (!force && (now - _lastStatusUpdate).TotalMilliseconds < 250)
                    return;
                _lastStatusUpdate = now;
                ProgressChanged(this, new ProgressEventArgs { Processed = processed, Total = total, Substatus = message });
            }
        }

        /// <summary>
        /// Stops the section stopwatch and starts it again from zero, so each section is measured
        /// from the previous call.
        /// </summary>
        void LogTiming(string section)
        {
            _sectionTimer.Stop();
            _sectionTimer.Restart();
        }

        /// <summary>
        /// Replaces Matches with the rows of a match CSV and returns an empty string on success, or
        /// a message for the first problem. The header row maps column names to positions, compared
        /// case-sensitively, and each company value has its own required columns. Only rows whose
        /// shared cM lies between Options.mincM and Options.maxcM inclusive are kept, so Options
        /// must be set first. An unknown company passes the column check and adds no rows.
        /// </summary>
        public string ReadMatches(string filename, string company = "Ancestry")
        {
            Matches = new Dictionary<string, CL_Match>();
            var config = new CsvConfiguration(CultureInfo.InvariantCulture);
            try {
                using (var reader = new StreamReader(filename))
                using (var csv = new CsvParser(reader, config)) {
                    string[] record = null;
                    // The first record is the header. If two header names are identical,
                    // columns.Add throws and the outer catch turns that into an error message.
                    csv.Read();
                    record = csv.Record;
                    Dictionary<string, int> columns = new Dictionary<string, int>();
                    for (int i = 0; i < record.Length; i++) {
                        columns.Add(record[i],i);
                    }
                    // Returns at the first missing column. The default company needs all seven
                    // columns; the other company values need only the cM, ID and name columns.
                    switch (company) {
                        case "Ancestry":
                            if (!columns.ContainsKey("sharedCM"))
                                return "Can not find required Match column: sharedCM.";
                            if (!columns.ContainsKey("matchid"))
                                return "Can not find required Match column: matchid.";
                            if (!columns.ContainsKey("name"))
                                return "Can not find required Match column: name.";
                            if (!columns.ContainsKey("treeurl"))
                                return "Can not find required Match column: treeurl.";
                            if (!columns.ContainsKey("private"))
                                return "Can not find required Match column: private.";
                            if (!columns.ContainsKey("matchurl"))
                                return "Can not find required Match column: matchurl.";
                            if (!columns.ContainsKey("admin"))
                                return "Can not find required Match column: admin.";
                            break;
                        case "FTDNA":
                            if (!columns.ContainsKey("Shared_cM"))
                                return "Can not find required Match column: Shared_cM.";
                            if (!columns.ContainsKey("ResultID2"))
                                return "Can not find required Match column: ResultID2.";
                            if (!columns.ContainsKey("Name"))
                                return "Can not find required Match column: Name.";
                            break;
                        case "GEDmatch":
                        case "Genesis":
                            if (!columns.ContainsKey("Shared_cM"))
                                return "Can not find required Match column: Shared_cM.";
                            if (!columns.ContainsKey("ResultID2"))
                                return "Can not find required Match column: ResultID2.";
                            if (!columns.ContainsKey("Name"))
                                return "Can not find required Match column: Name.";
                            break;
                    }
                    // Moves from the header to the first data row. The loop below ends when Record
                    // comes back null after the last row.
                    if (record != null) {
                        csv.Read();
                        record = csv.Record;
                    }
                    int rowsProcessed = 0;
                    int parseErrorCount = 0;
                    string firstParseError = string.Empty;
                    while (record != null) {
                        // Each row is parsed on its own. A bad number, a missing cell or a
                        // repeated match ID (Dictionary.Add throws on duplicates) is counted and
                        // the row is skipped without stopping the read.
                        rowsProcessed++;
                        try {
                            decimal sharedcM = 0;
                            switch (company) {
                                case "Ancestry":
                                    // cM values are parsed with the invariant culture, so 12.5
                                    // reads as twelve and a half on any machine.
                                    sharedcM = decimal.Parse(record[columns["sharedCM"]], CultureInfo.InvariantCulture);
                                    // The range is inclusive at both ends: with 20 to 400 cM, a 20
                                    // cM match is kept and a 19.9 cM match is not.
                                    if (sharedcM >= Options.mincM && sharedcM <= Options.maxcM)
                                        Matches.Add(record[columns["matchid"]], new CL_Match()
                                        {
                                            MatchID = record[columns["matchid"]],
                                            SharedCM = sharedcM,
                                            Name = record[columns["name"]],
                                            TreeURL = record[columns["treeurl"]],
                                            TreePrivate = record[columns["private"]],
                                            MatchURL = record[columns["matchurl"]],
                                            Admin = record[columns["admin"]]
                                        });
                                    break;
                                case "FTDNA":
                                    sharedcM = decimal.Parse(record[columns["Shared_cM"]], CultureInfo.InvariantCulture);
                                    if (sharedcM >= Options.mincM && sharedcM <= Options.maxcM)
                                        Matches.Add(record[columns["ResultID2"]], new CL_Match()
                                        {
                                            MatchID = record[columns["ResultID2"]],
                                            SharedCM = sharedcM,
                                            Name = record[columns["Name"]]
                                        });
                                    break;
                                case "GEDmatch":
                                case "Genesis":
                                    sharedcM = decimal.Parse(record[columns["Shared_cM"]], CultureInfo.InvariantCulture);
                                    if (sharedcM >= Options.mincM && sharedcM <= Options.maxcM)
                                        Matches.Add(record[columns["ResultID2"]], new CL_Match()
                                        {
                                            MatchID = record[columns["ResultID2"]],
                                            SharedCM = sharedcM,
                                            Name = record[columns["Name"]]
                                        });
                                    break;
                            }
                        } catch (Exception e) {
                            parseErrorCount++;
                            if (string.IsNullOrEmpty(firstParseError))
                                firstParseError = e.Message;
                        }
                        csv.Read();
                        record = csv.Record;
                    }
                    // Row errors are reported only when not a single match was kept. If some rows
                    // loaded, the failed ones are dropped without a message.
                    if (Matches.Count == 0 && rowsProcessed > 0 && parseErrorCount > 0)
                        return $"Match file read {rowsProcessed} rows but {parseErrorCount} had parse errors. First error: {firstParseError}";
                }
            } catch (FileNotFoundException) {
                // FileNotFoundException is caught before IOException because it derives from it;
                // in the other order the general message would always win.
                return $"Match file not found: {filename}";
            } catch (IOException) {
                return "Unable to open Match file. Is it open in another program?";
            } catch (UnauthorizedAccessException) {
                return $"Access denied reading Match file: {filename}";
            } catch (Exception e) {
                return $"Error reading Match file: {e.Message}";
            }
            return string.Empty;
        }

        /// <summary>
        /// Replaces ICWs with the pairs from an ICW CSV and returns an empty string or an error
        /// message, like ReadMatches. Matches must already be loaded: a pair is kept only when both
        /// IDs are keys of Matches and both matches lie inside the cM range. Duplicate rows are
        /// kept here and removed later in PareMatches.
        /// </summary>
        public string ReadICWs(string filename, string company = "Ancestry")
        {
            var config = new CsvConfiguration(CultureInfo.InvariantCulture);
            ICWs = new List<CL_ICW>();
            try {
                using (var reader = new StreamReader(filename))
                using (var csv = new CsvParser(reader, config)) {
                    string[] record = null;
                    csv.Read();
                    record = csv.Record;
                    Dictionary<string, int> columns = new Dictionary<string, int>();
                    for (int i = 0; i < record.Length; i++) {
                        columns.Add(record[i], i);
                    }
                    // Required columns per company. An unknown company skips these checks and then
                    // throws No company. on the first data row, if there is one. The method then
                    // returns Error reading ICW file: No company.
                    switch (company) {
                        case "Ancestry":
                            if (!columns.ContainsKey("icwid"))
                                return "Can not find required ICW column: icwid.";
                            if (!columns.ContainsKey("matchid"))
                                return "Can not find required ICW column: matchid.";
                            break;
                        case "FTDNA":
                            if (!columns.ContainsKey("Profile_KitID"))
                                return "Can not find required ICW column: Profile_KitID.";
                            if (!columns.ContainsKey("Match_KitID"))
                                return "Can not find required ICW column: Match_KitID.";
                            break;
                        case "GEDmatch":
                        case "Genesis":
                            if (!columns.ContainsKey("Profile_KitID"))
                                return "Can not find required ICW column: Profile_KitID.";
                            if (!columns.ContainsKey("Match_KitID"))
                                return "Can not find required ICW column: Match_KitID.";
                            break;
                    }
                    if (record != null) {
                        csv.Read();
                        record = csv.Record;
                    }
                    while (record != null) {

                        string ID1=string.Empty, ID2 = string.Empty;
                        switch (company) {
                            case "Ancestry":
                                // For the default company the matchid column becomes MatchID and
                                // icwid becomes ICWID; the other companies use Profile_KitID and
                                // Match_KitID in the same roles. _icwByIcwId is later keyed by
                                // ICWID, so this direction decides which side a match's ICW set is
                                // read from.
                                ID1 = record[columns["matchid"]];
                                ID2 = record[columns["icwid"]];
                                break;
                            case "FTDNA":
                                ID1 = record[columns["Profile_KitID"]];
                                ID2 = record[columns["Match_KitID"]];
                                break;
                            case "GEDmatch":
                            case "Genesis":
                                ID1 = record[columns["Profile_KitID"]];
                                ID2 = record[columns["Match_KitID"]];
                                break;
                            default:
                                throw new Exception("No company.");
                        }
                        // Both ends must be loaded matches. ReadMatches already limited Matches to
                        // the cM range, so the range test repeats that check against the current
                        // Options.
                        if (Matches.ContainsKey(ID1) && Matches.ContainsKey(ID2)) {
                            CL_Match m1 = Matches[ID1];
                            CL_Match m2 = Matches[ID2];
                            if (m1!=null && (m1.SharedCM >= Options.mincM  && m1.SharedCM <= Options.maxcM) &&
                                m2!=null && (m2.SharedCM >= Options.mincM  && m2.SharedCM <= Options.maxcM)) {
                                ICWs.Add(new CL_ICW()
                                {
                                    MatchID = ID1,
                                    ICWID = ID2
                                });
                            }
                        }
                        csv.Read();
                        record = csv.Record;
                    }
                }
            } catch (FileNotFoundException) {
                return $"ICW file not found: {filename}";
            } catch (IOException) {
                return "Unable to open ICW file. Is it open in another program?";
            } catch (UnauthorizedAccessException) {
                return $"Access denied reading ICW file: {filename}";
            } catch (Exception e) {
                return $"Error reading ICW file: {e.Message}";
            }
            return string.Empty;
        }
        /// <summary>
        /// Replaces Ancestors with tree rows for loaded matches. Only the default company yields
        /// rows; for the others every matchid resolves to empty and nothing is added. Optional
        /// columns missing from the header become empty strings, and relid is stored only when it
        /// parses as an integer. A failing row is skipped, while a failure opening or reading the
        /// file returns one general message.
        /// </summary>
        public string ReadTree(string filename, string company = "Ancestry")
        {
            if (Ancestors == null)
                Ancestors = new List<CL_Ancestor>();
            else
                Ancestors.Clear();
            var config = new CsvConfiguration(CultureInfo.InvariantCulture);
            try {
                using (var reader = new StreamReader(filename))
                using (var csv = new CsvParser(reader, config)) {
                    string[] record = null;
                    csv.Read();
                    record = csv.Record;
                    Dictionary<string, int> columns = new Dictionary<string, int>();
                    for (int i = 0; i < record.Length; i++) {
                        columns.Add(record[i], i);
                    }
                    switch (company) {
                        case "Ancestry":
                            if (!columns.ContainsKey("matchid"))
                                return "Can not find required Tree column: matchid.";
                            if (!columns.ContainsKey("surname"))
                                return "Can not find required Tree column: surname.";
                            if (!columns.ContainsKey("given"))
                                return "Can not find required Tree column: given.";
                            break;
                        case "FTDNA":
                            if (!columns.ContainsKey("matchid"))
                                return "Can not find required Tree column: matchid.";
                            break;
                        case "GEDmatch":
                        case "Genesis":
                            if (!columns.ContainsKey("matchid"))
                                return "Can not find required Tree column: matchid.";
                            break;
                    }
                    if (record != null) {
                        csv.Read();
                        record = csv.Record;
                    }
                    while (record != null) {
                        try {
                            // Only Ancestry tree rows are read
                            string matchid = company switch {
                                "Ancestry" => columns.ContainsKey("matchid") ? record[columns["matchid"]] : string.Empty,
                                _ => string.Empty
                            };
                            // Rows for matches that are not loaded are skipped, so the tree must
                            // be read after ReadMatches and after any change to the cM range.
                            if (!string.IsNullOrEmpty(matchid) && Matches.ContainsKey(matchid)) {
                                CL_Ancestor ancestor = new CL_Ancestor() {
                                    MatchID = matchid,
                                    Surname = columns.ContainsKey("surname") ? record[columns["surname"]] : string.Empty,
                                    Given = columns.ContainsKey("given") ? record[columns["given"]] : string.Empty,
                                    BirthDate = columns.ContainsKey("birthdate") ? record[columns["birthdate"]] : string.Empty,
                                    DeathDate = columns.ContainsKey("deathdate") ? record[columns["deathdate"]] : string.Empty,
                                    BirthPlace = columns.ContainsKey("birthplace") ? record[columns["birthplace"]] : string.Empty,
                                    DeathPlace = columns.ContainsKey("deathplace") ? record[columns["deathplace"]] : string.Empty,
                                    PersonId = columns.ContainsKey("personid") ? record[columns["personid"]] : string.Empty,
                                    FatherId = columns.ContainsKey("fatherid") ? record[columns["fatherid"]] : string.Empty,
                                    MotherId = columns.ContainsKey("motherid") ? record[columns["motherid"]] : string.Empty,
                                };
                                // relid is optional; an empty or non-numeric value leaves RelId
                                // unchanged.
                                if (columns.ContainsKey("relid") && int.TryParse(record[columns["relid"]], out int relId))
                                    ancestor.RelId = relId;
                                Ancestors.Add(ancestor);
                            }
                        } catch (Exception) {
                            //Cannot read column, don't care, file lower in priority than Matches and ICWs
                        }
                        csv.Read();
                        record = csv.Record;
                    }
                }
            } catch (Exception) {
                return "Unable to open Tree file. Is it open in another program?";
            }
            return string.Empty;
        }



        /// <summary>
        /// Largest shared cM in a cluster, used to order clusters in the cM sort modes. An ID that
        /// is no longer in Matches counts as 0.
        /// </summary>
        private decimal MaxcM(List<string> cluster)
        {
            return cluster.Max(id => Matches.TryGetValue(id, out var m) ? m.SharedCM : 0m);
        }


        /// <summary>
        /// <para>Strips matches without ICWs and applies the include/exclude tag filters.</para>
        /// </summary>
        private void PareMatches()
        {
            //Copy out all ICWIDs;
            HashSet<string> ICWIDs = new HashSet<string>(ICWs.Select(i => i.ICWID));

            // Match isnt in ICW list, remove it.
            HashSet<string> MatchesToRemove = new HashSet<string>(Matches.Where(x => !ICWIDs.Contains(x.Key)).Select(x => x.Key));

            //Remove any Duplicated ICWs
            ICWs = ICWs.GroupBy(p => new { p.ICWID, p.MatchID }).Select(x => x.First()).ToList();

            // Before this point, a match is marked for removal when it never appears as an ICWID,
            // which drops matches with no shared matches at all, and duplicate ICWs are removed.
            // With include tags, every match not carried by at least one included tag is also
            // marked. For example, with include tag A holding k1 and k2, match k3 is removed. An
            // include tag missing from TagKits adds no kits, so if none of them exist every match
            // is removed.
            if (Options.IncludeTags != null && Options.IncludeTags.Count > 0) {
                //We only want matches with the included tag, just remove everyone else

                //We need to mark all matches NOT related to this tag for removal
              
                //Wlk through the tags that should be  included..
                HashSet<string> listByTag = new HashSet<string>();
                foreach (string tag in Options.IncludeTags) {
                    //Do they really have this tag?
                    if (TagKits.ContainsKey(tag)) {
                        //Yes..
                        //Loop through and add this match to the list by tags
                        foreach (string kit in TagKits[tag]) {
                            listByTag.Add(kit);
                        }
                    }
                }

                //Now mark all matches not in our listByTag List for removal
                foreach (string key in Matches.Keys) {
                    if (!MatchesToRemove.Contains(key))
                        if (!listByTag.Contains(key))
                            MatchesToRemove.Add(key);
                } 
                
            }

            //Handle Excludes
            if (Options.ExcludeTags != null && Options.ExcludeTags.Count > 0) {

                //Walk through the tags that should be excluded..
                foreach (string tag in Options.ExcludeTags) {
                    //Do they really have this tag?
                    if (TagKits.ContainsKey(tag)) {
                        //Yes..
                        //Loop through and mark each kit with this tag for removal
                        foreach (string kit in TagKits[tag]) {
                            // Excludes run after includes, so a kit carried by both an included
                            // and an excluded tag is removed.
                            MatchesToRemove.Add(kit);
                        }
                    }
                }
            }

            // Removal waits until all marking is done, because the include step enumerates
            // Matches.Keys and changing the dictionary during that loop would throw. ICWs that
            // point at removed matches stay in the list. Later counts only tally IDs present in
            // the current working sets, so those ICWs have no effect.
            foreach (string matchid in MatchesToRemove) {
                try { Matches.Remove(matchid); } catch { }
            }

            //Cleanup Dates
            if (Ancestors != null) {
                for (int i = 0; i < Ancestors.Count; i++) {
                    // A date whose last four characters form an integer is cut down to that
                    // number, so 12 Mar 1850 becomes 1850. Otherwise the text is only uppercased,
                    // so abt 1850s becomes ABT 1850S. Dates shorter than four characters are left
                    // unchanged.
                    if (Ancestors[i].BirthDate != null && Ancestors[i].BirthDate.Length >= 4) {

                        int year = 0;
                        if (Int32.TryParse(Ancestors[i].BirthDate.Substring(Ancestors[i].BirthDate.Length-4, 4), out year)) {
                            Ancestors[i].BirthDate = year.ToString();
                        }
                        Ancestors[i].BirthDate = Ancestors[i].BirthDate.ToUpper();
                    }
                    if (Ancestors[i].DeathDate != null && Ancestors[i].DeathDate.Length >= 4) {
                        int year = 0;
                        if (Int32.TryParse(Ancestors[i].DeathDate.Substring(Ancestors[i].DeathDate.Length - 4, 4), out year)) {
                            Ancestors[i].DeathDate = year.ToString();
                        }
                        Ancestors[i].DeathDate = Ancestors[i].DeathDate.ToUpper();
                    }
                }
            }

            //Cleanup Chromos
            if (Chromos != null && Chromos.Count > 0) {
                try {
                    // Keeps only segments whose KitID is still a match after the removals above.
                    Chromos = Chromos.Where(x => Matches.ContainsKey(x.KitID)).ToList();
                } catch { }
            }
        }


        /// <summary>
        /// <para>
        /// Finds the cluster that fits the criteria, it usually is just setting up a "jump off" point for finding largest common clusters.
        /// </para>
        /// </summary>
        /// <param name="ClusterList">The clusters that exist so far</param>
        /// <returns>A new list of strings that contains matchids of ICWs and possibly the match itself.</returns>
        List<string> FindHighestClusters(List<List<string>> ClusterList, bool allowPartial = false)
        {
            // Builds the next cluster from the matches not yet in any cluster. Each candidate
            // scores 1 plus its ICWs to the other candidates. The lowest-scoring candidate is then
            // dropped, again and again, while its ICW count is below (candidates − 1) × threshold;
            // each drop lowers its partners' scores and shrinks the pool. The survivors form a
            // group in which each member links to at least that share of the others. Dropped
            // matches are not placed and stay available to later calls.
            HashSet<string> ExistingMatches = new HashSet<string>(ClusterList.SelectMany(c => c));
            List<string> matchesNotInAnyCluster = new List<string>();           // Matches not yet placed in any cluster
            foreach (KeyValuePair<string, CL_Match> pair in Matches) {
                if (!ExistingMatches.Contains(pair.Key)) {
                    matchesNotInAnyCluster.Add(pair.Key);
                }
            }
            // Progress counts the matches already clustered against the total number of matches.
            UpdateStatus((Matches.Count - matchesNotInAnyCluster.Count), Matches.Count, "Clustering matches");

            HashSet<string> localClusterSet = new HashSet<string>(matchesNotInAnyCluster);  // HashSet mirror of matchesNotInAnyCluster for O(1) membership checks
            // Holds the candidates dropped in the loop below. The returned cluster is the
            // candidates left in MatchesICWs, not this set.
            HashSet<string> retCluster = new HashSet<string>();     // Our new cluster we are building that consists of matches with a high ICW
            bool found = true;  // Should we loop through at least 1 more time because we found new additions

            // Maps each candidate to its current score. A candidate leaves this dictionary when it
            // is dropped, so the remaining keys are the cluster.
            Dictionary<string, double> MatchesICWs = new Dictionary<string, double>();
            HashSet<string> TagWeightedIn = new HashSet<string>(); // matches already credited via the initial group preload — skip in the main loop

            //See if we need to handle Matches with Tags that are supposed to get a fake starting ICW weight
            if (Options.TagWeight == TagWeightOption.ClusterFull && TagKits.Count > 0) {
                //Pick the Tag that has more kits attached to it then any other
                var selectedTag = TagKits.OrderByDescending(x => x.Value.Count()).First();

                //Loop through kits in this tag
                //Check to see if this match is in the current analysis and add it if needed.
                foreach (string kit in selectedTag.Value.Where(localClusterSet.Contains)) {
                    // ClusterFull mode seeds the cluster with the still-unclustered kits of the
                    // largest remaining tag. Each gets a score equal to the candidate count, so
                    // they start at the top. Other candidates are then scored only by their ICWs
                    // to these seeded kits, and the tag is removed from TagKits so the next call
                    // starts from a different tag.
                    MatchesICWs.Add(kit, matchesNotInAnyCluster.Count);
                    TagWeightedIn.Add(kit);
                }
                //We can remove that tag now. Since all the kits with that tag will spread out, we can't use it in the future.
                TagKits.Remove(selectedTag.Key);
            }


            // Skip matches already credited by the tag preload above
            foreach (string k in matchesNotInAnyCluster.Where(x => !TagWeightedIn.Contains(x))) {
                if (retCluster.Contains(k))
                    continue;

                // None and SuperCluster score the same way here; SuperCluster differs only later,
                // in FindRelatedClusters.
                switch (Options.TagWeight) {
                    case TagWeightOption.None:
                        //Let's just grab the ICW match cnt and that's it
                        int singleRows = _icwByIcwId.TryGetValue(k, out var singleMatchSet) ? singleMatchSet.Count(mid => localClusterSet.Contains(mid)) : 0;
                        // For example, a kit whose ICW set holds three current candidates scores
                        // 4.
                        MatchesICWs.Add(k, (singleRows) + 1);
                        continue;

                    case TagWeightOption.SuperCluster:
                        int superRows = _icwByIcwId.TryGetValue(k, out var superMatchSet) ? superMatchSet.Count(mid => localClusterSet.Contains(mid)) : 0;
                        MatchesICWs.Add(k, (superRows) + 1);
                        continue;

                    // ClusterWeight adds half the kit's tag pairs to other candidates, rounded
                    // down by integer division. It does this only when the kit has at least one
                    // real ICW to a candidate. For example, three real ICWs and five tag pairs
                    // give 3 + 2 + 1 = 6.
                    case TagWeightOption.ClusterWeight:
                        //Count all ICWs for this kit. And for each tag it has used, count that many times too.
                        int cRows = _icwByIcwId.TryGetValue(k, out var cMatchSet) ? cMatchSet.Count(mid => localClusterSet.Contains(mid)) : 0;
                        int tagCount = 0;
                        if (cMatchSet != null && cMatchSet.Any(z => localClusterSet.Contains(z)) && _tagIcwByIcwId != null && _tagIcwByIcwId.TryGetValue(k, out var cTagSet))
                            tagCount = cTagSet.Count(mid => localClusterSet.Contains(mid)) / 2; // Count of ICWs with tags / 2 = number of tag entries for this match
                        cRows += tagCount;
                        MatchesICWs.Add(k, (cRows) + 1);
                        continue;

                    // If the seeding step found no tagged kits still unclustered, scoring falls
                    // back to counting all ICWs to candidates. Otherwise only ICWs to the seeded
                    // kits count.
                    case TagWeightOption.ClusterFull:
                        HashSet<string> ICWsForMatch;
                        int cnt;
                        if(TagWeightedIn.Count==0) 
                            cnt = _icwByIcwId.TryGetValue(k, out ICWsForMatch) ? ICWsForMatch.Count(mid => localClusterSet.Contains(mid)) : 0;
                        else
                            cnt = _icwByIcwId.TryGetValue(k, out ICWsForMatch) ? ICWsForMatch.Count(mid => localClusterSet.Contains(mid) && TagWeightedIn.Contains(mid)) : 0;
                        MatchesICWs.Add(k, (cnt) + 1);
                        continue;

                }
            }

            // Sorted set: min-heap by (score, matchId) — new minimum found in O(log n)
            var sortedSet = new SortedSet<(double score, string id)>(Comparer<(double score, string id)>.Create((a, b) => {
                // Ties on score are broken by ordinal ID. SortedSet treats a comparison of 0 as
                // the same element, so without this two kits with equal scores would collide and
                // one would be lost.
                int c = a.score.CompareTo(b.score);
                return c != 0 ? c : string.CompareOrdinal(a.id, b.id);
            }));
            foreach (var kv in MatchesICWs)
                sortedSet.Add((kv.Value, kv.Key));

            // Worked example at the Standard 0.5 threshold: A, B and C share ICWs with each other
            // both ways, D shares one only with A, and E shares none. Scores are A 4, B 3, C 3, D
            // 2, E 1. With five candidates the bar is 4 × 0.5 = 2, so E, with 0 ICWs, is dropped.
            // With four the bar is 1.5; D, with 1, is dropped and A falls to 3. With three the bar
            // is 1. The lowest, A by ordinal order, has 2, so the loop stops and returns A, B and
            // C.
            while (found)
            {
                found = false;  //Lets assume we found nothing and only change it if this value is positive

                // Reached when there is no candidate at all, for example when every match is
                // already clustered. FindClusters treats null as the end of clustering.
                if (MatchesICWs.Count == 0)
                    return null;    // We should never be here

                //Get the kit with the least number of ICWs
                string bestKit = sortedSet.Min.id;
                //If we can add more, add them and find more matches inside the ICW group
                if (MatchesICWs[bestKit] - 1 < ((matchesNotInAnyCluster.Count-1)* ThresholdWeight(Options.Threshold))) {
                    // The weakest candidate is dropped when its ICW count (score minus 1) is below
                    // the threshold share of the other candidates. The bar is the same for
                    // everyone, so once the weakest clears it, every candidate does and the loop
                    // ends.
                    found = true;
                    retCluster.Add(bestKit);               // add this match to the cluster
                    // The old entry must be removed while MatchesICWs still holds its score, since
                    // the sorted set is keyed by score and ID.
                    sortedSet.Remove((MatchesICWs[bestKit], bestKit));
                    MatchesICWs.Remove(bestKit);    // Remove it from our list so we don't come back to it.

                    // Each kit in the dropped kit's ICW set loses one point, because one of its
                    // counted partners has left the pool.
                    if (_icwByIcwId.TryGetValue(bestKit, out var processICWs)) {
                        foreach (string k in processICWs) {
                            if (MatchesICWs.TryGetValue(k, out double oldScore)) {
                                double newScore = oldScore - 1;
                                MatchesICWs[k] = newScore; // Adjust weight by 1
                                // An entry's place depends on its score, so it is removed under
                                // the old score and added back under the new one instead of being
                                // changed in place.
                                sortedSet.Remove((oldScore, k));    // Remove the old item
                                sortedSet.Add((newScore, k));       // Add the new, adjusted item. 
                            }
                        }
                    }

                    //Tag ICWs count as half an ICW when tags are weighted into clusters
                   if(TagICWs!=null && Options.TagWeight==TagWeightOption.ClusterWeight) {
                        // In ClusterWeight mode each tag partner of the dropped kit loses half a
                        // point, matching the half weight that tag pairs got in the scoring.
                        if (_tagIcwByIcwId != null && _tagIcwByIcwId.TryGetValue(bestKit, out var tagMatchSet)) {
                            foreach (string k in tagMatchSet) {
                                if (MatchesICWs.TryGetValue(k, out double oldScore)) {
                                    double newScore = oldScore - 0.5;
                                    MatchesICWs[k] = newScore; // Adjust weight by 0.5
                                    sortedSet.Remove((oldScore, k));    // Remove the old item
                                    sortedSet.Add((newScore, k));       // Add the new, adjusted item. 
                                }
                            }
                        }
                    }



                    // Shrinking the pool also lowers the bar on the next pass, since the bar is
                    // computed from the pool size.
                    matchesNotInAnyCluster.Remove(bestKit);
                    localClusterSet.Remove(bestKit);
                    // When only one candidate is left, it is returned alone. FindClusters reads a
                    // one-member cluster as the signal to make every remaining match a singleton.
                    if (matchesNotInAnyCluster.Count == 1) {

                        // remaining match is alone, but might not have a great ICW
                        //return sorted list of matches and be done.
                        return MatchesICWs.OrderByDescending(x => x.Value).ThenByDescending(x => Matches[x.Key].SharedCM).Select(x => x.Key).ToList();

                    }
                }
            }

            //sort list on ICW and then cM and return an ordered by this.
            return MatchesICWs.OrderByDescending(x => x.Value).ThenByDescending(x =>  Matches[x.Key].SharedCM).Select(x => x.Key).ToList();
        }


        /// <summary>
        /// Writes the run to three files in Folder: an .xlsx workbook with Chart, Data and
        /// Ancestors sheets, an HTML page with the same grid, and a _clusters.csv listing. Clusters
        /// are ordered by the ClusterSort option. Every clustered match then gets one grid
        /// position, which is its Chart row, its Chart column and its index in the parallel lists
        /// below. The HTML is streamed as it is built, while the workbook stays in memory until the
        /// save at the end. outfile receives the HTML path.
        /// </summary>
        public void WriteData(string Name, string Folder, out string outfile)
        {
            _sectionTimer.Restart();
            Stopwatch sw = Stopwatch.StartNew();
            ExportDir = Folder;
            // Spaces, slashes and backslashes in Name become underscores, and a local timestamp
            // and the cM range are added. For Name My Kit with 20 to 400 cM, the workbook is
            // clm3d_My_Kit_<timestamp>_20_400.xlsx. The page swaps in .html, and the CSV swaps in
            // _clusters.csv.
            string SaveLocation = Path.Combine(Folder, "clm3d_" + Name.Replace(" ", "_").Replace(@"\", "_").Replace(@"/", "_") + DateTime.Now.ToString("_yyyyMMddhh24mm_") + Options.mincM.ToString() + "_" + Options.maxcM.ToString() + ".xlsx");
            string HTMLOut = SaveLocation.Replace(".xlsx", ".html");
            string CSVOut = SaveLocation.Replace(".xlsx", "_clusters.csv");
            // Turned off when the grid would need more columns than Excel has. The HTML grid is
            // then written to TextWriter.Null, while Excel still draws as much as fits.
            bool drawGrid = true;   // Will the HTML page draw the ICW grid
            int clusterKitCount = 0;    // How many Matches are in our clusters
            int gridCount = 0;          // Rows and columns of the painted grid

            using (StreamWriter outputFileHTML = new StreamWriter(HTMLOut)) {
                foreach (var item in Matches) {
                    // BuildAdminName runs on every match before anything is written, because
                    // AdminName labels the chart, the page, the CSV and the ancestor lists.
                    item.Value.BuildAdminName();
                }

                UpdateStatus(0, Clusters.Count, "Sorting clusters");
                StringBuilder HTMLHeader = new StringBuilder();

                using (ExcelPackage pck = new ExcelPackage()) {
                    // Indexes into the worksheet collection start at 1.
                    pck.Compatibility.IsWorksheets1Based = true;
                    ExcelWorksheet ExcelWB = pck.Workbook.Worksheets.Add("Chart");
                    ExcelWorksheet ExcelDataWB = pck.Workbook.Worksheets.Add("Data");
                    ExcelWorksheet ExcelAncestWB = pck.Workbook.Worksheets.Add("Ancestors");
                    // This is the first row and col to put our spreadsheet matrix in
                    int overrideExcelCur = 2;

                    // These lists run in parallel and are indexed by grid position: entry n is the
                    // match drawn in Chart row n + 2 and column n + 3, along with its cluster
                    // number and its color. The painting loop, the page script, the CSV and the
                    // ancestor lookups all rely on the lists staying in step.
                    List<string> colsToMajorIDs = new List<string>();     // MatchID of each grid column
                    List<int> colsToClusters = new List<int>();           // Cluster number of each grid column
                    // Holds one entry per clustered match, not per cluster. SortByInclusion fills
                    // it only in the two Multi sort modes. In the other modes it stays empty, and
                    // every reader falls back to 0 or an empty cell.
                    List<int> SuperClusterNumbers = new List<int>();      // Supercluster number of each grid column
                    List<System.Drawing.Color> colsToColors = new List<System.Drawing.Color>();
                    System.Drawing.Color outsideColor = System.Drawing.Color.FromArgb(169, 169, 169);
                    // Data sheet row counter. Row 1 holds the headers, so the first match lands on
                    // row 2.
                    int overrideExcelCur2 = 1;  // Current row on the Data sheet
                    int clusterNumber = 0;
                    // Every match given a Data row or grid position is recorded here, so the
                    // dropped-match pass below lists only the rest.
                    HashSet<string> WrittenMatchIDs = new HashSet<string>();
                    int dataRowsDropped = 0;
                    int chartRowsDropped = 0;
                    int ancestorRowsDropped = 0;

                    // This is the final list of clusters we should now sort (for display) them in ICW order
                    List<List<string>> localClusters = new List<List<string>>();

                    // Sort them by Cluster or Cluster size
                    switch (Options.ClusterSort) {
                        // OrderByDescending is stable, so clusters of equal size keep the order in
                        // which FindClusters found them.
                        case ClusterSortOption.BySize:
                            foreach (var x0 in Clusters.OrderByDescending(x => x.Count))
                                localClusters.Add(x0);
                            ExcelDataWB.Cells[1, 2].Value = "Cluster";
                            ExcelDataWB.Cells[1, 3].Value = "Name";
                            ExcelDataWB.Cells[1, 4].Value = "Admin";
                            ExcelDataWB.Cells[1, 5].Value = "cM";
                            ExcelDataWB.Cells[1, 6].Value = "Match URL";
                            ExcelDataWB.Cells[1, 7].Value = "Tree URL";
                            ExcelDataWB.Cells[1, 9].Value = "Notes";
                            break;
                        case ClusterSortOption.BycM:
                            foreach (var x0 in Clusters.OrderByDescending(x => MaxcM(x)))
                                localClusters.Add(x0);
                            ExcelDataWB.Cells[1, 2].Value = "Cluster";
                            ExcelDataWB.Cells[1, 3].Value = "Name";
                            ExcelDataWB.Cells[1, 4].Value = "Admin";
                            ExcelDataWB.Cells[1, 5].Value = "cM";
                            ExcelDataWB.Cells[1, 6].Value = "Match URL";
                            ExcelDataWB.Cells[1, 7].Value = "Tree URL";
                            ExcelDataWB.Cells[1, 9].Value = "Notes";
                            break;
                        // The Multi modes insert a Supercluster column at 3, which shifts the
                        // other Data columns right by one. Orphans are filtered out before
                        // SortByInclusion, so SuperClusterNumbers lines up with the clusters that
                        // will be drawn.
                        case ClusterSortOption.BySizeMulti:
                            ExcelDataWB.Cells[1, 2].Value = "Cluster";
                            //Merge our supercluster columns when ordering closely related clusters together.
                            ExcelDataWB.Cells[1, 3].Value = "Supercluster";
                            ExcelDataWB.Cells[1, 4].Value = "Name";
                            ExcelDataWB.Cells[1, 5].Value = "Admin";
                            ExcelDataWB.Cells[1, 6].Value = "cM";
                            ExcelDataWB.Cells[1, 7].Value = "Match URL";
                            ExcelDataWB.Cells[1, 8].Value = "Tree URL";
                            ExcelDataWB.Cells[1, 10].Value = "Notes";
                            if (Options.IncludeOrphans)
                                localClusters = SortByInclusion(Clusters, ref SuperClusterNumbers);
                            else
                                localClusters = SortByInclusion(Clusters.Where(x => x.Count > 1).ToList(), ref SuperClusterNumbers);
                            break;
                        case ClusterSortOption.BycMMulti:
                            //Merge our supercluster columns when ordering closely related clusters together.
                            ExcelDataWB.Cells[1, 2].Value = "Cluster";
                            ExcelDataWB.Cells[1, 3].Value = "Supercluster";
                            ExcelDataWB.Cells[1, 4].Value = "Name";
                            ExcelDataWB.Cells[1, 5].Value = "Admin";
                            ExcelDataWB.Cells[1, 6].Value = "cM";
                            ExcelDataWB.Cells[1, 7].Value = "Match URL";
                            ExcelDataWB.Cells[1, 8].Value = "Tree URL";
                            ExcelDataWB.Cells[1, 10].Value = "Notes";
                            if (Options.IncludeOrphans)
                                localClusters = SortByInclusion(Clusters, ref SuperClusterNumbers);
                            else
                                localClusters = SortByInclusion(Clusters.Where(x => x.Count > 1).ToList(), ref SuperClusterNumbers);
                            break;
                    }
                    LogTiming("SortByInclusion / cluster ordering");

                    // Unless orphans are wanted, clusters of a single match are left out of the
                    // grid; they show up later as Dropped rows on the Data sheet. In the Multi
                    // modes this filter has already been applied.
                    if (!Options.IncludeOrphans)
                        localClusters = localClusters.Where(x => x.Count > 1).ToList();

                    clusterKitCount = localClusters.Sum(x => x.Count);
                    // The chart sheet needs one column per clustered match plus three; Excel stops at 16,384 columns.
                    drawGrid = clusterKitCount + 3 <= 16384;
                    // Column 1 holds the cluster number and column 2 the name, so the grid starts
                    // at column 3. Excel's 16,384 columns therefore leave room for 16,381 matches.
                    // For example, 20,000 clustered matches turn the HTML grid off and leave 3,619
                    // matches without a column.
                    if (!drawGrid) {
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.CLM3D, $"CLM matrix wider than the {16384}-column limit ({clusterKitCount} clustered matches): drawing the first {16381} columns in Excel, skipping the HTML grid", "WriteData.MatrixTooLarge");
                        ExcelWB.Cells[1, 1].Value = $"This run has {clusterKitCount:N0} matches, more than the {16384:N0} columns a worksheet can hold. Every match still has a row below with its cluster number and name, but only the first {16381:N0} have a column, so clusters past that point are listed rather than drawn. The Data tab and the accompanying _clusters.csv file carry every cluster assignment.";
                    }

                    // Now "draw" the clusters out
                    foreach (var x0 in localClusters) {
                        // clusterNumber counts clusters in display order, so cluster 1 is the
                        // first one drawn, not the first one found.
                        clusterNumber++;
                        UpdateStatus(clusterNumber, Clusters.Count, "Drawing clusters");
                        // (clusterNumber − 1) % 9 cycles through the color list, so cluster 10
                        // reuses the color of cluster 1.
                        System.Drawing.Color thisClusterColor = ExcelColorChoices[(clusterNumber - 1) % 9];
                        // Size guards keep column and row indexes within Excel's limits. Past
                        // those limits, sizing is skipped instead of failing.
                        if (overrideExcelCur+1 <= 16384)
                            ExcelWB.Column(overrideExcelCur + 1).Width = 3;
                        if (overrideExcelCur-1 <= ExcelMaxRows)
                            ExcelWB.Row(overrideExcelCur - 1).Height = 12;

                        //Get our CL_Match structs ready
                        List<CL_Match> CLMs = x0.Select(x => Matches[x]).ToList();

                        // If user has set to cM sort, reverse sort the matches by cM
                        if (Options.SortBy == SortOption.BycM)
                            CLMs = CLMs.OrderByDescending(x => x.SharedCM).ToList();
                        

                        // Each match takes the next Data row and the next grid position.
                        // overrideExcelCur starts at 2, so the first match is Chart row 2 and
                        // column 3, and the diagonal cell of grid position n is row n + 2, column
                        // n + 3.
                        foreach (var x in CLMs) {
                            overrideExcelCur2++;
                            // Past the row limit the row is only counted. The match still joins
                            // WrittenMatchIDs and the grid lists, so it is not listed again as
                            // Dropped.
                            if (overrideExcelCur2 > ExcelMaxRows) {
                                dataRowsDropped++;
                            } else {
                                switch (Options.ClusterSort) {
                                    case ClusterSortOption.BySize:
                                    case ClusterSortOption.BycM:
                                        ExcelDataWB.Cells[overrideExcelCur2, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                        ExcelDataWB.Cells[overrideExcelCur2, 1].Style.Fill.BackgroundColor.SetColor(thisClusterColor);
                                        ExcelDataWB.Cells[overrideExcelCur2, 2].Value = clusterNumber;
                                        ExcelDataWB.Cells[overrideExcelCur2, 3].Value = x.Name;
                                        ExcelDataWB.Cells[overrideExcelCur2, 4].Value = x.Admin;
                                        ExcelDataWB.Cells[overrideExcelCur2, 5].Value = Math.Round(x.SharedCM, 1);
                                        ExcelDataWB.Cells[overrideExcelCur2, 6].Value = x.MatchURL;
                                        ExcelDataWB.Cells[overrideExcelCur2, 7].Value = x.TreeURL;
                                        ExcelDataWB.Cells[overrideExcelCur2, 8].Value = x.TreePrivate == "True" ? "(Private Tree)" : " ";
                                        ExcelDataWB.Cells[overrideExcelCur2, 9].Value = x.Notes;
                                        break;
                                    case ClusterSortOption.BySizeMulti:
                                    case ClusterSortOption.BycMMulti:
                                        ExcelDataWB.Cells[overrideExcelCur2, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                        ExcelDataWB.Cells[overrideExcelCur2, 1].Style.Fill.BackgroundColor.SetColor(thisClusterColor);
                                        ExcelDataWB.Cells[overrideExcelCur2, 2].Value = clusterNumber;
                                        // Data row 2 holds the first match, so row − 2 is the grid
                                        // position and picks that match's supercluster. The guard
                                        // leaves the cell empty if the index falls outside the
                                        // list.
                                        if (overrideExcelCur2-2 >= 0 && overrideExcelCur2-2 < SuperClusterNumbers.Count)
                                            ExcelDataWB.Cells[overrideExcelCur2, 3].Value = SuperClusterNumbers[overrideExcelCur2 - 2];

                                        ExcelDataWB.Cells[overrideExcelCur2, 4].Value = x.Name;
                                        ExcelDataWB.Cells[overrideExcelCur2, 5].Value = x.Admin;
                                        ExcelDataWB.Cells[overrideExcelCur2, 6].Value = Math.Round(x.SharedCM, 1);
                                        ExcelDataWB.Cells[overrideExcelCur2, 7].Value = x.MatchURL;
                                        ExcelDataWB.Cells[overrideExcelCur2, 8].Value = x.TreeURL;
                                        ExcelDataWB.Cells[overrideExcelCur2, 9].Value = x.TreePrivate == "True" ? "(Private Tree)" : " ";
                                        ExcelDataWB.Cells[overrideExcelCur2, 10].Value = x.Notes;
                                        break;
                                }
                            }
                            WrittenMatchIDs.Add(x.MatchID);

                            // Chart sheet: one row and one column per match
                            if (overrideExcelCur <= ExcelMaxRows) {
                                // Column 1 shows the cluster number on the cluster color, and
                                // column 2 the match label with its cM, such as Name(45.2 cM).
                                ExcelWB.Cells[overrideExcelCur, 1].Value = clusterNumber;
                                ExcelWB.Cells[overrideExcelCur, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                ExcelWB.Cells[overrideExcelCur, 1].Style.Fill.BackgroundColor.SetColor(thisClusterColor);
                                ExcelWB.Cells[overrideExcelCur, 2].Value = x.AdminName + "(" + x.SharedCM.ToString("0.0") + " cM)";
                                ExcelWB.Row(overrideExcelCur - 1).Height = 12;
                            } else {
                                chartRowsDropped++;
                            }
                            // The same match labels column grid position + 3 in the header row,
                            // with its text rotated to read vertically.
                            if (overrideExcelCur + 1 <= 16384) {
                                ExcelWB.Column(overrideExcelCur + 1).Width = ExcelWB.Row(overrideExcelCur).Height;
                                ExcelWB.Cells[1, overrideExcelCur + 1].Value = x.AdminName;
                                ExcelWB.Cells[1, overrideExcelCur + 1].Style.TextRotation = 90;
                                ExcelWB.Column(overrideExcelCur + 1).Width = 3;
                            }

                            if (drawGrid)
                                HTMLHeader.Append("<div class='gf-header-node'>").Append(System.Web.HttpUtility.HtmlEncode(x.AdminName)).Append("</div>");
                            colsToColors.Add(thisClusterColor);
                            colsToClusters.Add(clusterNumber);
                            if (clusterNumber > maxCluster)
                                maxCluster = clusterNumber;
                            colsToMajorIDs.Add(x.MatchID);
                            overrideExcelCur++;
                        }

                    }
                    LogTiming("Drawing clusters + Excel rows");

                    //HTML code
                    string HTMLText = HTMLLead.Replace("%name%", Name);
                    // The placeholders become meta tag contents that FromFolder parses back. Tags
                    // and excluded IDs are HTML-encoded and joined with commas. Numeric settings
                    // use the same culture that FromFolder parses them with.
                    HTMLText = HTMLText.Replace("%kitid%", Options.KitID);
                    HTMLText = HTMLText.Replace("%midline%", Options.HightlightMidline.ToString());
                    HTMLText = HTMLText.Replace("%sortby%", Options.SortBy.ToString());
                    HTMLText = HTMLText.Replace("%threshold%", Options.Threshold.ToString());
                    HTMLText = HTMLText.Replace("%clustersort%", Options.ClusterSort.ToString());
                    HTMLText = HTMLText.Replace("%tagweight%", Options.TagWeight.ToString());
                    HTMLText = HTMLText.Replace("%includeorphans%", Options.IncludeOrphans.ToString());
                    HTMLText = HTMLText.Replace("%mincm%", Options.mincM.ToString());
                    HTMLText = HTMLText.Replace("%maxcm%", Options.maxcM.ToString());
                    string includeTags = string.Join(",", Options.IncludeTags.Select(s => System.Web.HttpUtility.HtmlEncode(s)));
                    string excludeTags = string.Join(",", Options.ExcludeTags.Select(s => System.Web.HttpUtility.HtmlEncode(s)));
                    HTMLText = HTMLText.Replace("%includetags%", includeTags);
                    HTMLText = HTMLText.Replace("%excludetags%", excludeTags);
                    HTMLText = HTMLText.Replace("%parentside%", Options.ParentSide.ToString());
                    HTMLText = HTMLText.Replace("%minicwcm%", Options.MinIcwCm.ToString(CultureInfo.InvariantCulture));
                    HTMLText = HTMLText.Replace("%excludedmatches%", string.Join(",", (Options.ExcludedMatchIds ?? new List<string>()).Select(s => System.Web.HttpUtility.HtmlEncode(s))));



                    outputFileHTML.Write(HTMLText);

                    // The kit list is written as a script array in grid order, one object per
                    // column. Each object holds the cluster, the supercluster (0 when there is
                    // none), the name, the links and the cM.
                    StringBuilder JSOut = new StringBuilder();
                    JSOut.Append("<script>").Append(Environment.NewLine).Append("var topKit = '").Append(Options.KitID).Append("';").Append(Environment.NewLine);
                    JSOut.Append("var kitList = [");
                    for (int i = 0; i < colsToMajorIDs.Count; i++) {
                        CL_Match m = Matches[colsToMajorIDs[i]];
                        JSOut.Append("{\"KitID\":\"").Append(m.MatchID).Append("\", \"Cluster\":").Append(colsToClusters[i]).Append(",\"SuperCluster\":").Append(i < SuperClusterNumbers.Count ? SuperClusterNumbers[i] : 0).Append(",\"Name\":\"").Append(System.Web.HttpUtility.HtmlEncode(m.AdminName)).Append("\",\"TreeURL\":\"").Append(System.Web.HttpUtility.HtmlEncode(m.TreeURL)).Append("\",\"MatchURL\":\"").Append(System.Web.HttpUtility.HtmlEncode(m.MatchURL)).Append("\",\"SharedcM\":\"").Append(System.Web.HttpUtility.HtmlEncode(m.SharedCM.ToString("0.0"))).Append("\"}, ");
                    }
                    // Each object ends with a comma and a space. With segment data, those two
                    // characters are trimmed from the kit list here and from chromoData below;
                    // without it, the trim below removes them from the kit list.
                    if (Chromos != null && Chromos.Count > 0) {
                        JSOut.Length -= 2;
                        JSOut.Append("];").Append(Environment.NewLine);
                        JSOut.Append("var chromoData = [");
                        foreach (CMA_Chromo ch in Chromos) {
                            JSOut.Append("{\"KitID\":\"").Append(ch.KitID).Append("\", \"Chromosome\":\"").Append(ch.Chromosome).Append("\", \"cM\":\"").Append(ch.cM).Append("\", \"SNPs\":\"").Append(ch.SNPS).Append("\", \"Start\":\"").Append(ch.Start).Append("\", \"End\":\"").Append(ch.End).Append("\"}, ");
                        }
                    }
                    JSOut.Length -= 2;
                    // This closes the head element that HTMLLead left open.
                    JSOut.Append("];").Append(Environment.NewLine).Append("</script></head>");
                    outputFileHTML.Write(JSOut);

                    outputFileHTML.Write(@"<body><div class=""menu""><ul class=""menu-options""><li id=""TagCluster"" class=""menu-option"">View Cluster</li><li id='ChromoCluster' class='menu-option'>View Chromo Browser</li></ul></div><style></style><div id=""TagAddForm"" class=""pop-up-form""><form class=""form-container""><h2 id=""TagFormTitle"">Login</h2><label for=""tagList""><b>Existing Tag</b></label><select id=""tagList""  name=""tagList"" id=""tagList""></select>");
                    outputFileHTML.Write(@"<div id=""selector-hide-container"">
                    <p class=""fancy"">Fill In Items Below</p>
                    <label for=""tagShapeSelect""><b>Select Shape</b></label>
                    <select id=""gfTagShapeSelect"" name=""tagShapeSelect"">
                        <option value="" "">None</option>
                        <option value=""fas fa-star"">Star</option>
                        <option value=""fas fa-circle"">Circle</option>
                        <option value=""fas fa-heart"">Heart</option>
                        <option value=""fas fa-seedling"">Seedling</option>
                        <option value=""fas fa-leaf"">Leaf</option>
                        <option value=""fas fa-tree"">Tree</option>
                        <option value=""fas fa-file"">File</option>
                        <option value=""fas fa-folder"">Folder</option>
                        <option value=""fas fa-tag"">Tag</option>
                        <option value=""fas fa-pencil-alt"">Pencil</option>
                        <option value=""fas fa-play"">Triangle</option>
                        <option value=""fas fa-square"">Square</option>
                        <option value=""fas fa-cat"">Cat</option>
                        <option value=""fas fa-dog"">Dog</option>
                    </select>
                    <label for=""tagColorSelect""><b>Select Color</b></label>
                    <select id=""gfTagColorSelect"" name=""tagColorSelect"">
                        <option value=""#000000"">Black</option>
                        <option value=""#FF0000"">Red</option>
                        <option value=""#0000FF"">Blue</option>
                        <option value=""#FFFF00"">Yellow</option>
                        <option value=""#6600CC"">Purple</option>
                        <option value=""#009933"">Green</option>
                        <option value=""#FF9900"">Orange</option>
                        <option value=""#FF00FF"">Pink</option>
                    </select>
                    <label id=""tag_label"" for=""tag""><b>Tag Name</b></label>
                    <input id=""tag"" type=""text"" placeholder=""Enter Tag Name"" name=""firstName"" required="""">
                </div>");
                    // The header row begins with a blank cell sized like the tree, cM and name
                    // cells of each grid row, so the rotated name headers line up over their
                    // columns.
                    outputFileHTML.Write(@"<button type=""button"" id=""submitTag"" class=""btn"">Tag</button><button type=""button"" id=""closeTag"" class=""btn cancel"">Close</button></form></div><div style=""float: left; width: 600px;""><h3>The Collins Leeds Method for " + Name + "(" + Options.Company + ")</h3></div><div style=\"float: left;\">" + Options.ToString() + "</div><div style='clear:both'></div><div class='gf-table'><div class='gf-header'><div class='gf-row-holder'>&nbsp;</div>");
                    outputFileHTML.Write(HTMLHeader);
                    outputFileHTML.Write("  </div>");
                    LogTiming("HTML header + script generation");

                    // These are matches that didn't end up in a drawn cluster
                    // Give them a proper place
                    foreach (var x in Matches.Where(x => !WrittenMatchIDs.Contains(x.Key))) {
                        // Matches that reached no drawn cluster, such as excluded orphans, are
                        // added as Dropped rows with no color or cluster number. These rows still
                        // count against the row limit.
                        overrideExcelCur2++;
                        if (overrideExcelCur2 > ExcelMaxRows) {
                            dataRowsDropped++;
                            continue;
                        }
                        switch (Options.ClusterSort) {
                            case ClusterSortOption.BySize:
                            case ClusterSortOption.BycM:
                                ExcelDataWB.Cells[overrideExcelCur2, 2].Value = "Dropped";
                                ExcelDataWB.Cells[overrideExcelCur2, 3].Value = x.Value.Name;
                                ExcelDataWB.Cells[overrideExcelCur2, 4].Value = x.Value.Admin;
                                ExcelDataWB.Cells[overrideExcelCur2, 5].Value = Math.Round(x.Value.SharedCM, 1);
                                ExcelDataWB.Cells[overrideExcelCur2, 6].Value = x.Value.MatchURL;
                                ExcelDataWB.Cells[overrideExcelCur2, 7].Value = x.Value.TreeURL;
                                ExcelDataWB.Cells[overrideExcelCur2, 8].Value = x.Value.TreePrivate == "True" ? "(Private Tree)" : " ";
                                ExcelDataWB.Cells[overrideExcelCur2, 9].Value = x.Value.Notes;
                                break;
                            case ClusterSortOption.BySizeMulti:
                            case ClusterSortOption.BycMMulti:
                                ExcelDataWB.Cells[overrideExcelCur2, 2].Value = "Dropped";
                                ExcelDataWB.Cells[overrideExcelCur2, 4].Value = x.Value.Name;
                                ExcelDataWB.Cells[overrideExcelCur2, 5].Value = x.Value.Admin;
                                ExcelDataWB.Cells[overrideExcelCur2, 6].Value = Math.Round(x.Value.SharedCM, 1);
                                ExcelDataWB.Cells[overrideExcelCur2, 7].Value = x.Value.MatchURL;
                                ExcelDataWB.Cells[overrideExcelCur2, 8].Value = x.Value.TreeURL;
                                ExcelDataWB.Cells[overrideExcelCur2, 9].Value = x.Value.TreePrivate == "True" ? "(Private Tree)" : " ";
                                ExcelDataWB.Cells[overrideExcelCur2, 10].Value = x.Value.Notes;
                                break;
                        }
                    }

                    // After the last match, the column and row just past the grid get the same
                    // narrow sizing as the others.
                    if (overrideExcelCur > 2) {
                        if (overrideExcelCur + 1 <= 16384) 
                            ExcelWB.Column(overrideExcelCur + 1).Width = 3;
                        if (overrideExcelCur-1<=ExcelMaxRows)
                            ExcelWB.Row(overrideExcelCur - 1).Height = 12;
                    }
                    LogTiming("Dropped matches + Excel column sizing");

                    UpdateStatus(0, 0, "Starting to process common ancestors");
                    StringBuilder ancestorsForJSOut = new StringBuilder();
                    Dictionary<string, string> DuplicateMatchesTip = new Dictionary<string, string>();

                    // Grid column index of each MatchID
                    Dictionary<string, int> iDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    // Maps each match ID to its grid position ignoring case, so an ancestor row
                    // whose ID differs only in case still finds its column.
                    for (int columnIndex = 0; columnIndex < colsToMajorIDs.Count; columnIndex++)
                        iDict[colsToMajorIDs[columnIndex]] = columnIndex; // last index wins, like IndexOf
                    // An ancestor counts only when its match has a grid column and its surname is
                    // present and is not Unknown.
                    var matchKeySet = new HashSet<string>(colsToMajorIDs, StringComparer.OrdinalIgnoreCase);
                    CL_Ancestor[] ancCandidates = Ancestors != null
                        ? Ancestors.Where(x => !string.IsNullOrEmpty(x.Surname) && matchKeySet.Contains(x.MatchID)
                            && x.Surname != "Unknown" // Exclude any they don't know
                            ).ToArray()
                        : new CL_Ancestor[0];
                    // Group candidates by person key so each lookup scans only the matching group.
                    var ancWindowsByKey = new Dictionary<string, List<(CL_Ancestor A, AncestorStats St)>>();
                    // Each candidate entry gets one AncestorStats with a new GUID key, grouped
                    // under its name key. The scan of the group keeps the same entry from being
                    // registered twice if it appears twice in the list.
                    foreach (CL_Ancestor cand in ancCandidates) {
                        string lg = AncestorNameKey(cand);
                        bool found = false;
                        if (ancWindowsByKey.TryGetValue(lg, out var ancWindows)) {
                            foreach (var w in ancWindows) { if (w.A == cand) { found = true; break; } }
                        }
                        if (!found) {
                            var st = new AncestorStats { AncestorKey = Guid.NewGuid().ToString() };
                            CompactAncestors.Add(cand, st);
                            if (ancWindows == null) { ancWindows = new List<(CL_Ancestor A, AncestorStats St)>(); ancWindowsByKey[lg] = ancWindows; }
                            ancWindows.Add((cand, st));
                        }
                    }

                    // Group Ancestors by person key so each stats pass scans only the matching group.
                    var ancestorsByKey = new Dictionary<string, List<CL_Ancestor>>();
                    // A second grouping by name key, used to look up the entries that share an
                    // ancestor's name.
                    foreach (var x in ancCandidates) {
                        string key = AncestorNameKey(x);
                        if (!ancestorsByKey.TryGetValue(key, out var bucket)) {
                            bucket = new List<CL_Ancestor>();
                            ancestorsByKey[key] = bucket;
                        }
                        bucket.Add(x);
                    }

                    int ancestorCount = 0;
                    // For each candidate, finds its stats and records the match ID, a Cluster N -
                    // name label, the person ID and the cluster number, each only once.
                    foreach (CL_Ancestor x in ancCandidates) {
                        ancestorCount++;
                        if (ancestorCount % 50 == 0)
                            UpdateStatus(ancestorCount, ancCandidates.Length, "Processing common ancestors");
                        string ancestorKeySkip = AncestorNameKey(x);
                        AncestorStats CA = null;
                        if (ancWindowsByKey.TryGetValue(ancestorKeySkip, out var ancWindows2)) {
                            foreach (var w in ancWindows2) { if (w.A == x) { CA = w.St; break; } }
                        }

                        if (CA != null) {
                            string cluster = string.Empty, family = string.Empty, names = string.Empty;
                            List<string> doubles = new List<string>();
                            List<string> triples = new List<string>();
                            if (iDict.TryGetValue(x.MatchID, out int j)) {
                                cluster = colsToClusters[j].ToString();
                                if (!CA.MatchIDs.Contains(x.MatchID)) CA.MatchIDs.Add(x.MatchID);
                                string nm = "Cluster " + cluster + " - " + Matches[colsToMajorIDs[j]].AdminName;
                                if (!CA.MatchNames.Contains(nm)) CA.MatchNames.Add(nm);
                                if (!CA.PersonIds.Contains(x.PersonId)) CA.PersonIds.Add(x.PersonId);
                            }

                            if (!CA.ClusterNumbers.Contains(cluster)) CA.ClusterNumbers.Add(cluster);

                            // The name group is filtered down to the entry itself. Each pass
                            // therefore records this ancestor's name under one key: the match's
                            // grid ID joined to its own ID. The painting loop looks tips up by
                            // column ID plus row ID, so these tips show on the match's diagonal
                            // cell.
                            IEnumerable<CL_Ancestor> myANC = ancestorsByKey.TryGetValue(ancestorKeySkip, out var hit) ? hit.Where(y => y == x) : System.Linq.Enumerable.Empty<CL_Ancestor>();

                            foreach (var y in myANC) {
                                if (iDict.TryGetValue(y.MatchID, out int i)) {
                                    string cm = colsToClusters[i].ToString();
                                    if (!doubles.Contains(cm))
                                        if (cm != cluster)
                                            doubles.Add(cm);
                                    string oneID = colsToMajorIDs[i];
                                    if (!triples.Contains(oneID)) {
                                        if (!DuplicateMatchesTip.ContainsKey(oneID + x.MatchID))
                                            DuplicateMatchesTip.Add(oneID + x.MatchID, "|");
                                        if (!DuplicateMatchesTip.ContainsKey(x.MatchID + oneID))
                                            DuplicateMatchesTip.Add(x.MatchID + oneID, "|");

                                        // Names are stored between bars, so the check for |Given
                                        // Surname| keeps each person to one mention per key.
                                        if (!DuplicateMatchesTip[x.MatchID + oneID].Contains("|" + x.Given + " " + x.Surname + "|"))
                                            DuplicateMatchesTip[x.MatchID + oneID] += x.Given + " " + x.Surname + "|";
                                        if (!DuplicateMatchesTip[oneID + x.MatchID].Contains("|" + x.Given + " " + x.Surname + "|"))
                                            DuplicateMatchesTip[oneID + x.MatchID] += x.Given + " " + x.Surname + "|";
                                    }
                                }
                            }
                            foreach (string d in doubles) {
                                family += d + ", ";
                            }
                            if (family != string.Empty)
                                family = family.Substring(0, family.Length - 2);

                            foreach (string t in triples) {
                                names += Matches[t].AdminName + ", ";
                            }
                            if (names != string.Empty)
                                names = names.Substring(0, names.Length - 2);
                        }
                    }
                    LogTiming("Processing common ancestors");

                    int ancestorRow = 2;
                    ExcelAncestWB.Cells[1, 1].Value = "Surname";
                    ExcelAncestWB.Cells[1, 2].Value = "Given";
                    ExcelAncestWB.Cells[1, 3].Value = "Clusters";
                    ExcelAncestWB.Cells[1, 4].Value = "Matches";

                    int localProgress = 0;
                    // Ancestors are written in order of how many match labels they carry, most
                    // first. The ones shared by the most matches are therefore kept if the sheet
                    // hits the row limit.
                    foreach (var x in from k in CompactAncestors orderby k.Value.MatchNames.Count descending select k) {
                        UpdateStatus(localProgress, CompactAncestors.Count, "Writing ancestor data");
                        localProgress++;

                        // The page's ancestor list gets one object for each match that shares the
                        // ancestor. The cluster and match text comes from AncestorStats, given
                        // that match's cluster number.
                        foreach (string s in x.Value.MatchIDs) {
                            string matchIDxx = string.Empty;
                            if (iDict.TryGetValue(s, out int i)) {
                                matchIDxx = colsToClusters[i].ToString();
                            }

                            ancestorsForJSOut.Append("{\"MatchID\":\"").Append(s).Append("\", \"Surname\":\"").Append(System.Web.HttpUtility.HtmlEncode(x.Key.Surname)).Append("\", \"BirthDate\":\"").Append(System.Web.HttpUtility.HtmlEncode(x.Key.BirthDate)).Append("\", \"DeathDate\":\"").Append(System.Web.HttpUtility.HtmlEncode(x.Key.DeathDate)).Append("\", \"BirthPlace\":\"").Append(System.Web.HttpUtility.HtmlEncode(x.Key.BirthPlace)).Append("\", \"DeathPlace\":\"").Append(System.Web.HttpUtility.HtmlEncode(x.Key.DeathPlace)).Append("\",\"Given\":\"").Append(System.Web.HttpUtility.HtmlEncode(x.Key.Given ?? " ")).Append("\",\"ClusterList\":\"").Append(x.Value.ClusterList).Append("\",\"Matches\":\"").Append(x.Value.MatchNameList(matchIDxx)).Append("\"}, ");
                        }

                        // Rows past the limit are only counted on the sheet, but the page's
                        // ancestor list above has already received them.
                        if (ancestorRow > ExcelMaxRows) {
                            ancestorRowsDropped++;
                            continue;
                        }
                        ExcelAncestWB.Cells[ancestorRow, 1].Value = x.Key.Surname;
                        ExcelAncestWB.Cells[ancestorRow, 2].Value = x.Key.Given;
                        ExcelAncestWB.Cells[ancestorRow, 3].Value = x.Value.ClusterList;
                        ExcelAncestWB.Cells[ancestorRow, 4].Value = x.Value.MatchNameList("").Replace("<br/>", Environment.NewLine);
                        // Row height grows by 18 points per match label so the wrapped list shows
                        // in full. If setting it throws, the default height stays.
                        try { ExcelAncestWB.Row(ancestorRow).Height = 18 * x.Value.MatchNames.Count; } catch { }
                        ExcelAncestWB.Cells[ancestorRow, 4].Style.WrapText = true;
                        ancestorRow++;
                    }
                    if (ancestorRowsDropped > 0)
                        ExcelAncestWB.Cells[1, 5].Value = $"Only the first {ExcelMaxRows - 1:N0} ancestors (those shared by the most matches) fit on this sheet; {ancestorRowsDropped:N0} more were left out.";
                    // One warning covers all three sheets when any rows were left out.
                    if (dataRowsDropped > 0 || chartRowsDropped > 0 || ancestorRowsDropped > 0)
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.CLM3D, $"CLM workbook longer than the {ExcelMaxRows}-row limit: left out {ancestorRowsDropped} Ancestors rows ({CompactAncestors.Count} distinct ancestors), {dataRowsDropped} Data rows, {chartRowsDropped} Chart rows ({colsToMajorIDs.Count} clustered matches)", "WriteData.RowsTooMany");
                    // AutoFit can throw, so fixed widths replace it in that case. Any failure of
                    // the fallback is ignored as well.
                    try {
                        try {
                            ExcelAncestWB.Column(1).AutoFit();
                            ExcelAncestWB.Column(2).AutoFit();
                            ExcelAncestWB.Column(3).AutoFit();
                            ExcelAncestWB.Column(4).Width = 100;
                        }
                        catch {
                            ExcelAncestWB.Column(1).Width = 30;
                            ExcelAncestWB.Column(2).Width = 30;
                            ExcelAncestWB.Column(3).Width = 30;
                            ExcelAncestWB.Column(4).Width = 100;
                        }
                    } catch { }

                    // Turns the bar-delimited names into a comma list. |A B|C D| becomes , A B, C
                    // D, and the substring drops the leading and trailing comma-space to give A B,
                    // C D. Strings shorter than six characters keep only the replacement.
                    List<string> keys = DuplicateMatchesTip.Keys.ToList();
                    foreach (string s in keys) {
                        DuplicateMatchesTip[s] = DuplicateMatchesTip[s].Replace("|", ", ");
                        if (DuplicateMatchesTip[s].Length >= 6)
                            DuplicateMatchesTip[s] = DuplicateMatchesTip[s].Substring(2, DuplicateMatchesTip[s].Length - 4);
                    }
                    LogTiming("Writing ancestor data + Excel formatting");


                    // The CSV has one line per grid position, in grid order. Names are quoted with
                    // any double quotes removed, cM has two decimals, and the supercluster column
                    // is empty outside the Multi modes. A private tree's link is prefixed with
                    // (Private).
                    UpdateStatus(0, colsToMajorIDs.Count, "Starting to write basic CSV");
                    using (StreamWriter csvWriter = new StreamWriter(CSVOut)) {
                        csvWriter.WriteLine("name,cM,cluster,supercluster,matchlink,treelink");
                        for (int i = 0; i < colsToMajorIDs.Count; i++) {
                            CL_Match x = Matches[colsToMajorIDs[i]];
                            string matchURL = string.Empty;
                            if (!String.IsNullOrEmpty(x.MatchURL))
                                matchURL = x.MatchURL;
                            string treeURL = string.Empty;
                            if (!String.IsNullOrEmpty(x.TreeURL)) {
                                if (x.TreePrivate == "True")
                                    treeURL += "(Private) ";
                                treeURL += x.TreeURL;
                            }
                            string ssc = i >= SuperClusterNumbers.Count ? "" : SuperClusterNumbers[i].ToString();
                            csvWriter.WriteLine("\"" + x.AdminName.Replace("\"", "") + "\"," +
                                         x.SharedCM.ToString("0.00") + "," +
                                         colsToClusters[i] +
                                         "," + ssc +
                                         "," + matchURL +
                                         "," + treeURL);
                            UpdateStatus(i, colsToMajorIDs.Count, "Writing basic CSV");
                        }
                    }
                    LogTiming("Writing basic CSV");

                    // When the grid is skipped, the page shows an explanation in its place that
                    // points to the CSV and the Data tab.
                    if (!drawGrid)
                        outputFileHTML.Write("<div class='gf-row' style='padding:14px;color:#b00020;max-width:820px'>This run has " + clusterKitCount.ToString("N0") + " clustered matches — too many for a grid this page could render (it would need " + 16384.ToString("N0") + "+ columns across and as many rows down). Your cluster assignments were still saved — open the accompanying <b>_clusters.csv</b> file, or the <b>Data</b> tab of the Excel file, to see each match and its cluster. The Excel file also draws the first " + 16381.ToString("N0") + " columns of the grid. To get the full visual grid, raise the lower cM value (most matches come from the low end of the range) and run again.</div>");

                    // Sets one border edge's style and color. It is used for both the thin gray
                    // supercluster edges and the thick black cluster edges.
                    void SetBorder(ExcelBorderItem side, ExcelBorderStyle style, System.Drawing.Color color)
                    {
                        side.Style = style;
                        side.Color.SetColor(color);
                    }

                    UpdateStatus(0, colsToMajorIDs.Count, "Starting to paint colors");
                    // With the grid off, HTML writes go to TextWriter.Null, so the same loop still
                    // paints the Excel grid.
                    TextWriter gridWriter = drawGrid ? outputFileHTML : TextWriter.Null;
                    // Both loops stop at 16,381 positions, which is 16,384 minus the three columns
                    // before the grid, so no grid column passes Excel's last column.
                    gridCount = Math.Min(colsToMajorIDs.Count, 16381);
                    for (int i = 0; i < gridCount; i++) {
                        UpdateStatus(i, colsToMajorIDs.Count, "Painting colors");
                        string rowKit = colsToMajorIDs[i];
                        CL_Match rowMatch = Matches[rowKit];
                        // The row match's ICW set lists the IDs it shares. A cell is filled when
                        // the column's ID is in that set.
                        _icwByIcwId.TryGetValue(rowKit, out HashSet<string> rowICWs);
                        // The diagonal cell is black when the midline is highlighted; otherwise it
                        // takes the cluster color.
                        ExcelWB.Cells[i + 2, i + 3].Style.Fill.PatternType = ExcelFillStyle.Solid;
                        try {
                            if (Options.HightlightMidline)
                                ExcelWB.Cells[i + 2, i + 3].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.Black);
                            else
                                ExcelWB.Cells[i + 2, i + 3].Style.Fill.BackgroundColor.SetColor(colsToColors[i]);
                        } catch { }

                        gridWriter.Write("<div class='gf-row' data-kit-id='" + System.Web.HttpUtility.HtmlEncode(rowKit) + "'><div class='gf-row-tree'>");
                        if (!string.IsNullOrEmpty(rowMatch.TreeURL)) {
                            if (rowMatch.TreePrivate == "True")
                                gridWriter.Write("<a title='[Private tree]' class='gf-tree-private' href='" + System.Web.HttpUtility.HtmlEncode(rowMatch.TreeURL) + "' target='_blank'>&#127795;</a>");
                            else
                                gridWriter.Write("<a href='" + System.Web.HttpUtility.HtmlEncode(rowMatch.TreeURL) + "' target='_blank'>&#127795;</a>");
                        } else {
                            gridWriter.Write("&nbsp;");
                        }
                        // HTML cluster classes exist only for 1 to 10, so (cluster − 1) % 10 + 1
                        // wraps larger numbers: cluster 11 uses class 1 and cluster 14 uses class
                        // 4.
                        gridWriter.Write("</div><div class='gf-row-cm'>" + rowMatch.SharedCM.ToString("0.0") + " cM</div><div class='gf-row-name gf-highlight-cluster-" + ((colsToClusters[i] - 1) % 10 + 1) + "'>");
                        if (!string.IsNullOrEmpty(rowMatch.MatchURL))
                            gridWriter.Write("<a href='" + System.Web.HttpUtility.HtmlEncode(rowMatch.MatchURL) + "' target='_blank'>" + System.Web.HttpUtility.HtmlEncode(rowMatch.AdminName) + "</a>");
                        else
                            gridWriter.Write(System.Web.HttpUtility.HtmlEncode(rowMatch.AdminName));
                        gridWriter.Write("&nbsp;</div>");

                        // Every row scans every column, so a full 16,381-position grid means about
                        // 268 million cells.
                        for (int k = 0; k < gridCount; k++) {
                            string borderClasses = "";
                            string colKit = colsToMajorIDs[k];
                            string cellText = "";
                            string cellTitle = "";
                            // A tip exists only for keys built in the ancestor pass. It shows a
                            // symbol in the cell and lists the ancestor names in the title.
                            if (DuplicateMatchesTip.ContainsKey(colKit + rowKit)) {
                                cellText = "&#127811;";
                                cellTitle = " [" + System.Web.HttpUtility.HtmlEncode(DuplicateMatchesTip[colKit + rowKit]) + "]";
                            }
                            // The cM between the two matches is looked up in either direction.
                            // Tooltip mode appends it to the title, for example (12.3 cM). InCell
                            // mode writes it, rounded to a whole number, as the cell text and
                            // replaces any tip symbol.
                            if (Options.HeatmapCmDisplay != HeatmapCmDisplay.None && _icwCmLookup != null) {
                                if (_icwCmLookup.TryGetValue((colKit, rowKit), out decimal pairCm) || _icwCmLookup.TryGetValue((rowKit, colKit), out pairCm)) {
                                    if (Options.HeatmapCmDisplay == HeatmapCmDisplay.Tooltip)
                                        cellTitle += $" ({pairCm:F1} cM)";
                                    else if (Options.HeatmapCmDisplay == HeatmapCmDisplay.InCell)
                                        cellText = $"{pairCm:F0}";
                                }
                            }
                            CL_Match colMatch = Matches[colKit];
                            ExcelRange cell = ExcelWB.Cells[i + 2, k + 3];

                            // Supercluster borders
                            if (SuperClusterNumbers.Count > i && SuperClusterNumbers.Count > k && SuperClusterNumbers[i] == SuperClusterNumbers[k]) {
                                if (k == 0 || SuperClusterNumbers[k - 1] < SuperClusterNumbers[k]) {
                                    SetBorder(cell.Style.Border.Left, ExcelBorderStyle.Thin, System.Drawing.Color.Gray);
                                    borderClasses += "gf-superborder-left ";
                                }
                                if (k >= SuperClusterNumbers.Count - 1 || SuperClusterNumbers[k + 1] > SuperClusterNumbers[k]) {
                                    SetBorder(cell.Style.Border.Right, ExcelBorderStyle.Thin, System.Drawing.Color.Gray);
                                    borderClasses += "gf-superborder-right ";
                                }
                                if (i == 0 || SuperClusterNumbers[i - 1] < SuperClusterNumbers[i]) {
                                    SetBorder(cell.Style.Border.Top, ExcelBorderStyle.Thin, System.Drawing.Color.Gray);
                                    borderClasses += "gf-superborder-top ";
                                }
                                if (i >= SuperClusterNumbers.Count - 1 || SuperClusterNumbers[i + 1] > SuperClusterNumbers[i]) {
                                    SetBorder(cell.Style.Border.Bottom, ExcelBorderStyle.Thin, System.Drawing.Color.Gray);
                                    borderClasses += "gf-superborder-bottom ";
                                }
                            }

                            // Cluster borders
                            if (colsToClusters[i] == colsToClusters[k]) {
                                if (k == 0 || colsToClusters[k - 1] < colsToClusters[k]) {
                                    SetBorder(cell.Style.Border.Left, ExcelBorderStyle.Thick, System.Drawing.Color.Black);
                                    borderClasses += "gf-border-left ";
                                }
                                if (k >= colsToClusters.Count - 1 || colsToClusters[k + 1] > colsToClusters[k]) {
                                    SetBorder(cell.Style.Border.Right, ExcelBorderStyle.Thick, System.Drawing.Color.Black);
                                    borderClasses += "gf-border-right ";
                                }
                                if (i == 0 || colsToClusters[i - 1] < colsToClusters[i]) {
                                    SetBorder(cell.Style.Border.Top, ExcelBorderStyle.Thick, System.Drawing.Color.Black);
                                    borderClasses += "gf-border-top ";
                                }
                                if (i >= colsToClusters.Count - 1 || colsToClusters[i + 1] > colsToClusters[i]) {
                                    SetBorder(cell.Style.Border.Bottom, ExcelBorderStyle.Thick, System.Drawing.Color.Black);
                                    borderClasses += "gf-border-bottom ";
                                }
                            }

                            // An ICW inside one cluster takes that cluster's color. Between
                            // clusters, the Excel cell is gray, and the HTML cell blends from the
                            // cluster of the earlier grid position at the top to the cluster of
                            // the later one at the bottom.
                            if (rowICWs != null && rowICWs.Contains(colKit)) {
                                cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                                if (colsToClusters[i] == colsToClusters[k]) {
                                    gridWriter.Write("<div data-cluster-id='" + colsToClusters[i] + "' data-kit-one-id='" + System.Web.HttpUtility.HtmlEncode(colKit) + "' data-kit-two-id='" + System.Web.HttpUtility.HtmlEncode(rowKit) + "' class='gf-relation-inside-cluster-" + ((colsToClusters[k] - 1) % 10 + 1) + " " + borderClasses + "' title='" + System.Web.HttpUtility.HtmlEncode(colMatch.AdminName) + " : " + System.Web.HttpUtility.HtmlEncode(rowMatch.AdminName) + cellTitle + "'>" + cellText + "</div>");
                                    cell.Style.Fill.BackgroundColor.SetColor(colsToColors[i]);
                                } else {
                                    gridWriter.Write("<div class='gf-relation-outside gf-relation-outside-top-cluster-" + ((colsToClusters[Math.Min(k, i)] - 1) % 10 + 1) + " " + borderClasses + "' title='" + System.Web.HttpUtility.HtmlEncode(colMatch.AdminName) + " : " + System.Web.HttpUtility.HtmlEncode(rowMatch.AdminName) + cellTitle + "'><div class='gf-relation-outside-bottom-cluster-" + ((colsToClusters[Math.Max(k, i)] - 1) % 10 + 1) + "'>" + cellText + "</div></div>");
                                    cell.Style.Fill.BackgroundColor.SetColor(outsideColor);
                                }
                            } else if (k == i) {
                                if (Options.HightlightMidline)
                                    gridWriter.Write("<div data-cluster-id='" + colsToClusters[i] + "' data-kit-one-id='" + System.Web.HttpUtility.HtmlEncode(colKit) + "' data-kit-two-id='" + System.Web.HttpUtility.HtmlEncode(rowKit) + "'  class='gf-self " + borderClasses + "' title='" + System.Web.HttpUtility.HtmlEncode(colMatch.AdminName + " x " + rowMatch.AdminName) + cellTitle + "'>" + colsToClusters[i] + "</div>");
                                else
                                    gridWriter.Write("<div data-cluster-id='" + colsToClusters[i] + "' data-kit-one-id='" + System.Web.HttpUtility.HtmlEncode(colKit) + "' data-kit-two-id='" + System.Web.HttpUtility.HtmlEncode(rowKit) + "'  class='gf-relation-inside-cluster-" + ((colsToClusters[i] - 1) % 10 + 1) + " " + borderClasses + "' title='" + System.Web.HttpUtility.HtmlEncode(colMatch.AdminName + " x " + rowMatch.AdminName) + cellTitle + "'>" + colsToClusters[i] + "</div>");
                            } else {
                                gridWriter.Write("<div class='" + borderClasses + "gf-relation-none'>" + cellText + "</div>");
                            }
                        }
                        gridWriter.Write("</div>");

                        // If AutoFit throws, the same columns get fixed widths instead. Which Data
                        // columns are sized depends on whether the Supercluster column is present.
                        try {
                            switch (Options.ClusterSort) {
                                case ClusterSortOption.BySize:
                                case ClusterSortOption.BycM:
                                    ExcelWB.Column(1).Width = 3;
                                    ExcelWB.Column(2).AutoFit();
                                    ExcelDataWB.Column(1).Width = 3;
                                    ExcelDataWB.Column(3).AutoFit();
                                    ExcelDataWB.Column(4).AutoFit();
                                    break;
                                case ClusterSortOption.BySizeMulti:
                                case ClusterSortOption.BycMMulti:
                                    ExcelWB.Column(1).Width = 3;
                                    ExcelWB.Column(2).AutoFit();
                                    ExcelDataWB.Column(1).Width = 3;
                                    ExcelDataWB.Column(2).Width = 3;
                                    ExcelDataWB.Column(4).AutoFit();
                                    ExcelDataWB.Column(5).AutoFit();
                                    break;
                            }
                        } catch {
                            switch (Options.ClusterSort) {
                                case ClusterSortOption.BySize:
                                case ClusterSortOption.BycM:
                                    ExcelWB.Column(1).Width = 3;
                                    ExcelWB.Column(2).Width = 200;
                                    ExcelDataWB.Column(1).Width = 3;
                                    ExcelDataWB.Column(3).Width = 200;
                                    break;
                                case ClusterSortOption.BySizeMulti:
                                case ClusterSortOption.BycMMulti:
                                    ExcelWB.Column(1).Width = 3;
                                    ExcelWB.Column(2).Width = 200;
                                    ExcelDataWB.Column(1).Width = 3;
                                    ExcelDataWB.Column(2).Width = 3;
                                    ExcelDataWB.Column(4).Width = 200;
                                    break;
                            }
                        }
                    }
                    LogTiming("Painting colors + borders");

                    // Each ancestor object ends with a comma and a space, which is dropped by
                    // reading all but the last two characters. An empty builder gives an empty
                    // array.
                    string ancestorsForJS;
                    if (ancestorsForJSOut.Length > 2) {
                        ancestorsForJS = "<script>var ancHasDates = true; var ancestorList = [" + ancestorsForJSOut.ToString(0, ancestorsForJSOut.Length - 2) + "];</script>";
                    } else {
                        ancestorsForJS = "<script>var ancHasDates = true; var ancestorList = [];</script>";
                    }

                    // The footer closes the grid and adds the two hidden modal dialogs, whose
                    // tables start empty. The ancestor script comes after the body and before the
                    // closing html tag.
                    outputFileHTML.Write("</div><div style='font-size:12px'>Generated by ElvoNo&nbsp;&nbsp;<span id='gfstatus'>Checking for ElvoNo Bridge...</span></div><div class=\"modal-overlay closed\" id=\"modal-overlay\"></div><div class=\"modal closed\" id=\"modal\"><button class=\"close-button\" id=\"close-button\">X</button><div class=\"modal-guts\"><h1>People In Cluster</h1><table id=\"matchTable\" class=\"pure-table pure-table-horizontal\"><thead><tr><th>&nbsp;</th><th>Shared cM</th><th>Person</th><th>Tag</th></tr></thead><tbody></tbody></table><h2>Ancestors In Cluster</h2><table id=\"surnameTable\" class=\"pure-table pure-table-horizontal\"><thead><tr><th>Surname</th><th>Given</th><th>Birth Date</th><th>Death Date</th><th>Birth Place</th><th>Death Place</th><th>Clusters</th><th>Matches</th></tr></thead><tbody></tbody></table></div></div><div class='modal-overlay closed' id='chromo-modal-overlay'></div><div class='modal chromo-modal closed' id='chromo-modal'><button class='close-button' id='chromo-close-button'>X</button><div class='chromo-modal-guts'><h1>Chromosome Browser For Cluster</h1><div id='chromo-header'></div><div style='clear:both' /><div id='chromo-container'> </div></div></div></body>" + ancestorsForJS + "</html>");
                    // The page is complete once it is closed here; the workbook is saved
                    // afterwards.
                    outputFileHTML.Close();

                    // If saving fails, it retries once with a file name that leaves out Name. If
                    // that fails too, only a status message reports it, and no exception leaves
                    // the method.
                    try {
                        pck.SaveAs(new FileInfo(SaveLocation));
                    } catch (Exception) {
                        try {
                            SaveLocation = Path.Combine(Folder, "clm3d_" + DateTime.Now.ToString("yyyyMMddhh24mm_") + Options.mincM.ToString() + "_" + Options.maxcM.ToString() + ".xlsx");
                            pck.SaveAs(new FileInfo(SaveLocation));
                        } catch (Exception) {
                            UpdateStatus(0, 0, "Unable to save file: " + SaveLocation + ". Is it open in another program?");
                        }
                    }
                }
                LogTiming("Final HTML + Excel save");
                sw.Stop();
                // The final status is forced so the 250 ms throttle cannot swallow it.
                if (drawGrid)
                    UpdateStatus(maxCluster, maxCluster, "Finished creating clusters", force: true);
                else
                    UpdateStatus(maxCluster, maxCluster, $"Finished. This run's {clusterKitCount:N0} matches exceed the {16384:N0}-column grid limit, so the Excel grid shows the first {16381:N0} columns and the HTML grid was skipped — every match still has a row with its cluster, and the full assignments are in the _clusters.csv file and the Excel Data tab.", force: true);
                outfile = HTMLOut;
            }
        }

        /// <summary>
        /// Runs BuildClusterTrees and discards any exception it throws. There is no await inside,
        /// so the work runs synchronously on the caller.
        /// </summary>
        private async Task BuildClusterTreesAsync()
        {
            try {
                BuildClusterTrees();
            } catch { }
        }

        /// <summary>
        /// For each cluster from 1 to maxCluster that has an ancestor shared by more than one match
        /// ID, writes a Cluster_N.ged file into ExportDir and passes the full Ancestors list to
        /// DGedcom. It depends on the CompactAncestors and maxCluster that WriteData produces.
        /// Clusters with no such ancestor get no file.
        /// </summary>
        public void BuildClusterTrees()
        {
            int currCluster = 1;
            while (currCluster <= maxCluster) {
                UpdateStatus(currCluster, maxCluster, "Creating cluster GEDCOM");
                // AncestorStats stores cluster numbers as strings, so the number is converted
                // before the Contains check.
                KeyValuePair<CL_Ancestor, AncestorStats>[] ancestors = CompactAncestors.Where(x => x.Value.ClusterNumbers.Contains(currCluster.ToString()) && x.Value.MatchIDs.Count > 1).ToArray();
                DGedcom NewGedDot = new DGedcom();
                if (ancestors.Length > 0) {
                    NewGedDot.CreateCluster("Cluster_" + currCluster.ToString(), ancestors, Ancestors);
                    NewGedDot.SaveFile(Path.Combine(ExportDir, "Cluster_" + currCluster.ToString() + ".ged"));
                }
                currCluster++;
            }
        }

        /// <summary>
        /// Runs clustering on the loaded data. It applies the run filters, builds tag groups and
        /// synthetic tag pairs, pares matches and builds the ICW lookups. It then peels clusters
        /// off with FindHighestClusters until a singleton appears, and finally folds singletons
        /// into clusters they fit. The result replaces Clusters.
        /// </summary>
        public void FindClusters()
        {
            Stopwatch sw = Stopwatch.StartNew();
            _sectionTimer.Restart();
            TagICWs = new List<CL_ICW>();
            TagKits = new Dictionary<string, List<string>>();
            SkippedLargeTagGroups = 0;

            // Apply the run filters (parent side, minimum ICW cM, excluded matches)
            ICWs = ClmRunFilter.Apply(Matches, ICWs, Options.ParentSide, Options.MinIcwCm, Options.ExcludedMatchIds, out ClmFilterResult filterResult);
            // The filter returns the reduced ICW list and a summary; everything after this works
            // from the reduced list.
            FilterResult = filterResult;

            // Any exception while building tags, such as TagInfo being null when TagGroups is also
            // null, is swallowed. Clustering then continues with whatever TagKits and TagICWs
            // hold.
            try {
                // Tags are built only when a tag weight or a tag filter is in use.
                if (Options.TagWeight != TagWeightOption.None || Options.IncludeTags.Count > 0 || Options.ExcludeTags.Count > 0) {
                    int loopCount = 0;
                    //Prepopulate add tags to IC list if this tag list is used
                    if (TagGroups != null) {
                        // Maps any casing of a match ID to the casing used in Matches, so a tag
                        // that lists abc attaches to match ABC.
                        Dictionary<string, string> keyByUpper = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (string key in Matches.Keys)
                            keyByUpper[key] = key;
                        // Holds the IDs on either side of a remaining ICW. Tagged kits outside
                        // this set are dropped from their tag.
                        HashSet<string> inRun = new HashSet<string>(ICWs.Select(i => i.ICWID).Concat(ICWs.Select(i => i.MatchID)), StringComparer.OrdinalIgnoreCase);
                        int total = TagGroups.Count;
                        UpdateStatus(0, total, "Organizing kit tags");
                        foreach (KeyValuePair<string, List<string>> it in TagGroups) {
                            List<string> kits = it.Value
                                .Select(id => id != null && keyByUpper.TryGetValue(id, out string cased) ? cased : id)
                                .Where(id => !string.IsNullOrEmpty(id) && inRun.Contains(id))
                                .Distinct()
                                .ToList();
                            // Every tag gets an entry, even if its kit list ends up empty.
                            TagKits[it.Key] = kits;
                            loopCount++;
                            UpdateStatus(loopCount, total, "Organizing kit tags");
                        }
                    } else {
                        // The fallback copies kit IDs as given, without the casing or ICW checks
                        // used for TagGroups.
                        int total = TagInfo.Data.Count;
                        UpdateStatus(0, total, "Organizing kit tags");
                        foreach (var z in TagInfo.Data) {
                            string currentKit = z.KitIdentifier;
                            //Roll those tags into existing kit (if there is a match)
                            foreach (var iTag in z.Tags) {
                                if (!TagKits.ContainsKey(iTag.TagText.ToString()))
                                    TagKits.Add(iTag.TagText.ToString(), new List<string>());
                                TagKits[iTag.TagText.ToString()].Add(currentKit);
                            }
                            loopCount++;
                            UpdateStatus(0, total, "Organizing kit tags");
                        }
                    }
                    //Do we need to add ICWs into our large list for this?
                    if (Options.TagWeight != TagWeightOption.None) {
                        int total = TagKits.Count;
                        loopCount = 0;
                        UpdateStatus(0, total, "Applying tag weights");

                        // Tracks the pairs already added, so a kit pair shared by several tags is
                        // added only once.
                        HashSet<(string, string)> seenTagIcwPairs = new HashSet<(string, string)>(
                            TagICWs.Select(x => (x.ICWID, x.MatchID)));
                        foreach (var js in TagKits) {
                            // A tag applied to thousands of kits would add |G|² pairs; skip such groups and count them.
                            if (js.Value.Count > MaxTagWeightGroupSize) {
                                SkippedLargeTagGroups++;
                                loopCount++;
                                continue;
                            }
                            //We need to make one or more fake ICW for each tag in the tag list for each kit
                            foreach (var xXx in js.Value) {
                                foreach (var yYy in js.Value) {
                                    if (xXx != yYy && seenTagIcwPairs.Add((xXx, yYy)))
                                        TagICWs.Add(new CL_ICW { ICWID = xXx, MatchID = yYy }); // Add a fake ICW list
                                }
                            }
                            loopCount++;
                            UpdateStatus(0, total, "Applying tag weights");
                        }
                    }
                }
            } catch { }


            // PareMatches runs after TagKits is built because its include and exclude filters read
            // it.
            PareMatches();

            // Build ICW lookup dictionaries — O(1) access per kit within FindHighestClusters, weighted additions, and FindRelatedClusters
            _icwByIcwId = new Dictionary<string, HashSet<string>>();
            // Maps each ICWID to the set of MatchIDs recorded with it; the set collapses repeated
            // pairs. Every ICW count in the clustering and painting code reads this index.
            foreach (CL_ICW i in ICWs) {
                if (!_icwByIcwId.TryGetValue(i.ICWID, out var set)) { set = new HashSet<string>(); _icwByIcwId[i.ICWID] = set; }
                set.Add(i.MatchID);
            }
            // ICW cM cache for the heatmap cell display — O(1) pair lookup per cell.
            _icwCmLookup = new Dictionary<(string, string), decimal>();
            // The cM lookup keeps only pairs with a positive cM and both IDs present. A repeated
            // pair keeps the last value read.
            foreach (var r in ICWs) {
                if (r.ICWSharedCM > 0 && !string.IsNullOrEmpty(r.MatchID) && !string.IsNullOrEmpty(r.ICWID))
                    _icwCmLookup[(r.ICWID, r.MatchID)] = r.ICWSharedCM;
            }
            if (TagICWs != null && TagICWs.Count > 0) {
                _tagIcwByIcwId = new Dictionary<string, HashSet<string>>();
                foreach (CL_ICW i in TagICWs) {
                    if (!_tagIcwByIcwId.TryGetValue(i.ICWID, out var set)) { set = new HashSet<string>(); _tagIcwByIcwId[i.ICWID] = set; }
                    set.Add(i.MatchID);
                }
            }
            LogTiming("Tag weights + PareMatches + ICW index build");

            //Find all matches with the highest number of ICW
            //remove them from the master cluster pool.
            //Find matches with most ICS against the reduced pool
            //Remove matches with lower ICS counts (because they don't fit and match ICWs till there are no matches left in the reduced pool)
            //Add these remaining to the cluster with their highest ICW
            //Remove them from the main pool
            //Do it all again until all data is clustered
            List<List<string>> LocalClusters = new List<List<string>>();    // List of New Clusters to add to the reduced pool of matches (repeated each iteration)
            UpdateStatus(0, Matches.Count, "Clustering matches");
            // The first call starts with no clusters. Each later call skips every match already
            // placed.
            List<string> theCluster = FindHighestClusters(LocalClusters, false);
            List<string> NewCluster = theCluster == null ? (List<string>)null : theCluster.ToList();
            // Each returned cluster is kept. A one-member cluster means the pool has thinned out,
            // so every match not yet placed becomes its own singleton and the loop ends. The loop
            // also ends on null, an empty cluster or Cancel.
            do {
                if (NewCluster != null) {
                    LocalClusters.Add(NewCluster);
                    if (NewCluster.Count == 1) {
                        // We are no longer finding some decent sized clusters, so lets wrap it up here.
                        // Singleton the rest of the Matches and be done.
                        HashSet<string> everyClusterMatch = new HashSet<string>(LocalClusters.SelectMany<List<string>, string>(c => c));
                        foreach (KeyValuePair<string, CL_Match> pair in Matches) {
                            if (!everyClusterMatch.Contains(pair.Key))
                                LocalClusters.Add(new List<string> { pair.Key });
                        }

                        NewCluster = null;
                    } else {
                        theCluster = FindHighestClusters(LocalClusters, false);
                        NewCluster = theCluster == null ? (List<string>)null : theCluster.ToList();
                    }
                }
            } while (NewCluster != null && NewCluster.Count > 0 && !Cancel);
            LogTiming("FindHighestClusters loop");

            //Look through our results for singleton matches that fit well into other clusters
            //These are all the matches in singleton clusters
            List<string> singleRefCluster = new List<string>();
            HashSet<string> addedClusters = new HashSet<string>();
            // Maps a match ID to the singleton list that holds it. That list object is the one
            // removed from LocalClusters later.
            Dictionary<string, List<string>> singleFinder = new Dictionary<string, List<string>>();
            foreach (List<string> scc0 in LocalClusters.Where(x => x.Count == 1)) {
                singleRefCluster.Add(scc0.First());
                singleFinder[scc0.First()] = scc0;
            }
            int locCount = 0;
            int locTotal = singleRefCluster.Count - addedClusters.Count;   // singles still to be merged
            // Per-cluster member HashSets, kept in step with LocalClusters below.
            List<HashSet<string>> localClusterSets = new List<HashSet<string>>(LocalClusters.Count);
            // localClusterSets mirrors LocalClusters by index for fast membership tests, and
            // receives every member added to a list.
            foreach (List<string> sc in LocalClusters)
                localClusterSets.Add(new HashSet<string>(sc));

            // Each singleton, in the order found, joins the first cluster to which it has at least
            // size × threshold ICWs. At the Standard 0.5, for example, a ten-member cluster needs
            // 5 ICWs while another singleton needs just 1, so two linked singletons pair up. The
            // host then has two members and is skipped when its own turn comes.
            foreach (string item in singleRefCluster.Where(x => !addedClusters.Contains(x))) {
                locCount++;
                UpdateStatus(locCount, locTotal, "Cross-combining clusters");
                // Other singles have already joined this single's cluster; keep it in place.
                if (singleFinder[item].Count > 1)
                    continue;
                for (int i = 0; i < LocalClusters.Count; i++) {
                    List<string> j = LocalClusters[i];
                    // This single has already moved elsewhere; its own cluster is removed below.
                    if (j.Count == 1 && addedClusters.Contains(j[0]))
                        continue;
                    HashSet<string> clusterSet = localClusterSets[i];

                    //Find out how many ICWs I have to this cluster.
                    int icwCount = 0;
                    if (_icwByIcwId.TryGetValue(item, out var matchSet))
                        icwCount = matchSet.Count(mid => clusterSet.Contains(mid));

                    if (icwCount >= (j.Count * ThresholdWeight(Options.Threshold))) {
                        //This single has enough ICWs to this cluster, put it there.
                        addedClusters.Add(item);
                        j.Add(item);
                        localClusterSets[i].Add(item);
                        break;
                    }
                }
            }

            // Remove all promoted singletons
            foreach (string item in addedClusters) {
                // Lists are removed by reference, so only the moved singletons' own lists go. A
                // singleton that received others stays as a cluster.
                if (singleFinder.TryGetValue(item, out var singleList))
                    LocalClusters.Remove(singleList);
            }
            Clusters = LocalClusters;
            LogTiming("Cross-combining singletons");
            sw.Stop();
        }





        /// <summary>
        /// Orders clusters into superclusters for the Multi sort modes. Each pass takes the
        /// largest, or highest-cM, unplaced cluster as a seed and gives it the next supercluster
        /// number. It then appends every unplaced cluster that FindRelatedClusters links to that
        /// seed, under the same number. SuperClusterNumbers gets one entry per member, so it lines
        /// up with the flattened grid order. The loop runs until every cluster is placed.
        /// </summary>
        private List<List<string>> SortByInclusion(IList<List<string>> LocalClusters, ref List<int> SuperClusterNumbers)
        {
            List<List<string>> ret = new List<List<string>>();
            // Clusters are tracked by reference, so two clusters with the same members still count
            // separately.
            HashSet<List<string>> retSet = new HashSet<List<string>>();
            int currSuper = 0;
            while (ret.Count < LocalClusters.Count) {
                UpdateStatus(ret.Count, LocalClusters.Count, "Superclustering");
                currSuper++;
                List<string> tmp = null;
                switch (Options.ClusterSort) {
                    case ClusterSortOption.BySizeMulti:
                        // Stable OrderByDescending keeps discovery order among tied sizes.
                        tmp = LocalClusters.Where(x => !retSet.Contains(x)).OrderByDescending(x => x.Count).FirstOrDefault();
                        break;
                    case ClusterSortOption.BycMMulti:
                        tmp = LocalClusters.Where(x => !retSet.Contains(x)).OrderByDescending(x => MaxcM(x)).FirstOrDefault();
                        break;
                }

                //Found one or more?
                if (tmp != null) {
                    //Add the new supercluster group
                    for (int i = 0; i < tmp.Count; i++)
                        SuperClusterNumbers.Add(currSuper);
                    ret.Add(tmp);
                    retSet.Add(tmp);
                    //Find all the little clusters that go with this. Clusters that share ICWs with this cluster's members.
                    //Keep going until all clusters are in super clusters.
                    List<List<string>> rel = FindRelatedClusters(LocalClusters, tmp, retSet);
                    if (rel != null) {
                        foreach (List<string> r in rel) {
                            for (int i = 0; i < r.Count; i++)
                                SuperClusterNumbers.Add(currSuper);
                            ret.Add(r);
                            retSet.Add(r);
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the unplaced clusters whose ICW density with the seed cluster is above 0.15, in
        /// size or cM order. Density is the number of ICW links from seed members into the
        /// candidate, divided by candidate size times seed size. For a seed of 10 and a candidate
        /// of 4 the divisor is 40, so 6 links (0.15) are not enough and 7 (0.175) are. Sort modes
        /// other than the Multi ones get an empty list.
        /// </summary>
        private List<List<string>> FindRelatedClusters(IEnumerable<List<string>> LocalClusters,List<string> relatedCluster, HashSet<List<string>> ret)
        {
            var retval = new List<List<string>>();

            IEnumerable<List<string>> orderedClusters = LocalClusters;
            switch (Options.ClusterSort) {
                case ClusterSortOption.BySizeMulti:
                    orderedClusters = orderedClusters.Where(x => !ret.Contains(x)).OrderByDescending(x => x.Count);
                    break;
                case ClusterSortOption.BycMMulti:
                    orderedClusters = orderedClusters.Where(x => !ret.Contains(x)).OrderByDescending(x => MaxcM(x));
                    break;
                default:
                    return retval;
            }
            //Loop through and get a list
            foreach (var x in orderedClusters) {
                HashSet<string> clusterSet = new HashSet<string>(x);            // HashSet for O(1) lookup
                int rownum = 0;

                //Find out how many ICWs I can relate these two clusters to eachother
                foreach (string s in relatedCluster) {
                    if (_icwByIcwId.TryGetValue(s, out var matchSet2))
                        rownum += matchSet2.Count(mid => clusterSet.Contains(mid));
                }

                //If theres a supercluster like option being used, let's just also add in the count for each tag it has. This can join two clusters to eachother that are in the same group
                if (Options.TagWeight == TagWeightOption.SuperCluster && _tagIcwByIcwId != null) {
                    int tagRowNum = 0;
                    foreach (string s in relatedCluster) {
                        if (_tagIcwByIcwId.TryGetValue(s, out var tagMatchSet))
                            tagRowNum += tagMatchSet.Count(mid => clusterSet.Contains(mid));
                    }
                    // In SuperCluster mode each tag pair counts twice, which can link clusters
                    // that share tags but few ICWs.
                    rownum += tagRowNum * 2;    // Number of tag entries for this cluster
                }

                // Join the clusters if the ICW density between them exceeds 15%.
                if ((double)rownum / x.Count / relatedCluster.Count > 0.15)
                    retval.Add(x);
            }

            return retval;
        }
    }
}
