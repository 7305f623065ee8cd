/*
 * Starts the Avalonia application and builds two control templates in code. After XAML loading,
 * startup captures the UI scheduler, builds and stores the service provider, prepares the database
 * schema, loads saved window sizes, sets an en-US culture on non-Windows platforms, and creates
 * the main window with its view model. The provider must be stored in Global before any service is
 * resolved from it. The headered-content builder creates a bold label above a content presenter,
 * and the ancestor tree theme points its template at a builder method.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Styling;
using AlnoTro.Domain.Architecture;
using AlnoTro.Domain.Start;
using AlnoTro.Domain.Start.Gedcom;
using AlnoTro.Domain.Start.Gedcom.Files;
using AlnoTro.TemplatedControls.AncestorTree;

namespace AlnoTro;

public partial class App : Application
{
    /// <summary>
    /// Stays null until OnFrameworkInitializationCompleted assigns it, so reading it earlier gives
    /// null.
    /// </summary>
    public static TaskScheduler UiScheduler = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Captured here because this callback runs on the UI thread, so work scheduled on
        // UiScheduler later runs on that thread.
        UiScheduler = TaskScheduler.FromCurrentSynchronizationContext();

        var serviceCollection = RegisterServices();
        // Stored before the DaoFactory lookup on the next line, which resolves services after this
        // point.
        Global.SystemServices = serviceCollection.BuildServiceProvider();
        var daoFactory = Global.GetService<DaoFactory>();
        // Creation runs before migration, so migration always sees an existing schema.
        daoFactory.CreateSchemaIfRequired();
        daoFactory.MigrateSchemaIfRequired();
        WindowSize.LoadSizesFromDisk();

        // Changes only the culture of the thread running startup.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) ConfigureCulture();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow
            {
                AppViewModel = new AppViewModel()
            };
            // Startup fails with an exception if the new view model has no active view.
            if (desktop.MainWindow.AppViewModel.ActiveView is null)
                throw new ApplicationException("Couldn't initialise application, App#1");
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void ConfigureCulture()
    {
        // Passing false ignores the user's regional overrides, so en-US formats stay fixed.
        var cultureDate = new System.Globalization.CultureInfo("en-US", false);
        System.Threading.Thread.CurrentThread.CurrentCulture = cultureDate;
        System.Threading.Thread.CurrentThread.CurrentUICulture = cultureDate;
    }

    /// <summary>
    ///     Get a list of service collections with all the injected services.
    ///     src: https://stackoverflow.com/a/68077950/3523496
    /// </summary>
    /// <returns>The collection of services.</returns>
    private ServiceCollection RegisterServices()
    {
        // These constructors run before the collection is created and filled.
        InitializeViewModels();

        var serviceCollection = new ServiceCollection();

        serviceCollection.AddViewModels();
        serviceCollection.AddServices();

        return serviceCollection;
    }

    private void InitializeViewModels()
    {
        // Make sure that all classes are instantianted :
        _ = new DomainFacade();
        // The instances are discarded, so these lines matter only for what the constructors do.
        _ = new FileManager();
    }

    /// <summary>
    ///     Builds the template of a headered content control: a bold header label above the content.
    /// </summary>
    private static object BuildHeaderedContentTemplate(IServiceProvider serviceProvider)
    {
        // Shared by the header's element-name binding and the content presenter registration, and
        // returned with the template root.
        var nameScope = new NameScope();

        var border = new Border();
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));

        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        border.Child = grid;

        var header = new Label();
        grid.Children.Add(header);
        // Template priority sits below local values, so a value set directly on the label takes
        // precedence.
        header.SetValue(TemplatedControl.PaddingProperty, new Thickness(0), BindingPriority.Template);
        header.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
        header.SetValue(TextElement.FontWeightProperty, FontWeight.Bold, BindingPriority.Template);
        header.SetValue(DockPanel.DockProperty, Dock.Left, BindingPriority.Template);
        // Targets the content presenter by name through the weakly held scope, so the name
        // resolves only after registration further down.
        header.Bind(Label.TargetProperty, new Binding
        {
            ElementName = "ContentPresenter",
            NameScope = new WeakReference<INameScope?>(nameScope)
        });
        header.Bind(ContentControl.ContentProperty, new TemplateBinding(HeaderedContentControl.HeaderProperty));
        header.Bind(ContentControl.ContentTemplateProperty, new TemplateBinding(HeaderedContentControl.HeaderTemplateProperty));

        var contentPresenter = new ContentPresenter();
        grid.Children.Add(contentPresenter);
        // Row 1 is the star row, so the content fills the space left under the Auto-sized header
        // row.
        contentPresenter.SetValue(Grid.RowProperty, 1, BindingPriority.Template);
        contentPresenter.SetValue(Layoutable.MarginProperty, new Thickness(0, 4, 0, 0), BindingPriority.Template);
        contentPresenter.Name = "ContentPresenter";
        // Without this registration, the label's Target binding finds no element.
        nameScope.Register("ContentPresenter", contentPresenter);
        contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));

        return new TemplateResult<Control>(border, nameScope);
    }

    /// <summary>
    ///     Builds the control theme of the ancestor tree view.
    /// </summary>
    private static ControlTheme BuildAncestorTreeViewTheme()
    {
        var theme = new ControlTheme { TargetType = typeof(AncestorTreeView) };

        // The delegate builds the visual tree when the template is applied to a control.
        var template = new ControlTemplate
        {
            TargetType = typeof(AncestorTreeView),
            Content = new Func<IServiceProvider, object>(BuildAncestorTreeViewTemplate)
        };

        // Setting TemplateProperty in the theme gives every styled AncestorTreeView this template
        // unless it sets another one.
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, template));
        return theme;
    }
}
