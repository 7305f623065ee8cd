/*
 * Sets up the application by loading its XAML and registering code-built control themes for
 * GroupView and LineView. On desktop it also creates the main window with a GlobalViewModel as its
 * data context. The themes nest: a GroupView lists its group's lines as LineViews, and each
 * LineView lists its line's segments as boxes placed on a Canvas. GroupTemplate wraps a GroupView
 * in a Viewbox so that a group can be shown as a list item, taking its line colour from the
 * nearest ChromoView.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using AlnoTro.TemplatedControls.ChromoGraph;
using AlnoTro.ViewModel;
using AlnoTro.Views;
using Rectangle = Avalonia.Controls.Shapes.Rectangle;

namespace AlnoTro;

public partial class App : Application
{
    /// <summary>
    /// Data template for a Group item. The Viewbox takes its width from the item's Width, and
    /// Stretch.Fill scales the inner GroupView to fill that box in both directions, so its
    /// proportions can change. The empty binding path hands the whole group to the GroupView, which
    /// keeps 10 units of space above and below. LineBackground is read from the nearest ChromoView
    /// ancestor, so that colour only arrives when the template is placed inside one.
    /// </summary>
    internal static IDataTemplate GroupTemplate { get; } = new FuncDataTemplate<Group>((group, scope) => new Viewbox()
    {
        [Viewbox.StretchProperty] = Stretch.Fill,
        [!Viewbox.WidthProperty] = new Avalonia.Data.Binding("Width"),
        [Viewbox.HorizontalAlignmentProperty] = HorizontalAlignment.Left,
        Child = new GroupView()
        {
            [!GroupView.GroupProperty] = new Avalonia.Data.Binding(string.Empty),
            [GroupView.VerticalAlignmentProperty] = VerticalAlignment.Center,
            [!GroupView.WidthProperty] = new Avalonia.Data.Binding("Width"),
            [GroupView.HorizontalAlignmentProperty] = HorizontalAlignment.Left,
            [GroupView.MarginProperty] = new Thickness(0, 10, 0, 10),
            [!GroupView.LineBackgroundProperty] = new Avalonia.Data.Binding(ChromoView.LineBackgroundProperty.Name)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                    AncestorType = typeof(ChromoView)
                }
            }
        }
    });

    public override void Initialize()
    {
        // The XAML must load first, because the type-keyed assignments below then replace any
        // resource the XAML put under the same key.
        AvaloniaXamlLoader.Load(this);
        InitializeChromoGraphThemes();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a window here; under any other lifetime this
        // method creates no view or view model.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();

            // The view model receives the window it serves and becomes the window's data context
            // before the window is handed to the lifetime as its main window.
            GlobalViewModel viewModel = new GlobalViewModel(window);
            window.DataContext = viewModel;

            desktop.MainWindow = window;
         }

        base.OnFrameworkInitializationCompleted();
    }

    private void InitializeChromoGraphThemes()
    {
        // Keyed by the control type, so it serves as the theme of every GroupView that sets none
        // of its own. The template lists the templated parent's Group through an ItemsControl.
        // Each Line becomes a LineView 10 units thick, and its background follows the
        // LineBackground of the enclosing GroupView.
        Resources[typeof(GroupView)] = new ControlTheme(typeof(GroupView))
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<GroupView>((view, scope) => new ItemsControl()
                {
                    [!ItemsControl.ItemsSourceProperty] = new
                    Avalonia.Data.Binding(nameof(GroupView.Group))
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
                    },
                    [ItemsControl.MarginProperty] = new Thickness(0,0,0,0),
                    [ItemsControl.ItemTemplateProperty] = new FuncDataTemplate<Line>((line, lineScope) => new LineView()
                    {
                        [!LineView.BackgroundProperty] = new Avalonia.Data.Binding(nameof(GroupView.LineBackground))
                        { 
                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { 
                              AncestorType = typeof(GroupView)
                            }
                        },
                        [LineView.ThicknessProperty] = 10d,
                        [!LineView.LineProperty] = new Avalonia.Data.Binding(string.Empty)
                    }),
                }))
            }
        };
        // Draws a line as absolutely placed segments: the ItemsControl is as tall as the
        // LineView's Thickness and uses a Canvas as its panel. Each segment's container sits at
        // top 0 and at the segment's Left, spans its Width and takes Thickness as its height. For
        // example, a segment with Left 30 and Width 20 in a line of Thickness 10 fills a 20 by 10
        // box starting at x 30.
        Resources[typeof(LineView)] = new ControlTheme(typeof(LineView))
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<LineView>((view, scope) => new ItemsControl(){ 
                    [!ItemsControl.ItemsSourceProperty] = new
                    Avalonia.Data.Binding(nameof(LineView.Line))
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent)
                    },
                    // Bind volitile fields
                    [!ItemsControl.HeightProperty] = new
                    Avalonia.Data.TemplateBinding(LineView.ThicknessProperty),
                    // Default:
                    [ItemsControl.MarginProperty] = new Thickness(1,1,1,1),
                    [ItemsControl.ItemTemplateProperty] = new FuncDataTemplate<Segment>((segment, segmentScope) => new Rectangle()),
                  [ItemsControl.ItemContainerThemeProperty] = new ControlTheme(){
                      TargetType = typeof(ContentPresenter),
                      Setters =
                      {
                          new Setter(ContentPresenter.HorizontalContentAlignmentProperty, Avalonia.Layout.HorizontalAlignment.Stretch),
                          new Setter(ContentPresenter.PaddingProperty, new Thickness(0, 0, 0, 0)),
                          new Setter(ContentPresenter.MarginProperty, new Thickness(0, 0, 0, 0)),
                          new Setter(Canvas.LeftProperty, new Avalonia.Data.Binding(nameof(Segment.Left))),
                          new Setter(Canvas.TopProperty, 0d),
                          new Setter(Rectangle.WidthProperty, new Avalonia.Data.Binding(nameof(Segment.Width))),
                          new Setter(Rectangle.HeightProperty, new Avalonia.Data.Binding(nameof(LineView.Thickness))
                          {
                              RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) {
                                  AncestorType = typeof(LineView)
                              }
                          })
                      }
                  },
                  [ItemsControl.ItemsPanelProperty] = new FuncTemplate<Panel>(() => new Canvas())
                }))
            }
        };
    }
}
