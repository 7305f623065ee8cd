/*
 * Maps an IcwSetting value to tooltip text that describes how much In-Common-With match gathering
 * the choice does, and exposes one shared Instance for bindings.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using DNAParse.Gather;

namespace AlnoTro.Converters;

public class IcwTooltipConverter : IValueConverter
{
    public static IcwTooltipConverter Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is IcwSetting icw)
        {
            // IcwSetting values other than the three listed give null, but input that is not an
            // IcwSetting at all gives UnsetValue at the end of the method.
            return icw switch
            {
                IcwSetting.AllBoolValue =>
                    "Gather every shared (In-Common-With) match for every match. Most thorough — also the slowest.",
                IcwSetting.MinCM =>
                    "Only gather shared matches whose cM is at least as large as the current match's. More distant ICWs will be gathered when that match itself is processed. Recommended first time through a kit.",
                IcwSetting.None =>
                    "Skip In-Common-With gathering entirely. Fastest, but no shared-match data.",
                _ => null,
            };
        }

        return AvaloniaProperty.UnsetValue;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
