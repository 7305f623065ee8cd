using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoTro.Utilities;
public static class EnvironmentHelpers
{
    /// <summary>
    /// Executes a terminal command asynchronously through "sh -c". If waitForExit is true
    /// the call does not return until the command exits. If your command starts a blocking
    /// program you may want to set waitForExit to false to have your code continue to execute.
    /// </summary>
    /// <param name="cmd"></param>
    /// <param name="waitForExit"></param>
    public static async Task ShellExecAsync(string cmd, bool waitForExit = true)
    {
        await ShellExecAndGetResultAsync(cmd, waitForExit).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for the command to exit and returns its standard output.
    /// </summary>
    public static async Task<string> ShellExecAndGetResultAsync(string cmd)
    {
        return await ShellExecAndGetResultAsync(cmd, waitForExit: true, readResult: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Only double quotes are escaped, because the whole command becomes one double-quoted argument
    /// to sh -c. For example, echo "hi" becomes sh -c "echo \"hi\"".
    /// </summary>
    private static async Task<string> ShellExecAndGetResultAsync(string cmd, bool waitForExit = true, bool readResult = false)
    {
        var escapedArgs = cmd.Replace("\"", "\\\"");

        var startInfo = new ProcessStartInfo
        {
            FileName = "/usr/bin/env",
            Arguments = "sh -c \"" + escapedArgs + "\"",
            RedirectStandardOutput = true,
            RedirectStandardError  = readResult,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // Output can only be read after waiting, so readResult overrides waitForExit.
        if (readResult)
        {
            waitForExit = true;
        }

        var output = "";
        if (waitForExit)
        {
            using var process = new Process { StartInfo = startInfo };
            process.Start();
            if (readResult)
            {
                output = process.StandardOutput.ReadToEnd();
            }

            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            // A non-zero exit code is only written to the console; no exception is thrown.
            if (process.ExitCode != 0)
            {
                Console.WriteLine($"{nameof(ShellExecAsync)} command: {cmd} exited with exit code: {process.ExitCode}, instead of 0.");
            }

            return output;
        }

        // The process handle is disposed at once while the command keeps running. The result is an
        // empty string.
        using (Process.Start(startInfo))
        {
        }
        return output;
    }
}
