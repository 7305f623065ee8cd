/*
 * Builds a fixed, read-only legend for the heatmap entirely in code when it is constructed, with
 * no bindings or later updates. Colored square swatches name the correlation categories. A thin
 * vertical bar separates them from line samples for cluster and supercluster boundaries, and the
 * whole row sits in a light, rounded, bordered box set as the control's content. Both helper
 * methods use one layout, a small sample followed by a gray 11-point label, and each appends its
 * item to the panel it is given.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AlnoTro.Controls;

public class HeatmapLegend : UserControl
{
    public HeatmapLegend()
    {
        BuildContent();
    }

    private void BuildContent()
    {
        var container = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Margin = new Avalonia.Thickness(4)
        };

        // Correlation color swatches
        AddLegendItem(container, Color.FromRgb(21, 101, 192), "Self");
        // Order here is display order from left to right; the strong and weak direct colors are a
        // red and a paler red.
        AddLegendItem(container, Color.FromRgb(229, 57, 53), "Direct ICW (strong)");
        AddLegendItem(container, Color.FromRgb(229, 157, 153), "Direct ICW (weak)");
        AddLegendItem(container, Color.FromRgb(190, 190, 190), "Indirect");
        // A white swatch on the near-white background would vanish, so only this one asks for an
        // outline.
        AddLegendItem(container, Colors.White, "None", border: true);

        // Separator
        container.Children.Add(new Border { Width = 1, Background = new SolidColorBrush(Color.FromRgb(200, 200, 200)), Margin = new Avalonia.Thickness(4, 2) });

        // Cluster boundary legend
        var clusterLegend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Boundary samples go in their own inner panel with tighter spacing, so they stay grouped
        // after the separator.
        AddLineLegendItem(clusterLegend, Colors.Black, dashed: false, "Cluster boundary");
        AddLineLegendItem(clusterLegend, Colors.Gray, dashed: true, "Supercluster boundary");
        container.Children.Add(clusterLegend);

        var border = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(220, 220, 220)),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(4),
            Padding = new Avalonia.Thickness(8, 4),
            Background = new SolidColorBrush(Color.FromRgb(250, 250, 250))
        };
        border.Child = container;

        Content = border;
    }

    /// <summary>
    /// Appends a 14 by 14 rounded swatch and its label; the border flag adds a 1-pixel gray
    /// outline.
    /// </summary>
    private static void AddLegendItem(StackPanel parent, Color color, string label, bool border = false)
    {
        var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };

        var swatch = new Border
        {
            Width = 14,
            Height = 14,
            Background = new SolidColorBrush(color),
            CornerRadius = new Avalonia.CornerRadius(2)
        };
        if (border)
        {
            swatch.BorderBrush = new SolidColorBrush(Color.FromRgb(200, 200, 200));
            swatch.BorderThickness = new Avalonia.Thickness(1);
        }

        item.Children.Add(swatch);
        item.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(80, 80, 80))
        });

        parent.Children.Add(item);
    }

    /// <summary>
    /// Appends a 20 by 2 bar that stands for a drawn line, then its label, to the given panel.
    /// </summary>
    private static void AddLineLegendItem(StackPanel parent, Color color, bool dashed, string label)
    {
        var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };

        // Draw a small line sample instead of a swatch rectangle
        var line = new Border
        {
            Width = 20,
            Height = 2,
            Background = new SolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center
        };
        item.Children.Add(line);

        item.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromRgb(80, 80, 80))
        });

        parent.Children.Add(item);
    }

    // Distinct, perceptually separated color palette for cluster boundaries
    private static readonly Color[] ClusterPalette =
    [
        Color.FromRgb(102, 0, 204),
        Color.FromRgb(229, 87, 29),
        Color.FromRgb(53, 58, 144),
        Color.FromRgb(51, 102, 0),
        Color.FromRgb(204, 0, 0),
        Color.FromRgb(0, 177, 174),
        Color.FromRgb(241, 137, 175),
        Color.FromRgb(95, 189, 71),
        Color.FromRgb(226, 0, 127),
        Color.FromRgb(238, 156, 0)
    ];
}
