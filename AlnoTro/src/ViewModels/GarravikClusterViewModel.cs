/*
 * Drives the interactive Garravik cluster screen: it loads the available DNA kits, takes
 * clustering parameters from bound string and flag properties, runs GarravikClusteringService, and
 * turns the result into the heatmap data, member list, quick-nav entries and ancestor and
 * chromosome panels. Once a run is stored in ClusterResult, PopulateClusterNav builds the
 * raw-to-display cluster number map, and every later list, summary and label reads through that
 * map. A run then starts two background enrichments without awaiting them: ancestor name matching
 * and pairwise tree comparison. Both share the run's cancellation token and post their results
 * back to the UI thread, where they refresh the panels for the selected cluster. Heatmap clicks
 * and hovers, the show-all toggle and quick-nav selection each re-read the stored result to
 * refresh lists, the chromosome chart or the zoomed region.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData;
using DynamicData.Binding;
using MsBox.Avalonia;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using DatabaseCore;
using AlnoTro;
using AlnoTro.Controls;
using AlnoTro.Converters;
using AlnoTro.Logging;
using AlnoTro.TemplatedControls.ChromoGraph;
using AlnoTro.Utilities;
using DNAParse.SharedClustering;
using DNAParse.GarravikClustering;
using DNAParse.TreeComparison;
using MsBox.Avalonia.Enums;
using static AlnoTro.Utilities.DataGridHelperExtensions;

namespace AlnoTro.ViewModels;

public partial class GarravikClusterViewModel : ViewModelBase
{
    /// <summary>
    /// Shared instance, created through the public constructor, so the DB manager and kit list
    /// exist before Load is called.
    /// </summary>
    public static GarravikClusterViewModel Instance { get; } = new();

    /// <summary>
    /// Unfiltered kit list; the constructor connects it through the KitFilter predicate into
    /// DnaKitOptions, which is what the view binds to.
    /// </summary>
    readonly SourceList<DnaKitViewModel> _kitsSource;
    /// <summary>
    /// Database access for kit loading and clustering. It is initialised only outside Demo mode, in
    /// Init.
    /// </summary>
    private DBManager _dbM;
    /// <summary>
    /// Token source of the current run. It is replaced at the start of each run, and the background
    /// enrichments started by a run observe its token, so a new run or Cancel also stops enrichment
    /// that is still in flight.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Cached statistics text from the last run, reused as the prefix of the status messages that
    /// the background enrichments post later.
    /// </summary>
    private string _statsSummary = "";

    // Ancestor overlay progress callbacks
    public event Action<List<(string key, string names)>>? AncestorBatchReady;
    /// <summary>
    /// Raised on the UI thread once ancestor enrichment ends, including when no ancestor data was
    /// found. It is not raised when enrichment fails or is cancelled.
    /// </summary>
    public event Action? AncestorEnrichmentComplete;

    // --- Clustering Method ---
    public bool IsHierarchical => SelectedClusteringMethodOption?.Method == ClusteringMethod.Hierarchical;
    /// <summary>
    /// Both flags are computed from the selected method option;
    /// OnSelectedClusteringMethodOptionChanged raises their change notifications by hand.
    /// </summary>
    public bool IsWic => SelectedClusteringMethodOption?.Method == ClusteringMethod.Incremental;

    /// <summary>
    /// Method choices shown in the picker. The constructor selects the first entry, so threshold
    /// (incremental) clustering is the default.
    /// </summary>
    public List<ClusteringMethodOption> ClusteringMethodOptions { get; } = new()
    {
        new ClusteringMethodOption(ClusteringMethod.Incremental, "Threshold"),
        new ClusteringMethodOption(ClusteringMethod.Hierarchical, "Hierarchical"),
    };

    // --- Input Properties ---
    [ObservableProperty] string _kitFilter;
    /// <summary>
    /// Changing this runs OnSelectedKitChanged, which recomputes the data-availability flags.
    /// </summary>
    [ObservableProperty] DnaKitViewModel _selectedKit;
    /// <summary>
    /// The cM range and size fields are kept as strings for text binding and are parsed only when a
    /// run starts. Unparsable range values abort the run, while the other numeric fields fall back
    /// to defaults.
    /// </summary>
    [ObservableProperty] string _cmRangeFrom;
    [ObservableProperty] string _cmRangeTo;
    [ObservableProperty] string _maxClusterSize;
    [ObservableProperty] string _minCmToCluster;
    [ObservableProperty] string _minClusterSize;
    /// <summary>
    /// Passed unchanged to the service as its surname filter, and again to the ancestor load.
    /// </summary>
    [ObservableProperty] string _surnameList;
    [ObservableProperty] string _minIcwSharedCm;
    [ObservableProperty] ClusteringMethodOption _selectedClusteringMethodOption;
    /// <summary>
    /// Mapped to a WicThreshold value when a run starts. Any value other than 0 or 2 becomes
    /// Standard.
    /// </summary>
    [ObservableProperty] int _selectedWicThreshold = 1;  // 0=Easy, 1=Standard, 2=Strict
    [ObservableProperty] bool _showSuperclusters;
    [ObservableProperty] bool _showAllClusters = true;  // Default ON: show all clusters
    /// <summary>
    /// Forced off by OnSelectedKitChanged when the kit reports no ancestors. It decides whether a
    /// run starts ancestor enrichment.
    /// </summary>
    [ObservableProperty] bool _showAncestors;
    /// <summary>
    /// Controls whether the service is asked for chromosome data and whether heatmap clicks build a
    /// chart. It is forced off for kits without chromosome data.
    /// </summary>
    [ObservableProperty] bool _showChromoBrowser;
    /// <summary>
    /// When set, leaves with a negative cluster ID are removed from the result after the run,
    /// before anything is displayed.
    /// </summary>
    [ObservableProperty] bool _hideUnclustered;
    /// <summary>
    /// When set, a click inside a cluster charts every member's segments instead of only the
    /// clicked pair.
    /// </summary>
    [ObservableProperty] bool _showClusterSegments;
    [ObservableProperty] int _notesLabelLength;
    [ObservableProperty] bool _hasChromosomeData;
    [ObservableProperty] bool _hasAncestorData;

    // --- Output Properties ---
    [ObservableProperty] string _status;
    /// <summary>
    /// True when Status holds an error message. Each run resets it.
    /// </summary>
    [ObservableProperty] bool _isError;
    /// <summary>
    /// Also part of the run command's can-execute condition and the cancel command's enable
    /// condition.
    /// </summary>
    [ObservableProperty] bool _isRunning;
    [ObservableProperty] bool _isEnrichingAncestors;
    [ObservableProperty] bool _isEnrichingTrees;
    /// <summary>
    /// Result of the last run, possibly with unclustered leaves removed. The export commands are
    /// enabled only while it is non-null, and the background enrichments fill its ancestor and MRCA
    /// fields later.
    /// </summary>
    [ObservableProperty] GarravikClusterResult? _clusterResult;
    [ObservableProperty] Chart? _chromoChart;
    [ObservableProperty] string? _chromoMatchInfo;
    [ObservableProperty] string _selectedClusterSummary;
    /// <summary>
    /// Raw cluster ID of the last clicked cell. The background enrichments use it to refresh the
    /// ancestor and MRCA panels once their data arrives.
    /// </summary>
    [ObservableProperty] int? _selectedClusterId;
    [ObservableProperty] string? _hoveredMatchA;
    [ObservableProperty] string? _hoveredMatchB;
    [ObservableProperty] string? _hoveredCorrelationInfo;
    /// <summary>
    /// Selecting an item raises ZoomToRegionRequested with its row range.
    /// </summary>
    [ObservableProperty] ClusterNavItem _selectedNavCluster;

    // --- Listview ---
    public ObservableCollection<ClusterMemberItem> ClusterMembers { get; } = new();

    /// <summary>
    /// Name-matched ancestors for the selected cluster, rebuilt by PopulateAncestorItems.
    /// </summary>
    public ObservableCollection<AncestorItem> AncestorItems { get; } = new();

    /// <summary>
    /// Tree-comparison MRCAs for the selected cluster, or name-matched ancestors when no tree data
    /// exists for it.
    /// </summary>
    public ObservableCollection<MrcaDisplayItem> MrcaItems { get; } = new();

    /// <summary>
    /// Merged view of ancestors from both sources across all clusters, rebuilt by
    /// PopulateAllAncestors and passed to the HTML export.
    /// </summary>
    public ObservableCollection<AllAncestorItem> AllAncestorItems { get; } = new();

    /// <summary>
    /// One entry per contiguous run of a cluster ID in heatmap order, rebuilt by PopulateClusterNav
    /// after each run.
    /// </summary>
    public ObservableCollection<ClusterNavItem> ClusterNavItems { get; } = new();

    // Track last clicked cluster so toggling ShowAllClusters can restore it
    private int _lastClickedClusterId = -1;

    // Display mapping: raw cluster ID ↔ 1-based display number.
    // Populated after clustering in the order clusters appear in the heatmap.
    private Dictionary<int, int> _clusterDisplayMap = new(); // raw → display

    // --- Constructor ---
    public GarravikClusterViewModel()
    {
        // Field defaults are assigned here, before the reactive pipelines below subscribe to them.
        _dbM = new DBManager();

        DnaKitOptions = new ObservableCollectionExtended<DnaKitViewModel>();

        _kitsSource = new();
        _kitFilter = string.Empty;
        // Default input values: 20 to 400 cM, no maximum cluster size (0) and at least 3 members
        // per cluster.
        _cmRangeFrom = "20";
        _cmRangeTo = "400";
        _maxClusterSize = "0";
        _minCmToCluster = "0";
        _minClusterSize = "3";
        _surnameList = string.Empty;
        _minIcwSharedCm = "0";
        _showSuperclusters = true;
        _showAncestors = true;
        _showChromoBrowser = true;
        _hideUnclustered = true;
        // Index 0 is the Incremental ("Threshold") option.
        _selectedClusteringMethodOption = ClusteringMethodOptions[0];
        _status = "Choose your DNA kit and parameters and click 'Run Clustering'.";

        // Filter() captures the current KitFilter, so each change of KitFilter emits a new
        // predicate and DynamicData re-filters the source list into DnaKitOptions.
        var filter = this.WhenAnyValue(x => x.KitFilter).Select(_ => Filter());
        _kitsSource.Connect()
            .Filter(filter)
            .Bind(DnaKitOptions)
            .Subscribe();

        // A run can start only when a kit is selected and no run is in progress, which blocks
        // overlapping runs through the command.
        var canRun = this.WhenAnyValue(x => x.SelectedKit, x => x.IsRunning,
            (kit, running) => kit != null && !running);
        RunClusteringCommand = ReactiveCommand.CreateFromTask(OnRunClusteringAsync, canRun);

        CancelCommand = ReactiveCommand.Create(OnCancel, this.WhenAnyValue(x => x.IsRunning));

        // Both export commands are enabled only while a result is present.
        ExportHtmlCommand = ReactiveCommand.CreateFromTask(OnExportHtmlAsync,
            this.WhenAnyValue(x => x.ClusterResult).Select(r => r != null));

        ExportExcelCommand = ReactiveCommand.CreateFromTask(OnExportExcelAsync,
            this.WhenAnyValue(x => x.ClusterResult).Select(r => r != null));

        OpenOutputFolderCommand = ReactiveCommand.Create(OnOpenOutputFolder);

        // Only forwards the request to the view through FitToViewRequested; no state changes.
        FitToViewCommand = ReactiveCommand.Create(() => FitToViewRequested?.Invoke());
    }

    public ObservableCollectionExtended<DnaKitViewModel> DnaKitOptions { get; }

    public ICommand RunClusteringCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand ExportHtmlCommand { get; }
    public ICommand ExportExcelCommand { get; }
    public ICommand OpenOutputFolderCommand { get; }
    public ICommand FitToViewCommand { get; }

    /// <summary>
    /// Raised after clustering completes so the view can auto-fit the viewport.
    /// </summary>
    public event Action? ClusteringCompleted;

    /// <summary>
    /// Raised when the user requests a fit-to-view (e.g. on tab switch).
    /// </summary>
    public event Action? FitToViewRequested;

    /// <summary>
    /// Raised when the user selects a cluster from the quick nav; zoom to the cluster's row range.
    /// </summary>
    public event Action<int, int>? ZoomToRegionRequested;

    // --- Init & Load ---
    public async Task Init()
    {
        // Demo mode skips database initialisation entirely, and LoadKits then offers only the demo
        // entry.
        if (AppSettings.Instance.UserLevel != "Demo")
        {
            var dbFolder = AppSettings.Instance.DBFolder;
            var dbName = AppSettings.Instance.DBName;

            // Export directory is set before InitDB, so it points at the configured database
            // folder.
            _dbM.ExportDir = dbFolder;
            await _dbM.InitDB(dbName, false);
        }
    }

    public async Task Load()
    {
        // Init must finish first, because LoadKits queries the database that Init opens.
        await Init();
        await LoadKits();
    }

    private Func<DnaKitViewModel, bool> Filter() =>
        x => x.IsDemo || x.Name.IsNullOrEmptyOrContains(KitFilter);

    private async Task LoadKits()
    {
        try
        {
            // Clearing first means a reload never duplicates entries, and if loading fails the
            // list stays empty.
            _kitsSource.Clear();

            if (AppSettings.Instance.UserLevel == "Demo")
            {
                _kitsSource.Add(new DnaKitViewModel("Demo Data", true));
            }
            else
            {
                var kits = await _dbM.GetKitsWithMatchAndICW();
                var summaries = await _dbM.GetKitSummaryDict();

                var kitViewModels = kits.Select(kit =>
                {
                    var vm = new DnaKitViewModel(kit);
                    // Upper-cased guid used for the first summary lookup. A missing guid becomes
                    // an empty key.
                    var kitKey = kit.guid?.ToUpper() ?? "";

                    // Try DataSource-based lookups: first try guid (exact summary key), then try id3 for FTDNA
                    DNA_KitSummary? summary = null;
                    // Lookups are tried in order, stopping at the first hit: the upper-cased guid,
                    // then id3 for FTDNA kits, then the upper-cased guid with its "DNAKIT-" prefix
                    // replaced by "D-". For example, guid "dnakit-abc" is tried as "DNAKIT-ABC"
                    // and finally as "D-ABC". Kits with no summary keep zero counts, which later
                    // disables chromosome and ancestor options.
                    if (summaries.TryGetValue(kitKey, out summary) ||
                        (kit.company == "FTDNA" && kit.id3 != null && summaries.TryGetValue(kit.id3, out summary)) ||
                        summaries.TryGetValue(kitKey.Replace("DNAKIT-", "D-"), out summary))
                    {
                        vm.ChromosomeCount = summary.ChromosomeCount;
                        vm.AncestorCount = summary.AncestorCount;
                    }

                    return vm;
                }).ToList();

                _kitsSource.AddRange(kitViewModels);
            }

            // Picks the first kit that passes the current filter, or null when none pass, which
            // also disables the run command.
            SelectedKit = DnaKitOptions.FirstOrDefault();
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.GarravikCluster, "Failed to load DNA kits", "GarravikLoadKits");
            // Loading errors are logged, then shown in the status line instead of being rethrown.
            Status = $"Error loading kits: {ex.Message}";
            IsError = true;
        }
    }

    private void OnCancel()
    {
        // Only signals the token. The running task reports "Clustering cancelled." from its own
        // catch, which replaces this message.
        _cts?.Cancel();
        Status = "Cancelling...";
    }

    private void OnOpenOutputFolder()
    {
        IoHelpers.OpenFolderInFileExplorer(AppSettings.Instance.DBFolder);
    }

    // --- Clustering ---
    private async Task OnRunClusteringAsync()
    {
        // Cancelling and disposing the previous source stops any enrichment still running from the
        // last run before new results are shown.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        try
        {
            // All outputs are cleared before the demo and input checks, so a rejected run leaves
            // the panels empty rather than showing stale results.
            IsRunning = true;
            IsError = false;
            IsEnrichingAncestors = false;
            IsEnrichingTrees = false;
            ClusterResult = null;
            ChromoChart = null;
            ChromoMatchInfo = null;
            ClusterMembers.Clear();
            AncestorItems.Clear();
            MrcaItems.Clear();
            AllAncestorItems.Clear();
            ClusterNavItems.Clear();

            // Demo kits have no database behind them, so a run is refused with an error status.
            if (SelectedKit?.IsDemo == true)
            {
                Status = "Garravik Interactive Cluster is not available in Demo mode.";
                IsError = true;
                return;
            }

            // Validate inputs
            if (!double.TryParse(CmRangeFrom, out double minCm) ||
                !double.TryParse(CmRangeTo, out double maxCm))
            {
                Status = "Invalid cM range values.";
                IsError = true;
                return;
            }

            // Equal bounds are allowed, so 50 to 50 is a valid range.
            if (minCm > maxCm)
            {
                Status = "Minimum cM must be less than or equal to maximum cM.";
                IsError = true;
                return;
            }

            var kit = SelectedKit.Model;
            // A kit with no model defaults to the Ancestry company with an empty kit ID.
            string company = kit?.company ?? "Ancestry";
            // Replaces a lower-case "dnakit-" prefix on the raw guid. For FTDNA the id3 field is
            // used instead when present.
            string queryKitID = (kit?.guid ?? string.Empty).Replace("dnakit-", "D-");
            if (company == "FTDNA")
                queryKitID = kit?.id3 ?? queryKitID;

            // An unparsable maximum size falls back to 0, which is also the constructor default.
            int maxClusterSize = 0;
            if (int.TryParse(MaxClusterSize, out int mcs))
                maxClusterSize = mcs;

            double minCmToCluster = 0;
            if (double.TryParse(MinCmToCluster, out double mctc))
                minCmToCluster = mctc;

            // Values below 1 or unparsable text fall back to 3. For example "0" gives 3, and "5"
            // gives 5.
            int minClusterSize = 3; // Default to 3
            if (int.TryParse(MinClusterSize, out int mcsz) && mcsz >= 1)
                minClusterSize = mcsz;

            // Read selected clustering method
            var clusteringMethod = SelectedClusteringMethodOption?.Method ?? ClusteringMethod.Incremental;

            // Read WIC threshold and min ICW
            WicThreshold wicThreshold = SelectedWicThreshold switch
            {
                0 => WicThreshold.Easy,
                2 => WicThreshold.Strict,
                _ => WicThreshold.Standard,
            };
            // An unparsable minimum ICW shared cM becomes 0.
            decimal minIcwSharedCm = decimal.TryParse(MinIcwSharedCm, out decimal micm) ? micm : 0m;

            var service = new GarravikClusteringService(_dbM);
            // Superclusters are computed with a fixed threshold of 0.15. The progress callback
            // writes each message straight into Status.
            var result = await service.RunAsync(
                queryKitID: queryKitID,
                company: company,
                minCm: (decimal)minCm,
                maxCm: (decimal)maxCm,
                surnameFilter: SurnameList,
                minClusterSize: minClusterSize,
                maxClusterSize: maxClusterSize,
                minCmToCluster: minCmToCluster,
                includeChromosome: ShowChromoBrowser,
                superclusterThreshold: 0.15,
                method: clusteringMethod,
                wicThreshold: wicThreshold,
                minIcwSharedCm: minIcwSharedCm,
                progressCallback: msg => Status = msg,
                cancellationToken: token);

            // Filter out unclustered matches (ClusterId < 0) if "Hide Unclustered" is checked
            if (HideUnclustered && result.ClusterAssignments != null)
            {
                // The three filtered lists stay index-aligned with OrderedLeaves. For example,
                // assignments [0, -1, 1] keep leaves 0 and 2, giving removedCount 1.
                var filtered = new List<LeafNode>();
                var filteredAssignments = new List<int>();
                var filteredSuperclusterAssignments = new List<int>();
                for (int i = 0; i < result.OrderedLeaves.Count; i++)
                {
                    if (result.ClusterAssignments[i] >= 0)
                    {
                        filtered.Add(result.OrderedLeaves[i]);
                        filteredAssignments.Add(result.ClusterAssignments[i]);
                        // Supercluster assignments may be shorter than the leaf list, so missing
                        // positions are filled with -1.
                        filteredSuperclusterAssignments.Add(i < result.SuperclusterAssignments.Count
                            ? result.SuperclusterAssignments[i]
                            : -1);
                    }
                }
                var removedCount = result.OrderedLeaves.Count - filtered.Count;
                // The result is replaced only when something was removed, so the original lists
                // stay in place when every leaf is clustered.
                if (removedCount > 0)
                {
                    result.OrderedLeaves = filtered;
                    result.ClusterAssignments = filteredAssignments;
                    result.SuperclusterAssignments = filteredSuperclusterAssignments;
                    Status = $"Removed {removedCount} unclustered matches from display";
                }
            }

            ClusterResult = result;
            // Must run before any member list or summary is built, because it fills
            // _clusterDisplayMap, which every display number comes from.
            PopulateClusterNav(result);

            // Auto-show all clusters — use filtered result (after unclustered removal)
            PopulateAllClusterMembers();

            // Fires before the statistics status is written, letting the view fit the new heatmap.
            ClusteringCompleted?.Invoke();

            // The cluster count is the number of clusters that got a display number, counting only
            // clusters still present after filtering, rather than a service statistic.
            var displayClusterCount = _clusterDisplayMap.Count;
            // The average divides clustered matches by displayed clusters. For example, 120
            // matches over 8 clusters gives "Avg: 15.0", and zero clusters gives 0.
            _statsSummary = $"Clusters: {displayClusterCount} | Total: {result.Stats.TotalMatchesClustered} | " +
                                $"Avg: {(displayClusterCount > 0 ? (double)result.Stats.TotalMatchesClustered / displayClusterCount : 0):F1} | " +
                                $"Singletons: {result.Stats.Singletons} | {result.Superclusters.Count} superclusters";

            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.GarravikCluster,
                $"GarravikClustering completed: {result.MatchCount} matches, {displayClusterCount} clusters",
                "RunGarravikClustering");

            // Enrich with ancestors in background
            if (ShowAncestors)
            {
                Status = $"Complete! {_statsSummary} | Loading ancestors…";
                // Neither enrichment is awaited. The run finishes, and IsRunning clears, while
                // ancestor and tree enrichment continue concurrently. Tree enrichment starts
                // whether or not ShowAncestors is set.
                EnrichAncestorsInBackgroundAsync(service, result, queryKitID, company,
                    (decimal)minCm, (decimal)maxCm, SurnameList, token);
            }
            else
            {
                Status = $"Complete! {_statsSummary}";
            }

            // Tree comparison enrichment in background
            EnrichTreeComparisonInBackgroundAsync(service, result, company, token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not treated as an error.
            Status = "Clustering cancelled.";
            IsError = false;
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException messages are shown verbatim and are not logged, unlike
            // other failures.
            Status = ex.Message;
            IsError = true;
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.GarravikCluster, "Failed to run Garravik clustering", "RunGarravikClustering");
            Status = $"Error: {ex.Message}";
            IsError = true;
        }
        finally
        {
            // Always clears the running flag, which re-enables the run command and disables
            // Cancel.
            IsRunning = false;
        }
    }

    /// <summary>
    /// Performs ancestor overlay enrichment in the background after initial clusters render.
    /// DB query + CPU-intensive text matching run off the UI thread.
    /// </summary>
    private async Task EnrichAncestorsInBackgroundAsync(
        GarravikClusteringService service,
        GarravikClusterResult result,
        string queryKitID, string company,
        decimal minCm, decimal maxCm, string surnameFilter,
        CancellationToken token)
    {
        try
        {
            // Set before the first await, so it is assigned on the caller's thread; every later
            // flag change is posted to the UI thread.
            IsEnrichingAncestors = true;

            // Async DB load
            var ancestors = await service.LoadAncestorsAsync(queryKitID, company, minCm, maxCm, surnameFilter);

            // With no ancestors the overlay is never built; completion is still signalled so the
            // view can stop waiting.
            if (ancestors.Count == 0)
            {
                // Update status on UI thread
                Dispatcher.UIThread.Post(() =>
                {
                    Status = $"Complete! {_statsSummary} | No ancestor data found";
                    IsEnrichingAncestors = false;
                    AncestorEnrichmentComplete?.Invoke();
                });
                return;
            }

            // Checked between the database load and the expensive overlay build, so a cancelled
            // run skips the build.
            token.ThrowIfCancellationRequested();

            // CPU-bound overlay computation off UI thread.
            // progressCallback marshals its message to the UI thread via Dispatcher.
            var (overlay, compactAncestors) = await Task.Run(() =>
                AncestorOverlayBuilder.Build(
                    ancestors,
                    result.OrderedLeaves,
                    result.ClusterAssignments,
                    result.MatchesByIndex,
                    result.RawMatches,
                    msg => Dispatcher.UIThread.Post(() => Status = msg),
                    batch =>
                    {
                        // The batch is copied before posting, because the handler runs later on
                        // the UI thread while the builder continues; the copy fixes what the
                        // handler sees.
                        var copy = new List<(string key, string names)>(batch);
                        Dispatcher.UIThread.Post(() => AncestorBatchReady?.Invoke(copy));
                    },
                    100), token);

            // A second check after the build keeps a cancelled run's overlay from being written
            // into its result.
            token.ThrowIfCancellationRequested();

            // Final UI update — marshal back to UI thread
            Dispatcher.UIThread.Post(() =>
            {
                // The overlay is stored on the result captured at run start, so it lands on the
                // result this enrichment was started for.
                result.AncestorOverlay = overlay;
                result.CompactAncestors = compactAncestors;

                // Refreshes the ancestor panel only when a cluster has been clicked; all-clusters
                // mode without a click leaves the panel empty.
                if (SelectedClusterId is { } cid && cid >= 0)
                    PopulateAncestorItems(cid);

                Status = $"Complete! {_statsSummary} | {overlay.Count} ancestor pairs";
                IsEnrichingAncestors = false;
                PopulateAllAncestors();
                AncestorEnrichmentComplete?.Invoke();
            });
        }
        catch (OperationCanceledException)
        {
            // New clustering run cancelled this enrichment — expected, silent.
        }
        catch (ObjectDisposedException)
        {
            // DBManager disposed mid-flight while user started a new run — expected.
        }
        catch (Exception ex)
        {
            // Other failures are logged, and the status keeps the run statistics with a failure
            // note.
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.GarravikCluster, "Failed during ancestor enrichment", "EnrichAncestorsBackground");
            Dispatcher.UIThread.Post(() =>
            {
                Status = $"Complete! {_statsSummary} | Ancestor enrichment failed";
                IsEnrichingAncestors = false;
            });
        }
    }

    // --- Cell Interaction ---
    public void OnCellClicked(HeatmapCellEventArgs args)
    {
        if (args == null || ClusterResult == null)
            return;

        // The row's cluster decides the selection; the column's cluster is used only in hover
        // text.
        SelectedClusterId = args.ClusterIdRow;
        _lastClickedClusterId = args.ClusterIdRow;

        // In all-clusters mode the member list is not rebuilt; only the summary and the ancestor
        // and MRCA panels switch to the clicked cluster.
        if (ShowAllClusters)
        {
            // Re-select the clicked cluster within All Clusters view
            var displayNum = GetClusterDisplayNum(args.ClusterIdRow);
            SelectedClusterSummary = $"All Clusters — {ClusterMembers.Count} matches | Selected: Cluster {displayNum}";
            PopulateAncestorItems(args.ClusterIdRow);
            PopulateMrcaItems(args.ClusterIdRow);
        }
        else
        {
            // Single-cluster mode replaces the member list and refreshes both ancestor panels
            // through PopulateClusterMembers.
            PopulateClusterMembers(args.ClusterIdRow);
        }
        // Runs in both modes after the lists are updated, and clears any previous chart first.
        BuildChromoChart(args);
    }

    public void OnCellHovered(HeatmapCellEventArgs? args)
    {
        // Null arguments mean the pointer left the heatmap, so all three hover labels are cleared.
        if (args == null)
        {
            HoveredMatchA = null;
            HoveredMatchB = null;
            HoveredCorrelationInfo = null;
            return;
        }

        // Each side is labelled only when that cell has a name. Cluster numbers go through the
        // display map, as elsewhere.
        HoveredMatchA = args.MatchNameRow != null
            ? $"{args.MatchNameRow} ({args.MatchCmRow:N1} cM, Cluster {GetClusterDisplayNum(args.ClusterIdRow)})"
            : null;
        HoveredMatchB = args.MatchNameCol != null
            ? $"{args.MatchNameCol} ({args.MatchCmCol:N1} cM, Cluster {GetClusterDisplayNum(args.ClusterIdCol)})"
            : null;

        // Build plain-English correlation description
        if (args.CorrelationValue >= 1.0f)
        {
            // Direct segment-to-segment overlap
            if (args.IcwSharedCm > 0)
                HoveredCorrelationInfo = $"These matches share DNA with each other ({args.IcwSharedCm:N1} cM between them)";
            else
                HoveredCorrelationInfo = "These matches share DNA with each other";
        }
        else if (args.CorrelationValue > 0f)
        {
            // Transitive / partial overlap
            HoveredCorrelationInfo = $"Indirectly connected through other shared matches ({args.CorrelationValue:N2})";
        }
        else
        {
            HoveredCorrelationInfo = "No known connection between these matches";
        }

        // Up to three shared ancestor names are shown, with a count of the rest. Five names give
        // "A, B, C (+2 more)".
        if (args.SharedAncestors != null && args.SharedAncestors.Count > 0)
        {
            var names = string.Join(", ", args.SharedAncestors.Take(3));
            if (args.SharedAncestors.Count > 3)
                names += $" (+{args.SharedAncestors.Count - 3} more)";
            HoveredCorrelationInfo += $" | Shared ancestors: {names}";
        }
    }

    public async Task OnAncestorClicked(AncestorItem? ancestor)
    {
        // Ancestors without match names open no dialog.
        if (ancestor?.MatchNames == null || ancestor.MatchNames.Count == 0)
            return;

        // Show the names of matches this ancestor connects
        var header = $"{ancestor.Given} {ancestor.Surname} — {ancestor.MatchCount} matches";
        // Each match name appears on its own line of the message box.
        var body = string.Join("\n", ancestor.MatchNames);
        await MessageBoxManager
            .GetMessageBoxStandard(header, body, ButtonEnum.Ok, Icon.None, null, Avalonia.Controls.WindowStartupLocation.CenterScreen)
            .ShowAsync();
    }

    private void PopulateClusterMembers(int clusterId)
    {
        // The ancestor list is cleared here as well, so an invalid or negative cluster ID leaves
        // both lists empty.
        ClusterMembers.Clear();
        AncestorItems.Clear();
        if (ClusterResult == null || clusterId < 0)
            return;

        // Build assignment dictionary
        var leafAssignments = new Dictionary<int, int>();
        // Maps each clustered leaf index to its raw cluster ID so that correlations can be looked
        // up per coordinate. Unclustered leaves are left out.
        for (int i = 0; i < ClusterResult.OrderedLeaves.Count; i++)
        {
            var leaf = ClusterResult.OrderedLeaves[i];
            if (ClusterResult.ClusterAssignments[i] >= 0)
                leafAssignments[leaf.Index] = ClusterResult.ClusterAssignments[i];
        }

        for (int i = 0; i < ClusterResult.OrderedLeaves.Count; i++)
        {
            if (ClusterResult.ClusterAssignments[i] != clusterId)
                continue;

            var leaf = ClusterResult.OrderedLeaves[i];
            // Leaves without a match entry are skipped, so the member count can be lower than the
            // cluster's leaf count.
            if (!ClusterResult.MatchesByIndex.TryGetValue(leaf.Index, out var cm))
                continue;

            var matchId = cm.Match.TestGuid;
            // The raw match record may be missing; each field below then falls back to the value
            // on the clustered match.
            ClusterResult.RawMatches.TryGetValue(matchId, out var cl);

            // Find correlated clusters
            var correlatedClusters = new SortedSet<int>();
            // Each coordinate is treated as another leaf index. Any that belongs to a different
            // cluster adds that cluster's display number; the sorted set removes duplicates and
            // orders them.
            foreach (int coord in cm.Coords)
            {
                if (leafAssignments.TryGetValue(coord, out int otherCluster) && otherCluster != clusterId)
                    correlatedClusters.Add(GetClusterDisplayNum(otherCluster));
            }

            string treeType = GetTreeType(cm.Match);
            int displayNum = GetClusterDisplayNum(clusterId);
            ClusterMembers.Add(new ClusterMemberItem
            {
                Name = cm.Match.Name ?? matchId,
                SharedCm = (double)cm.Match.SharedCentimorgans,
                SharedSegments = cl?.SharedSegments ?? cm.Match.SharedSegments,
                LongestBlock = cl != null ? (double)cl.LongestBlock : cm.Match.LongestBlock,
                TreeType = treeType,
                TreeSize = cl?.TreeSize ?? cm.Match.TreeSize,
                Starred = (cl?.Starred == "True" || cm.Match.Starred) ? "★" : "",
                Hint = (cl?.HasHint == "True" || cm.Match.HasHint) ? "★" : "",
                Correlated = correlatedClusters.Count > 0 ? string.Join(", ", correlatedClusters) : "",
                TreeUrl = cl?.TreeURL ?? cm.Match.TreeUrl,
                MatchUrl = cl?.MatchURL ?? cm.Match.MatchUrl,
                Notes = cl?.Notes ?? cm.Match.Note,
                ClusterId = clusterId,
                ClusterDisplayNum = displayNum
            });
        }

        {
            // The summary reports the lowest and highest shared cM among the listed members, for
            // example "Cluster 3 — 12 matches, 21.4 – 88.0 cM". An empty cluster clears the
            // summary.
            int displayNum2 = GetClusterDisplayNum(clusterId);
            if (ClusterMembers.Count > 0)
            {
                double minCm = ClusterMembers.Min(m => m.SharedCm);
                double maxCm = ClusterMembers.Max(m => m.SharedCm);
                SelectedClusterSummary = $"Cluster {displayNum2} — {ClusterMembers.Count} matches, {minCm:N1} – {maxCm:N1} cM";
            }
            else
            {
                SelectedClusterSummary = null;
            }
        }

        PopulateAncestorItems(clusterId);
        PopulateMrcaItems(clusterId);
    }

    /// <summary>
    /// Maps a raw cluster ID to its 1-based display number.
    /// Returns rawClusterId + 1 as fallback if no mapping exists.
    /// </summary>
    private int GetClusterDisplayNum(int rawClusterId)
    {
        // For example, if raw cluster 16 was the second run in the heatmap it shows as 2, and an
        // unmapped raw ID 7 shows as 8.
        return _clusterDisplayMap.TryGetValue(rawClusterId, out int displayNum) ? displayNum : rawClusterId + 1;
    }

    /// <summary>
    /// Converts a comma-separated list of raw cluster IDs to sorted display numbers.
    /// E.g. "16, 278, 3" → "2, 4, 15" (if raw 16→display 2, 278→display 15, 3→display 4)
    /// </summary>
    private string MapClusterListToDisplay(string? rawClusterList)
    {
        // Null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(rawClusterList))
            return rawClusterList;
        // Parts that are not integers become 0, so they sort ahead of every real display number.
        var rawIds = rawClusterList.Split(',', StringSplitOptions.TrimEntries)
            .Select(p => int.TryParse(p, out int id) ? GetClusterDisplayNum(id) : 0)
            .OrderBy(x => x)
            .Select(x => x.ToString());
        return string.Join(", ", rawIds);
    }

    /// <summary>
    /// Populates ClusterMembers with all clustered matches from every cluster,
    /// in heatmap order. Used by the "Show All" toggle.
    /// </summary>
    private void PopulateAllClusterMembers()
    {
        // The ancestor panels are not cleared here; they keep showing the last selected cluster.
        ClusterMembers.Clear();
        if (ClusterResult == null)
            return;

        // Build assignment dictionary once
        var leafAssignments = new Dictionary<int, int>();
        // Same leaf-to-cluster map as in PopulateClusterMembers, built once for the whole list.
        for (int i = 0; i < ClusterResult.OrderedLeaves.Count; i++)
        {
            var leaf = ClusterResult.OrderedLeaves[i];
            if (ClusterResult.ClusterAssignments[i] >= 0)
                leafAssignments[leaf.Index] = ClusterResult.ClusterAssignments[i];
        }

        // Rows follow heatmap order, so the members of each cluster appear together, and
        // unclustered leaves are skipped.
        for (int i = 0; i < ClusterResult.OrderedLeaves.Count; i++)
        {
            int clusterId = ClusterResult.ClusterAssignments[i];
            if (clusterId < 0)
                continue; // skip unclustered

            var leaf = ClusterResult.OrderedLeaves[i];
            if (!ClusterResult.MatchesByIndex.TryGetValue(leaf.Index, out var cm))
                continue;

            var matchId = cm.Match.TestGuid;
            ClusterResult.RawMatches.TryGetValue(matchId, out var cl);

            // Find correlated clusters
            var correlatedClusters = new SortedSet<int>();
            foreach (int coord in cm.Coords)
            {
                if (leafAssignments.TryGetValue(coord, out int otherCluster) && otherCluster != clusterId)
                    correlatedClusters.Add(GetClusterDisplayNum(otherCluster));
            }

            string treeType = GetTreeType(cm.Match);
            int displayNum = GetClusterDisplayNum(clusterId);
            ClusterMembers.Add(new ClusterMemberItem
            {
                Name = cm.Match.Name ?? matchId,
                SharedCm = (double)cm.Match.SharedCentimorgans,
                SharedSegments = cl?.SharedSegments ?? cm.Match.SharedSegments,
                LongestBlock = cl != null ? (double)cl.LongestBlock : cm.Match.LongestBlock,
                TreeType = treeType,
                TreeSize = cl?.TreeSize ?? cm.Match.TreeSize,
                Starred = (cl?.Starred == "True" || cm.Match.Starred) ? "★" : "",
                Hint = (cl?.HasHint == "True" || cm.Match.HasHint) ? "★" : "",
                Correlated = correlatedClusters.Count > 0 ? string.Join(", ", correlatedClusters) : "",
                TreeUrl = cl?.TreeURL ?? cm.Match.TreeUrl,
                MatchUrl = cl?.MatchURL ?? cm.Match.MatchUrl,
                Notes = cl?.Notes ?? cm.Match.Note,
                ClusterId = clusterId,
                ClusterDisplayNum = displayNum
            });
        }

        // Show all clusters
        {
            // Counts clusters that received a display number, not the number of distinct IDs in
            // the list.
            int totalClusters = _clusterDisplayMap.Count;
            SelectedClusterSummary = $"All Clusters — {ClusterMembers.Count} matches across {totalClusters} clusters";
        }
    }

    private void PopulateAncestorItems(int clusterId)
    {
        AncestorItems.Clear();
        // Nothing is shown until ancestor enrichment has stored its compact ancestors on the
        // result.
        if (ClusterResult?.CompactAncestors == null || ClusterResult.CompactAncestors.Count == 0)
            return;

        // Compact ancestor entries record cluster membership by raw cluster ID in text form, so
        // the raw ID, not the display number, is matched.
        string clusterStr = clusterId.ToString();
        // Only ancestors linked to more than one match ID are listed, with the most-shared names
        // first.
        foreach (var kvp in ClusterResult.CompactAncestors
            .Where(x => x.Value.ClusterNumbers.Contains(clusterStr) && x.Value.MatchIDs.Count > 1)
            .OrderByDescending(x => x.Value.MatchNames.Count))
        {
            AncestorItems.Add(new AncestorItem
            {
                Surname = kvp.Key.Surname,
                Given = kvp.Key.Given,
                Clusters = MapClusterListToDisplay(kvp.Value.ClusterList),
                MatchCount = kvp.Value.MatchNames.Count,
                MatchNames = kvp.Value.MatchNames.ToList()
            });
        }
    }

    // --- Tree Comparison Enrichment ---

    /// <summary>
    /// Performs tree comparison enrichment in the background after clustering.
    /// Loads person-level tree data for the clustered matches and computes common ancestors
    /// per cluster by pairwise tree comparison.
    /// All DB loading and comparison logic runs off the UI thread.
    /// </summary>
    private async Task EnrichTreeComparisonInBackgroundAsync(
        GarravikClusteringService service,
        GarravikClusterResult result,
        string company,
        CancellationToken token)
    {
        try
        {
            // Set before the first await, on the calling thread. Every exit path below clears it
            // on the UI thread.
            IsEnrichingTrees = true;

            // Step 1: Collect distinct match guids of the clustered matches
            var matchesWithAncestors = new List<string>();
            // Guids are compared without regard to case, so the same match is requested only once;
            // empty guids are skipped.
            var seenGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var leaf in result.OrderedLeaves)
            {
                if (!result.MatchesByIndex.TryGetValue(leaf.Index, out var cm))
                    continue;
                var guid = cm.Match.TestGuid;
                if (string.IsNullOrEmpty(guid))
                    continue;
                if (seenGuids.Add(guid))
                    matchesWithAncestors.Add(guid);
            }

            // Comparison needs at least two matches, so smaller results end here without touching
            // the result.
            if (matchesWithAncestors.Count < 2)
            {
                Dispatcher.UIThread.Post(() => { IsEnrichingTrees = false; });
                return;
            }

            token.ThrowIfCancellationRequested();

            // Step 2: Load person-level tree data for these matches (async DB call)
            var treesByMatch = await service.LoadMatchTreesAsync(company, matchesWithAncestors);

            // Fewer than two matches with tree data leaves no pair to compare.
            if (treesByMatch.Count < 2)
            {
                Dispatcher.UIThread.Post(() => { IsEnrichingTrees = false; });
                return;
            }

            token.ThrowIfCancellationRequested();

            // Step 3: Build match → raw cluster ID mapping
            var matchToCluster = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Maps each match guid to its raw cluster ID, including negative IDs for unclustered
            // leaves when they were not filtered out.
            for (int i = 0; i < result.OrderedLeaves.Count; i++)
            {
                var leaf = result.OrderedLeaves[i];
                if (!result.MatchesByIndex.TryGetValue(leaf.Index, out var cm))
                    continue;
                matchToCluster[cm.Match.TestGuid] = result.ClusterAssignments[i];
            }

            // Step 4: Compute MRCAs per cluster (CPU-bound, run off UI thread)
            var mrcaByCluster = new Dictionary<string, List<CommonAncestorResult>>();

            // Clusters are visited by index from 0 to PrimaryClusters.Count - 1, and each index is
            // compared with the raw cluster IDs from the mapping, so matches whose ID falls
            // outside that range are never compared.
            await Task.Run(() =>
            {
                for (int ci = 0; ci < result.PrimaryClusters.Count; ci++)
                {
                    token.ThrowIfCancellationRequested();

                    // Members of this cluster that have tree data
                    var treeMembers = new List<string>();
                    foreach (var kvp in matchToCluster)
                    {
                        if (kvp.Value != ci)
                            continue;
                        // The guid is upper-cased before the tree lookup, and that upper-cased
                        // form is the key used for every later lookup and path key.
                        var key = kvp.Key.ToUpperInvariant();
                        if (treesByMatch.ContainsKey(key))
                            treeMembers.Add(key);
                    }

                    if (treeMembers.Count < 2)
                        continue;

                    // Run pairwise comparison across all members in cluster
                    var allAncestors = new Dictionary<string, CommonAncestorResult>();

                    // Every unordered pair is compared once, so a cluster with n tree members
                    // makes n(n-1)/2 comparisons; for example, 10 members give 45. The token is
                    // checked on each pair so long clusters can be cancelled.
                    for (int i = 0; i < treeMembers.Count; i++)
                    {
                        for (int j = i + 1; j < treeMembers.Count; j++)
                        {
                            token.ThrowIfCancellationRequested();

                            var person1 = treesByMatch[treeMembers[i]];
                            var person2 = treesByMatch[treeMembers[j]];

                            var persons = new Dictionary<string, List<TreePerson>>
                            {
                                [treeMembers[i]] = person1,
                                [treeMembers[j]] = person2,
                            };

                            // Each comparison sees only the two trees, so the common ancestors
                            // found are those of that pair.
                            var comparison = TreeComparisonEngine.Compare(persons, 2);
                            if (!comparison.HasResults)
                                continue;

                            foreach (var ancestor in comparison.CommonAncestors)
                            {
                                // The first result found for a person is kept, and later pairs
                                // only add paths for matches it did not have yet, so PathsByMatch
                                // grows toward every member that reaches that person.
                                if (!allAncestors.TryGetValue(ancestor.Ancestor.PersonId, out var existing))
                                {
                                    allAncestors[ancestor.Ancestor.PersonId] = ancestor;
                                }
                                else
                                {
                                    // Merge paths
                                    foreach (var path in ancestor.PathsByMatch)
                                    {
                                        if (!existing.PathsByMatch.ContainsKey(path.Key))
                                            existing.PathsByMatch[path.Key] = path.Value;
                                    }
                                }
                            }
                        }
                    }

                    if (allAncestors.Count > 0)
                    {
                        // An ancestor is the MRCA when no other common ancestor has it as a parent.
                        var parentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // A common ancestor whose father or mother is also a common ancestor makes
                        // that parent a non-MRCA. For example, if A's FatherId is B's PersonId and
                        // both are present, B is marked false and A stays an MRCA.
                        foreach (var candidate in allAncestors.Values)
                        {
                            var p1 = candidate.Ancestor.FatherId;
                            var p2 = candidate.Ancestor.MotherId;
                            if (!string.IsNullOrEmpty(p1) && allAncestors.ContainsKey(p1!))
                                parentIds.Add(p1!);
                            if (!string.IsNullOrEmpty(p2) && allAncestors.ContainsKey(p2!))
                                parentIds.Add(p2!);
                        }
                        foreach (var candidate in allAncestors.Values)
                            candidate.IsMRCA = !parentIds.Contains(candidate.Ancestor.PersonId);

                        // Ordered with MRCAs first, then by how many matches reach the ancestor,
                        // then by the Generation value ascending, then by name. Results are keyed
                        // by the cluster index as text.
                        mrcaByCluster[ci.ToString()] = allAncestors.Values
                            .OrderByDescending(a => a.IsMRCA)
                            .ThenByDescending(a => a.PathsByMatch.Count)
                            .ThenBy(a => a.Ancestor.Generation)
                            .ThenBy(a => a.Ancestor.DisplayName)
                            .ToList();
                    }
                }
            }, token);

            // Step 5: Update UI on the UI thread
            Dispatcher.UIThread.Post(() =>
            {
                // Written on the UI thread, onto the result captured when this enrichment started.
                result.MrcaByCluster = mrcaByCluster;

                // Refresh current cluster display if one is selected
                if (SelectedClusterId is { } cid && cid >= 0)
                    PopulateMrcaItems(cid);

                // Populate All Ancestors summary
                PopulateAllAncestors();

                IsEnrichingTrees = false;
            });
        }
        catch (OperationCanceledException)
        {
            // Expected when user starts a new clustering run.
        }
        catch (ObjectDisposedException)
        {
            // DBManager disposed mid-flight — expected.
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.GarravikCluster, "Failed during tree comparison enrichment", "EnrichTreeComparisonBackground");
            // Failures are logged and only clear the busy flag; the status line keeps its current
            // text.
            Dispatcher.UIThread.Post(() => { IsEnrichingTrees = false; });
        }
    }

    /// <summary>
    /// Populates the MRCA items panel for the currently selected cluster.
    /// </summary>
    private void PopulateMrcaItems(int clusterId)
    {
        MrcaItems.Clear();

        if (ClusterResult == null) return;

        string clusterStr = clusterId.ToString();
        // Tree MRCA data for the cluster takes priority. The name-matched fallback below is used
        // only when the cluster has no tree entries.
        if (ClusterResult.MrcaByCluster != null
            && ClusterResult.MrcaByCluster.TryGetValue(clusterStr, out var ancestors)
            && ancestors.Count > 0)
        {
            var matchNames = BuildClusterMatchNames(clusterId);

            foreach (var ancestor in ancestors)
            {
                // Path keys are the upper-cased guids used during comparison. Keys that do not
                // belong to a current member of the cluster are dropped, so SharedByCount can be
                // less than the ancestor's path count.
                var sharedByNames = ancestor.PathsByMatch.Keys
                    .Where(m => matchNames.ContainsKey(m))
                    .Select(m => matchNames[m])
                    .OrderBy(n => n)
                    .ToList();

                MrcaItems.Add(new MrcaDisplayItem
                {
                    AncestorName = ancestor.Ancestor.DisplayName,
                    AncestorYears = ancestor.Ancestor.DisplayYears,
                    IsMrca = ancestor.IsMRCA,
                    SharedByNames = string.Join(", ", sharedByNames),
                    SharedByCount = sharedByNames.Count,
                });
            }
            return;
        }

        // No MRCA data — populate from CompactAncestors for this cluster
        if (ClusterResult.CompactAncestors != null && ClusterResult.CompactAncestors.Count > 0)
        {
            // Same selection as PopulateAncestorItems: ancestors linked to more than one match,
            // most-shared first. These entries are never flagged as MRCAs.
            var clusterAncestors = ClusterResult.CompactAncestors
                .Where(x => x.Value.ClusterNumbers.Contains(clusterStr) && x.Value.MatchIDs.Count > 1)
                .OrderByDescending(x => x.Value.MatchNames.Count);

            foreach (var kvp in clusterAncestors)
            {
                var a = kvp.Key;
                var stat = kvp.Value;
                var years = FormatAncestorYears(a.BirthDate, a.DeathDate);

                MrcaItems.Add(new MrcaDisplayItem
                {
                    AncestorName = $"{a.Given} {a.Surname}".Trim(),
                    AncestorYears = years,
                    IsMrca = false,
                    SharedByNames = string.Join(", ", stat.MatchNames.OrderBy(n => n)),
                    SharedByCount = stat.MatchNames.Count
                });
            }
        }
    }

    /// <summary>
    /// Builds a dictionary of match GUID → display name for all leaves in a given cluster.
    /// </summary>
    private Dictionary<string, string> BuildClusterMatchNames(int clusterId)
    {
        // Keys are upper-cased guids, the same form the tree comparison uses as path keys, and
        // lookups ignore case as well.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < ClusterResult.OrderedLeaves.Count; i++)
        {
            if (ClusterResult.ClusterAssignments[i] != clusterId)
                continue;

            var leaf = ClusterResult.OrderedLeaves[i];
            if (!ClusterResult.MatchesByIndex.TryGetValue(leaf.Index, out var cm))
                continue;

            // If a guid appears twice, the later name overwrites the earlier one.
            dict[cm.Match.TestGuid.ToUpperInvariant()] = cm.Match.Name ?? cm.Match.TestGuid;
        }
        return dict;
    }

    /// <summary>
    /// Populates the cluster quick-nav dropdown from the cluster assignment array.
    /// Each entry includes the cluster display name with largest shared cM and match count.
    /// </summary>
    private void PopulateClusterNav(GarravikClusterResult result)
    {
        ClusterNavItems.Clear();
        _clusterDisplayMap.Clear();

        if (result.ClusterAssignments == null || result.ClusterAssignments.Count == 0)
            return;

        // Starts at -2, a value no cluster ID or the -1 unclustered marker can equal, so the first
        // row always begins a new run.
        int startIdx = 0;
        int currentCluster = -2;
        int displayNum = 0;

        // Runs one step past the end; at that step cid is the -2 sentinel, which forces the final
        // run to be written out.
        for (int i = 0; i <= result.ClusterAssignments.Count; i++)
        {
            int cid = i < result.ClusterAssignments.Count ? result.ClusterAssignments[i] : -2;
            if (cid != currentCluster)
            {
                // A run is written only when it belonged to a real cluster, so rows with negative
                // IDs get no nav entry and no display number. For example, assignments [5, 5, -1,
                // 2, 2, 2] give cluster 5 display 1 (rows 0–2, count 2) and cluster 2 display 2
                // (rows 3–6, count 3).
                if (i > 0 && currentCluster >= 0)
                {
                    displayNum++;
                    _clusterDisplayMap[currentCluster] = displayNum;
                    int count = i - startIdx;
                    double maxCm = 0;
                    string lead = "";
                    // The label names the member with the highest shared cM. Only a strictly
                    // larger value replaces the current leader, so ties keep the earlier row.
                    for (int j = startIdx; j < i; j++)
                    {
                        if (result.MatchesByIndex.TryGetValue(
                                result.OrderedLeaves[j].Index, out var cm))
                        {
                            double cmVal = (double)cm.Match.SharedCentimorgans;
                            if (cmVal > maxCm) { maxCm = cmVal; lead = cm.Match.Name ?? ""; }
                        }
                    }
                    // EndIndex is one past the last row of the run, the index at which the next
                    // run begins.
                    ClusterNavItems.Add(new ClusterNavItem
                    {
                        ClusterId = currentCluster,
                        DisplayName = $"Cluster {displayNum} ({count}) — {lead} {maxCm:N0} cM",
                        StartIndex = startIdx,
                        EndIndex = i,
                        MatchCount = count
                    });
                }
                if (cid != currentCluster)
                {
                    startIdx = i;
                    currentCluster = cid;
                }
            }
        }
    }

    /// <summary>
    /// Populates a consolidated summary of all unique ancestors across name-matching
    /// and tree-comparison analyses. Merges duplicates and marks sources.
    /// </summary>
    private void PopulateAllAncestors()
    {
        AllAncestorItems.Clear();

        if (ClusterResult == null)
            return;

        var allAncestors = new Dictionary<string, AllAncestorItem>(StringComparer.OrdinalIgnoreCase);

        // Add name-matching ancestors
        if (ClusterResult.CompactAncestors != null)
        {
            // Name-matched ancestors are keyed by given name, surname and birth date in upper
            // case. Those linked to fewer than two match IDs are skipped.
            foreach (var kvp in ClusterResult.CompactAncestors)
            {
                if (kvp.Value.MatchIDs.Count < 2) continue;
                var a = kvp.Key;
                string key = $"{a.Given}|{a.Surname}|{a.BirthDate}".ToUpperInvariant();
                allAncestors[key] = new AllAncestorItem
                {
                    Surname = a.Surname,
                    Given = a.Given,
                    Years = FormatAncestorYears(a.BirthDate, a.DeathDate),
                    Clusters = MapClusterListToDisplay(kvp.Value.ClusterList),
                    MatchCount = kvp.Value.MatchNames.Count,
                    Source = "Name Match"
                };
            }
        }

        // Add/merge tree ancestors
        if (ClusterResult.MrcaByCluster != null)
        {
            // Tree ancestors are looked up by their person ID in upper case. A hit marks the entry
            // "Both", keeps the larger match count and appends the tree cluster's display number
            // if it is not yet listed. An unparsable cluster key parses as 0, which maps through
            // GetClusterDisplayNum.
            foreach (var clusterEntry in ClusterResult.MrcaByCluster)
            {
                foreach (var commonAnc in clusterEntry.Value)
                {
                    string ancKey = commonAnc.Ancestor.PersonId.ToUpperInvariant();

                    if (allAncestors.TryGetValue(ancKey, out var existing))
                    {
                        // Already present from name-matching — mark as "Both"
                        existing.Source = "Both";
                        // Use higher match count if tree has better data
                        if (commonAnc.PathsByMatch.Count > existing.MatchCount)
                            existing.MatchCount = commonAnc.PathsByMatch.Count;
                        // Add tree clusters if different
                        int clusterId;
                        int.TryParse(clusterEntry.Key, out clusterId);
                        string displayNum = GetClusterDisplayNum(clusterId).ToString();
                        if (!existing.Clusters.Split(',', StringSplitOptions.TrimEntries).Contains(displayNum))
                            existing.Clusters += $", {displayNum}";
                    }
                    else
                    {
                        // Check for name+year overlap to avoid near-duplicate entries
                        string surnameYear = $"{commonAnc.Ancestor.DisplayName}|{commonAnc.Ancestor.DisplayYears}".ToUpperInvariant();
                        // When there is no key hit, the tree ancestor's "name|years" text is
                        // compared with each existing entry's "given surname|years" text. A match
                        // marks that entry "Both" instead of adding a second row, and its counts
                        // and clusters are left unchanged.
                        bool foundOverlap = false;
                        foreach (var candidate in allAncestors.Values)
                        {
                            string candSurnameYear = $"{candidate.Given} {candidate.Surname}|{candidate.Years}"
                                .Trim().ToUpperInvariant();
                            if (candSurnameYear == surnameYear)
                            {
                                candidate.Source = "Both";
                                foundOverlap = true;
                                break;
                            }
                        }

                        if (!foundOverlap)
                        {
                            // New tree-only rows keep the whole display name in Given with an
                            // empty Surname, so they sort before named rows that have the same
                            // match count.
                            allAncestors[ancKey] = new AllAncestorItem
                            {
                                Surname = "",
                                Given = commonAnc.Ancestor.DisplayName ?? "",
                                Years = commonAnc.Ancestor.DisplayYears ?? "",
                                Clusters = (int.TryParse(clusterEntry.Key, out int clusterId) ? GetClusterDisplayNum(clusterId) : 0).ToString(),
                                MatchCount = commonAnc.PathsByMatch.Count,
                                Source = "Tree"
                            };
                        }
                    }
                }
            }
        }

        // Sorted by match count, highest first, then by surname.
        foreach (var item in allAncestors.Values.OrderByDescending(a => a.MatchCount).ThenBy(a => a.Surname))
            AllAncestorItems.Add(item);
    }

    // --- Export ---
    private async Task OnExportHtmlAsync()
    {
        if (ClusterResult == null) return;

        try
        {
            Status = "Generating HTML output...";
            var generator = new DNAParse.SharedClustering.SharedClusteringHtmlGenerator();
            var kitName = SelectedKit?.Name ?? "Unknown";
            // Parse results are ignored, so unparsable range text is reported as 0 in the export.
            double.TryParse(CmRangeFrom, out double minCm);
            double.TryParse(CmRangeTo, out double maxCm);

            // Pass full union ancestor list so "All Ancestors" section shows everything
            var extraAncestors = AllAncestorItems.Count > 0
                ? AllAncestorItems.Select(a => (a.Surname, a.Given, a.Years, a.Clusters, a.MatchCount, a.Source)).ToList()
                : null;

            // Generated into the configured database folder with the heatmap capped at 1000, then
            // opened in the browser.
            var outPath = generator.GenerateHtml(
                ClusterResult.ClusterNodes,
                ClusterResult.PrimaryClusters,
                ClusterResult.ClusterableMatches,
                kitName, minCm, maxCm, AppSettings.Instance.DBFolder, true,
                reportPrefix: "GarravikClustering",
                allAncestors: extraAncestors,
                maxHeatMapSize: 1000,
                orderedLeaves: ClusterResult.OrderedLeaves);

            Status = $"HTML exported: {Path.GetFileName(outPath)}";
            await IoHelpers.OpenBrowserAsync(outPath);
        }
        catch (Exception ex)
        {
            Status = $"Export error: {ex.Message}";
            IsError = true;
        }
    }

    private async Task OnExportExcelAsync()
    {
        if (ClusterResult == null) return;

        try
        {
            Status = "Generating Excel output...";
            var generator = new SharedClusteringExcelGenerator();
            var kitName = SelectedKit?.Name ?? "Unknown";
            // As in the HTML export, unparsable range values become 0. This export receives no
            // ancestor list and no leaf order.
            double.TryParse(CmRangeFrom, out double minCm);
            double.TryParse(CmRangeTo, out double maxCm);

            var outPath = generator.GenerateExcel(
                ClusterResult.ClusterNodes,
                ClusterResult.PrimaryClusters,
                ClusterResult.ClusterableMatches,
                kitName, minCm, maxCm, AppSettings.Instance.DBFolder, true,
                reportPrefix: "GarravikClustering",
                maxHeatMapSize: 1000);

            Status = $"Excel exported: {Path.GetFileName(outPath)}";
        }
        catch (Exception ex)
        {
            Status = $"Export error: {ex.Message}";
            IsError = true;
        }
    }

    // --- Helpers ---
    private static string GetTreeType(Match match)
    {
        // Checks run in order: no URL and no people gives "None", people count 0 with a URL gives
        // "Unlinked", then the private flag decides between "Private" and "Public".
        if (string.IsNullOrEmpty(match.TreeUrl) && match.TreeSize == 0)
            return "None";
        if (match.TreeSize == 0)
            return "Unlinked";
        if (match.TreePrivate)
            return "Private";
        return "Public";
    }

    partial void OnSelectedKitChanged(DnaKitViewModel value)
    {
        // A kit without chromosome or ancestor counts switches the matching option off. Selecting
        // a kit that has data does not switch it back on.
        HasChromosomeData = value != null && value.ChromosomeCount > 0;
        HasAncestorData = value != null && value.AncestorCount > 0;
        if (!HasChromosomeData) ShowChromoBrowser = false;
        if (!HasAncestorData) ShowAncestors = false;
    }

    /// <summary>
    /// Formats birth and death dates into a compact display string.
    /// Both present: "1850 - 1920". Only birth: "b. 1850". Only death: "d. 1920".
    /// </summary>
    private static string FormatAncestorYears(string birthDate, string deathDate)
    {
        // Whitespace-only dates count as missing.
        bool hasBirth = !string.IsNullOrWhiteSpace(birthDate);
        bool hasDeath = !string.IsNullOrWhiteSpace(deathDate);

        if (hasBirth && hasDeath)
            return $"{birthDate} - {deathDate}";
        if (hasBirth)
            return $"b. {birthDate}";
        if (hasDeath)
            return $"d. {deathDate}";
        return "";
    }

    /// <summary>
    /// Builds a chromosome chart for the clicked heatmap cell.
    /// </summary>
    private void BuildChromoChart(HeatmapCellEventArgs args)
    {
        ChromoChart = null;
        ChromoMatchInfo = null;

        // No chart is built when the result has no chromosome data or the browser option is off;
        // the chart stays cleared.
        if (ClusterResult?.ChromoData == null || ClusterResult.ChromoData.Count == 0)
            return;
        if (!ShowChromoBrowser) return;

        // Cluster segments mode: show ALL matches in the cluster
        if (ShowClusterSegments && args.ClusterIdRow >= 0)
        {
            // Cluster mode applies only to a clicked row that belongs to a cluster; unclustered
            // rows fall through to the pair view.
            BuildClusterChromoChart(args.ClusterIdRow);
            return;
        }

        // Clicking a diagonal cell: just show this match's segments (no comparison)
        bool isDiagonal = args.Row == args.Col;

        // Segments are matched to a cell by comparing the KitID with the match ID without regard
        // to case, and each value is converted to float for the chart.
        var chromoMatches = new List<DatabaseCore.CB_Match>();

        // Row match (always shown)
        var chromoRow = ClusterResult.ChromoData
            .Where(c => string.Equals(c.KitID, args.MatchIdRow, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // A match with no segments adds no chart row. If neither side has segments, the chart
        // stays null and no info text is shown.
        if (chromoRow.Count > 0)
        {
            chromoMatches.Add(new DatabaseCore.CB_Match
            {
                Name = args.MatchNameRow ?? "Match A",
                Chromo = chromoRow.Select(s => new DatabaseCore.CB_Chromo
                {
                    Chromosome = s.Chromosome,
                    Start = (float)s.Start,
                    End = (float)s.End,
                    cM = (float)s.cM,
                    SNPs = (float)s.SNPS
                }).ToList()
            });
        }

        // Column match (only for comparison cells, NOT diagonal)
        if (!isDiagonal)
        {
            // The column match is added only for off-diagonal cells, so a diagonal click charts a
            // single match.
            var chromoCol = ClusterResult.ChromoData
                .Where(c => string.Equals(c.KitID, args.MatchIdCol, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (chromoCol.Count > 0)
            {
                chromoMatches.Add(new DatabaseCore.CB_Match
                {
                    Name = args.MatchNameCol ?? "Match B",
                    Chromo = chromoCol.Select(s => new DatabaseCore.CB_Chromo
                    {
                        Chromosome = s.Chromosome,
                        Start = (float)s.Start,
                        End = (float)s.End,
                        cM = (float)s.cM,
                        SNPs = (float)s.SNPS
                    }).ToList()
                });
            }
        }

        if (chromoMatches.Count > 0)
        {
            ChromoChart = MatchesToChartConverter.CreateChart(chromoMatches);
            // The label depends on the diagonal flag, not on how many matches actually had
            // segments.
            ChromoMatchInfo = isDiagonal
                ? $"Segments: {args.MatchNameRow ?? "Unknown"}"
                : $"Comparing: {args.MatchNameRow ?? "Unknown"} vs {args.MatchNameCol ?? "Unknown"}";
        }
    }

    /// <summary>
    /// Builds a chromosome chart showing ALL matches in a cluster.
    /// </summary>
    private void BuildClusterChromoChart(int clusterId)
    {
        if (ClusterResult?.ChromoData == null || ClusterResult.ChromoData.Count == 0)
            return;

        var chromoMatches = new List<DatabaseCore.CB_Match>();

        // Collect match GUIDs in this cluster
        var clusterMatchIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Guids are collected into a case-insensitive set, so each member is charted once even if
        // it appears more than once.
        for (int i = 0; i < ClusterResult.OrderedLeaves.Count; i++)
        {
            if (ClusterResult.ClusterAssignments[i] != clusterId)
                continue;
            var leaf = ClusterResult.OrderedLeaves[i];
            if (!ClusterResult.MatchesByIndex.TryGetValue(leaf.Index, out var cm))
                continue;
            clusterMatchIds.Add(cm.Match.TestGuid);
        }

        // Gather chromo data for all matches in the cluster
        foreach (var matchId in clusterMatchIds)
        {
            // Members without segments are left out, and the count in the label includes only
            // charted matches.
            var chromos = ClusterResult.ChromoData
                .Where(c => string.Equals(c.KitID, matchId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (chromos.Count == 0)
                continue;

            string name = matchId;
            // The display name comes from the raw match record, and falls back to the guid when
            // there is no record or no name.
            if (ClusterResult.RawMatches.TryGetValue(matchId, out var cl))
                name = cl.Name ?? matchId;

            chromoMatches.Add(new DatabaseCore.CB_Match
            {
                Name = name,
                Chromo = chromos.Select(s => new DatabaseCore.CB_Chromo
                {
                    Chromosome = s.Chromosome,
                    Start = (float)s.Start,
                    End = (float)s.End,
                    cM = (float)s.cM,
                    SNPs = (float)s.SNPS
                }).ToList()
            });
        }

        if (chromoMatches.Count > 0)
        {
            ChromoChart = MatchesToChartConverter.CreateChart(chromoMatches);
            ChromoMatchInfo = $"Cluster {GetClusterDisplayNum(clusterId)}: {chromoMatches.Count} matches with segments";
        }
    }

    partial void OnSelectedClusteringMethodOptionChanged(ClusteringMethodOption value)
    {
        // Both flags are computed properties with no setters, so their change notifications must
        // be raised here for dependent controls to update.
        OnPropertyChanged(nameof(IsHierarchical));
        OnPropertyChanged(nameof(IsWic));
    }

    partial void OnShowAllClustersChanged(bool value)
    {
        // Before any run there is nothing to repopulate.
        if (ClusterResult == null) return;
        if (value)
        {
            // Show all clusters
            PopulateAllClusterMembers();
        }
        else
        {
            // Restore the last clicked cluster (or no selection)
            if (_lastClickedClusterId >= 0)
                PopulateClusterMembers(_lastClickedClusterId);
        }
    }

    partial void OnSelectedNavClusterChanged(ClusterNavItem value)
    {
        // StartIndex and EndIndex come from PopulateClusterNav, where EndIndex is the row just
        // after the cluster.
        if (value != null)
            ZoomToRegionRequested?.Invoke(value.StartIndex, value.EndIndex);
    }
}
