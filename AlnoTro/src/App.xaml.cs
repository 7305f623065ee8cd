/*
 * Builds the control template tree for a ChromoView: a legend strip docked on top, with a
 * scrolling area below that holds a column of group labels beside a Viewbox showing the groups.
 * Build_12 creates the root, and the other Build methods are called lazily through FuncTemplate
 * and FuncDataTemplate delegates whenever Avalonia needs an items panel or an item container.
 * Every collection binding starts at the templated parent's Chart property and then follows a
 * change-notifying property on the chart. This lets the same template react when the chart object
 * or its collections are replaced.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AlnoTro.TemplatedControls.ChromoGraph;
namespace AlnoTro;
public partial class App : Application
{
    private partial class XamlClosure_1
    {
        /// <summary>
        /// Creates the root of the template and registers the controls named "ItemsControl" and
        /// "Viewbox" in the template's name scope. Code can then find them by name once the
        /// template is applied.
        /// </summary>
        public static object Build_12(IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var root = new DockPanel();
            // The root's Background follows the templated control's Background, so the control's
            // background setting colours the whole template.
            root.Bind(Panel.BackgroundProperty, (IBinding)new TemplateBinding(TemplatedControl.BackgroundProperty).ProvideValue());
            root.Name = "ItemsControl";
            context.AvaloniaNameScope.Register("ItemsControl", root);

            var legend = new ItemsControl();
            root.Children.Add(legend);
            // Values set with BindingPriority.Template override ordinary style setters but give
            // way to local values set on these elements.
            legend.SetValue<HorizontalAlignment>(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            var legendBinding = new CompiledBindingExtension();
            legendBinding.Path = new CompiledBindingPathBuilder(1).TemplatedParent().Property((Avalonia.Data.Core.IPropertyInfo)ChromoView.ChartProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).Property(CompiledAvaloniaXaml.XamlIlHelpers.eub(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build();
            legend.Bind(ItemsControl.ItemsSourceProperty, legendBinding);
            // The legend docks at the top, and the ScrollViewer added after it fills the rest,
            // because a DockPanel stretches its last child by default.
            legend.SetValue<Dock>(DockPanel.DockProperty, Dock.Top, BindingPriority.Template);
            // Legend entries go into a one-row UniformGrid from Build_13, and each entry is drawn
            // by Build_14.
            legend.SetValue<ITemplate<Panel>>(ItemsControl.ItemsPanelProperty, new FuncTemplate<Panel>(() => (Panel)Build_13(serviceProvider)), BindingPriority.Template);
            legend.SetValue<IDataTemplate>(ItemsControl.ItemTemplateProperty, new FuncDataTemplate<Name>((_, _) => (Control)Build_14(serviceProvider)), BindingPriority.Template);

            var scrollViewer = new ScrollViewer();
            root.Children.Add(scrollViewer);
            var content = new DockPanel();
            scrollViewer.Content = content;

            // This ItemsControl has no Dock value, so it docks on the left inside the content
            // panel, and the Viewbox added last fills the remaining width.
            var groupLabels = new ItemsControl();
            content.Children.Add(groupLabels);
            groupLabels.SetValue<Thickness>(Layoutable.MarginProperty, new Thickness(4, 0, 4, 0), BindingPriority.Template);
            var groupLabelsBinding = new CompiledBindingExtension();
            groupLabelsBinding.Path = new CompiledBindingPathBuilder(1).TemplatedParent().Property((Avalonia.Data.Core.IPropertyInfo)ChromoView.ChartProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).Property(CompiledAvaloniaXaml.XamlIlHelpers.euk(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build();
            groupLabels.Bind(ItemsControl.ItemsSourceProperty, groupLabelsBinding);
            groupLabels.SetValue<IDataTemplate>(ItemsControl.ItemTemplateProperty, new FuncDataTemplate<Group>((_, _) => (Control)Build_15(serviceProvider)), BindingPriority.Template);
            groupLabels.SetValue<ITemplate<Panel>>(ItemsControl.ItemsPanelProperty, new FuncTemplate<Panel>(() => (Panel)Build_16(serviceProvider)), BindingPriority.Template);

            var viewbox = new Viewbox();
            content.Children.Add(viewbox);
            // Stretch.Fill scales the groups to fill the area in both directions without keeping
            // their aspect ratio. For example, content 100 wide placed in a 300-wide area is
            // stretched three times horizontally, whatever the vertical scale.
            viewbox.SetValue<Stretch>(Viewbox.StretchProperty, Stretch.Fill, BindingPriority.Template);
            viewbox.Name = "Viewbox";
            context.AvaloniaNameScope.Register("Viewbox", viewbox);

            var groups = new ItemsControl();
            viewbox.Child = groups;
            var groupsBinding = new CompiledBindingExtension();
            groupsBinding.Path = new CompiledBindingPathBuilder(1).TemplatedParent().Property((Avalonia.Data.Core.IPropertyInfo)ChromoView.ChartProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).Property(CompiledAvaloniaXaml.XamlIlHelpers.euk(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build();
            groups.Bind(ItemsControl.ItemsSourceProperty, groupsBinding);
            // Each group is drawn by the template returned from Build_17, and those items use the
            // ItemsControl's default panel.
            groups.SetValue<IDataTemplate>(ItemsControl.ItemTemplateProperty, new FuncDataTemplate<Group>((_, _) => (Control)Build_17(serviceProvider)), BindingPriority.Template);

            return root;
        }

        /// <summary>
        /// With Rows fixed at 1, all legend entries share a single row, and each takes an equal
        /// share of the width. Four entries in 400 pixels give 100 pixels each.
        /// </summary>
        public static object Build_13(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            grid.SetValue<int>(UniformGrid.RowsProperty, 1, BindingPriority.Template);
            return grid;
        }

        /// <summary>
        /// Builds one legend entry: a 20 by 20 outlined swatch followed by a label, with a 10-pixel
        /// gap above it that separates the legend from the chart area.
        /// </summary>
        public static object Build_14(IServiceProvider serviceProvider)
        {
            var panel = new DockPanel();
            panel.SetValue<Thickness>(Layoutable.MarginProperty, new Thickness(0, 10, 0, 0), BindingPriority.Template);

            var swatch = new Rectangle();
            // The swatch has no Dock value, so it sits on the left, and the label added last fills
            // the space beside it.
            panel.Children.Add(swatch);
            swatch.SetValue<IBrush>(Shape.StrokeProperty, new ImmutableSolidColorBrush(4278190080U), BindingPriority.Template);
            swatch.SetValue<double>(Shape.StrokeThicknessProperty, 1d, BindingPriority.Template);
            swatch.SetValue<Thickness>(Layoutable.MarginProperty, new Thickness(5), BindingPriority.Template);
            swatch.SetValue<double>(Layoutable.WidthProperty, 20d, BindingPriority.Template);
            swatch.SetValue<double>(Layoutable.HeightProperty, 20d, BindingPriority.Template);
            // The swatch fill and the label text bind to properties on the legend item, which is
            // the data context of this entry.
            swatch.Bind(Shape.FillProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.eue(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));

            var label = new TextBlock();
            panel.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.euh(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            label.SetValue<VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

            return panel;
        }

        /// <summary>
        /// Builds one group label, right-aligned so that it sits next to the chart area on its
        /// right.
        /// </summary>
        public static object Build_15(IServiceProvider serviceProvider)
        {
            var label = new TextBlock();
            label.SetValue<HorizontalAlignment>(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);
            label.SetValue<VerticalAlignment>(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            label.Bind(TextBlock.TextProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.eun(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build()));
            return label;
        }

        /// <summary>
        /// With Columns fixed at 1, the labels stack vertically and each gets an equal share of the
        /// height. Five labels in 250 pixels give 50 pixels each.
        /// </summary>
        public static object Build_16(IServiceProvider serviceProvider)
        {
            var grid = new UniformGrid();
            grid.SetValue<int>(UniformGrid.ColumnsProperty, 1, BindingPriority.Template);
            return grid;
        }
    }
}
