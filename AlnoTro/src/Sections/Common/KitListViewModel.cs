using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using DatabaseCore;
using AlnoTro.Sections.Autosomal.Reports;
using System.Reactive.Disposables;
using AlnoTro.Controls;
using AlnoTro.ViewModels;
using AlnoTro.ViewModels.DataGrid;
using AlnoTro.ViewModels.Kits;
using AlnoTro.ViewModels.Kits.DataSources;
using ReactiveUI;
using VitalElement.DataVirtualization.DataManagement;
using Avalonia.Controls.Models;
using AlnoTro.Services;
using System.Collections.ObjectModel;
using AlnoTro.Sections.Autosomal;
using System.Text.Json;
using System.ComponentModel;
using System.Reflection;
using AlnoTro.Utilities;
using Avalonia.Collections;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Media;

namespace AlnoTro.Sections.Common
{
    /// <summary>
    /// View model for displaying and managing a list of kits.
    /// </summary>
    public partial class KitListViewModel : PageViewModelBase
    {
        // Filter properties (bound to UI)
        [ObservableProperty]
        private string? filterAll;

        [ObservableProperty]
        private string? company;

        [ObservableProperty]
        private string? kit;

        /// <summary>
        /// Range filters arrive as text; each From/To string is parsed into its matching Num
        /// property by the change handlers at the end of the class, and only those parsed values
        /// reach the query.
        /// </summary>
        [ObservableProperty]
        private string? matchesFrom;

        [ObservableProperty]
        private string? matchesTo;

        [ObservableProperty]
        private string? chromosomeFrom;

        [ObservableProperty]
        private string? chromosomeTo;

        [ObservableProperty]
        private string? icwFrom;

        [ObservableProperty]
        private string? icwTo;

        [ObservableProperty]
        private string? lastGathered;

        [ObservableProperty]
        private string? surnamesFrom;

        [ObservableProperty]
        private string? surnamesTo;

        [ObservableProperty]
        private string? ancestorsFrom;

        [ObservableProperty]
        private string? ancestorsTo;

        [ObservableProperty]
        private string? treesFrom;

        [ObservableProperty]
        private string? treesTo;

        // Parsed numeric values of the *From/*To filter strings, kept in sync by the change handlers below.
        [ObservableProperty]
        private int? matchesFromNum;

        [ObservableProperty]
        private int? matchesToNum;

        [ObservableProperty]
        private int? chromosomeFromNum;

        [ObservableProperty]
        private int? chromosomeToNum;

        [ObservableProperty]
        private int? icwFromNum;

        [ObservableProperty]
        private int? icwToNum;

        [ObservableProperty]
        private int? surnamesFromNum;

        [ObservableProperty]
        private int? surnamesToNum;

        [ObservableProperty]
        private int? ancestorsFromNum;

        [ObservableProperty]
        private int? ancestorsToNum;

        [ObservableProperty]
        private int? treesFromNum;

        [ObservableProperty]
        private int? treesToNum;

        [ObservableProperty]
        private bool showHelp;

        /// <summary>
        /// Supplies the collection the grid shows, the sort description list every sortable header
        /// shares, and the filter hook; it is created once here and reused by every load and
        /// reload.
        /// </summary>
        private readonly KitDataSource _dataSource;

        /// <summary>
        /// Raised by RecalculateKit and UpdateAll and cleared in their finally blocks, so it
        /// returns to false even when a database call throws.
        /// </summary>
        [ObservableProperty]
        private bool isUpdating;

        /// <summary>
        /// Recomputed by CheckStaleness at the end of every load, and cleared by UpdateAll just
        /// before its reload.
        /// </summary>
        [ObservableProperty]
        private bool hasStaleData;

        private DataItem<KSKitViewModel>? _selectedKit;

        /// <summary>
        /// Receives the disposable kit view models and the grid source on each load; the whole set
        /// is disposed in OnNavigatedFrom.
        /// </summary>
        private readonly CompositeDisposable _disposables = new();

