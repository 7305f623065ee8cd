/*
 * Once loaded, the page asks its MyTreesViewModel data context to load its data.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AlnoTro.ViewModels.People;

namespace AlnoTro.Views.People;

public partial class MyTreesPage : UserControl
{
    public MyTreesPage()
    {
        InitializeComponent();
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // A null or other DataContext skips loading.
        if (DataContext is MyTreesViewModel vm)
            await vm.Load();
    }
}
