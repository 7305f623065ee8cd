/*
 * Leads the user from a kit list to match search for the chosen kit. ShowKits navigates to a kit
 * list built once in the constructor. Whenever that list's selected kit becomes non-null, this
 * view model navigates to a new match search for the kit's identifier and company. The selection
 * subscription is held until Dispose.
 */
namespace AlnoTro.Sections.Autosomal;

using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia.Labs.Controls;
using AlnoTro.Services;
using AlnoTro.Sections.Common;
using AlnoTro.ViewModels;
using AlnoTro.ViewModels.Kits.Matches;
using ReactiveUI;
using VitalElement.DataVirtualization.DataManagement;

public class MatchesViewModel : ReactiveObject, IDisposable
{
    private readonly CompositeDisposable disposable = new();

    public MatchesViewModel()
    {
        var ksKitSearchViewModel = new KitListViewModel(BusinessServices.Instance.ReportBuilder, true);

        // Each non-null selection starts its own navigation, and SelectMany lets an earlier one
        // still running go on.
        ksKitSearchViewModel.WhenAnyValue(x => x.SelectedKit)
            .WhereNotNull()
            .SelectMany((DataItem<AlnoTro.ViewModels.Kits.KSKitViewModel> dataItem) => 
                Observable.FromAsync(() => MainViewModel.Instance.NavigationRouter.NavigateToAsync(
                    new KSMatchSearchViewModel(dataItem.Item.Model.KitIdentifier, dataItem.Item.Company), NavigationMode.Clear)))
            .Subscribe()
            .DisposeWith(disposable);

        this.ShowKits = ReactiveCommand.CreateFromTask(() => 
            MainViewModel.Instance.NavigationRouter.NavigateToAsync(ksKitSearchViewModel, NavigationMode.Clear));
    }

    public ICommand ShowKits { get; }

    public void Dispose()
    {
        this.disposable.Dispose();
    }
}
