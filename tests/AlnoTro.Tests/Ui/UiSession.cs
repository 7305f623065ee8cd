using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Labs.Controls;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AlnoTro.ViewModels;
using AlnoTro.Views;

[assembly: AvaloniaTestApplication(typeof(AlnoTro.Tests.Ui.UiSession))]
// The UI tests share the program's one main window and view models, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
// ...and in one Application: a fresh one per test would restyle the shared window, whose page is still in the old template.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
// The shell test sees the program from its start, so it runs before the others move it on.
[assembly: Xunit.TestCollectionOrderer("AlnoTro.Tests.Ui.ShellFirst", "AlnoTro.Tests")]

namespace AlnoTro.Tests.Ui;

/// <summary>
/// The program's own App on Avalonia's headless platform. Settings, database and logs go to a
/// temp folder, never to the user's profile.
/// </summary>
public static class UiSession
{
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "alnotro-ui-" + Guid.NewGuid().ToString("N"));

    public static AppBuilder BuildAvaloniaApp()
    {
        Directory.CreateDirectory(DataDir);
        AppSettings.SettingsFile = Path.Combine(DataDir, "settings.json");
        return AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .UseReactiveUI()
            .AfterSetup(_ => UseDesktopLifetime());
    }

    public static readonly ClassicDesktopStyleApplicationLifetime Lifetime = new();

    /// <summary>
    /// The program runs in a desktop lifetime (its main window owns the message boxes and the
    /// notifications); the headless session has none and allows none to be set once it is up,
    /// so the test sets it past that guard.
    /// </summary>
    private static void UseDesktopLifetime()
    {
        typeof(Application).GetField("_applicationLifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .SetValue(Application.Current, Lifetime);
    }

    /// <summary>The main window the program built at start, shown.</summary>
    /// <param name="dbName">The test's own database, so tests don't see each other's rows.</param>
    public static Window OpenMainWindow(string dbName = "AlnoTro.db")
    {
        AppSettings.Instance.DBFolder = DataDir;
        AppSettings.Instance.DBName = dbName;
        // The headless session doesn't run App's start-up; the window is made as App makes it.
        var window = Lifetime.MainWindow ??= new MainWindow { DataContext = MainViewModel.Instance };
        window.Width = 1400;
        window.Height = 2000;
        window.Show();
        Pump();
        return window;
    }

    public static INavigationRouter Router => MainViewModel.Instance.NavigationRouter;

    /// <summary>Runs the UI thread's queued work, and waits a little for background work that posts back to it.</summary>
    public static void Pump(int milliseconds = 0)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        do
        {
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        } while (DateTime.UtcNow < until);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Pumps until the condition holds or the time runs out.</summary>
    public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition() && DateTime.UtcNow < until) Pump(20);
        return condition();
    }

    /// <summary>Signs in with the program's demo login where its login page shows; Home then opens the database.</summary>
    public static void SignInDemo(Window window)
    {
        if (Router.CurrentPage is not OptionPage login) return;
        Find<TextBox>(login, "UserName").Text = "demo";
        Find<TextBox>(login, "Password").Text = "demo";
        Click(window, Find<Button>(login, "btnLogin"));
        Xunit.Assert.True(WaitFor(() => Router.CurrentPage is HomePage));
    }

    public static T Find<T>(Control root, string name = null) where T : Control
        => root.GetVisualDescendants().OfType<T>().First(c => name == null || c.Name == name);

    /// <summary>A click as a user makes it: pointer down and up on the middle of the control.</summary>
    public static void Click(Window window, Control control)
    {
        window.UpdateLayout();
        var centre = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window).Value;
        window.MouseMove(centre);
        window.MouseDown(centre, Avalonia.Input.MouseButton.Left);
        window.MouseUp(centre, Avalonia.Input.MouseButton.Left);
        Pump();
    }
}

public class ShellFirst : Xunit.ITestCollectionOrderer
{
    public IEnumerable<Xunit.Abstractions.ITestCollection> OrderTestCollections(IEnumerable<Xunit.Abstractions.ITestCollection> collections)
        => collections.OrderBy(c => c.DisplayName.Contains(nameof(ShellTests)) ? 0 : 1);
}