        /// <summary>
        /// Initializes a new instance of the <see cref="KitListViewModel"/> class.
        /// </summary>
        public KitListViewModel(IReportBuilder? reportBuilder, bool isOptionsColumnVisible)
        {
            // reportBuilder may be null and is handed to the data source as given.
            _dataSource = new KitDataSource(reportBuilder);
            // OnFilter reads the filter properties when the query runs rather than capturing them
            // here, so later edits only need Invalidate and never a new registration; the
            // subscription below watches the text filters and the parsed Num values, not the raw
            // range strings.
            _dataSource.SetFilterQuery(OnFilter, true);
            // The grid wraps the data source's collection directly, so Load and Reload change what
            // the grid shows without creating a new grid model.
            Kits = new DataGridViewModel<DataItem<KSKitViewModel>>(_dataSource.Collection);

            // Wire filter changes → debounced invalidate of the query-level filter.
            this.WhenAnyValue(
                    x => x.FilterAll, x => x.Company, x => x.Kit,
                    x => x.MatchesFromNum, x => x.MatchesToNum,
                    x => x.ChromosomeFromNum, x => x.ChromosomeToNum)
                .ToSignal()
                .Merge(this.WhenAnyValue(
                        x => x.IcwFromNum, x => x.IcwToNum,
                        x => x.SurnamesFromNum, x => x.SurnamesToNum,
                        x => x.AncestorsFromNum, x => x.AncestorsToNum)
                    .ToSignal())
                .Merge(this.WhenAnyValue(
                        x => x.TreesFromNum, x => x.TreesToNum)
                    .ToSignal())
                .Throttle(TimeSpan.FromMilliseconds(250))
                .Skip(1) // the initial load fires once via Load()
                .Subscribe(_ => _dataSource.Invalidate());

            // Configure columns using extension methods
            Kits.DataGridSource
                .AddTextColumn(new ColumnHeaderViewModel("Company", "Company", _dataSource.SortDescriptionList), x => x.Item.Company)
                .AddTextColumn(new ColumnHeaderViewModel("Kit", "KitIdentifier", _dataSource.SortDescriptionList), x => x.Item.Kit)
                .AddTextColumn(new ColumnHeaderViewModel("Matches", "MatchCount", _dataSource.SortDescriptionList), x => x.Item.Matches)
                .AddTextColumn(new ColumnHeaderViewModel("Chromosome", "ChromosomeCount", _dataSource.SortDescriptionList), x => x.Item.Chromosome)
                .AddTextColumn(new ColumnHeaderViewModel("ICW", "ICWCount", _dataSource.SortDescriptionList), x => x.Item.Icw);

            // With the options column shown, Surnames and Ancestors are plain text columns;
            // otherwise they use the named templates. Each header's second argument is the KSKit
            // property used as the sort key, e.g. SurnameCount.
            if (isOptionsColumnVisible)
            {
                Kits.DataGridSource
                    .AddTextColumn(new ColumnHeaderViewModel("Surnames", "SurnameCount", _dataSource.SortDescriptionList), x => x.Item.Surnames)
                    .AddTextColumn(new ColumnHeaderViewModel("Ancestors", "AncestorCount", _dataSource.SortDescriptionList), x => x.Item.Ancestors);
            }
            else
            {
                Kits.DataGridSource
                    .AddTemplateColumn(
                        new ColumnHeaderViewModel("Surnames", "SurnameCount", _dataSource.SortDescriptionList),
                        "SurnamesColumnTemplate")
                    .AddTemplateColumn(
                        new ColumnHeaderViewModel("Ancestors", "AncestorCount", _dataSource.SortDescriptionList),
                        "AncestorsColumnTemplate");
            }

            // Trees and Last Updated are added after the branch in both cases. The order is
            // therefore Company, Kit, Matches, Chromosome, ICW, Surnames, Ancestors, Trees, Last
            // Updated, with the options column last when it is present.
            Kits.DataGridSource
                .AddTextColumn(new ColumnHeaderViewModel("Trees", "TreeCount", _dataSource.SortDescriptionList), x => x.Item.Trees)
                .AddTextColumn(new ColumnHeaderViewModel("Last Updated", "LastUpdated", _dataSource.SortDescriptionList), x => x.Item.LastUpdated);

            if (isOptionsColumnVisible)
            {
                // The header gets its own new SortDescriptionList instead of the data source's, so
                // it is not linked to the grid's ordering.
                Kits.DataGridSource.AddTemplateColumn(
                    new ColumnHeaderViewModel("", "", new SortDescriptionList()), // options column - non-sortable
                    "OptionsColumnTemplate");
            }

            // LoadCommand runs the non-forced Load; UpdateAllCommand runs the full rebuild
            // followed by a forced reload.
            LoadCommand = ReactiveCommand.CreateFromTask(() => Load());
            UpdateAllCommand = ReactiveCommand.CreateFromTask(UpdateAll);
        }

