/*
 * Backs the settings page. On construction it copies values from the shared AppSettings.Instance
 * into observable properties, and the generated change hooks write most toggles straight back and
 * save. Commands run the heavier flows: choosing or creating a database file, fixing the current
 * database in place, rebuilding it into a new file and offering to switch, and saving
 * build-notification preferences, which also posts subscribe or unsubscribe requests to a remote
 * endpoint. Each database flow builds its own DatabaseCore.DBManager and points ExportDir at the
 * configured folder. The dialog-showing commands do nothing until DialogService has been set.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using AlnoTro.Logging;
using AlnoTro.Services;
using AlnoTro.Utilities;
using ReactiveUI;

namespace AlnoTro.ViewModels;

public partial class SettingsPageViewModel : ViewModelBase
{
    /// <summary>
    /// Full path of the database shown on the page. The select and create handlers assign the
    /// chosen path here first and rebuild it from AppSettings when validation or opening fails.
    /// </summary>
    [ObservableProperty]
    private string? _databaseFile;

    [ObservableProperty]
    private bool _anonymizeNames;

    [ObservableProperty]
    private bool _anonymizeVisible;

    [ObservableProperty]
    private bool _enableBetaUpdates;

    [ObservableProperty]
    private bool _lowPowerBrowser;

    [ObservableProperty]
    private bool _notifyEnabled;

    /// <summary>
    /// Checked for emptiness and an '@' only when notifications are enabled; the trimmed form is
    /// what gets saved and sent.
    /// </summary>
    [ObservableProperty]
    private string _notifyEmail = string.Empty;

    /// <summary>
    /// Defaults to true, but the constructor overwrites it from the saved channel, so both channel
    /// flags end up false when the saved channel is neither "stable" nor "beta".
    /// </summary>
    [ObservableProperty]
    private bool _notifyStableOnly = true;

    [ObservableProperty]
    private bool _notifyIncludeBeta;

    /// <summary>
    /// Status text for the notification save, changed in stages while the request is in flight.
    /// </summary>
    [ObservableProperty]
    private string _notifyStatus = string.Empty;

    [ObservableProperty]
    private bool _sendDiagnostics;

    [ObservableProperty]
    private bool _showAcademyContent;

    /// <summary>
    /// Base address; "/subscribe" or "/unsubscribe" is appended for each request.
    /// </summary>
    private const string NotificationApiUrl = "https://api.build-notices.example/notifications";

    /// <summary>
    /// Both flags read BuildInfo.IsEap, so exactly one of them is true at any time.
    /// </summary>
    public bool IsReleaseBuild => !BuildInfo.IsEap;
    public bool IsEapBuild => BuildInfo.IsEap;

    /// <summary>
    /// The assignments below go through the generated setters, so any value that differs from the
    /// field default fires its change hook. For example, a saved EnableBetaUpdates of true calls
    /// OnEnableBetaUpdatesChanged, which saves settings again. A false OnboardingChecklistDismissed
    /// makes ShowAcademyContent true, which calls MainViewModel.Instance.RefreshChecklist during
    /// construction.
    /// </summary>
    public SettingsPageViewModel()
    {
        SelectDatabaseFileCommand = ReactiveCommand.CreateFromTask(OnSelectDatabaseFileAsync);
        CreateDatabaseFileCommand = ReactiveCommand.CreateFromTask(CreateDatabaseFileAsync);
        FixDatabaseCommand = ReactiveCommand.CreateFromTask(OnFixDatabaseAsync);
        RebuildDatabaseCommand = ReactiveCommand.CreateFromTask(OnRebuildDatabaseAsync);
        OpenFolderCommand = ReactiveCommand.Create(OnOpenFolder);
        SaveNotificationSettingsCommand = ReactiveCommand.CreateFromTask(OnSaveNotificationSettingsAsync);
        // Path.Combine yields just the name when DBFolder is empty, e.g. "" and "data.db" give
        // "data.db".
        DatabaseFile = Path.Combine(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName);
        EnableBetaUpdates = AppSettings.Instance.EnableBetaUpdates;
        LowPowerBrowser = AppSettings.Instance.LowPowerBrowser;
        NotifyEnabled = AppSettings.Instance.NotifyEnabled;
        NotifyEmail = AppSettings.Instance.NotifyEmail;
        NotifyStableOnly = AppSettings.Instance.NotifyChannel == "stable";
        NotifyIncludeBeta = AppSettings.Instance.NotifyChannel == "beta";
        SendDiagnostics = AppSettings.Instance.SendDiagnostics;
        ShowAcademyContent = !AppSettings.Instance.OnboardingChecklistDismissed;
        // The anonymize option is shown only when a token is stored. Otherwise both properties
        // stay false and the saved Anon value is not loaded.
        if (AppSettings.Instance.Token != null)
        {
            AnonymizeVisible = true;
            AnonymizeNames = AppSettings.Instance.Anon;
        }
    }

    /// <summary>
    /// Set from outside after construction; every command that shows a dialog returns silently
    /// while this is null.
    /// </summary>
    public IDialogService DialogService { get; set; }

    public ICommand SelectDatabaseFileCommand { get; }
    public ICommand CreateDatabaseFileCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand FixDatabaseCommand { get; }
    public ICommand RebuildDatabaseCommand { get; }
    public ICommand SaveNotificationSettingsCommand { get; }

    /// <summary>
    /// Validates only when enabling, saves locally before any network call, then subscribes or
    /// unsubscribes. A failed request never undoes the local save; it only changes the status text.
    /// </summary>
    private async Task OnSaveNotificationSettingsAsync()
    {
        if (NotifyEnabled && string.IsNullOrWhiteSpace(NotifyEmail))
        {
            NotifyStatus = "Please enter an email address.";
            return;
        }

        // A bare '@' check, so "a@" passes while "alice.example" fails with this second message.
        if (NotifyEnabled && !NotifyEmail.Contains('@'))
        {
            NotifyStatus = "Please enter a valid email address.";
            return;
        }

        // Only NotifyIncludeBeta decides the channel; with both flags false it is "stable".
        string channel = NotifyIncludeBeta ? "beta" : "stable";

        // Persisted before the request, so a failed request still leaves these values stored.
        AppSettings.Instance.NotifyEnabled = NotifyEnabled;
        AppSettings.Instance.NotifyEmail = NotifyEmail.Trim();
        AppSettings.Instance.NotifyChannel = channel;
        AppSettings.Instance.SaveSettings();

        if (NotifyEnabled)
        {
            try
            {
                NotifyStatus = "Saving subscription...";
                await RegisterNotificationSubscription(NotifyEmail.Trim(), channel);
                NotifyStatus = "Subscription saved. Check your email to verify.";
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Config,
                    "Failed to register notification subscription", "SaveNotificationSettings");
                NotifyStatus = "Settings saved locally. Server registration will retry on next launch.";
            }
        }
        else
        {
            try
            {
                NotifyStatus = "Unsubscribing...";
                // Reads the stored address, which was just set above to the trimmed NotifyEmail.
                // Because validation is skipped when disabling, this can be whatever was typed,
                // even an empty string.
                await UnregisterNotificationSubscription(AppSettings.Instance.NotifyEmail);
                NotifyStatus = "Unsubscribed from build notifications.";
            }
            catch
            {
                // Any failure, including a non-success status from EnsureSuccessStatusCode, is
                // swallowed here without logging, unlike the subscribe path.
                NotifyStatus = "Unsubscribed locally.";
            }
        }
    }

    /// <summary>
    /// Posts a JSON body with email, channel, the DGUser value as identity and action "subscribe".
    /// EnsureSuccessStatusCode turns any non-success reply into an HttpRequestException for the
    /// caller's catch. A new HttpClient is created and disposed on each call.
    /// </summary>
    private static async Task RegisterNotificationSubscription(string email, string channel)
    {
        using HttpClient httpClient = new HttpClient();
        using StringContent content = new StringContent(
            JsonSerializer.Serialize(new
            {
                email,
                channel,
                identity = AppSettings.Instance.DGUser,
                action = "subscribe"
            }),
            Encoding.UTF8, "application/json");
        (await httpClient.PostAsync($"{NotificationApiUrl}/subscribe", content))
            .EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Same pattern as the subscribe request, but the body carries only the email and action
    /// "unsubscribe".
    /// </summary>
    private static async Task UnregisterNotificationSubscription(string email)
    {
        using HttpClient httpClient = new HttpClient();
        using StringContent content = new StringContent(
            JsonSerializer.Serialize(new
            {
                email,
                action = "unsubscribe"
            }),
            Encoding.UTF8, "application/json");
        (await httpClient.PostAsync($"{NotificationApiUrl}/unsubscribe", content))
            .EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Reopens the configured database through InitDB, runs the integrity check and repair, then
    /// refreshes and resets the shared Database before reporting. An InitDB failure or any
    /// exception along the way shows the generic couldNotFix text.
    /// </summary>
    private async Task OnFixDatabaseAsync()
    {
        if (DialogService == null)
        {
            return;
        }
        string integrityMessage = null;
        // Set when the integrity check ran but could not repair the data.
        bool repairFailed = false;

        string couldNotFix = $"The database '{AppSettings.Instance.DBName}' in '{AppSettings.Instance.DBFolder}' "
            + "could not be fixed. Please change the database folder using the settings.";

        try
        {
            // Sets the shared initDB flag before opening; it is not cleared here afterwards.
            AppSettings.Instance.initDB = true;
            DatabaseCore.DBManager dbManager = new DatabaseCore.DBManager();
            dbManager.ExportDir = AppSettings.Instance.DBFolder;
            if (!await dbManager.InitDB(AppSettings.Instance.DBName, true))
            {
                await DialogService.ShowDialogAsync("Error", couldNotFix, Buttons.Ok);
                return;
            }

            // Check and, where it is safe, repair the existing data.
            (bool repaired, string message) =
                await dbManager.CheckAndRepairIntegrityAsync();
            integrityMessage = message;
            // A false repair flag sends the check's own message to the user in place of the
            // success text.
            repairFailed = !repaired;

            // These run whether or not the repair succeeded, so the shared Database is reset even
            // when a problem dialog follows.
            await dbManager.RefreshDB();
            Database.Reset();
        }
        catch
        {
            await DialogService.ShowDialogAsync("Error", couldNotFix, Buttons.Ok);
            return;
        }

        // The header's database errors stay visible in this case, because clearing them is skipped
        // by the return.
        if (repairFailed)
        {
            await DialogService.ShowDialogAsync("Database Problem",
                integrityMessage, Buttons.Ok);
            return;
        }

        // The file is sound now, so the header's database indicator no longer shows old errors.
        MainViewModel.Instance.Navigation.ClearDatabaseErrors();

        // A null or empty message gives the plain success line; any other message is appended
        // after a blank line.
        string successMessage = string.IsNullOrEmpty(integrityMessage)
            ? "The database has been successfully fixed."
            : "The database has been successfully fixed.\n\n" + integrityMessage;

        await DialogService.ShowDialogAsync("Success",
            successMessage, Buttons.Ok);
    }

    /// <summary>
    /// Asks for consent, opens the current file without migration, and copies it into a new file
    /// via RebuildDatabaseAsync, always closing the source afterwards. It then summarises what was
    /// lost or unverified. On a second consent it points the settings at the new file and shuts the
    /// app down.
    /// </summary>
    private async Task OnRebuildDatabaseAsync()
    {
        if (DialogService == null)
        {
            return;
        }

        ButtonResult consent = await DialogService.ShowDialogAsync("Rebuild Database",
            "This copies everything it can read into a brand-new database file, saved next to your current one."
            + "\n\nYour current database is not changed in any way."
            + "\n\nUse this when Fix Database has not solved the problem. It can take a long time on a large database and needs roughly the size of the database again in free disk space."
            + "\n\nStop any running gather first. Continue?", Buttons.YesNo);
        if (consent != ButtonResult.Yes)
        {
            return;
        }

        DatabaseCore.DBManager dbManager = null;
        // Assigned only inside the try. The catch returns, so later code sees only a value set by
        // RebuildDatabaseAsync.
        DatabaseCore.DBManager.RebuildResult result;
        try
        {
            dbManager = new DatabaseCore.DBManager();
            dbManager.ExportDir = AppSettings.Instance.DBFolder;

            // No migration - it would write to the very file we are about to
            // read from.
            if (!await dbManager.OpenWithoutMigrationAsync(AppSettings.Instance.DBName))
            {
                await DialogService.ShowDialogAsync("Error",
                    $"The database '{AppSettings.Instance.DBName}' in '{AppSettings.Instance.DBFolder}' could not be opened, so it cannot be rebuilt.",
                    Buttons.Ok);
                return;
            }

            result = await dbManager.RebuildDatabaseAsync();
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database,
                "Rebuild Database could not be started", "OnRebuildDatabaseAsync");
            await DialogService.ShowDialogAsync("Error",
                "The rebuild could not be started. Your current database is untouched.\n\n" + ex.Message,
                Buttons.Ok);
            return;
        }
        finally
        {
            // Runs on every exit from the try, including the early return after a failed open.
            // Close errors are swallowed so they cannot replace the outcome already reached.
            if (dbManager != null)
            {
                try { await dbManager.CloseDB(); } catch { }
            }
        }

        if (!result.Success)
        {
            await DialogService.ShowDialogAsync("Rebuild Failed", result.Message, Buttons.Ok);
            return;
        }

        StringBuilder summary = new StringBuilder(result.Message);
        summary.Append("\n\nThe rebuilt database was saved as:\n").Append(result.NewDatabasePath);
        summary.Append("\n\nYour current database has not been changed.");
        // Lines are picked by substring: only TableReport entries containing "lost" appear under
        // missing rows, and only those containing "completeness unknown" appear in the next
        // section.
        if (result.RowsLost > 0)
        {
            summary.Append("\n\nTables with missing rows:");
            foreach (string line in result.TableReport.Where(l => l.Contains("lost")))
            {
                summary.Append("\n  ").Append(line);
            }
        }
        if (result.TablesUnverified > 0)
        {
            summary.Append("\n\nTables that could not be checked against the original:");
            foreach (string line in result.TableReport.Where(l => l.Contains("completeness unknown")))
            {
                summary.Append("\n  ").Append(line);
            }
        }

        // Either count above zero switches both the closing paragraph and the dialog title to the
        // cautious wording.
        bool damaged = result.RowsLost > 0 || result.TablesUnverified > 0;

        summary.Append(damaged
            ? "\n\nBecause this rebuild is incomplete, keep your current database until you have checked the new one. Switch to the rebuilt database anyway? AlnoTro will close, and will use it the next time you start. Your current database stays where it is either way."
            : "\n\nSwitch to the rebuilt database now? AlnoTro will close, and will use it the next time you start. If you would rather not, you can switch at any time with Select Database File.");

        ButtonResult switchConsent = await DialogService.ShowDialogAsync(
            damaged ? "Rebuild Finished — Some Data Could Not Be Read" : "Rebuild Finished",
            summary.ToString(), Buttons.YesNo);
        if (switchConsent != ButtonResult.Yes)
        {
            return;
        }

        try
        {
            // GetDirectoryName returns null for a root path, in which case the current folder is
            // kept.
            AppSettings.Instance.DBFolder = Path.GetDirectoryName(result.NewDatabasePath)
                ?? AppSettings.Instance.DBFolder;
            AppSettings.Instance.DBName = Path.GetFileName(result.NewDatabasePath);
            AppSettings.Instance.SaveSettings();
            DatabaseFile = result.NewDatabasePath;
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Config,
                "Could not point settings at the rebuilt database",
                "OnRebuildDatabaseAsync.Switch");
            await DialogService.ShowDialogAsync("Error",
                "The rebuilt database was created, but the setting could not be saved. "
                + "Open Select Database File and choose it manually:\n\n" + result.NewDatabasePath,
                Buttons.Ok);
            return;
        }

        // Close rather than carry on showing the old data.
        if (global::Avalonia.Application.Current?.ApplicationLifetime
            is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime.Shutdown(0);
        }
        else
        {
            await DialogService.ShowDialogAsync("Restart Needed",
                "AlnoTro is now set to use the rebuilt database. Please close and reopen the application.",
                Buttons.Ok);
        }
    }

    private void OnOpenFolder()
    {
        IoHelpers.OpenFolderInFileExplorer(AppSettings.Instance.DBFolder);
    }

    /// <summary>
    /// Lets the user pick an existing .db file, saves its folder and name to settings, then opens
    /// it with InitDB. Unlike creation, a failed open keeps the new settings and only warns.
    /// </summary>
    private async Task OnSelectDatabaseFileAsync()
    {
        if (DialogService == null)
        {
            return;
        }
        try
        {
            string selectedItem = await DialogService.OpenFileAsync("Open Database File",
                AppSettings.Instance.DBFolder, new FileFilter("Database Files, *.db", "*.db"));

            if (!string.IsNullOrWhiteSpace(selectedItem))
            {
                DatabaseFile = selectedItem;
                // The file itself is tested; a missing file restores the shown path from the saved
                // settings.
                if (!File.Exists(DatabaseFile))
                {
                    await DialogService.ShowDialogAsync("Error", "The database folder does not exist.", Buttons.Ok);
                    ResetDatabaseFileValue();
                    return;
                }
                // The extension test ignores case, so "Data.DB" is accepted as is.
                if (string.IsNullOrWhiteSpace(DatabaseFile)
                    || !Path.GetExtension(DatabaseFile).Equals(".db", StringComparison.OrdinalIgnoreCase))
                {
                    await DialogService.ShowDialogAsync("Error",
                        "The database name is invalid. Ensure it is non-empty and has a `.db` extension.",
                        Buttons.Ok);
                    ResetDatabaseFileValue();
                    return;
                }
                // Saved before InitDB, so the settings point at this file even when the upgrade
                // below fails.
                AppSettings.Instance.DBFolder = Path.GetDirectoryName(DatabaseFile) ?? string.Empty;
                AppSettings.Instance.DBName = Path.GetFileName(DatabaseFile);
                AppSettings.Instance.SaveSettings();
                DatabaseCore.DBManager dbManager = new DatabaseCore.DBManager();
                dbManager.ExportDir = AppSettings.Instance.DBFolder;
                bool opened = await dbManager.InitDB(AppSettings.Instance.DBName, true);
                // Reset runs whether or not InitDB succeeded.
                Database.Reset();
                if (!opened)
                {
                    await DialogService.ShowDialogAsync("Warning",
                        "The database was selected, but it could not be fully upgraded to the current version:\n\n"
                        + string.Join("\n", dbManager.ErrorMessages)
                        + "\n\nPlease restart AlnoTro before gathering.",
                        Buttons.Ok);
                    return;
                }
                // The header's database indicator follows the file now in use.
                MainViewModel.Instance.Navigation.ClearDatabaseErrors();
                await DialogService.ShowDialogAsync("Success",
                    "The database folder and name have been updated.",
                    Buttons.Ok);
            }
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Config,
                "Failed to select/open database file", "OnSelectDatabaseFileAsync");
            await DialogService.ShowDialogAsync("Error",
                "The selected database could not be opened. Please try again or restart AlnoTro.\n\n" + ex.Message,
                Buttons.Ok);
        }
    }

    /// <summary>
    /// Asks the dialog for a new file name, forces a lowercase .db extension, and saves the
    /// location. It then creates the file with InitDB and rolls the settings back if that fails.
    /// </summary>
    private async Task CreateDatabaseFileAsync()
    {
        if (DialogService == null)
        {
            return;
        }
        try
        {
            string newFile = await DialogService.CreateFileAsync("Create Database File",
                AppSettings.Instance.DBFolder, new FileFilter("Database Files, *.db", "*.db"));

            if (!string.IsNullOrWhiteSpace(newFile))
            {
                DatabaseFile = newFile;
                if (string.IsNullOrWhiteSpace(DatabaseFile))
                {
                    await DialogService.ShowDialogAsync("Error",
                        "The database name is invalid. Please enter a non-empty name.", Buttons.Ok);
                    ResetDatabaseValue();
                    return;
                }

                // For example, "notes" becomes "notes.db" and "notes.txt" becomes "notes.txt.db"
                // through the first branch, while "notes.DB" is rewritten to "notes.db" by the
                // second.
                string extension = Path.GetExtension(DatabaseFile);
                if (!extension.Equals(".db", StringComparison.OrdinalIgnoreCase))
                {
                    DatabaseFile += ".db";
                }
                else if (extension != ".db")
                {
                    DatabaseFile = Path.ChangeExtension(DatabaseFile, ".db");
                }
                // Kept so a failed InitDB can restore the earlier location. The new values are
                // saved first because InitDB receives only the name, with the folder coming
                // through ExportDir.
                string previousFolder = AppSettings.Instance.DBFolder;
                string previousName = AppSettings.Instance.DBName;
                AppSettings.Instance.DBFolder = Path.GetDirectoryName(DatabaseFile) ?? string.Empty;
                AppSettings.Instance.DBName = Path.GetFileName(DatabaseFile);
                AppSettings.Instance.SaveSettings();

                DatabaseCore.DBManager dbManager = new DatabaseCore.DBManager();
                dbManager.ExportDir = AppSettings.Instance.DBFolder;
                // If InitDB fails, the previous database settings are restored and an error is
                // shown instead of the success message.
                if (!await dbManager.InitDB(AppSettings.Instance.DBName, true))
                {
                    AppSettings.Instance.DBFolder = previousFolder;
                    AppSettings.Instance.DBName = previousName;
                    AppSettings.Instance.SaveSettings();
                    ResetDatabaseValue();
                    await DialogService.ShowDialogAsync("Error",
                        "The database could not be created:\n\n"
                        + string.Join("\n", dbManager.ErrorMessages),
                        Buttons.Ok);
                    return;
                }
                // Reached only after a successful InitDB, so the shared Database is not reset on
                // failure.
                Database.Reset();

                await DialogService.ShowDialogAsync("Success",
                    "The database folder and name have been updated.",
                    Buttons.Ok);
            }
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Config,
                "Failed to create database file", "CreateDatabaseFileAsync");
            await DialogService.ShowDialogAsync("Error",
                "The database could not be created. Please try again or restart AlnoTro.\n\n" + ex.Message,
                Buttons.Ok);
        }
    }

    /// <summary>
    /// Rebuilds the shown path from the saved folder and name, discarding the path the user picked.
    /// </summary>
    private void ResetDatabaseFileValue()
    {
        DatabaseFile = Path.Combine(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName);
    }

    /// <summary>
    /// Same rebuild of the shown path from saved settings, used by the create flow.
    /// </summary>
    private void ResetDatabaseValue()
    {
        DatabaseFile = Path.Combine(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName);
    }

    /// <summary>
    /// Each of these hooks runs only when the value actually changes, and each saves the whole
    /// settings object.
    /// </summary>
    partial void OnAnonymizeNamesChanged(bool value)
    {
        AppSettings.Instance.Anon = value;
        AppSettings.Instance.SaveSettings();
    }

    partial void OnEnableBetaUpdatesChanged(bool value)
    {
        AppSettings.Instance.EnableBetaUpdates = value;
        AppSettings.Instance.SaveSettings();
    }

    partial void OnLowPowerBrowserChanged(bool value)
    {
        AppSettings.Instance.LowPowerBrowser = value;
        AppSettings.Instance.SaveSettings();
    }

    /// <summary>
    /// The two channel flags exclude each other only one way. Turning one on clears the other, but
    /// turning one off leaves both off, which still saves as "stable".
    /// </summary>
    partial void OnNotifyStableOnlyChanged(bool value)
    {
        if (value) NotifyIncludeBeta = false;
    }

    partial void OnNotifyIncludeBetaChanged(bool value)
    {
        if (value) NotifyStableOnly = false;
    }

    /// <summary>
    /// Also switches the logger on or off at once, so the choice takes effect without a restart.
    /// </summary>
    partial void OnSendDiagnosticsChanged(bool value)
    {
        AppSettings.Instance.SendDiagnostics = value;
        AppSettings.Instance.SaveSettings();
        AppInsightsLogger.SetEnabled(value);
    }

    /// <summary>
    /// The stored flag is the inverse: showing academy content means the checklist is not
    /// dismissed. The main view model's checklist is refreshed immediately.
    /// </summary>
    partial void OnShowAcademyContentChanged(bool value)
    {
        AppSettings.Instance.OnboardingChecklistDismissed = !value;
        AppSettings.Instance.SaveSettings();
        MainViewModel.Instance.RefreshChecklist();
    }
}
