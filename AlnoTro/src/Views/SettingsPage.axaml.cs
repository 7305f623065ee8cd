/*
 * Code-behind for the settings page that handles two button actions: preparing today's log file
 * for a support email, and rebuilding the kit summary cache. The log action finds today's file
 * under the local application data folder, copies it to the Desktop, builds an escaped mailto URI
 * and opens it through IoHelpers, then shows a message box. If no email client can be opened, that
 * message box tells the user to send the file by hand. The rebuild action disables its button,
 * asks for confirmation, runs the rebuild on the shared database and restores the button
 * afterwards. Both actions record telemetry through AppInsightsLogger and show any exception's
 * message to the user.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using AlnoTro.Utilities;
using AlnoTro.Logging;
using AlnoTro.Services;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace AlnoTro.Views;

public partial class SettingsPage : UserControl
{
    public SettingsPage()
    {
        // Loads the XAML, which creates named controls such as RebuildKitSummaryButton; they are
        // null until this has run.
        InitializeComponent();
    }

    /// <summary>
    /// Being async void, this handler has no caller that could observe an exception, so the outer
    /// try/catch catches everything and reports it.
    /// </summary>
    private async void OnSendLogsToSupport(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Get today's log file
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string logDir = Path.Combine(appDataPath, "AlnoTro", "Logs");
            // Only the file named for today's local date is looked for; logs from earlier days are
            // never collected.
            string logFile = Path.Combine(logDir, $"app-{DateTime.Now:yyyy-MM-dd}.log");

            // When today's file is absent, the user is told where it was expected and the method
            // returns without copying anything or logging telemetry.
            if (!File.Exists(logFile))
            {
                var msgBox = MessageBoxManager.GetMessageBoxStandard(
                    "No Log File Found",
                    $"No log file found for today at:\n{logFile}\n\nThe log file may not have been created yet.",
                    ButtonEnum.Ok,
                    MsBox.Avalonia.Enums.Icon.Success);

                await msgBox.ShowAsync();
                return;
            }

            // Copy log file to Desktop
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // The Desktop name carries only the date, so overwrite: true below replaces an earlier
            // copy made the same day instead of throwing.
            string destFileName = $"AlnoTro-Log-{DateTime.Now:yyyy-MM-dd}.log";
            string destPath = Path.Combine(desktopPath, destFileName);

            // A failed copy, for example a locked or missing destination, throws into the outer
            // catch and ends in the error dialog.
            File.Copy(logFile, destPath, overwrite: true);

            // Prepare email subject and body
            string subject = Uri.EscapeDataString("AlnoTro Support - Log File");

            var version = Assembly.GetEntryAssembly()?.GetName().Version;
            string bodyText = $"Username: {AppSettings.Instance.DGUser ?? "Not logged in"}\n" +
                            $"Version: {version?.ToString(3) ?? "Unknown"}\n" +
                            $"OS: {RuntimeInformation.OSDescription}\n\n" +
                            $"Problem: [describe your issue]\n\n" +
                            $"Log file attached: {destFileName}";

            // Subject and body are escaped separately so that spaces and newlines survive in the
            // mailto query while the literal ? & = separators stay intact.
            string body = Uri.EscapeDataString(bodyText);
            string emailCommand = $"mailto:support@helpdesk.example?subject={subject}&body={body}";

            // Open email client; fall back to telling the user when none can be opened.
            bool mailOpened = true;
            // Only Win32Exception is read as "no mail handler"; any other failure reaches the
            // outer catch.
            try
            {
                await IoHelpers.OpenBrowserAsync(emailCommand);
            }
            catch (Win32Exception)
            {
                mailOpened = false;
            }

            // Both messages give the Desktop file name; they differ only in whether the user
            // should expect an email window.
            if (mailOpened)
            {
                var successMsg = MessageBoxManager.GetMessageBoxStandard(
                    "Log File Prepared",
                    $"The log file has been copied to your Desktop as:\n{destFileName}\n\n" +
                    $"Your email client should open now. Please attach the log file from your Desktop before sending.",
                    ButtonEnum.Ok,
                    MsBox.Avalonia.Enums.Icon.Plus);

                await successMsg.ShowAsync();
            }
            else
            {
                var fallbackMsg = MessageBoxManager.GetMessageBoxStandard(
                    "Log File Prepared",
                    $"The log file has been copied to your Desktop as:\n{destFileName}\n\n" +
                    $"No email client is set up on this computer. Please send the file as an " +
                    $"attachment to:\nsupport@helpdesk.example",
                    ButtonEnum.Ok,
                    MsBox.Avalonia.Enums.Icon.Plus);

                await fallbackMsg.ShowAsync();
            }

            // Runs only after the user closes the dialog, and never on the no-log-file path.
            AppInsightsLogger.LogInfo(
                AppInsightsLogger.ServiceArea.UI,
                "User initiated send logs to support",
                "SendLogsToSupport");
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(
                ex,
                AppInsightsLogger.ServiceArea.UI,
                "Failed to send logs to support",
                "SendLogsToSupport");

            var errorMsg = MessageBoxManager.GetMessageBoxStandard(
                "Error",
                $"Failed to prepare log file:\n{ex.Message}",
                ButtonEnum.Ok,
                MsBox.Avalonia.Enums.Icon.Error);

            await errorMsg.ShowAsync();
        }
    }

    private async void OnRebuildKitSummary(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Disable button and show "Rebuilding..." state
            RebuildKitSummaryButton.IsEnabled = false;
            // The button is disabled before the confirmation dialog, so further clicks cannot
            // start a second rebuild while the dialog or the rebuild is running.
            RebuildKitSummaryButton.Content = "Rebuilding...";

            // Show confirmation dialog since this might take a while
            var box = MessageBoxManager.GetMessageBoxStandard(
                "Rebuild Kit Summary",
                "This will rebuild the kit list cache from your database.\n\n" +
                "This may take a few moments depending on the size of your database.\n\n" +
                "Do you want to continue?",
                ButtonEnum.YesNo,
                MsBox.Avalonia.Enums.Icon.Setting);

            var result = await box.ShowAsync();

            // Any result other than Yes, including closing the dialog, skips the rebuild and goes
            // straight to restoring the button.
            if (result == MsBox.Avalonia.Enums.ButtonResult.Yes)
            {
                var db = await Database.Get();

                // Execute rebuild
                await db.RebuildAllKitSummaries();

                AppInsightsLogger.LogInfo(
                    AppInsightsLogger.ServiceArea.UI,
                    "User manually rebuilt kit summary rollup table",
                    "ManualRebuildKitSummaries");

                var successMsg = MessageBoxManager.GetMessageBoxStandard(
                    "Rebuild Complete",
                    "Kit summary cache has been successfully rebuilt.\n\nThe kit list should now load faster.",
                    ButtonEnum.Ok,
                    MsBox.Avalonia.Enums.Icon.Warning);

                await successMsg.ShowAsync();
            }

            // Restore button state
            RebuildKitSummaryButton.IsEnabled = true;
            // Reached on both the Yes and No paths when nothing throws.
            RebuildKitSummaryButton.Content = "Rebuild Kit Summary";
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(
                ex,
                AppInsightsLogger.ServiceArea.UI,
                "Failed to rebuild kit summary rollup table",
                "ManualRebuildKitSummaries");

            var errorMsg = MessageBoxManager.GetMessageBoxStandard(
                "Error",
                $"Failed to rebuild kit summary:\n{ex.Message}",
                ButtonEnum.Ok,
                MsBox.Avalonia.Enums.Icon.Error);

            await errorMsg.ShowAsync();

            // Restore button state
            RebuildKitSummaryButton.IsEnabled = true;
            // Needed here because an exception skips the restore at the end of the try block,
            // which would leave the button disabled and showing "Rebuilding...".
            RebuildKitSummaryButton.Content = "Rebuild Kit Summary";
        }
    }
}
