/*
 * Looks up a sort-direction icon in the application styles under the key iconSort followed by the
 * ListSortDirection name, such as iconSortAscending.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace AlnoTro.Converters;

public class SortDirectionIconConverter : IValueConverter
{
    public static SortDirectionIconConverter Instance { get; } = new SortDirectionIconConverter();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is ListSortDirection direction)
        {
            // A missing application, a missing resource or input that is not a direction all fall
            // through to UnsetValue.
            if (Application.Current != null &&
                Application.Current.Styles.TryGetResource($"iconSort{direction}", null, out var icon))
                return icon;
        }

        return AvaloniaProperty.UnsetValue;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
