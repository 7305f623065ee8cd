/*
 * Templated control exposing one Line and a Thickness as styled properties for its template, with
 * no logic of its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace AlnoTro.TemplatedControls.ChromoGraph
{
    public class LineView : TemplatedControl
    {
        /// <summary>
        /// Null until a Line is set or bound.
        /// </summary>
        public static readonly StyledProperty<Line> LineProperty = AvaloniaProperty.Register<LineView, Line>(nameof(Line));

        /// <summary>
        /// Defaults to 1.0 when no value is set.
        /// </summary>
        public static readonly StyledProperty<double> ThicknessProperty = AvaloniaProperty.Register<LineView, double>(nameof(Thickness), defaultValue: 1.0);

        public Line Line
        {
            get => GetValue(LineProperty);
            set => SetValue(LineProperty, value);
        }

        public double Thickness
        {
            get => GetValue(ThicknessProperty);
            set => SetValue(ThicknessProperty, value);
        }
    }
}
