/*
 * Backs the My Trees page. `Load` builds `Trees` from the database: one row per GEDCOM tree, then
 * one row per kit that has match trees, with assignment labels attached. It also fills the kit
 * picker. `FilteredTrees` is always rebuilt from `Trees` by `ApplySourceFilter`, and the page's
 * actions read rows from it. Upload, assign and unassign write to the database and then call
 * `Load` again, while delete edits `Trees` in place. Each handler opens its own `DBManager`
 * through `InitDB` against the configured folder and name. Compare splits the checked rows into
 * GEDCOM ids and kit tuples and navigates to the comparison page.
 */
using Avalonia.Labs.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using DatabaseCore;
using AlnoTro.Logging;
using AlnoTro.Services;
using DNAParse;
using ReactiveUI;
using System;
using System.Linq;
using System.Windows.Input;

namespace AlnoTro.ViewModels.People;

/// <summary>
/// ViewModel for the My Trees page — uploads GEDCOM files, shows all imported trees,
/// and allows selecting 2+ trees to compare.
/// </summary>
public partial class MyTreesViewModel : ViewModelBase
{
    // === Observable Properties ===

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _isImporting;

    [ObservableProperty]
    private string _importStatus = string.Empty;

    /// <summary>
    /// Defaults to level 2 in the constructor; compare falls back to 2 if this is null.
    /// </summary>
    [ObservableProperty]
    private MatchLevelOption? _selectedMatchLevel;

    /// <summary>
    /// "All" bypasses filtering; any other value is compared against each row's `Source`.
    /// </summary>
    [ObservableProperty]
    private string _selectedSourceFilter = "All";

    [ObservableProperty]
    private GedcomTreeItem? _selectedTreeItem;

    [ObservableProperty]
    private KitPickerItem? _selectedAssignKit;

    // === Collections ===

    public System.Collections.ObjectModel.ObservableCollection<GedcomTreeItem> Trees { get; } = new();
    /// <summary>
    /// Holds the same item instances as `Trees`, so checking a box here changes the row in `Trees`
    /// too.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<GedcomTreeItem> FilteredTrees { get; } = new();
    public System.Collections.ObjectModel.ObservableCollection<KitPickerItem> AvailableKits { get; } = new();

    public System.Collections.Generic.List<string> SourceFilterOptions { get; } = new()
    {
        "All", "GEDCOM", "Ancestry", "FTDNA", "MyHeritage"
    };

    public System.Collections.Generic.List<MatchLevelOption> MatchLevelOptions { get; } = new()
    {
        new MatchLevelOption(1, "Level 1 — Exact Name"),
        new MatchLevelOption(2, "Level 2 — First Name (Recommended)"),
        new MatchLevelOption(3, "Level 3 — Initial Only"),
    };

    // === Service References ===

    public IDialogService DialogService { get; set; } = null!;

    // === Commands ===

    public ICommand UploadCommand { get; }
    public ICommand CompareSelectedCommand { get; }
    public ICommand DeleteTreeCommand { get; }
    public ICommand AssignToKitCommand { get; }
    public ICommand UnassignCommand { get; }
    public ICommand BackCommand { get; }

    public MyTreesViewModel()
    {
        // Sets the backing field directly, so no change notification fires during construction;
        // index 1 is the level 2 option.
        _selectedMatchLevel = MatchLevelOptions[1];

        UploadCommand = ReactiveCommand.CreateFromTask(OnUploadAsync);
        CompareSelectedCommand = ReactiveCommand.CreateFromTask(OnCompareSelectedAsync);
        // Takes the row to delete as its command parameter instead of using `SelectedTreeItem`.
        DeleteTreeCommand = ReactiveCommand.CreateFromTask<GedcomTreeItem>(OnDeleteTreeAsync);
        AssignToKitCommand = ReactiveCommand.CreateFromTask(OnAssignToKitAsync);
        UnassignCommand = ReactiveCommand.CreateFromTask(OnUnassignAsync);
        BackCommand = ReactiveCommand.CreateFromTask(OnBackAsync);
    }

    /// <summary>
    /// Generated hook that runs whenever the filter selection changes, so the visible list follows
    /// the dropdown immediately.
    /// </summary>
    partial void OnSelectedSourceFilterChanged(string value)
    {
        ApplySourceFilter();
    }