        public ReactiveCommand<Unit, Unit> LoadCommand { get; }

        public ReactiveCommand<Unit, Unit> UpdateAllCommand { get; }

        /// <summary>
        /// Rebuilds the stored summary of one kit, identified by company and kit identifier, then
        /// forces a reload so the grid shows the new counts. It returns at once when kitVm or its
        /// Model is null.
        /// </summary>
        public async Task RecalculateKit(KSKitViewModel? kitVm)
        {
            if (kitVm?.Model == null) return;

            IsUpdating = true;
            try
            {
                // Each call creates and initialises its own DBManager from the configured folder
                // and database name, so nothing is shared with other calls.
                var dbM = new DBManager { ExportDir = AppSettings.Instance.DBFolder };
                await dbM.InitDB(AppSettings.Instance.DBName, false);
                await dbM.UpdateKitSummary(kitVm.Model.Company, kitVm.Model.KitIdentifier);
                // The forced reload also runs CheckStaleness, so HasStaleData reflects the new
                // LastUpdated values without being set here.
                await Reload();
            }
            finally
            {
                IsUpdating = false;
            }
        }

        private async Task UpdateAll()
        {
            IsUpdating = true;
            try
            {
                var dbM = new DBManager { ExportDir = AppSettings.Instance.DBFolder };
                await dbM.InitDB(AppSettings.Instance.DBName, false);
                await dbM.RebuildAllKitSummaries();
                // The flag is cleared first, but the reload's CheckStaleness sets it again from
                // the refreshed rows, so the final value is the reload's result; for example it is
                // true if any kit still has an empty LastUpdated.
                HasStaleData = false;
                await Reload();
            }
            finally
            {
                IsUpdating = false;
            }
        }

        /// <summary>
        /// A kit counts as stale when LastUpdated is empty or null, does not parse as a date, or is
        /// more than seven days old. With now at day 10 the threshold is day 3, so a kit updated on
        /// day 2 is stale and one updated on day 4 is not. An empty list gives false.
        /// </summary>
        private void CheckStaleness(IEnumerable<KSKitViewModel> kits)
        {
            // DateTime.Now is local time, and TryParse uses the current culture, so the same
            // stored text can parse differently on machines with other regional settings.
            var threshold = DateTime.Now.AddDays(-7);
            HasStaleData = kits.Any(k =>
            {
                if (string.IsNullOrEmpty(k.Model?.LastUpdated)) return true;
                return !DateTime.TryParse(k.Model.LastUpdated, out var dt) || dt < threshold;
            });
        }

        /// <summary>
        /// Builds one predicate per filter: Kit and Company against KitName and Company, each count
        /// column against its From/To pair, and FilterAll against both text columns. A kit is kept
        /// only when every predicate passes.
        /// </summary>
        private IQueryable<KSKit> OnFilter(IQueryable<KSKit> arg)
        {
            var conditions = new List<Func<KSKit, bool>>
            {
                x => x.KitName.IsNullOrEmptyOrContains(Kit),
                x => x.Company.IsNullOrEmptyOrContains(Company),
                x => x.MatchCount.IsNullOrWithinRange(MatchesFromNum, MatchesToNum),
                x => x.ChromosomeCount.IsNullOrWithinRange(ChromosomeFromNum, ChromosomeToNum),
                x => x.ICWCount.IsNullOrWithinRange(IcwFromNum, IcwToNum),
                x => x.SurnameCount.IsNullOrWithinRange(SurnamesFromNum, SurnamesToNum),
                x => x.AncestorCount.IsNullOrWithinRange(AncestorsFromNum, AncestorsToNum),
                x => x.TreeCount.IsNullOrWithinRange(TreesFromNum, TreesToNum),
                x => FilterAll1(x, FilterAll)
            };
            // All stops at the first predicate that fails, so a kit outside the match range is not
            // tested against the later filters.
            return arg.Where(x => conditions.All(c => c(x)));
        }

