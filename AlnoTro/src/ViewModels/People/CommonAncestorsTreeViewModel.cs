/*
 * Holds the display classes for per-match paths and the view model for the common-ancestor tree
 * page. The view model wraps one CommonAncestorMatch and computes each read-only property from it
 * on every read. Veiled parents show "(Private)" and no years. Relationship labels take the
 * father's data before the mother's, then a kinship path before relationship text, then
 * "(Unknown)". Two commands handle back navigation through the main view model's router and an
 * HTML export that is opened in a browser, with export failures logged instead of rethrown.
 */
using System.Windows.Input;
using AlnoTro.Services.Export;
using AlnoTro.Logging;
using AlnoTro.Utilities;
using DNAParse.TreeComparison;
using DatabaseCore;
using ReactiveUI;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AlnoTro.ViewModels.People;

/// <summary>Display properties for a single path step (one person card in the expanded tree).</summary>
public class PathStepDisplay
{
    public string Name { get; set; } = string.Empty;
    public string Years { get; set; } = string.Empty;
    public string Gender { get; set; } = string.Empty;
    public int GenerationsFromAncestor { get; set; }
    public bool IsMatchRoot { get; set; }
}

/// <summary>Display properties for one match's path to the shared ancestor.</summary>
public class MatchPathDisplay
{
    public string MatchName { get; set; } = string.Empty;
    public decimal SharedCm { get; set; }
    /// <summary>
    /// Left empty unless CommonAncestorDisplayItem.FromResult finds a path for this match.
    /// </summary>
    public List<PathStepDisplay> Steps { get; set; } = [];

    // Pre-computed brushes — bound directly in XML, no converters needed.
    // CardBackground / CardForeground: match person card in the path column.
    public IBrush CardBackground { get; set; } = Brushes.Transparent;
    /// <summary>
    /// These defaults apply only when a builder leaves the brushes unset; FromResult sets all five.
    /// </summary>
    public IBrush CardForeground { get; set; } = Brushes.Black;
    // BadgeBackground / BadgeForeground: 34px "MatchName N cM" header badge.
    public IBrush BadgeBackground { get; set; } = Brushes.Gray;
    public IBrush BadgeForeground { get; set; } = Brushes.White;
    // Connector: horizontal line + inter-card spine colors within this unit.
    public IBrush ConnectorColor { get; set; } = Brushes.Gray;
}

/// <summary>ViewModel for CommonAncestorsTreeView.axaml — pedigree tree layout.</summary>
public class CommonAncestorsTreeViewModel : ViewModelBase
{
    /// <summary>
    /// Sole data source for every display property; assigned once in the constructor and never
    /// replaced.
    /// </summary>
    private readonly CommonAncestorMatch _match;

    public CommonAncestorsTreeViewModel(CommonAncestorMatch match)
    {
        _match = match;
        // ReactiveCommand.CreateFromTask runs each handler as a task and reports the command as
        // not executable while that task is still running.
        BackCommand = ReactiveCommand.CreateFromTask(OnBackAsync);
        ExportHtmlCommand = ReactiveCommand.CreateFromTask(OnExportHtmlAsync);
    }

    public bool HasFather => _match.HasFather;
    public bool HasMother => _match.HasMother;
    /// <summary>
    /// True only when both parents are present.
    /// </summary>
    public bool IsCouple => HasFather && HasMother;

    /// <summary>
    /// The veiled check comes first, so a veiled father's real name is never shown.
    /// </summary>
    public string FatherName => _match.FatherVeiled ? "(Private)" : _match.FatherDisplayName;
    public string FatherYears => _match.FatherVeiled ? "" : FormatYears(_match.FatherBirthYear, _match.FatherDeathYear);
    public bool FatherPotential => _match.FatherPotential;

    public string MotherName => _match.MotherVeiled ? "(Private)" : _match.MotherDisplayName;
    public string MotherYears => _match.MotherVeiled ? "" : FormatYears(_match.MotherBirthYear, _match.MotherDeathYear);
    public bool MotherPotential => _match.MotherPotential;

    /// <summary>
    /// The ?? only falls back to the mother's value when the father's is null. If the father's
    /// kinship path is an empty string and the mother's is not, the empty string is chosen, and the
    /// label then falls through to the relationship text.
    /// </summary>
    public string UserRelationship => BuildRelationshipLabel(
        _match.FatherKinshipPathToSampleId ?? _match.MotherKinshipPathToSampleId,
        _match.FatherRelationshipToSampleId ?? _match.MotherRelationshipToSampleId);

    /// <summary>
    /// Same fallback as UserRelationship, using the sample-to-match fields instead of the to-sample
    /// ones.
    /// </summary>
    public string MatchRelationship => BuildRelationshipLabel(
        _match.FatherKinshipPathFromSampleToMatch ?? _match.MotherKinshipPathFromSampleToMatch,
        _match.FatherRelationshipFromSampleToMatch ?? _match.MotherRelationshipFromSampleToMatch);

    public string MatchDisplayName => _match.MatchDisplayName;
    public decimal SharedCm => _match.SharedCm;
    public int SharedSegments => _match.SharedSegments;
    public decimal LongestSegmentCm => _match.LongestSegmentCm;
    public string PredictedRelationship => _match.PredictedRelationship;
    public string AncestorSummary => _match.AncestorSummary;

    public ICommand BackCommand { get; }
    public ICommand ExportHtmlCommand { get; }

    private async Task OnBackAsync()
    {
        await MainViewModel.Instance.NavigationRouter.BackAsync();
    }

    private async Task OnExportHtmlAsync()
    {
        try
        {
            var exporter = new CommonAncestorsHtmlExporter();
            // Export writes the HTML under the configured database folder and returns its path,
            // which is then opened in the default browser.
            string filePath = exporter.Export(_match, AppSettings.Instance.DBFolder);
            await IoHelpers.OpenBrowserAsync(filePath);
        }
        catch (Exception ex)
        {
            // Any exception from export or browser launch is logged under the Network service area
            // and swallowed, so the command still completes normally.
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Network,
                "Failed to export tree HTML", "CommonAncestorsTree.ExportHtml");
        }
    }

    /// <summary>
    /// Examples: ("1850", "1910") gives "1850 - 1910", ("1850", null) gives "b. 1850", (null,
    /// "1910") gives "d. 1910", and neither gives "".
    /// </summary>
    private static string FormatYears(string? birth, string? death)
    {
        if (string.IsNullOrEmpty(birth) && string.IsNullOrEmpty(death)) return "";
        if (!string.IsNullOrEmpty(birth) && !string.IsNullOrEmpty(death)) return $"{birth} - {death}";
        if (!string.IsNullOrEmpty(birth)) return $"b. {birth}";
        return $"d. {death}";
    }

    /// <summary>
    /// Treats null and empty alike: a non-empty kinship path wins, then non-empty relationship
    /// text, else "(Unknown)".
    /// </summary>
    private static string BuildRelationshipLabel(string? kinshipPath, string? relationship)
    {
        if (!string.IsNullOrEmpty(kinshipPath)) return kinshipPath;
        if (!string.IsNullOrEmpty(relationship)) return relationship;
        return "(Unknown)";
    }
}
