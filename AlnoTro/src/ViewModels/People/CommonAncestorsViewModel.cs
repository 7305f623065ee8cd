/*
 * Drives a common-ancestors screen: it lists DNA kits the user may browse, loads the match and
 * ancestor rows for the chosen kit, filters them into the bound Matches list, tracks which matches
 * are ticked for comparison, and starts or monitors a background compute run. Load runs Init and
 * then LoadKits. LoadKits picks the first kit, and that selection change makes the SelectedKit
 * pipeline call LoadMatchesForKit. The loader fills _allMatches, and ApplyFilters rebuilds Matches
 * from it on every filter change. The _compareSelections set outlives those rebuilds so ticks
 * persist across filtering.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DatabaseCore;
using AlnoTro.Logging;
using AlnoTro.Services.Export;
using AlnoTro.Utilities;
using DNAParse.TreeComparison;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using System.Windows.Input;
using Avalonia.Threading;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace AlnoTro.ViewModels.People;

public partial class CommonAncestorsViewModel : ViewModelBase
{
    /// <summary>
    /// Holds every kit LoadKits found; DnaKitOptions is the KitFilter-filtered view of it that the
    /// UI binds to.
    /// </summary>
    private readonly SourceList<DnaKitViewModel> _kitsSource;
    private DBManager _dbM;
    /// <summary>
    /// Unfiltered rows for the current kit; each kit load replaces it and ApplyFilters only reads
    /// it.
    /// </summary>
    private List<CommonAncestorMatch> _allMatches = [];

    [ObservableProperty] private string _kitFilter = string.Empty;
    [ObservableProperty] private DnaKitViewModel? _selectedKit;
    [ObservableProperty] private string _matchNameFilter = string.Empty;
    [ObservableProperty] private string _ancestorNameFilter = string.Empty;
    /// <summary>
    /// CmFrom and CmTo stay strings; ApplyFilters parses them, and text that does not parse as a
    /// decimal adds no bound.
    /// </summary>
    [ObservableProperty] private string _cmFrom = string.Empty;
    [ObservableProperty] private string _cmTo = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private int _matchCount;
    [ObservableProperty] private SelectableMatch? _selectedMatch;
    /// <summary>
    /// Mirrors _compareSelections.Count and enables CompareTreesCommand once it reaches 2.
    /// </summary>
    [ObservableProperty] private int _selectedForCompareCount;
    [ObservableProperty] private string _computeStatus = string.Empty;
    /// <summary>
    /// Keyed by match guid, ignoring case, so a tick survives Matches being rebuilt; only
    /// ClearCompareSelections empties it.
    /// </summary>
    private readonly HashSet<string> _compareSelections = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Remembers the last compute-progress handler so the next Recompute can detach it before
    /// attaching a new one.
    /// </summary>
    private System.ComponentModel.PropertyChangedEventHandler? _computeHandler;

    public ObservableCollection<SelectableMatch> Matches { get; } = new();

    public CommonAncestorsViewModel()
    {
        _dbM = new DBManager();

        this.DnaKitOptions = new ObservableCollectionExtended<DnaKitViewModel>();
        this._kitsSource = new SourceList<DnaKitViewModel>();

        // Each KitFilter change emits a fresh predicate, which makes the Filter below re-run over
        // every kit in the source list.
        var kitFilter = this.WhenAnyValue(x => x.KitFilter)
            .Select(_ => KitFilterFunc());

        this._kitsSource.Connect()
            .Filter(kitFilter)
            .Bind(this.DnaKitOptions)
            .Subscribe();

        // Concat runs kit loads one after another, so the last selected kit always finishes last
        // and its matches are the ones left in _allMatches.
        this.WhenAnyValue(x => x.SelectedKit)
            .WhereNotNull()
            .Select(kit => Observable.FromAsync(() => LoadMatchesForKit(kit)))
            .Concat()
            .Subscribe();

        // WhenAnyValue emits at subscription, so ApplyFilters also runs once at start; Throttle
        // waits for 300 ms of quiet typing, and ObserveOn is needed because ApplyFilters mutates
        // the UI-bound Matches collection.
        this.WhenAnyValue(
                x => x.MatchNameFilter,
                x => x.AncestorNameFilter,
                x => x.CmFrom,
                x => x.CmTo)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => ApplyFilters());

        this.ViewTreeCommand = ReactiveCommand.Create(
            OnViewTree,
            this.WhenAnyValue(x => x.SelectedMatch).Select(m => m != null));
        this.ExportHtmlCommand = ReactiveCommand.CreateFromTask(OnExportHtmlAsync);
        this.CompareTreesCommand = ReactiveCommand.CreateFromTask(
            OnCompareTreesAsync,
            this.WhenAnyValue(x => x.SelectedForCompareCount).Select(c => c >= 2));
        this.RecomputeCommand = ReactiveCommand.CreateFromTask(OnRecomputeAsync);
    }

    public ICommand ViewTreeCommand { get; }
    public ICommand RecomputeCommand { get; }
    public ICommand ExportHtmlCommand { get; }
    public ICommand CompareTreesCommand { get; }
    public ObservableCollectionExtended<DnaKitViewModel> DnaKitOptions { get; }

    /// <summary>
    /// Exact, case-sensitive comparison: any other level, including null, denies access.
    /// </summary>
    private static bool IsAllowedUserLevel()
    {
        var level = AppSettings.Instance.UserLevel;
        return level == "Angel" || level == "Gold";
    }

    public async Task Init()
    {
        // When the level is not allowed the database is never opened; LoadKits checks the same
        // rule and returns before any query.
        if (IsAllowedUserLevel())
        {
            string db = AppSettings.Instance.DBName;
            // ExportDir is set before InitDB and is then reused as the folder passed to the
            // registry.
            _dbM.ExportDir = AppSettings.Instance.DBFolder;
            await _dbM.InitDB(db, false);
            // The compute service reads and writes the people registry, kept in this database.
            DatabaseCore.People.PeopleRegistryProvider.Configure(_dbM.ExportDir, db);
        }
    }

    /// <summary>
    /// Set only after Init and LoadKits complete, so an exception from Init leaves it false and the
    /// next Load retries.
    /// </summary>
    private bool _isLoaded;

    public async Task Load()
    {
        if (_isLoaded) return;
        await Init();
        await LoadKits();
        _isLoaded = true;

        // Start background computation for pending kits
        try
        {
            // StartAllPendingAsync is not awaited, so Load returns while computing continues; the
            // empty catch only sees exceptions thrown before that call returns its task.
            var service = MainViewModel.Instance.ComputeService;
            if (!service.IsComputing)
                service.StartAllPendingAsync(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName);
        }
        catch { }
    }

    private Func<DnaKitViewModel, bool> KitFilterFunc()
    {
        // Demo kits pass whatever the filter text is; other kits are tested by name against
        // KitFilter.
        return x => x.IsDemo || x.Name.IsNullOrEmptyOrContains(this.KitFilter);
    }

    private async Task LoadKits()
    {
        try
        {
            // Clearing first keeps repeated calls from duplicating kits and leaves the list empty
            // when access is denied.
            _kitsSource.Clear();

            if (!IsAllowedUserLevel())
            {
                Status = "Common Ancestors requires an Angel or Gold membership.";
                return;
            }

            // Load Ancestry kits that have ancestor couples
            var profiles = await _dbM.GetAncestryKitsWithAncestorCouples();
            _kitsSource.AddRange(profiles.Select(p =>
                new DnaKitViewModel(new DNA_Kits { company = "Ancestry", guid = p.guid, name = p.name })));

            // Load other kits that have been computed OR have tree assignments
            try
            {
                var computedStatuses = await _dbM.GetAllComputedAncestorStatuses();

                // Add computed non-Ancestry kits
                var allKits = await _dbM.GetKits();
                // Statuses whose company is Ancestry are skipped, because Ancestry kits come only
                // from the profiles list; a status whose guid has no kit in GetKits is dropped,
                // and the name shows the ancestor count, for example "Jane (42 computed)".
                foreach (var cs in computedStatuses)
                {
                    if (!string.Equals(cs.Company, "Ancestry", StringComparison.OrdinalIgnoreCase))
                    {
                        var kit = allKits.FirstOrDefault(k => string.Equals(k.guid, cs.KitGuid, StringComparison.OrdinalIgnoreCase));
                        if (kit != null)
                        {
                            _kitsSource.Add(new DnaKitViewModel(new DNA_Kits
                            {
                                company = cs.Company,
                                guid = cs.KitGuid,
                                name = $"{kit.name} ({cs.AncestorsFound} computed)"
                            }));
                        }
                    }
                }

                // Add kits with tree assignments that are neither computed nor in the Ancestry list
                var treeAssignments = await _dbM.GetAllTreeAssignments();
                // Guids are upper-cased and the sets also ignore case; a profile with a null guid
                // is stored as an empty string.
                var computedGuids = new HashSet<string>(computedStatuses.Select(c => c.KitGuid.ToUpper()), StringComparer.OrdinalIgnoreCase);
                var ancestryGuids = new HashSet<string>(profiles.Select(p => p.guid?.ToUpper() ?? ""), StringComparer.OrdinalIgnoreCase);
                foreach (var ta in treeAssignments)
                {
                    // A kit with both a computed status and a tree assignment was already added
                    // above, so it appears once, labelled as computed rather than pending.
                    if (!computedGuids.Contains(ta.KitGuid.ToUpper()) && !ancestryGuids.Contains(ta.KitGuid.ToUpper()))
                    {
                        var kit = allKits.FirstOrDefault(k => string.Equals(k.guid, ta.KitGuid, StringComparison.OrdinalIgnoreCase));
                        if (kit != null)
                        {
                            _kitsSource.Add(new DnaKitViewModel(new DNA_Kits
                            {
                                company = ta.Company,
                                guid = ta.KitGuid,
                                name = $"{kit.name} (pending compute)"
                            }));
                        }
                    }
                }
            }
            catch { /* tree tables may not exist yet */ }

            // Checked after both phases, so this message appears only when neither Ancestry,
            // computed nor assigned kits were found.
            if (_kitsSource.Count == 0)
            {
                Status = "No kits with common ancestor data found. Assign a tree in My Trees to enable computation.";
                return;
            }

            // Picks from the filtered DnaKitOptions, and the assignment triggers LoadMatchesForKit
            // through the SelectedKit pipeline; a null result is ignored by WhereNotNull.
            SelectedKit = DnaKitOptions.FirstOrDefault();
        }
        catch (Exception e)
        {
            AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.DropDowns,
                "Failed to load kits", "CommonAncestors.LoadKits");
            Status = $"Error loading kits: {e.Message}";
        }
    }

    private async Task LoadMatchesForKit(DnaKitViewModel kit)
    {
        try
        {
            IsLoading = true;
            Status = "Loading common ancestor data...";

            // A kit without a model loads with an empty guid and is treated as an Ancestry kit.
            var guid = kit.Model?.guid ?? string.Empty;
            var company = kit.Model?.company ?? "Ancestry";

            if (string.Equals(company, "Ancestry", StringComparison.OrdinalIgnoreCase))
            {
                _allMatches = await _dbM.GetAncestryAncestorCouplesForKit(guid);
            }
            else
            {
                // Load computed ancestors
                var computedAncestors = await _dbM.GetComputedAncestorsForKit(guid);
                // With no computed rows the list is emptied and the method returns early, so the
                // guidance message in Status is not overwritten by the "Found" count below.
                if (computedAncestors.Count == 0)
                {
                    var assignment = await _dbM.GetTreeAssignmentForKit(guid);
                    if (assignment != null)
                    {
                        Status = "No computed ancestors yet. Click Recompute to start.";
                        ComputeStatus = "Tree assigned — ready to compute.";
                        _allMatches = [];
                    }
                    else
                    {
                        Status = "No tree assigned. Go to My Trees to assign a tree to this kit.";
                        ComputeStatus = "Assign a tree first.";
                        _allMatches = [];
                    }
                    ApplyFilters();
                    return;
                }

                // Group by match guid into CommonAncestorMatch objects
                _allMatches = computedAncestors
                    .GroupBy(c => c.MatchGuid, StringComparer.OrdinalIgnoreCase)
                    .Select(g =>
                    {
                        var records = g.ToList();
                        var mrcas = records.Where(a => a.IsMRCA).ToList();
                        var primary = mrcas.FirstOrDefault() ?? records.First();
                        var secondary = mrcas.Skip(1).FirstOrDefault();
                        return new CommonAncestorMatch
                        {
                            TestGuid = guid,
                            MatchGuid = g.Key,
                            MatchDisplayName = g.Key.Substring(0, Math.Min(12, g.Key.Length)) + "...",
                            FatherDisplayName = primary.AncestorName,
                            FatherBirthYear = primary.AncestorBirthYear,
                            FatherDeathYear = primary.AncestorDeathYear,
                            MotherDisplayName = secondary?.AncestorName,
                            MotherBirthYear = secondary?.AncestorBirthYear,
                            MotherDeathYear = secondary?.AncestorDeathYear,
                        };
                    })
                    .ToList();

                // Show compute status
                var status = await _dbM.GetComputedAncestorStatus(guid);
                if (status != null)
                {
                    // The date is formatted as year-month-day, for example 2024-03-05.
                    ComputeStatus = $"Computed {status.LastComputeDate:yyyy-MM-dd}: {status.MatchesProcessed} matches, {status.AncestorsFound} ancestors";
                }
            }

            // Status reports the size of _allMatches, which is the unfiltered count, while
            // MatchCount holds the filtered one.
            ApplyFilters();
            Status = $"Found {_allMatches.Count} matches with common ancestors.";
        }
        catch (Exception e)
        {
            AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.DynamicQueryGenerator,
                "Failed to load ancestor data for kit", "CommonAncestors.LoadMatches");
            Status = $"Error loading matches: {e.Message}";
        }
        finally
        {
            // Runs on success, error and the early return alike, so the loading flag never stays
            // stuck on.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Filters chain lazily and each applies only when set; bounds are inclusive. For CmFrom "20"
    /// and CmTo "abc", only SharedCm &gt;= 20 applies, since "abc" does not parse. Parsing uses the
    /// current culture.
    /// </summary>
    private void ApplyFilters()
    {
        IEnumerable<CommonAncestorMatch> filtered = _allMatches;

        if (!string.IsNullOrWhiteSpace(MatchNameFilter))
        {
            filtered = filtered.Where(m =>
                m.MatchDisplayName != null && m.MatchDisplayName.Contains(MatchNameFilter, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(AncestorNameFilter))
        {
            filtered = filtered.Where(m =>
                m.AncestorSummary.Contains(AncestorNameFilter, StringComparison.OrdinalIgnoreCase));
        }

        if (decimal.TryParse(CmFrom, out var cmFrom))
            filtered = filtered.Where(m => m.SharedCm >= cmFrom);
        if (decimal.TryParse(CmTo, out var cmTo))
            filtered = filtered.Where(m => m.SharedCm <= cmTo);

        // Materialised once so the query is not re-run while Matches is cleared and refilled.
        var list = filtered.ToList();
        Matches.Clear();
        foreach (var m in list)
        {
            var sel = new SelectableMatch(m);
            // IsSelected is restored before the handler is attached, so restoring a tick does not
            // fire SelectableMatch_PropertyChanged.
            if (_compareSelections.Contains(m.MatchGuid))
                sel.IsSelected = true;
            sel.PropertyChanged += SelectableMatch_PropertyChanged;
            Matches.Add(sel);
        }

        MatchCount = list.Count;
    }

    /// <summary>
    /// Keeps _compareSelections in step with checkbox changes; HashSet Add and Remove are harmless
    /// when repeated.
    /// </summary>
    private void SelectableMatch_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SelectableMatch.IsSelected)) return;
        if (sender is not SelectableMatch sel) return;

        if (sel.IsSelected)
            _compareSelections.Add(sel.MatchGuid);
        else
            _compareSelections.Remove(sel.MatchGuid);

        SelectedForCompareCount = _compareSelections.Count;
    }

    /// <summary>
    /// The set is cleared first, so the handlers fired by each IsSelected = false only remove guids
    /// already gone; ticks on matches currently hidden by filters are dropped too.
    /// </summary>
    public void ClearCompareSelections()
    {
        _compareSelections.Clear();
        foreach (var m in Matches)
            m.IsSelected = false;
        SelectedForCompareCount = 0;
    }

    private async Task OnCompareTreesAsync()
    {
        // Reads the visible Matches rather than _compareSelections, so ticked matches hidden by
        // filters are left out, which is why the count of 2 is checked again here.
        var selected = Matches.Where(m => m.IsSelected).Select(m => m.Match).ToList();
        if (selected.Count < 2) return;

        var kitGuid = SelectedKit?.Model?.guid ?? string.Empty;
        // As in LoadMatchesForKit, a missing model is treated as Ancestry.
        var company = SelectedKit?.Model?.company ?? "Ancestry";

        var vm = new CompareMatchTreesViewModel(selected, kitGuid, company);
        await MainViewModel.Instance.NavigationRouter.NavigateToAsync(vm);
    }

    private void OnViewTree()
    {
        if (SelectedMatch == null) return;
        var vm = new CommonAncestorsTreeViewModel(SelectedMatch.Match);
        // The navigation task is not awaited.
        MainViewModel.Instance.NavigationRouter.NavigateToAsync(vm);
    }

    /// <summary>
    /// Opens the tree for a given row without changing SelectedMatch.
    /// </summary>
    public void NavigateToTree(SelectableMatch item)
    {
        var vm = new CommonAncestorsTreeViewModel(item.Match);
        MainViewModel.Instance.NavigationRouter.NavigateToAsync(vm);
    }

    private async Task OnRecomputeAsync()
    {
        if (SelectedKit == null) return;

        var guid = SelectedKit.Model?.guid ?? string.Empty;
        // Here a missing model gives an empty company, so such a kit is not treated as Ancestry
        // and goes on to compute.
        var company = SelectedKit.Model?.company ?? string.Empty;

        if (string.Equals(company, "Ancestry", StringComparison.OrdinalIgnoreCase))
        {
            Status = "Ancestry ancestors are pre-computed by Ancestry. No recomputation needed.";
            return;
        }

        try
        {
            var service = MainViewModel.Instance.ComputeService;
            service.WikiTreeId = AppSettings.Instance.WikiTreeId;

            // Monitor progress on UI thread
            if (_computeHandler != null)
                service.PropertyChanged -= _computeHandler;
            // Declared as null first so the lambda can refer to itself and unsubscribe when
            // computing ends.
            System.ComponentModel.PropertyChangedEventHandler? handler = null;
            handler = (_, e) =>
            {
                // Service events may arrive off the UI thread, so the bound ComputeStatus is
                // updated through the dispatcher.
                if (e.PropertyName == nameof(CommonAncestorComputeService.Status))
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        ComputeStatus = service.Status;
                    });
                }
                // When IsComputing turns false the handler detaches itself and reloads whichever
                // kit is selected at that moment.
                if (e.PropertyName == nameof(CommonAncestorComputeService.IsComputing) && !service.IsComputing)
                {
                    service.PropertyChanged -= handler;
                    // Done — reload matches on UI thread
                    Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
                    {
                        if (SelectedKit != null)
                            await LoadMatchesForKit(SelectedKit);
                    });
                }
            };
            // Stored so a later Recompute can detach this handler if the run has not finished yet.
            _computeHandler = handler;
            service.PropertyChanged += handler;

            ComputeStatus = "Starting computation...";
            // The handler is attached before starting so early status changes are not missed;
            // matchLevel is passed through as given.
            await service.StartBackgroundAsync(guid, company, matchLevel: 2,
                AppSettings.Instance.DBFolder, AppSettings.Instance.DBName);
        }
        catch (Exception e)
        {
            AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.DynamicQueryGenerator,
                "Failed to start computation", "CommonAncestors.Recompute");
            ComputeStatus = $"Error: {e.Message}";
        }
    }

    private async Task OnExportHtmlAsync()
    {
        try
        {
            // Exports only the currently visible, filtered matches.
            var matches = Matches.Select(m => m.Match).ToList();
            if (matches.Count == 0)
            {
                Status = "No matches to export.";
                return;
            }

            var kitName = SelectedKit?.Name ?? "Unknown";
            var exporter = new CommonAncestorsHtmlExporter();
            // ExportBatch returns the written file's path, which is then opened in the browser
            // after Status is updated.
            var path = exporter.ExportBatch(matches, kitName, AppSettings.Instance.DBFolder);
            Status = $"Exported {matches.Count} matches to HTML.";
            await IoHelpers.OpenBrowserAsync(path);
        }
        catch (Exception e)
        {
            AppInsightsLogger.LogError(e, AppInsightsLogger.ServiceArea.DropDowns,
                "Failed to export HTML", "CommonAncestors.ExportHtml");
            Status = $"Error exporting: {e.Message}";
        }
    }
}
