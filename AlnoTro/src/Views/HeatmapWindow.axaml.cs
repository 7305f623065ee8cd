/*
 * Hosts a heatmap control in its own window and connects it to the shared singleton view model. On
 * load it finds the control by name, forwards hover and click events to the view model, and
 * subscribes delegates to four view-model events that merge ancestor data, rebuild ancestor cells,
 * fit or zoom the view. On close it removes those four subscriptions, then raises WindowClosed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AlnoTro.Controls;
using AlnoTro.ViewModels;

namespace AlnoTro.Views;

/// <summary>
/// Floating window that hosts the Garravik Cluster heatmap and its legend,
/// sharing the GarravikClusterViewModel instance.
/// </summary>
public partial class HeatmapWindow : Window
{
    private readonly GarravikClusterViewModel _vm;
    private HeatmapControl? _heatmap;

    // Stored delegates so we can unsubscribe on close
    private System.Action<System.Collections.Generic.List<(string Notes, string GfwUrl)>>? _ancestorBatchHandler;
    private System.Action? _ancestorCompleteHandler;
    private System.Action? _fitToViewHandler;
    private System.Action<int, int>? _zoomToRegionHandler;

    public HeatmapWindow()
    {
        InitializeComponent();
        // The instance is shared, so bindings here show the same state as any other view using
        // Instance.
        _vm = GarravikClusterViewModel.Instance;
        DataContext = _vm;
    }

    // ── Lifecycle ──────────────────────────────────────────────────────────

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        WireHeatmapEvents();
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Detaching first stops the long-lived view model from calling into this closed window's
        // heatmap.
        UnwireHeatmapEvents();
        base.OnClosed(e);
        WindowClosed?.Invoke();
    }

    /// <summary>Raised when the window closes.</summary>
    public event System.Action? WindowClosed;

    // ── HeatmapControl event forwarding ───────────────────────────────────

    private void WireHeatmapEvents()
    {
        _heatmap = this.FindControl<HeatmapControl>("FloatingHeatmapView");
        // If the named control is missing, no delegate is created, so unwiring later finds all
        // four fields null and does nothing.
        if (_heatmap == null)
        {
            return;
        }

        _heatmap.CellHovered += (_, args) => _vm.OnCellHovered(args);
        _heatmap.CellClicked += (_, args) => _vm.OnCellClicked(args);

        _ancestorBatchHandler = pairs => _heatmap.MergeAncestorPairs(pairs);
        _ancestorCompleteHandler = () => _heatmap.RebuildAncestorCells();
        _fitToViewHandler = () => _heatmap.FitToView();
        _zoomToRegionHandler = (start, end) => _heatmap.ZoomToRegion(start, end);

        _vm.AncestorBatchReady += _ancestorBatchHandler;
        _vm.AncestorEnrichmentComplete += _ancestorCompleteHandler;
        _vm.FitToViewRequested += _fitToViewHandler;
        _vm.ZoomToRegionRequested += _zoomToRegionHandler;
    }

    private void UnwireHeatmapEvents()
    {
        if (_ancestorBatchHandler != null)
        {
            _vm.AncestorBatchReady -= _ancestorBatchHandler;
        }
        if (_ancestorCompleteHandler != null)
        {
            _vm.AncestorEnrichmentComplete -= _ancestorCompleteHandler;
        }
        if (_fitToViewHandler != null)
        {
            _vm.FitToViewRequested -= _fitToViewHandler;
        }
        if (_zoomToRegionHandler != null)
        {
            _vm.ZoomToRegionRequested -= _zoomToRegionHandler;
        }
    }
}
