/*
 * Fills the history grid with the gather history rows once the control loads, and logs instead of
 * throwing if loading fails.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AlnoTro.Logging;
using AlnoTro.Services;
using DatabaseCore;

namespace AlnoTro.Views.Gather;

public partial class GatherHistoryPage : UserControl
{
    /// <summary>
    /// Lists the Gather_History rows of the database in use, the latest asked for first.
    /// </summary>
    public GatherHistoryPage()
    {
        InitializeComponent();
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // An async void override has no caller to receive errors, so this catch keeps failures to
        // a log entry.
        try
        {
            var db = await Database.Get();
            // Newest requestDate first.
            HistoryGrid.ItemsSource = await db.Connection.Table<Gather_History>().OrderByDescending(h => h.requestDate).ToListAsync();
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.UI, "Failed to load the gather history", "GatherHistoryPage");
        }
    }
}
