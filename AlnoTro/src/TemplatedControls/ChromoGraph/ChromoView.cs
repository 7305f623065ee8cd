/*
 * Templated control exposing a Chart and a LineBackground brush as styled properties. It has no
 * drawing code of its own; its template binds to these values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace AlnoTro.TemplatedControls.ChromoGraph
{
    public class ChromoView : TemplatedControl
    {
        /// <summary>
        /// Registered without a default, so Chart reads as null until it is set or bound.
        /// </summary>
        public static readonly StyledProperty<Chart> ChartProperty = AvaloniaProperty.Register<ChromoView, Chart>(nameof(Chart));

        /// <summary>
        /// One brush handed to the template; null unless set.
        /// </summary>
        public static readonly StyledProperty<IBrush> LineBackgroundProperty = AvaloniaProperty.Register<ChromoView, IBrush>(nameof(LineBackground),
                                                                                  defaultValue: null);

        public Chart Chart
        {
            get => GetValue(ChartProperty);
            set => SetValue(ChartProperty, value);
        }

        public IBrush LineBackground
        {
            get => GetValue(LineBackgroundProperty);
            set => SetValue(LineBackgroundProperty, value);
        }
    }
}
