using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace AlnoTro.Utilities;
public static class IoHelpers
{
    /// <summary>
    /// Create the given directory if it doesn't exist already.
    /// If the directory needs to be created and it fails the exception hits
    /// the caller.
    /// </summary>
    /// <param name="dir">should be a fully-qualified directory path</param>
    public static void EnsureDirectoryExists(string dir)
    {
        // Null, empty or whitespace paths are ignored rather than created.
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }
    }

    public static void OpenFolderInFileExplorer(string dirPath)
    {
        // When running under wsl2 we cannot open the correct file explorer
        if (Directory.Exists(dirPath) && !RuntimeInformation.OSDescription.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains("WSL2"))
        {
            // The path is quoted so folders with spaces stay one argument. Missing folders do
            // nothing.
            var processStartInfo = new ProcessStartInfo
            {
                FileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? "explorer.exe"
                    : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                        ? "open"
                        : "xdg-open",
                Arguments = $"\"{dirPath}\"",
                CreateNoWindow = true,

            };
            using var process = Process.Start(processStartInfo);
        }
    }

    public static async Task OpenBrowserAsync(string url)
    {
        if (null == url) throw new ArgumentNullException(nameof(url));
        // On Linux and macOS the URL is passed through ArgumentList, so xdg-open or open receives
        // it as a single argument without shell parsing.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            var linuxStartInfo = new ProcessStartInfo
            {
                FileName = "xdg-open",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            linuxStartInfo.ArgumentList.Add(url);
            using var linuxProcess = Process.Start(linuxStartInfo);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var macStartInfo = new ProcessStartInfo
            {
                FileName = "open",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            macStartInfo.ArgumentList.Add(url);
            using var macProcess = Process.Start(macStartInfo);
        }
        else
        {
            // On other platforms the URL itself is started. On Windows UseShellExecute lets the
            // shell hand it to the default handler.
            var processStartInfo = new ProcessStartInfo
            {
                FileName = url,
                CreateNoWindow = true,
                UseShellExecute = RuntimeInformation.IsOSPlatform(OSPlatform.Windows),
            };
            using var process = Process.Start(processStartInfo);
        }

        // Completes once the process is launched and never waits for the browser.
        await Task.CompletedTask.ConfigureAwait(false);
    }
}
