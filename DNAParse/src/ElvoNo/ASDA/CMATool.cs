/*
 * Builds a shared-match matrix for each chromosome from CSV exports, writes it as an HTML page
 * with an Excel workbook beside it, and can list earlier pages by their meta tags. Set Options
 * first, then call ReadMatches, ReadICWs and ReadChromos in that order: the later readers look
 * kits up in Matches, and all three apply the cM range from Options while reading. WriteData
 * prunes the shared collections in place through PareMatches, clusters each chromosome's segments
 * on a 0/1 in-common matrix, and streams the HTML while filling worksheets. FromFolder reads back
 * the meta tags that the HTML template writes, so past outputs can be listed by kit.
 */
using DatabaseCore;
using ElvoNo.ASDA;
using ElvoNo.CLM3D;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace ElvoNo.ASDA
{

public partial class CMATool
{
    private bool Cancel = false;
    /// <summary>
    /// Optional ancestor rows, each tied to a match through MatchID. It may stay null; PareMatches
    /// and WriteData both check for that before using it.
    /// </summary>
    public List<CL_Ancestor> Ancestors;

    /// <summary>
    /// Segment rows kept by ReadChromos. ReadChromos replaces the list and PareMatches removes rows
    /// from it.
    /// </summary>
    public List<CMA_Chromo> Chromos;

    /// <summary>
    /// In-common pairs kept by ReadICWs. WriteData joins ICWID and MatchID into lookup keys for the
    /// matrix.
    /// </summary>
    public List<CMA_ICW> ICWs;
    private List<List<string>> Clusters;
    /// <summary>
    /// Matches keyed by the match ID from the match file. ReadMatches replaces the dictionary, and
    /// ReadICWs and ReadChromos check keys against it, so it must be loaded first.
    /// </summary>
    public Dictionary<string, CMA_Match> Matches;
    public object TagInfo;

    /// <summary>
    /// Scans Folder for files named CMA*.html and returns one MetaData per file, filled from its
    /// single-quoted meta tags. When KitID is given, only files whose KitID tag matches it,
    /// ignoring case, are returned; an empty KitID returns every file, including files with no tags
    /// at all.
    /// </summary>
    public static List<MetaData> FromFolder(string Folder, string KitID = "")
    {
        List<MetaData> Metas = new List<MetaData>();
        DirectoryInfo f = new DirectoryInfo(Folder);
        // Only the top folder is searched, because GetFiles is called with a pattern and no search
        // option.
        foreach (FileInfo file in f.GetFiles("CMA*.html"))
        {
            MetaData m = new MetaData();
            m.FileName = file.Name;
            m.FullFilePath = file.FullName;
            using (StreamReader sr = new StreamReader(file.FullName))
            {
                string html = sr.ReadToEnd();
                // The pattern expects the single-quoted form that HTMLLead writes, with at most
                // one whitespace character in each gap. A tag whose content is empty does not
                // match, so its field keeps the MetaData default.
                System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"<meta\s?name='(.+?)'\s?content='(.+?)'\s?>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                foreach (System.Text.RegularExpressions.Match item in r.Matches(html))
                {
                    // Set on the first tag found, so a file with no matching meta tags keeps
                    // MetaExists false.
                    m.MetaExists = true;
                    string Key = item.Groups[1].Value;
                    switch (Key)
                    {
                        case "KitID":
                            m.KitID = item.Groups[2].Value;
                            break;
                        case "minCm":
                            // A value that does not parse leaves the field at 0, because TryParse
                            // writes 0 to its out argument on failure.
                            int.TryParse(item.Groups[2].Value, out m.mincM);
                            break;
                        case "maxCm":
                            int.TryParse(item.Groups[2].Value, out m.maxcM);
                            break;
                        case "IncludeTags":
                            // Tags are stored comma-joined by WriteData, so splitting on commas
                            // restores the list; empty pieces such as the one in "a,,b" are
                            // dropped.
                            foreach (string tag in item.Groups[2].Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                m.IncludeTags.Add(tag);
                            }
                            break;
                        case "ExcludeTags":
                            foreach (string tag in item.Groups[2].Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                m.ExcludeTags.Add(tag);
                            }
                            break;
                        default:
                            break;
                    }

                }

                // m.KitID defaults to an empty string. A file with no KitID tag is therefore kept
                // only when no KitID filter is given.
                if (string.IsNullOrEmpty(KitID) || KitID.ToUpper() == m.KitID.ToUpper())
                {
                    Metas.Add(m);

                }
            }
        }
        return Metas;
    }

    /// <summary>
    /// One AncestorStats per distinct ancestor, shared by both ancestor passes in WriteData. It is
    /// an instance field, so entries stay for the next WriteData call on the same object.
    /// </summary>
    Dictionary<CL_Ancestor, AncestorStats> CompactAncestors = new Dictionary<CL_Ancestor, AncestorStats>();




    /// <summary>
    /// Maps a tag name to the kit IDs carrying that tag. PareMatches reads it to apply IncludeTags
    /// and ExcludeTags, and a tag missing from it filters out nothing.
    /// </summary>
    private Dictionary<string, List<string>> TagKits = new Dictionary<string, List<string>>();

    // Methods
    public CMATool()
    {
        // Ancestors is not created here, so it stays null until it is assigned.
        this.ICWs = new List<CMA_ICW>();
        this.Matches = new Dictionary<string, CMA_Match>();
        this.Clusters = new List<List<string>>();
        this.Chromos = new List<CMA_Chromo>();

    }

    /// <summary>
    /// Filter and display settings. They must be set before the Read methods run, because rows
    /// outside the cM range are dropped while reading, not later.
    /// </summary>
    public MetaData Options = new MetaData();




    /// <summary>
    /// Ten worksheet fill colours. WriteData picks one by column index modulo 10, so the eleventh
    /// column reuses the first colour.
    /// </summary>
    private List<Color> ExcelColorChoices = new List<Color>()
    {
            Color.FromArgb(102, 0, 204),   //purple
            Color.FromArgb(229, 87, 29),   //orange
            Color.FromArgb(53, 58, 144),   //blue
            Color.FromArgb(51, 102, 0),    //avocado
            Color.FromArgb(204, 0, 0),    //red
            Color.FromArgb(0, 177, 174),  //turquose
            Color.FromArgb(241, 137, 175),    //pink
            Color.FromArgb(95, 189, 71),   //green
            Color.FromArgb(226, 0, 127),   //hot pink
            Color.FromArgb(238, 156, 0),   //yellow
    };

    /// <summary>
    /// Index 0 is blank. Indexes 1 to 10 hold the same rgba values as the CSS classes
    /// gf-relation-inside-cluster-1 to -10 in HTMLLead, in the same order.
    /// </summary>
    private List<string> ColorChoices = new List<string>()
    {
            "",
            "rgba(102, 0, 204, 1)",//purple
            "rgba(229, 87, 29, 1)",//orange
            "rgba(53, 58, 144, 1)",//blue
            "rgba(051, 102, 000, 1)",//avocado
            "rgba(204, 0, 0, 1)",//red
            "rgba(0, 177, 174, 1)",//turquose
            "rgba(241, 137, 175, 1)",//pink
            "rgba(95, 189, 71, 1)",//green
            "rgba(226, 0, 127, 1)",//hot pink
            "rgba(238, 156, 0, 1)",//yellow
    };

    /// <summary>
    /// Page head template. WriteData replaces each %placeholder% in it, and FromFolder later parses
    /// the meta lines back. The cluster CSS classes numbered 1 to 10 line up with the row colour
    /// cycle that WriteData computes.
    /// </summary>
    string HTMLLead = @"<!doctype html>
<html>
    <head>
        <meta charset='utf-8'>
        <meta name='Name' content='%name%' >
        <meta name='KitID' content='%kitid%' >
        <meta name='minCm' content='%mincm%' >
        <meta name='maxCm' content='%maxcm%' >
        <meta name='Chromosome' content='%chromosome%' >
        <meta name='IncludeTags' content='%includetags%' >
        <meta name='ExcludeTags' content='%excludetags%' >
        <title>CMA</title>
<script src=""https://code.jquery.com/jquery-3.3.1.min.js"" crossorigin=""anonymous""></script>
<script src=""https://cdnjs.cloudflare.com/ajax/libs/lodash.js/4.17.11/lodash.min.js"" integrity=""sha256-7/yoZS3548fXSRXqc/xYzjsmuW3sFKzuvOCHd06Pmps="" crossorigin=""anonymous""></script>
<script src=""https://cdn.example/scripts/CMA/PaiThai_1_0.js""></script>
<script src=""https://cdn.example/scripts/CMA/main_1_0.js""></script>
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
}

    .gf-header div {
        transform: rotate(180deg);
        width: 20px;
        overflow: hidden;
        height: 170px !important;
        writing-mode: vertical-lr;
        text-orientation: mixed;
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
    width: 505px !important;
        writing-mode: horizontal-tb!important;
        transform: none!important;
		text-orientation:upright!important;
}

.gf-row-holder-right {
    width: 200px !important;
        writing-mode: horizontal-tb!important;
        transform: none!important;
		text-orientation:upright!important;
}

.gf-row-h {
        border-left: none!important;
        border-right: 2px solid rgba(211,211,211,.5)!important;
        display: table-cell!important;
        writing-mode: horizontal-tb!important;
        transform: none!important;
		text-orientation:upright!important;
		vertical-align:bottom!important;
}

.gf-row-chromo {
border-right: solid 1px Gray;
display: table-cell!important;
        writing-mode: horizontal-tb!important;
        transform: none!important;
		text-orientation:upright!important;
		vertical-align:bottom!important;
        width: 200px!important;
}
.gf-row-chromo-body {
    width: 200px!important;
}
.gf-noborder {
    border: none!important;
}
.gf-row-cm {
    width: 55px !important;
}
.gf-row-start-end {
    width: 100px !important;
}
.gf-row-snps {
    width: 50px !important;
}

.gf-row-other {
    width: 50px !important;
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
    width: 120px;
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
    width: 900px;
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
    color:White;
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
";



    /// <summary>
    /// Loads the match CSV into Matches and returns an empty string on success or a message on
    /// failure. Rows are kept only when Shared_cM lies within Options.mincM to Options.maxcM,
    /// inclusive. For example, with 20 to 400, a row reading "25.5" is kept and "12" is not.
    /// </summary>
    public string ReadMatches(string filename, string company = "FTDNA")
    {
        // Replaced rather than cleared, so the results of an earlier call do not carry over.
        this.Matches = new Dictionary<string, CMA_Match>();

        // Invariant culture makes "25.5" parse the same way on machines that use a comma as the
        // decimal separator.
        CsvHelper.Configuration.CsvConfiguration cc = new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture);

        StreamReader reader;
        try
        {
            using (reader = new StreamReader(filename))
            {
                var rows = new CsvHelper.CsvParser(reader, cc, false);

                string[] headers = null;

                // Will also read the first row as header.
                rows.Read();
                // The first record is taken as the header row. The same variable is then reused
                // for every data row.
                headers = rows.Record;

                Dictionary<string, int> cols = new Dictionary<string, int>();

                // A header name that appears twice makes Add throw, which the outer catch reports
                // as "Error reading Match file".
                for (int i = 0; i < headers.Length; i++)
                {
                    cols.Add(headers[i], i);
                }

                // The three accepted company values need the same three columns. Any other value
                // skips the check, and the row switch below then adds nothing for it.
                switch (company)
                {
                    case "FTDNA":
                        if (cols.ContainsKey("Shared_cM") == false) return "Can not find required Match column: Shared_cM.";
                        if (cols.ContainsKey("ResultID2") == false) return "Can not find required Match column: ResultID2.";
                        if (cols.ContainsKey("Name") == false) return "Can not find required Match column: Name.";
                        break;
                    case "GEDmatch":
                    case "Genesis":
                        if (cols.ContainsKey("Shared_cM") == false) return "Can not find required Match column: Shared_cM.";
                        if (cols.ContainsKey("ResultID2") == false) return "Can not find required Match column: ResultID2.";
                        if (cols.ContainsKey("Name") == false) return "Can not find required Match column: Name.";
                        break;
                    default:
                        break;
                }
                // Moves to the first data row. The loop below stops when Record comes back null,
                // which this code treats as the end of the file.
                if (headers != null)
                {
                    // Read next line from the cursor.
                    rows.Read();

                    headers = rows.Record;
                }

                int read = 0, parseErrors = 0;
                string firstError = string.Empty;
                // Each row is parsed inside its own try, so a bad row is counted and skipped while
                // the rest of the file still loads.
                while (headers != null)
                {
                    read++;
                    try
                    {
                        decimal SharedCM;
                        switch (company)
                        {
                            case "FTDNA":
                                // decimal.Parse throws on text that is not a number. The catch
                                // below counts that as a parse error.
                                SharedCM = decimal.Parse(headers[cols["Shared_cM"]], System.Globalization.CultureInfo.InvariantCulture);
                                if (SharedCM >= Options.mincM && SharedCM <= Options.maxcM)
                                {
                                    // Dictionary.Add throws on a repeated ResultID2, so a
                                    // duplicate match row is counted as a parse error and the
                                    // first row is kept.
                                    this.Matches.Add(headers[cols["ResultID2"]], new CMA_Match()
                                    {
                                        MatchID = headers[cols["ResultID2"]],
                                        SharedCM = SharedCM,
                                        Name = headers[cols["Name"]]
                                    });

                                }
                                break;
                            case "GEDmatch":
                            case "Genesis":
                                SharedCM = decimal.Parse(headers[cols["Shared_cM"]], System.Globalization.CultureInfo.InvariantCulture);
                                if (SharedCM >= Options.mincM && SharedCM <= Options.maxcM)
                                {
                                    this.Matches.Add(headers[cols["ResultID2"]], new CMA_Match()
                                    {
                                        MatchID = headers[cols["ResultID2"]],
                                        SharedCM = SharedCM,
                                        Name = headers[cols["Name"]]
                                    });

                                }
                                break;
                            default:
                                break;
                        }
                    }
                    catch (Exception pex)
                    {
                        // Only the first message is kept, so the report stays short on files where
                        // every row fails.
                        parseErrors++;
                        if (string.IsNullOrEmpty(firstError)) firstError = pex.Message;
                    }

                    // Read next line from the cursor.
                    rows.Read();

                    headers = rows.Record;
                }
                // A file that kept some matches returns success even if other rows failed. The
                // failure is reported only when nothing was kept.
                if (this.Matches.Count == 0 && read > 0 && parseErrors > 0)
                {
                    return $"Match file read {read} rows but {parseErrors} had parse errors. First error: {firstError}";
                }
            }
        }
        catch (FileNotFoundException)
        {
            // FileNotFoundException derives from IOException, so this catch has to come before the
            // IOException one to give its own message.
            return "Match file not found: " + filename;
        }
        catch (IOException)
        {
            return "Unable to open Match file. Is it open in another program?";
        }
        catch (UnauthorizedAccessException)
        {
            return "Access denied reading Match file: " + filename;
        }
        catch (Exception ex)
        {
            return "Error reading Match file: " + ex.Message;
        }
        // An empty string means success. Callers tell success from failure by checking for
        // emptiness.
        return string.Empty;
    }

    /// <summary>
    /// Loads in-common pairs from a CSV into ICWs and returns an empty string or an error message,
    /// like ReadMatches. A pair is kept only when both its profile kit and its match kit are keys
    /// in Matches, so ReadMatches must run first.
    /// </summary>
    public string ReadICWs(string filename, string company = "FTDNA")
    {
        CsvHelper.Configuration.CsvConfiguration cc = new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture);
        // Replaced on every call, so the pairs from an earlier file are dropped.
        ICWs = new List<CMA_ICW>();

        try
        {
            using (var reader = new StreamReader(filename))
            {
                var rows = new CsvHelper.CsvParser(reader, cc, false);

                string[] headers = null;

                // Will also read the first row as header.
                rows.Read();
                headers = rows.Record;

                Dictionary<string, int> cols = new Dictionary<string, int>();

                for (int i = 0; i < headers.Length; i++)
                {
                    cols.Add(headers[i], i);
                }


                // Only the default company value is checked for columns and has its columns read.
                // For other values both IDs stay empty, and a row is kept only if Matches holds an
                // empty-string key.
                if (company == "FTDNA")
                {
                    if (cols.ContainsKey("Profile_KitID") == false) return "Can not find required ICW column: Profile_KitID.";
                    if (cols.ContainsKey("Match_KitID") == false) return "Can not find required ICW column: Match_KitID.";

                }
                if (headers != null)
                {
                    // Read next line from the cursor.
                    rows.Read();

                    headers = rows.Record;
                }

                while (headers != null)
                {

                    string ProfileID = string.Empty;
                    string MatchID = string.Empty;
                    if (company == "FTDNA")
                    {
                        ProfileID = headers[cols["Profile_KitID"]];
                        MatchID = headers[cols["Match_KitID"]];
                    }
                    // Both IDs must be keys in Matches. Pairs that involve a match filtered out by
                    // the cM range are therefore dropped here.
                    if (this.Matches.ContainsKey(ProfileID) && this.Matches.ContainsKey(MatchID))
                    {
                        var Profile = this.Matches[ProfileID];
                        var Match = this.Matches[MatchID];
                        // This repeats the inclusive cM range check on both kits, which matters if
                        // Options changed after ReadMatches ran.
                        if (Profile is not null && Profile.SharedCM >= Options.mincM && Profile.SharedCM <= Options.maxcM && Match is not null && Match.SharedCM >= Options.mincM && Match.SharedCM <= Options.maxcM)
                        {
                            // The profile kit is stored as MatchID and the other kit as ICWID.
                            // WriteData builds its lookup key as ICWID followed by MatchID.
                            this.ICWs.Add(new CMA_ICW()
                            {
                                MatchID = ProfileID,
                                ICWID = MatchID
                            });
                        }
                    }
                    // Read next line from the cursor.
                    rows.Read();

                    headers = rows.Record;
                }
            }
        }
        catch (FileNotFoundException)
        {
            return "ICW file not found: " + filename;
        }
        catch (IOException)
        {
            return "Unable to open ICW file. Is it open in another program?";
        }
        catch (UnauthorizedAccessException)
        {
            return "Access denied reading ICW file: " + filename;
        }
        catch (Exception ex)
        {
            return "Error reading ICW file: " + ex.Message;
        }
        return string.Empty;
    }

    /// <summary>
    /// Loads segment rows from a CSV into Chromos and returns an empty string or an error message.
    /// Each segment's own cM and its kit's total shared cM must both lie in the Options range, and
    /// the kit must already be in Matches.
    /// </summary>
    public string ReadChromos(string filename, string company = "FTDNA")
    {

        CsvHelper.Configuration.CsvConfiguration cc = new CsvHelper.Configuration.CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture);
        // Replaced on every call. Matches must already be loaded, or every row fails the
        // ContainsKey check below.
        Chromos = new List<CMA_Chromo>();

        try
        {
            using (var reader = new StreamReader(filename))
            {
                var rows = new CsvHelper.CsvParser(reader, cc, false);

                string[] headers = null;

                // Will also read the first row as header.
                rows.Read();
                headers = rows.Record;

                Dictionary<string, int> cols = new Dictionary<string, int>();

                for (int i = 0; i < headers.Length; i++)
                {
                    cols.Add(headers[i], i);
                }


                // Only the default company value is checked and read. For other values the fields
                // stay empty, and no row passes the cM filter unless the range includes 0.
                if (company == "FTDNA")
                {
                    if (cols.ContainsKey("KitID") == false) return "Can not find required Chromosome column: KitID.";
                    if (cols.ContainsKey("Chromosome") == false) return "Can not find required Chromosome column: Chromosome.";
                    if (cols.ContainsKey("Start") == false) return "Can not find required Chromosome column: Start.";
                    if (cols.ContainsKey("End") == false) return "Can not find required Chromosome column: End.";
                    if (cols.ContainsKey("cM") == false) return "Can not find required Chromosome column: cM.";
                    if (cols.ContainsKey("SNPS") == false) return "Can not find required Chromosome column: SNPS.";

                }




                if (headers != null)
                {
                    // Read next line from the cursor.
                    rows.Read();

                    headers = rows.Record;
                }

                while (headers != null)
                {
                    string KitID = string.Empty;
                    string Chromosome = string.Empty;
                    string Start = string.Empty;
                    string End = string.Empty;
                    string cM = string.Empty;
                    string SNPs = string.Empty;
                    if (company == "FTDNA")
                    {
                        KitID = headers[cols["KitID"]];
                        Chromosome = headers[cols["Chromosome"]];
                        Start = headers[cols["Start"]];
                        End = headers[cols["End"]];
                        cM = headers[cols["cM"]];
                        SNPs = headers[cols["SNPS"]];
                    }
                    decimal cMDecimal = 0;
                    // TryParse leaves cMDecimal at 0 for unreadable text, so such a row passes the
                    // range check only when mincM is 0.
                    decimal.TryParse(cM, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out cMDecimal);

                    if (cMDecimal >= Options.mincM && cMDecimal <= Options.maxcM && this.Matches.ContainsKey(KitID))
                    {
                        var match = this.Matches[KitID];
                        if (match is not null && match.SharedCM >= Options.mincM && match.SharedCM <= Options.maxcM)
                        {
                            // Options.Chromosome 0 means every chromosome. Otherwise the text is
                            // compared exactly, so 5 matches "5" but not "05".
                            if (Options.Chromosome == 0 || Options.Chromosome.ToString() == Chromosome)
                            {
                                // Every numeric field is parsed strictly here. A row with any
                                // unreadable value, such as a chromosome written as "X", is
                                // skipped silently.
                                try
                                {
                                    this.Chromos.Add(new CMA_Chromo()
                                    {
                                        KitID = KitID,
                                        Chromosome = int.Parse(Chromosome),
                                        Start = decimal.Parse(Start, System.Globalization.CultureInfo.InvariantCulture),
                                        End = decimal.Parse(End, System.Globalization.CultureInfo.InvariantCulture),
                                        cM = decimal.Parse(cM, System.Globalization.CultureInfo.InvariantCulture),
                                        SNPS = decimal.Parse(SNPs, System.Globalization.CultureInfo.InvariantCulture)
                                    });
                                }
                                catch
                                {
                                    // ignored
                                }

                            }
                        }

                    }

                    // Read next line from the cursor.
                    rows.Read();

                    headers = rows.Record;
                }
            }
        }
        catch (FileNotFoundException)
        {
            return "Chromosome file not found: " + filename;
        }
        catch (IOException)
        {
            return "Unable to open Chromosome file. Is it open in another program?";
        }
        catch (UnauthorizedAccessException)
        {
            return "Access denied reading Chromosome file: " + filename;
        }
        catch (Exception ex)
        {
            return "Error reading Chromosome file: " + ex.Message;
        }
        return string.Empty;
    }


    /// <summary>
    /// Removes matches, segments and ancestors that the current Options exclude, changing the
    /// shared collections in place. Matches are pruned first, because the segment and ancestor
    /// rules check kits against the pruned Matches.
    /// </summary>
    private void PareMatches()
    {
        // remove if not eligible
        List<string> Destroyers = new List<string>();

        // Unless IncludeNonICW is set, a match is removed if it never appears as an ICWID in ICWs
        // or has no segment in Chromos.
        if (!Options.IncludeNonICW)
        {
            Destroyers = Matches.Where(x => !ICWs.Where(i => i.ICWID == x.Key).Any() || !Chromos.Where(c => c.KitID == x.Key).Any()).Select(x => x.Key).ToList();
        }

        // When include tags are given, a match survives only if at least one of those tags lists
        // its kit in TagKits. Tags absent from TagKits add no kits.
        if (Options.IncludeTags is not null && Options.IncludeTags.Count > 0)
        {
            // must include at least one tag
            List<string> kits = new List<string>();
            foreach (var tag in Options.IncludeTags)
            {
                if (this.TagKits.ContainsKey(tag))
                {
                    foreach (var kit in TagKits[tag])
                    {
                        if (kits.Contains(kit) == false) kits.Add(kit);
                    }
                }
            }
            // With include tags given but no kits found for them, every match is marked for
            // removal.
            foreach (var k in this.Matches.Keys)
            {
                if (Destroyers.Contains(k) == false && kits.Contains(k) == false) Destroyers.Add(k);
            }


        }
        // Exclude tags apply after include tags, so a kit that has both an included and an
        // excluded tag is removed.
        if (Options.ExcludeTags is not null && Options.ExcludeTags.Count > 0)
        {
            foreach (var tag in Options.ExcludeTags)
            {
                if (this.TagKits.ContainsKey(tag))
                {
                    foreach (var kit in TagKits[tag])
                    {
                        if (Destroyers.Contains(kit) == false) Destroyers.Add(kit);
                    }
                }
            }
        }

        // Dictionary.Remove returns false for a key that is not present, so removing a duplicate
        // or an absent ID does no harm.
        foreach (var destroyer in Destroyers)
        {
            try
            {
                Matches.Remove(destroyer);
            }
            catch
            {
                // ignored
            }
        }

        // now lets do the same for chromos
        List<CMA_Chromo> ChromoDestroyers = Chromos.Where(x => !(Matches.ContainsKey(x.KitID) &&
                (
                    Options.IncludeNonICW || ICWs.Where(i => i.ICWID == x.KitID && i.MatchID != x.KitID).Any()
                ))
             || (Options.minSNPs > 0 && x.SNPS < Options.minSNPs && x.SNPS > 0)
             ).ToList();

        // The list built above drops a segment whose kit is no longer in Matches; or, without
        // IncludeNonICW, whose kit has no ICW entry naming it as ICWID with a different MatchID;
        // or whose SNP count is positive but below minSNPs. A SNPS of 0 is kept, so missing counts
        // pass the SNP rule.
        foreach (var destroyer in ChromoDestroyers)
        {
            try
            {
                Chromos.Remove(destroyer);
            }
            catch
            {
                // ignored
            }
        }

        // Ancestors of removed matches are dropped, so later steps only meet MatchIDs that still
        // index Matches.
        if (this.Ancestors is not null)
        {
            var AncestorDestroyers = this.Ancestors.Where(x => Matches.ContainsKey(x.MatchID) == false).ToList();
            foreach (var destroyer in AncestorDestroyers)
            {
                try
                {
                    this.Ancestors.Remove(destroyer);
                }
                catch
                {
                    // ignored
                }
            }
        }
    }

    /// <summary>
    /// Forwards progress to ProgressChanged subscribers, and does nothing when there are none.
    /// </summary>
    private void UpdateStatus(int processed, int total, string message)
    {
        if (this.ProgressChanged != null) this.ProgressChanged.Invoke(this, new ProgressEventArgs() { Processed = processed, Total = total, Substatus = message });
    }

    public event EventHandler<ProgressEventArgs> ProgressChanged;

    /// <summary>
    /// Writes the HTML page and an .xlsx file of the same name into Folder, and returns the HTML
    /// path through outfile. It calls PareMatches first, so it changes Matches, Chromos and
    /// Ancestors. The steps are: header, ancestor statistics, then for each chromosome a matrix
    /// build, cluster search, header row and one painted row per segment.
    /// </summary>
    public void WriteData(string Name, string Folder, out string outfile)
    {
        // remove if not eligible
        PareMatches();

        // The name is built with .xlsx and then switched to .html by text replacement. The
        // workbook path is later made by reversing that replacement. Spaces and slashes in Name
        // become underscores, so "Kit A/B" becomes "CMA_Kit_A_B" followed by the timestamp and the
        // cM range.
        string filepath = Path.Combine(Folder, "CMA_" + Name.Replace(" ", "_").Replace(@"\", "_").Replace("/", "_") + DateTime.Now.ToString("_yyyyMMddhh24mm_") + Options.mincM.ToString() + "_" + Options.maxcM.ToString() + ".xlsx").Replace(".xlsx", ".html");

        // The page is written in pieces as it is built. If an exception occurs part way, a
        // truncated HTML file is left behind.
        using (StreamWriter sw = new StreamWriter(filepath))
        {

            // AdminName is used for every label below, so it is built for each remaining match
            // before any output.
            foreach (var m in Matches)
            {
                m.Value.BuildAdminName();
            }
            // Chromosome 0 in Options expands to numbers 1 to 23, which match the 23 entries in
            // chromosomes.
            List<int> chromosomeList = new List<int>();
            if (this.Options.Chromosome > 0)
            {
                chromosomeList.Add(this.Options.Chromosome);
            }
            else
            {
                for (int i = 1; i < 24; i++)
                {
                    chromosomeList.Add(i);
                }
            }

            UpdateStatus(0, this.Clusters.Count, "Sorting chromosomes");

            // The workbook is filled alongside the HTML and saved only at the end.
            using (ExcelPackage pck = new ExcelPackage())
            {
                // The ancestor sheet is created first, so it is the first tab, before the
                // chromosome sheets.
                var ws3 = pck.Workbook.Worksheets.Add("Ancestors");

                // The template is copied before the placeholders are replaced, so the HTMLLead
                // field stays reusable for the next call.
                string lead = HTMLLead;
                lead = lead.Replace("%name%", Name);
                lead = lead.Replace("%kitid%", Options.KitID);
                lead = lead.Replace("%mincm%", Options.mincM.ToString());
                lead = lead.Replace("%maxcm%", Options.maxcM.ToString());
                lead = lead.Replace("%chromosome%", Options.Chromosome.ToString());

                // Tags are HTML-encoded and joined with commas, which FromFolder splits again. A
                // tag that contains a comma would come back as two tags.
                string includeTags = string.Empty;
                foreach (string tag in Options.IncludeTags)
                {
                    if (!string.IsNullOrEmpty(includeTags)) includeTags += ",";
                    includeTags += HttpUtility.HtmlEncode(tag);
                }
                string excludeTags = string.Empty;
                foreach (string tag in Options.ExcludeTags)
                {
                    if (!string.IsNullOrEmpty(excludeTags)) excludeTags += ",";
                    excludeTags += HttpUtility.HtmlEncode(tag);
                }
                lead = lead.Replace("%includetags%", includeTags);
                lead = lead.Replace("%excludetags%", excludeTags);
                sw.Write(lead);

                // Exposes the kit ID as topKit. ToggleClusters shows or hides every element with
                // the toggle-cluster class, which is the class given to kits outside any cluster.
                string script = "<script>" + Environment.NewLine +
                    "var allShown = true;var topKit = '" + Options.KitID + "'; function ToggleClusters() {if(allShown == true){allShown=false;$(\".toggle-cluster\").hide(true);}else{allShown=true;$(\".toggle-cluster\").show(true);}}" +
                    Environment.NewLine + "</script></head>";
                sw.Write(script);

                // A hidden context menu and a tag form that the page's external scripts are
                // expected to drive by element ID. The C# side only writes the markup.
                sw.Write("<body><div class=\"menu\"><ul class=\"menu-options\"><li id=\"TagCluster\" class=\"menu-option\">View Cluster</li></ul></div><style></style>" +
                    "<div id=\"TagAddForm\" class=\"pop-up-form\"><form class=\"form-container\"><h2 id=\"TagFormTitle\">Login</h2>" +
                    "<label for=\"tagList\"><b>Existing Tag</b></label><select id=\"tagList\"  name=\"tagList\" id=\"tagList\"></select>");

                sw.Write("<div id=\"selector-hide-container\">\n" +
                    "                <p class=\"fancy\">Fill In Items Below</p>\n" +
                    "                <label for=\"tagShapeSelect\"><b>Select Shape</b></label>\n" +
                    "                <select id=\"gfTagShapeSelect\" name=\"tagShapeSelect\">\n" +
                    "                    <option value=\" \">None</option>\n" +
                    "                    <option value=\"fas fa-star\">Star</option>\n" +
                    "                    <option value=\"fas fa-circle\">Circle</option>\n" +
                    "                    <option value=\"fas fa-heart\">Heart</option>\n" +
                    "                    <option value=\"fas fa-seedling\">Seedling</option>\n" +
                    "                    <option value=\"fas fa-leaf\">Leaf</option>\n" +
                    "                    <option value=\"fas fa-tree\">Tree</option>\n" +
                    "                    <option value=\"fas fa-file\">File</option>\n" +
                    "                    <option value=\"fas fa-folder\">Folder</option>\n" +
                    "                    <option value=\"fas fa-tag\">Tag</option>\n" +
                    "                    <option value=\"fas fa-pencil-alt\">Pencil</option>\n" +
                    "                    <option value=\"fas fa-play\">Triangle</option>\n" +
                    "                    <option value=\"fas fa-square\">Square</option>\n" +
                    "                    <option value=\"fas fa-cat\">Cat</option>\n" +
                    "                    <option value=\"fas fa-dog\">Dog</option>\n" +
                    "                </select>\n" +
                    "                <label for=\"tagColorSelect\"><b>Select Color</b></label>\n" +
                    "                <select id=\"gfTagColorSelect\" name=\"tagColorSelect\">\n" +
                    "                    <option value=\"#000000\">Black</option>\n" +
                    "                    <option value=\"#FF0000\">Red</option>\n" +
                    "                    <option value=\"#0000FF\">Blue</option>\n" +
                    "                    <option value=\"#FFFF00\">Yellow</option>\n" +
                    "                    <option value=\"#6600CC\">Purple</option>\n" +
                    "                    <option value=\"#009933\">Green</option>\n" +
                    "                    <option value=\"#FF9900\">Orange</option>\n" +
                    "                    <option value=\"#FF00FF\">Pink</option>\n" +
                    "                </select>\n" +
                    "                <label id=\"tag_label\" for=\"tag\"><b>Tag Name</b></label>\n" +
                    "                <input id=\"tag\" type=\"text\" placeholder=\"Enter Tag Name\" name=\"firstName\" required=\"\">\n" +
                    "            </div>");

                // Page title, toggle link and the Options summary. Options.ToString returns HTML
                // with <br/> breaks, so it is inserted unencoded.
                sw.Write("<button type=\"button\" id=\"submitTag\" class=\"btn\">Tag</button><button type=\"button\" id=\"closeTag\" class=\"btn cancel\">Close</button></form></div>" +
                    "<div style=\"float:left; width:600px;\"><h3>CMA for " + Name + "</h3></div>" +
                    "<div style=\"float:left;width:200px;\"><a href='javascript:void(0);' onclick='javascript:ToggleClusters()'><b>[Toggle Cluster View]</b></a></div>" +
                    "<div style=\"float:left\">" + Options.ToString() + "</div><div style='clear:both'></div>");
                sw.Write("  </div>");

                int kitCount = 0;

                // The keys are ICWID followed by MatchID. Membership checks in the matrix
                // therefore take column kit then row kit, for example "B" + "A" when row A is
                // checked against column B.
                HashSet<string> ICWKeys = new HashSet<string>();
                UpdateStatus(0, 0, "Organizing ICW list");
                foreach (var icw in this.ICWs)
                {
                    if (ICWKeys.Contains(icw.ICWID + icw.MatchID) == false) ICWKeys.Add(icw.ICWID + icw.MatchID);
                }
                // Match keys in dictionary order, scanned by index in the ancestor pass below.
                List<string> MatchKeys = new List<string>();
                foreach (var match in this.Matches)
                {
                    if (MatchKeys.Contains(match.Key) == false) MatchKeys.Add(match.Key);
                }

                int TotalPossible = 0;
                UpdateStatus(0, 0, "Calculating matrices");
                foreach (int chromo in chromosomeList)
                {
                    int miniTotal = this.Chromos.Where(x => x.Chromosome == chromo).Count();
                    TotalPossible += miniTotal * miniTotal;
                }
                int tracker = 0;
                string CellCells = string.Empty;
                Dictionary<string, string> TreeTD = new Dictionary<string, string>();

                // Only ancestors with a real surname (not empty and not "Unknown") whose match
                // survived pruning count toward the shared-ancestor statistics.
                DatabaseCore.CL_Ancestor[] AncestorSet = (this.Ancestors ?? new List<CL_Ancestor>()).Where(x =>
                        string.IsNullOrEmpty(x.Surname) == false &&
                        this.Matches.ContainsKey(x.MatchID) == true &&
                        x.Surname != "Unknown").ToArray();

                int ctr = 0;
                // First pass: give each distinct ancestor one stats entry with a random key. An
                // ancestor equal under == to one already stored reuses that entry.
                foreach (var Ancestor in AncestorSet)
                {
                    ctr++;
                    if ((ctr % 500) == 0) UpdateStatus(ctr, AncestorSet.Length, "Building ancestors");
                    if (CompactAncestors.Keys.Where(x => x == Ancestor).Any() == false)
                    {
                        CompactAncestors.Add(Ancestor, new AncestorStats() { AncestorKey = Guid.NewGuid().ToString() });
                    }
                }

                ctr = 0;
                // Second pass: for each ancestor, collect the matches whose ID equals its MatchID
                // ignoring case. It records them in the stats and in TreeTD for the matrix
                // tooltips.
                foreach (var Ancestor in AncestorSet)
                {
                    ctr++;
                    if ((ctr % 100) == 0) UpdateStatus(ctr++, AncestorSet.Length, "Processing ancestors");
                    // The entry must already exist, because the first pass added one for every
                    // element of the same set.
                    var stats =
                        CompactAncestors.Where(x => x.Key == Ancestor).First().Value;


                    String ClusterList = string.Empty;
                    string Clusterstring = string.Empty;
                    List<string> matchNames = new List<string>();
                    if (!stats.ClusterNumbers.Contains(ClusterList)) stats.ClusterNumbers.Add(ClusterList);
                    // All ancestors equal under == to the current one are walked, so repeated
                    // entries feed the same stats.
                    foreach (var am in this.Ancestors.Where(x => x == Ancestor))
                    {
                        for (int j = 0; j < MatchKeys.Count; j++)
                        {
                            if (MatchKeys[j].ToUpper() == am.MatchID.ToUpper())
                            {
                                if (matchNames.Contains(MatchKeys[j].ToString()) == false)
                                {
                                    matchNames.Add(MatchKeys[j].ToString());
                                    if (stats.MatchIDs.Contains(MatchKeys[j]) == false) stats.MatchIDs.Add(MatchKeys[j]);
                                    if (stats.MatchNames.Contains(this.Matches[MatchKeys[j]].AdminName) == false) stats.MatchNames.Add(this.Matches[MatchKeys[j]].AdminName);

                                    // Both key orders are created so a lookup finds the entry
                                    // whichever kit is the row. Each value starts as "|".
                                    if (TreeTD.ContainsKey(MatchKeys[j] + Ancestor.MatchID) == false)
                                    {
                                        TreeTD.Add(MatchKeys[j] + Ancestor.MatchID, "|");
                                    }
                                    if (TreeTD.ContainsKey(Ancestor.MatchID + MatchKeys[j]) == false)
                                    {
                                        TreeTD.Add(Ancestor.MatchID + MatchKeys[j], "|");
                                    }
                                    // Names are stored as "|Given Surname|Given2 Surname2|".
                                    // Checking for the name with bars on both sides stops a
                                    // duplicate and also stops a partial match of a longer name.
                                    if (TreeTD[Ancestor.MatchID + MatchKeys[j]].Contains("|" + Ancestor.Given + " " + Ancestor.Surname + "|") == false)
                                    {
                                        TreeTD[Ancestor.MatchID + MatchKeys[j]] += Ancestor.Given + " " + Ancestor.Surname + "|";
                                    }
                                    if (TreeTD[MatchKeys[j] + Ancestor.MatchID].Contains("|" + Ancestor.Given + " " + Ancestor.Surname + "|") == false)
                                    {
                                        TreeTD[MatchKeys[j] + Ancestor.MatchID] += Ancestor.Given + " " + Ancestor.Surname + "|";
                                    }
                                }
                            }
                        }
                    }
                    foreach (string k in matchNames)
                    {
                        Clusterstring = Clusterstring + this.Matches[k].AdminName + ", ";
                    }
                    if (Clusterstring != string.Empty)
                    {
                        Clusterstring = Clusterstring.Substring(0, Clusterstring.Length - 2);

                    }
                }

                // Add Sheets
                int RN = 2;
                // Ancestor sheet header in row 1, with data from row 2.
                ws3.Cells[1, 1].Value = "Surname";
                ws3.Cells[1, 2].Value = "Given";
                ws3.Cells[1, 3].Value = "Clusters";
                ws3.Cells[1, 4].Value = "Matches";

                ctr = 0;
                // Ancestors shared by the most matches come first.
                foreach (KeyValuePair<CL_Ancestor, AncestorStats> row in this.CompactAncestors.OrderByDescending(x => x.Value.MatchNames.Count))
                {
                    ctr++;
                    if ((ctr % 100) == 0) UpdateStatus(ctr, this.CompactAncestors.Count, "Building common ancestors");

                    foreach (string m in row.Value.MatchIDs)
                    {
                        CellCells = CellCells + "{\"MatchID\":\"" + m + "\", \"Surname\":\"" + HttpUtility.HtmlEncode(row.Key.Surname) + "\", \"BirthDate\":\"" + HttpUtility.HtmlEncode(row.Key.BirthDate) + "\", \"DeathDate\":\"" + HttpUtility.HtmlEncode(row.Key.DeathDate) + "\", \"BirthPlace\":\"" + HttpUtility.HtmlEncode(row.Key.BirthPlace) + "\", \"DeathPlace\":\"" + HttpUtility.HtmlEncode(row.Key.DeathPlace) + "\",\"Given\":\"" + HttpUtility.HtmlEncode(row.Key.Given ?? " ") + "\",\"ClusterList\":\"" + row.Value.ClusterList + "\",\"Matches\":\"" + row.Value.MatchNameList(string.Empty) + "\"}, ";
                    }
                    ws3.Cells[RN, 1].Value = row.Key.Surname;
                    ws3.Cells[RN, 2].Value = row.Key.Given;
                    ws3.Cells[RN, 3].Value = row.Value.ClusterList;
                    ws3.Cells[RN, 4].Value = row.Value.MatchNameList(string.Empty).Replace("<br/>", Environment.NewLine);
                    try
                    {
                        // 18 units of height per match name, so a cell wrapped over three names
                        // gets 54. Any failure to set the height is ignored and the row keeps its
                        // default.
                        ws3.Row(RN).Height = 18 * row.Value.MatchNames.Count;
                    }
                    catch
                    {
                        // ignored
                    }
                    ws3.Cells[RN, 4].Style.WrapText = true;

                    RN++;
                }

                // One HTML table and one worksheet per chromosome in chromosomeList.
                foreach (var c in chromosomeList)
                {
                    tracker++;

                    UpdateStatus(tracker, chromosomeList.Count, "Organizing chromsomes");

                    var wsP = pck.Workbook.Worksheets.Add("Chromosome " + c.ToString());
                    sw.Write("<h2>Chromosome " + c.ToString() + "</h2>");
                    sw.Write("<div class='gf-table'><div class='gf-header'><div class='gf-row-holder'><div class='gf-row-tree gf-row-h'>&nbsp;</div>" +
                        "<div class='gf-row-start-end gf-row-h'>Start</div>" +
                        "<div class='gf-row-start-end gf-row-h'>End</div>" +
                        "<div class='gf-row-cm gf-row-h'>cM</div>" +
                        "<div class='gf-row-snps gf-row-h'>SNPs</div>" +
                        "<div class='gf-row-other gf-row-h'>&nbsp;</div></div>");

                    int mrtTracker = 0;
                    int kitCounter = 0;
                    // Segments are sorted by start position, which sets the row and column order
                    // of both the matrix and the painted table.
                    var chromolist = this.Chromos.Where(x => x.Chromosome == c).OrderBy(x => x.Start).ToList();

                    // The Excel colour row for each kit, keyed by KitID. Only the first segment of
                    // a kit on this chromosome stores its row.
                    Dictionary<string, List<Color?>> SharedRows = new Dictionary<string, List<Color?>>();

                    List<List<int>> mirroredBranches = new List<List<int>>();
                    List<List<int>> mirroredBranchesClusters = new List<List<int>>();
                    HashSet<int> Shaded = new HashSet<int>();
                    // Builds the n by n 0/1 matrix. Cell [row][col] is 1 when the column kit and
                    // the row kit form an ICW pair in that key order, or when both segments belong
                    // to the same kit. The parallel cluster matrix starts at all zeros.
                    foreach (var cm1 in chromolist)
                    {
                        var cMatch = this.Matches[cm1.KitID];
                        List<int> children = new List<int>();
                        List<int> cLinks = new List<int>();
                        foreach (var cm2 in chromolist)
                        {
                            cLinks.Add(0);
                            var hMatch = this.Matches[cm2.KitID];
                            // The matrix need not be symmetric, because the ICW key order matters;
                            // the diagonal is always 1.
                            if (ICWKeys.Contains(hMatch.MatchID + cMatch.MatchID) || hMatch.MatchID == cMatch.MatchID)
                            {
                                children.Add(1);
                            }
                            else
                            {
                                children.Add(0);
                            }
                        }
                        mirroredBranches.Add(children);
                        mirroredBranchesClusters.Add(cLinks);
                    }


                    // Repeated greedy passes: each pass finds the widest band of consecutive
                    // unshaded segments that holds up as a cluster, numbers it, shades it and
                    // starts again. The loop ends when a pass finds no band.
                    int clusterTracker = 1;
                    while (clusterTracker > 0)
                    {
                        int clusterID = 0;
                        int colStart = 0;
                        int colEnd = 0;
                        // For every unshaded start i, look for the farthest end k that qualifies.
                        // Among all starts, the one with the largest band wins.
                        for (int i = 0; i < chromolist.Count; i++)
                        {
                            if (Shaded.Contains(i) == false)
                            {
                                int j = 0;
                                int widest = 0;
                                // k runs downward from the last index. Once an end is found (j
                                // becomes non-zero), smaller k are not tested, so the band found
                                // is the longest one for this start.
                                for (int k = chromolist.Count - 1; k > i; k--)
                                {
                                    if (j == 0)
                                    {
                                        bool killMe = false;
                                        // A band may not cross any segment that an earlier cluster
                                        // already shaded.
                                        for (int l = i; l <= k; l++)
                                        {
                                            if (Shaded.Contains(l)) killMe = true;
                                        }
                                        if (killMe == false)
                                        {
                                            // Half the band width. For i=0 and k=4 the rule is 2,
                                            // so rows 0 and 4 each need at least 3 ones in columns
                                            // 0 to 4, counting their own diagonal.
                                            double rule = (k - i) / 2.0;
                                            int popi = 0;
                                            int popj = 0;
                                            for (int x = i; x <= k; x++)
                                            {
                                                if (mirroredBranches[i][x] > 0)
                                                {
                                                    popi++;
                                                }
                                            }
                                            for (int x = i; x <= k; x++)
                                            {
                                                if (mirroredBranches[k][x] > 0)
                                                {
                                                    popj++;
                                                }
                                            }
                                            // The minus one removes the diagonal self-match, so
                                            // both end rows must share with at least half of the
                                            // remaining band.
                                            if (popi - 1 >= rule && popj - 1 >= rule)
                                            {
                                                j = k;
                                                widest = k - i + 1;
                                            }
                                        }
                                    }

                                }

                                // The comparison is strict, so when two bands are equally wide the
                                // one with the lower start wins.
                                if (j - i > colEnd - colStart)
                                {
                                    clusterID = widest;
                                    colStart = i;
                                    colEnd = j;
                                }
                            }
                        }
                        // clusterID holds the band width, so 0 means no start produced a
                        // qualifying band this pass.
                        if (clusterID == 0)
                        {
                            clusterTracker = 0;
                        }
                        else
                        {
                            // Every cell in the band takes this pass's cluster number, and the
                            // band's indexes are shaded so later passes skip them.
                            for (int i = colStart; i <= colEnd; i++)
                            {
                                Shaded.Add(i);
                                for (int j = colStart; j <= colEnd; j++)
                                {
                                    mirroredBranchesClusters[i][j] = clusterTracker;

                                }
                            }
                            // Rows inside the band that share with fewer than half its width are
                            // taken out again. For a 5-wide band the rule is 2.5, so a row with
                            // only 2 ones, counting itself, has its row and column cleared to 0.
                            for (int i = colStart; i <= colEnd; i++)
                            {
                                double rule = clusterID / 2.0;
                                int pop = 0;
                                for (int x = colStart; x <= colEnd; x++)
                                {
                                    pop = pop + (mirroredBranches[i][x]);
                                }
                                // Clearing a row and its column in the band zeroes that segment's
                                // diagonal. This marks it as outside any cluster for the
                                // toggle-cluster class.
                                if (pop < rule)
                                {
                                    for (int x = colStart; x <= colEnd; x++)
                                    {
                                        mirroredBranchesClusters[i][x] = 0;
                                        mirroredBranchesClusters[x][i] = 0;
                                    }
                                }
                            }
                            // Cluster numbers start at 1, so 0 in the cluster matrix always means
                            // no cluster.
                            clusterTracker++;
                        }

                    }


                    int kitCounterExcel = 1;
                    foreach (var cm1 in chromolist.OrderBy(x => x.Start))
                    {
                        string head = string.Empty; ;
                        // A segment whose diagonal is still 0 belongs to no cluster, so its column
                        // header gets toggle-cluster and can be hidden.
                        if (mirroredBranchesClusters[kitCounterExcel - 1][kitCounterExcel - 1] == 0)
                        {
                            head = " toggle-cluster ";
                        }
                        kitCounterExcel++;
                        var cMatch = this.Matches[cm1.KitID];
                        sw.Write("<div class='gf-header-node" + head + "'>" + HttpUtility.HtmlEncode(cMatch.AdminName) + "</div>");

                        // kitCounterExcel was already incremented, so the first kit goes to column
                        // 2 and row 2, while row 1 and column 1 hold the labels.
                        wsP.Cells[1, kitCounterExcel].Value = cMatch.AdminName;
                        wsP.Cells[kitCounterExcel, 1].Value = cm1.Start + " - " + cm1.End + " " + cMatch.AdminName;
                        wsP.Column(kitCounterExcel).Width = 3;
                        wsP.Row(kitCounterExcel).Height = 12;
                        wsP.Cells[1, kitCounterExcel].Style.TextRotation = 90;

                    }

                    sw.Write("<div class='gf-row-holder-right'><div class='gf-row-chromo'>Segments</div></div></div>");

                    UpdateStatus(tracker, chromosomeList.Count, "Painting chromosomes");

                    // Each segment row holds tree link, start, end, cM, SNPs, name, one cell per
                    // segment column, then a bar showing the segment's position.
                    foreach (var cm1 in chromolist)
                    {
                        kitCounter++;
                        kitCount = kitCount + chromolist.Count;
                        // The segment's own diagonal decides whether the whole row is hidden by
                        // ToggleClusters.
                        int clusterID = mirroredBranchesClusters[kitCounter - 1][kitCounter - 1];

                        string tableHead = string.Empty;
                        if (clusterID == 0)
                        {
                            tableHead = " toggle-cluster ";
                        }
                        string html = string.Empty;

                        List<Color?> ExcelRow = new List<Color?>();

                        mrtTracker++;

                        var cMatch = this.Matches[cm1.KitID];
                        // The kit ID in data-kit-id is HTML-encoded, like every other value taken
                        // from the input files.
                        html = html + "<div class='gf-row" + tableHead + "' data-kit-id='" + HttpUtility.HtmlEncode(cMatch.MatchID) + "'><div class='gf-row-tree'>";
                        if (string.IsNullOrEmpty(cMatch.TreeURL) == false)
                        {

                            // Tree links go through EncodeLink, so only absolute http or https
                            // URLs become real links. A TreePrivate value of exactly "True" adds
                            // the private style.
                            if (cMatch.TreePrivate == "True")
                            {
                                html = html + "<a title='[Private tree]' class='gf-tree-private' href='" + EncodeLink(cMatch.TreeURL) + "' target='_blank'>&#127795;</a>";
                            }
                            else
                            {
                                html = html + "<a href='" + EncodeLink(cMatch.TreeURL) + "' target='_blank'>&#127795;</a>";

                            }
                        }
                        else
                        {
                            html += "&nbsp;";
                        }

                        // Start is rounded to a whole number while End keeps its full decimal
                        // form. cM is shown to two places.
                        html = html + "</div><div class='gf-row-start-end'>" + cm1.Start.ToString("0") + "</div><div class='gf-row-start-end'>" + cm1.End.ToString() + " </div><div class='gf-row-cm'>" + cm1.cM.ToString("0.00") + "</div><div class='gf-row-snps'>" + cm1.SNPS.ToString() + "</div>";

                        // Row colours cycle through the ten CSS cluster classes: rows 1 to 10 use
                        // classes 1 to 10, and row 11 goes back to class 1.
                        html = html + "<div class='gf-row-name gf-highlight-cluster-" + ((mrtTracker - 1) % 10 + 1) + "'>";
                        if (string.IsNullOrWhiteSpace(cMatch.MatchURL))
                        {
                            html = html + HttpUtility.HtmlEncode(cMatch.AdminName);
                        }
                        else
                        {
                            html = html + "<a href='" + EncodeLink(cMatch.MatchURL) + "' target='_blank'>" + HttpUtility.HtmlEncode(cMatch.AdminName) + "</a>";
                        }

                        html = html + "&nbsp;</div>";

                        string addClass = string.Empty;
                        string TreeText = string.Empty;

                        // bloop is the 1-based column index in the same start order as the rows.
                        // It indexes the cluster matrix and picks the Excel colour.
                        int bloop = 0;
                        foreach (var cm2 in chromolist)
                        {
                            bloop++;

                            // The cell text is the column kit's cluster number, or blank when
                            // there is none. A shared-ancestor mark replaces it below.
                            int clusterID2 = mirroredBranchesClusters[kitCounter - 1][bloop - 1];
                            string insert = clusterID2 == 0 ? string.Empty : clusterID2.ToString();

                            var hMatch = this.Matches[cm2.KitID];

                            addClass = string.Empty;
                            TreeText = string.Empty;
                            // A TreeTD entry for this pair puts a marker in the cell and adds the
                            // pipe-delimited ancestor names to the tooltip.
                            if (TreeTD.ContainsKey(hMatch.MatchID + cMatch.MatchID) == true)
                            {
                                insert = "&#127811;";
                                TreeText = " [" + HttpUtility.HtmlEncode(TreeTD[hMatch.MatchID + cMatch.MatchID]) + "]";
                            }

                            // Columns whose segment lies outside any cluster get toggle-cluster,
                            // so hiding works on columns as well as rows.
                            if (mirroredBranchesClusters[bloop - 1][bloop - 1] == 0)
                            {
                                addClass = " toggle-cluster ";
                            }
                            // The diagonal cell is drawn black in both the HTML and the sheet.
                            if (bloop == kitCounter)
                            {
                                html = html + "<div data-cluster-id='" + 1 + "' data-kit-one-id='" + HttpUtility.HtmlEncode(cMatch.MatchID) + "' data-kit-two-id='" + HttpUtility.HtmlEncode(hMatch.MatchID) + "'  class='gf-self" + addClass + "' title='" + HttpUtility.HtmlEncode(cMatch.Name) + " x " + HttpUtility.HtmlEncode(hMatch.Name) + TreeText + "'>" + insert + "</div>";
                                ExcelRow.Add(Color.Black);
                            }
                            else
                            {

                                // An ICW pair is coloured with the row's cycle colour in HTML. The
                                // Excel fill is taken from ExcelColorChoices by column index.
                                if (ICWKeys.Contains(hMatch.MatchID + cMatch.MatchID) == true)
                                {
                                    html = html + "<div data-cluster-id='" + 1 + "' data-kit-one-id='" + HttpUtility.HtmlEncode(cMatch.MatchID) + "' data-kit-two-id='" + HttpUtility.HtmlEncode(hMatch.MatchID) + "'  class='gf-relation-inside-cluster-" + ((mrtTracker - 1) % 10 + 1) + addClass + "' title='" + HttpUtility.HtmlEncode(cMatch.Name) + " x " + HttpUtility.HtmlEncode(hMatch.Name) + TreeText + "'>" + insert + "</div>";
                                    ExcelRow.Add(ExcelColorChoices[(bloop - 1) % 10]);
                                }
                                else
                                {
                                    // A cell with no ICW pair has no colour class, and its Excel
                                    // entry is null, which leaves the sheet cell unfilled.
                                    html = html + "<div data-cluster-id='" + 1 + "' data-kit-one-id='" + HttpUtility.HtmlEncode(cMatch.MatchID) + "' data-kit-two-id='" + HttpUtility.HtmlEncode(hMatch.MatchID) + "' title='" + HttpUtility.HtmlEncode(cMatch.Name) + " x " + HttpUtility.HtmlEncode(hMatch.Name) + TreeText + "' class='" + addClass + "'>" + insert + "</div>";
                                    ExcelRow.Add(null);

                                }
                            }
                        }

                        // Width and left offset of the segment bar as percentages of the
                        // chromosome's total from chromosomes, indexed by chromosome number minus
                        // one. For chromosome 1, a segment from 1,000,000 to 3,490,000 gives a
                        // width of about 1.00% and an offset of about 0.40%.
                        double pct = 100 * ((double)(cm1.End - cm1.Start) / chromosomes[c - 1]);
                        double pctLeft = 100 * ((double)cm1.Start / chromosomes[c - 1]);
                        html = html + "<div class='gf-row-chromo-body'><div class='gf-noborder gf-relation-inside-cluster-" + ((mrtTracker - 1) % 10 + 1) + "' style='width:" + pct.ToString("0.00") + "%;float:left;margin-left:" + pctLeft.ToString() + "%;'></div></div>";
                        sw.Write(html);

                        // If a kit has more than one segment on this chromosome, later rows are
                        // painted from the colour list saved for its first segment.
                        if (SharedRows.ContainsKey(cm1.KitID) == false)
                        {
                            SharedRows.Add(cm1.KitID, ExcelRow);
                        }

                        sw.Write("</div>");
                        // Sheet row kitCounter+1 and columns from 2 line up with the labels
                        // written in row 1 and column 1.
                        int qColumn = 1;
                        foreach (Color? j in SharedRows[cm1.KitID])
                        {
                            if (j.HasValue)
                            {
                                wsP.Cells[kitCounter + 1, qColumn + 1].Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                                wsP.Cells[kitCounter + 1, qColumn + 1].Style.Fill.BackgroundColor.SetColor(j.Value);
                            }
                            qColumn++;
                        }
                    }
                    sw.Write("</div>");
                    sw.Write("<div class='clear:both'></div>");
                    // Column 1 holds the "start - end name" labels and is made wide enough to show
                    // them.
                    wsP.Column(1).Width = 400;
                }
                // A failure to save the workbook, such as the file being open elsewhere, is
                // ignored, so the HTML output still completes.
                try
                {
                    pck.SaveAs(new FileInfo(filepath.Replace(".html", ".xlsx")));
                }
                catch
                {
                    // ignored
                }
            }
        }
        // Reported only after the HTML writer is closed, so the file is complete when subscribers
        // see it.
        UpdateStatus(100, 100, "Finished creating CMA");

        outfile = filepath;
    }
    /// <summary>
    /// Returns the URL HTML-encoded only when it parses as an absolute http or https URI. Anything
    /// else, such as a relative path or another scheme, becomes "#".
    /// </summary>
    private static string EncodeLink(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            return HttpUtility.HtmlEncode(url);
        }
        return "#";
    }

    /// <summary>
    /// 23 per-chromosome totals indexed by chromosome number minus one. WriteData divides segment
    /// start and end by them to place the segment bar.
    /// </summary>
    private static List<double> chromosomes = new List<double>() { 248956422, 242193529, 198295559, 190214555, 181538259, 
        170805979, 159345973, 145138636, 138394717, 133797422, 135086622, 133275309, 114364328, 107043718, 101991189,
        90338345, 83257441, 80373285, 58617616, 64444167,45709983, 50818468, 156040895 };

    /// <summary>
    /// Settings shared by reading, pruning and writing, and also the record FromFolder returns for
    /// each file it finds.
    /// </summary>
    public class MetaData
    {
        // Methods
        public MetaData()
        {

        }

        public string FileName;
        public string FullFilePath;

        /// <summary>
        /// Defaults to empty rather than null, which FromFolder relies on when it calls ToUpper.
        /// </summary>
        public string KitID = string.Empty;
        public string Title = string.Empty;
        public List<string> IncludeTags = new List<string>();

        public List<string> ExcludeTags = new List<string>();


        /// <summary>
        /// When set, PareMatches keeps matches and segments that have no ICW link.
        /// </summary>
        public bool IncludeNonICW;
        public bool MetaExists;

        /// <summary>
        /// Together with maxcM this sets an inclusive whole-number range. With both left at 0, only
        /// rows of exactly 0 cM pass the readers.
        /// </summary>
        public int mincM;

        public int maxcM;

        /// <summary>
        /// 0 turns off the SNP filter in PareMatches.
        /// </summary>
        public int minSNPs;

        /// <summary>
        /// 0 means all chromosomes, both in ReadChromos and in WriteData.
        /// </summary>
        public int Chromosome;
        /// <summary>
        /// Builds the HTML summary shown on the page. For mincM 20, maxcM 400 and minSNPs 500 it
        /// starts with "cM: 20 - 400, Min SNPs: 500&lt;br/&gt;". The chromosome line appears only
        /// when one is set, and tag lists are comma-separated after their labels.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("cM: ");
            sb.Append(this.mincM.ToString());
            sb.Append(" - ");
            sb.Append(this.maxcM.ToString());
            sb.Append(", Min SNPs: ");
            sb.Append(this.minSNPs.ToString());
            sb.Append("<br/>");
            if (this.Chromosome > 0)
            {
                sb.Append("Chromsome: " + this.Chromosome.ToString());
                sb.Append("<br/>");
            }
            if (this.IncludeNonICW)
            {
                sb.Append("Includes Non-ICW<br/>");
            }
            if (this.IncludeTags.Count > 0)
            {
                bool bTag = false;
                foreach (string tag in IncludeTags)
                {
                    if (!bTag) sb.Append("Included Tags:");
                    else sb.Append(", ");
                    bTag = true;
                    sb.Append(tag);
                }
            }
            if (this.ExcludeTags.Count > 0)
            {

                bool bTag = false;
                foreach (string tag in ExcludeTags)
                {
                    if (!bTag) sb.Append("Excluded Tags:");
                    else sb.Append(", ");
                    bTag = true;
                    sb.Append(tag);
                }
            }
            return sb.ToString();
        }
    }

}

}
