/*
 * Connects a named browser view in the layout to one shared browser instance when the host control
 * enters the visual tree, and hands out a browser service built on that instance through a
 * bindable property. The Browser property is found by element name, and the shared instance comes
 * from the manager under a fixed key. Failures are logged rather than thrown, so a broken browser
 * leaves the rest of the page running.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Xaml.Interactions.Custom;
using DotNetBrowser.AvaloniaUi;
using AlnoTro.Logging;
using System;
using System.Reactive.Disposables;
using AlnoTro.Services;

namespace AlnoTro.Behaviors;

public class BindBrowserBehavior : AttachedToVisualTreeBehavior<Control>
{
    public static readonly StyledProperty<BrowserView?> BrowserProperty =
        AvaloniaProperty.Register<BindBrowserBehavior, BrowserView?>(
            nameof(Browser));

    /// <summary>
    /// ResolveByName lets XAML point this at the target view by its element name instead of a
    /// binding path.
    /// </summary>
    [ResolveByName]
    public BrowserView? Browser
    {
        get => GetValue(BrowserProperty);
        set => SetValue(BrowserProperty, value);
    }
    
    public static readonly StyledProperty<string?> CurrentUrlProperty =
        AvaloniaProperty.Register<BindBrowserBehavior, string?>(
            nameof(CurrentUrl));

    public string? CurrentUrl
    {
        get => GetValue(CurrentUrlProperty);
        set => SetValue(CurrentUrlProperty, value);
    }

    public static readonly StyledProperty<IBrowserService?> BrowserServiceProperty =
        AvaloniaProperty.Register<BindBrowserBehavior, IBrowserService?>(
            nameof(BrowserService));

    public IBrowserService? BrowserService
    {
        get => GetValue(BrowserServiceProperty);
        set => SetValue(BrowserServiceProperty, value);
    }
    
    protected override void OnDetachedFromVisualTree()
    {
        base.OnDetachedFromVisualTree();
    }
    
    protected override IDisposable OnAttachedToVisualTreeOverride()
    {
        if (AssociatedObject is null)
        {
            return Disposable.Empty;
        }
        
        // Any exception from creating or wiring the browser is caught below, so attaching never
        // throws into the visual tree.
        try
        {
            // Get the shared browser instance from the centralized manager
            var sharedBrowser = BrowserManager.Instance.GetOrCreateBrowser("default");
            
            // Initialize the BrowserView with the shared browser instance
            if (sharedBrowser != null)
            {
                // The manager returns the same instance for the same key, so showing the page
                // again binds the view to the existing browser rather than making another.
                DotNetBrowser.Browser.BrowserViewExtensions.InitializeFrom(Browser, sharedBrowser);
                // The view model keeps its service while its page is away, so a gather goes on;
                // a page shown again takes that service back through the binding.
                BrowserService ??= new DotNetBrowserService(sharedBrowser);
            }
            else
            {
                AppInsightsLogger.LogError(
                    AppInsightsLogger.ServiceArea.UI,
                    "Failed to initialize browser in BindBrowserBehavior - browser is null",
                    "OnAttachedToVisualTree");
            }
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(
                ex,
                AppInsightsLogger.ServiceArea.UI,
                "Exception in BindBrowserBehavior.OnAttachedToVisualTreeOverride",
                "OnAttachedToVisualTree");
        }
        
        // Nothing is held that needs undoing, so the empty disposable is returned on every path.
        return Disposable.Empty;
    }
 }
