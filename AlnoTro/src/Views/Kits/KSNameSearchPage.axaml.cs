using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AlnoTro.Logging;
using AlnoTro.ViewModels.Kits;

namespace AlnoTro.Views.Kits;

/// <summary>
/// Page that shows the compiled surname list for a kit. Double-tapping a row
/// opens the matching-trees drill-down.
/// </summary>
public partial class KSNameSearchPage : UserControl
{
    /// <summary>For the XAML loader, which builds the page before it gets its data.</summary>
    public KSNameSearchPage()
    {
        InitializeComponent();
    }

    public KSNameSearchPage(string company, string kitIdentifier, string surname)
    {
        InitializeComponent();
        DataContext = new KSNameSearchViewModel(company, kitIdentifier, surname);
    }

    /// <summary>
    /// Async void so the load can be awaited from the event override; the try/catch below is the
    /// only guard, since an exception escaping an async void handler is not observed by any caller.
    /// </summary>
    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        if (DataContext is not KSNameSearchViewModel vm)
            return;

        try
        {
            // Runs after the control is attached, so the spinner bound to IsLoading is already
            // visible while the list loads.
            await vm.Load();
        }
        catch (System.Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.ASMatchWin, "Failed to load the name list", "KSNameSearchPage.OnLoaded");
        }
    }

    private async void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not KSNameSearchViewModel vm)
            return;

        try
        {
            // Resolve the double-clicked row's view-model by walking up the visual tree.
            KSNameViewModel? node = (e.Source as Visual)?.GetSelfAndVisualAncestors()
                .Select(v => (v as Control)?.DataContext)
                .OfType<KSNameViewModel>()
                .FirstOrDefault();

            await vm.ShowTreesForAsync(node);
        }
        catch (System.Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.ASMatchWin, "Failed to open the tree drill-down", "KSNameSearchPage.OnRowDoubleTapped");
        }
    }
}
