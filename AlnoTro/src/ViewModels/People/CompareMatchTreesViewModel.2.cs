/*
 * Defines the display shapes for tree-comparison results: a common ancestor owns a list of match
 * paths, and each path owns an ordered list of person steps plus optional brushes for its card.
 * The comparison view model adds a fixed set of confidence thresholds and observable state for
 * title, status, loading and empty flags, filters, results, commands and a diagnostics panel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Avalonia.Media;
using DNAParse.TreeComparison;

namespace AlnoTro.ViewModels.People;

/// <summary>
/// A single ancestor row with the paths that lead from it to the matches.
/// </summary>
public class CommonAncestorDisplayItem
{
    public bool IsMRCA { get; set; }
    public string AncestorName { get; set; } = "";
    public string AncestorYears { get; set; } = "";
    public int Generation { get; set; }
    public List<MatchPathDisplay> Paths { get; set; } = [];
}

public class MatchPathDisplay
{
    public string MatchName { get; set; } = "";
    public decimal SharedCm { get; set; }
    public List<PathStepDisplay> Steps { get; set; } = [];
    /// <summary>
    /// The IBrush values are nullable, so any path can leave its card and badge colours unset.
    /// </summary>
    public IBrush? CardBackground { get; set; }
    public IBrush? CardForeground { get; set; }
    public IBrush? BadgeBackground { get; set; }
}

/// <summary>
/// Name and years are both plain text, so the years are shown exactly as they are stored.
/// </summary>
public class PathStepDisplay
{
    public string Name { get; set; } = "";
    public string Years { get; set; } = "";
}

public partial class CompareMatchTreesViewModel : ViewModelBase
{
    /// <summary>
    /// Each option maps a label to a minimum match level, from 0 (no restriction) to 3. Because the
    /// property is get-only, the list is built once per instance and cannot be replaced.
    /// </summary>
    public List<MatchLevelOption> MatchLevelOptions { get; } =
    [
        new() { Label = "Any Match",    MinimumMainMatchLevel = 0 },
        new() { Label = "Moderate +",   MinimumMainMatchLevel = 1 },
        new() { Label = "Strong +",     MinimumMainMatchLevel = 2 },
        new() { Label = "Very Strong +",MinimumMainMatchLevel = 3 },
    ];

    /// <summary>
    /// The CommunityToolkit generator implements each ObservableProperty partial property so that
    /// assigning it raises PropertyChanged for the bound view.
    /// </summary>
    [ObservableProperty] public partial MatchLevelOption SelectedMatchLevel { get; set; }
    [ObservableProperty] public partial ICommand ReCompareCommand { get; private set; } = null!;
    [ObservableProperty] public partial string Title { get; set; } = "";
    [ObservableProperty] public partial string Status { get; set; } = "Loading...";
    [ObservableProperty] public partial ObservableCollection<MatchInfo> MatchInfos { get; private set; } = [];
    [ObservableProperty] public partial string? SurnameFilter { get; set; }
    /// <summary>
    /// Held as a nullable string rather than a number, so it can keep whatever the user types,
    /// including an empty value.
    /// </summary>
    [ObservableProperty] public partial string? MinGeneration { get; set; }
    [ObservableProperty] public partial bool IsLoading { get; set; } = true;
    [ObservableProperty] public partial bool NoResults { get; set; }
    [ObservableProperty] public partial string ErrorMessage { get; set; } = "";
    [ObservableProperty] public partial bool HasResults { get; set; }
    /// <summary>
    /// A private setter means only this class can swap in a new collection, and the generated
    /// notification lets bindings pick up the replacement.
    /// </summary>
    [ObservableProperty] public partial ObservableCollection<CommonAncestorDisplayItem> FilteredAncestors { get; private set; } = [];
    [ObservableProperty] public partial ICommand BackCommand { get; private set; } = null!;
    [ObservableProperty] public partial ICommand ToggleDiagnosticsCommand { get; private set; } = null!;
    /// <summary>
    /// The diagnostics flag and text are separate properties, so the text can be filled whether or
    /// not the panel is showing.
    /// </summary>
    [ObservableProperty] public partial bool ShowDiagnostics { get; set; }
    [ObservableProperty] public partial string DiagnosticText { get; set; } = "";
}
