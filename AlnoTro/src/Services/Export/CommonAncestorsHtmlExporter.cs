/*
 * Writes genealogy match data as standalone HTML pages with inline CSS. Export writes one match to
 * its own file, and ExportBatch writes a kit page with an info block, a linked match list and one
 * section per match. Both fill a StringBuilder by calling AppendHtmlHeader, then AppendMatchTree,
 * then AppendHtmlFooter, in that order: the header leaves html and body open for the footer to
 * close. Match text goes through HtmlEncode, and names used in file names go through
 * SanitizeFileName. File.WriteAllText replaces any existing file at the chosen path.
 */
using DatabaseCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AlnoTro.Services.Export;

/// <summary>
/// Export common ancestors as standalone HTML files with tree visualization.
/// </summary>
public class CommonAncestorsHtmlExporter : ITreeExporter
{
    /// <summary>
    /// This extension matches the ".html" suffix hardcoded into both file names below.
    /// </summary>
    public string FileExtension => ".html";

    public string Export(CommonAncestorMatch match, string outputFolder)
    {
        string path = outputFolder;
        // The name combines the sanitized display name, or "Unknown" when it is null, with local
        // time to the second. Two exports of the same name in the same second get the same path,
        // and the later write replaces the earlier one.
        string filePath = Path.Combine(path,
            $"CommonAncestor-{SanitizeFileName(match.MatchDisplayName ?? "Unknown")}-{DateTime.Now:yyyyMMdd-HHmmss}.html");

        var html = new StringBuilder();
        // The title is passed unencoded because AppendHtmlHeader encodes it. A null display name
        // interpolates as empty, giving "Common Ancestor - ".
        AppendHtmlHeader(html, $"Common Ancestor - {match.MatchDisplayName}");
        AppendMatchTree(html, match);
        AppendHtmlFooter(html);

        File.WriteAllText(filePath, html.ToString());
        return filePath;
    }

    public string ExportBatch(List<CommonAncestorMatch> matches, string kitName, string outputFolder)
    {
        // The kit name has no null fallback here, and SanitizeFileName reads its Length. A null
        // kit name therefore throws before anything is written.
        string filePath = Path.Combine(outputFolder,
            $"CommonAncestors-{SanitizeFileName(kitName)}-{DateTime.Now:yyyyMMdd-HHmmss}.html");

        var html = new StringBuilder();
        AppendHtmlHeader(html, $"Common Ancestors - {kitName}");

        html.AppendLine("<div class='info'>");
        html.AppendLine($"  <p><strong>Kit:</strong> {HtmlEncode(kitName)}</p>");
        html.AppendLine($"  <p><strong>Generated:</strong> {DateTime.Now:yyyy-MM-dd HH:mm:ss}</p>");
        // An empty list still produces a valid page with a count of 0, an empty list and no match
        // sections.
        html.AppendLine($"  <p><strong>Total Matches:</strong> {matches.Count}</p>");
        html.AppendLine("</div>");

        html.AppendLine("<div class='toc'>");
        html.AppendLine("  <h2>Matches</h2>");
        html.AppendLine("  <ul>");
        // Each anchor uses the list index, so "#match-3" points at the section the second loop
        // writes for matches[3]. Both loops must walk the list in the same order.
        for (int i = 0; i < matches.Count; i++)
        {
            var m = matches[i];
            // F1 rounds to one decimal, so 123.456 is shown as "123.5", using the current
            // culture's decimal separator.
            html.AppendLine($"    <li><a href='#match-{i}'>{HtmlEncode(m.MatchDisplayName)} ({m.SharedCm:F1} cM) - {HtmlEncode(m.AncestorSummary)}</a></li>");
        }
        html.AppendLine("  </ul>");
        html.AppendLine("</div>");

        for (int i = 0; i < matches.Count; i++)
        {
            // The id here is the target of the matching list link above.
            html.AppendLine($"<div id='match-{i}' class='match-section'>");
            AppendMatchTree(html, matches[i]);
            html.AppendLine("</div>");
        }

        AppendHtmlFooter(html);

        File.WriteAllText(filePath, html.ToString());
        return filePath;
    }

