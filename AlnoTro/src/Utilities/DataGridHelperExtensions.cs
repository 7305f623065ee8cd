using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Selection;
using Avalonia.Controls.Templates;
using AlnoTro.Views.DataGrid;
using MsBox.Avalonia;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Linq.Expressions;

namespace AlnoTro.Utilities;
/// <summary>
/// Fluent builders for FlatTreeDataGridSource. Each returns the same source so calls can be
/// chained.
/// </summary>
public static class DataGridHelperExtensions
{
    public static FlatTreeDataGridSource<TModel> CreateFlatDataGridSource<TModel>(
        this IEnumerable<TModel> collection) where TModel : class =>
        new(collection);

    /// <summary>
    /// Replaces row selection with a cell selection model that allows more than one cell.
    /// </summary>
    public static FlatTreeDataGridSource<TModel> EnableCellSelection<TModel>(
        this FlatTreeDataGridSource<TModel> source) where TModel : class
    {
        source.Selection = new TreeDataGridCellSelectionModel<TModel>(source)
        {
            SingleSelect = false
        };
        return source;
    }

    /// <summary>
    /// Width falls back to star sizing when gridLength is null.
    /// </summary>
    public static FlatTreeDataGridSource<TModel> AddTextColumn<TModel, TValue>(
        this FlatTreeDataGridSource<TModel> source,
        object header,
        Expression<Func<TModel, TValue>> propertyExpression,
        bool writable = false,
        GridLength? gridLength = null)
        where TModel : class
    {
        source.Columns.Add(new TemplateColumn<TModel>(
            header: header,
            cellTemplate: new TextTemplateFactory<TModel, TValue>(propertyExpression, writable),
            cellEditingTemplate: null,
            width: gridLength ?? GridLength.Star));

        return source;
    }

    /// <summary>
    /// Cells come from a template resource key. These columns cannot be resized or sorted.
    /// </summary>
    public static FlatTreeDataGridSource<TModel> AddTemplateColumn<TModel>(
        this FlatTreeDataGridSource<TModel> source,
        object header,
        string templateResourceKey)
        where TModel : class
    {
        source.Columns.Add(new TemplateColumn<TModel>(
            header: header,
            cellTemplateResourceKey: templateResourceKey,
            cellEditingTemplateResourceKey: null,
            width: GridLength.Star,
            options: new TemplateColumnOptions<TModel>
            {
                CanUserResizeColumn = false,
                CanUserSortColumn = false
            }));
        return source;
    }



    public static FlatTreeDataGridSource<TModel> AddSortableTextColumn<TModel, TValue>(
    this FlatTreeDataGridSource<TModel> source,
    object header,
    Expression<Func<TModel, TValue>> propertyExpression,
    GridLength? gridLength = null)
    where TModel : class
    {
        // Compiled once here rather than per comparison, since sorting calls the comparers many
        // times.
        var      getter   = propertyExpression.Compile();
        // Comparer<TValue>.Default orders null before any value for reference and nullable types.
        Comparer<TValue> comparer = Comparer<TValue>.Default;

        // Descending swaps the arguments instead of negating the result, so a comparer returning
        // int.MinValue cannot overflow.
        source.Columns.Add(
            new TemplateColumn<TModel>(
                header: header,
                cellTemplate: new TextTemplateFactory<TModel, TValue>(propertyExpression),
                cellEditingTemplate: null,
                width: gridLength ?? GridLength.Star,
                options: new TemplateColumnOptions<TModel>
                {
                    CompareAscending = (a, b) =>
                        comparer.Compare(getter(a), getter(b)),

                    CompareDescending = (a, b) =>
                        comparer.Compare(getter(b), getter(a))
                }));

        return source;
    }

    public static FlatTreeDataGridSource<TModel> AddSortableTemplateColumn<TModel>(
        this FlatTreeDataGridSource<TModel> source,
        object header,
        string templateResourceKey,
        Comparison<TModel> compareAscending)
        where TModel : class
    {
        // Descending order reuses compareAscending with its arguments swapped.
        source.Columns.Add(new TemplateColumn<TModel>(
            header: header,
            cellTemplateResourceKey: templateResourceKey,
            cellEditingTemplateResourceKey: null,
            width: GridLength.Star,
            options: new TemplateColumnOptions<TModel>
            {
                CanUserResizeColumn = false,
                CompareAscending = compareAscending,
                CompareDescending = (a, b) => compareAscending(b, a)
            }));
        return source;
    }


    /// <summary>
    /// Drops the element value so any emission can serve as a plain change signal.
    /// </summary>
    public static IObservable<Unit> ToSignal<T>(this IObservable<T> source) => source.Select(_ => Unit.Default);

    /// <summary>
    /// Passes when the filter is null, empty or whitespace. Otherwise the value must be non-null
    /// and contain the filter ignoring case, so "Smith" matches "MIT".
    /// </summary>
    public static bool IsNullOrEmptyOrContains(this string? propertyValue, string filter) =>
        string.IsNullOrWhiteSpace(filter) || (propertyValue != null && propertyValue.ToLower().Contains(filter, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Both bounds are optional and inclusive, and with neither set every value passes. From 10
    /// with no upper bound accepts 10 and above.
    /// </summary>
    public static bool IsNullOrWithinRange(this int value, int? from, int? to) =>
        from != null && to != null ? value >= from && value <= to :
        from != null               ? value >= from :
        to   != null               ? value <= to :
        true;

}
