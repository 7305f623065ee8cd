using Avalonia;
using Avalonia.ReactiveUI;
using AlnoTro.Behaviors;
using NLog;
using System;
using System.IO;
using System.Threading.Tasks;

namespace AlnoTro.Desktop;

sealed class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
		// Logging starts before the handlers are attached so that startup failures reach the log.
		InitializeLogging();

		// CRITICAL: Log any unhandled exceptions during startup
		AppDomain.CurrentDomain.UnhandledException += (s, e) =>
		{
			// ExceptionObject may be a non-Exception object or null, so it is wrapped to give
			// LogCrash a real Exception with its text.
			var ex = e.ExceptionObject as Exception ?? new Exception(e.ExceptionObject?.ToString() ?? "Unknown");
			LogCrash("UnhandledException", ex);
		};

		TaskScheduler.UnobservedTaskException += (s, e) =>
		{
			LogCrash("UnobservedTaskException", e.Exception);
			// Marking the exception observed stops the runtime from escalating it; the failure is
			// logged and the app keeps running.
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
			// Rethrowing after logging keeps the original failure and its stack trace; the finally
			// block still releases browser resources first.
			throw;
		}
		finally
		{
			// CRITICAL: Always cleanup browser resources on app exit
			BrowserManager.Instance.Dispose();
		}
	}

	static void InitializeLogging()
	{
		try
		{
			Log.Info("Application starting - Logging initialized");
		}
		catch (Exception ex)
		{
			// Fall back to console if file logging fails
			Console.WriteLine($"Failed to initialize logging: {ex.Message}");
		}
	}

	/// <summary>
	/// Every step sits in one try with an empty catch, so a failure while logging never throws out
	/// of the crash handler.
	/// </summary>
	private static void LogCrash(string source, Exception ex)
	{
		try
		{
			// Get platform info
			var platform = Environment.OSVersion.Platform;
			var os = Environment.OSVersion.VersionString;
			var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "Unknown";

			// Log via NLog if initialized
			var logEvent = new LogEventInfo(LogLevel.Fatal, Log.Name, $"Application crash: {source}")
			{
				Exception = ex
			};
			// These properties go on the log event only; the crash file repeats platform, OS and
			// version as plain text.
			logEvent.Properties["Source"] = source;
			logEvent.Properties["Platform"] = platform.ToString();
			logEvent.Properties["OSVersion"] = os;
			logEvent.Properties["AppVersion"] = version;
			logEvent.Properties["IsMac"] = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX);
			logEvent.Properties["IsLinux"] = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux);
			Log.Log(logEvent);

			// Also write to standalone crash file (always)
			var crashDir = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"AlnoTro");
			// CreateDirectory does nothing if the folder exists, so this holds on every crash.
			Directory.CreateDirectory(crashDir);

			var crashFile = Path.Combine(crashDir, "alnotro_crash.txt");
			var crashText = $"=== {source} at {DateTime.UtcNow:O} ===\n" +
		                          $"Platform: {platform}\n" +
		                          $"OS: {os}\n" +
		                          $"Version: {version}\n" +
		                          $"{ex}\n\n";

			// The crash file is appended to, never overwritten, so earlier crashes stay in it;
			// each entry carries a UTC timestamp in round-trip format.
			File.AppendAllText(crashFile, crashText);
			
			// Force NLog to flush all buffered log entries to disk
			LogManager.Flush(TimeSpan.FromSeconds(10));
			
			// On non-Windows platforms, give the file system a moment to complete the write
			if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
			{
				System.Threading.Thread.Sleep(1000); // 1 second delay to ensure file is written
			}
		}
		catch
		{
			// Last resort - if even this fails, we've done our best
		}
	}

	// Avalonia configuration, don't remove; also used by visual designer.
	public static AppBuilder BuildAvaloniaApp()
	    => AppBuilder.Configure<App>()
	        .UsePlatformDetect()
	        .WithInterFont() 
			.LogToTrace()
            .UseReactiveUI();

	static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();
}
