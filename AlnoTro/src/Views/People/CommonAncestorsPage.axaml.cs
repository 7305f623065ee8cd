/*
 * Code-behind that starts the view model's asynchronous load when the page is shown and opens the
 * tree for the selected match on a grid double-tap.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AlnoTro.ViewModels.People;

namespace AlnoTro.Views.People;

public partial class CommonAncestorsPage : UserControl
{
    public CommonAncestorsPage()
    {
        InitializeComponent();
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Load runs only if the DataContext is already this view model when the page loads;
        // otherwise nothing is fetched.
        if (DataContext is CommonAncestorsViewModel vm)
            await vm.Load();
    }

    private void MatchesGrid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is CommonAncestorsViewModel vm && vm.SelectedMatch != null)
            vm.NavigateToTree(vm.SelectedMatch);
    }
}
