/*
 * Drives a gather page that logs a user in to 23andMe through an embedded browser, then reads
 * their DNA match data from it. Navigation-finished events carry page HTML. Network events carry
 * AJAX bodies, which are buffered per URL across chunks and handed to the shared MeAnd23Parse
 * instance when the request completes. The relatives-page navigation completes login: it reads the
 * profile id, name and the account's other profiles with their Premium+ entitlement, fills the
 * profile combo and sets readyToProcess. Only after that do later pages reach the parser. The
 * gather and report buttons copy the toggle switches into the parser, run its long tasks with a
 * cancel token and progress reporter, and then update the kit summary. Cloudflare challenges, 429
 * responses and session expiry are shown to the user and signalled back to the parser.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DatabaseCore;
using AlnoTro.Logging;
using AlnoTro.Services;
using AlnoTro.Utilities;
using AlnoTro.ViewModels;
using DNAParse;
using DotNetBrowser.Browser;
using DotNetBrowser.Handlers;
using DotNetBrowser.Navigation.Events;
using DotNetBrowser.Net;
using DotNetBrowser.Net.Events;
using DotNetBrowser.Net.Handlers;

namespace AlnoTro.Views.Gather;

/// <summary>
/// Interaction logic for MeAnd23GatherPage.xaml
/// </summary>
public partial class MeAnd23GatherPage : UserControl
{
    // AJAX RESPONSE COLLECTOR
    // A single AJAX response can arrive in several ResponseBytesReceived chunks.
    // We collect the data per URL and reassemble it before processing.
    private static readonly Dictionary<string, StringBuilder> AjaxRequests = new();
    /// <summary>
    /// Guards both AjaxRequests and AjaxDecoders. Both dictionaries are static, so every instance
    /// of this page shares the same buffers and lock.
    /// </summary>
    private static readonly object _ajaxLock = new();
    /// <summary>
    /// One UTF-8 decoder per buffered URL, so a character split across chunks is kept whole.
    /// Guarded by _ajaxLock.
    /// </summary>
    private static readonly Dictionary<string, Decoder> AjaxDecoders = new();

    // Retry-After values from HTTP responses, captured by URL in the ReceiveHeadersHandler
    // so the 429 RequestCompleted event can forward the server's backoff hint to MeAnd23Parse.
    private static readonly ConcurrentDictionary<string, int> _retryAfterByUrl = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Key passed to GetOrCreateBrowser in the constructor to obtain this page's browser.
    /// </summary>
    private static readonly string BROWSER_ID = "23andme";

    /// <summary>
    /// Starts as a parameterless parser so the field is never null. If the constructor's try fails
    /// before the real parser is built, the event subscriptions at the end of the constructor still
    /// attach to this placeholder.
    /// </summary>
    private MeAnd23Parse _mel = new MeAnd23Parse();

    /// <summary>
    /// Written by GatherICW from the combo's selected item and read by DoICWWork for both ICW
    /// passes.
    /// </summary>
    protected string shareId = string.Empty;

    // Cloudflare challenge tracking
    private string _cloudflareFailedUrl = string.Empty;
    /// <summary>
    /// Cancels the token of the job that is running. Matches_Click and RunReport set it, and their
    /// finally blocks clear it. Cancel_Click does nothing while it is null.
    /// </summary>
    private Action? _cancelWork;
    /// <summary>
    /// Filled on the relatives-page login and used as the combo's ItemsSource, so
    /// comboProfile.SelectedIndex indexes straight into it. It is null until the first login is
    /// processed.
    /// </summary>
    private List<ProfileItem>? _profileList;
    /// <summary>
    /// False until the login branch of WebPage_webviewNavigated has run once. While false,
    /// navigated HTML is not passed to the parser and the relatives page is treated as a login.
    /// Login, logout and session expiry reset it.
    /// </summary>
    private bool readyToProcess;

    // Cloudflare challenge handling
    private bool _waitingForCloudflareResolution = false;

    // Set while the profile list is being populated programmatically
    private bool _suppressProfileChange = false;

    // Whether the logged-in profile is Premium+ — gates the chromosome gather, as 23andMe only
    // serves the long-range data to paying subscribers. Flipped off again when logging out.
    private bool _isSubscriber;
    /// <summary>
    /// Makes the raw membership-field dump happen once per page instance, however many times the
    /// relatives page is revisited.
    /// </summary>
    private bool _entitlementFieldsLogged;

    /// <summary>
    /// Shared browser used by the embedded view, login and logout navigation, and the parser. It
    /// stays null if creation fails, and the navigation handler reports that to the user.
    /// </summary>
    private IBrowser? _browser;
    /// <summary>
    /// Ensures OnLoaded attaches the embedded view and the URL-bar handler only once, even when
    /// Loaded fires again.
    /// </summary>
    private bool _browserViewInitialized;
    /// <summary>
    /// Network of the named engine profile. Its events and header handler are wired only when that
    /// profile exists.
    /// </summary>
    private INetwork? _network;

    // Constructor
    public MeAnd23GatherPage()
    {

        // Must run first, because every statement below touches controls that are declared in the
        // markup.
        InitializeComponent();

        // Bindings in the markup resolve against the page itself rather than a separate view
        // model.
        DataContext = this;

        // Disable buttons until login completes
        buttonGatherMatches.IsEnabled = false;
        buttonRunReport.IsEnabled = false;
        buttonCancel.IsEnabled = false;

        // Set to auto run report flag
        ToggleSwitchAutoReport.IsChecked = AppSettings.Instance.TAutoReport;

        // Chromosome is off until we confirm the profile is Premium+
        ToggleSwitchChromosome.IsChecked = false;

        // ICW gathering starts on at every construction, while triangulation and auto report are
        // restored from saved settings.
        ToggleSwitchICW.IsChecked = true;
        ToggleSwitchTriag.IsChecked = AppSettings.Instance.TGatherTriag;

        // Show database being used
        RefreshFolderStatus();

        // Initialize browser and network references
        try
        {
            // Everything from here to the parser setup sits in one try. A failure leaves _mel as
            // the placeholder and leaves the browser and network handlers unwired.
            _browser = AlnoTro.Behaviors.BrowserManager.Instance.GetOrCreateBrowser(BROWSER_ID);


            if (_browser != null)
            {
                // Network events are wired only when the "AlnoTro" profile exists. Without it, no
                // AJAX bodies are captured, and only navigation-finished HTML reaches the parser.
                var profile = _browser.Engine.Profiles.FirstOrDefault(x => x.Name == "AlnoTro");

                // Without this profile, no AJAX bodies and no Retry-After values are captured.
                // Only navigation-finished HTML reaches the parser.
                if (profile != null)
                {
                    _network = profile.Network;

                    // Subscribe to events on browser and network after creation
                    _browser.Navigation.NavigationFinished += WebPage_webviewNavigated;
                    // Chunks accumulate here per URL. WebPage_RequestCompleted later removes the
                    // whole buffer and parses it, so the two handlers must agree on the URL key.
                    _network.ResponseBytesReceived += WebPage_ResponseReceived;
                    _network.RequestCompleted += WebPage_RequestCompleted;

                    // Inspects every response's headers to record a Retry-After value for the URL.
                    // It then hands the same headers back unchanged, so the response itself is not
                    // altered.
                    _network.ReceiveHeadersHandler = new Handler<ReceiveHeadersParameters, ReceiveHeadersResponse>(parameters =>
                    {
                        try
                        {
                            var url = parameters.UrlRequest.Url;

                            foreach (var header in parameters!.Headers)
                            {
                                if (header.Name.Equals("Retry-After", StringComparison.OrdinalIgnoreCase))
                                {
                                    var rawValue = header.Values.FirstOrDefault();
                                    // Only a positive integer number of seconds is kept. For
                                    // example, "30" stores 30, while "0", a negative value or a
                                    // date form fails the test and stores nothing. A later value
                                    // for the same URL overwrites an earlier one.
                                    if (rawValue != null && int.TryParse(rawValue, out var seconds) && seconds > 0)
                                        _retryAfterByUrl[url] = seconds;
                                }
                            }

                            // Overriding with the original list passes the headers through
                            // unchanged.
                            return ReceiveHeadersResponse.OverrideHeaders(parameters!.Headers.Cast<HttpHeader>().ToList());
                        }
                        catch
                        {
                            // Even if reading the headers throws, the same headers are returned,
                            // so a bad header never stops the response.
                            return ReceiveHeadersResponse.OverrideHeaders(parameters!.Headers.Cast<HttpHeader>().ToList());
                        }
                    });
                }
            }

            // Replaces the placeholder with a parser bound to the configured database folder and
            // name, the token and the browser. WebLogin_Click builds another such instance later.
            _mel = new MeAnd23Parse(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName,
                AppSettings.Instance.Token, _browser);
            _mel.Init();
        }
        catch (Exception ex)
        {
            // The error is only logged. The page still opens, and the login and gather paths
            // handle a null browser on their own.
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.UI, "Error initializing browser profile in constructor", "Constructor");
        }

        // Subscribe to Cloudflare challenge events
        _mel.CloudflareChallengeDetected += OnCloudflareChallengeDetected;

        // Subscribe to session expired events
        _mel.SessionExpired += OnSessionExpired;

    }

    /// <summary>
    /// The embedded BrowserView can only be attached once the control is in the visual tree, which
    /// is why this work waits for Loaded rather than running in the constructor.
    /// </summary>
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        RefreshFolderStatus();

        // Initialize embedded BrowserView after it's attached to visual tree
        if (!_browserViewInitialized && _browser != null)
        {
            try
            {
                MeAnd23BrowserView.InitializeFrom(_browser);
                // A second NavigationFinished subscriber, separate from the parsing one, that only
                // mirrors the current address into the URL bar.
                _browser.Navigation.NavigationFinished += OnNavigationFinishedUrlDisplay;
                _browserViewInitialized = true;
                System.Diagnostics.Debug.WriteLine("Browser: Embedded browser view initialized successfully");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Browser: Failed to initialize embedded browser view: {ex.Message}");
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.UI, "Error initializing embedded browser", nameof(OnLoaded));
            }
        }
    }

    /// <summary>
    /// Updates the URL bar with the current page URL after navigation.
    /// </summary>
    private void OnNavigationFinishedUrlDisplay(object sender, NavigationFinishedEventArgs args)
    {
        // Posted so the text box is only touched on the UI thread.
        Dispatcher.UIThread.Post(() => BrowserUrlText.Text = args.Url);
    }

    /// <summary>
    /// Handles Enter key in the URL bar to navigate to the typed URL.
    /// </summary>
    private void AddressBar_KeyDown(object? sender, KeyEventArgs e)
    {
        // Enter with empty or whitespace-only text navigates nowhere, but the key is still marked
        // handled.
        if (e.Key == Key.Enter && _browser is not null)
        {
            var text = BrowserUrlText.Text?.Trim();
            if (!string.IsNullOrEmpty(text))
            {
                // Prepend https:// if no scheme specified
                if (!text.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    text = "https://" + text;

                // Text that already starts with "http", under either scheme, is loaded as typed.
                // Anything else gets an https scheme prefixed before loading.
                _browser.Navigation.LoadUrl(text);
            }
            // Marking the key handled stops Enter from reaching other handlers once the address
            // bar has taken it.
            e.Handled = true;
        }
    }

    private void RefreshFolderStatus()
    {
        // Called from the constructor and again on every Loaded, so a folder or database change
        // made elsewhere shows up when the page is reattached.
        lblFolder.Text = $"You are currently storing your data in '{AppSettings.Instance.DBFolder}' in database file '{AppSettings.Instance.DBName}'.";
    }

    /// <summary>
    /// UI state while a job runs: only Cancel is usable. The profile combo is locked too, so the
    /// selection that a job read from _profileList cannot change under it.
    /// </summary>
    private void Buttons_Off()
    {
        gridStatus.IsVisible = true;
        buttonGatherMatches.IsEnabled = false;
        buttonRunReport.IsEnabled = false;
        buttonCancel.IsEnabled = true;
        DNAProgressBar.IsVisible = true;
        DNAProgressBar.Foreground = CommonFields.GreenFillColor;
        buttonResetChromosome.IsEnabled = false;
        buttonResetICW.IsEnabled = false;
        buttonResetTriag.IsEnabled = false;
        buttonSyncToGF.IsEnabled = false;
        comboProfile.IsEnabled = false;
    }

    /// <summary>
    /// Inverse of Buttons_Off. The chromosome reset button follows the current entitlement rather
    /// than being enabled outright.
    /// </summary>
    private void Buttons_On()
    {
        gridStatus.IsVisible = true;
        buttonGatherMatches.IsEnabled = true;
        buttonRunReport.IsEnabled = true;
        buttonCancel.IsEnabled = false;
        DNAProgressBar.IsVisible = false;
        // Chromosome clear is gated on the profile's entitlement
        buttonResetChromosome.IsEnabled = _isSubscriber;
        buttonResetICW.IsEnabled = true;
        buttonResetTriag.IsEnabled = true;
        comboProfile.IsEnabled = true;
        // The sync button is only turned on here when a token is set. With no token it keeps
        // whatever state it had.
        if (!String.IsNullOrEmpty(AppSettings.Instance.Token))
            buttonSyncToGF.IsEnabled = true;
    }

    /// <summary>
    /// Apply chromosome gathering to what the current profile can actually use. 23andMe only
    /// serves the long-range chromosome data to Premium+ subscribers, so for anyone else the
    /// gather would fail — disabled with a tooltip rather than left as a trap.
    /// </summary>
    private void ApplyChromosomeEntitlement(ProfileItem? profile) {
        // A null profile, or a profile whose IsSubscriber is null or false, is treated as not
        // Premium+.
        var isSub = profile?.IsSubscriber == true;
        _isSubscriber = isSub;

        ToggleSwitchChromosome.IsEnabled = isSub;
        // The switch's checked state is forced to match the entitlement, so a non-subscriber
        // profile always starts unchecked and a subscriber profile always starts checked.
        ToggleSwitchChromosome.IsChecked = isSub;
        buttonResetChromosome.IsEnabled = isSub;

        var tip = ChromosomeTipFor(profile);
        ToolTip.SetTip(ToggleSwitchChromosome, tip);

        // The hint label is only filled when the control exists. It is shown only for
        // non-subscribers who have a reason text.
        if (labelChromosomeHint != null) {
            labelChromosomeHint.Text = tip ?? string.Empty;
            labelChromosomeHint.IsVisible = !isSub && !string.IsNullOrEmpty(tip);
        }
    }

    /// <summary>
    /// Why chromosome gathering is off for the given profile (null when it's available).
    /// 23andMe's Premium+ shows chromosome browser data for the whole account, but the long-range
    /// utility data the tool gathers is only served to the subscribing profile — so switching to
    /// a non-subscriber profile has to be made explicit.
    /// </summary>
    private string? ChromosomeTipFor(ProfileItem? profile) {
        // Has three outcomes. A subscriber gets null. A missing profile or an unknown status gets
        // the not-checked-yet text. A known non-subscriber gets the list of subscriber names, or
        // the no-subscriber text when that list is empty.
        if (profile?.IsSubscriber == true) return null;
        // A null profile also lands here, because profile?.IsSubscriber is then null.
        if (profile?.IsSubscriber == null)
            return "Premium+ status for this profile has not been checked yet. Sign in to 23andMe above, then reselect the profile.";

        // For example, if the list holds A (true), B (false) and C (null) and B is selected, the
        // tip names only A. Names that are empty or whitespace are left out.
        var subscribers = _profileList?
            .Where(p => p.IsSubscriber == true && !string.IsNullOrWhiteSpace(p.name))
            .Select(p => p.name!)
            .ToList();

        if (subscribers is { Count: > 0 })
            return "This profile is not Premium+, so 23andMe does not provide its chromosome data. " +
                   $"Premium+ on this login: {string.Join(", ", subscribers)} — select one above to gather chromosome data.";

        return "Chromosome data is only available to Premium+ subscribers. No profile on this login currently has Premium+.";
    }

    private async void comboProfile_SelectedIndexChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Set while the login code binds the list and selects index 0, so that programmatic
        // selection does not start a profile switch.
        if (_suppressProfileChange)
            return;

        // A stale or negative index is ignored. The index is only non-negative once the list has
        // been bound, so _profileList is set by then.
        if (comboProfile.SelectedIndex >= 0 && comboProfile.SelectedIndex < _profileList!.Count)
        {
            var selectedProfile = _profileList[comboProfile.SelectedIndex];
            var id = selectedProfile.guid;
            var name = selectedProfile.name;
            // The handler is already on the UI thread, so Post only queues the id display behind
            // the current work.
            Dispatcher.UIThread.Post(() => textGMP.Text = id);
            // Updates the chromosome switch, reset button and hint for the newly picked profile
            // before any switch is attempted.
            ApplyChromosomeEntitlement(selectedProfile);

            // An id of "0" skips the switch; only the displayed id and entitlement change.
            if (id != "0")
            {
                // Switching profiles drives the page's profile switcher, which reloads the tab onto
                // the new profile's relatives page.
                var cts = new CancellationTokenSource();
                // This token source is local and not stored in _cancelWork, so the Cancel button
                // does not reach the profile switch.
                var cancellationToken = cts.Token;

                // The parser's profile id and name are set before ChangeProfile, so the relatives
                // page that follows is recorded against the new profile.
                _mel.psid = id;
                _mel.profileName = name;

                // Expand the browser area so the switch is visible
                BrowserArea.IsExpanded = true;
                BrowserStatusText.Text = "Switching profile...";
                labelStatus.Text = "Switching to profile " + name + "...";
                labelStatus.Foreground = CommonFields.GreenTextColor;
                gridStatus.IsVisible = true;

                // Wait for the incoming relatives page to finish processing, so the gather
                // that follows works off the new profile's matches
                _mel.ResetMatchProcessing();
                // Match-processing state is reset on the line above before the switch starts. That
                // way the wait below can only be satisfied by processing that comes after this
                // switch.
                await _mel.ChangeProfile(id, cancellationToken);

                // A false result takes the else branch, which tells the user the match list did
                // not arrive and leaves the browser open for them to scroll.
                var switched = await _mel.WaitForMatchProcessingAsync(60000);

                if (switched)
                {
                    // Collapse the browser back to the app — the switch has run to completion
                    BrowserArea.IsExpanded = false;
                    BrowserStatusText.Text = "Match list loaded";
                    // Reports the parser's processed-match count after the wait succeeds.
                    labelStatus.Text = $"Profile switched to {name}. {_mel._matchesProcessed} matches loaded.";
                    labelStatus.Foreground = CommonFields.GreenTextColor;
                }
                else
                {
                    labelStatus.Text = "Profile switched to " + name + ". Match list not received — try scrolling the Relatives page.";
                    labelStatus.Foreground = CommonFields.RedTextColor;
                }
            }

            // Runs for every valid index, including the "0" id, so the status area is visible
            // after any selection.
            gridStatus.IsVisible = true;
        }
    }

    private async void Matches_Click(object? sender, RoutedEventArgs e)
    {
        // First gather of this session — mark the grid so it reloads fresh once the kit lands.
        MainViewModel.Instance.MarkFirstGatherStarted();

        // The steps below run in order: lock the buttons, start a two-second status timer, copy
        // the toggles into the parser, run the gather, and then update the kit summary on success,
        // cancel or error.
        AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI,"Gather started", nameof(Matches_Click));

        Buttons_Off();

        labelStatus.Text = "Gathering 23andMe data...";
        labelStatus.Foreground = CommonFields.GreenTextColor;

        // Yielding lets the UI render the disabled buttons and status text before the long work
        // begins.
        await Task.Yield();

        // Enable the browser area
        BrowserArea.IsExpanded = true;

        // Declared outside the try so the cancel and error paths can still update the kit summary.
        // It stays null if reading the selection throws, and then the summary update is skipped.
        ProfileItem? profileItem = null;
        try
        {
            var cts = new CancellationTokenSource();
            // Cancel_Click reaches this token source only through this delegate. It works only
            // while the gather runs, because the finally block clears it.
            _cancelWork = () => { cts.Cancel(); };


            // Progress was created on the UI thread, so its callback runs there and can touch
            // controls. For example, percent 42.5, cnt 85 and tot 200 shows "42.5% complete (85 of
            // 200)" and sets the bar to 0.425.
            var progressReport = new Progress<ProgressClass>(i =>
            {
                var percent = i.percent;
                gridStatus.IsVisible = true;

                // Display status message if provided, otherwise default
                if (!string.IsNullOrEmpty(i.message))
                    labelStatus.Text = $"{i.message} — {percent:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
                else
                    labelStatus.Text = $"Gathering matches — {percent:N1}% complete ({i.cnt:N0} of {i.tot:N0})";

                // The bar is driven on a 0 to 1 scale, so the percent is divided by 100.
                DNAProgressBar.Value = percent / 100;
            });

            var token = cts.Token;
            // With no selection the index is -1. With no login the list is null. Either way this
            // throws into the generic catch below with profileItem still null.
            profileItem = _profileList![comboProfile.SelectedIndex];
            // Calls GetStatus every 2000 ms on a timer thread for the ICW and chromosome rows.
            // Disposing it when the block ends stops the ticks.
            using (var timer = new System.Timers.Timer(2000))
            {
                timer.Elapsed += GetStatus;
                timer.AutoReset = true;
                timer.Enabled = true;

                // The profile and every Run flag are copied from the controls once, at the start.
                // Changing a switch mid-gather has no effect on the running job.
                _mel.psid = profileItem.guid;
                _mel.profileName = profileItem.name;

                // Set processing type flags
                _mel.RunChromo = ToggleSwitchChromosome.IsChecked == true;
                _mel.RunICW = ToggleSwitchICW.IsChecked == true;
                _mel.RunHaplogroups = ToggleSwitchHaplogroup.IsChecked == true;
                _mel.RunAncestryComposition = ToggleSwitchAncestryComposition.IsChecked == true;
                _mel.RunFamilyTree = ToggleSwitchFamilyTree.IsChecked == true;
                _mel.RunTriag = ToggleSwitchTriag.IsChecked == true;

                try
                {
                    // DoMatchWork passes the token and reporter straight to the parser's
                    // GatherAdditionalData.
                    await DoMatchWork(token, progressReport);
                    await Task.Yield();
                }
                catch (OperationCanceledException)
                {
                    // The timer is stopped, then the exception is rethrown so the outer cancel
                    // handler restores the UI and updates the summary.
                    timer.Enabled = false;
                    throw;
                }
                catch (Exception ex)
                {
                    // Other errors are not rethrown. The message stays on screen for 15 seconds,
                    // then control falls through to the normal finish path: the summary is updated
                    // and an auto report runs if it is enabled.
                    timer.Enabled = false;
                    gridStatus.IsVisible = true;
                    labelStatus.Text = ex.Message;
                    labelStatus.Foreground = CommonFields.RedTextColor;
                    await Task.Delay(TimeSpan.FromSeconds(15));
                    await Task.Yield();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The status text is set three times on this path: "Canceled", then "Updating kit
            // summary..." during the database call, then "Canceled" again.
            gridStatus.IsVisible = true;
            labelStatus.Text = "Canceled gathering 23andMe data.";
            labelStatus.Foreground = CommonFields.GreenTextColor;

            // Update rollup table even on cancellation
            labelStatus.Text = "Updating kit summary...";
            await Task.Yield();
            if (profileItem != null)
            {
                try
                {
                    var db = await Database.Get();
                    // The summary is refreshed even after a cancel, so whatever was gathered
                    // before the cancel is reflected. A failure here is only logged.
                    await db.UpdateKitSummary("23andMe", profileItem.guid);
                }
                catch (Exception updateEx)
                {
                    AppInsightsLogger.LogError(updateEx, AppInsightsLogger.ServiceArea.Database, "Failed to update kit summary rollup table after cancel", "UpdateKitSummary");
                }
            }

            labelStatus.Text = "Canceled gathering 23andMe data.";
            Buttons_On();
            await Task.Yield();
            return;
        }
        catch (Exception ex)
        {
            // Only errors outside the inner try reach this handler, such as the profile lookup or
            // timer setup. Errors from DoMatchWork itself are handled inside.
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.UI, "Error gathering 23andMe data", nameof(Matches_Click));
            gridStatus.IsVisible = true;
            labelStatus.Text = "Error gathering 23andMe data.";
            labelStatus.Foreground = CommonFields.RedTextColor;

            // Update rollup table even on error
            labelStatus.Text = "Updating kit summary...";
            await Task.Yield();
            if (profileItem != null)
            {
                try
                {
                    var db = await Database.Get();
                    await db.UpdateKitSummary("23andMe", profileItem.guid);
                }
                catch (Exception updateEx)
                {
                    AppInsightsLogger.LogError(updateEx, AppInsightsLogger.ServiceArea.Database, "Failed to update kit summary rollup table after error", "UpdateKitSummary");
                }
            }

            labelStatus.Text = "Error gathering 23andMe data.";
            Buttons_On();
            await Task.Yield();
            return;
        }
        finally
        {
            // Runs on every exit path, so after any gather ends a Cancel click has nothing to
            // cancel.
            _cancelWork = null;
        }

        // Hides the ICW and chromosome rows that GetStatus may have shown during the run.
        labelStatusICW.IsVisible = false;
        DNAProgressICW.IsVisible = false;
        labelStatusChromo.IsVisible = false;
        DNAProgressChromo.IsVisible = false;

        gridStatus.IsVisible = true;
        labelStatus.Text = "Finished gathering 23andMe data.";
        labelStatus.Foreground = CommonFields.GreenTextColor;

        // Update rollup table after gathering completes
        labelStatus.Text = "Updating kit summary...";
        await Task.Yield();
        if (profileItem != null)
        {
            try {
                var db = await Database.Get();
                // Same summary refresh as on the cancel and error paths, keyed by "23andMe" and
                // the profile id. A failure is only logged.
                await db.UpdateKitSummary("23andMe", profileItem.guid);
            }
            catch (Exception updateEx)
            {
                AppInsightsLogger.LogError(updateEx, AppInsightsLogger.ServiceArea.Database, "Failed to update kit summary rollup table", "UpdateKitSummary");
            }
        }

        labelStatus.Text = "Finished gathering 23andMe data.";
        // The buttons are re-enabled before the auto report. RunReport then turns them off again
        // for its own run.
        Buttons_On();
        await Task.Yield();

        if (ToggleSwitchAutoReport.IsChecked == true)
            await RunReport();
    }

    /// <summary>
    /// Runs on a timer thread every two seconds during a gather. It reads the parser's progress
    /// values and posts control updates to the UI thread. Any exception, such as a missing key in
    /// PCValues, is swallowed so the timer keeps ticking.
    /// </summary>
    private void GetStatus(object? stateinfo, ElapsedEventArgs e)
    {
        var dc = _mel;
        try
        {
            // A negative ICW total posts nothing, so the row keeps its last state. A zero total
            // hides the row. The total is checked again inside the post because it can change
            // before the post runs.
            if (dc.PCValues["ICW"].tot >= 0)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    if (dc.PCValues["ICW"].tot > 0)
                    {
                        DNAProgressICW.IsVisible = true;
                        // Multiplying by 1d makes the division floating point. For example, cnt 30
                        // and tot 120 gives 0.25 rather than a truncated 0.
                        DNAProgressICW.Value = 1d * dc.PCValues["ICW"].cnt / dc.PCValues["ICW"].tot;
                        labelStatusICW.Text = dc.PCValues["ICW"].message;
                        labelStatusICW.IsVisible = true;
                    }
                    else
                    {
                        labelStatusICW.Text = "";
                        labelStatusICW.IsVisible = false;
                        DNAProgressICW.IsVisible = false;
                        DNAProgressICW.Value = 0;
                    }
                });
            }

            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // The chromosome row is only touched when chromosome gathering is on. This
                    // path shows or hides the label, but it only ever hides DNAProgressChromo.
                    if (dc.RunChromo)
                    {
                        // A null message would throw here. The inner catch stops that from
                        // escaping the posted action.
                        if (dc.PCValues["Chromosome"].message.Length > 0)
                        {
                            labelStatusChromo.Text = dc.PCValues["Chromosome"].message;
                            labelStatusChromo.IsVisible = true;
                        }
                        else
                        {
                            labelStatusChromo.Text = "";
                            labelStatusChromo.IsVisible = false;
                            DNAProgressChromo.IsVisible = false;
                        }
                    }
                }
                catch
                {
                }
            });
        }
        catch
        {
        }
    }


    private async Task DoMatchWork(CancellationToken token, IProgress<ProgressClass> progressReport)
    {
        // All work is gather chromosome and/or ICW data and populate ancestor/ancestorlink tables used for matching
        await _mel.GatherAdditionalData(token, progressReport);
    }

    private async Task GatherICW(CancellationToken token)
    {
        // Get gmp from combobox
        ProfileItem item = (ProfileItem)comboProfile.SelectedItem!;
        // Stored in the field because DoICWWork reads shareId rather than taking the id as a
        // parameter.
        shareId = item.guid;

        var progressReport = new Progress<ProgressClass>(i =>
        {
            var percent = i.percent;
            gridStatus.IsVisible = true;
            // Uses the same 0 to 1 bar scale as the main gather, but with an ICW-only label.
            labelStatus.Text = $"Gathering ICW — {percent:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
            DNAProgressBar.Value = percent / 100;
        });

        await DoICWWork(token, progressReport);
        await Task.Yield();
    }

    /// <summary>
    /// Runs the two ICW passes in sequence with the same token and reporter. A cancel during the
    /// first pass stops the second from starting.
    /// </summary>
    private async Task DoICWWork(CancellationToken token, IProgress<ProgressClass> progressReport)
    {
        // Gather ICW from matched relatives
        await _mel.GatherICW(shareId, false, token, progressReport);

        // Gather ICW from unmatched relatives
        await _mel.GatherICWNew(shareId, false, true, token, progressReport);
    }

    private async void GFSync_Click(object? sender, RoutedEventArgs e)
    {
        await Task.CompletedTask;
    }

    private async void Report_Click(object? sender, RoutedEventArgs e)
    {
        await RunReport();
    }

    /// <summary>
    /// Locks the buttons, reads the selected profile, copies the report flags into the parser and
    /// runs its reports under a new cancel token. It then restores the buttons on every exit path.
    /// </summary>
    private async Task RunReport()
    {
        Buttons_Off();
        // Buttons_Off shows the progress bar, which is hidden again here. The progress callback
        // below updates the bar's value and the label, but only the label is visible during
        // reports.
        DNAProgressBar.IsVisible = false;

        await Task.Yield();

        try
        {
            // Read inside the try, so an empty profile list or no selection goes to the error
            // path below and the buttons are turned back on.
            string g = _profileList![comboProfile.SelectedIndex].guid;

            var cts = new CancellationTokenSource();
            // Exposes the report's token to Cancel_Click, just as the gather does.
            _cancelWork = () => { cts.Cancel(); };

            var progressReport = new Progress<ProgressClass>(i =>
            {
                var percent = i.percent;
                gridStatus.IsVisible = true;
                labelStatus.Text = $"Running Reports — {percent:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
                DNAProgressBar.Value = percent / 100;
            });

            var token = cts.Token;
            // RunAncestryComposition is not set here, so it keeps whatever value the last gather
            // gave it. RunTree is always turned off for reports.
            _mel.RunChromo = ToggleSwitchChromosome.IsChecked == true;
            _mel.RunICW = ToggleSwitchICW.IsChecked == true;
            _mel.RunHaplogroups = ToggleSwitchHaplogroup.IsChecked == true;
            _mel.RunFamilyTree = ToggleSwitchFamilyTree.IsChecked == true;
            _mel.RunTriag = ToggleSwitchTriag.IsChecked == true;
            _mel.RunTree = false;

            // Reports run for the selected profile's id; the token and reporter work as in the
            // gather.
            await _mel.RunReports(g, token, progressReport, 0.0M, 99999);
            await Task.Yield();

            // On success this text is replaced by "Finished creating reports." once the finally
            // block has run.
            labelStatus.Text = "Finished Creating Reports.";
            labelStatus.Foreground = CommonFields.GreenTextColor;

            await Task.Yield();
        }
        catch (OperationCanceledException)
        {
            gridStatus.IsVisible = true;
            labelStatus.Text = "Canceled running reports.";
            // Unlike a cancelled gather, a cancelled report shows its message in red.
            labelStatus.Foreground = CommonFields.RedTextColor;
            Buttons_On();

            await Task.Yield();
            return;
        }
        catch (Exception ex)
        {
            // Any failure from the profile lookup or RunReports lands here and re-enables the
            // buttons.
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.UI, "Error creating reports", nameof(RunReport));
            gridStatus.IsVisible = true;
            labelStatus.Text = "Error writing ICW file.";
            labelStatus.Foreground = CommonFields.RedTextColor;
            Buttons_On();

            await Task.Yield();
            return;
        }
        finally
        {
            // Clears the cancel delegate on every exit, so a later Cancel click does nothing.
            _cancelWork = null;
        }

        // Reached only when RunReports completes without throwing, because both catch blocks
        // return.
        gridStatus.IsVisible = true;
        labelStatus.Text = "Finished creating reports.";
        labelStatus.Foreground = CommonFields.GreenTextColor;
        Buttons_On();

        await Task.Yield();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // Null when no gather or report is running, in which case the click does nothing.
        if (_cancelWork != null)
        {
            // Only requests cancellation. The running job ends when it observes the token, and its
            // handler then restores the buttons.
            _cancelWork();
            DNAProgressBar.IsVisible = false;
        }
    }


    // Handle CloudFlare challenge events - show the browser so the user can complete the verification
    private async void OnCloudflareChallengeDetected(object? sender, string message)
    {
        // The parser raises this event, so the work is marshalled onto the UI thread before any
        // controls are touched.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // Parse the URL from the message (format: "CloudFlare challenge detected at: {url}")
            if (message.Contains("detected at:"))
            {
                // The offset of 12 is the length of "detected at:". For example, "CloudFlare
                // challenge detected at: X" leaves " X", which trims to "X". A message without
                // that marker keeps the previously stored URL.
                _cloudflareFailedUrl = message.Substring(message.IndexOf("detected at:") + 12).Trim();
            }

            // Set flag to indicate we're waiting for CloudFlare resolution
            _waitingForCloudflareResolution = true;

            // Automatically expand browser view to show what's happening
            BrowserArea.IsExpanded = true;

            // Update status message — user needs to solve the challenge
            BrowserStatusText.Text = "⚠️ CLOUDFLARE CHALLENGE - Please complete verification below";
            gridStatus.IsVisible = true;
            labelStatus.Text = "⚠️ CLOUDFLARE CHALLENGE - Please complete verification in Browser View section above";
            labelStatus.Foreground = CommonFields.RedTextColor;

            AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI,$"Cloudflare Challenge: {message}", nameof(OnCloudflareChallengeDetected));
            AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI,$"Failed URL stored for retry: {_cloudflareFailedUrl}", nameof(OnCloudflareChallengeDetected));
        });
    }

    // Session expired — prompt the user to log in again
    private void OnSessionExpired(object? sender, string message)
    {
        // Posted to the UI thread. Clearing readyToProcess makes the next relatives-page
        // navigation run the login branch again instead of parsing.
        Dispatcher.UIThread.Post(() =>
        {
            readyToProcess = false;
            BrowserArea.IsExpanded = true;
            BrowserStatusText.Text = "Session expired — please log in again";

            gridStatus.IsVisible = true;
            labelStatus.Text = message;
            labelStatus.Foreground = CommonFields.RedTextColor;
        });
    }


    /// <summary>
    /// Clears the selected profile's gathered data of the kind named by the button's class:
    /// Chromosome or ICW. Triag clears nothing, as the gather fills no triangulation table.
    /// </summary>
    private void Reset_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing without a Button sender or a valid selection.
        try
        {
            if (sender is not Button ||
                _profileList == null ||
                comboProfile.SelectedIndex < 0 ||
                comboProfile.SelectedIndex >= _profileList.Count)
            {
                return;
            }

            var selectedProfile = _profileList[comboProfile.SelectedIndex];
            // The button's first style class names what to clear. The returned task is discarded,
            // so the catch only covers errors thrown before Reset returns its task.
            _ = _mel.Reset(selectedProfile.guid, ((Button)sender).Classes.FirstOrDefault()!);
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.UI, "Error in Reset_Click", nameof(Reset_Click));
        }
    }

    private void ToggleLogin()
    {
        // Flips the login expander's state rather than forcing it closed.
        LoginArea.IsExpanded = !LoginArea.IsExpanded;
    }

    /// <summary>
    /// Each of these handlers copies its switch into the matching AppSettings field. Of these
    /// settings, the constructor reads back only TAutoReport and TGatherTriag.
    /// </summary>
    private void ToggleSwitchAutoReport_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        AppSettings.Instance.TAutoReport = ToggleSwitchAutoReport.IsChecked == true;
    }

    private void ToggleSwitchChromosome_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        AppSettings.Instance.TGatherChromosome = ToggleSwitchChromosome.IsChecked == true;
    }

    private void ToggleSwitchICW_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        AppSettings.Instance.TGatherICW = ToggleSwitchICW.IsChecked == true;
    }

    private void ToggleSwitchHaplogroup_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        AppSettings.Instance.TGatherHaplogroup = ToggleSwitchHaplogroup.IsChecked == true;
    }

    private void ToggleSwitchAncestryComposition_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        AppSettings.Instance.TGatherAncestryComposition = ToggleSwitchAncestryComposition.IsChecked == true;
    }

    private void ToggleSwitchFamilyTree_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        AppSettings.Instance.TGatherFamilyTree = ToggleSwitchFamilyTree.IsChecked == true;
    }

    private void ToggleSwitchTriag_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        AppSettings.Instance.TGatherTriag = ToggleSwitchTriag.IsChecked == true;
    }

    /// <summary>
    /// Initiates web login by navigating the browser to 23andMe.
    /// 23andMe uses stored cookies for session persistence.
    /// </summary>
    private async void WebLogin_Click(object? sender, RoutedEventArgs e)
    {
        // Clears readyToProcess so the relatives page reached after this login runs the login
        // branch again.
        readyToProcess = false;

        // Recreate MeAnd23Parse with the CURRENT browser
        _mel = new MeAnd23Parse(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName,
            AppSettings.Instance.Token, _browser);

        // Re-subscribe to Cloudflare and session events after recreating the instance
        _mel.CloudflareChallengeDetected += OnCloudflareChallengeDetected;
        // The new instance needs its own subscriptions. The network handlers read the _mel field
        // on each call, so from now on they reach this instance.
        _mel.SessionExpired += OnSessionExpired;

        // Init is awaited before navigation starts, so the parser is set up before any page from
        // this login reaches it.
        await _mel.Init();

        // Show and expand browser view so user can see the login page
        BrowserArea.IsExpanded = true;

        // Just navigate to 23andMe - cookies handle the session
        if (_browser != null)
        {
            // The relatives-page navigation that follows completes the login in
            // WebPage_webviewNavigated.
            await _browser.Navigation.LoadUrl("https://you.23andme.com/");
        }
    }

    private async void WebLogout_Click(object? sender, RoutedEventArgs e)
    {
        readyToProcess = false;
        // Expanded so the user sees the logout page. Its navigation-finished event runs the logout
        // branch, which matches the address exactly.
        BrowserArea.IsExpanded = true;

        if (_browser != null)
        {
            await _browser.Navigation.LoadUrl("https://you.23andme.com/logout/");
        }
    }

    private void WebPage_ResponseReceived(object? sender, DotNetBrowser.Net.Events.ResponseBytesReceivedEventArgs e)
    {
        try
        {
            // The full URL, query included, is the buffer key. The same string must reach
            // WebPage_RequestCompleted for the body to be found.
            var url = e.UrlRequest.Url;

            // Only process 23andme relative/profile AJAX requests
            if (!url.StartsWith("https://you.23andme"))
                return;

            // Check if this is an AJAX request we want to analyze
            if (url.Contains("/family/relatives") ||
                url.Contains("/profile/") ||
                url.Contains("/relatives_in_common/") ||
                url.Contains("/genetic_relationship/") ||
                url.Contains("/family/tree/ajax/") ||
                url.Contains("/family/tree/annotations/") ||
                url.Contains("/family_background/") ||
                url.Contains("/ancestry_composition/") ||
                url.Contains("/reports/segments/") ||
                url.Contains("/family/clustering") ||
                (url.Contains("/ancestry/compute-result/") && url.Contains("haplogroup")))
            {
                // Each URL keeps its own decoder, so a multibyte UTF-8 character split across two
                // chunks is joined before it becomes text.
                var data = e.Data;
                // A chunk with no data adds nothing and creates no buffer.
                if (data == null) return;

                // The decode, the append and the insert must happen under the same lock as the
                // Remove in RequestCompleted, so a chunk is not lost between them.
                lock (_ajaxLock)
                {
                    // Decoding inside the lock keeps the per-URL decoder state in step with the
                    // order in which chunks are appended.
                    string newData = Utf8Chunks.Decode(AjaxDecoders, url, data);

                    // The first chunk for a URL creates its buffer. Later chunks are appended to
                    // it until the request completes.
                    if (AjaxRequests.TryGetValue(url, out var existing))
                    {
                        existing.Append(newData);
                    }
                    else
                    {
                        AjaxRequests[url] = new StringBuilder(newData);
                    }
                }
            }
        }
        catch
        {
            // Ignore errors in response processing
        }
    }

    /// <summary>
    /// Runs once per finished request. It reports a 429 with any stored Retry-After, takes the
    /// URL's buffered body, passes it to the parser, and then collapses the browser when the
    /// relatives list arrives.
    /// </summary>
    private async void WebPage_RequestCompleted(object? s, RequestCompletedEventArgs e)
    {
        var url = e.UrlRequest.Url;

        // Detect upstream 429s — 23andMe returning Too Many Requests. Only react when
        // the URL is 23andme-related so other rate limits don't poke our backoff logic.
        if (e.ResponseCode == 429 && url.Contains("23andme", StringComparison.OrdinalIgnoreCase))
        {
            // Consumes the stored hint, so it is used only once. retryAfter is null when no usable
            // Retry-After header was seen for this URL.
            int? retryAfter = _retryAfterByUrl.TryRemove(url, out var v) ? v : null;
            _mel?.SignalRateLimited(retryAfter);
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.UI, $"HTTP 429 on {url} (retryAfter={retryAfter?.ToString() ?? "n/a"})", nameof(WebPage_RequestCompleted));
        }

        // Retrieve and remove the collected response body for this URL
        StringBuilder? bodyBuilder;
        // The decoder is dropped even when there is no body. The method stops here for URLs that
        // were never buffered, such as those outside the AJAX list or ones that returned no bytes.
        lock (_ajaxLock)
        {
            AjaxDecoders.Remove(url);
            if (!AjaxRequests.Remove(url, out bodyBuilder))
                return;
        }

        // The string is built outside the lock, so a large body does not hold up chunk handling
        // for other URLs.
        string body = bodyBuilder.ToString();

        try
        {
            // Hand the reassembled body to the parser
            await _mel.Process(url, body);
        }
        catch (OperationCanceledException) { /* expected during cancel/reset */ }
        catch (Exception ex)
        {
            // The body length is logged rather than the body, which keeps the size of the entry
            // bounded.
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.UI, $"Error processing AJAX response for {url} (body length: {body.Length})", nameof(WebPage_RequestCompleted));
        }

        // Detect the relatives AJAX request completing — the match list has arrived
        var baseUrl = url.Split('?')[0];
        if (baseUrl.EndsWith("/relatives/ajax/"))
        {
            Dispatcher.UIThread.Post(() =>
            {
                AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI,$"Match list received - collapsing browser and enabling gather button", nameof(WebPage_RequestCompleted));

                // The browser is left open only when the parser's processed-match count is exactly
                // 100.
                if (_mel._matchesProcessed != 100) {
                    BrowserArea.IsExpanded = false;
                    BrowserStatusText.Text = "Match list loaded";
                }
            });
        }
    }


    /// <summary>
    /// Captures the URL, then posts an async action to the UI thread, so the handler itself returns
    /// at once. Challenge handling, the one-time login, logout and parsing all happen in that
    /// action, which checks them in that order.
    /// </summary>
    private async void WebPage_webviewNavigated(object? sender, NavigationFinishedEventArgs e)
    {
        var navigatedUrl = e.Url;
            
        // Dispatch UI updates to main thread
        Dispatcher.UIThread.Post(async () =>
        {
            
            try
            {
                // Check if browser is null before accessing
                if (_browser == null)
                {
                    // Without a browser there is no page to read, so the user is told to restart
                    // and check antivirus.
                    System.Console.WriteLine($"WebPage_webviewNavigated: Browser is null, cannot process navigation");
                    gridStatus.IsVisible = true;
                    labelStatus.Text = "Browser initialization failed. Please restart the application and check that antivirus is not blocking AlnoTro.";
                    labelStatus.Foreground = CommonFields.RedTextColor;
                    return;
                }

                var urlPath = navigatedUrl;

                // CRITICAL: Check CloudFlare challenge FIRST before accessing document
                // to prevent browser crash when accessing document in challenge state
                if (urlPath.Contains("__cf_chl_rt_tk=") || urlPath.Contains("__cf_chl_tk="))
                {
                    AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI,$"⚠️ CLOUDFLARE CHALLENGE TOKEN DETECTED in URL: {urlPath}", nameof(WebPage_webviewNavigated));
                    _mel.RaiseCloudflareChallengeEvent($"CloudFlare challenge detected at: {urlPath.Split('?')[0]}");
                    // Stored without the query, the same as the text passed in the raised event.
                    _cloudflareFailedUrl = urlPath.Split('?')[0];
                    _waitingForCloudflareResolution = true;

                    // Expand browser view and show status
                    BrowserArea.IsExpanded = true;
                    BrowserStatusText.Text = "⚠️ CLOUDFLARE CHALLENGE - Please complete verification";

                    return; // IMPORTANT: Return BEFORE accessing document to prevent crash
                }

                // If we were waiting for CloudFlare resolution, check if challenge has been resolved
                if (_waitingForCloudflareResolution)
                {
                    var cleanUrl = urlPath.Split('?')[0];
                    // Any later navigation to the site host without a challenge token ends the
                    // wait. A challenge page's own address still carries "__cf_chl", so it does
                    // not count.
                    if (cleanUrl.Contains("you.23andme.com") && !urlPath.Contains("__cf_chl"))
                    {
                        AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI,$"✅ CloudFlare challenge resolved! Clean URL: {cleanUrl}", nameof(WebPage_webviewNavigated));
                        BrowserStatusText.Text = "CloudFlare resolved - Resuming...";
                        labelStatus.Text = $"CloudFlare challenge resolved - Resuming gathering...";
                        labelStatus.Foreground = CommonFields.GreenTextColor;

                        _waitingForCloudflareResolution = false;
                        _cloudflareFailedUrl = string.Empty;

                        // Signal that CloudFlare is resolved, allow the pipeline to continue
                        _mel.SignalCloudflareResolved();

                        // Clear status after a delay
                        await Task.Delay(2000);
                        BrowserStatusText.Text = "";
                        return;
                    }
                }

                // Now safe to access document (no CloudFlare challenge in URL)
                var frame1 = _browser.MainFrame;
                if (frame1 == null)
                {
                    System.Console.WriteLine($"WebPage_webviewNavigated: MainFrame is null, cannot access document");
                    gridStatus.IsVisible = true;
                    labelStatus.Text = "Browser error: Unable to access page content. Please restart the application.";
                    return;
                }

                var doc = frame1.Document;
                // A page without a document element is skipped.
                if (doc?.DocumentElement == null)
                    return;

                // The full page markup is read once here. The login branch and the parser both
                // work from this string.
                var content = doc.DocumentElement.OuterHtml;

                try
                {

                    // The parsing path logs every navigated URL that gets this far.
                    AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI, navigatedUrl, nameof(WebPage_webviewNavigated));

                    // Parse profile ID from URL if available (23andMe uses /p/PROFILEID/ format)
                    // Wait for profile data to load before extracting profile info
                    if (navigatedUrl.StartsWith("https://you.23andme.com") &&
                        navigatedUrl.Contains("/family/relatives")  &&
                        !readyToProcess)
                    {
                        string? profileId = null;
                        string? profileName = null;

                        try
                        {
                            // Extract profile ID from URL pattern: /p/{id}/family
                            var urlMatch = System.Text.RegularExpressions.Regex.Match(navigatedUrl, @"/p/([a-f0-9]+)/");
                            if (urlMatch.Success)
                            {
                                profileId = urlMatch.Groups[1].Value;
                                AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI,$"Found profile ID from URL: {profileId}", nameof(WebPage_webviewNavigated));
                            }

                            // Also try to extract from page content - backup method
                            var profileIdPattern = @"window.TTAM.currentProfileId = """;
                            var profileIdIndex = content.IndexOf(profileIdPattern);
                            if (profileIdIndex >= 0)
                            {
                                // For example, if the content holds the pattern followed by
                                // abc123" then startIndex points at 'a', endIndex at the closing
                                // quote, and profileId becomes abc123. An empty value leaves the
                                // URL id in place.
                                var startIndex = profileIdIndex + profileIdPattern.Length;
                                var endIndex = content.IndexOf("\"", startIndex);
                                if (endIndex > startIndex)
                                {
                                    profileId = content.Substring(startIndex, endIndex - startIndex);
                                    AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI,$"Found profile ID: {profileId},Getting Name", nameof(WebPage_webviewNavigated));
                                }
                            }

                            // Wait for profile data to be populated
                            await Task.Delay(5000); // Give JavaScript time to populate
                            try
                            {
                                // Try to extract profile name from the JavaScript-populated element
                                var profileName23 = await frame1.ExecuteJavaScript<string>(
                                    "document.querySelector('[data-mdv-id=\"current-profile-name\"] button.badge-link span')?.innerText || ''"
                                    );

                                if (!string.IsNullOrWhiteSpace(profileName23))
                                {
                                    profileName = profileName23.Trim();
                                    AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI,$"Found profile name: {profileName}", nameof(WebPage_webviewNavigated));
                                }
                                else
                                {
                                    AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI,$"Profile name element not found in DOM", nameof(WebPage_webviewNavigated));
                                }
                            }
                            catch (Exception ex)
                            {
                                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.UI, $"Error executing JavaScript to get profile name", nameof(WebPage_webviewNavigated));
                            }

                            // If we got both profile ID and name, store them and extract full profile list
                            if (!string.IsNullOrEmpty(profileId) && !string.IsNullOrEmpty(profileName))
                            {
                                // Reaching the relatives page clears any pending Cloudflare wait
                                if (_waitingForCloudflareResolution)
                                {
                                    _waitingForCloudflareResolution = false;
                                    _cloudflareFailedUrl = string.Empty;
                                    _mel.SignalCloudflareResolved();
                                    BrowserStatusText.Text = "";
                                }

                                _mel.profileName = profileName;
                                _mel.psid = profileId;

                                // Initialize profile lists
                                if (_profileList == null)
                                    _profileList = [];
                                // Both lists are rebuilt from scratch on each login. They hold the
                                // same ProfileItem objects, so entitlement set on an item in one
                                // is seen through the other.
                                _profileList.Clear();
                                _mel.pil.Clear();

                                // Add the current profile
                                var currentProfile = new ProfileItem()
                                {
                                    guid = profileId,
                                    name = profileName
                                };
                                // The current profile is added first, so it sits at index 0 and
                                // the combo selects it below.
                                _profileList.Add(currentProfile);
                                _mel.pil.Add(currentProfile);

                                // Show the profile ID
                                textGMP.Text = profileId;

                                // Extract all profiles from quickInviteModal script data (silently)
                                bool profilesExtracted = false;
                                try
                                {
                                    // Find the script containing 'quickInviteModal' that has the profiles embedded.
                                    // Entitlement is not gated on consumer_subscription_plus_status, which over-reports;
                                    // only an actual subscription/tier signal counts.
                                    var extractScript =
                                        "(function() {" +
                                        "  var scripts = document.getElementsByTagName('script');" +
                                        "  for (var i = 0; i < scripts.length; i++) {" +
                                        "    var t = scripts[i].text;" +
                                        "    if (t.indexOf('quickInviteModal') === -1) continue;" +
                                        "    var idx = t.indexOf(\"'profiles':\");" +
                                        "    if (idx === -1) idx = t.indexOf('\"profiles\":');" +
                                        "    if (idx === -1) continue;" +
                                        "    var arrStart = t.indexOf('[', idx);" +
                                        "    if (arrStart === -1) continue;" +
                                        "    var depth = 0; var arrEnd = -1;" +
                                        "    for (var j = arrStart; j < t.length; j++) {" +
                                        "      if (t[j] === '[') depth++;" +
                                        "      else if (t[j] === ']') { depth--; if (depth === 0) { arrEnd = j + 1; break; } }" +
                                        "    }" +
                                        "    if (arrEnd > arrStart) {" +
                                        "      try {" +
                                        "        var parsed = JSON.parse(t.substring(arrStart, arrEnd));" +
                                        "        return JSON.stringify(parsed.map(function(p) {" +
                                        "          var tier = (p.service_tier || '') + '';" +
                                        "          var entitled = !!p.is_subscriber || (p.subscription_type != null && p.subscription_type !== '')" +
                                        "            || tier.toLowerCase().indexOf('premium') !== -1 || p.ao_subscription_plus_time_started != null;" +
                                        "          return { id: p.id, name: (p.first_name || '') + ' ' + (p.last_name || ''), is_subscriber: entitled," +
                                        "            raw: { is_subscriber: !!p.is_subscriber, subscription_type: p.subscription_type == null ? null : p.subscription_type + ''," +
                                        "              service_tier: p.service_tier == null ? null : tier, analytics_user_type: p.analytics_user_type == null ? null : p.analytics_user_type + ''," +
                                        "              is_ancestry_only: !!p.is_ancestry_only, ao_plus_started: p.ao_subscription_plus_time_started != null } };" +
                                        "        }));" +
                                        "      } catch(e) {}" +
                                        "    }" +
                                        "  }" +
                                        "  return '[]';" +
                                        "})();";

                                    // The script looks for the script block that mentions
                                    // quickInviteModal. It finds the profiles array by counting
                                    // square brackets from its first '[', parses it, and returns
                                    // id, "first last" name, a combined entitlement flag and the
                                    // raw fields. It returns "[]" when nothing parses.
                                    var profilesJsonResult = await frame1.ExecuteJavaScript<string>(extractScript);

                                    // An empty result leaves profilesExtracted false, so the DOM
                                    // fallback runs.
                                    if (!string.IsNullOrWhiteSpace(profilesJsonResult) && profilesJsonResult != "[]")
                                    {
                                        var root = JsonSerializer.Deserialize<JsonElement>(profilesJsonResult);
                                        foreach (var profileElement in root.EnumerateArray())
                                        {
                                            // A missing id or name makes GetProperty throw. The
                                            // catch then leaves profilesExtracted false, so the
                                            // fallback runs and its duplicate check skips profiles
                                            // already added.
                                            var otherProfileId = profileElement.GetProperty("id").GetString() ?? "";
                                            var otherName = profileElement.GetProperty("name").GetString() ?? "";

                                            bool? premium = null;
                                            if (profileElement.TryGetProperty("is_subscriber", out var preEl))
                                                premium = preEl.GetBoolean();

                                            // The logged-in profile is already in the list, so its
                                            // entry only updates entitlement. A null status leaves
                                            // _isSubscriber unchanged.
                                            if (otherProfileId == profileId)
                                            {
                                                // Record the current profile's entitlement
                                                if (premium != null) _isSubscriber = premium == true;
                                                var currentInList = _profileList.FirstOrDefault(p => p.guid == otherProfileId);
                                                if (currentInList != null) currentInList.IsSubscriber = premium;
                                                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.UI, $"Premium status: is_subscriber={_isSubscriber}", nameof(WebPage_webviewNavigated));
                                            }
                                            else if (!string.IsNullOrEmpty(otherProfileId) && !string.IsNullOrEmpty(otherName))
                                            {
                                                // Add additional profile if not duplicate
                                                var existingProfile = _profileList.FirstOrDefault(p => p.guid == otherProfileId);
                                                // An id that appears twice only updates the
                                                // entitlement of the earlier entry, so no duplicate
                                                // row is added.
                                                if (existingProfile != null)
                                                {
                                                    existingProfile.IsSubscriber = premium;
                                                    continue;
                                                }

                                                var newProfile = new ProfileItem()
                                                {
                                                    guid = otherProfileId,
                                                    name = otherName,
                                                    IsSubscriber = premium
                                                };
                                                _profileList.Add(newProfile);
                                                _mel.pil.Add(newProfile);
                                                AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI,$"Found additional profile: {otherName} (ID: {otherProfileId})", nameof(WebPage_webviewNavigated));
                                            }
                                        }

                                        // Counts only profiles whose entitlement came back true.
                                        // Profiles with a null status count as not entitled here.
                                        var subscribers = _profileList.Count(p => p.IsSubscriber == true);

                                        AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI, $"Profile entitlement map built: {subscribers} of {_profileList.Count} profiles are Premium+", nameof(WebPage_webviewNavigated));
                                        // One-shot per session: dump the raw membership fields so we can see exactly
                                        // which ones 23andMe sets for each account.
                                        if (!_entitlementFieldsLogged)
                                        {
                                            _entitlementFieldsLogged = true;
                                            // Produces one entry per profile, such as "#1
                                            // entitled=True {raw fields}", with " | " between
                                            // entries. An element without raw fields logs "(no
                                            // fields)".
                                            var dump = string.Join(" | ", root.EnumerateArray().Select((pe, i) =>
                                                pe.TryGetProperty("raw", out var raw)
                                                    ? $"#{i + 1} entitled={(pe.TryGetProperty("is_subscriber", out var e) && e.GetBoolean())} {raw.GetRawText()}"
                                                    : $"#{i + 1} (no fields)"));
                                            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.UI,
                                                $"23andMe membership fields ({subscribers} of {root.GetArrayLength()} entitled): {dump}",
                                                "PremiumEntitlement");
                                        }
                                        // Set only after the whole array has been read without an
                                        // exception.
                                        profilesExtracted = true;
                                    }
                                }
                                catch (Exception switcherEx)
                                {
                                    AppInsightsLogger.LogError(switcherEx, AppInsightsLogger.ServiceArea.UI, $"Error extracting profiles from quickInviteModal", nameof(WebPage_webviewNavigated));
                                }

                                // Fallback: Try to extract from DOM profile switcher
                                if (!profilesExtracted)
                                {
                                    // Profiles from the DOM fallback carry no entitlement, so
                                    // IsSubscriber stays null and ChromosomeTipFor gives them the
                                    // not-checked-yet text.
                                    AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI,$"Falling back to DOM profile switcher for profiles", nameof(WebPage_webviewNavigated));
                                    try
                                    {
                                        var extractProfilesScript = @"
                                            (function() {
                                                const profiles = [];
                                                const profileLinks = document.querySelectorAll('.js-list-of-profiles a');
                                                profileLinks.forEach(link => {
                                                    const href = link.getAttribute('href');
                                                    const nameSpans = link.querySelectorAll('.name span');
                                                    if (href && nameSpans.length >= 2) {
                                                        const match = href.match(/\/p\/([a-f0-9]+)\//);
                                                        if (match) {
                                                            const firstName = nameSpans[0].textContent.trim();
                                                            const lastName = nameSpans[1].textContent.trim();
                                                            profiles.push({
                                                                id: match[1],
                                                                name: firstName + ' ' + lastName
                                                            });
                                                        }
                                                    }
                                                });
                                                return JSON.stringify(profiles);
                                            })();
                                        ";

                                        var profilesResult = await frame1.ExecuteJavaScript<string>(extractProfilesScript);

                                        // An empty array of "[]" adds nothing, and the list keeps
                                        // just the current profile.
                                        if (!string.IsNullOrWhiteSpace(profilesResult))
                                        {
                                                var root = JsonSerializer.Deserialize<JsonElement>(profilesResult);
                                                foreach (var profileElement in root.EnumerateArray())
                                                {
                                                    var otherProfileId = profileElement.GetProperty("id").GetString() ?? "";
                                                    var otherName = profileElement.GetProperty("name").GetString() ?? "";

                                                    // Skip if this is the current profile
                                                    if (otherProfileId == profileId)
                                                        continue;

                                                    // Add if not already in list
                                                    if (!string.IsNullOrEmpty(otherProfileId) && !string.IsNullOrEmpty(otherName))
                                                    {
                                                        // The duplicate check by id means profiles already
                                                        // added by a partial first pass are not added twice.
                                                        var existingProfile = _profileList.FirstOrDefault(p => p.guid == otherProfileId);
                                                        if (existingProfile == null)
                                                        {
                                                            var newProfile = new ProfileItem()
                                                            {
                                                                guid = otherProfileId,
                                                                name = otherName
                                                            };
                                                            _profileList.Add(newProfile);
                                                            _mel.pil.Add(newProfile);
                                                            AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI,$"Found additional profile (DOM fallback): {otherName} (ID: {otherProfileId})", nameof(WebPage_webviewNavigated));
                                                        }
                                                    }
                                                }
                                        }
                                    }
                                    catch (Exception switcherEx)
                                    {
                                        AppInsightsLogger.LogError(switcherEx, AppInsightsLogger.ServiceArea.UI, $"Error extracting profiles from DOM fallback", nameof(WebPage_webviewNavigated));
                                    }
                                }

                                // Bind the combobox (silently - suppress SelectionChanged during list population)

                                comboProfile.ItemsSource = null;
                                // Setting null first makes the combo re-read the list. Assigning
                                // the same List instance again would not change the property.
                                comboProfile.ItemsSource = _profileList;
                                _suppressProfileChange = true;
                                comboProfile.SelectedIndex = 0;
                                // Suppression covers only the index set, so the change handler
                                // does not start a switch to the profile that is already current.
                                _suppressProfileChange = false;

                                AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI,$"Total profiles loaded: {_profileList.Count}", nameof(WebPage_webviewNavigated));

                                // Save profiles to database
                                await _mel.SaveProfilesToDatabase();
                            }
                            else if (!string.IsNullOrEmpty(profileId))
                            {
                                // Just store the profile ID if name not available yet
                                _mel.psid = profileId;
                                // Uses the first eight characters of the id as the name. An id
                                // shorter than eight throws, and the outer catch logs it.
                                _mel.profileName = $"Profile {profileId.Substring(0, 8)}"; // Use ID prefix as fallback name
                                textGMP.Text = profileId;
                                AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI,$"Stored profile ID only: {profileId}", nameof(WebPage_webviewNavigated));
                            }

                        }
                        catch (Exception extractEx)
                        {
                            AppInsightsLogger.LogError(extractEx, AppInsightsLogger.ServiceArea.UI, $"Error extracting profile info", nameof(WebPage_webviewNavigated));
                        }
                        // Set after the try whatever extraction found, so the login branch runs
                        // once per login even when the profile read fails.
                        readyToProcess = true;
                        _mel.SetLastLoginTime();
                        _mel.SignalReloginComplete();

                        // Update status to show login is ready
                        gridStatus.IsVisible = true;
                        // profileName is null when extraction failed, and then the generic login
                        // text is shown.
                        if (!string.IsNullOrEmpty(profileName))
                        {
                            var entitledLabel = _isSubscriber ? " (Premium+)" : "";
                            labelStatus.Text = $"Login successful. Profile: {profileName}{entitledLabel}. Waiting for match list...";
                        }
                        else
                        {
                            labelStatus.Text = "Login successful. Waiting for match list...";
                        }
                        labelStatus.Foreground = CommonFields.GreenTextColor;

                        // Wait for match processing to complete before declaring login successful
                        var matchProcessingComplete = await _mel.WaitForMatchProcessingAsync(120000);

                        if (matchProcessingComplete)
                        {
                            AppInsightsLogger.LogInfo( AppInsightsLogger.ServiceArea.UI,$"Match processing complete: {_mel._matchesProcessed} matches", nameof(WebPage_webviewNavigated));

                            // Collapse the browser — everything the login needs has been pulled from the page
                            BrowserArea.IsExpanded = false;
                            BrowserStatusText.Text = "Match list loaded";

                            if (!string.IsNullOrEmpty(profileName))
                            {
                                var entitledLabel = _isSubscriber ? " (Premium+)" : "";
                                labelStatus.Text = $"Login successful. Profile: {profileName}{entitledLabel} — {_mel._matchesProcessed} matches loaded.";
                            }
                            else
                            {
                                labelStatus.Text = $"Login successful. {_mel._matchesProcessed} matches loaded.";
                            }
                        }
                        else
                        {
                            AppInsightsLogger.LogWarning( AppInsightsLogger.ServiceArea.UI,$"Timed out waiting for match list — browser may need interaction", nameof(WebPage_webviewNavigated));
                            labelStatus.Text = "Login successful but match list not received. Try scrolling the Relatives page in the browser.";
                            labelStatus.Foreground = CommonFields.RedTextColor;
                        }

                        // Enable UI buttons
                        Buttons_On();

                        // Premium+ gates chromosome gathering — see ApplyChromosomeEntitlement
                        var loggedIn = _profileList?.FirstOrDefault(p => p.guid == profileId);
                        ApplyChromosomeEntitlement(loggedIn);

                        // This login's profile isn't Premium+ while another profile on the account is —
                        // chromosome gathering stays off until the user switches to a profile that is
                        if (!_isSubscriber && _profileList != null &&
                            _profileList.Any(p => p.IsSubscriber == true))
                            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.UI, "Landed on a non-Premium+ profile while another profile on this login has Premium+ — chromosome disabled until the user switches profile", nameof(WebPage_webviewNavigated));

                        ToggleLogin();
                        return;
                    }
                    else if (navigatedUrl == "https://you.23andme.com/logout/")
                    {
                        // Clears login state, so the next relatives page runs the login branch
                        // again.
                        readyToProcess = false;
                        _isSubscriber = false;
                        gridStatus.IsVisible = true;
                        labelStatus.Text = "Logged out.";
                        labelStatus.Foreground = CommonFields.GreenTextColor;
                        // Buttons_Off leaves Cancel enabled and the progress bar shown.
                        // _cancelWork is null here, so a Cancel click does nothing.
                        Buttons_Off();

                        // No logged-in session, so chromosome gathering goes back to waiting for a
                        // fresh read of any profile's entitlement
                        ToggleSwitchChromosome.IsChecked = false;
                        ToggleSwitchChromosome.IsEnabled = false;
                        // Entitlement is unknown after logout, so the switch is off, disabled and
                        // has no tooltip until the next login reads it.
                        ToolTip.SetTip(ToggleSwitchChromosome, null);
                        return;
                    }
                    // Once logged in, hand the page HTML to the parser
                    if (readyToProcess)
                    {
                        // Every logged-in navigation's full markup goes to the parser. The
                        // relatives page arrives here too after the first login.
                        await _mel.Process(navigatedUrl, content);
                    }

                }
                catch (OperationCanceledException)
                {
                    // A cancellation raised by the parser ends handling of this navigation
                    // quietly.
                    return;
                }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.UI, "Error Getting Profile", nameof(WebPage_webviewNavigated));
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                // The outer handlers also cover the steps before the inner try, such as the
                // challenge check and reading MainFrame and Document.
                return;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.UI, "Error Getting Profile", nameof(WebPage_webviewNavigated));
            }
        });
    }
}