        /// <summary>
        /// Splits the filter on spaces, dropping empty pieces, and requires every keyword to be
        /// accepted by IsNullOrEmptyOrContains against the company or the kit name. With "abc 12",
        /// "abc" must match one of the two values and "12" must match one as well. A null, empty or
        /// blank filter keeps every kit, and null properties are compared as "".
        /// </summary>
        public static bool FilterAll1(KSKit kitVm, string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;
            var keywords = filter.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var propertiesToCheck = new List<string> { kitVm.Company ?? "", kitVm.KitName ?? "" };
            return keywords.All(keyword => propertiesToCheck.Any(propertyValue => propertyValue.IsNullOrEmptyOrContains(keyword)));
        }

        public DataGridViewModel<DataItem<KSKitViewModel>> Kits { get; }

        /// <summary>
        /// Load lets the data source decide whether to initialise again, while Reload forces it;
        /// both then run the same collection, disposal and staleness steps.
        /// </summary>
        public Task Load() => Load(force: false);

        public Task Reload() => Load(force: true);

        private async Task Load(bool force)
        {
            Kits.IsLoading = true;

            await _dataSource.Initialise(force);

            // Grid items are IDataItem wrappers; OfType keeps only payloads that are
            // KSKitViewModel, so null or other items drop out of the staleness check.
            var kits = Kits
                .Source.Items.Cast<IDataItem>()
                .Select(x => x.Item)
                .OfType<KSKitViewModel>()
                .ToList();

            // Disposable kits from every load are added to the same composite, together with the
            // grid source, and are all released on navigation away.
            kits.OfType<IDisposable>()
                .ToList()
                .ForEach(x => x.DisposeWith(_disposables));

            Kits.DataGridSource.DisposeWith(_disposables);

            Kits.IsLoading = false;

            // Staleness is judged only on the rows currently in the grid source, after filtering
            // has been applied.
            CheckStaleness(kits);
        }

        /// <summary>
        /// This property is written by hand rather than generated, so its setter raises the change
        /// notification itself on every assignment, even when the value is unchanged.
        /// </summary>
        public DataItem<KSKitViewModel>? SelectedKit
        {
            get => _selectedKit;
            set
            {
                _selectedKit = value;
                OnPropertyChanged(nameof(SelectedKit));
            }
        }

        /// <summary>
        /// A CompositeDisposable that has been disposed disposes anything added to it afterwards at
        /// once, so items registered by a later Load are released immediately.
        /// </summary>
        public override Task OnNavigatedFrom()
        {
            _disposables.Dispose();
            return base.OnNavigatedFrom();
        }

        public partial class ViewModelBase : INotifyPropertyChanged
        {
            internal delegate void FilterChanged();

            /// <summary>
            /// The nested ViewModelBase raises PropertyChanged itself; when no name is passed,
            /// CallerMemberName fills in the calling member's name.
            /// </summary>
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            public Dictionary<string, string> FilterTexts { get; set; } = new(); // Store filter texts per column

            /// <summary>
            /// The setter notifies on every assignment without comparing the old value.
            /// </summary>
            public string FilterText
            {
                get => filterText;
                set
                {
                    filterText = value;
                    OnPropertyChanged(nameof(FilterText));
                }
            }

            private string filterText = string.Empty;

            /// <summary>
            /// Defaults are "Equals" and "All Columns"; the filter helpers below compare against
            /// these exact strings.
            /// </summary>
            public string SelectedCondition { get; set; } = "Equals";

            public string SelectedColumn { get; set; } = "All Columns";


