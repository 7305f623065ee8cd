/*
 * Loads a kit's name records for one surname, shows them in a sortable grid, and narrows them with
 * a free-text filter. Load fills _all from the data source and then calls ApplyFilter, which
 * reloads _items with the rows that pass DoFilterAll. The grid source is built over _items, so the
 * grid only ever shows the filtered subset. Edits to FilterAll re-run the same filter after a
 * pause. ShowTreesForAsync takes a chosen or selected row and opens the tree search for that
 * record, passing on the company and kit identifier kept from construction.
 */
using Avalonia.Controls;
using Avalonia.Labs.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData.Binding;
using AlnoTro.Utilities;
using AlnoTro.ViewModels.Kits.DataSources;
using AlnoTro.Views.Kits;
using DatabaseCore;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using GeneGenie.Gedcom;

namespace AlnoTro.ViewModels.Kits;

public partial class KSNameSearchViewModel : ViewModelBase
{
    private readonly NameDataSource _dataSource;
    private readonly FlatTreeDataGridSource<KSNameViewModel> _gridSource;
    private readonly string _company;
    private readonly string _kitIdentifier;
    /// <summary>
    /// Holds the full unfiltered result of the last Load; it starts empty, so filtering before
    /// loading gives no rows.
    /// </summary>
    private List<KSNameViewModel> _all = [];
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? filterAll;
    private readonly ObservableCollectionExtended<KSNameViewModel> _items = new();

    public KSNameSearchViewModel(string company, string kitIdentifier, string surname)
    {
        _company = company;
        _kitIdentifier = kitIdentifier;
        _dataSource = new NameDataSource(company, kitIdentifier, surname);
        _gridSource = _items
            .CreateFlatDataGridSource()
            .AddSortableTextColumn("Name", x => x.Name)
            .AddSortableTextColumn("Surname", x => x.Surname)
            .AddSortableTextColumn("Birth Date", x => x.BirthDate)
            .AddSortableTextColumn("Death Date", x => x.DeathDate)
            .AddSortableTextColumn("Birth Place", x => x.BirthPlace)
            .AddSortableTextColumn("Death Place", x => x.DeathPlace)
            .AddSortableTextColumn("Tree Count", x => x.TreeCount);
        // Skip(1) drops the value WhenAnyValue emits on subscription. Throttle waits until
        // FilterAll has stayed the same for 250 ms, so typing "smith" filters once rather than
        // five times. ObserveOn brings the result back to the UI thread because Throttle emits on
        // another scheduler and _items feeds the grid.
        this
            .WhenAnyValue(x => x.FilterAll)
            .Skip(1)
            .Throttle(TimeSpan.FromMilliseconds(250))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(_ => ApplyFilter());
    }
    
    public ITreeDataGridSource NamesSource => _gridSource;
    
    private void ApplyFilter()
    {
        // Load replaces the collection's contents in one step rather than adding rows one at a
        // time.
        _items.Load(_all.Where(x => DoFilterAll(x, FilterAll)));
    }

    internal static bool DoFilterAll(KSNameViewModel vm, string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }

        // Keywords are split on spaces, and every keyword must match at least one of the six text
        // fields; for "john 1900", "john" could match Name and "1900" BirthDate. TreeCount is not
        // searched.
        var all = filter.ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var properties = new List<string>
        {
            vm.Name,
            vm.Surname,
            vm.BirthDate,
            vm.DeathDate,
            vm.BirthPlace,
            vm.DeathPlace
        };

        return all.All(keyword => properties.Any(p =>
        {
            return p.IsNullOrEmptyOrContains(keyword);
        }));
    }
    
    public async Task Load()
    {
        // ApplyFilter runs after the await, so the loaded rows reflect any filter text typed while
        // loading.
        IsLoading = true;
        _all = await _dataSource.LoadViewModelsAsync();
        ApplyFilter();
        IsLoading = false;
    }
    
    public async Task ShowTreesForAsync(KSNameViewModel? item)
    {
        if (item == null)
        {
            // With no row passed in, the grid's current selection is used; if nothing is selected,
            // item stays null.
            item = _gridSource.RowSelection?.SelectedItem;
        }
            
        // The pattern rejects both null and the placeholder row, so navigation happens only for a
        // real record.
        if (item is not { IsPlaceHolder: false })
        {
            return;
        }

        var kitSearchPage = new KSTreeSearchPage(_company, _kitIdentifier, item.Model);
        await MainViewModel.Instance.NavigationRouter.NavigateToAsync(kitSearchPage, NavigationMode.Normal);
    }
}
