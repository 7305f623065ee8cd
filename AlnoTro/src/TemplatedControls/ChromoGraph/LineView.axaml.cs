/*
 * Templated control that holds one Line and the thickness used for each of its segments; App's
 * control theme lays the segments out on a Canvas.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace AlnoTro.TemplatedControls.ChromoGraph
{
    public class LineView : TemplatedControl
    {

        public static readonly StyledProperty<Line> LineProperty =
            AvaloniaProperty.Register<LineView, Line>(nameof(Line));

        /// <summary>
        /// Inherited, so a value set on an ancestor flows down to nested LineViews that set none.
        /// With no value anywhere it stays 0, which gives a zero-height line.
        /// </summary>
        public static readonly StyledProperty<double> ThicknessProperty = AvaloniaProperty.Register<LineView, double>(nameof(Thickness), inherits: true);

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
