/*
 * Code-behind for an Avalonia page that runs an Ancestry DNA gathering session. It hosts a
 * DotNetBrowser view for sign-in and sign-out. When the browser reaches the match list, it copies
 * the browser cookies into a GatherAncestry object (dc), loads the account's profiles into a combo
 * box and enables the action buttons. The gather, report, sync and reset handlers read the
 * selected profile, the switches and the cM boxes, push them onto dc, and await its long-running
 * methods; Progress callbacks drive the status label and bar. Each run brackets its work with
 * Buttons_Off/Buttons_On and stores a cancel action in _cancelWork for the Cancel button.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.Input;
using DatabaseCore;
using AlnoTro.Behaviors;
using AlnoTro.Logging;
using AlnoTro.Services;
using DNAParse;
using AlnoTro.Utilities;
using DotNetBrowser;
using DotNetBrowser.Browser;
using DotNetBrowser.Navigation.Events;
using DotNetBrowser.Profile;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Net;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Threading;

namespace AlnoTro.Views.Gather;

public partial class AncestryGatherPage : UserControl
{
    /// <summary>
    /// Key passed to BrowserManager to obtain this page's browser instance.
    /// </summary>
    private const string BROWSER_ID = "ancestry";
    /// <summary>
    /// Grid source over ks; the grid shows whatever ks holds, so adding to or clearing ks updates
    /// the statistics table.
    /// </summary>
    private FlatTreeDataGridSource<KitStat> _rows;
    /// <summary>
    /// Worker for all Ancestry operations. It is created only in WebLogin_Clicked or
    /// WebLogout_Clicked and stays null until one of them runs. The action buttons stay disabled
    /// until a successful login calls Buttons_On.
    /// </summary>
    protected GatherAncestry dc;
    /// <summary>
    /// Profiles sorted by name. Index i here is the profile whose name is item i in comboProfile,
    /// so comboProfile.SelectedIndex is used directly as an index into this list.
    /// </summary>
    public List<ProfileItem> profileList;
    /// <summary>
    /// Cancels the operation currently running, or is null when none is. Each run sets it to cancel
    /// its own CancellationTokenSource.
    /// </summary>
    private Action? _cancelWork;
    /// <summary>
    /// Set by the logout button so a navigation that lands on the sign-in page counts as a
    /// completed logout rather than as the start of a login.
    /// </summary>
    private bool loggingOut;
    /// <summary>
    /// True only between OnLoaded and OnUnloaded; navigation events that arrive while the page is
    /// not loaded are ignored.
    /// </summary>
    private bool _isActive;
    private bool _settingsInitialized;
    /// <summary>
    /// Guid of the last kit whose selection was logged, so picking the same kit again (for example
    /// after the list is refilled) logs nothing.
    /// </summary>
    private string? _lastLoggedProfileGuid;
    public ObservableCollection<KitStat> ks { get; set; }

    private IBrowser? _browser;
    /// <summary>
    /// Guards AncestryBrowserView.InitializeFrom so the view is bound to the browser only once
    /// across repeated loads of the page.
    /// </summary>
    private bool _browserViewInitialized;
    private String filter = String.Empty;

    /// <summary>
    /// Loads the switch states and refresh threshold from AppSettings, builds the statistics grid
    /// and subscribes to browser navigation. Setting-change logging stays off until the last line
    /// of the constructor.
    /// </summary>
    public AncestryGatherPage()
    {
        this.InitializeComponent();
        // Bindings in the page's markup resolve against this control itself, for example the ks
        // collection.
        this.DataContext = this;

        // Disables the gather, report, reset and sync buttons until a login succeeds, since each
        // of them needs dc and a profile list.
        Buttons_Off();
        
        SwitchAutoReport.IsChecked = AppSettings.Instance.AAutoReport;
        SwitchSegmentInfo.IsChecked = AppSettings.Instance.AGatherSegmentInfo;
        SwitchICW.IsChecked = AppSettings.Instance.AGatherICW;
        SwitchTree.IsChecked = AppSettings.Instance.AGatherTree;
        SwitchEthnicity.IsChecked = AppSettings.Instance.AGatherEthnicity;
        SwitchForceRefresh.IsChecked = false;
        // Force refresh is not restored from settings: each new page starts with it off, both on
        // the switch and in AppSettings.
        AppSettings.Instance.AForceRefresh = false;
        txtRefreshDays.Text = AppSettings.Instance.ARefreshDaysThreshold.ToString();
        labelStatus.IsVisible = true;
        gridStatus.IsVisible = true;
        RefreshFolderStatus();
        
        ks = new ObservableCollection<KitStat>();
        _rows = new FlatTreeDataGridSource<KitStat>(ks);
        _rows.Columns.Add(new TextColumn<KitStat, string>("Statistic", x => x.name,
            GridLength.Star));
        _rows.Columns.Add(new TextColumn<KitStat, string>("Count", x => x.size, GridLength.Star));
        // The Gather and Report columns render cells with templates looked up by these resource
        // keys rather than plain text.
        _rows.Columns.Add(new TemplateColumn<KitStat>("Gather", "GatherCell", width: GridLength.Star));
        _rows.Columns.Add(new TemplateColumn<KitStat>("Report", "ReportCell", width: GridLength.Star));
        
        stats.lstStats.Source = _rows;


        try
        {
            // Browser creation can fail at startup; the error is logged and _browser stays null,
            // and every later browser use checks for null.
            _browser = BrowserManager.Instance.GetOrCreateBrowser(BROWSER_ID);
            if (_browser != null)
            {
                // Fires after each navigation; WebPage_webviewNavigated decides from the resulting
                // URL whether a login or logout has completed.
                _browser.Navigation.NavigationFinished += WebPage_webviewNavigated;
            }
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gather,
                "Error initializing Ancestry browser in constructor", "Constructor");
        }

        // Enable logging of setting changes once UI is fully initialized
        _settingsInitialized = true;
    }

    /// <summary>
    /// Logging is suppressed while _settingsInitialized is false, so any handler that fires while
    /// the constructor loads the switches from AppSettings does not report a user change.
    /// </summary>
    private void LogSettingChanged(string change)
    {
        if (!_settingsInitialized) return;
        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gather, $"Gather setting changed: {change}", "Gather.SettingChanged");
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        _isActive = true;

        // Re-read folder/DB in case user changed them while this page was not loaded
        RefreshFolderStatus();
        
        // InitializeFrom belongs on Loaded (not the constructor): BrowserView must be attached to the visual tree first
        if (!_browserViewInitialized && _browser != null)
        {
            try
            {
                // If this throws, _browserViewInitialized stays false and the next Loaded event
                // tries again.
                AncestryBrowserView.InitializeFrom(_browser);
                _browserViewInitialized = true;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gather,
                    "Error initializing Ancestry browser view", "OnLoaded");
            }
        }
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        // Clearing the flag makes WebPage_webviewNavigated ignore navigations while the page is
        // off screen.
        _isActive = false;
        base.OnUnloaded(e);
    }

    private void RefreshFolderStatus()
    {
        lblFolder.Text = $"You are currently storing your data in '{AppSettings.Instance.DBFolder}' in database file '{AppSettings.Instance.DBName}'.";
    }

    /// <summary>
    /// Logs a kit change only once the page is constructed, and only when the selected index maps
    /// to an entry of profileList. Repeated selection of the same guid is filtered through
    /// _lastLoggedProfileGuid.
    /// </summary>
    private async void comboProfile_SelectedIndexChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_settingsInitialized && profileList != null && comboProfile.SelectedIndex >= 0 && comboProfile.SelectedIndex < profileList.Count)
        {
            var pi = profileList[comboProfile.SelectedIndex];
            if (pi.guid != _lastLoggedProfileGuid)
            {
                _lastLoggedProfileGuid = pi.guid;
                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gather,
                    $"Selected kit changed: '{pi.name}' ({pi.guid})", "Gather.KitChanged");
            }
        }
    }

    /// <summary>
    /// Replaces the grid rows with dc's statistics for the kit. On failure the error is logged, and
    /// the grid keeps whatever rows were added before the exception.
    /// </summary>
    private async Task GatherStats(String guid)
    {
        try
        {
            ks.Clear();
            foreach (var kit in await dc.GatherStats(guid)) ks.Add(kit);
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gather,
                "Error gathering Ancestry statistics", "GatherStats");
        }
    }

    private async void WebLogin_Clicked(object sender, RoutedEventArgs e)
    {
        // A new GatherAncestry is built on every login, so any cookies or profiles held by the
        // previous instance are discarded.
        dc = new GatherAncestry(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName,
            AppSettings.Instance.Token);
        // Clearing the flag means a later navigation to the sign-in page is treated as part of
        // logging in, not as a finished logout.
        loggingOut = false;
        // The browser panel is shown and expanded so the user can enter credentials.
        // WebPage_webviewNavigated hides it again once the match list or a sign-out page is
        // reached.
        BrowserArea.IsVisible = true;
        BrowserArea.IsExpanded = true;
        // Navigate to Ancestry signin page
        if (_browser != null)
        {
            await _browser.Navigation.LoadUrl("https://www.ancestry.com/account/signin?signUpReturnUrl=https%3A%2F%2Fwww.ancestry.com");
        }
    }

    private async void WebLogout_Clicked(object sender, RoutedEventArgs e)
    {
        // Logout also starts from a fresh GatherAncestry, and dc.Logout is called on it when the
        // sign-out navigation completes.
        dc = new GatherAncestry(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName,
            AppSettings.Instance.Token);
        loggingOut = true;

        BrowserArea.IsVisible = true;
        BrowserArea.IsExpanded = true;
        // Navigate to Ancestry logout page
        if (_browser != null)
        {
            await _browser.Navigation.LoadUrl("https://www.ancestry.com/account/signout?returnUrl=https%3A%2F%2Fwww.ancestry.com");
        }
    }

    /// <summary>
    /// Runs after every navigation of the shared browser. The URL decides between completing a
    /// logout, completing a login, or doing nothing for any other page.
    /// </summary>
    private async void WebPage_webviewNavigated(object? sender, NavigationFinishedEventArgs e)
    {
        if (!_isActive)
            return;
        // The work is queued on the Avalonia UI thread because it reads and changes controls.
        Dispatcher.UIThread.Post(async () =>
            {
                if (_browser == null)
                    return;
        
                var url = _browser.Url;

                // A URL containing "signout" or "cs/logout" always counts as logged out. The
                // sign-in page counts only while loggingOut is set, because during a login the
                // sign-in page is where the user starts.
                if (url.Contains("signout") || url.Contains("cs/logout") || (url.Contains("signin") && loggingOut))
                {
                    await dc.Logout();
                    BrowserArea.IsExpanded = false;
                    BrowserArea.IsVisible = false;
                }
                else if (url.Contains("discoveryui-matches") && url.Contains("list"))
                {
                    // Cookies start from the engine's default profile. They are replaced below
                    // when a profile named "AlnoTro" exists, because that profile's store then
                    // holds the session.
                    var browserCookies = await _browser.Engine.Profiles.Default.CookieStore.GetAllCookies();
                    CookieContainer container = new CookieContainer();

                    // Search for a specific profile by name before returning the first result
                    var profile = _browser.Engine.Profiles.FirstOrDefault(x => x.Name == "AlnoTro");
                    if (profile != null)
                    {
                        browserCookies = await profile.CookieStore.GetAllCookies();
                    }
                    
                    foreach (var cookie in browserCookies)
                    {
                        try
                        {
                            // Each browser cookie is copied field by field into a System.Net
                            // cookie. A cookie that the Cookie constructor or the container
                            // rejects is skipped so the remaining cookies still reach dc.
                            container.Add(new System.Net.Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.DomainName));
                        }
                        catch
                        {
                        }
                    }

                    dc.SetCookies(container);
                    BrowserArea.IsExpanded = false;
                    BrowserArea.IsVisible = false;

                    try
                    {
                        gridStatus.IsVisible = true;
                        labelStatus.Text = "Login successful. Gathering profiles...";
                        labelStatus.Foreground = CommonFields.GreenTextColor;
                        // Yields so the dispatcher can repaint the status text before the profile
                        // request starts.
                        await Task.Yield();

                        // No token is passed, so this profile fetch cannot be cancelled from the
                        // Cancel button.
                        await dc.GatherProfiles(default(CancellationToken));
                        UpdateProfiles();
                        
                        // Sorting by name and then listing names in the same order keeps combo
                        // index and profileList index aligned. Example: profiles B and A become
                        // [A, B], so SelectedIndex 1 picks B.
                        profileList = dc.pil.OrderBy(x => x.name).ToList();
                        var pkitl = new List<String>();
                        
                        foreach (var p in profileList)
                        {
                            pkitl.Add(p.name);
                        }
                        
                        comboProfile.ItemsSource = pkitl;
                        comboProfile.SelectedIndex = 0;
                        labelStatus.Text = "You are logged into Ancestry.";
                        await Task.Yield();

                        Buttons_On();
                        // Flips the login panel's expanded state rather than setting it, so it
                        // collapses only if it was open.
                        ToggleLogin();
                        await Task.Yield();
                    }
                    catch (Exception matchEx)
                    {
                        // A failure anywhere in fetching or listing profiles leaves the action
                        // buttons disabled and the browser panel hidden; the error is logged.
                        gridStatus.IsVisible = true;
                        labelStatus.Text = "Problem accessing Ancestry. Please retry later.";
                        labelStatus.Foreground = CommonFields.RedTextColor;
                        AppInsightsLogger.LogError(matchEx, AppInsightsLogger.ServiceArea.Gather,
                            "Error during Ancestry web login", "WebLogin");
                    }
                }
            },
            default);
    }

    /// <summary>
    /// Rebuilds profileList and the combo items from dc.pil in name order and selects the first
    /// entry, then enables the action buttons. Any exception shows a red error status, and the
    /// buttons keep their previous state.
    /// </summary>
    public void UpdateProfiles()
    {
        try
        {
            profileList = dc.pil.OrderBy(x => x.name).ToList();
            var pkitl = new List<String>();
            
            foreach (var p in profileList)
            {
                pkitl.Add(p.name);
            }
            
            comboProfile.ItemsSource = pkitl;
            comboProfile.SelectedIndex = 0;
            gridStatus.IsVisible = true;
            labelStatus.Text = "You are logged into Ancestry.";
            labelStatus.Foreground = CommonFields.GreenTextColor;
            Buttons_On();
        }
        catch
        {
            gridStatus.IsVisible = true;
            labelStatus.Text = "Problem accessing Ancestry. Please retry later.";
            labelStatus.Foreground = CommonFields.RedTextColor;
        }
    }

    private void ToggleLogin()
    {
        // Toggle, not set: each call reverses the current expanded state.
        LoginArea.IsExpanded = !LoginArea.IsExpanded;
    }

    /// <summary>
    /// Puts the page into its busy state: gather, report, reset and sync are disabled, and Cancel
    /// and the progress bar are enabled. It runs at construction and at the start of every long
    /// operation.
    /// </summary>
    private void Buttons_Off()
    {
        gridStatus.IsVisible = true;
        buttonGatherMatches.IsEnabled = false;
        buttonRunReport.IsEnabled = false;
        buttonCancel.IsEnabled = true;
        DNAProgressBar.IsVisible = true;
        DNAProgressBar.Foreground = CommonFields.GreenFillColor;

        buttonResetSegmentInfo.IsEnabled = false;
        buttonResetICW.IsEnabled = false;
        buttonResetEthnicity.IsEnabled = false;
        buttonResetTree.IsEnabled = false;

        buttonSyncToGF.IsEnabled = false;
    }

    /// <summary>
    /// Restores the idle state after any run ends, whether it finished, was canceled or failed. It
    /// hides the progress bar and the time estimate and enables every action except Cancel.
    /// </summary>
    private void Buttons_On()
    {
        gridStatus.IsVisible = true;
        buttonGatherMatches.IsEnabled = true;
        buttonRunReport.IsEnabled = true;
        buttonCancel.IsEnabled = false;
        labelRemaining.IsVisible = false;
        DNAProgressBar.IsVisible = false;

        buttonResetSegmentInfo.IsEnabled = true;
        buttonResetICW.IsEnabled = true;
        buttonResetEthnicity.IsEnabled = true;
        buttonResetTree.IsEnabled = true;
        // Sync is enabled only when a ElvoNo token is present.
        if (!String.IsNullOrEmpty(AppSettings.Instance.Token))
        {
            buttonSyncToGF.IsEnabled = true;
        }
    }

    /// <summary>
    /// Runs a full match gather for the selected kit. It builds a cancel hook and a progress
    /// handler, copies the switch and cM settings onto dc, then awaits dc.GatherMatches. The kit
    /// summary is updated whether the run finishes, is canceled or fails, and the report runs
    /// afterwards when auto-report is on.
    /// </summary>
    private async void Matches_Clicked(object sender, RoutedEventArgs e)
    {
        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gather, "Gather started",
            "Matches_Clicked");
        Buttons_Off();
        this.labelStatus.Text = "Gathering Ancestry data...";
        this.labelStatus.Foreground = CommonFields.GreenTextColor;
        // Yields so the new status text is drawn before the gather setup begins.
        await Task.Yield();
        // Declared outside the try so the catch blocks can tell whether a kit was chosen before
        // the failure. When pi is still null, there is no kit whose summary could be updated.
        ProfileItem? pi = null;

        try
        {
            decimal mincM = 0;
            decimal maxcM = 0;
            var startTime = DateTime.UtcNow;
            var lastTimeOne = DateTime.UtcNow;
            var lastTimeTen = DateTime.UtcNow;
            // prevOne and prevTen hold the last whole percent seen for the 1-point and 10-point
            // step timers.
            var prevOne = 1;
            var prevTen = 10;

            var timeSpentOne = TimeSpan.FromSeconds(0);
            var timeSpentTen = TimeSpan.FromSeconds(0);

            var cancellationTokenSource = new CancellationTokenSource();
            // Cancel_Clicked invokes this closure. It only requests cancellation; the gather stops
            // when dc observes the token and throws OperationCanceledException.
            _cancelWork = () => { cancellationTokenSource.Cancel(); };

            // Progress<T> captures the UI synchronization context when it is created here, so this
            // handler runs on the UI thread and may update controls directly.
            var progressReport = new Progress<ProgressClass>(i =>
            {
                var percent = (float)i.percent;
                labelStatus.Text = $"{i.message} — {percent:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
                DNAProgressBar.Value = (double)percent / 100;
                try
                {
                    var currentTime = DateTime.UtcNow - startTime;
                    // Linear estimate from elapsed time. Example: 100 s elapsed at 20% gives 100 /
                    // 20 × 80 = 400 s left. At 0% this divides by zero, and a non-finite result is
                    // skipped further down.
                    var secondsLeft = (currentTime.TotalSeconds / percent) * (100 - percent);
                    if (percent > 1)
                    {
                        // The 1-point timer restarts only when the whole percent moves past the
                        // last one seen. It records how long that last percentage point took.
                        if ((int)percent > prevOne)
                        {
                            timeSpentOne = DateTime.UtcNow - lastTimeOne;
                            lastTimeOne = DateTime.UtcNow;
                        }
                        secondsLeft += ((double)timeSpentOne.TotalSeconds * 100);
                        // Averages the linear estimate with the one-point pace. Example: 400 s
                        // linear, with the last point taking 5 s, gives (400 + 5 × 100) / 2 = 450
                        // s.
                        secondsLeft /= 2;
                        prevOne = (int)percent;
                    }

                    if (percent > 10)
                    {
                        // prevTen is overwritten with each report's whole percent above 10, so
                        // this timer restarts only when one report lands at least ten points past
                        // the previous report.
                        if ((int)percent >= prevTen + 10)
                        {
                            timeSpentTen = DateTime.UtcNow - lastTimeTen;
                            lastTimeTen = DateTime.UtcNow;
                        }

                        secondsLeft += ((double)timeSpentTen.TotalSeconds * 10);
                        // Averages again with the ten-point pace (time for ten points × 10
                        // remaining tens). While timeSpentTen is still zero, this halves the
                        // estimate.
                        secondsLeft /= 2;
                        prevTen = (int)percent;
                    }

                    if (!Double.IsInfinity(secondsLeft))
                    {
                        var ts = TimeSpan.FromSeconds(secondsLeft);
                        if (ts.Days > 0)
                        {
                            // Custom TimeSpan formats with literal separators. Example: 1 day, 2
                            // h, 3 min, 4 s shows as 1.02:03:04 here, and 2 h, 3 min, 4 s shows as
                            // 02:03:04 below.
                            labelRemaining.Text = $"Time remaining is {ts:d\\.hh\\:mm\\:ss}.";
                        }
                        else
                        {
                            labelRemaining.Text = $"Time remaining is {ts:hh\\:mm\\:ss}.";
                        }

                        labelRemaining.IsVisible = true;
                    }
                }
                catch
                {
                }
            });

            var token = cancellationTokenSource.Token;
            // Valid only after a login has filled profileList; the combo index is used directly
            // because both lists share the same order.
            pi = profileList[comboProfile.SelectedIndex];
            dc.RunChromo = SwitchSegmentInfo.IsChecked.GetValueOrDefault();
            dc.RunICW = SwitchICW.IsChecked.GetValueOrDefault();
            dc.RunTree = SwitchTree.IsChecked.GetValueOrDefault();
            dc.RunEthnicity = SwitchEthnicity.IsChecked.GetValueOrDefault();
            var mincMText = this.txtMin.Text;
            // A failed parse leaves mincM at 0, which sets no lower bound.
            Decimal.TryParse(mincMText, out mincM);
            dc.mincM = mincM;
            var maxcMText = this.txtMax.Text;
            Decimal.TryParse(maxcMText, out maxcM);
            // An empty, unparsable or zero maximum becomes 99999, which sets no upper limit.
            // Example: min "200" and max "" give the range 200 to 99999.
            if (maxcM == Decimal.Zero) maxcM = 99999;
            dc.maxcM = maxcM;
            // Reversed bounds are swapped rather than rejected. Example: min 50 and max 20 become
            // 20 to 50.
            if (dc.mincM > dc.maxcM)
            {
                var t = dc.mincM;
                dc.mincM = dc.maxcM;
                dc.maxcM = t;
            }

            // One row per day when the app runs — the dashboard's "days of use" stat counts distinct days.
            AppInsightsLogger.LogDailyVersionIfNeeded();

            // Record exactly which kit and which work will run (a session's final settings can differ from how it started).
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gather,
                $"Gather parameters — kit={pi.guid} profile='{pi.name}' " +
                $"ICW={dc.RunICW} Tree={dc.RunTree} Segments={dc.RunChromo} Ethnicity={dc.RunEthnicity} " +
                $"ForceRefresh={AppSettings.Instance.AForceRefresh} RefreshDays={AppSettings.Instance.ARefreshDaysThreshold} " +
                $"mincM={dc.mincM} maxcM={dc.maxcM}",
                "Gather.Parameters");

            await DoMatchWork(pi.guid, token, progressReport);
            await Task.Yield();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not an error, so nothing is logged here. The message turns red, and
            // the summary is still rebuilt from the rows stored so far.
            gridStatus.IsVisible = true;
            labelStatus.Text = "Canceled gathering Ancestry data.";
            labelStatus.Foreground = CommonFields.RedTextColor;

            // Update kit summary rollup table even when cancelled (use whatever rows we have stored)
            if (pi != null)
            {
                labelStatus.Text = "Updating kit summary...";
                await Task.Yield();
                try
                {
                    var db = await Database.Get();
                    await db.UpdateKitSummary("Ancestry", pi.guid);
                }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database,
                        "Failed to update kit summary rollup table after cancel", "UpdateKitSummary");
                }
            }

            labelStatus.Text = "Canceled gathering Ancestry data.";
            Buttons_On();
            await Task.Yield();
            return;
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gather,
                "Error gathering Ancestry DNA data", "GatherAncestryData");

            gridStatus.IsVisible = true;
            labelStatus.Text = "Error gathering Ancestry data.";
            labelStatus.Foreground = CommonFields.RedTextColor;

            // Update kit summary rollup table even when data gathering fails (use whatever rows we have stored)
            if (pi != null)
            {
                labelStatus.Text = "Updating kit summary...";
                await Task.Yield();
                try
                {
                    var db = await Database.Get();
                    await db.UpdateKitSummary("Ancestry", pi.guid);
                }
                catch (Exception kitEx)
                {
                    AppInsightsLogger.LogError(kitEx, AppInsightsLogger.ServiceArea.Database,
                        "Failed to update kit summary rollup table after error", "UpdateKitSummary");
                }
            }

            labelStatus.Text = "Error gathering Ancestry data.";
            // Keeps the error message visible for 15 seconds before the buttons are re-enabled.
            await Task.Delay(15000);
            Buttons_On();
            await Task.Yield();
            return;
        }
        finally
        {
            // Runs before the kit summary update and auto-report below, so Cancel does nothing
            // during those steps.
            _cancelWork = null;
        }
        gridStatus.IsVisible = true;
        labelStatus.Text = "Finished gathering Ancestry data.";
        labelStatus.Foreground = CommonFields.GreenTextColor;

        // Update kit summary rollup table after gather completes
        if (pi != null)
        {
            labelStatus.Text = "Updating kit summary...";
            await Task.Yield();
            try
            {
                var db = await Database.Get();
                await db.UpdateKitSummary("Ancestry", pi.guid);
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database,
                    "Failed to update kit summary rollup table", "UpdateKitSummary");
            }
        }

        labelStatus.Text = "Finished gathering Ancestry data.";
        Buttons_On();
        await Task.Yield();
        // The report runs only after a successful gather, never after a cancel or an error,
        // because those paths return early.
        if (SwitchAutoReport.IsChecked.GetValueOrDefault()) await RunReport();
    }

    /// <summary>
    /// Handles the ElvoNo synchronization functionality triggered by the user.
    /// </summary>
    /// <param name="sender">The source of the event, typically the button triggering the sync operation.</param>
    /// <param name="e">The routed event arguments containing details about the invoked event.</param>
    private async void GFSync_Clicked(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation, then sends the selected kit's matches, plus ICW data when the ICW
        // switch is on, through dc.SyncToGF using the stored token. The progress, cancel and
        // button handling follows the same pattern as the gather.
        labelStatus.Foreground = CommonFields.GreenTextColor;
        if (await this.DisplayAlert("Sync to GF",
                $"Sync Matches" + (SwitchICW.IsChecked.GetValueOrDefault() ? "/ICW" : "") + " for this kit?"))
        {
            Buttons_Off();
            var cancellationTokenSource = new CancellationTokenSource();
            _cancelWork = () => { cancellationTokenSource.Cancel(); };
            var progressReport = new Progress<ProgressClass>(i =>
            {
                var percent = (float)i.percent;
                gridStatus.IsVisible = true;
                labelStatus.Text = $"Syncing to GF {i.message} — {percent:N1}% complete ({i.cnt} of {i.tot})";
                DNAProgressBar.Value = (double)percent / 100;
            });

            try
            {
                var token = cancellationTokenSource.Token;
                var pi = profileList[comboProfile.SelectedIndex];
                decimal mincM = 0;
                decimal maxcM = 0;
                var mincMText = this.txtMin.Text;
                Decimal.TryParse(mincMText, out mincM);
                dc.mincM = mincM;
                var maxcMText = this.txtMax.Text;
                Decimal.TryParse(maxcMText, out maxcM);
                // Same rule as for gathering: a missing or zero maximum means no upper limit. The
                // parsed bounds are passed straight into the sync call.
                if (maxcM == Decimal.Zero) maxcM = 99999;
                await DoGFSyncWork(pi.guid, AppSettings.Instance.Token, token, progressReport, mincM, maxcM,
                    SwitchICW.IsChecked.GetValueOrDefault());
            }
            catch (OperationCanceledException)
            {
                gridStatus.IsVisible = true;
                labelStatus.Text = "Canceled syncing to GF.";
                labelStatus.Foreground = CommonFields.RedTextColor;
                Buttons_On();
                await Task.Yield();
                return;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gather,
                    "Error syncing Ancestry data to ElvoNo", "SyncToElvoNo");

                gridStatus.IsVisible = true;
                labelStatus.Text = "Error syncing to GF";
                labelStatus.Foreground = CommonFields.RedTextColor;
                Buttons_On();
                await Task.Yield();
                return;
            }

            gridStatus.IsVisible = true;
            labelStatus.Text = "Finished syncing data to GF.";
            labelStatus.Foreground = CommonFields.GreenTextColor;
            Buttons_On();
            await Task.Yield();
        }

        return;
    }

    /// <summary>
    /// Both the Report button and the auto-report step at the end of a gather go through RunReport.
    /// </summary>
    private async void Report_Clicked(object sender, RoutedEventArgs e)
    {
        await RunReport();
    }

    /// <summary>
    /// Builds report output for the selected kit within the cM range, passing the kit name and the
    /// filter field to dc.RunReports. On a failure, the exception message stays in the status label
    /// for 15 seconds before the buttons come back.
    /// </summary>
    private async Task RunReport()
    {
        Buttons_Off();
        await Task.Yield();
        try
        {
            decimal mincM = 0;
            decimal maxcM = 0;
            var cancellationTokenSource = new CancellationTokenSource();
            _cancelWork = () => { cancellationTokenSource.Cancel(); };
            var token = cancellationTokenSource.Token;
            var pi = profileList[comboProfile.SelectedIndex];
            dc.RunICW = SwitchICW.IsChecked.GetValueOrDefault();
            dc.RunTree = SwitchTree.IsChecked.GetValueOrDefault();
            dc.RunEthnicity = SwitchEthnicity.IsChecked.GetValueOrDefault();
            var mincMText = this.txtMin.Text;
            Decimal.TryParse(mincMText, out mincM);
            dc.mincM = mincM;
            var maxcMText = this.txtMax.Text;
            Decimal.TryParse(maxcMText, out maxcM);
            // Same bound handling as the gather: a missing or zero maximum becomes 99999, and
            // reversed bounds are swapped on dc.
            if (maxcM == Decimal.Zero) maxcM = 99999;
            dc.maxcM = maxcM;
            if (dc.mincM > dc.maxcM)
            {
                var t = dc.mincM;
                dc.mincM = dc.maxcM;
                dc.maxcM = t;
            }

            labelStatus.Text = "Running reports...";
            labelStatus.Foreground = CommonFields.GreenTextColor;
            await Task.Yield();

            var progressReport = new Progress<ProgressClass>(i =>
            {
                var percent = (float)i.percent;
                gridStatus.IsVisible = true;
                labelStatus.Text = $"Running report {i.message} — {percent:N1}% complete ({i.cnt} of {i.tot})";
                DNAProgressBar.Value = (double)percent / 100;
            });

            // The locally parsed mincM and maxcM are passed here, not the values stored on dc.
            await DoReportWork(pi.guid, token, progressReport, pi.name, mincM, maxcM, filter);
            await Task.Yield();
        }
        catch (OperationCanceledException)
        {
            gridStatus.IsVisible = true;
            labelStatus.Text = "Canceled running report.";
            labelStatus.Foreground = CommonFields.RedTextColor;
            Buttons_On();
            await Task.Yield();
            return;
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gather,
                "Error running Ancestry reports", "RunReports");

            await Task.Yield();
            gridStatus.IsVisible = true;
            labelStatus.Text = ex.Message;
            labelStatus.Foreground = CommonFields.RedTextColor;
            await Task.Delay(15000);
            Buttons_On();
            await Task.Yield();
            return;
        }
        finally
        {
            _cancelWork = null;
        }
        gridStatus.IsVisible = true;
        labelStatus.Text = "Finished creating Ancestry reports.";
        labelStatus.Foreground = CommonFields.GreenTextColor;
        Buttons_On();
        await Task.Yield();
    }

    /// <summary>
    /// DoMatchWork, DoReportWork and DoGFSyncWork only forward to dc, so dc must have been created
    /// by a login or logout before any of them runs.
    /// </summary>
    private async Task DoMatchWork(string guid, CancellationToken token, IProgress<ProgressClass> progressReport)
    {
        await dc.GatherMatches(guid, token, progressReport);
    }

    private async Task DoReportWork(string guid, CancellationToken token, IProgress<ProgressClass> progressReport,
        string name, decimal mincM, decimal maxcM, string? filter = null)
    {
        await dc.RunReports(guid, token, progressReport, name, mincM, maxcM, filter);
    }

    private async Task DoGFSyncWork(string guid, string gfToken, CancellationToken token,
        IProgress<ProgressClass> progressReport, decimal mincM, decimal maxcM, bool includeICW)
    {
        await dc.SyncToGF(guid, gfToken, token, progressReport, mincM, maxcM, includeICW);
    }

    /// <summary>
    /// Has no effect when no cancellable run is in progress, because every run clears _cancelWork
    /// when it ends.
    /// </summary>
    private void Cancel_Clicked(object sender, RoutedEventArgs e)
    {
        if (_cancelWork != null)
        {
            _cancelWork();
        }
    }

    private async void Reset_Clicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Which data is reset comes from the first style class of the button that raised the
            // event. A button with no class passes null.
            var btn = (Button)sender;
            // profileList is null before any login, and the resulting exception is caught below
            // and shown as a reset error.
            var pi = profileList[comboProfile.SelectedIndex];

            await dc.Reset(pi.guid, btn.Classes.FirstOrDefault());
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gather,
                "Error resetting Ancestry data", "Reset");

            gridStatus.IsVisible = true;
            labelStatus.Text = "Error resetting Ancestry data.";
            labelStatus.Foreground = CommonFields.RedTextColor;
        }
    }

    /// <summary>
    /// Each switch handler writes the new state straight to AppSettings and logs the change once
    /// the page is constructed.
    /// </summary>
    private void SwitchAutoReport_Toggled(object sender, RoutedEventArgs e)
    {
        AppSettings.Instance.AAutoReport = SwitchAutoReport.IsChecked.GetValueOrDefault();
        LogSettingChanged($"AutoReport = {AppSettings.Instance.AAutoReport}");
    }

    private void SwitchSegmentInfo_Toggled(object sender, RoutedEventArgs e)
    {
        AppSettings.Instance.AGatherSegmentInfo = SwitchSegmentInfo.IsChecked.GetValueOrDefault();
        LogSettingChanged($"Segments = {AppSettings.Instance.AGatherSegmentInfo}");
    }

    private void SwitchICW_Toggled(object sender, RoutedEventArgs e)
    {
        AppSettings.Instance.AGatherICW = SwitchICW.IsChecked.GetValueOrDefault();
        LogSettingChanged($"ICW = {AppSettings.Instance.AGatherICW}");
    }

    private void SwitchTree_Toggled(object sender, RoutedEventArgs e)
    {
        // Unlike the other switches, an indeterminate (null) tree switch counts as on.
        AppSettings.Instance.AGatherTree = SwitchTree.IsChecked.GetValueOrDefault(true);
        LogSettingChanged($"Tree = {AppSettings.Instance.AGatherTree}");
    }

    private void SwitchEthnicity_Toggled(object sender, RoutedEventArgs e)
    {
        AppSettings.Instance.AGatherEthnicity = SwitchEthnicity.IsChecked.GetValueOrDefault();
        LogSettingChanged($"Ethnicity = {AppSettings.Instance.AGatherEthnicity}");
    }

    private void SwitchForceRefresh_Toggled(object sender, RoutedEventArgs e)
    {
        AppSettings.Instance.AForceRefresh = SwitchForceRefresh.IsChecked.GetValueOrDefault();
        LogSettingChanged($"ForceRefresh = {AppSettings.Instance.AForceRefresh}");
    }

    private void RefreshDays_Changed(object sender, RoutedEventArgs e)
    {
        // Text that is not a whole number is ignored, so the previous threshold stays in
        // AppSettings.
        if (int.TryParse(txtRefreshDays.Text, out int days))
        {
            AppSettings.Instance.ARefreshDaysThreshold = days;
            LogSettingChanged($"RefreshDays = {days}");
        }
    }
}
