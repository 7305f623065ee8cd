/*
 * Builds, in code, a control template and a control theme for Avalonia controls, beside the markup
 * that Initialize loads. BuildColumnHeaderTemplate assembles a data grid column header as a tree.
 * A bordered two-column grid holds the header content and a sort icon in its first column and a
 * one-pixel separator in its second, with a hidden focus overlay over the content. Each named
 * element is registered in the supplied name scope so that the header control and its styles can
 * look it up. BuildHeaderedContentControlTheme wraps a template builder in a ControlTheme whose
 * single setter supplies the Template.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core.Plugins;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using AlnoTro.ViewModel;
using AlnoTro.Views;

namespace AlnoTro;

public partial class App : Application
{
    public override void Initialize()
    {
        // Loads the application's companion markup into this instance, so resources and styles
        // declared there exist before any window is created.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Returns the root Border of a fresh header tree, and is meant to run once per templated
    /// header. The header argument is not read; every template binding ties a property to whichever
    /// control the tree is applied to.
    /// </summary>
    private static Control BuildColumnHeaderTemplate(DataGridColumnHeader header, INameScope scope)
    {
        var headerBorder = new Border { Name = "HeaderBorder" };
        // Registering by name lets the header find its parts after the template is applied; an
        // unregistered element could not be found by name later.
        scope.Register("HeaderBorder", headerBorder);
        // Template bindings forward the header's own Background, BorderBrush, BorderThickness and
        // CornerRadius, so setting them on the header restyles this border.
        headerBorder.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        headerBorder.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        headerBorder.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        headerBorder.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

        // The star column takes all leftover width and the auto column only what the separator
        // needs. For example, a 120-pixel header with a 1-pixel separator leaves 119 pixels for
        // the content.
        var headerRoot = new Grid
        {
            Name = "PART_ColumnHeaderRoot",
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            }
        };
        scope.Register("PART_ColumnHeaderRoot", headerRoot);
        headerBorder.Child = headerRoot;

        var contentPanel = new Panel();
        // The header's Padding becomes this panel's margin, and its content alignments position
        // the panel inside the star column.
        contentPanel.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        contentPanel.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        contentPanel.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        headerRoot.Children.Add(contentPanel);

        // An inner two-column grid places the content presenter in the star column and the sort
        // icon in the auto column, which collapses to zero width while the icon is hidden.
        var contentGrid = new Grid();
        var starColumn = new ColumnDefinition();
        // Template priority ranks below local values and triggered style setters, so those can
        // still override these widths and the icon and focus settings below.
        starColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Star), BindingPriority.Template);
        contentGrid.ColumnDefinitions.Add(starColumn);
        var autoColumn = new ColumnDefinition();
        autoColumn.SetValue(ColumnDefinition.WidthProperty, new GridLength(0, GridUnitType.Auto), BindingPriority.Template);
        contentGrid.ColumnDefinitions.Add(autoColumn);
        contentPanel.Children.Add(contentGrid);

        var contentPresenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        scope.Register("PART_ContentPresenter", contentPresenter);
        contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
        contentGrid.Children.Add(contentPresenter);

        var sortIcon = new Path { Name = "SortIcon" };
        scope.Register("SortIcon", sortIcon);
        // The icon starts hidden at Template priority, so only a higher-priority value can make it
        // visible.
        sortIcon.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
        sortIcon.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
        sortIcon.SetValue(Layoutable.HeightProperty, 12d, BindingPriority.Template);
        sortIcon.SetValue(Layoutable.MarginProperty, new Thickness(6, 0, 0, 0), BindingPriority.Template);
        sortIcon.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
        sortIcon.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        // The icon is filled with the header's Foreground, so it follows the text colour.
        sortIcon.Bind(Shape.FillProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
        sortIcon.SetValue(Shape.StretchProperty, Stretch.Uniform, BindingPriority.Template);
        contentGrid.Children.Add(sortIcon);

        var verticalSeparator = new Rectangle { Name = "VerticalSeparator" };
        scope.Register("VerticalSeparator", verticalSeparator);
        verticalSeparator.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
        verticalSeparator.SetValue(Layoutable.WidthProperty, 1d, BindingPriority.Template);
        verticalSeparator.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
        // Both the separator's colour and its visibility follow the header's SeparatorBrush and
        // AreSeparatorsVisible properties.
        verticalSeparator.Bind(Shape.FillProperty, new TemplateBinding(DataGridColumnHeader.SeparatorBrushProperty));
        verticalSeparator.Bind(Visual.IsVisibleProperty, new TemplateBinding(DataGridColumnHeader.AreSeparatorsVisibleProperty));
        headerRoot.Children.Add(verticalSeparator);

        var focusVisual = new Grid { Name = "FocusVisual" };
        scope.Register("FocusVisual", focusVisual);
        // The focus overlay ignores hit testing so that clicks pass through to the header. It
        // starts hidden.
        focusVisual.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);
        focusVisual.SetValue(Visual.IsVisibleProperty, false, BindingPriority.Template);
        headerRoot.Children.Add(focusVisual);

        var focusVisualPrimary = new Rectangle { Name = "FocusVisualPrimary" };
        scope.Register("FocusVisualPrimary", focusVisualPrimary);
        focusVisualPrimary.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        focusVisualPrimary.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
        // A zero alpha byte makes the fill transparent, so only the stroke is drawn around the
        // header.
        focusVisualPrimary.SetValue(Shape.FillProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
        focusVisualPrimary.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);
        // The stroke brush comes from a resource lookup rather than a fixed value, so it follows
        // whatever brush that resource key resolves to.
        focusVisualPrimary.Bind(Shape.StrokeProperty, focusVisualPrimary.GetResourceObservable("DataGridCellFocusVisualPrimaryBrush"), BindingPriority.Template);
        focusVisualPrimary.SetValue(Shape.StrokeThicknessProperty, 2d, BindingPriority.Template);
        focusVisual.Children.Add(focusVisualPrimary);

        var focusVisualSecondary = new Rectangle { Name = "FocusVisualSecondary" };
        scope.Register("FocusVisualSecondary", focusVisualSecondary);
        // The 2-pixel margin places this 1-pixel outline just inside the primary rectangle's
        // 2-pixel stroke, drawing a second ring.
        focusVisualSecondary.SetValue(Layoutable.MarginProperty, new Thickness(2, 2, 2, 2), BindingPriority.Template);
        focusVisualSecondary.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        focusVisualSecondary.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
        focusVisualSecondary.SetValue(Shape.FillProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
        focusVisualSecondary.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);
        focusVisualSecondary.Bind(Shape.StrokeProperty, focusVisualSecondary.GetResourceObservable("DataGridCellFocusVisualSecondaryBrush"), BindingPriority.Template);
        focusVisualSecondary.SetValue(Shape.StrokeThicknessProperty, 1d, BindingPriority.Template);
        focusVisual.Children.Add(focusVisualSecondary);

        // The border is the template root, so the header's border properties frame every part
        // added above.
        return headerBorder;
    }

    /// <summary>
    /// Creates a new theme for HeaderedContentControl on each call, with a single setter.
    /// </summary>
    private static ControlTheme BuildHeaderedContentControlTheme()
    {
        var theme = new ControlTheme(typeof(HeaderedContentControl));
        // FuncControlTemplate calls the builder each time a control applies the template, so every
        // control gets its own tree.
        theme.Setters.Add(new Setter(
            TemplatedControl.TemplateProperty,
            new FuncControlTemplate<HeaderedContentControl>(BuildHeaderedContentControlTemplate)));
        return theme;
    }
}
