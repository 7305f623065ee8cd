/*
 * Turns an enum value into its display text for one-way binding: the name from a [Display]
 * attribute on the enum member, or else the member's ToString text. Input that is not an enum
 * yields AvaloniaProperty.UnsetValue, so the binding falls back to its default.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Avalonia;
using Avalonia.Data.Converters;

namespace AlnoTro.Converters;

public class EnumDisplayNameConverter : IValueConverter
{
    public static EnumDisplayNameConverter Instance { get; } = new EnumDisplayNameConverter();

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is Enum enumValue) return GetDisplayName(enumValue);

        return AvaloniaProperty.UnsetValue;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotImplementedException();
    }

    private static string GetDisplayName(Enum value)
    {
        var type = value.GetType();
        var name = Enum.GetName(type, value);
        // Reads the attribute from the public static field that backs the enum member, which is
        // found by the member's name.
        var displayAttribute = type.GetField(name!)!.GetCustomAttribute<DisplayAttribute>();

        if (displayAttribute != null) return displayAttribute.Name;

        return value.ToString();
    }
}