            /// <summary>
            /// Reads the property named by option through reflection and lowercases both that value
            /// and FilterText before comparing. "Contains" invokes a string method found by that
            /// name. Otherwise, equal texts give true for Equals and false for NotEquals, unequal
            /// texts give true only for NotEquals, and any other condition gives false.
            /// </summary>
            bool MakeStringFilter<T>(T o, string option, string condition)
            {
                object value = o.GetType().GetProperty(option).GetValue(o);
                value = value.ToString().ToLower();
                string _value = FilterText.ToLower();
                // Retrieve the methods of the String class
                MethodInfo[] methods = typeof(string).GetMethods();

                if (methods.Length <= 0)
                    return false;

                if (condition == "Contains")
                    return (bool)methods.FirstOrDefault(method => method.Name == condition).Invoke(value, new[] { _value });

                // For example, a value of "Smith" and a filter of "SMITH" both become "smith", so
                // Equals returns true and NotEquals returns false.
                if (value.ToString() == _value.ToString())
                {
                    var r = string.Equals(value.ToString(), _value.ToString());
                    if (condition == "Equals")
                        return r;
                    if (condition == "NotEquals")
                        return false;
                }

                if (condition == "NotEquals")
                    return true;

                return false;
            }
            /// <summary>
            /// Returns false for any value that does not parse as a double. Equals also needs the
            /// value's text to match FilterText exactly before comparing the numbers, so a value of
            /// 5 and a filter of "5.0" do not match. NotEquals is true when the numbers differ, and
            /// also when FilterText cannot be converted, for example "abc", because the catch logs
            /// and returns true.
            /// </summary>
            bool MakeNumericFilter<T>(T o, string option, string condition)
            {
                // Get the value of the specified option from the object
                object value = o.GetType().GetProperty(option).GetValue(o);

                // Check if the value is a valid double
                if (double.TryParse(value.ToString(), out double numericValue))
                {

                    if (condition == "Equals")
                    {

                        try
                        {
                            if (value.ToString() == FilterText)
                                if (Convert.ToDouble(value) == Convert.ToDouble(FilterText))
                                    return true;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }

                    }
                    else if (condition == "NotEquals")
                    {
                        try
                        {
                            if (Convert.ToDouble(FilterText) != Convert.ToDouble(value))
                                return true;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                            return true;
                        }

                    }
                }

                return false;
            }
        }

        /// <summary>
        /// These hooks run when the matching text property changes. Integer text sets the Num
        /// value, e.g. "12" gives 12, while "", "1.5" or "x" give null, which removes that bound
        /// from IsNullOrWithinRange.
        /// </summary>
        partial void OnMatchesFromChanged(string? value)
        {
            MatchesFromNum = int.TryParse(value, out var n) ? n : (int?)null;
        }
        partial void OnMatchesToChanged(string? value)
        {
            MatchesToNum = int.TryParse(value, out var n) ? n : (int?)null;
        }
        partial void OnChromosomeFromChanged(string? value)
        {
            ChromosomeFromNum = int.TryParse(value, out var n) ? n : (int?)null;
        }
        partial void OnChromosomeToChanged(string? value)
        {
            ChromosomeToNum = int.TryParse(value, out var n) ? n : (int?)null;
        }
        partial void OnIcwFromChanged(string? value)
        {
            IcwFromNum = int.TryParse(value, out var n) ? n : (int?)null;
        }
        partial void OnIcwToChanged(string? value)
        {
            IcwToNum = int.TryParse(value, out var n) ? n : (int?)null;
        }
        partial void OnSurnamesFromChanged(string? value)
        {
            SurnamesFromNum = int.TryParse(value, out var n) ? n : (int?)null;
        }
        partial void OnSurnamesToChanged(string? value)
        {
            SurnamesToNum = int.TryParse(value, out var n) ? n : (int?)null;
        }
        partial void OnAncestorsFromChanged(string? value)
        {
            AncestorsFromNum = int.TryParse(value, out var n) ? n : (int?)null;
        }
        partial void OnAncestorsToChanged(string? value)
        {
            AncestorsToNum = int.TryParse(value, out var n) ? n : (int?)null;
        }
        /// <summary>
        /// Setting the Num property, not the text, is what reaches the throttled Invalidate in the
        /// constructor, so a text change that parses to the same number does not re-run the filter.
        /// </summary>
        partial void OnTreesFromChanged(string? value)
        {
            TreesFromNum = int.TryParse(value, out var n) ? n : (int?)null;
        }
        partial void OnTreesToChanged(string? value)
        {
            TreesToNum = int.TryParse(value, out var n) ? n : (int?)null;
        }
    }
}
