/*
 * Prepares the application's persisted settings the first time the main view is built and exposes
 * an attached scroll-mode property for controls. The constructor fills an empty database folder
 * and name with defaults, records the current OS and entry-assembly version, and moves legacy
 * per-site username/password pairs into the credential list. Both steps work on the shared
 * AppSettings singleton, so later readers see the values set here.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reactive.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using AlnoTro.Models;
using AlnoTro.Utilities;
using AlnoTro.ViewModels;
using ReactiveUI;

namespace AlnoTro.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Attached property owned by MainView but settable on any Control; when nothing sets it, reads
    /// return ScrollBarVisibility.Auto.
    /// </summary>
    public static readonly AttachedProperty<ScrollBarVisibility> VerticalScrollModeProperty =
        AvaloniaProperty.RegisterAttached<MainView, Control, ScrollBarVisibility>(
            "VerticalScrollMode", ScrollBarVisibility.Auto);

    public MainView()
    {
        InitializeComponent();
        // An empty folder means no folder was ever stored, so a default under the user's local
        // application data is used, e.g. "<LocalApplicationData>/AlnoTro".
        if (AppSettings.Instance.DBFolder.Length == 0)
        {
            AppSettings.Instance.DBFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoTro");
            // Only the default folder is created here; a folder already present in settings is
            // used as it is.
            IoHelpers.EnsureDirectoryExists(AppSettings.Instance.DBFolder);
        }

        if (AppSettings.Instance.DBName.Length == 0)
        {
            AppSettings.Instance.DBName = "AlnoTro.db";
        }

        // These two are overwritten on every construction, so they reflect the running environment
        // and build, not earlier stored values.
        AppSettings.Instance.OS = Environment.OSVersion.ToString();
        AppSettings.Instance.Version = Assembly.GetEntryAssembly().GetName().Version.ToString();

        try
        {
            // if someone has any legacy settings, convert them to new credentials
            if (AppSettings.Instance.Credentials.Count == 0)
            {
                // Each legacy username that is not null or empty adds one credential with its
                // matching password; with only two set, two entries are added. Because this runs
                // only while the list is empty, later launches add no duplicates.
                if (!string.IsNullOrEmpty(AppSettings.Instance.AUsername))
                    AppSettings.Instance.Credentials.Add(new Models.DNA_Credential
                    {
                        Company = "Ancestry", Username = AppSettings.Instance.AUsername,
                        Password = AppSettings.Instance.APassword
                    });
                if (!string.IsNullOrEmpty(AppSettings.Instance.MUsername))
                    AppSettings.Instance.Credentials.Add(new Models.DNA_Credential
                    {
                        Company = "My Heritage", Username = AppSettings.Instance.MUsername,
                        Password = AppSettings.Instance.MPassword
                    });
                if (!string.IsNullOrEmpty(AppSettings.Instance.GUsername))
                    AppSettings.Instance.Credentials.Add(new Models.DNA_Credential
                    {
                        Company = "Gedmatch", Username = AppSettings.Instance.GUsername,
                        Password = AppSettings.Instance.GPassword
                    });
                if (!string.IsNullOrEmpty(AppSettings.Instance.TUsername))
                    AppSettings.Instance.Credentials.Add(new Models.DNA_Credential
                    {
                        Company = "23andMe", Username = AppSettings.Instance.TUsername,
                        Password = AppSettings.Instance.TPassword
                    });
                if (!string.IsNullOrEmpty(AppSettings.Instance.FUsername))
                    AppSettings.Instance.Credentials.Add(new Models.DNA_Credential
                    {
                        Company = "FTDNA", Username = AppSettings.Instance.FUsername,
                        Password = AppSettings.Instance.FPassword
                    });
            }
        }
        catch
        {
        }
    }


    private void LoadSettings()
    {
    }

    private void SaveSettings()
    {
    }

    /// <summary>
    /// Static setter paired with the getter below, following the Set/Get naming pattern for
    /// attached properties.
    /// </summary>
    public static void SetVerticalScrollMode(Control obj, ScrollBarVisibility value)
    {
        obj.SetValue(VerticalScrollModeProperty, value);
    }

    public static ScrollBarVisibility GetVerticalScrollMode(Control obj)
    {
        return obj.GetValue(VerticalScrollModeProperty);
    }
}
