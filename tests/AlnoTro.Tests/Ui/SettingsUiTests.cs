using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using AlnoTro.Models;
using AlnoTro.Services;
using AlnoTro.TemplatedControls;
using AlnoTro.ViewModels;
using AlnoTro.Views;
using AlnoTro.Views.Gather;
using DatabaseCore;
using Xunit;
using static AlnoTro.Tests.Ui.UiSession;

namespace AlnoTro.Tests.Ui;

/// <summary>Settings, Subscription, Credentials and Data › Gather History, through their own pages.</summary>
public class SettingsUiTests
{
    [AvaloniaFact]
    public async Task Settings_persist_run_the_database_jobs_send_logs_and_report_notification_failures()
    {
        var window = OpenMainWindow();
        await Services.Database.Get(); // the database in use exists, as after the program's start
        var nav = MainViewModel.Instance.Navigation;
        nav.SettingsCommand.Execute(null);
        Assert.True(WaitFor(() => Router.CurrentPage is SettingsPage));
        Pump(50);
        var page = (SettingsPage)Router.CurrentPage;
        var vm = (SettingsPageViewModel)page.DataContext;
        Assert.NotNull(vm.DialogService);

        // Toggles, as a user clicks them, come back after a restart.
        var toggles = page.GetVisualDescendants().OfType<ToggleSwitch>().ToList();
        var before = (AppSettings.Instance.EnableBetaUpdates, AppSettings.Instance.LowPowerBrowser,
            AppSettings.Instance.OnboardingChecklistDismissed, AppSettings.Instance.SendDiagnostics);
        foreach (var t in toggles.Where(t => (t.OnContent as string) is "Beta Updates Enabled" or "Academy Content Shown"
                     or "Low-Power Browser On (software rendering)"))
            Click(window, t);
        Click(window, Find<CheckBox>(page));
        Restart();
        Assert.Equal((!before.Item1, !before.Item2, !before.Item3, !before.Item4),
            (AppSettings.Instance.EnableBetaUpdates, AppSettings.Instance.LowPowerBrowser,
                AppSettings.Instance.OnboardingChecklistDismissed, AppSettings.Instance.SendDiagnostics));

        // Send Logs copies today's log file to the desktop; no mail program here.
        var (data, desktop) = (Environment.GetEnvironmentVariable("XDG_DATA_HOME"), Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR"));
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(DataDir, "share"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Directory.CreateDirectory(Path.Combine(DataDir, "Desktop")).FullName);
            var logs = Directory.CreateDirectory(Path.Combine(DataDir, "share", "AlnoTro", "Logs")).FullName;
            File.WriteAllText(Path.Combine(logs, $"app-{DateTime.Now:yyyy-MM-dd}.log"), "log line");
            Click(window, Find<Button>(page, "SendLogsButton"));
            Assert.Equal("Log File Prepared", AnswerBox(window, "Ok"));
            Assert.Equal("log line", File.ReadAllText(Path.Combine(DataDir, "Desktop", $"AlnoTro-Log-{DateTime.Now:yyyy-MM-dd}.log")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
        }

        // Database jobs, with the pickers answered by the test's dialog service.
        var dialogs = new Dialogs();
        vm.DialogService = dialogs;
        string Run(System.Windows.Input.ICommand command)
        {
            int n = dialogs.Shown.Count;
            command.Execute(null);
            Assert.True(WaitFor(() => dialogs.Shown.Count > n && dialogs.Answers.Count == 0, 30000), string.Join("\n", dialogs.Shown));
            return dialogs.Shown.Last();
        }
        dialogs.Files.Enqueue(Path.Combine(DataDir, "Made.DB"));
        Assert.StartsWith("Success", Run(vm.CreateDatabaseFileCommand));
        Assert.Equal(("Made.db", Path.Combine(DataDir, "Made.db")), (AppSettings.Instance.DBName, vm.DatabaseFile));
        var db = await Services.Database.Get();
        await db.Connection.ExecuteAsync("insert into DNA_Kits(company, guid, name) values('Ancestry', 'K1', 'Kit one')");
        await db.Connection.ExecuteAsync("insert into Ancestry_matchGroups(testGuid, matchGuid) values('K1', 'M1')");
        Assert.StartsWith("Success: The database has been successfully fixed.", Run(vm.FixDatabaseCommand));
        dialogs.Answers.Enqueue(ButtonResult.Yes);
        dialogs.Answers.Enqueue(ButtonResult.No);
        Assert.StartsWith("Rebuild Finished: All", Run(vm.RebuildDatabaseCommand));
        Assert.Single(Directory.GetFiles(DataDir, "Made_rebuilt_*.db"));
        Assert.Equal("Made.db", AppSettings.Instance.DBName);

        // Rebuild Kit Summary, confirmed in its message box.
        Click(window, Find<Button>(page, "RebuildKitSummaryButton"));
        Assert.Equal("Rebuild Kit Summary", AnswerBox(window, "Yes"));
        Assert.Equal("Rebuild Complete", AnswerBox(window, "Ok"));
        var summary = await (await Services.Database.Get()).Connection.QueryAsync<DNA_KitSummary>("select * from DNA_KitSummary");
        Assert.Equal(("K1", 1), (summary.Single().KitIdentifier, summary.Single().MatchCount));

        // A damaged file: selected with a warning, the header turns red, Fix refuses it.
        File.WriteAllText(Path.Combine(DataDir, "Broken.db"), "this is not a database, just some text that is long enough");
        dialogs.Files.Enqueue(Path.Combine(DataDir, "Broken.db"));
        Assert.StartsWith("Warning", Run(vm.SelectDatabaseFileCommand));
        Assert.True(WaitFor(() => nav.DatabaseIndicatorText == "❌ DB"), nav.DatabaseIndicatorText);
        Assert.StartsWith("Error: The database 'Broken.db'", Run(vm.FixDatabaseCommand));
        // Selecting the original again: the header follows back to green.
        dialogs.Files.Enqueue(Path.Combine(DataDir, "AlnoTro.db"));
        Assert.StartsWith("Success", Run(vm.SelectDatabaseFileCommand));
        Assert.Equal("AlnoTro.db", AppSettings.Instance.DBName);
        Assert.True(WaitFor(() => nav.DatabaseIndicatorText == "✅ DB"), nav.DatabaseIndicatorText);

        // Build notifications: the host can't be reached, and the page says so.
        var save = page.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Save Notification Settings");
        Click(window, toggles.First(t => t.OnContent as string == "Notifications Enabled"));
        Find<TextBox>(page).Text = "me@example.com";
        Click(window, save);
        Assert.True(WaitFor(() => vm.NotifyStatus.StartsWith("Settings saved locally."), 60000), vm.NotifyStatus);
        Assert.Equal(("me@example.com", true), (AppSettings.Instance.NotifyEmail, AppSettings.Instance.NotifyEnabled));
        Click(window, toggles.First(t => t.OnContent as string == "Notifications Enabled"));
        Click(window, save);
        Assert.True(WaitFor(() => vm.NotifyStatus == "Unsubscribed locally.", 60000), vm.NotifyStatus);
        Assert.False(AppSettings.Instance.NotifyEnabled);
        SignOut();
    }

    [AvaloniaFact]
    public void Subscription_falls_back_to_the_built_in_plans_and_every_button_fails_cleanly()
    {
        var window = OpenMainWindow();
        AppSettings.Instance.UserLevel = "User";
        MainViewModel.Instance.Navigation.HomeCommand.Execute(null);
        Assert.True(WaitFor(() => Router.CurrentPage is HomePage));
        Pump(50);
        Click(window, Find<Button>((Control)Router.CurrentPage, "SubscriptionLink"));
        Assert.True(WaitFor(() => Router.CurrentPage is SubscriptionPage));
        Pump(50);
        var vm = (SubscriptionPageViewModel)((Control)Router.CurrentPage).DataContext;
        Assert.True(WaitFor(() => !vm.IsLoading, 60000));
        Assert.Equal(new[] { "silver", "gold" }, vm.Plans.Select(p => p.Id));
        Assert.Equal(("User", false, false), (vm.CurrentLevel, vm.HasSubscription, vm.HasManagedSubscription));
        Assert.Contains(((Control)Router.CurrentPage).GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "User");

        void Fails(System.Windows.Input.ICommand command, object parameter)
        {
            vm.StatusMessage = "";
            command.Execute(parameter);
            Assert.True(WaitFor(() => vm.StatusMessage.StartsWith("Connection error"), 60000), vm.StatusMessage);
        }
        Fails(vm.Plans[0].SubscribeCommand, "monthly");
        Fails(vm.Plans[1].SubscribeCommand, "yearly");
        Fails(vm.ManageBillingCommand, null);
        Fails(vm.CancelSubscriptionCommand, null);
        var refresh = ((Control)Router.CurrentPage).GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Refresh");
        Click(window, refresh);
        Assert.True(WaitFor(() => !vm.IsLoading, 60000));
        Assert.Equal(2, vm.Plans.Count);
        Assert.Equal(("User", "User"), (vm.CurrentLevel, AppSettings.Instance.UserLevel));
        SignOut();
    }

    [AvaloniaFact]
    public void Credentials_page_lists_saved_credentials_and_refuses_a_sign_in_it_cannot_check()
    {
        var window = OpenMainWindow();
        AppSettings.Instance.Credentials.Add(new DNA_Credential { Company = "FTDNA", Name = "Mine", Username = "B123", Password = "pw" });
        AppSettings.Instance.SaveSettings();
        Restart();

        // Opened as the FTDNA page opens it.
        Router.NavigateToAsync(new CredentialPage("FTDNA"));
        Assert.True(WaitFor(() => Router.CurrentPage is CredentialPage));
        Pump(50);
        var page = (CredentialPage)Router.CurrentPage;
        var vm = (CredentialPageViewModel)page.DataContext;
        var entry = vm.CredentialList.Single(e => e.UserName == "B123");
        Assert.Equal(("Mine", "B123", "pw"), (entry.Name, entry.UserName, entry.Password));
        var options = Find<Control>(page, "gridOptions");
        Assert.False(options.IsVisible);

        vm.CurrentCredentialEntry = entry;
        vm.CredentialTappedCommand.Execute(null);
        Assert.True(WaitFor(() => options.IsVisible));
        Pump(50);
        Assert.Equal("B123", Find<TextBox>(page, "txtUsername").Text);
        Click(window, Find<Button>(page, "buttonClose"));
        Assert.False(options.IsVisible);

        Click(window, Find<Button>(page, "buttonNew"));
        Assert.True(options.IsVisible);
        Assert.Equal("", Find<TextBox>(page, "txtUsername").Text);
        Find<TextBox>(page, "txtName").Text = "Other";
        Find<TextBox>(page, "txtUsername").Text = "B999";
        Find<TextBox>(page, "txtPassword").Text = "x";
        Click(window, Find<Button>(page, "buttonSave"));
        Assert.True(WaitFor(() => Find<TextBlock>(page, "lblError").Text == "Invalid login", 60000));
        Assert.DoesNotContain(AppSettings.Instance.Credentials, c => c.Username == "B999");
        AppSettings.Instance.Credentials.RemoveAll(c => c.Username == "B123");
        AppSettings.Instance.SaveSettings();
        SignOut();
    }

    [AvaloniaFact]
    public async Task Data_gather_history_lists_the_gather_history_rows()
    {
        var window = OpenMainWindow();
        // The database in use, made as Home makes it at the program's start.
        var made = new DBManager { ExportDir = DataDir };
        Assert.True(await made.InitDB(AppSettings.Instance.DBName, true));
        await made.CloseDB();
        var db = await Services.Database.Get();
        await db.InsertGatherHistory(new Gather_History { company = "FTDNA", kitDescription = "Kit A", requestDate = DateTime.Now, minCM = 20, maxCM = 400 });
        await db.InsertGatherHistory(new Gather_History { company = "ANCESTRY", kitDescription = "Kit B", requestDate = DateTime.Now });

        MainViewModel.Instance.Navigation.DataCommand.Execute(null);
        Assert.True(WaitFor(() => Router.CurrentPage is DataPage));
        Pump(50);
        var tile = ((Control)Router.CurrentPage).GetVisualDescendants().OfType<MenuPageItem>().First(t => t.Title == "Gather History");
        Click(window, tile);
        Assert.True(WaitFor(() => Router.CurrentPage is GatherHistoryPage));
        Pump(50);
        var page = (Control)Router.CurrentPage;
        Assert.True(WaitFor(() => page.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Kit B")));
        Assert.Contains(page.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "20.00 to 400.00");
        SignOut();
    }

    /// <summary>Logout, so the next test finds the login page as the program starts.</summary>
    private static void SignOut()
    {
        MainViewModel.Instance.Navigation.LogoutCommand.Execute(null);
        Assert.True(WaitFor(() => Router.CurrentPage is OptionPage));
    }

    /// <summary>A restart as the program's start makes it: settings read back from the file (the sign-in is kept).</summary>
    private static void Restart()
    {
        var (level, token) = (AppSettings.Instance.UserLevel, AppSettings.Instance.Token);
        AppSettings.Load();
        (AppSettings.Instance.UserLevel, AppSettings.Instance.Token) = (level, token);
    }

    /// <summary>Waits for the program's message box, presses a button in it and gives its title.</summary>
    private static string AnswerBox(Window window, string button)
    {
        Assert.True(WaitFor(() => window.OwnedWindows.Count > 0, 30000));
        var box = window.OwnedWindows.Last();
        Click(box, box.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == button));
        Assert.True(WaitFor(() => !window.OwnedWindows.Contains(box)));
        return box.Title;
    }

    /// <summary>The page's dialog service as the test answers it: pickers give the queued files.</summary>
    private sealed class Dialogs : IDialogService
    {
        public readonly Queue<string> Files = new();
        public readonly Queue<ButtonResult> Answers = new();
        public readonly List<string> Shown = new();

        public Task<ButtonResult> ShowDialogAsync(string title, string message, Buttons buttons)
        {
            Shown.Add(title + ": " + message);
            return Task.FromResult(buttons == Buttons.Ok ? ButtonResult.Ok : Answers.Dequeue());
        }

        public Task<string> OpenFileAsync(string title, string initialDirectory = null, params FileFilter[] filters) => Task.FromResult(Files.Dequeue());
        public Task<string> CreateFileAsync(string title, string initialDirectory = null, params FileFilter[] filters) => Task.FromResult(Files.Dequeue());
        public Task<string> OpenFolderAsync(string title) => Task.FromResult<string>(null);
        public void Show(object viewModel) { }
        public Task ShowDialog(object viewModel) => Task.CompletedTask;
        public void Close() { }
    }
}
