/*
 * Shows a filterable grid of a kit's ancestors and opens the tree search for a chosen ancestor.
 * Load pulls every record into a full list, and ApplyFilter copies the records that pass the
 * current inputs into the collection the grid is bound to. Any change to the filter inputs is
 * throttled and then runs the filter again on the UI thread. The tree-count text boxes are parsed
 * into nullable numbers, and the filter reads those numbers rather than the raw text.
 */
using Avalonia.Labs.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using AvaloniaProgressRing;
using CommunityToolkit.Mvvm.ComponentModel;
using AlnoTro.Services;
using AlnoTro.Utilities;
using AlnoTro.ViewModels.Kits.DataSources;
using AlnoTro.Views.Kits;
using DynamicData;
using DynamicData.Binding;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Avalonia.Controls.Models.TreeDataGrid;
using ReactiveUI;

namespace AlnoTro.ViewModels.Kits
{
    public partial class KSAncestorSearchViewModel : ViewModelBase
    {
        private readonly AncestorDataSource _dataSource;
        private readonly string _company;
        private readonly string _kitIdentifier;
        private readonly FlatTreeDataGridSource<KSNameViewModel> _gridSource;

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private string _filterAll;

        [ObservableProperty]
        private string _name;

        [ObservableProperty]
        private string _surname;

        [ObservableProperty]
        private string _birthDate;

        [ObservableProperty]
        private string _deathDateFrom;

        [ObservableProperty]
        private string _deathDateTo;

        [ObservableProperty]
        private string _birthPlace;

        [ObservableProperty]
        private string _deathPlace;

        [ObservableProperty]
        private string _treeCountFrom;

        [ObservableProperty]
        private string _treeCountTo;

        [ObservableProperty]
        private int? _treeCountFromNum;

        [ObservableProperty]
        private int? _treeCountToNum;

        /// <summary>
        /// Full, unfiltered result of the last Load. It is kept so the filter can be rerun without
        /// going back to the data source.
        /// </summary>
        private List<KSNameViewModel> _all = new();
        /// <summary>
        /// Holds only the rows that passed the filter. This is the collection the grid columns are
        /// built over.
        /// </summary>
        private readonly ObservableCollectionExtended<KSNameViewModel> _items = new();

        public KSAncestorSearchViewModel(string company, string kitIdentifier)
        {
            _company = company;
            _kitIdentifier = kitIdentifier;
            _dataSource = new AncestorDataSource(company, kitIdentifier);

            _gridSource =
                _items.CreateFlatDataGridSource()
                      .AddSortableTextColumn("Name", x => x.Name)
                      .AddSortableTextColumn("Surname", x => x.Surname)
                      .AddSortableTextColumn("Birth Date", x => x.BirthDate)
                      .AddSortableTextColumn("Death Date", x => x.DeathDate)
                      .AddSortableTextColumn("Birth Place", x => x.BirthPlace)
                      .AddSortableTextColumn("Death Place", x => x.DeathPlace)
                      .AddSortableTextColumn("Tree Count", x => x.TreeCount);

            // filter signal from text inputs
            var textSignal =
                this.WhenAnyValue(x => x.FilterAll, x => x.Name, x => x.Surname, x => x.BirthDate, x => x.BirthPlace, x => x.DeathPlace)
                    .ToSignal();

            // filter signal from numeric ranges
            var rangeSignal =
                this.WhenAnyValue(x => x.DeathDateFrom, x => x.DeathDateTo, x => x.TreeCountFromNum, x => x.TreeCountToNum)
                    .ToSignal();

            // run filter when either signal changes
            textSignal.Merge(rangeSignal)
                .Skip(1) // ignore initial empty emission
                .Throttle(TimeSpan.FromMilliseconds(250))
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ => ApplyFilter());
        }

        // exposed for the view
        public ITreeDataGridSource NamesSource => _gridSource;

        private void ApplyFilter()
        {
            // Load replaces the whole contents in one batch rather than adding rows one at a time.
            _items.Load(_all.Where(Pass));
        }

        private bool Pass(KSNameViewModel x)
        {
            // Every criterion must hold. Each text check uses a helper whose name indicates an
            // empty filter matches all rows.
            return x.Name.IsNullOrEmptyOrContains(Name)
                && x.Surname.IsNullOrEmptyOrContains(Surname)
                && x.BirthPlace.IsNullOrEmptyOrContains(BirthPlace)
                && x.DeathPlace.IsNullOrEmptyOrContains(DeathPlace)
                && x.TreeCount.IsNullOrWithinRange(TreeCountFromNum, TreeCountToNum)
                && KSNameSearchViewModel.DoFilterAll(x, FilterAll);
        }

        public async Task Load()
        {
            IsLoading = true;
            // _all is swapped only after the await, so filtering still works on the old list while
            // the new one loads.
            var items = await _dataSource.LoadViewModelsAsync();
            _all = items;
            // Runs the current filter values against the new data, because the inputs may have
            // been set before loading finished.
            ApplyFilter();
            IsLoading = false;
        }

        public async Task ShowTreesForAsync(KSNameViewModel item)
        {
            // A null argument falls back to the grid's selected row. If nothing is selected, or
            // the row is a placeholder, no navigation happens.
            item ??= _gridSource.RowSelection?.SelectedItem!;
            if (item is null || item.IsPlaceHolder)
                return;

            var page = new KSTreeSearchPage(_company, _kitIdentifier, item.Model);

            await MainViewModel.Instance.NavigationRouter.NavigateToAsync(page);
        }

        partial void OnTreeCountFromChanged(string value)
            => TreeCountFromNum = int.TryParse(value, out var n) ? n : (int?)null;

        partial void OnTreeCountToChanged(string value)
            => TreeCountToNum = int.TryParse(value, out var n) ? n : (int?)null;
    }
}
