/*
 * Page view bound to a shared view-model instance, which it tells to load each time the page
 * loads.
 */
using Avalonia.Controls;

namespace AlnoTro.Views;

public partial class SharedClusteringPage : UserControl
{
    public SharedClusteringPage()
    {
        InitializeComponent();
        DataContext = AlnoTro.ViewModels.SharedClusteringViewModel.Instance;
    }
    
    protected override async void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Load is skipped if DataContext has been replaced by another type, and base.OnLoaded runs
        // only after Load finishes.
        if (DataContext is AlnoTro.ViewModels.SharedClusteringViewModel vm)
            await vm.Load();
        base.OnLoaded(e);
    }
}
