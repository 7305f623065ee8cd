/*
 * Hosts an embedded browser in which the user signs in to the DNA site. The page watches the
 * browser's network traffic and hands each buffered API response to a LivingDNAParse instance,
 * which builds the profile list and match counts. Response bytes arrive in chunks through
 * ResponseBytesReceived and are stored per URL in static dictionaries under one lock.
 * RequestCompleted then removes that buffer and passes the text to Process. After a match-list
 * response, the page either clicks a Next control by script or, when no pages remain, re-enables
 * the buttons and syncs the profile dropdown. Navigation events drive the post-login redirect, the
 * page-size script and challenge handling, while the Gather and Report runs share one cancel
 * delegate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Logging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DatabaseCore;
using DNAParse;
using Avalonia;
using AlnoTro.Behaviors;
using AlnoTro.Services;
using AlnoTro.Utilities;
using AlnoTro.Logging;
using DotNetBrowser;
using DotNetBrowser.Browser;
using DotNetBrowser.Navigation.Events;
using DotNetBrowser.Net;
using DotNetBrowser.Net.Events;
using DotNetBrowser.Profile;
using System.Text.RegularExpressions;

namespace AlnoTro.Views.Gather;

public partial class LivingDNAGatherPage : UserControl
{
    /// <summary>
    /// Key passed to BrowserManager.GetOrCreateBrowser to obtain the browser instance this page
    /// drives.
    /// </summary>
    private const string BROWSER_ID = "livingdna";
    
    /// <summary>
    /// Holds a delegate that cancels the token source of the gather or report run in progress. Each
    /// run clears it in its finally block, so Cancel_Click does nothing between runs.
    /// </summary>
    private Action? _cancelWork;
    /// <summary>
    /// Starts as a default parser so the event subscriptions at the end of the constructor have a
    /// target even when the try block throws before the configured parser is built.
    /// </summary>
    private LivingDNAParse _ldna = new();
    /// <summary>
    /// Copy of _ldna.pil made by PopulateProfileList. Combo box indexes map straight onto this
    /// list, which is why the selection and report paths range-check SelectedIndex against its
    /// Count.
    /// </summary>
    private List<ProfileItem> _profileList = new();
    /// <summary>
    /// Cleared on login, logout and session expiry.
    /// </summary>
    private bool readyToProcess = false;
    /// <summary>
    /// True while this code sets the combo box itself, so comboProfile_SelectedIndexChanged returns
    /// early instead of starting a profile switch.
    /// </summary>
    private bool _suppressProfileChange = false;
    
    // Embedded browser
    private IBrowser? _browser;
    /// <summary>
    /// Ensures the browser view is bound and the address-bar handler is hooked only once, even if
    /// OnLoaded runs again when the control is reattached.
    /// </summary>
    private bool _browserViewInitialized = false;
    private INetwork? _network;
    /// <summary>
    /// Set when a challenge is seen, either through the parser's event or a challenge token in a
    /// navigated URL. The next navigation to a site URL without a challenge marker clears it and
    /// signals the parser.
    /// </summary>
    private bool _waitingForCloudflareResolution = false;
    /// <summary>
    /// Set by WebLogin_Click. The first later navigation to a site page other than sign-in or
    /// sign-out clears it.
    /// </summary>
    private bool _pendingPostLoginRedirect = false;
    /// <summary>
    /// URL without its query string where the last challenge appeared. It is written when a
    /// challenge is seen and emptied when the challenge is resolved.
    /// </summary>
    private string _cloudflareFailedUrl = string.Empty;

    // AJAX response collection
    private static readonly Dictionary<string, StringBuilder> AjaxRequests = new();
    /// <summary>
    /// Keyed by the full request URL, like AjaxRequests. Being static, both dictionaries are shared
    /// by every instance of this page.
    /// </summary>
    private static readonly Dictionary<string, Decoder> AjaxDecoders = new();
    /// <summary>
    /// Guards every read and write of both dictionaries, since chunk and completion events for
    /// different requests can interleave.
    /// </summary>
    private static readonly object _ajaxLock = new();

    /// <summary>
    /// Disables the action buttons, then obtains the browser, hooks its events when the profile
    /// exists, and replaces the default parser with one configured from AppSettings. Any failure in
    /// that sequence is logged, and the constructor still finishes.
    /// </summary>
    public LivingDNAGatherPage()
    {
        InitializeComponent();
        // Makes XAML bindings resolve against the page's own members.
        DataContext = this;

        // Disable buttons initially
        buttonGatherMatches.IsEnabled = false;
        // Gather and Report stay off until a complete match list has loaded or a run ends through
        // Buttons_On.
        buttonRunReport.IsEnabled = false;
        buttonCancel.IsEnabled = false;

        // Set data folder label
        RefreshFolderStatus();

        // Initialize browser profile
        try
        {
            // A null browser means no events are hooked, OnLoaded skips the view setup, and the
            // parser below receives null.
            _browser = BrowserManager.Instance.GetOrCreateBrowser(BROWSER_ID);
            if (_browser is not null)
            {
                // Network events are hooked only when the profile named "AlnoTro" exists. Without
                // it no responses are collected and the match list never fills.
                var profile = _browser.Engine.Profiles.FirstOrDefault(x => x.Name == "AlnoTro");
                if (profile is not null)
                {
                    // Navigation drives redirects and challenge handling, ResponseBytesReceived
                    // buffers body chunks, and RequestCompleted hands each finished body to the
                    // parser.
                    _network = profile.Network;
                    _browser.Navigation.NavigationFinished += WebPage_webviewNavigated;
                    _network.ResponseBytesReceived += WebPage_ResponseReceived;
                    _network.RequestCompleted += WebPage_RequestCompleted;
                }
            }

            // Create LivingDNA parser with the browser
            _ldna = new LivingDNAParse(AppSettings.Instance.DBFolder, 
                AppSettings.Instance.DBName, 
                AppSettings.Instance.Token, 
                _browser);

            // Init is started here without being awaited.
            _ldna.Init();
        }
        catch (Exception ex)
        {
            // If the browser call throws, _ldna is still the default parser and the subscriptions
            // below attach to it.
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gather, 
                "Error initializing browser profile in constructor", "Constructor");
        }

        // Wire up events
        _ldna.CloudflareChallengeDetected += OnCloudflareChallengeDetected;
        // Placed after the try block so the handlers attach to whichever parser _ldna holds at
        // this point.
        _ldna.SessionExpired += OnSessionExpired;
    }

    /// <summary>
    /// Refreshes the folder text on every load, but binds the browser view at most once.
    /// </summary>
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        RefreshFolderStatus();

        if (!_browserViewInitialized && _browser is not null)
        {
            try
            {
                // Binds the visual browser control to the browser instance obtained in the
                // constructor.
                LivingDNABrowserView.InitializeFrom(_browser);
                // Hook navigation to update URL bar
                _browser.Navigation.NavigationFinished += OnNavigationFinishedUrlDisplay;
                _browserViewInitialized = true;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gather,
                    "Error initializing embedded browser", "OnLoaded");
            }
        }
    }

    private void OnNavigationFinishedUrlDisplay(object? sender, NavigationFinishedEventArgs args)
    {
        // The browser raises this event itself, so the control update is posted to the Avalonia UI
        // thread.
        Dispatcher.UIThread.Post(() =>
        {
            BrowserUrlText.Text = args.Url;
        });
    }

    private void AddressBar_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && _browser is not null)
        {
            string url = BrowserUrlText.Text?.Trim() ?? "";
            if (!string.IsNullOrEmpty(url))
            {
                if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    url = "https://" + url;
                }
                _browser.Navigation.LoadUrl(url);
            }
            // Enter is marked handled even when nothing was loaded.
            e.Handled = true;
        }
    }

    private void RefreshFolderStatus()
    {
        lblFolder.Text = $@"You are currently storing your data in '{AppSettings.Instance.DBFolder}' in database file '{AppSettings.Instance.DBName}'.";
    }

    /// <summary>
    /// Busy state: only Cancel is usable, a green progress bar is shown, and the profile selector
    /// is locked so the selected profile cannot change during a run.
    /// </summary>
    private void Buttons_Off()
    {
        gridStatus.IsVisible = true;
        buttonGatherMatches.IsEnabled = false;
        buttonRunReport.IsEnabled = false;
        buttonCancel.IsEnabled = true;
        DNAProgressBar.IsVisible = true;
        DNAProgressBar.Foreground = Utilities.CommonFields.GreenFillColor;
        comboProfile.IsEnabled = false;
    }

    /// <summary>
    /// Idle state, the reverse of Buttons_Off: Gather, Report and the profile selector are usable
    /// and the progress bar is hidden.
    /// </summary>
    private void Buttons_On()
    {
        gridStatus.IsVisible = true;
        buttonGatherMatches.IsEnabled = true;
        buttonRunReport.IsEnabled = true;
        buttonCancel.IsEnabled = false;
        DNAProgressBar.IsVisible = false;
        comboProfile.IsEnabled = true;
    }

    /// <summary>
    /// Runs only for user-driven changes. It points the parser at the chosen profile, resets its
    /// match processing, asks it to change profile, and waits up to 60000 ms. A true result shows
    /// _matchesProcessed and collapses the browser; false leaves the browser open and shows a red
    /// hint to scroll.
    /// </summary>
    private async void comboProfile_SelectedIndexChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressProfileChange)
            return;

        // An index of -1, such as after ItemsSource is replaced, or one beyond the list, does
        // nothing.
        if (comboProfile.SelectedIndex >= 0 && comboProfile.SelectedIndex < _profileList.Count)
        {
            var pi = _profileList[comboProfile.SelectedIndex];

            var barcode = pi.guid;
            var profileName = pi.name;
            _ldna.barcode = barcode;
            _ldna.profileName = profileName;

            // Auto-navigate the browser to this profile's matches
            BrowserArea.IsExpanded = true;
            BrowserStatusText.Text = "Switching profile...";
            labelStatus.Text = $"Switching to profile {profileName}...";
            labelStatus.Foreground = CommonFields.GreenTextColor;
            gridStatus.IsVisible = true;

            _ldna.ResetMatchProcessing();
            // CancellationToken.None means the Cancel button cannot stop a profile switch.
            await _ldna.ChangeProfile(barcode, CancellationToken.None);

            if (await _ldna.WaitForMatchProcessingAsync(60000))
            {
                BrowserArea.IsExpanded = false;
                BrowserStatusText.Text = "Match list loaded";
                labelStatus.Text = $"Profile switched to {profileName}. {_ldna._matchesProcessed} matches loaded.";
                labelStatus.Foreground = CommonFields.GreenTextColor;
            }
            else
            {
                labelStatus.Text = $"Profile switched to {profileName}. Match list not received - try scrolling the page.";
                labelStatus.Foreground = CommonFields.RedTextColor;
            }
            gridStatus.IsVisible = true;
        }
    }

    /// <summary>
    /// Main gather flow with three endings: cancel, error and success. Each ending writes the kit
    /// summary for the chosen profile, calls GatherStopped and restores the buttons. Success may
    /// then start the report run.
    /// </summary>
    private async void Matches_Click(object? sender, RoutedEventArgs e)
    {
        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gather, "Gather started", "Matches_Click");
        Buttons_Off();

        CommonFields.GatherStarted();

        labelStatus.Text = "Gathering LivingDNA data...";
        labelStatus.Foreground = CommonFields.GreenTextColor;

        // Yields back to the dispatcher so the disabled buttons and status text render before the
        // gather starts.
        await Task.Yield();

        // Show the browser area so user can see what's happening
        BrowserArea.IsExpanded = true;

        ProfileItem? pi = null;

        try
        {
            // _cancelWork closes over this run's own source, so Cancel_Click affects only the
            // current run.
            var cancellationTokenSource = new CancellationTokenSource();
            _cancelWork = () => { cancellationTokenSource.Cancel(); };

            // Progress created on the UI thread posts callbacks back to it, so the lambda may
            // touch controls. For example, percent 42.5, cnt 85 and tot 200 with no message show
            // "Gathering data - 42.5% complete (85 of 200)", and the bar is set to 0.425.
            var progress = new Progress<ProgressClass>(i =>
            {
                var percent = i.percent;
                gridStatus.IsVisible = true;

                if (!string.IsNullOrEmpty(i.message))
                {
                    labelStatus.Text = $"{i.message} - {percent:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
                }
                else
                {
                    labelStatus.Text = $"Gathering data - {percent:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
                }

                DNAProgressBar.Value = percent / 100;
            });

            var token = cancellationTokenSource.Token;
            // pi is assigned before the gather so the catch blocks can update this profile's kit
            // summary. If this lookup itself throws, pi stays null and they skip that update.
            pi = _profileList[comboProfile.SelectedIndex];

            // Raises GetStatus every 2000 ms. The using declaration disposes the timer when the
            // outer try block is left, and the inner catches disable it first.
            using var myTimer = new System.Timers.Timer(2000);
            myTimer.Elapsed += GetStatus;
            myTimer.AutoReset = true;
            myTimer.Enabled = true;

            _ldna.barcode = pi.guid;
            _ldna.profileName = pi.name;
            // An unset, null toggle counts as off.
            _ldna.RunChromo = ToggleSwitchChromosome.IsChecked ?? false;

            // Cancellation is rethrown to the outer handler. Any other exception is shown in red
            // for 15000 ms and then falls through, so the run continues to the success path and
            // its kit-summary update.
            try
            {
                await _ldna.GatherAdditionalData(token, progress);
                await Task.Yield();
            }
            catch (OperationCanceledException)
            {
                myTimer.Enabled = false;
                throw;
            }
            catch (Exception ex)
            {
                myTimer.Enabled = false;
                gridStatus.IsVisible = true;
                labelStatus.Text = ex.Message;
                labelStatus.Foreground = CommonFields.RedTextColor;
                await Task.Delay(15000);
                await Task.Yield();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancel ending. The kit summary is still updated so the database reflects what was
            // gathered before cancelling.
            gridStatus.IsVisible = true;
            labelStatus.Text = "Canceled gathering LivingDNA data.";
            labelStatus.Foreground = CommonFields.GreenTextColor;

            if (pi is not null)
            {
                try
                {
                    // A database failure here is only logged, so GatherStopped and Buttons_On
                    // still run.
                    var db = await Database.Get();
                    await db.UpdateKitSummary("LivingDNA", pi.guid);
                }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, "Failed to update kit summary after cancel", "UpdateKitSummary");
                }
            }

            CommonFields.GatherStopped();
            Buttons_On();
            await Task.Yield();
            return;
        }
        catch (Exception ex)
        {
            // Error ending, reached by exceptions outside the inner try, such as from the profile
            // lookup.
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gather,
                "Error gathering LivingDNA data", "Matches_Click");
            gridStatus.IsVisible = true;
            labelStatus.Text = "Error gathering LivingDNA data.";
            labelStatus.Foreground = CommonFields.RedTextColor;

            if (pi is not null)
            {
                try
                {
                    var db = await Database.Get();
                    await db.UpdateKitSummary("LivingDNA", pi.guid);
                }
                catch (Exception ex2)
                {
                    AppInsightsLogger.LogError(ex2, AppInsightsLogger.ServiceArea.Database, "Failed to update kit summary after error", "UpdateKitSummary");
                }
            }

            CommonFields.GatherStopped();
            Buttons_On();
            await Task.Yield();
            return;
        }
        finally
        {
            // Runs before the returns in both catch blocks too, so _cancelWork is cleared on every
            // ending.
            _cancelWork = null;
        }

        // Reached after a normal gather, or after the inner catch has shown its error for 15
        // seconds.
        gridStatus.IsVisible = true;
        labelStatus.Text = "Finished gathering LivingDNA data.";
        labelStatus.Foreground = CommonFields.GreenTextColor;

        if (pi is not null)
        {
            try
            {
                var db = await Database.Get();
                await db.UpdateKitSummary("LivingDNA", pi.guid);
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, "Failed to update kit summary", "UpdateKitSummary");
            }
        }

        CommonFields.GatherStopped();
        Buttons_On();
        await Task.Yield();
        
        // Auto-run report if enabled
        if (ToggleSwitchAutoReport.IsChecked ?? false)
        {
            await RunReport();
        }
    }

    /// <summary>
    /// Timer callback. It runs on a thread-pool thread because the timer has no
    /// SynchronizingObject, so any body added here must post to the UI thread before touching
    /// controls.
    /// </summary>
    private void GetStatus(Object? source, System.Timers.ElapsedEventArgs e)
    {
    }

    private async void Report_Click(object? sender, RoutedEventArgs e)
    {
        await RunReport();
    }

    /// <summary>
    /// Returns silently without a valid selection. The progress bar stays hidden, so progress shows
    /// only in the label. Empty or unparsable limits keep the defaults: txtMin "7.5" and txtMax
    /// "abc" pass 7.5 and 99999 to RunReports.
    /// </summary>
    private async Task RunReport()
    {
        if (comboProfile.SelectedIndex < 0 || comboProfile.SelectedIndex >= _profileList.Count)
            return;

        string barcode = _profileList[comboProfile.SelectedIndex].guid;
        Buttons_Off();
        CommonFields.GatherStarted();
        DNAProgressBar.IsVisible = false;

        await Task.Yield();

        try
        {
            // Same cancel wiring as the gather run; the finally block below clears _cancelWork on
            // every ending.
            var cancellationTokenSource = new CancellationTokenSource();
            _cancelWork = () => { cancellationTokenSource.Cancel(); };

            var progress = new Progress<ProgressClass>(i =>
            {
                var percent = i.percent;
                gridStatus.IsVisible = true;
                labelStatus.Text = $"Running Reports - {percent:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
                DNAProgressBar.Value = percent / 100;
            });

            var token = cancellationTokenSource.Token;

            decimal minDecimal = 0;
            decimal maxDecimal = 99999;

            if (decimal.TryParse(txtMin.Text, out var minTemp))
                minDecimal = minTemp;

            if (decimal.TryParse(txtMax.Text, out var maxTemp))
                maxDecimal = maxTemp;

            // The barcode is read before the run starts, so changing the profile list mid-run does
            // not change the reported profile.
            await _ldna.RunReports(barcode, token, progress, minDecimal, maxDecimal);
            await Task.Yield();

            labelStatus.Text = "Finished Creating Reports.";
            labelStatus.Foreground = CommonFields.GreenTextColor;

            await Task.Yield();
        }
        catch (OperationCanceledException)
        {
            // Cancel ending; buttons are restored here because the return skips the shared ending
            // below.
            gridStatus.IsVisible = true;
            labelStatus.Text = "Canceled running reports.";
            labelStatus.Foreground = CommonFields.RedTextColor;
            CommonFields.GatherStopped();
            Buttons_On();
            await Task.Yield();
            return;
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gather, 
                "Error creating reports", "RunReport");
            gridStatus.IsVisible = true;
            labelStatus.Text = "Error creating reports.";
            labelStatus.Foreground = CommonFields.RedTextColor;
            CommonFields.GatherStopped();
            Buttons_On();
            await Task.Yield();
            return;
        }
        finally
        {
            _cancelWork = null;
        }

        // Shared success ending, reached only when RunReports completes without throwing.
        gridStatus.IsVisible = true;
        labelStatus.Text = "Finished creating reports.";
        labelStatus.Foreground = CommonFields.GreenTextColor;
        CommonFields.GatherStopped();
        Buttons_On();
        await Task.Yield();
    }

    /// <summary>
    /// Does nothing when no run is active. The bar is hidden at once; the running method restores
    /// the buttons when it ends.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        if (_cancelWork is not null)
        {
            _cancelWork();
            DNAProgressBar.IsVisible = false;
        }
    }

    /// <summary>
    /// Raised by the parser and marshalled to the UI thread. Text after "detected at:", which is 12
    /// characters, is kept as the failing URL. For example, "...detected at: /list" gives "/list",
    /// the format the navigation handler builds.
    /// </summary>
    private async void OnCloudflareChallengeDetected(object? sender, string message)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (message.Contains("detected at:"))
            {
                _cloudflareFailedUrl = message.Substring(message.IndexOf("detected at:") + 12).Trim();
            }

            _waitingForCloudflareResolution = true;
            BrowserArea.IsExpanded = true;
            BrowserStatusText.Text = "CLOUDFLARE CHALLENGE - Please complete verification below";
            gridStatus.IsVisible = true;
            labelStatus.Text = "CLOUDFLARE CHALLENGE - Please complete verification in Browser View section above";
            labelStatus.Foreground = CommonFields.RedTextColor;

            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gather,
                $"Cloudflare Challenge: {message}", "OnCloudflareChallengeDetected");
        });
    }

    /// <summary>
    /// Posted to the UI thread. It opens the browser so the user can sign in again, and shows the
    /// parser's own message in red.
    /// </summary>
    private void OnSessionExpired(object? sender, string message)
    {
        Dispatcher.UIThread.Post(() =>
        {
            readyToProcess = false;
            BrowserArea.IsExpanded = true;
            BrowserStatusText.Text = "Session expired - please log in again";
            gridStatus.IsVisible = true;
            labelStatus.Text = message;
            labelStatus.Foreground = CommonFields.RedTextColor;
        });
    }

    private void ToggleSwitchAutoReport_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
    }

    private void ToggleSwitchChromosome_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Replaces the parser with a fresh one, rewires its events, and awaits Init before navigating.
    /// The redirect flag is set before the sign-in page loads; that page itself is excluded by the
    /// /signin check in the navigation handler.
    /// </summary>
    private async void WebLogin_Click(object? sender, RoutedEventArgs e)
    {
        readyToProcess = false;

        // Reset parser state and re-initialize in case it was already used this session
        _ldna = new LivingDNAParse(AppSettings.Instance.DBFolder,
            AppSettings.Instance.DBName,
            AppSettings.Instance.Token,
            _browser);
        _ldna.CloudflareChallengeDetected += OnCloudflareChallengeDetected;
        _ldna.SessionExpired += OnSessionExpired;
        await _ldna.Init();

        BrowserArea.IsExpanded = true;

        // Navigate to signin - after login completes the navigation handler
        // will detect we're no longer on signin and redirect to family-matching
        _pendingPostLoginRedirect = true;
        if (_browser is not null)
        {
            // Loads the sign-in page. Once the user has signed in, the navigation handler sees the
            // redirect flag and moves on to the match list.
            await _browser.Navigation.LoadUrl("https://my.livingdna.com/signin");
        }
    }

    /// <summary>
    /// Navigates to sign-out without setting the redirect flag, so no follow-up navigation happens.
    /// </summary>
    private async void WebLogout_Click(object? sender, RoutedEventArgs e)
    {
        readyToProcess = false;

        BrowserArea.IsExpanded = true;
        if (_browser is not null)
        {
            await _browser.Navigation.LoadUrl("https://my.livingdna.com/signout");
        }
    }

    /// <summary>
    /// Buffers body chunks only for API-host URLs containing one of the listed endpoint fragments;
    /// all other traffic is ignored. Exceptions are swallowed so a bad chunk never propagates into
    /// the browser's event dispatch.
    /// </summary>
    private void WebPage_ResponseReceived(object? sender, DotNetBrowser.Net.Events.ResponseBytesReceivedEventArgs e)
    {
        try
        {
            var url = e.UrlRequest.Url;
            if (url.Contains("api.livingdna.com"))
            {
                // Collect response bodies for relevant endpoints
                if (url.Contains("/profiles") || url.Contains("/matches/") ||
                    url.Contains("/shared-segments/") || url.Contains("/dashboard") ||
                    url.Contains("/match-groups") || url.Contains("/match-group-members"))
                {
                    var data = e.Data;
                    // A chunk without data is skipped and adds nothing to the buffer.
                    if (data == null) return;


                    lock (_ajaxLock)
                    {
                        // A per-URL decoder joins a multi-byte character split across two chunks.
                        var body = Utf8Chunks.Decode(AjaxDecoders, url, data);
                        if (AjaxRequests.TryGetValue(url, out var sb))
                        {
                            sb.Append(body);
                        }
                        else
                        {
                            // The first chunk for a URL starts its buffer; later chunks are
                            // appended in arrival order.
                            AjaxRequests[url] = new StringBuilder(body);
                        }
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Takes the buffered body for a finished request and passes it to the parser. It then
    /// schedules UI follow-ups: paging through match lists and refreshing the profile dropdown.
    /// </summary>
    private async void WebPage_RequestCompleted(object? s, RequestCompletedEventArgs e)
    {
        var url = e.UrlRequest.Url;

        StringBuilder? sb;
        lock (_ajaxLock)
        {
            // The decoder entry is dropped first, whether or not a buffer exists, so per-URL state
            // ends with the request.
            AjaxDecoders.Remove(url);
            // No buffer means the request was filtered out or produced no bytes, so there is
            // nothing to process.
            if (!AjaxRequests.Remove(url, out sb))
                return;
        }

        // Built outside the lock so the lock covers only dictionary operations.
        var body = sb.ToString();

        try
        {
            // Parser errors are logged with the body length and do not stop the paging logic
            // below.
            await _ldna.Process(url, body);
        }
        catch (OperationCanceledException)
        {
            // Parser was cancelled — expected
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gather,
                $"Error processing AJAX response for {url} (body length: {body.Length})",
                "WebPage_RequestCompleted");
        }

        // Detect pagination - handle ANY properly-formed matches list response
        if (url.Contains("/matches/"))
        {
            // Read before posting, so the value reflects the parser state right after this
            // response was processed.
            bool hasMore = _ldna.HasMorePages;
            Dispatcher.UIThread.Post(async () =>
            {
                // Fills the dropdown only when it is still empty, for example when a match list
                // arrives before any profile page was handled.
                if (_ldna.pil.Count > 0 && _profileList.Count == 0)
                    PopulateProfileList();

                gridStatus.IsVisible = true;
                labelStatus.Foreground = CommonFields.GreenTextColor;

                if (hasMore)
                {
                    labelStatus.Text = $"{_ldna._matchesProcessed} of {_ldna._matchTotal} matches loaded... loading next page...";
                    // After a brief delay, click Next button via JavaScript
                    BrowserStatusText.Text = $"Loading matches ({_ldna._matchesProcessed}/{_ldna._matchTotal})...";
                    // The async lambda waits 1500 ms without blocking the UI thread before looking
                    // for the Next control.
                    await Task.Delay(1500);
                    if (_browser?.MainFrame != null)
                    {
                        try
                        {
                            // Find and click the "Next" pagination control
                            const string nextSelector = @"
                                (function() {
                                    var buttons = document.querySelectorAll('button, a, span');
                                    for (var i = 0; i < buttons.length; i++) {
                                        var text = (buttons[i].textContent || '').trim().toLowerCase();
                                        if (text === 'next' || text === 'next >' || text === 'next page' || text === '>' || text === '\u203a') {
                                            buttons[i].click();
                                            return true;
                                        }
                                    }
                                    var next = document.querySelector('[aria-label*=""next"" i], [title*=""next"" i], .pagination-next, .next-page, [class*=""next""]');
                                    if (next) { next.click(); return true; }
                                    return false;
                                })();
                            ";
                            // The script clicks the first button, link or span whose trimmed
                            // lowercase text is exactly next, "next >", "next page", ">" or a
                            // right angle quote. Failing that, it clicks an element whose label,
                            // title or class mentions next, and returns whether it clicked. A
                            // resulting match-list response comes back through this handler,
                            // repeating until HasMorePages is false.
                            bool ok = await _browser.MainFrame.ExecuteJavaScript<bool>(nextSelector);
                            if (ok)
                                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gather, $"Clicked Next button, {_ldna._matchesProcessed}/{_ldna._matchTotal}", "WebPage_RequestCompleted");
                            else
                            {
                                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Gather, "Could not find Next button on page", "WebPage_RequestCompleted");
                                // With no Next control found, the buttons are re-enabled so the
                                // user can work with the matches already loaded.
                                buttonGatherMatches.IsEnabled = true;
                                buttonRunReport.IsEnabled = true;
                                labelStatus.Text = $"{_ldna._matchesProcessed} of {_ldna._matchTotal} matches loaded (could not find Next button).";
                            }
                        }
                        catch (Exception ex)
                        {
                            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Gather, $"Error clicking Next: {ex.Message}", "WebPage_RequestCompleted");
                            buttonGatherMatches.IsEnabled = true;
                            buttonRunReport.IsEnabled = true;
                        }
                    }
                }
                else
                {
                    // Last page: the match list is complete, so gathering and reports become
                    // available.
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gather, $"All {_ldna._matchesProcessed} matches loaded", "WebPage_RequestCompleted");
                    BrowserStatusText.Text = "All matches loaded";
                    buttonGatherMatches.IsEnabled = true;
                    buttonRunReport.IsEnabled = true;

                    // Sync dropdown to the actual profile for this match list
                    int newIndex = _profileList.FindIndex(p => p.guid == _ldna.barcode);
                    if (newIndex >= 0 && comboProfile.SelectedIndex != newIndex)
                    {
                        _suppressProfileChange = true;
                        comboProfile.SelectedIndex = newIndex;
                        _suppressProfileChange = false;
                    }

                    // Omits the profile name when the parser has none.
                    labelStatus.Text = string.IsNullOrEmpty(_ldna.profileName)
                        ? $"{_ldna._matchesProcessed} matches loaded."
                        : $"{_ldna._matchesProcessed} matches loaded for {_ldna.profileName}.";
                }
            });
        }

        // Also detect profiles loaded on any profile page
        if (url.Contains("/profiles") && !url.Contains("/matches"))
        {
            // Every profile response replaces the dropdown contents with the parser's current
            // list.
            Dispatcher.UIThread.Post(() =>
            {
                if (_ldna.pil.Count > 0)
                    PopulateProfileList();
            });
        }
    }

    /// <summary>
    /// Copies _ldna.pil, shows the names, and selects the entry whose guid matches _ldna.barcode.
    /// If there is no match, for example a barcode not among three profiles, index 0 is chosen and
    /// its guid and name are written back to the parser. Suppression covers both the ItemsSource
    /// and index changes.
    /// </summary>
    private void PopulateProfileList()
    {
        _suppressProfileChange = true;
        _profileList = new List<ProfileItem>(_ldna.pil);
        comboProfile.ItemsSource = _profileList.Select(p => p.name).ToList();

        if (_profileList.Count > 0)
        {
            int idx = _profileList.FindIndex(p => p.guid == _ldna.barcode);
            if (idx < 0)
            {
                idx = 0;
                _ldna.barcode = _profileList[0].guid;
                _ldna.profileName = _profileList[0].name;
            }
            comboProfile.SelectedIndex = idx;
        }
        _suppressProfileChange = false;
    }

    /// <summary>
    /// Checks run in a fixed order: challenge detection returns first, so a challenge URL never
    /// counts as resolved. The post-login redirect may also return, and only then are the page-size
    /// script and the resolution check reached.
    /// </summary>
    private void WebPage_webviewNavigated(object? sender, NavigationFinishedEventArgs e)
    {
        var navigatedUrl = e.Url;
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (_browser is null)
                {
                    return;
                }

                var url = navigatedUrl;

                // Cloudflare challenge detection
                if (url.Contains("__cf_chl_rt_tk=") || url.Contains("__cf_chl_tk="))
                {
                    // Splitting at '?' drops the query string, which holds the challenge token.
                    _ldna.RaiseCloudflareChallengeEvent($"CloudFlare challenge detected at: {url.Split('?')[0]}");
                    _cloudflareFailedUrl = url.Split('?')[0];
                    _waitingForCloudflareResolution = true;
                    BrowserArea.IsExpanded = true;
                    BrowserStatusText.Text = "CLOUDFLARE CHALLENGE - Please complete verification";
                    return;
                }

                // After login redirect completes, issue a SEPARATE navigation to
                // family-matching.
                if (_pendingPostLoginRedirect && url.Contains("my.livingdna.com") && 
                    !url.Contains("/signin") && !url.Contains("/signout") &&
                    !url.Contains("__cf_chl"))
                {
                    // The flag is cleared on the first qualifying page. If that page is already a
                    // match page, there is no redirect and handling falls through to the page-size
                    // script.
                    _pendingPostLoginRedirect = false;
                    if (!url.Contains("family-matching") && !url.Contains("family-networks"))
                    {
                        labelStatus.Text = "Login detected — opening your Family Matching list...";
                        labelStatus.Foreground = CommonFields.GreenTextColor;
                        gridStatus.IsVisible = true;

                        // Wait briefly for profiles to arrive before we navigate.
                        Task.Run(async () =>
                        {
                            // Polls up to 24 times at 250 ms, about 6 seconds, for the parser to
                            // hold profiles, then navigates on the UI thread either way.
                            for (int i = 0; i < 24 && _ldna?.pil.Count == 0; i++)
                                await Task.Delay(250);
                            await Dispatcher.UIThread.InvokeAsync(async () =>
                            {
                                if (_browser is not null)
                                    await _browser.Navigation.LoadUrl("https://my.livingdna.com/family-matching/list");
                            });
                        });
                        // Skips the page-size and resolution steps for this page; the match-list
                        // navigation will run them.
                        return;
                    }
                }

                // On match list pages, try to raise the page size to 50.
                if (url.Contains("family-networks") || url.Contains("family-matching") ||
                    url.Contains("/matches"))
                {
                    // Waits 3000 ms off the UI thread for the page to render, then runs the
                    // page-size script on the UI thread.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(3000);
                        await Dispatcher.UIThread.InvokeAsync(async () =>
                        {
                            if (_browser?.MainFrame is null) return;
                            try
                            {
                                // Prefers a native select offering 50 and fires change and input
                                // events, returning "already:50" when it is already set. Otherwise
                                // it clicks a visible element showing 10 or 30 whose parent
                                // mentions page or show, then clicks an element reading 50 after
                                // 500 ms. "clicked-dropdown" is returned before that second click
                                // happens.
                                string result = await _browser.MainFrame.ExecuteJavaScript<string>(@"
                                        (function() {
                                            // Try native <select> first
                                            var selects = document.querySelectorAll('select');
                                            for (var i = 0; i < selects.length; i++) {
                                                var opts = selects[i].options;
                                                for (var j = 0; j < opts.length; j++) {
                                                    if (opts[j].value === '50' || opts[j].text === '50') {
                                                        if (selects[i].value !== '50') {
                                                            selects[i].value = '50';
                                                            selects[i].dispatchEvent(new Event('change', { bubbles: true }));
                                                            selects[i].dispatchEvent(new Event('input', { bubbles: true }));
                                                            return 'select:50';
                                                        }
                                                        return 'already:50';
                                                    }
                                                }
                                            }
                                            // Try clicking a custom dropdown — look for elements showing current page size
                                            var allEls = document.querySelectorAll('button, div, span, a');
                                            for (var i = 0; i < allEls.length; i++) {
                                                var el = allEls[i];
                                                var text = (el.textContent || '').trim();
                                                // Look for elements that show '10' or 'Per Page' near page size controls
                                                if ((text === '10' || text === '30') && el.offsetParent !== null) {
                                                    // Check if this is near pagination/per-page area
                                                    var parent = el.parentElement;
                                                    var parentText = parent ? (parent.textContent || '').toLowerCase() : '';
                                                    if (parentText.includes('per page') || parentText.includes('page') || parentText.includes('show')) {
                                                        el.click();
                                                        // Wait a moment for dropdown to open, then click 50
                                                        setTimeout(function() {
                                                            var options = document.querySelectorAll('li, option, div, button, a');
                                                            for (var k = 0; k < options.length; k++) {
                                                                if ((options[k].textContent || '').trim() === '50') {
                                                                    options[k].click();
                                                                    break;
                                                                }
                                                            }
                                                        }, 500);
                                                        return 'clicked-dropdown';
                                                    }
                                                }
                                            }
                                            return 'not-found';
                                        })();
                                    ");
                                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gather,
                                    $"Per-page setter result: {result}", "WebPage_webviewNavigated");
                            }
                            catch (Exception ex)
                            {
                                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Gather,
                                    $"Per-page setter error: {ex.Message}", "WebPage_webviewNavigated");
                            }
                        });
                    });
                }

                // If we were waiting for Cloudflare resolution and this is the target URL
                if (_waitingForCloudflareResolution && url.Split('?')[0].Contains("livingdna.com") && 
                    !url.Contains("__cf_chl"))
                {
                    // Reached only while waiting, on a site URL without a challenge marker. It
                    // clears the challenge state and signals the parser that the challenge is
                    // resolved.
                    BrowserStatusText.Text = "CloudFlare resolved - Resuming...";
                    labelStatus.Text = "CloudFlare challenge resolved - Resuming gathering...";
                    labelStatus.Foreground = CommonFields.GreenTextColor;
                    _waitingForCloudflareResolution = false;
                    _cloudflareFailedUrl = string.Empty;
                    _ldna.SignalCloudflareResolved();
                }
            }
            catch (Exception ex)
            {
                // Errors inside the posted work are logged here rather than left to escape into
                // the dispatcher.
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gather,
                    "Error in navigation handler", "WebPage_webviewNavigated");
            }
        });
    }
}
