/*
 * Builds the list of ancestors that several family trees have in common, and lets the user narrow
 * that list. Each of the three constructors picks a data source: the selected DNA matches of one
 * kit, GEDCOM trees with the stored DNA match trees optionally added, or GEDCOM trees mixed with
 * kit trees. Load is also run by ReCompareCommand. It branches to the GEDCOM path or the match
 * path. Each path opens the database, turns the rows into per-tree person lists keyed by string,
 * passes that dictionary to TreeComparisonEngine.Compare, and fills CommonAncestors.
 * FilteredAncestors is rebuilt from CommonAncestors after each successful load and whenever the
 * surname or minimum generation text changes, while Status, ErrorMessage, HasResults and NoResults
 * report the outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using DatabaseCore;
using AlnoTro.Logging;
using AlnoTro.ViewModels;
using AlnoTro.Views;
using DNAParse.TreeComparison;
using ReactiveUI;

namespace AlnoTro.ViewModels.People;

public partial class CompareMatchTreesViewModel : ViewModelBase
{
    /// <summary>
    /// In match mode, these are the matches whose trees are compared. Both GEDCOM constructors set
    /// an empty list here, so the field is never null.
    /// </summary>
    private readonly List<CommonAncestorMatch> _selectedMatches;
    private readonly string _kitGuid;
    /// <summary>
    /// Chooses which tree tables the match path reads. "FTDNA" and "MyHeritage" are compared
    /// ignoring case, and any other value reads the Ancestry match trees.
    /// </summary>
    private readonly string _company;

    // GEDCOM-based fields
    private readonly List<(int TreeId, string DisplayName)> _gedcomTrees;
    /// <summary>
    /// Only the mixed constructor assigns this; in every other mode it stays null.
    /// </summary>
    private readonly List<(string KitGuid, string DisplayName, string Company)>? _kitTrees;
    private readonly bool _includeDnaMatches;
    /// <summary>
    /// Set by both GEDCOM constructors, and it makes Load hand all work to LoadGedcomComparison.
    /// </summary>
    private readonly bool _isGedcomMode;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _title = "Compare Trees";
    [ObservableProperty] private bool _hasResults;
    [ObservableProperty] private bool _noResults;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string _diagnosticText = string.Empty;
    [ObservableProperty] private bool _showDiagnostics;
    /// <summary>
    /// Overwritten from SelectedMatchLevel just before every comparison, so the initial 2 only
    /// holds until the first run.
    /// </summary>
    [ObservableProperty] private int _matchLevel = 2;
    [ObservableProperty] private string _surnameFilter = string.Empty;
    /// <summary>
    /// Kept as text. Anything that does not parse as an integer, and any value of 0 or below,
    /// applies no generation limit.
    /// </summary>
    [ObservableProperty] private string _minGeneration = string.Empty;
    [ObservableProperty] private MatchLevelOption _selectedMatchLevel;

    /// <summary>
    /// The constructors index this list with level minus one, so the entries must stay in level
    /// order 1, 2, 3.
    /// </summary>
    public List<MatchLevelOption> MatchLevelOptions { get; } = new()
    {
        new(1, "Level 1 — Exact Name"),
        new(2, "Level 2 — First Name (Recommended)"),
        new(3, "Level 3 — Initial Only"),
    };

    public ObservableCollection<CommonAncestorDisplayItem> CommonAncestors { get; } = new();
    public ObservableCollection<CommonAncestorDisplayItem> FilteredAncestors { get; } = new();
    /// <summary>
    /// Filled with one entry per selected match, per non-empty GEDCOM tree, or per kit, depending
    /// on the mode.
    /// </summary>
    public ObservableCollection<MatchInfo> MatchInfos { get; } = new();

    public ICommand BackCommand { get; }
    public ICommand ToggleDiagnosticsCommand { get; }
    public ICommand ReCompareCommand { get; }

    /// <summary>Constructor for DNA match mode — compares the trees of the selected matches.</summary>
    public CompareMatchTreesViewModel(List<CommonAncestorMatch> selectedMatches, string kitGuid, string company = "Ancestry")
    {
        _selectedMatches = selectedMatches;
        _kitGuid = kitGuid;
        _company = company;

        BackCommand = ReactiveCommand.CreateFromTask(OnBackAsync);
        // Flips ShowDiagnostics and returns the new value as the command result.
        ToggleDiagnosticsCommand = ReactiveCommand.Create<bool>(() => ShowDiagnostics = !ShowDiagnostics);
        // Rerunning Load rereads the database and applies the level currently selected in
        // SelectedMatchLevel.
        ReCompareCommand = ReactiveCommand.CreateFromTask(Load);

        // Match mode takes no level argument, so it starts on the second option, level 2.
        _selectedMatchLevel = MatchLevelOptions[1]; // Default to Level 2

        // With fewer than two matches the title keeps its default "Compare Trees".
        if (selectedMatches.Count == 2)
        {
            Title = $"Compare: {selectedMatches[0].MatchDisplayName ?? "Match A"} vs {selectedMatches[1].MatchDisplayName ?? "Match B"}";
        }
        else if (selectedMatches.Count > 2)
        {
            Title = $"Compare: {selectedMatches.Count} matches";
        }
    }

    /// <summary>Constructor for GEDCOM tree mode — compares GEDCOM trees, optionally including DNA matches.</summary>
    public CompareMatchTreesViewModel(List<(int TreeId, string DisplayName)> gedcomTrees, int matchLevel, bool includeDnaMatches)
    {
        _gedcomTrees = gedcomTrees;
        _includeDnaMatches = includeDnaMatches;
        _isGedcomMode = true;
        _selectedMatches = new List<CommonAncestorMatch>();
        _kitGuid = string.Empty;
        _company = string.Empty;

        BackCommand = ReactiveCommand.CreateFromTask(OnBackAsync);
        ToggleDiagnosticsCommand = ReactiveCommand.Create<bool>(() => ShowDiagnostics = !ShowDiagnostics);
        ReCompareCommand = ReactiveCommand.CreateFromTask(Load);

        // Out-of-range levels fall back to index 1. For example, 3 gives index 2 (Level 3), while
        // 0 or 7 give index 1 (Level 2).
        int levelIdx = matchLevel >= 1 && matchLevel <= 3 ? matchLevel - 1 : 1;
        _selectedMatchLevel = MatchLevelOptions[levelIdx];

        if (gedcomTrees.Count == 2)
        {
            Title = $"Compare: {gedcomTrees[0].DisplayName} vs {gedcomTrees[1].DisplayName}";
        }
        else
        {
            // Any count other than two, including zero or one, gets the numeric title.
            Title = $"Compare: {gedcomTrees.Count} trees";
        }
    }

    /// <summary>Constructor for mixed GEDCOM + Kit tree comparison.</summary>
    public CompareMatchTreesViewModel(List<(int TreeId, string DisplayName)> gedcomTrees, List<(string KitGuid, string DisplayName, string Company)> kitTrees, int matchLevel)
    {
        _gedcomTrees = gedcomTrees;
        _kitTrees = kitTrees;
        _includeDnaMatches = false;
        _isGedcomMode = true;
        _selectedMatches = new List<CommonAncestorMatch>();
        _kitGuid = string.Empty;
        _company = string.Empty;

        BackCommand = ReactiveCommand.CreateFromTask(OnBackAsync);
        ToggleDiagnosticsCommand = ReactiveCommand.Create<bool>(() => ShowDiagnostics = !ShowDiagnostics);
        ReCompareCommand = ReactiveCommand.CreateFromTask(Load);

        int levelIdx = matchLevel >= 1 && matchLevel <= 3 ? matchLevel - 1 : 1;
        _selectedMatchLevel = MatchLevelOptions[levelIdx];

        int totalTrees = gedcomTrees.Count + kitTrees.Count;
        // The name list has exactly totalTrees entries, so two names in total, from either source,
        // produce the "A vs B" title.
        var names = gedcomTrees.Select(g => g.DisplayName).Concat(kitTrees.Select(k => k.DisplayName)).ToList();
        if (names.Count == 2)
            Title = $"Compare: {names[0]} vs {names[1]}";
        else
            Title = $"Compare: {totalTrees} trees";
    }

    public async Task Load()
    {
        if (_isGedcomMode)
        {
            await LoadGedcomComparison();
            return;
        }

        // Fewer than two matches leaves every property untouched and shows nothing.
        if (_selectedMatches.Count < 2)
        {
            return;
        }

        // The membership check applies only to the match path, because GEDCOM mode has already
        // returned above.
        var level = AppSettings.Instance.UserLevel;
        if (level != "Angel" && level != "Gold")
        {
            ErrorMessage = "Compare Trees requires an Angel or Gold membership.";
            NoResults = true;
            return;
        }

        try
        {
            // Both result collections are cleared so a rerun does not append to the previous run.
            IsLoading = true;
            Status = "Loading tree data...";
            ErrorMessage = null;
            HasResults = false;
            NoResults = false;
            CommonAncestors.Clear();
            MatchInfos.Clear();

            // A fresh DBManager is pointed at the configured folder and initialised before any
            // query runs.
            var dbM = new DBManager();
            dbM.ExportDir = AppSettings.Instance.DBFolder;
            string dbName = AppSettings.Instance.DBName;
            await dbM.InitDB(dbName);

            // Build treeKitGuids list from selected matches
            var treeKitGuids = new List<(string MatchGuid, string DisplayName, decimal SharedCm)>();
            var matchGuids = new List<string>();

            // Builds three things in step: MatchInfos for display, treeKitGuids so results can be
            // labelled with names and shared cM, and matchGuids for the database query.
            foreach (var match in _selectedMatches)
            {
                var info = new MatchInfo
                {
                    MatchGuid = match.MatchGuid,
                    DisplayName = match.MatchDisplayName ?? "(Unknown)",
                    SharedCm = match.SharedCm,
                    SharedSegments = match.SharedSegments,
                };
                MatchInfos.Add(info);
                treeKitGuids.Add((match.MatchGuid, info.DisplayName, match.SharedCm));
                matchGuids.Add(match.MatchGuid);
            }

            // Load tree data based on active company
            Dictionary<string, List<DNAParse.TreeComparison.TreePerson>> matchTrees;

            if (string.Equals(_company, "FTDNA", StringComparison.OrdinalIgnoreCase))
            {
                var individuals = await dbM.GetFtdnaTreeForMatches(matchGuids);
                // An empty query ends the load here. The finally block still clears IsLoading.
                if (individuals.Count == 0)
                {
                    ErrorMessage = "No FTDNA family tree data found for the selected matches. Tree data must be gathered first.";
                    NoResults = true;
                    Status = "No tree data available.";
                    return;
                }
                matchTrees = TreePersonAdapter.FromFtdnaIndividuals(individuals);
            }
            else if (string.Equals(_company, "MyHeritage", StringComparison.OrdinalIgnoreCase))
            {
                var ancestors = await dbM.GetMHTreeForMatches(matchGuids);
                if (ancestors.Count == 0)
                {
                    ErrorMessage = "No MyHeritage family tree data found for the selected matches. Tree data must be gathered first.";
                    NoResults = true;
                    Status = "No tree data available.";
                    return;
                }
                matchTrees = TreePersonAdapter.FromMHAncestors(ancestors);
            }
            else
            {
                var trees = await dbM.GetMatchTreeForMatches(matchGuids);
                if (trees.Count == 0)
                {
                    ErrorMessage = "No family tree data found for the selected matches. Tree data must be gathered first.";
                    NoResults = true;
                    Status = "No tree data available.";
                    return;
                }
                matchTrees = TreePersonAdapter.FromAncestryMatchTrees(trees);
            }

            // Check that we have data for all selected matches
            var missingMatches = new List<string>();
            foreach (var match in _selectedMatches)
            {
                // The lookup uses the upper-cased guid, so it only succeeds when the adapter's
                // keys are in that form or its dictionary ignores case.
                var guidUpper = match.MatchGuid.ToUpperInvariant();
                if (!matchTrees.ContainsKey(guidUpper))
                {
                    missingMatches.Add(match.MatchDisplayName ?? match.MatchGuid);
                }
            }

            // One missing match cancels the whole comparison. The message lists each missing match
            // by display name, or by guid when the name is null.
            if (missingMatches.Count > 0)
            {
                ErrorMessage = $"No tree data found for: {string.Join(", ", missingMatches)}.";
                NoResults = true;
                Status = "Missing tree data.";
                return;
            }

            Status = $"Comparing {_selectedMatches.Count} trees...";
            // A null selection falls back to level 2.
            MatchLevel = SelectedMatchLevel?.Level ?? 2;

            var result = TreeComparisonEngine.Compare(matchTrees, MatchLevel);

            // Store diagnostics
            if (result.DiagnosticLines.Count > 0)
            {
                // DiagnosticText is only replaced when there are lines, so text from an earlier
                // run stays otherwise.
                DiagnosticText = string.Join("\n", result.DiagnosticLines);
            }

            // An engine error is shown as a no-result outcome, while Status still reports that the
            // comparison finished.
            if (!string.IsNullOrEmpty(result.ErrorMessage))
            {
                ErrorMessage = result.ErrorMessage;
                NoResults = true;
                Status = "Comparison complete.";
                return;
            }

            // Convert to display items
            foreach (var item in CommonAncestorDisplayItem.FromResult(result, treeKitGuids))
            {
                // FromResult receives treeKitGuids so each ancestor can be tied back to the match
                // names and shared cM gathered above.
                CommonAncestors.Add(item);
            }

            // Re-applies whatever filter text is already entered to the fresh results.
            PopulateFilteredResults();

            HasResults = CommonAncestors.Count > 0;
            NoResults = CommonAncestors.Count == 0;
            var mrcaCount = CommonAncestors.Count(x => x.IsMRCA);
            Status = $"Found {CommonAncestors.Count} common ancestor(s), {mrcaCount} MRCA(s).";
        }
        catch (Exception ex)
        {
            // Any failure is logged and shown as the error message. The finally block resets
            // IsLoading on every exit path, including the early returns.
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.MatchTreeProcessing,
                "Failed to compare match trees", "CompareMatchTrees.Load");
            ErrorMessage = $"Error: {ex.Message}";
            NoResults = true;
            Status = "Error during comparison.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// For example, MinGeneration "4" with SurnameFilter " smith " keeps items with Generation of
    /// at least 4 whose AncestorName contains "smith" anywhere, ignoring case. Items with a null
    /// name are dropped whenever a surname filter is set.
    /// </summary>
    private void ApplyFilters()
    {
        FilteredAncestors.Clear();
        if (!int.TryParse(MinGeneration, out var minGen)) minGen = 0;
        var surnameFilter = SurnameFilter?.Trim() ?? string.Empty;
        foreach (var item in CommonAncestors)
        {
            if (minGen > 0 && item.Generation < minGen) continue;
            if (!string.IsNullOrEmpty(surnameFilter) && (item.AncestorName == null || !item.AncestorName.Contains(surnameFilter, StringComparison.OrdinalIgnoreCase))) continue;
            FilteredAncestors.Add(item);
        }
    }

    private void PopulateFilteredResults()
    {
        // Whitespace-only surname text skips this shortcut, but ApplyFilters trims it to empty, so
        // the result is the same full copy.
        if (string.IsNullOrEmpty(SurnameFilter) && string.IsNullOrEmpty(MinGeneration))
        {
            FilteredAncestors.Clear();
            foreach (var item in CommonAncestors)
                FilteredAncestors.Add(item);
        }
        else
        {
            ApplyFilters();
        }
    }

    private async Task LoadGedcomComparison()
    {
        // Having no GEDCOM trees and no kit trees returns silently, like the match path with fewer
        // than two matches.
        bool hasGedcomTrees = _gedcomTrees != null && _gedcomTrees.Count > 0;
        bool hasKitTrees = _kitTrees != null && _kitTrees.Count > 0;
        if (!hasGedcomTrees && !hasKitTrees)
        {
            return;
        }

        try
        {
            IsLoading = true;
            Status = "Loading tree data...";
            ErrorMessage = null;
            HasResults = false;
            NoResults = false;
            CommonAncestors.Clear();
            MatchInfos.Clear();

            var dbM = new DBManager();
            dbM.ExportDir = AppSettings.Instance.DBFolder;
            await dbM.InitDB(AppSettings.Instance.DBName);

            var allTrees = new Dictionary<string, List<DNAParse.TreeComparison.TreePerson>>();
            var treeKitGuids = new List<(string MatchGuid, string DisplayName, decimal SharedCm)>();

            // Load GEDCOM trees
            if (hasGedcomTrees)
            {
                foreach (var (treeId, treeName) in _gedcomTrees)
                {
                    var individuals = await dbM.GetGedcomPersonsForTree(treeId);
                    // A tree with no persons is skipped entirely and gets no MatchInfo entry.
                    if (individuals.Count == 0) continue;

                    // The upper-cased tree name serves as this tree's label key in treeKitGuids.
                    // The person lists are stored under whatever keys the adapter returns.
                    var guid = treeName.ToUpperInvariant();
                    var gedcomMap = TreePersonAdapter.FromGedcomIndividuals(individuals, treeName);
                    foreach (var kvp in gedcomMap)
                    {
                        // Here a repeated key replaces the earlier entry. The kit and DNA loops
                        // below keep the first entry instead.
                        allTrees[kvp.Key] = kvp.Value;
                    }

                    var info = new MatchInfo
                    {
                        MatchGuid = guid,
                        DisplayName = treeName,
                        SharedCm = 0,
                        SharedSegments = 0,
                    };
                    MatchInfos.Add(info);
                    // GEDCOM trees carry no DNA data, so shared cM is 0.
                    treeKitGuids.Add((guid, treeName, 0));
                }
            }

            // Load kit trees if present
            if (hasKitTrees)
            {
                foreach (var (kitGuid, displayName, company) in _kitTrees!)
                {
                    Status = $"Loading {displayName} trees...";

                    // Look up the full assignment to determine tree type and ownership
                    var assignment = await dbM.GetTreeAssignmentForKit(kitGuid);

                    Dictionary<string, List<DNAParse.TreeComparison.TreePerson>> kitMap;

                    // A null assignment, or one without a positive GEDCOM TreeId or a
                    // SourceKitGuid, falls through to the kit's own company data.
                    if (assignment?.TreeSource == "GEDCOM" && assignment.TreeId > 0)
                    {
                        // GEDCOM-linked kit: load from GedcomPersons
                        var gedcomIndividuals = await dbM.GetGedcomPersonsForTree(assignment.TreeId);
                        kitMap = TreePersonAdapter.FromGedcomIndividuals(gedcomIndividuals, displayName);
                    }
                    else if (assignment != null && !string.IsNullOrEmpty(assignment.SourceKitGuid))
                    {
                        // Shared tree: load from the source kit
                        string srcCompany = assignment.TreeSource;
                        // Here TreeSource acts as the source company. A value other than Ancestry
                        // or FTDNA loads the kit's own data, not the source kit's data.
                        if (string.Equals(srcCompany, "Ancestry", StringComparison.OrdinalIgnoreCase))
                        {
                            var trees = await dbM.GetMatchTreeDataForKit(assignment.SourceKitGuid);
                            kitMap = TreePersonAdapter.FromAncestryMatchTrees(trees);
                        }
                        else if (string.Equals(srcCompany, "FTDNA", StringComparison.OrdinalIgnoreCase))
                        {
                            var individuals = await dbM.GetFtdnaTreeDataForKit(assignment.SourceKitGuid);
                            kitMap = TreePersonAdapter.FromFtdnaIndividuals(individuals);
                        }
                        else
                        {
                            kitMap = await LoadKitTreeData(dbM, kitGuid, company);
                        }
                    }
                    else
                    {
                        kitMap = await LoadKitTreeData(dbM, kitGuid, company);
                    }

                    foreach (var kvp in kitMap)
                    {
                        // The first tree stored under a key wins. For a key "ABCDEF1234" and kit
                        // "Dad", the label is "Dad: ABCDEF12", and a key shorter than eight
                        // characters is used whole.
                        if (!allTrees.ContainsKey(kvp.Key))
                        {
                            allTrees[kvp.Key] = kvp.Value;
                            treeKitGuids.Add((kvp.Key, $"{displayName}: {kvp.Key[..Math.Min(8, kvp.Key.Length)]}", 0));
                        }
                    }

                    // SharedSegments holds the number of trees loaded for this kit, and the entry
                    // is added even when that count is zero.
                    var info = new MatchInfo
                    {
                        MatchGuid = kitGuid.ToUpperInvariant(),
                        DisplayName = displayName,
                        SharedCm = 0,
                        SharedSegments = kitMap.Count,
                    };
                    MatchInfos.Add(info);
                }
            }

            // Load DNA match trees if included
            if (_includeDnaMatches)
            {
                Status = "Loading DNA match trees...";
                // The stored match trees are read through the Ancestry adapter. Each new key is
                // labelled "DNA Match " followed by its first eight characters.
                var dnaTrees = await dbM.GetMatchTreeData();
                if (dnaTrees.Count > 0)
                {
                    var dnaMap = TreePersonAdapter.FromAncestryMatchTrees(dnaTrees);
                    foreach (var kvp in dnaMap)
                    {
                        if (!allTrees.ContainsKey(kvp.Key))
                        {
                            allTrees[kvp.Key] = kvp.Value;
                            treeKitGuids.Add((kvp.Key, $"DNA Match {kvp.Key[..Math.Min(8, kvp.Key.Length)]}", 0));
                        }
                    }
                }
            }

            // This counts distinct tree keys, not sources, so a single kit that yields several
            // trees is enough on its own.
            if (allTrees.Count < 2)
            {
                ErrorMessage = "Need at least 2 trees with data to compare.";
                NoResults = true;
                Status = "Insufficient tree data.";
                return;
            }

            Status = $"Comparing {allTrees.Count} trees...";
            // The level is read at run time, exactly as in the match path.
            MatchLevel = SelectedMatchLevel?.Level ?? 2;

            var result = TreeComparisonEngine.Compare(allTrees, MatchLevel);

            if (result.DiagnosticLines.Count > 0)
            {
                DiagnosticText = string.Join("\n", result.DiagnosticLines);
            }

            if (!string.IsNullOrEmpty(result.ErrorMessage))
            {
                ErrorMessage = result.ErrorMessage;
                NoResults = true;
                Status = "Comparison complete.";
                return;
            }

            foreach (var item in CommonAncestorDisplayItem.FromResult(result, treeKitGuids))
            {
                CommonAncestors.Add(item);
            }

            PopulateFilteredResults();

            HasResults = CommonAncestors.Count > 0;
            NoResults = CommonAncestors.Count == 0;
            int mrcaCount = CommonAncestors.Count(x => x.IsMRCA);
            Status = $"Found {CommonAncestors.Count} common ancestor(s), {mrcaCount} MRCA(s).";
        }
        catch (Exception ex)
        {
            // Failures here are logged under GEDCOM processing rather than match tree processing.
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.GedcomProcessing,
                "Failed to compare GEDCOM trees", "CompareMatchTrees.LoadGedcom");
            ErrorMessage = $"Error: {ex.Message}";
            NoResults = true;
            Status = "Error during comparison.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Loads tree person data for a kit, using the DB query and adapter
    /// that belong to the given company.
    /// </summary>
    private static async Task<Dictionary<string, List<TreePerson>>> LoadKitTreeData(
        DBManager dbM, string kitGuid, string company)
    {
        // Only "FTDNA" (ignoring case) reads FTDNA data. Every other company, MyHeritage included,
        // reads Ancestry match tree data.
        if (string.Equals(company, "FTDNA", StringComparison.OrdinalIgnoreCase))
        {
            var individuals = await dbM.GetFtdnaTreeDataForKit(kitGuid);
            return TreePersonAdapter.FromFtdnaIndividuals(individuals);
        }

        var trees = await dbM.GetMatchTreeDataForKit(kitGuid);
        return TreePersonAdapter.FromAncestryMatchTrees(trees);
    }

    private async Task OnBackAsync()
    {
        // Navigation goes through the router on the shared MainViewModel instance.
        await MainViewModel.Instance.NavigationRouter.BackAsync();
    }
    /// <summary>
    /// Runs on every change to the filter text and filters the already loaded CommonAncestors in
    /// memory, without touching the database.
    /// </summary>
    partial void OnSurnameFilterChanged(string value) => ApplyFilters();
    partial void OnMinGenerationChanged(string value) => ApplyFilters();
}
