using Avalonia.Controls;
using Avalonia.Interactivity;
using DatabaseCore;
using AlnoTro.ViewModels.Kits;

namespace AlnoTro.Views.Kits;

public partial class KSTreeSearchPage : UserControl
{
    /// <summary>For the XAML loader, which builds the page before it gets its data.</summary>
    public KSTreeSearchPage()
    {
        InitializeComponent();
    }

    public KSTreeSearchPage(string company, string kitIdentifier, KSName name)
    {
        InitializeComponent();
        DataContext = new KSTreeSearchViewModel(company, kitIdentifier, name);
    }

    /// <summary>
    /// Async void is required for the event override; an exception thrown by Load is not awaited by
    /// any caller, so it is caught here rather than reaching the UI thread.
    /// </summary>
    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        if (DataContext is KSTreeSearchViewModel vm)
        {
            try
            {
                await vm.Load();
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex);
            }
        }
    }
}
