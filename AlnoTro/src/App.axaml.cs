/*
 * Sets up the Avalonia application. Once the framework is ready, it loads settings, turns
 * telemetry on or off from the saved diagnostics preference, sends unhandled ReactiveUI pipeline
 * errors to the logger, clears the browser cache, and then builds a desktop window or a single
 * view bound to the shared MainViewModel. Settings are loaded before AppSettings.Instance is read.
 * On desktop, the browser prerequisite check runs when the window opens, so it does not hold up
 * window creation.
 */
global using Avalonia.Controls;
global using Avalonia.Input;
global using Avalonia.Interactivity;
global using AlnoTro.Models;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Data.Core.Plugins;
using System.Linq;
using System.Reactive;
using AlnoTro.Behaviors;
using AlnoTro.Logging;
using System;
using AlnoTro.Views;

namespace AlnoTro;

public partial class App: Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        AppSettings.Load();
        AppInsightsLogger.SetEnabled(AppSettings.Instance.SendDiagnostics);
        InstallReactiveCommandErrorHandler();
        BrowserManager.ClearCache();
        
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Runs before the window is built, so the bindings it creates skip DataAnnotations
            // validation.
            DisableAvaloniaDataAnnotationValidation();
            desktop.MainWindow = new MainWindow()
            {
                DataContext = ViewModels.MainViewModel.Instance,
            };

            desktop.MainWindow.Opened += async (s, e) =>
            {
                await BrowserManager.CheckBrowserPrerequisitesAsync();
            };
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
        {
            singleViewPlatform.MainView = new MainView()
            {
                DataContext = ViewModels.MainViewModel.Instance,
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void DisableAvaloniaDataAnnotationValidation()
    {
        // ToArray takes a snapshot, because removing items from the live validator collection
        // while enumerating it would invalidate the enumerator.
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        foreach (var plugin in dataValidationPluginsToRemove)
        {
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }

    /// <summary>
    /// Catch command-pipeline / unhandled exceptions and surface them as telemetry
    /// rather than letting the app terminate silently.
    /// </summary>
    private static void InstallReactiveCommandErrorHandler()
    {
        // Each exception pushed to the handler is logged as an error. If the handler sequence
        // itself faults, that is logged under a separate message. Completion is ignored.
        ReactiveUI.RxApp.DefaultExceptionHandler = Observer.Create<Exception>(
            ex => AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Infrastructure,
                "Unhandled error in a ReactiveCommand or observable pipeline", "RxApp.DefaultExceptionHandler"),
            ex => AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Infrastructure,
                "ReactiveUI error handler itself faulted", "RxApp.DefaultExceptionHandler"),
            () => { });
    }
}
