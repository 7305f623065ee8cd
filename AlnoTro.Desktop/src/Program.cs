using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.ReactiveUI;
using AlnoTro.Behaviors;
using AlnoTro.Logging;
using NLog;

namespace AlnoTro.Desktop;

internal sealed class Program
{
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // Avalonia.Controls elements in here - they won't set up correctly.
    [STAThread]
    public static void Main(string[] args)
    {
        // Initialize NLog
        InitializeLogging();

        // Platform-level crash capture: catches exceptions the Avalonia lifetime won't see.
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            var source = "UnhandledException";
            // ExceptionObject need not be an Exception, so its text is wrapped so that LogCrash
            // always gets one; "Unknown" covers a null object.
            var ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? "Unknown");
            LogCrash(source, ex);
        };
        TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            LogCrash("UnobservedTaskException", e.Exception);
            // Mark the exception observed only after it has been logged, so the runtime treats it
            // as handled.
            e.SetObserved();
        };

        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            LogCrash("MainException", ex);
            // Rethrow after logging so the original stack and exit behavior are kept.
            throw;
        }
        finally
        {
            // This runs on a normal exit and after a crash alike, so the shared browser is always
            // disposed.
            BrowserManager.Instance.Dispose();
        }
    }

    private static void InitializeLogging()
    {
        try
        {
            // NLog.config puts the log under the local application-data folder, which a first
            // start has to create before the first entry, or the path falls back to /AlnoTro/Logs.
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            Log.Info("Application starting - Logging initialized");
        }
        catch (Exception ex)
        {
            // A logging failure falls back to the console and does not stop startup.
            Console.WriteLine($"Failed to initialize logging: {ex.Message}");
        }
    }

    // Logs the crash both to NLog and to a direct file path.
    private static void LogCrash(string source, Exception ex)
    {
        try
        {
            var platform = Environment.OSVersion.Platform.ToString();
            var osVersion = Environment.OSVersion.VersionString;
            var appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "Unknown";

            // Build telemetry event with Fatal severity.
            var evt = new LogEventInfo(LogLevel.Fatal, Log.Name, $"Application crash: {source}")
            {
                Exception = ex,
            };
            // Context properties go in first, so the fixed keys set below overwrite any entry with
            // the same name.
            foreach (var kv in AppInsightsLogger.ContextProperties(
                         AppInsightsLogger.ServiceArea.App, source))
                evt.Properties[kv.Key] = kv.Value;
            var throwSite = AppInsightsLogger.ThrowSite(ex);
            if (throwSite is not null) evt.Properties["ThrowSite"] = throwSite;
            evt.Properties["AppChannel"] = AppInsightsLogger.AppChannel;
            evt.Properties["Source"] = source;
            evt.Properties["Platform"] = platform;
            evt.Properties["OSVersion"] = osVersion;
            evt.Properties["AppVersion"] = appVersion;
            evt.Properties["IsMac"] = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
            evt.Properties["IsLinux"] = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

            // The event is logged before the file is written, so a throw here skips the file
            // append, since both share one try.
            Log.Log(evt);

            var crashFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AlnoTro", "alnotro_crash.txt");
            // AppendAllText does not create folders, so the directory must exist first; this call
            // does nothing if it already does.
            Directory.CreateDirectory(Path.GetDirectoryName(crashFile)!);

            var crashText =
                $"=== {source} at {DateTime.UtcNow:O} ===\n" +
                $"Platform: {platform}\n" +
                $"OS: {osVersion}\n" +
                $"Version: {appVersion}\n" +
                $"{ex}\n\n";
            File.AppendAllText(crashFile, crashText);

            // Give NLog a beat to flush before the process dies.
            LogManager.Flush(TimeSpan.FromSeconds(10));

            // Brief pause on non-Windows platforms before the process exits.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Thread.Sleep(1000);
            }
        }
        catch
        {
            // Never let a logging failure mask the original crash.
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
                         .UsePlatformDetect()
                         .WithInterFont()
                         .LogToTrace()
                         .UseReactiveUI();
    }
}
