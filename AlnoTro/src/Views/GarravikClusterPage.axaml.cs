/*
 * Code-behind for a page bound to the shared GarravikClusterViewModel singleton. On load it awaits
 * the view model's Load, then wires heatmap and grid control events once and subscribes to view
 * model events, which are removed again on unload. The pop-out button toggles a floating
 * HeatmapWindow, hiding the inline heatmap while it is open and restoring it when the window
 * closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AlnoTro.Controls;
using AlnoTro.ViewModels;

namespace AlnoTro.Views;

public partial class GarravikClusterPage : UserControl
{
    /// <summary>
    /// Non-null only while the pop-out window is open; the WindowClosed handler resets it, which is
    /// what lets the button act as a toggle.
    /// </summary>
    private HeatmapWindow? _floatingWindow;
    private bool _handlersWired;
    // The view model outlives the page: its events are attached while the page is shown.
    private Action? _attachToViewModel, _detachFromViewModel;

    public GarravikClusterPage()
    {
        InitializeComponent();
        // The same instance is used for every page, so view model state outlives any single page
        // object.
        DataContext = GarravikClusterViewModel.Instance;
    }

    /// <summary>
    /// async void: Load runs once the control is in the tree; the handlers below are attached only
    /// after Load finishes, so events raised during Load reach no view handler. The controls'
    /// handlers are attached on the first load only; the view model's on every load, and they are
    /// let go when the page is unloaded.
    /// </summary>
    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        var vm = GarravikClusterViewModel.Instance;
        await vm.Load();

        // On a reload the control handlers already exist, so only the view model events removed on
        // unload are re-added; without the return, hover and click would reach the view model
        // twice.
        if (_handlersWired) { _attachToViewModel?.Invoke(); return; }
        _handlersWired = true;

        var heatmap = this.FindControl<HeatmapControl>("HeatmapView");
        if (heatmap != null)
        {
            heatmap.CellHovered += (_, args) => vm.OnCellHovered(args);
            heatmap.CellClicked += (_, args) => vm.OnCellClicked(args);

            // Each handler is kept in a local so that detaching removes the same delegate instance
            // that attaching added.
            Action<List<(string key, string names)>> batchReady = pairs =>
            {
                heatmap.MergeAncestorPairs(pairs);
            };
            Action enrichmentComplete = () => heatmap.RebuildAncestorCells();

            // Wire heatmap view actions
            Action fitToView = () => heatmap.FitToView();
            Action<int, int> zoomToRegion = (start, end) => heatmap.ZoomToRegion(start, end);
            // += composes a multicast Action, so the heatmap subscriptions here and the expander
            // subscription below run together in one call.
            _attachToViewModel += () =>
            {
                vm.AncestorBatchReady += batchReady;
                vm.AncestorEnrichmentComplete += enrichmentComplete;
                vm.FitToViewRequested += fitToView;
                vm.ZoomToRegionRequested += zoomToRegion;
            };
            _detachFromViewModel += () =>
            {
                vm.AncestorBatchReady -= batchReady;
                vm.AncestorEnrichmentComplete -= enrichmentComplete;
                vm.FitToViewRequested -= fitToView;
                vm.ZoomToRegionRequested -= zoomToRegion;
            };
        }

        var setupExpander = this.FindControl<Expander>("SetupExpander");
        Action collapseSetup = () => { if (setupExpander != null) setupExpander.IsExpanded = false; };
        _attachToViewModel += () => vm.ClusteringCompleted += collapseSetup;
        _detachFromViewModel += () => vm.ClusteringCompleted -= collapseSetup;
        // Never null here, because the expander subscription above is always composed in, even
        // when no heatmap control is found.
        _attachToViewModel();

        // Wire ancestor grid double-click
        var ancestorGrid = this.FindControl<Avalonia.Controls.DataGrid>("AncestorGrid");
        if (ancestorGrid != null)
        {
            ancestorGrid.DoubleTapped += async (_, _) =>
            {
                // A double-tap with no row selected, or with a selection of another type, does
                // nothing.
                if (ancestorGrid.SelectedItem is AncestorItem item)
                {
                    await vm.OnAncestorClicked(item);
                }
            };
        }
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        // The ?. covers an unload that happens before the first Load finished and any delegates
        // were built.
        _detachFromViewModel?.Invoke();
    }

    private void OnPopOutHeatmap(object? sender, RoutedEventArgs e)
    {
        // A second click closes the open window; its WindowClosed handler then restores the inline
        // layout.
        if (_floatingWindow != null)
        {
            _floatingWindow.Close();
            return;
        }

        var heatmapBorder = this.FindControl<Border>("HeatmapBorder");
        var heatmapLegend = this.FindControl<HeatmapLegend>("InlineLegend");
        var placeholder = this.FindControl<Border>("PoppedOutPlaceholder");
        var popOutButton = this.FindControl<Avalonia.Controls.Button>("PopOutButton");

        if (heatmapBorder != null) heatmapBorder.IsVisible = false;
        if (heatmapLegend != null) heatmapLegend.IsVisible = false;
        if (placeholder != null) placeholder.IsVisible = true;
        if (popOutButton != null) popOutButton.Content = "Dock Heatmap";

        _floatingWindow = new HeatmapWindow();
        _floatingWindow.WindowClosed += () =>
        {
            _floatingWindow = null;
            if (heatmapBorder != null) heatmapBorder.IsVisible = true;
            if (heatmapLegend != null) heatmapLegend.IsVisible = true;
            if (placeholder != null) placeholder.IsVisible = false;
            if (popOutButton != null) popOutButton.Content = "Pop Out Heatmap";
        };

        // Showing with an owner ties the window to the parent; if the page is not hosted in a
        // Window it opens unowned.
        if (TopLevel.GetTopLevel(this) is Window parentWindow)
            _floatingWindow.Show(parentWindow);
        else
            _floatingWindow.Show();
    }

}
