/*
 * Provides a selectable kit entry, the label-and-threshold option type that both tree view models
 * share, and the upload, import-status, source-filter, confidence and kit-selection state of the
 * trees view model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows.Input;
using AlnoTro.Services;

namespace AlnoTro.ViewModels.People;

public partial class KitPickerItem : ObservableObject
{
    public string KitId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Only IsSelected is observable, so toggling a kit notifies the view, while changes to the id
    /// and name do not.
    /// </summary>
    [ObservableProperty] public partial bool IsSelected { get; set; }
}

public class MatchLevelOption
{
    public string Label { get; set; } = "";
    /// <summary>
    /// Holds the lowest match level an option allows, where 0 places no restriction.
    /// </summary>
    public int MinimumMainMatchLevel { get; set; }
}

public partial class MyTreesViewModel : ViewModelBase
{
    /// <summary>
    /// These use the same thresholds, 0 to 3, as the comparison view model but with different
    /// labels.
    /// </summary>
    public List<MatchLevelOption> MatchLevelOptions { get; } =
    [
        new() { Label = "All matches", MinimumMainMatchLevel = 0 },
        new() { Label = "Moderate + confidence", MinimumMainMatchLevel = 1 },
        new() { Label = "Strong + confidence", MinimumMainMatchLevel = 2 },
        new() { Label = "Very Strong confidence", MinimumMainMatchLevel = 3 }
    ];

    /// <summary>
    /// The dialog service is nullable and observable, so it can be assigned after construction.
    /// </summary>
    [ObservableProperty] public partial IDialogService? DialogService { get; set; }
    [ObservableProperty] public partial ICommand UploadCommand { get; private set; } = null!;
    [ObservableProperty] public partial string ImportStatus { get; set; } = "";
    [ObservableProperty] public partial List<string> SourceFilterOptions { get; private set; } = [];
    [ObservableProperty] public partial string? SelectedSourceFilter { get; set; }
    [ObservableProperty] public partial MatchLevelOption SelectedMatchLevel { get; set; }
    [ObservableProperty] public partial ICommand CompareSelectedCommand { get; private set; } = null!;
    [ObservableProperty] public partial ObservableCollection<KitPickerItem> AvailableKits { get; private set; } = [];
}
