/*
 * Republishes the row selection of the tdg child as a two-way SelectedItem property, and carries a
 * one-way Data view model. On load it watches tdg.Source. For each source it subscribes to that
 * source's row-selection SelectionChanged event, and Switch drops the previous source's
 * subscription. On unload the subscription is disposed.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using AlnoTro.ViewModels.DataGrid;
using ReactiveUI;

namespace AlnoTro.Views.DataGrid;

public partial class DataGridView : UserControl
{
    /// <summary>
    /// Two-way by default, so a parent's binding receives the selection this control pushes.
    /// </summary>
    public static readonly StyledProperty<object> SelectedItemProperty =
        AvaloniaProperty.Register<DataGridView, object>(nameof(SelectedItem),
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public object SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    /// <summary>
    /// Created in OnLoaded and disposed in OnUnloaded.
    /// </summary>
    private IDisposable _disposable;

    public static readonly StyledProperty<DataGridViewModel> DataProperty =
        AvaloniaProperty.Register<DataGridView, DataGridViewModel>(nameof(Data),
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    public DataGridViewModel Data
    {
        get => (DataGridViewModel)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public DataGridView()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // Subscribe to TDG.RowSelection changes and expose selected model
        var selectionChanges = tdg.WhenAnyValue(x => x.Source)
            .Select(source =>
            {
                // Read again on every Source change, so the handler attaches to the current
                // selection model.
                var rowSel = tdg.RowSelection;
                if (rowSel != null)
                    return Observable
                        .FromEventPattern<Avalonia.Controls.Selection.TreeSelectionModelSelectionChangedEventArgs>(
                            h => rowSel.SelectionChanged += h, h => rowSel.SelectionChanged -= h)
                        .Select(_ => (object)rowSel.SelectedItem);
                // Without a selection model, null is emitted and SelectedItem is cleared.
                return Observable.Return<object>(null);
            })
            .Switch();

        // Values arrive only from selection events, so SelectedItem keeps its earlier value until
        // the first change.
        _disposable = selectionChanges.BindTo(this, x => x.SelectedItem);
    }

    protected override void OnUnloaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        _disposable?.Dispose();
    }
}
