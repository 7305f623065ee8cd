using AlnoTro.Logging;
using DotNetBrowser.Browser;
using DotNetBrowser.Engine;
using DotNetBrowser.Profile;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace AlnoTro.Behaviors;

/// <summary>
/// Owns the one browser engine of the app and a pool of browsers made in it, shared by key: a page
/// that asks for the same key gets the same browser, with its page and session. All the browsers
/// live in the "AlnoTro" profile, whose network events the gather pages and DotNetBrowserService
/// subscribe to, so every browser's traffic reaches them. The engine starts on first use with the
/// rendering mode chosen in settings (low-power: software rendering; a change needs a restart).
/// </summary>
public sealed class BrowserManager : IDisposable
{
    private const string ProfileName = "AlnoTro";

    /// <summary>The engine's data (profiles, cookies, cache), beside the app's default database folder.</summary>
    private static readonly string DataDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlnoTro", "Browser");

    /// <summary>Names of the folders where the engine keeps its caches, in the data directory and its profiles' folders.</summary>
    private static readonly string[] CacheFolderNames = { "Cache", "Code Cache", "GPUCache" };

    public static BrowserManager Instance { get; } = new BrowserManager();

    private readonly object _lock = new();
    private readonly Dictionary<string, IBrowser> _browsers = new(StringComparer.Ordinal);
    private IEngine? _engine;
    private bool _disposed;

    private BrowserManager()
    {
    }

    /// <summary>Returns the browser kept under <paramref name="browserId"/>, making it (and the engine) on first use.</summary>
    public IBrowser GetOrCreateBrowser(string browserId)
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_browsers.TryGetValue(browserId, out var browser))
                return browser;

            var engine = StartEngine();
            var profile = engine.Profiles.FirstOrDefault(p => p.Name == ProfileName)
                          ?? engine.Profiles.Create(ProfileName, ProfileType.Default);
            browser = profile.CreateBrowser();
            _browsers[browserId] = browser;
            return browser;
        }
    }

    private IEngine StartEngine()
    {
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _engine ??= EngineFactory.Create(new EngineOptions.Builder
            {
                RenderingMode = AppSettings.Instance.LowPowerBrowser ? RenderingMode.OffScreen : RenderingMode.HardwareAccelerated,
                UserDataDirectory = DataDirectory
            }.Build());
        }
    }

    /// <summary>
    /// Deletes the engine's cached responses from disk, so sites send fresh responses: a response
    /// served from the cache may not raise the byte events the gather pages capture. Runs at start-up,
    /// before the engine is started; a folder that can't be deleted is logged and left.
    /// </summary>
    public static void ClearCache()
    {
        try
        {
            if (!Directory.Exists(DataDirectory))
                return;
            var cacheFolders = Directory.EnumerateDirectories(DataDirectory, "*", SearchOption.AllDirectories)
                .Where(d => CacheFolderNames.Contains(Path.GetFileName(d)))
                .ToList();
            foreach (var folder in cacheFolders)
            {
                try
                {
                    if (Directory.Exists(folder))
                        Directory.Delete(folder, true);
                }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser,
                        $"Browser cache folder {folder} not cleared: {ex.Message}", nameof(ClearCache));
                }
            }
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser,
                $"Browser cache not cleared: {ex.Message}", nameof(ClearCache));
        }
    }

    /// <summary>
    /// Checks that the browser engine can start on this computer, starting it off the UI thread so
    /// the first gather page opens without the wait. When it can't, the user is told that the pages
    /// which sign in through the built-in browser won't work; nothing is thrown.
    /// </summary>
    public static async Task CheckBrowserPrerequisitesAsync()
    {
        try
        {
            await Task.Run(() => Instance.StartEngine());
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Browser,
                "The built-in browser could not be started", nameof(CheckBrowserPrerequisitesAsync));
            try
            {
                await MessageBoxManager.GetMessageBoxStandard("Built-in browser",
                    "The built-in browser could not be started on this computer, so the gather pages that sign in through it " +
                    "(Ancestry, 23andMe, GEDmatch, LivingDNA, Genomelink, MyHeritage, FTDNA browser) will not work.\n\n" + ex.Message,
                    ButtonEnum.Ok, Icon.Warning).ShowAsync();
            }
            catch (Exception boxEx)
            {
                AppInsightsLogger.LogError(boxEx, AppInsightsLogger.ServiceArea.Browser,
                    "Browser start-up message not shown", nameof(CheckBrowserPrerequisitesAsync));
            }
        }
    }

    /// <summary>Closes every pooled browser and the engine; later requests for a browser fail.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
                return;
            _disposed = true;
            foreach (var browser in _browsers.Values)
            {
                try
                {
                    browser.Dispose();
                }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Browser,
                        $"Browser not closed cleanly: {ex.Message}", nameof(Dispose));
                }
            }
            _browsers.Clear();
            _engine?.Dispose();
            _engine = null;
        }
    }
}
