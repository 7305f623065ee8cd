/*
 * Gives the view one command that navigates, in Clear mode, to a kit list view model built once in
 * the constructor.
 */
namespace AlnoTro.Sections.Autosomal;

using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows.Input;
using Avalonia.Labs.Controls;
using AlnoTro.Services;
using AlnoTro.Sections.Common;
using AlnoTro.ViewModels;
using ReactiveUI;

public class KitsViewModel : ReactiveObject, IDisposable
{
    private readonly CompositeDisposable disposable = new();

    public KitsViewModel()
    {
        // Created once and captured by the command, so every run of it navigates to this same list
        // instance.
        var kitListViewModel = new KitListViewModel(BusinessServices.Instance.ReportBuilder, true);
        this.SelectKitCommand = ReactiveCommand.CreateFromTask(() => 
            MainViewModel.Instance.NavigationRouter.NavigateToAsync(kitListViewModel, NavigationMode.Clear));
    }

    public ICommand SelectKitCommand { get; }
    
    public void Dispose()
    {
        this.disposable.Dispose();
    }
}
