/*
 * Loads a kit's surname summaries, shows them in a sortable grid, and narrows them by surname
 * text, name-count and tree-count ranges, and a keyword filter. Load fills _all and calls
 * ApplyFilter, which reloads _items, the collection behind the grid, with the rows for which Pass
 * holds. The range boxes are bound as text and converted to nullable numbers by the change hooks.
 * The throttled subscription watches those numbers rather than the text, and Pass reads them. Each
 * row's own command handles navigation to the name search.
 */
using Avalonia.Controls;
using Avalonia.Labs.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using DynamicData.Binding;
using AlnoTro.Utilities;
using AlnoTro.ViewModels.Kits.DataSources;
using AlnoTro.Views.Kits;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace AlnoTro.ViewModels.Kits;

public partial class KSSurnameSearchViewModel : ViewModelBase
{
    private readonly SurnameDataSource _dataSource;
    private readonly FlatTreeDataGridSource<KSSurnameViewModel> _gridSource;
    private List<KSSurnameViewModel> _all = [];
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private string? filterAll;
    [ObservableProperty] private string? surname;
    [ObservableProperty] private string? nameCountFrom;
    [ObservableProperty] private string? nameCountTo;
    [ObservableProperty] private string? treeCountFrom;
    [ObservableProperty] private string? treeCountTo;
    [ObservableProperty] private int? nameCountFromNum;
    [ObservableProperty] private int? nameCountToNum;
    [ObservableProperty] private int? treeCountFromNum;
    [ObservableProperty] private int? treeCountToNum;
    /// <summary>
    /// Text that int.TryParse rejects sets the number to null: "12" gives 12, while "abc" or ""
    /// gives null. A half-typed or cleared box is therefore passed to IsNullOrWithinRange as null.
    /// </summary>
    partial void OnNameCountFromChanged(string? value) => NameCountFromNum = int.TryParse(value, out var num) ? num : null;
    partial void OnNameCountToChanged(string? value) => NameCountToNum = int.TryParse(value, out var num) ? num : null;
    partial void OnTreeCountFromChanged(string? value) => TreeCountFromNum = int.TryParse(value, out var num) ? num : null;
    partial void OnTreeCountToChanged(string? value) => TreeCountToNum = int.TryParse(value, out var num) ? num : null;
    private readonly ObservableCollectionExtended<KSSurnameViewModel> _items = new();

    public KSSurnameSearchViewModel(string company, string kitIdentifier)
    {
        _dataSource = new SurnameDataSource(company, kitIdentifier);
       _gridSource = _items
            .CreateFlatDataGridSource()
            .AddSortableTemplateColumn("Surname", "SurnameColumnTemplate", (a, b) =>
                string.Compare(a.Surname, b.Surname, StringComparison.OrdinalIgnoreCase))
            .AddSortableTextColumn("Name Count", x => x.NameCount)
            .AddSortableTextColumn("Tree Count", x => x.TreeCount);
       // A change to any one of the six values re-filters. Skip(1) drops the initial emission from
       // subscribing, Throttle(250 ms) waits for input to settle, and ObserveOn returns to the UI
       // thread before _items is touched.
       this
           .WhenAnyValue(x => x.FilterAll, x => x.Surname, x => x.NameCountFromNum, x => x.NameCountToNum, 
               x => x.TreeCountFromNum, x => x.TreeCountToNum)
           .Skip(1)
           .Throttle(TimeSpan.FromMilliseconds(250))
           .ObserveOn(RxApp.MainThreadScheduler)
           .Subscribe(_ => ApplyFilter());
    }
    
    public ITreeDataGridSource SurnamesSource => _gridSource;
    
    private void ApplyFilter()
    {
        _items.Load(_all.Where(Pass));
    }

    private bool Pass(KSSurnameViewModel x)
    {
        // The four checks are joined with &&, so a row must pass all of them, and later checks are
        // skipped once one fails.
        return x.Surname.IsNullOrEmptyOrContains(Surname) && 
               x.NameCount.IsNullOrWithinRange(NameCountFromNum, NameCountToNum) && 
               x.TreeCount.IsNullOrWithinRange(TreeCountFromNum, TreeCountToNum) && 
               DoFilterAll(x, FilterAll);
    }

    private static bool DoFilterAll(KSSurnameViewModel vm, string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }

        // Unlike the name search, keywords keep their case and are tested only against Surname;
        // for "van der", both "van" and "der" must pass.
        var keywords = filter.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return keywords.All(keyword => vm.Surname.IsNullOrEmptyOrContains(keyword));
    }
    public async Task Load()
    {
        IsLoading = true;
        // Filtering after the await applies any criteria entered during loading.
        _all = await _dataSource.LoadViewModelsAsync();
        ApplyFilter();
        IsLoading = false;
    }
}