    /// <summary>
    /// The style block defines every class that AppendMatchTree and ExportBatch emit. Renaming a
    /// class in one place without the other drops its styling.
    /// </summary>
    private static void AppendHtmlHeader(StringBuilder html, string title)
    {
        html.AppendLine("<!DOCTYPE html>");
        html.AppendLine("<html>");
        html.AppendLine("<head>");
        html.AppendLine("  <meta charset='UTF-8'>");
        html.AppendLine($"  <title>{HtmlEncode(title)}</title>");
        html.AppendLine("  <style>");
        html.AppendLine("    body { font-family: 'Segoe UI', Arial, sans-serif; margin: 20px; background: #f5f5f5; color: #333; }");
        html.AppendLine("    h1 { color: #1976D2; }");
        html.AppendLine("    .info { background: white; padding: 15px; border-radius: 8px; margin-bottom: 20px; box-shadow: 0 1px 3px rgba(0,0,0,0.1); }");
        html.AppendLine("    .toc { background: white; padding: 15px; border-radius: 8px; margin-bottom: 20px; box-shadow: 0 1px 3px rgba(0,0,0,0.1); }");
        html.AppendLine("    .toc ul { columns: 2; }");
        html.AppendLine("    .toc li { margin: 4px 0; }");
        html.AppendLine("    .match-section { background: white; padding: 20px; border-radius: 8px; margin-bottom: 20px; box-shadow: 0 1px 3px rgba(0,0,0,0.1); }");
        html.AppendLine("    .tree { display: flex; flex-direction: column; align-items: center; margin: 20px 0; }");
        html.AppendLine("    .tree-row { display: flex; justify-content: center; align-items: center; gap: 20px; margin: 4px 0; }");
        html.AppendLine("    .ancestor-card { padding: 12px 20px; border-radius: 6px; text-align: center; min-width: 150px; }");
        html.AppendLine("    .father { background: #E3F2FD; border: 2px solid #1976D2; }");
        html.AppendLine("    .mother { background: #FCE4EC; border: 2px solid #E91E63; }");
        html.AppendLine("    .potential { border-style: dashed; }");
        html.AppendLine("    .endpoint-you { background: #E8F5E9; border: 2px solid #4CAF50; padding: 10px 24px; border-radius: 6px; }");
        html.AppendLine("    .endpoint-match { background: #E3F2FD; border: 2px solid #1565C0; padding: 10px 24px; border-radius: 6px; }");
        html.AppendLine("    .connector { color: #9E9E9E; font-size: 20px; }");
        html.AppendLine("    .relationship { background: #F5F5F5; padding: 6px 12px; border-radius: 4px; font-size: 13px; color: #616161; }");
        html.AppendLine("    .card-name { font-weight: bold; font-size: 14px; }");
        html.AppendLine("    .card-years { color: #757575; font-size: 12px; }");
        html.AppendLine("    .card-potential { font-style: italic; color: #90CAF9; font-size: 11px; }");
        html.AppendLine("    .stats { display: flex; gap: 24px; justify-content: center; margin-top: 16px; padding: 12px; background: #FAFAFA; border-radius: 6px; }");
        html.AppendLine("    .stat label { font-size: 11px; color: gray; display: block; }");
        html.AppendLine("    .stat span { font-weight: bold; font-size: 13px; }");
        html.AppendLine("  </style>");
        html.AppendLine("</head>");
        html.AppendLine("<body>");
        html.AppendLine($"  <h1>{HtmlEncode(title)}</h1>");
    }

