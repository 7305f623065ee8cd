/*
 * Loads the application's XAML markup, then picks the root UI once the framework has finished
 * starting up, based on which lifetime the platform supplied. A desktop lifetime gets a
 * MainWindow, after the data-annotations validation plugins have been removed from Avalonia's
 * global binding validator list. A single-view lifetime gets a MainView and keeps that list as it
 * is. The base call comes last, after the root view has been assigned.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using System.Linq;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using AlnoTro.Views;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System.Collections.Generic;
using System.Text.Json;
using Zafiro.Avalonia;
using Zafiro.Avalonia.Dialogs;
using Zafiro.Avalonia.Dialogs.Avalonia;
using Zafiro.UI.Commands;
using CSharpFunctionalExtensions;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace AlnoTro
{
    public partial class App : Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Runs before the window is built, so the window's bindings are created against
                // the pruned validator list.
                DisableAvaloniaDataAnnotationValidation();
                desktop.MainWindow = new MainWindow();
            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
            {
                singleViewPlatform.MainView = new MainView();
            }

            base.OnFrameworkInitializationCompleted();
        }

        /// <summary>
        /// Marked unsupported on the browser platform; it is only reached from the desktop branch.
        /// </summary>
        [UnsupportedOSPlatform("Browser")]
        private void DisableAvaloniaDataAnnotationValidation()
        {
            // ToArray takes a snapshot first, because removing items from DataValidators while
            // enumerating it directly would invalidate the enumeration.
            var dataValidationPluginsToRemove =
                BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

            foreach (var plugin in dataValidationPluginsToRemove)
            {
                BindingPlugins.DataValidators.Remove(plugin);
            }
        }
    }
}
