/*
 * A row for one tree source in the My Trees list. It is either an imported GEDCOM tree or a DNA
 * kit's gathered match trees, and `Source` decides which. The display properties switch on that
 * kind. Only `IsSelected` and `AssignedToKitName` raise change notifications, so the other values
 * are meant to be filled in before the row is shown.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AlnoTro.ViewModels.People;

/// <summary>
/// Represents a tree source — either a GEDCOM file import or a DNA kit's gathered match trees.
/// </summary>
public class GedcomTreeItem : ObservableObject
{
    public int    TreeId        { get; set; }
    public string Name          { get; set; } = string.Empty;
    public int    PersonCount   { get; set; }
    public DateTime UploadDate  { get; set; }
    public string Source        { get; set; } = "GEDCOM";  // "GEDCOM", "Ancestry", "FTDNA", "MyHeritage"
    public string? KitGuid      { get; set; }
    public string? Company      { get; set; }
    public int     MatchTreeCount { get; set; }

    /// <summary>
    /// Exact, case-sensitive match: any other `Source` value, including "gedcom" in lower case,
    /// makes the row a DNA kit row.
    /// </summary>
    public bool IsGedcom => Source == "GEDCOM";
    public bool IsDnaKit => !IsGedcom;

    private bool   _isSelected = true;
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    private string _assignedToKitName = string.Empty;
    public string AssignedToKitName
    {
        get => _assignedToKitName;
        set => SetProperty(ref _assignedToKitName, value);
    }

    /// <summary>
    /// Computed from `AssignedToKitName` and raises no notification of its own.
    /// </summary>
    public bool HasAssignment => !string.IsNullOrEmpty(AssignedToKitName);

    /// <summary>
    /// Kit rows show both counts, e.g. "4 match trees, 120 persons"; GEDCOM rows show only "120
    /// persons".
    /// </summary>
    public string PersonCountDisplay => IsDnaKit
        ? $"{MatchTreeCount} match trees, {PersonCount} persons"
        : $"{PersonCount} persons";

    /// <summary>
    /// Kit rows leave `UploadDate` at its default, so they show an empty date instead.
    /// </summary>
    public string UploadDateDisplay => IsGedcom
        ? UploadDate.ToString("yyyy-MM-dd HH:mm")
        : "";

    public string SourceDisplay => Source;
}
