using Avalonia.Controls;
using Avalonia.Interactivity;
using AlnoTro.ViewModels.People;

namespace AlnoTro.Views.People;

public partial class CompareMatchTreesPage : UserControl
{
    public CompareMatchTreesPage()
    {
        InitializeComponent();
    }

    /// <summary>The comparison runs once the page is shown with its view model.</summary>
    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        if (DataContext is CompareMatchTreesViewModel vm)
            await vm.Load();
    }
}
