/*
 * Runs a shared-match clustering job for one selected DNA kit and reports progress through
 * bindable status properties. Load opens the database (except at the Demo user level) and fills a
 * filtered kit list. The run command then reads matches and In-Common-With pairs in a cM range and
 * converts them with the adapter. It clusters them with the hierarchical engine and writes HTML
 * and, optionally, Excel output to the database folder. A single CancellationTokenSource, replaced
 * on each run, lets the cancel command stop the run between stages or inside the adapter and
 * engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using DatabaseCore;
using DynamicData;
using DynamicData.Binding;
using AlnoTro.Logging;
using DNAParse;
using DNAParse.SharedClustering;
using AlnoTro.Services;
using AlnoTro.Utilities;
using ReactiveUI;

namespace AlnoTro.ViewModels;

public partial class SharedClusteringViewModel : ViewModelBase
{
    /// <summary>
    /// Shared instance, so every view that binds to it sees the same kit list, options and run
    /// state.
    /// </summary>
    public static SharedClusteringViewModel Instance { get; } = new();

    /// <summary>
    /// Unfiltered kit list; DnaKitOptions is the filtered, bound view of it and should not be
    /// filled directly.
    /// </summary>
    private readonly SourceList<DnaKitViewModel> _kitsSource;
    private DBManager _dbM;
    /// <summary>
    /// Belongs to the current run; OnRunClusteringAsync disposes the previous one before creating a
    /// new one.
    /// </summary>
    private CancellationTokenSource? _cts;

    public IDialogService DialogService { get; set; }

    public ObservableCollectionExtended<DnaKitViewModel> DnaKitOptions { get; }

    [ObservableProperty]
    private string _kitFilter;

    [ObservableProperty]
    private DnaKitViewModel _selectedKit;

    [ObservableProperty]
    private string _cmRangeFrom;

    [ObservableProperty]
    private string _cmRangeTo;

    [ObservableProperty]
    private bool _showHeatMap;

    [ObservableProperty]
    private bool _openHtml;

    [ObservableProperty]
    private string _maxClusterSize;

    [ObservableProperty]
    private string _minCmToCluster;

    [ObservableProperty]
    private string _minClusterSize;

    [ObservableProperty]
    private string _maxHeatMapSize;

    [ObservableProperty]
    private bool _saveExcel;

    [ObservableProperty]
    private bool _openExcel;

    [ObservableProperty]
    private string _status;

    [ObservableProperty]
    private bool _isError;

    [ObservableProperty]
    private bool _isRunning;

    public ICommand HelpCommand { get; }
    public ICommand RunClusteringCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand OpenOutputFolderCommand { get; }

    public SharedClusteringViewModel()
    {
        _dbM = new DBManager();
        DnaKitOptions = new ObservableCollectionExtended<DnaKitViewModel>();
        KitFilter = string.Empty;

        // The browser call is asynchronous, so the command is created from a task.
        HelpCommand = ReactiveCommand.CreateFromTask(OnHelpAsync);

        // Run is enabled only while a kit is selected and no run is in progress; IsRunning is set
        // at the start of a run and cleared in its finally block.
        var canRunClustering = this.WhenAnyValue(
            x => x.SelectedKit,
            x => x.IsRunning,
            (kit, running) => kit != null && !running);
        RunClusteringCommand = ReactiveCommand.CreateFromTask(OnRunClusteringAsync, canRunClustering);

        // Cancel is enabled only while a run is in progress, following the same IsRunning flag.
        CancelCommand = ReactiveCommand.Create(
            OnCancel,
            this.WhenAnyValue(x => x.IsRunning));

        _kitsSource = new SourceList<DnaKitViewModel>();
        // Builds a new predicate each time KitFilter changes, so DynamicData re-checks every kit
        // against the current text.
        var filter = this.WhenAnyValue(x => x.KitFilter)
            .Select(_ => Filter());

        // The subscription keeps DnaKitOptions in sync with _kitsSource through the current
        // filter.
        _kitsSource.Connect()
            .Filter(filter)
            .Bind(DnaKitOptions)
            .Subscribe();
        OpenOutputFolderCommand = ReactiveCommand.Create(OnOpenOutputFolder);

        // Initialize option defaults
        OpenHtml = true;
        ShowHeatMap = true;
        // A value of 0 is later read as no maximum cluster size.
        MaxClusterSize = "0";        // no cap
        MinCmToCluster = "0";        // no threshold
        MinClusterSize = "3";        // SharedClustering minimum cluster size
        // A value of 0 is later turned into int.MaxValue, meaning no heatmap limit.
        MaxHeatMapSize = "1000";     // heatmap limit

        // Excel options default
        SaveExcel = false;
        OpenExcel = false;

        // Shown until a load or run replaces it.
        Status = "Choose your DNA kit and parameters and click 'Run Clustering'.";

        // CM range defaults
        CmRangeFrom = "20";
        CmRangeTo = "400";
    }

    public async Task Init()
    {
        // At the Demo user level no database is opened, and LoadKits adds only a demo entry.
        if (AppSettings.Instance.UserLevel != "Demo")
        {
            var folder = AppSettings.Instance.DBFolder;
            var dbName = AppSettings.Instance.DBName;
            // Set before InitDB so the manager knows its folder when it opens the database.
            _dbM.ExportDir = folder;
            await _dbM.InitDB(dbName, false);
        }
    }

    /// <summary>
    /// Order matters: the database must be open before LoadKits queries it for kits.
    /// </summary>
    public async Task Load()
    {
        await Init();
        await LoadKits();
    }

    private Func<DnaKitViewModel, bool> Filter()
    {
        // The demo kit always passes, and an empty filter lets every kit pass.
        return x => x.IsDemo || x.Name.IsNullOrEmptyOrContains(KitFilter);
    }

    private async Task LoadKits()
    {
        try
        {
            // Clearing first keeps kits from being duplicated when Load is called more than once.
            _kitsSource.Clear();
            if (AppSettings.Instance.UserLevel == "Demo")
            {
                _kitsSource.Add(new DnaKitViewModel("Demo Data", true));
            }
            else
            {
                var kits = await _dbM.GetKits();
                _kitsSource.AddRange(kits.Select(kit => new DnaKitViewModel(kit)));
            }

            // Selecting the first visible kit enables the run command right away; if no kit passes
            // the filter, SelectedKit is set to null.
            SelectedKit = DnaKitOptions.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // Load failures are shown in the status rather than rethrown, so the view stays
            // usable.
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Business, "Failed to load DNA kits", "LoadKits");
            Status = $"Error loading kits: {ex.Message}";
            IsError = true;
        }
    }

    private async Task OnHelpAsync()
    {
        await IoHelpers.OpenBrowserAsync("https://docs.example/sharedclustering/wiki");
    }

    private void OnCancel()
    {
        // Only signals the token; the running task notices it at its next check and ends in the
        // OperationCanceledException handler.
        _cts?.Cancel();
        Status = "Cancelling...";
    }

    private void OnOpenOutputFolder()
    {
        IoHelpers.OpenFolderInFileExplorer(AppSettings.Instance.DBFolder);
    }

    private async Task OnRunClusteringAsync()
    {
        // Create cancellation token for this run
        _cts?.Dispose();
        // A fresh source per run, so a cancel from an earlier run cannot affect this one.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        try
        {
            // Disable run button while running
            IsRunning = true;

            // Show starting message
            Status = "Running Shared Clustering...";
            IsError = false;

            // Demo entries have no database data to cluster.
            if (SelectedKit?.IsDemo == true)
            {
                Status = "Shared Clustering is not available in Demo mode.";
                IsError = true;
                return;
            }

            // Parse CM range
            if (!double.TryParse(CmRangeFrom, out var minCm))
            {
                Status = "Invalid minimum cM value";
                IsError = true;
                return;
            }

            if (!double.TryParse(CmRangeTo, out var maxCm))
            {
                Status = "Invalid maximum cM value";
                IsError = true;
                return;
            }

            // Equal bounds are accepted, which selects matches at exactly one cM value.
            if (minCm > maxCm)
            {
                Status = "Minimum cM must be less than or equal to maximum cM";
                IsError = true;
                return;
            }

            // Load match data from database
            Status = "Loading match data from database...";

            var kit = SelectedKit.Model;
            var kitName = SelectedKit?.Name ?? "Unknown";
            var company = kit?.company ?? "Ancestry";
            // Builds the query ID from the kit guid, for example "dnakit-42" becomes "D-42"; with
            // no guid it becomes an empty string.
            var queryKitID = kit?.guid?.Replace("dnakit-", "D-") ?? string.Empty;
            // For this company value the kit's id3 is used as the query ID instead, if it is set.
            if (company == "FTDNA")
            {
                queryKitID = kit?.id3 ?? queryKitID;
            }

            // Cancellation is checked between stages, so a cancel during a database call takes
            // effect when the call returns.
            token.ThrowIfCancellationRequested();

            // Load matches in the cM range
            var dbMatches = await _dbM.GetCLMatch(queryKitID, company, (decimal)minCm, (decimal)maxCm, "");

            if (dbMatches == null || dbMatches.Count == 0)
            {
                Status = "No matches found in the specified cM range";
                IsError = true;
                return;
            }

            // Build dictionary of matches keyed by match ID
            var matchDict = new Dictionary<string, CL_Match>();
            foreach (var match in dbMatches)
            {
                // Matches are filtered by the cM range a second time; the first match for each
                // MatchID is kept, and matches with a null MatchID all share the empty key, so
                // only one of them remains.
                if (match.SharedCM >= (decimal)minCm && match.SharedCM <= (decimal)maxCm)
                {
                    if (!matchDict.ContainsKey(match.MatchID ?? string.Empty))
                    {
                        matchDict.Add(match.MatchID ?? string.Empty, match);
                    }
                }
            }

            if (matchDict.Count == 0)
            {
                Status = "No matches found in the specified cM range";
                IsError = true;
                return;
            }

            // The count shown is the number of distinct match IDs, not the number of database
            // rows.
            Status = $"Found {matchDict.Count} matches. Loading ICW data...";
            token.ThrowIfCancellationRequested();

            // Load ICW data - this is the In-Common-With relationships Shared Clustering needs
            var icwData = await _dbM.GetCLICW(queryKitID, (decimal)minCm, (decimal)maxCm, company);

            if (icwData == null || icwData.Count == 0)
            {
                Status = "No ICW (In Common With) data found. Please gather ICW data first.";
                IsError = true;
                return;
            }

            // Deduplicate ICW relationships (keep first occurrence of each ICW-Match pair)
            icwData = icwData
                .GroupBy(p => new { p.ICWID, p.MatchID })
                .Select(x => x.First())
                .ToList();

            Status = $"Found {icwData.Count} ICW relationships. Converting to clustering format...";
            token.ThrowIfCancellationRequested();

            // Convert database format to Shared Clustering format using adapter
            var adapter = new SharedClusteringDataAdapter();
            // Only the first item of the adapter's returned tuple is used; the adapter reports
            // progress through Status and can be cancelled through the token.
            var clusterableMatches = (await adapter.ConvertToClusterableMatches(
                matchDict, icwData, msg => Status = msg, token)).Item1;

            if (clusterableMatches.Count == 0)
            {
                Status = "No matches available for clustering after conversion";
                IsError = true;
                return;
            }

            // Parse clustering parameters from UI textboxes
            var maxClusterSize = int.TryParse(MaxClusterSize, out var mcs) ? mcs : 0;
            // SharedClustering requires MaxClusterSize >= 3
            if (maxClusterSize > 0 && maxClusterSize < 3)
            {
                Status = $"Max Cluster Size must be at least 3 (got {maxClusterSize}). Using default (disabled).";
                maxClusterSize = 0;
            }
            // A threshold at or above the range minimum, for example 25 with a 20 cM range, is
            // reset to 0.
            var minCmToCluster = double.TryParse(MinCmToCluster, out var mctc) ? mctc : 0;
            // SharedClustering requires MinCmToCluster <= min CM match
            if (minCmToCluster > 0 && minCmToCluster >= minCm)
            {
                Status = $"Min cM to Cluster ({minCmToCluster}) must be less than cM range minimum ({minCm}). Using default (disabled).";
                minCmToCluster = 0;
            }
            // A value that fails to parse or is below 1 falls back to 3.
            var minClusterSize = int.TryParse(MinClusterSize, out var minCS) && minCS >= 1 ? minCS : 3;
            // Validate MaxHeatMapSize (0 = unlimited, else value)
            int maxHeatMapSize;
            if (!int.TryParse(MaxHeatMapSize, out var mhms) || mhms < 0)
            {
                Status = "Invalid Max Heatmap Size value. Using default (1000).";
                maxHeatMapSize = 1000;
            }
            else
            {
                // 0 means unlimited, so a value of 0 becomes int.MaxValue and the size check below
                // can never be true.
                maxHeatMapSize = mhms == 0 ? int.MaxValue : mhms;
            }

            Status = $"Starting hierarchical clustering on {clusterableMatches.Count} matches...";

            Dictionary<(int, int), float>? preCalculatedDistances = null;

            // Distances are passed as null here; the third item of the result is discarded.
            var (clusters, nodes, _) = await new HierarchicalClusteringEngine().ClusterAsync(
                clusterableMatches, minCm, minClusterSize, maxClusterSize, minCmToCluster,
                msg => Status = msg, token, preCalculatedDistances);

            if (clusters == null || clusters.Count == 0)
            {
                Status = "Clustering failed - no clusters created";
                IsError = true;
                return;
            }

            // Calculate stats
            var stats = ClusterAnalyzer.Analyze(nodes);
            string statsSummary = ClusterAnalyzer.FormatSummary(stats);

            // Check if heatmap disabled by Max Heatmap Size
            if (ShowHeatMap && clusterableMatches.Count > maxHeatMapSize)
            {
                statsSummary += $" | Heatmap disabled: {clusterableMatches.Count} matches exceeds {maxHeatMapSize} limit";
            }

            Status = $"Clustering done. {statsSummary}. Generating output...";

            // Generate HTML output
            var htmlGenerator = new SharedClusteringHtmlGenerator();
            // Writes into the database folder, which the open-folder command also opens.
            var outputFile = htmlGenerator.GenerateHtml(
                clusters, nodes, clusterableMatches,
                kitName, minCm, maxCm,
                AppSettings.Instance.DBFolder,
                ShowHeatMap,
                "SharedClustering",
                null,
                maxHeatMapSize: maxHeatMapSize);

            // Only file names, not full paths, are listed in the final status.
            var outputFiles = Path.GetFileName(outputFile);

            // Generate Excel output if requested
            if (SaveExcel)
            {
                Status = "Generating Excel output...";

                var excelGenerator = new SharedClusteringExcelGenerator();
                var excelFile = excelGenerator.GenerateExcel(
                    clusters, nodes, clusterableMatches,
                    kitName, minCm, maxCm,
                    AppSettings.Instance.DBFolder,
                    ShowHeatMap,
                    "SharedClustering",
                    maxHeatMapSize);

                outputFiles += ", " + Path.GetFileName(excelFile);

                // Open Excel file if requested
                if (OpenExcel)
                {
                    // A failure to open the file is logged as a warning and does not fail a run
                    // whose output is already written.
                    try
                    {
                        await IoHelpers.OpenBrowserAsync(excelFile);
                    }
                    catch (Exception ex)
                    {
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Business, $"Could not open Excel file: {ex.Message}", "RunClustering");
                    }
                }
            }

            // Set before the HTML is opened, so the status already shows the files while the
            // browser launches.
            Status = $"Complete! {statsSummary} | Files: {outputFiles}";
            IsError = false;

            // Open HTML if requested
            if (OpenHtml)
            {
                // As with Excel, a failure to open the HTML file is logged and does not change the
                // completed status.
                try
                {
                    await IoHelpers.OpenBrowserAsync(outputFile);
                }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Business, $"Could not open HTML file: {ex.Message}", "RunClustering");
                }
            }

            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Business,
                $"SharedClustering completed: {clusterableMatches.Count} matches clustered. {statsSummary}",
                "RunClustering");
        }
        catch (OperationCanceledException)
        {
            Status = "Clustering cancelled.";
            IsError = false;
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Business, "Failed to run clustering", "RunClustering");
            Status = $"Error running clustering: {ex.Message}";
            IsError = true;
        }
        finally
        {
            // Runs on every exit path, including the early validation returns, so the run button
            // is always enabled again.
            IsRunning = false;
        }
    }
}
