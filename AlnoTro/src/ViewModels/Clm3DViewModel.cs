/*
 * Lets the user pick a DNA kit or a pair of CSV files, set cM range and grouping options, and then
 * run clustering and write an output file. Load must run first: it calls Init to set up the
 * database manager, then fills the kit list, and selecting the first kit loads that kit's tags.
 * OnDoGroupingAsync gathers matches, shared-match pairs, ancestors and chromosome data into a new
 * ClusterTool, then runs FindClusters and WriteData on background threads. Status and IsError
 * report progress and errors throughout, always set through Dispatcher.UIThread.Post. In demo mode
 * the data comes from JSON resources embedded in the assembly instead of the database.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using VitalElement.DataVirtualization;
using AlnoTro.Services;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using AlnoTro.Logging;
using AlnoTro.Models;
using AlnoTro.Utilities;
using DatabaseCore;
using DynamicData;
using DynamicData.Binding;
using ElvoNo.CLM3D;
using ReactiveUI;
using System.Text.RegularExpressions;
using System.Timers;
using Avalonia.Threading;
using Newtonsoft.Json;
using Avalonia.Media;
using GeneGenie.Gedcom;
using Zafiro.CSharpFunctionalExtensions;
using System.Reflection;
using System;

namespace AlnoTro.ViewModels;

public partial class Clm3DViewModel : ViewModelBase
{
    /// <summary>
    /// Grid source over _tagCollection. Each TagSelection row shows a name plus Exclude and Include
    /// cells drawn by the named templates.
    /// </summary>
    private readonly FlatTreeDataGridSource<TagSelection> _tagSource;
    private readonly ObservableCollection<TagSelection> _tagCollection;
    /// <summary>
    /// Unfiltered master list of kit entries. DnaKitOptions is the filtered copy that the view
    /// binds to.
    /// </summary>
    private readonly SourceList<DnaKitViewModel> _kitsSource;
    private DBManager _dbM;

    [ObservableProperty] private string _kitFilter;
    [ObservableProperty] private DnaKitViewModel _selectedKit;
    [ObservableProperty] private string _matchFile;
    [ObservableProperty] private string _icwFile;
    [ObservableProperty] private string _treeFile;
    /// <summary>
    /// The cM bounds are kept as text for the input boxes and are only parsed when a grouping run
    /// starts.
    /// </summary>
    [ObservableProperty] private string _cmRangeFrom;
    [ObservableProperty] private string _cmRangeTo;
    [ObservableProperty] private InclusionThreshold _selectedInclusionThreshold;
    [ObservableProperty] private SortOption _selectedSort;
    [ObservableProperty] private ClusterSortOption _selectedClusterSort;
    [ObservableProperty] private TagWeightOption _selectedTagWeightOption;
    [ObservableProperty] private string _surnameList;
    [ObservableProperty] private bool _includeUnclusteredMatches;
    [ObservableProperty] private bool _paintMidline;
    [ObservableProperty] private bool _includeChromosome;
    [ObservableProperty] private bool _includeAncestors;
    [ObservableProperty] private bool _openHtml;
    [ObservableProperty] private string _status;
    [ObservableProperty] private bool _isError;
    [ObservableProperty] private bool _groupingOptionsVisible;
    [ObservableProperty] private bool _advancedOptionsVisible;
    [ObservableProperty] private bool _selectMatchFileVisible;
    [ObservableProperty] private bool _selectFilesVisible;

    /// <summary>
    /// Results of the last run. Each call to OnDoGroupingAsync replaces these fields before handing
    /// them to the cluster tool.
    /// </summary>
    public List<CL_ICW> ICWs;
    public List<CL_Ancestor> Ancestors;
    public List<CMA_Chromo> Chromos;
    public Dictionary<string, CL_Match> Matches;
    /// <summary>
    /// Raw tag rows of the selected kit. LoadTagsAsync replaces them, and OnDoGroupingAsync turns
    /// them into tool.TagGroups.
    /// </summary>
    private List<CL_Tag> _tagRows = new();

    public Clm3DViewModel()
    {
        _dbM = new DBManager();
            
        // Skip(1) drops the first declared InclusionThreshold value, so the user is never offered
        // it.
        InclusionThresholdOptions = Enum.GetValues<InclusionThreshold>().Skip(1).ToArray();
        SortOptions = Enum.GetValues<SortOption>();
        ClusterSortOptions = Enum.GetValues<ClusterSortOption>();
        TagWeightOptions = Enum.GetValues<TagWeightOption>();

        DnaKitOptions = new ObservableCollectionExtended<DnaKitViewModel>();

        SelectMatchFileCommand = ReactiveCommand.CreateFromTask(OnSelectMatchFileAsync);
        SelectIcwFileCommand = ReactiveCommand.CreateFromTask(OnSelectIcwFileAsync);
        SelectTreeFileCommand = ReactiveCommand.CreateFromTask(OnSelectTreeFileAsync);

        HelpCommand = ReactiveCommand.CreateFromTask(OnHelpAsync);

        // The second argument is a can-execute stream, so Run Grouping is enabled only while a kit
        // is selected.
        GroupCommand = ReactiveCommand.CreateFromTask(OnDoGroupingAsync,
            this.WhenAnyValue(x => x.SelectedKit).Select(x => x is not null));

        _kitsSource = new SourceList<DnaKitViewModel>();

        // Each KitFilter change yields a fresh predicate, which makes DynamicData re-filter every
        // kit entry.
        var kitFilter = this.WhenAnyValue(x => x.KitFilter)
            .Select(_ => Filter());

        // This subscription is never disposed. It keeps DnaKitOptions in step with _kitsSource for
        // the life of the view model, so adds and clears on the source show up in the bound list.
        _kitsSource.Connect()
            .Filter(kitFilter)
            .Bind(DnaKitOptions)
            .Subscribe();

        _tagCollection = new ObservableCollection<TagSelection>();

        // The two template columns look up cell templates by the keys "ExcludeColumnTemplate" and
        // "IncludeColumnTemplate". Those templates must exist in the view's resources.
        _tagSource =
            _tagCollection
                .CreateFlatDataGridSource()
                .AddTextColumn("Name", x => x.Name)
                .AddTemplateColumn(nameof(TagSelection.Exclude), "ExcludeColumnTemplate")
                .AddTemplateColumn(nameof(TagSelection.Include), "IncludeColumnTemplate");

        // Defaults for a first run. The cM range starts at 50 to 400 and is stored as text.
        OpenHtml = true;
        Status = "Choose your DNA kit and parameters and click 'Run Grouping'.";
        IncludeAncestors = true;
        IncludeChromosome = true;
        PaintMidline = true;
        IncludeUnclusteredMatches = true;
        SelectedInclusionThreshold = InclusionThreshold.Standard;
        SelectedSort = SortOption.BycM;
        SelectedClusterSort = ClusterSortOption.BySize;
        SelectedTagWeightOption = TagWeightOption.ClusterWeight;
        CmRangeFrom = "50";
        CmRangeTo = "400";
        SelectMatchFileVisible = true;
    }

    /// <summary>
    /// Shared instance, created the first time Instance is read.
    /// </summary>
    public static Clm3DViewModel Instance { get; } = new();

    /// <summary>
    /// Set by the view. The file-selection commands do nothing while this is null.
    /// </summary>
    public IDialogService DialogService { get; set; }

    public ITreeDataGridSource TagSource => _tagSource;
    public ObservableCollection<TagSelection> TagCollection => _tagCollection;

    public InclusionThreshold[] InclusionThresholdOptions { get; }

    public SortOption[] SortOptions { get; }

    public ClusterSortOption[] ClusterSortOptions { get; }

    public TagWeightOption[] TagWeightOptions { get; }

    public ObservableCollectionExtended<DnaKitViewModel> DnaKitOptions { get; }

    public ICommand SelectMatchFileCommand { get; }
    public ICommand SelectIcwFileCommand { get; }
    public ICommand SelectTreeFileCommand { get; }

    public ICommand HelpCommand { get; }

    public ICommand GroupCommand { get; }

    public async Task Init()
    {
        // In demo mode the database is not opened. LoadKits and OnDoGroupingAsync then use only
        // the demo entry and the embedded resources.
        if (AppSettings.Instance.UserLevel != "Demo")
        {
            var dbFolder = AppSettings.Instance.DBFolder;
            var dbName = AppSettings.Instance.DBName;
            _dbM.ExportDir = dbFolder;    
            await _dbM.InitDB(dbName);
        }
    }

    /// <summary>
    /// Order matters: the database must be initialised before LoadKits queries it. Clearing the
    /// tags here drops any grid left from a previous kit.
    /// </summary>
    public async Task Load()
    {
        await Init();
            
        _tagCollection.Clear();
        AdvancedOptionsVisible = true;
        GroupingOptionsVisible = false;

        await this.LoadKits();
    }

    private async Task LoadKits()
    {
        // Clearing first keeps a repeated Load from duplicating entries.
        _kitsSource.Clear();
            
        if (AppSettings.Instance.UserLevel == "Demo")
        {
            _kitsSource.Add(new DnaKitViewModel("Demo Data", true));
        }
        else
        {
            var kits = await _dbM.GetKits();
            _kitsSource.AddRange(kits.Select(kit => new DnaKitViewModel(kit)));
            // The two file-based entries follow the database kits. OnDoGroupingAsync recognises
            // them by these exact names, so renaming them changes which reader company is used.
            _kitsSource.Add(new DnaKitViewModel("Ancestry Match/ICW Files", false));
            _kitsSource.Add(new DnaKitViewModel("FTDNA Match/ICW Files", false));
        }

        // Selects the first entry that passes the current filter. First() throws if the filtered
        // list is empty. Setting SelectedKit runs OnSelectedKitChanged.
        SelectedKit = DnaKitOptions.First();
    }
        
    /// <summary>
    /// Sets IcwFile from a dialog. When no match file is chosen yet, it tries to find the matching
    /// file beside it.
    /// </summary>
    private async Task OnSelectIcwFileAsync()
    {
        if (DialogService is not null)
        {
            var filePath = await DialogService.OpenFileAsync(
                "Open ICW File",
                null,
                new FileFilter("CSV file", "*.csv"));

            if (!string.IsNullOrWhiteSpace(filePath))
            {
                IcwFile = filePath;
                // The guess only fills an empty MatchFile, so a match file the user picked is
                // never overwritten.
                if (string.IsNullOrEmpty(MatchFile))
                {
                    //guess the friends file name from the icw file name
                    var fn = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    var dir = System.IO.Path.GetDirectoryName(filePath);
                    var ext = System.IO.Path.GetExtension(filePath);
                    // Split always returns at least one part. The last part is compared in lower
                    // case, so "x_ICW" and "x_icw" both qualify.
                    var subs = fn.Split("_");
                    if (subs.LastOrDefault().ToLowerInvariant() == "icw")
                    {
                        // Joins every part but the last. For "kit_A_icw.csv" the base is "kit_A".
                        // The code then tries the long matches suffix first and "kit_A_m.csv"
                        // second, and keeps the first that exists.
                        var name = String.Join("_", subs, 0, subs.Length - 1);
                        var fileName = System.IO.Path.Combine(dir,
                            System.IO.Path.ChangeExtension(name + "_Family_Finder_matches", ext));
                        if (File.Exists(fileName))
                        {
                            MatchFile = fileName;
                        }
                        else
                        {
                            fileName = System.IO.Path.Combine(dir, System.IO.Path.ChangeExtension(name + "_m", ext));
                            if (File.Exists(fileName))
                            {
                                MatchFile = fileName;
                            }
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// The tree file is optional, and no companion file is guessed from it.
    /// </summary>
    private async Task OnSelectTreeFileAsync()
    {
        if (DialogService is not null)
        {
            var filePath = await DialogService.OpenFileAsync(
                "Open Tree File (Optional)",
                null,
                new FileFilter("CSV file", "*.csv"));

            if (!string.IsNullOrWhiteSpace(filePath))
            {
                TreeFile = filePath;
            }
        }
    }

    private async Task OnHelpAsync()
    {
        await IoHelpers.OpenBrowserAsync("https://www.alnotro.com/help/collins-leeds-method-clm.html");
    }

    /// <summary>
    /// Mirror of OnSelectIcwFileAsync: it sets MatchFile and, when IcwFile is empty, looks for an
    /// ICW file in the same folder.
    /// </summary>
    private async Task OnSelectMatchFileAsync()
    {
        if (DialogService is not null)
        {
            var filePath = await DialogService.OpenFileAsync(
                "Open Match File",
                null,
                new FileFilter("CSV file", "*.csv"));

            if (!string.IsNullOrWhiteSpace(filePath))
            {
                MatchFile = filePath;

                if (string.IsNullOrEmpty(IcwFile))
                {
                    //guess the icw file name from the matches file name
                    var fn = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    var dir = System.IO.Path.GetDirectoryName(filePath);
                    var ext = System.IO.Path.GetExtension(filePath);
                    // The long matches suffix is checked first, ignoring case. Its base name gets
                    // "_ICW" appended.
                    if (fn.EndsWith("_Family_Finder_matches", StringComparison.OrdinalIgnoreCase))
                    {
                        var name = fn.Substring(0, fn.Length - "_Family_Finder_matches".Length);
                        var fileName = System.IO.Path.Combine(dir,
                            System.IO.Path.ChangeExtension(name + "_ICW", ext));
                        if (File.Exists(fileName))
                        {
                            IcwFile = fileName;
                        }
                    }
                    else
                    {
                        // Otherwise a last part of "m" or "matches" in any case is swapped for
                        // "_icw". For example, "kit_A_m.csv" leads to "kit_A_icw.csv". The guess
                        // is kept only when that file exists.
                        var nameParts = fn.Split("_");
                        var lastPart = nameParts.LastOrDefault();
                        if (lastPart.ToLowerInvariant() == "m" || lastPart.ToLowerInvariant() == "matches")
                        {
                            var fileName =
                                System.IO.Path.ChangeExtension(
                                    string.Join("_", nameParts, 0, nameParts.Length - 1) + "_icw", ext);
                            var path = System.IO.Path.Combine(dir, fileName);
                            if (File.Exists(path))
                            {
                                IcwFile = path;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The returned predicate reads KitFilter each time it runs. Entries flagged IsCustom or IsDemo
    /// always pass, and other kits are tested by name against the filter text.
    /// </summary>
    private Func<DnaKitViewModel, bool> Filter()
    {
        return x => x.IsCustom || x.IsDemo || DataGridHelperExtensions.IsNullOrEmptyOrContains(x.Name, KitFilter);
    }

    /// <summary>
    /// Progress handler for the cluster tool, which may raise it off the UI thread. With Total 0
    /// only Substatus shows. Otherwise a message like "1,200/5,000 — Scoring" is built, with number
    /// grouping set by the current culture. Exceptions are swallowed, so a failed status update
    /// cannot stop the run.
    /// </summary>
    void UpdateStatus(object sender, ProgressEventArgs e)
    {
        try
        {
            var message = e.Total == 0
                ? e.Substatus
                : $"{e.Processed:N0}/{e.Total:N0} — {e.Substatus}";

            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    Status = message;
                    IsError = false;
                }
                catch
                {
                }
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs one grouping pass. It loads data from the demo resources, the database, or the chosen
    /// CSV files. It sets the tool options, optionally swaps names for anonymous ones, then
    /// clusters, writes the output and opens it. Each early stop logs a warning and sets IsError
    /// with a message. Any unexpected exception falls through to the outer catch.
    /// </summary>
    async Task OnDoGroupingAsync()
    {
        string saveFolder = string.Empty;
        try
        {
            string guid = string.Empty;
            Ancestors = new List<CL_Ancestor>();
            // Chromos stays null unless a demo or database load assigns it.
            Chromos = null;

            saveFolder = AppSettings.Instance.DBFolder;
            // Remove the CLM error file if it exists
            try
            {
                var errorFilePath = System.IO.Path.Combine(saveFolder, "CLMError.txt");
                File.Delete(errorFilePath);
            }
            catch
            {
                // Ignore errors if file doesn't exist or can't be deleted
            }

            // A failed parse leaves 0. Values below 1 are then replaced: "abc" as the minimum
            // becomes 1, and "" or "0.5" as the maximum becomes 400.
            Decimal.TryParse(CmRangeFrom, out decimal mincM);
            Decimal.TryParse(CmRangeTo, out decimal maxcM);
            if (mincM < 1)
                mincM = 1;
            if (maxcM < 1)
                maxcM = 400;

            // Status changes are queued on the UI thread because this method also reports from
            // background work.
            Dispatcher.UIThread.Post(() =>
            {
                Status = $"Loading matches...";
                IsError = false;
            });

            Matches = new Dictionary<string, CL_Match>();
            ICWs = new List<CL_ICW>();
            string name = string.Empty;
            string company = "From File";
            if (AppSettings.Instance.UserLevel == "Demo")
            {
                // Each demo dataset is read from the embedded resource whose name ends with the
                // given key plus ".txt".
                ICWs = JsonConvert.DeserializeObject<List<CL_ICW>>(GetAsset("iSerCLM"));
                Matches = JsonConvert.DeserializeObject<Dictionary<string, CL_Match>>(GetAsset("mSerCLM"));
                Chromos = JsonConvert.DeserializeObject<List<CMA_Chromo>>(GetAsset("cSerCLM"));
                name = "Demo Data";
                if (IncludeAncestors)
                    Ancestors = JsonConvert.DeserializeObject<List<CL_Ancestor>>(GetAsset("aSerCLM"));
            // Demo data arrives unfiltered, so out-of-range matches are removed here. ToList takes
            // a snapshot first, so the dictionary is not changed while it is being enumerated.
            var toRemove = Matches.Values.Where(x => x.SharedCM < mincM || x.SharedCM > maxcM).ToList();
                foreach (var match in toRemove)
                {
                    if (Matches.ContainsKey(match.MatchID))
                        Matches.Remove(match.MatchID);
                }
            }
            else
            {
            List<CL_Ancestor> _ancestors = new List<CL_Ancestor>();
            var _chromos = new List<CMA_Chromo>();

                if (SelectedKit is null || !SelectedKit.IsCustom)
                {
                    // Identity of the selected database kit. guid, name and company feed the tool
                    // options and the output name.
                    var kit = SelectedKit.Model;
                    guid = kit.guid;
                    name = kit.name;
                    company = kit.company;

                    // Query id: the "dnakit-" prefix becomes "D-", so "dnakit-123" gives "D-123".
                    // For kits whose company is "FTDNA", id3 is used instead.
                    string QueryKitID = guid.Replace("dnakit-", "D-");
                    if (kit.company == "FTDNA")
                    {
                        QueryKitID = kit.id3;
                    }

                    if (this.IncludeChromosome)
                    {
                        try
                        {
                            // Chromosome rows are fetched over a 0–9999 cM window, regardless of
                            // the range the user set. A failure leaves the list empty, and the run
                            // carries on.
                            _chromos = await _dbM.GetCMAChromo(QueryKitID, company, 0M, 9999M);
                        }
                        catch
                        {
                        }
                    }

                    // Builds a comma-separated list of lower-case, single-quoted surnames, with
                    // embedded quotes doubled. For example, "Smith, O'Neil" becomes
                    // "'smith','o''neil'". An empty list, or any error, leaves it empty.
                    string surname = string.Empty;
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(SurnameList))
                        {
                            foreach (var s in SurnameList.Split(','))
                            {
                                if (surname == string.Empty)
                                    surname = "'" + s.ToLower().Trim().Replace("'", "''") + "'";
                                else
                                    surname = surname + ",'" + s.ToLower().Trim().Replace("'", "''") + "'";
                            }
                        }
                    }
                    catch
                    {
                        surname = string.Empty;
                    }

                    // The cM range is checked again in memory. Duplicate MatchIDs keep the first
                    // row returned.
                    foreach (var m in await _dbM.GetCLMatch(QueryKitID, kit.company, mincM, maxcM, surname))
                    {
                        if (m.SharedCM >= mincM && m.SharedCM <= maxcM)
                            if (!Matches.Keys.Contains(m.MatchID))
                                Matches.Add(m.MatchID, m);
                    }

                    if (IncludeAncestors)
                    {
                        if (AppSettings.Instance.UserLevel != "Demo")
                        {
                            Dispatcher.UIThread.Post(() =>
                            {
                                Status = $"Loading ancestors...";
                                IsError = false;
                            });

                            _ancestors = await _dbM.GetCLAncestor(QueryKitID, kit.company, (decimal)mincM, (decimal)maxcM, surname);
                            Ancestors = _ancestors;

                            Dispatcher.UIThread.Post(() =>
                            {
                                Status = $"Preparing to analyze ancestors...";
                                IsError = false;
                            });

                            // Normalises dates: when GedcomDate resolves DateTime1, the date is
                            // rewritten as yyyy-MM-dd. Unresolved dates keep their text. One
                            // GedcomDate instance is reparsed for both dates.
                            foreach (var a in _ancestors)
                            {
                                GedcomDate bd = new GedcomDate();
                                bd.ParseDateString(a.BirthDate);
                                if (bd.DateTime1 != null)
                                    a.BirthDate = bd.DateTime1.Value.ToString("yyyy-MM-dd");
                                bd.ParseDateString(a.DeathDate);
                                if (bd.DateTime1 != null)
                                    a.DeathDate = bd.DateTime1.Value.ToString("yyyy-MM-dd");
                            }
                        }
                    }

                    // Chromos stays empty when chromosome data was not requested or failed to
                    // load.
                    Chromos = _chromos;

                    Dispatcher.UIThread.Post(() =>
                    {
                        Status = $"Loading ICW... (Please be patient.)";
                        IsError = false;
                    });

                    var iCWs = await _dbM.GetCLICW(QueryKitID, mincM, maxcM, kit.company);
                    ICWs = iCWs;

                    // With no pairs in range, a second query tells apart a kit with no ICW data at
                    // all from a range that excludes every pair. The run then stops with the
                    // matching message.
                    if (ICWs.Count == 0)
                    {
                        var hasIcw = await _dbM.HasAnyCLICW(QueryKitID, kit.company);
                        var icwMsg = hasIcw
                            ? $"This kit has ICW data, but no shared-match pairs fall between {mincM:0} and {maxcM:0} cM. Widen the cM range and try again."
                            : "No ICW found. Did you gather ICW for this kit?";
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.DataProcessing,
                            $"CLM stopped: {icwMsg} (kit={QueryKitID}, company={kit.company}, range={mincM:0}-{maxcM:0}cM)",
                            hasIcw ? "CLM.NoIcwForRange" : "CLM.NoIcwForKit");

                        Dispatcher.UIThread.Post(() =>
                        {
                            Status = icwMsg;
                            IsError = true;
                        });
                        return;
                    }
                }
            }

            Dispatcher.UIThread.Post(() =>
            {
                Status = $"Preparing to run clustering...";
                IsError = false;
            });

            // The tool starts with the collections loaded above. For the file-based entries these
            // are the empty collections made at the start of this method, which the file readers
            // below fill.
            var tool = new ClusterTool()
            {
                ICWs = ICWs,
                Matches = Matches,
                Ancestors = Ancestors,
                Chromos = Chromos,
            };
            // guid stays empty for demo and file-based runs.
            tool.Options.KitID = guid;
            tool.Options.mincM = mincM;
            tool.Options.maxcM = maxcM;
            tool.Options.Company = company;
            if (AppSettings.Instance.UserLevel != "Demo")
            {
                if (SelectedKit is not null && SelectedKit.IsCustom)
                {
                    // Maps the file-based entry's name to the company passed to the readers. Any
                    // name not listed falls back to "Ancestry".
                    string cmp = "Ancestry";
                    switch (SelectedKit.Name)
                    {
                        case "Ancestry Match/ICW Files":
                            cmp = "Ancestry";
                            break;
                        case "FTDNA Match/ICW Files":
                            cmp = "FTDNA";
                            break;
                        case "GEDmatch Match/ICW Files":
                            cmp = "GEDmatch";
                            break;
                    }

                    // Each reader returns an error text, empty on success. A non-empty text is
                    // logged, shown as the status, and ends the run.
                    string err = tool.ReadMatches(MatchFile, cmp);
                    if (!string.IsNullOrEmpty(err))
                    {
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.DataProcessing,
                            $"CLM stopped reading the match file: {err} (company={cmp}, range={mincM:0}-{maxcM:0}cM)",
                            "CLM.ReadMatchesFailed");
                        Dispatcher.UIThread.Post(() =>
                        {
                            Status = err;
                            IsError = true;
                        });
                        return;
                    }

                    Dispatcher.UIThread.Post(() =>
                    {
                        Status = $"Loading ICW... (Please be patient.)";
                        IsError = false;
                    });

                    err = tool.ReadICWs(IcwFile, cmp);
                    if (!string.IsNullOrEmpty(err))
                    {
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.DataProcessing,
                            $"CLM stopped reading the ICW file: {err} (company={cmp}, range={mincM:0}-{maxcM:0}cM)",
                            "CLM.ReadIcwsFailed");
                        Dispatcher.UIThread.Post(() =>
                        {
                            Status = err;
                            IsError = true;
                        });
                        return;
                    }

                    // The ICW file may parse cleanly and still give no pairs, which also ends the
                    // run.
                    if (tool.ICWs.Count == 0)
                    {
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.DataProcessing,
                            $"CLM stopped: the ICW file parsed but yielded no pairs (company={cmp}, range={mincM:0}-{maxcM:0}cM)",
                            "CLM.NoIcwInFiles");
                        Dispatcher.UIThread.Post(() =>
                        {
                            Status = $"No ICW found. Check the cM range and try again.";
                            IsError = true;
                        });
                        return;
                    }

                    // A tree file is read only when ancestors are wanted and a path was chosen.
                    // Without one the run continues with no ancestors.
                    if (IncludeAncestors)
                    {
                        if (!String.IsNullOrEmpty(TreeFile))
                        {
                            Dispatcher.UIThread.Post(() =>
                            {
                                Status = $"Loading ancestors from tree file...";
                                IsError = false;
                            });

                            err = tool.ReadTree(TreeFile, cmp);
                            if (!string.IsNullOrEmpty(err))
                            {
                                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.DataProcessing,
                                    $"CLM stopped reading the tree file: {err} (company={cmp}, range={mincM:0}-{maxcM:0}cM)",
                                    "CLM.ReadTreeFailed");
                                Dispatcher.UIThread.Post(() =>
                                {
                                    Status = err;
                                    IsError = true;
                                });
                                return;
                            }
                        }
                    }

                    // The output name comes from the match file name split on "_". Depending on
                    // the company, the last two or three parts are dropped, or the name is kept
                    // whole. For example, "a_b_c_d" with two parts dropped gives "a b". Math.Max
                    // makes short names give "" instead of throwing.
                    var fn = System.IO.Path.GetFileNameWithoutExtension(MatchFile);
                    var subs = fn.Split("_");
                    switch (cmp)
                    {
                        case "Ancestry":
                            // Remove the matches portion
                            name = string.Join(" ", subs, 0, Math.Max(0, subs.Length - 2));
                            break;
                        case "FTDNA":
                            // Keep the full file name
                            name = fn;
                            break;
                        case "GEDmatch":
                            // Remove the matches portion
                            name = string.Join(" ", subs, 0, Math.Max(0, subs.Length - 3));
                            break;
                        case "Genesis":
                            // Remove the matches portion
                            name = string.Join(" ", subs, 0, Math.Max(0, subs.Length - 3));
                            break;
                    }
                }
            }

            tool.Options.IncludeOrphans = IncludeUnclusteredMatches;
            // A new tool is made on each run, so the handler is attached once per tool.
            tool.ProgressChanged += UpdateStatus;

            tool.Options.SortBy = SelectedSort;
            tool.Options.Threshold = SelectedInclusionThreshold;
            tool.Options.ClusterSort = SelectedClusterSort;
            tool.Options.HightlightMidline = PaintMidline;
            // TagWeight is set before FindClusters, which reads it, and so before WriteData.
            tool.Options.TagWeight = SelectedTagWeightOption;
            // Tag groups come from the selected kit's raw tag rows. The include and exclude lists
            // come from the grid checkboxes, and a tag ticked in both appears in both lists.
            tool.TagGroups = ClmRunFilter.GroupTags(_tagRows);
            if (TagCollection != null)
            {
                foreach (var tag in TagCollection.Where(x => x.Include))
                {
                    tool.Options.IncludeTags.Add(tag.Name);
                }

                foreach (var tag in TagCollection.Where(x => x.Exclude))
                {
                    tool.Options.ExcludeTags.Add(tag.Name);
                }
            }

            // Sends names in batches to GFDirect.AnonNames and replaces only names found in the
            // reply. Given names keep the first word of a multi-word reply and surnames keep the
            // last, so "Ann Lee" gives "Ann" and "Lee".
            if (AppSettings.Instance.Anon && AppSettings.Instance.Token != null)
            {
                var names = tool.Matches.Select(x => x.Value.Name).ToList();
                var token = AppSettings.Instance.Token;
                var response = await GFDirect.AnonNames(token, names);
                foreach (var n in tool.Matches)
                {
                    if (response.ContainsKey(n.Value.Name))
                        n.Value.Name = response[n.Value.Name];
                }

                if (tool.Ancestors != null && tool.Ancestors.Count > 0)
                {
                    names = tool.Ancestors.Select(x => x.Given).ToList();
                    response = await GFDirect.AnonNames(token, names);
                    foreach (var n in tool.Ancestors)
                    {
                        if (response.ContainsKey(n.Given))
                        {
                            var nm = response[n.Given];
                            if (nm.Contains(" "))
                                n.Given = nm.Split(' ')[0];
                            else
                                n.Given = nm;
                        }
                    }

                    names = tool.Ancestors.Select(x => x.Surname).ToList();
                    response = await GFDirect.AnonNames(token, names);
                    foreach (var n in tool.Ancestors)
                    {
                        if (response.ContainsKey(n.Surname))
                        {
                            var nm = response[n.Surname];
                            if (nm.Contains(" "))
                                n.Surname = nm.Split(' ').ToList().Last();
                            else
                                n.Surname = nm;
                        }
                    }
                }
            }

            Dispatcher.UIThread.Post(() =>
            {
                Status = $"Starting clustering...";
                IsError = false;
            });

            try
            {
                // Clustering runs on the thread pool. Its exceptions surface at the await and end
                // the run with an error status.
                await Task.Run(() => { tool.FindClusters(); });
            }
            catch (Exception ex)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    Status = $"Error clustering.";
                    IsError = true;
                });
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DataProcessing, "Error during 3D clustering", "RunClustering");
                return;
            }

            var fileName = string.Empty;


            try
            {
                // The lambda writes the captured local fileName through the out parameter, so the
                // output path is available after the await.
                await Task.Run(() => { tool.WriteData(name, saveFolder, out fileName); });
            }
            catch (Exception ex)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    Status = $"Error writing file.";
                    IsError = true;
                });
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DataProcessing, "Error writing CLM file", "WriteCLMFile");
                return;
            }

            try
            {
                // Opening the result is best effort. A failure here is ignored because the file is
                // already written.
                if (OpenHtml && !string.IsNullOrEmpty(fileName))
                {
                    await IoHelpers.OpenBrowserAsync(fileName);
                }
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            // Catches failures not handled earlier, such as database or resource errors, shows a
            // generic error status and logs the exception.
            Dispatcher.UIThread.Post(() =>
            {
                Status = $"Error processing data.";
                IsError = true;
            });
            
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.DataProcessing, "Error processing CLM data", "ProcessCLMData");
        }
    }
        
    /// <summary>
    /// Returns the text of the one manifest resource whose name ends with v plus ".txt". Single
    /// throws if no resource matches, or if more than one does.
    /// </summary>
    string GetAsset(string v)
    {
        Assembly _assembly = Assembly.GetExecutingAssembly();
        var id = _assembly.GetManifestResourceNames().Single(x => x.EndsWith(v + ".txt"));
        using (var stream = new StreamReader(_assembly.GetManifestResourceStream(id)))
        {
            return stream.ReadToEnd();
        }
    }

    /// <summary>
    /// Hook called when SelectedKit changes. File pickers are shown only for custom entries. Tag
    /// loading starts without being awaited, so the property setter returns at once.
    /// </summary>
    partial void OnSelectedKitChanged(DnaKitViewModel? value)
    {
        SelectFilesVisible = SelectMatchFileVisible = value?.IsCustom ?? false;
        _ = LoadTagsAsync(value);
    }

    /// <summary>
    /// Fills the tag grid with the selected kit's match tags; file and demo entries have none.
    /// </summary>
    private async Task LoadTagsAsync(DnaKitViewModel? kit)
    {
        // Clears the previous kit's tags right away, so an old grid never shows under a new kit.
        _tagCollection.Clear();
        _tagRows = new List<CL_Tag>();
        GroupingOptionsVisible = false;
        // Entries without a database model, such as file or demo entries, stop here with an empty
        // grid.
        if (kit?.Model is not { } dk) return;
        var rows = new List<CL_Tag>();
        try
        {
            // A failed tag query leaves rows empty, so the grid stays hidden.
            rows = await _dbM.GetCLTags(dk);
        }
        catch
        {
        }
        // If the selection changed during the await, these rows belong to an older kit and are
        // discarded.
        if (SelectedKit != kit) return;
        _tagRows = rows;
        // Adds one row per distinct non-blank tag name. The tag options are visible only if at
        // least one row was added.
        foreach (var name in rows.Select(t => t.TagName).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct())
            _tagCollection.Add(new TagSelection { Name = name });
        GroupingOptionsVisible = _tagCollection.Count > 0;
    }
}