    /// <summary>
    /// The tree has five rows: parent cards, a connector, the relationship labels, a connector and
    /// the two endpoints. The stats block follows it. A parent whose Has flag is false gets no
    /// card, so with neither parent the first row is empty.
    /// </summary>
    private static void AppendMatchTree(StringBuilder html, CommonAncestorMatch match)
    {
        html.AppendLine("<div class='tree'>");

        html.AppendLine("  <div class='tree-row'>");
        if (match.HasFather)
        {
            // A potential parent gets the dashed-border class as well as an italic "(potential)"
            // line below.
            var potential = match.FatherPotential ? " potential" : "";
            html.AppendLine($"    <div class='ancestor-card father{potential}'>");
            // A veiled parent is shown as "(Private)" and its years are left out, so no personal
            // details reach the file.
            html.AppendLine($"      <div class='card-name'>{HtmlEncode(match.FatherVeiled ? "(Private)" : match.FatherDisplayName)}</div>");
            if (!match.FatherVeiled)
            {
                html.AppendLine($"      <div class='card-years'>{HtmlEncode(FormatYears(match.FatherBirthYear, match.FatherDeathYear))}</div>");
            }
            if (match.FatherPotential)
            {
                html.AppendLine("      <div class='card-potential'>(potential)</div>");
            }
            html.AppendLine("    </div>");
        }
        // The heart appears only when both cards are present, so a single parent stands alone.
        if (match.HasFather && match.HasMother)
        {
            html.AppendLine("    <span style='font-size:20px'>&#x2764;</span>");
        }
        if (match.HasMother)
        {
            var potential = match.MotherPotential ? " potential" : "";
            html.AppendLine($"    <div class='ancestor-card mother{potential}'>");
            html.AppendLine($"      <div class='card-name'>{HtmlEncode(match.MotherVeiled ? "(Private)" : match.MotherDisplayName)}</div>");
            if (!match.MotherVeiled)
            {
                html.AppendLine($"      <div class='card-years'>{HtmlEncode(FormatYears(match.MotherBirthYear, match.MotherDeathYear))}</div>");
            }
            if (match.MotherPotential)
            {
                html.AppendLine("      <div class='card-potential'>(potential)</div>");
            }
            html.AppendLine("    </div>");
        }
        html.AppendLine("  </div>");

        // Non-breaking spaces keep the two bars apart, because HTML collapses runs of ordinary
        // spaces to one.
        html.AppendLine("  <div class='tree-row'><span class='connector'>|&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;|</span></div>");

        // The label is the first non-null of: father kinship path, mother kinship path, father
        // relationship, mother relationship. This means the father side wins when both are set,
        // and kinship paths are preferred. An empty string is not null, so an empty father path is
        // chosen over a filled mother path.
        var pathToSample = match.FatherKinshipPathToSampleId ?? match.MotherKinshipPathToSampleId ?? match.FatherRelationshipToSampleId ?? match.MotherRelationshipToSampleId ?? "(Unknown)";
        // This uses the same precedence as the sample-side label, applied to the sample-to-match
        // fields.
        var pathFromMatch = match.FatherKinshipPathFromSampleToMatch ?? match.MotherKinshipPathFromSampleToMatch ?? match.FatherRelationshipFromSampleToMatch ?? match.MotherRelationshipFromSampleToMatch ?? "(Unknown)";

        html.AppendLine("  <div class='tree-row'>");
        html.AppendLine($"    <span class='relationship'>{HtmlEncode(pathToSample)}</span>");
        html.AppendLine($"    <span class='relationship'>{HtmlEncode(pathFromMatch)}</span>");
        html.AppendLine("  </div>");

        html.AppendLine("  <div class='tree-row'><span class='connector'>|&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;|</span></div>");

        html.AppendLine("  <div class='tree-row'>");
        html.AppendLine("    <div class='endpoint-you'><strong>YOU</strong></div>");
        // The left endpoint is fixed text, and the right one is the match's display name.
        html.AppendLine($"    <div class='endpoint-match'><strong>{HtmlEncode(match.MatchDisplayName)}</strong></div>");
        html.AppendLine("  </div>");

        html.AppendLine("</div>");

        // The stats div comes after the tree div closes, so it sits below the tree and is not a
        // tree row.
        html.AppendLine("<div class='stats'>");
        html.AppendLine($"  <div class='stat'><label>Shared cM</label><span>{match.SharedCm:F1}</span></div>");
        html.AppendLine($"  <div class='stat'><label>Segments</label><span>{match.SharedSegments}</span></div>");
        html.AppendLine($"  <div class='stat'><label>Longest</label><span>{match.LongestSegmentCm:F1}</span></div>");
        html.AppendLine($"  <div class='stat'><label>Predicted</label><span>{HtmlEncode(match.PredictedRelationship)}</span></div>");
        html.AppendLine("</div>");
    }

    private static void AppendHtmlFooter(StringBuilder html)
    {
        html.AppendLine("</body>");
        html.AppendLine("</html>");
    }

    private static string HtmlEncode(string value)
    {
        // Null becomes an empty string, so callers can pass unset fields without their own checks.
        return System.Web.HttpUtility.HtmlEncode(value ?? "");
    }

    /// <summary>
    /// For example, ("1850", "1920") gives "1850 - 1920", ("1850", null) gives "b. 1850", and
    /// (null, "1920") gives "d. 1920". An empty string counts the same as null.
    /// </summary>
    private static string FormatYears(string birth, string death)
    {
        if (string.IsNullOrEmpty(birth) && string.IsNullOrEmpty(death))
        {
            return "";
        }
        if (!string.IsNullOrEmpty(birth) && !string.IsNullOrEmpty(death))
        {
            return birth + " - " + death;
        }
        if (!string.IsNullOrEmpty(birth))
        {
            return "b. " + birth;
        }
        return "d. " + death;
    }

    private static string SanitizeFileName(string name)
    {
        // Any character that Path.GetInvalidFileNameChars lists for the current platform becomes
        // an underscore, so "A/B" becomes "A_B". The length is kept, and spaces pass through.
        var invalid = Path.GetInvalidFileNameChars();
        var clean = new StringBuilder(name.Length);
        foreach (var c in name)
        {
            clean.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        }
        return clean.ToString();
    }
}