    private void ApplySourceFilter()
    {
        // Cleared and refilled in `Trees` order, which puts GEDCOM rows before kit rows.
        FilteredTrees.Clear();
        foreach (var tree in Trees)
        {
            // The comparison is case-insensitive, so a kit row whose company differs from the
            // option only in case still matches.
            if (SelectedSourceFilter == "All" || 
                string.Equals(tree.Source, SelectedSourceFilter, StringComparison.OrdinalIgnoreCase))
            {
                FilteredTrees.Add(tree);
            }
        }
    }

    /// <summary>
    /// Load available GEDCOM trees and kit match trees.
    /// </summary>
    public async System.Threading.Tasks.Task Load()
    {
        try
        {
            IsLoading = true;
            Status = "Loading trees...";
            // Both lists are cleared before any database work. `FilteredTrees` is only rebuilt
            // near the end, so on an early exception it keeps its previous rows.
            Trees.Clear();
            AvailableKits.Clear();

            var dbM = new DBManager();
            dbM.ExportDir = AppSettings.Instance.DBFolder;
            await dbM.InitDB(AppSettings.Instance.DBName, false);

            var assignments = new System.Collections.Generic.List<Kit_TreeAssignment>();
            // A failure here is swallowed and the list stays empty, so the rows load without
            // assignment labels.
            try { assignments = await dbM.GetAllTreeAssignments(); } catch { }

            // Load GEDCOM trees
            var gedcomTrees = await dbM.GetGedcomTrees();
            foreach (var t in gedcomTrees)
            {
                // One count query per GEDCOM tree.
                var personCount = await dbM.GetGedcomPersonCount(t.Id);
                var item = new GedcomTreeItem
                {
                    TreeId = t.Id,
                    Name = t.name ?? "(Unnamed)",
                    PersonCount = personCount,
                    UploadDate = t.CreateDate,
                    Source = "GEDCOM"
                };
                // GEDCOM assignments are matched by tree id. The label is the company plus at most
                // the first 8 characters of the kit guid, e.g. "FTDNA: ABCDEF12..."; `Math.Min`
                // keeps `Substring` in range for shorter guids.
                var assignment = System.Linq.Enumerable.FirstOrDefault(assignments, a => a.TreeSource == "GEDCOM" && a.TreeId == t.Id);
                if (assignment != null) item.AssignedToKitName = $"{assignment.Company}: {assignment.KitGuid.Substring(0, System.Math.Min(8, assignment.KitGuid.Length))}...";
                Trees.Add(item);
            }

            // Load kit-based match trees
            try
            {
                var kits = await dbM.GetKitsWithTreeCounts();
                foreach (var kit in kits)
                {
                    // Kit rows use -1 as `TreeId`, and their `Source` is the company, which is
                    // what the source filter and `IsDnaKit` test against.
                    var item = new GedcomTreeItem
                    {
                        TreeId = -1, // Not a GEDCOM tree
                        Name = $"{kit.KitName} ({kit.Company})",
                        PersonCount = kit.PersonCount,
                        MatchTreeCount = kit.MatchTreeCount,
                        Source = kit.Company,
                        KitGuid = kit.KitGuid,
                        Company = kit.Company
                    };
                    // Kit rows look up an assignment by their own kit guid, ignoring case, and
                    // show which tree source it points to.
                    var assignment = System.Linq.Enumerable.FirstOrDefault(assignments, a => string.Equals(a.KitGuid, kit.KitGuid, StringComparison.OrdinalIgnoreCase));
                    if (assignment != null) item.AssignedToKitName = $"Tree: {assignment.TreeSource}";
                    Trees.Add(item);
                }
            }
            catch (Exception kitEx)
            {
                // Only logged, so the GEDCOM rows already added are still shown.
                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.DNA, $"Could not load DNA kit trees: {kitEx.Message}", "MyTrees.LoadKits");
            }

            // Load kits for the assignment picker
            try
            {
                // This list feeds the assignment picker; a failure is swallowed and leaves the
                // picker empty.
                var kits = await dbM.GetKits();
                foreach (var kit in kits)
                {
                    AvailableKits.Add(new KitPickerItem
                    {
                        KitGuid = kit.guid ?? string.Empty,
                        Company = kit.company ?? string.Empty,
                        DisplayName = $"{kit.name} ({kit.company})"
                    });
                }
            }
            catch { }

            // Show the picker's kit display names for existing GEDCOM tree assignments
            foreach (var tree in Trees)
            {
                // Replaces the shortened "company: guid..." label with the picker's display name
                // when the assigned kit is in the picker; otherwise the shortened label stays.
                if (tree.HasAssignment)
                {
                    var assignment = System.Linq.Enumerable.FirstOrDefault(assignments, a => a.TreeSource == "GEDCOM" && a.TreeId == tree.TreeId);
                    if (assignment != null)
                    {
                        var ak = AvailableKits.FirstOrDefault(k => string.Equals(k.KitGuid, assignment.KitGuid, StringComparison.OrdinalIgnoreCase));
                        if (ak != null) tree.AssignedToKitName = ak.DisplayName;
                    }
                }
            }

            // Runs once after all rows are added, so the current filter applies to the fresh list.
            ApplySourceFilter();
            Status = Trees.Count > 0
                ? $"{Trees.Count} tree source(s) loaded."
                : "No trees found. Upload a GEDCOM file or gather tree data from a DNA service.";
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gedcom, "Failed to load trees", "MyTrees.Load");
            Status = $"Error: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async System.Threading.Tasks.Task OnUploadAsync()
    {
        // Without a dialog service the command does nothing and shows no message.
        if (DialogService == null) return;

        var filePath = await DialogService.OpenFileAsync(
            "Open GEDCOM File",
            null,
            new FileFilter("GEDCOM Files", "*.ged", "*.gedcom"));

        if (string.IsNullOrEmpty(filePath)) return;

        try
        {
            IsImporting = true;
            ImportStatus = "Parsing GEDCOM file...";

            // Parse the GEDCOM file
            var gedcom = new DGedcom();
            var parseResult = gedcom.LoadFile(filePath);
            // `LoadFile` reports the outcome as a string; anything other than "Success" is shown
            // as the parse error.
            if (parseResult != "Success")
            {
                ImportStatus = $"Parse error: {parseResult}";
                return;
            }

            // Every parsed individual is imported; an empty file stops before any tree record is
            // written.
            var individuals = System.Linq.Enumerable.ToList(gedcom.dgil.Values);
            if (individuals.Count == 0)
            {
                ImportStatus = "No individuals found in file.";
                return;
            }

            ImportStatus = $"Saving {individuals.Count} persons to database...";

            // Insert the tree record
            var dbM = new DBManager();
            dbM.ExportDir = AppSettings.Instance.DBFolder;
            await dbM.InitDB(AppSettings.Instance.DBName, false);

            var fileName = System.IO.Path.GetFileNameWithoutExtension(filePath);
            // `treeid` is the first 12 hex digits of a new guid in "N" format, which has 32 hex
            // digits and no hyphens. The stored source is lower-case "gedcom".
            var tree = new DGTree { name = fileName, treeid = System.Guid.NewGuid().ToString("N").Substring(0, 12), source = "gedcom" };
            // The database id returned here, not the 12-character `treeid`, is what links each
            // person to the tree.
            int treeId = await dbM.InsertGedcomTree(tree);

            // Set tree_id and source on all individuals
            foreach (var ind in individuals)
            {
                ind.treeid = treeId;
                ind.source = "gedcom";
                // Every person gets the import time in UTC as text.
                ind.created_date = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            }

            await dbM.InsertGedcomPersons(individuals);

            ImportStatus = $"Imported {individuals.Count} persons from {fileName}.";
            // Reloads everything so the new tree appears; `IsImporting` stays true until the
            // `finally` block.
            await Load();
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gedcom, "Failed to import GEDCOM file", "MyTrees.Upload");
            ImportStatus = $"Import error: {ex.Message}";
        }
        finally
        {
            IsImporting = false;
        }
    }

    private async System.Threading.Tasks.Task OnCompareSelectedAsync()
    {
        // Only visible rows count. Rows hidden by the source filter are ignored even if checked,
        // and new rows start checked.
        var selected = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(FilteredTrees, t => t.IsSelected));
        // The minimum of 2 counts GEDCOM and kit rows together, e.g. one GEDCOM tree plus one kit
        // is enough.
        if (selected.Count < 2)
        {
            Status = "Select at least 2 trees to compare.";
            return;
        }

        // Separate GEDCOM trees (tree_id) from kit sources (kit_guid)
        var gedcomIds = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(selected, t => t.IsGedcom), t => (t.TreeId, t.Name)));

        // The null-forgiving operators rely on `Load` setting `KitGuid` and `Company` on every kit
        // row.
        var kitItems = System.Linq.Enumerable.ToList(
            System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(selected, t => t.IsDnaKit), t => (t.KitGuid!, t.Name, t.Company!)));

        int matchLevel = SelectedMatchLevel?.Level ?? 2;

        var compareVm = new CompareMatchTreesViewModel(gedcomIds, kitItems, matchLevel);
        await MainViewModel.Instance.NavigationRouter.NavigateToAsync(compareVm, Avalonia.Labs.Controls.NavigationMode.Normal);
    }

    private async System.Threading.Tasks.Task OnAssignToKitAsync()
    {
        if (SelectedTreeItem == null) { Status = "Select a tree row first."; return; }

        // Get checked kits from the picker panel
        var selectedKits = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(AvailableKits, k => k.IsSelected));
        // `IsSelected` on the picker items is the checkbox state, separate from the tree rows'
        // selection.
        if (selectedKits.Count == 0) { Status = "Check at least one kit to assign to."; return; }

        try
        {
            var dbM = new DBManager();
            dbM.ExportDir = AppSettings.Instance.DBFolder;
            await dbM.InitDB(AppSettings.Instance.DBName, false);

            var tree = SelectedTreeItem;
            int assignedCount = 0;

            // Writes one assignment per checked kit, e.g. three checked kits give `assignedCount`
            // 3. GEDCOM rows pass their tree id and no source kit; kit rows pass -1 and their own
            // kit guid as the source kit.
            foreach (var kit in selectedKits)
            {
                if (tree.IsGedcom)
                {
                    await dbM.AssignTreeToKit(kit.KitGuid, kit.Company, "GEDCOM", tree.TreeId, null, "Assigned from My Trees");
                }
                else
                {
                    // The company is used as the tree source, with `Source` as the fallback; for
                    // kit rows built by `Load` the two hold the same value.
                    await dbM.AssignTreeToKit(kit.KitGuid, kit.Company, tree.Company ?? tree.Source, -1, tree.KitGuid, $"Cross-service from {tree.Name}");
                }
                assignedCount++;
            }

            // Uncheck all kits after assignment
            foreach (var kit in AvailableKits)
            {
                kit.IsSelected = false;
            }

            Status = $"Assigned \"{tree.Name}\" to {assignedCount} kit(s).";
            await Load();
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DNA, "Failed to assign tree to kit", "MyTrees.Assign");
            Status = $"Error: {ex.Message}";
        }
    }

    private async System.Threading.Tasks.Task OnUnassignAsync()
    {
        if (SelectedTreeItem == null) return;

        try
        {
            var dbM = new DBManager();
            dbM.ExportDir = AppSettings.Instance.DBFolder;
            await dbM.InitDB(AppSettings.Instance.DBName, false);

            // For a GEDCOM row, every assignment pointing at its tree id is found, and removal is
            // called with each assigned kit's guid.
            if (SelectedTreeItem.IsGedcom)
            {
                var assignments = await dbM.GetAllTreeAssignments();
                foreach (var a in System.Linq.Enumerable.Where(assignments, a => a.TreeSource == "GEDCOM" && a.TreeId == SelectedTreeItem.TreeId))
                {
                    await dbM.RemoveTreeAssignment(a.KitGuid);
                }
            }
            else if (SelectedTreeItem.IsDnaKit && !string.IsNullOrEmpty(SelectedTreeItem.KitGuid))
            {
                // A kit row's assignment is removed by the row's own kit guid.
                await dbM.RemoveTreeAssignment(SelectedTreeItem.KitGuid);
            }

            // Reported even when no matching assignment existed.
            Status = $"Removed assignment for \"{SelectedTreeItem.Name}\".";
            await Load();
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DNA, "Failed to remove assignment", "MyTrees.Unassign");
            Status = $"Error: {ex.Message}";
        }
    }

    private async System.Threading.Tasks.Task OnDeleteTreeAsync(GedcomTreeItem? item)
    {
        // Only GEDCOM rows can be deleted; kit rows and null are ignored without a message.
        if (item == null || item.IsDnaKit) return;

        try
        {
            var dbM = new DBManager();
            dbM.ExportDir = AppSettings.Instance.DBFolder;
            await dbM.InitDB(AppSettings.Instance.DBName, false);

            // Delete the DGTree record
            await dbM.DeleteGedcomTree(item.TreeId);

            // The row is removed locally with no reload, so other rows keep their current labels.
            Trees.Remove(item);
            ApplySourceFilter();
            Status = $"Deleted tree: {item.Name}";
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gedcom, "Failed to delete GEDCOM tree", "MyTrees.Delete");
            Status = $"Error deleting tree: {ex.Message}";
        }
    }

    private async System.Threading.Tasks.Task OnBackAsync()
    {
        // Returns to the previous page through the shared navigation router.
        await MainViewModel.Instance.NavigationRouter.BackAsync();
    }
}
