/*
 * Hosts an embedded browser in which the user signs in to genomelink.io. It captures that site's
 * match and shared-match API responses from network traffic, rebuilding each body from byte chunks
 * keyed by URL and passing the finished text to a GenomelinkParse instance when the request
 * completes. The same parser runs the gather and report actions. Both actions toggle the buttons
 * through Buttons_Off and Buttons_On and share one _cancelWork delegate, which Cancel_Click
 * invokes. A two-second timer polls the parser's "ICW" progress entry for a second progress bar.
 * When a navigation URL carries a Cloudflare challenge token, the page shows the browser and
 * waits, and the next genomelink.io navigation without a token calls SignalCloudflareResolved on
 * the parser.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DatabaseCore;
using AlnoTro.Behaviors;
using AlnoTro.Logging;
using AlnoTro.Services;
using AlnoTro.Utilities;
using DotNetBrowser;
using DotNetBrowser.Browser;
using DotNetBrowser.Engine;
using DotNetBrowser.Navigation;
using DotNetBrowser.Navigation.Events;
using DotNetBrowser.Net;
using DotNetBrowser.Net.Events;
using DotNetBrowser.Profile;
using DNAParse;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoTro.Views.Gather;

public partial class GenomelinkGatherPage : UserControl
{
    /// <summary>
    /// Replaced in the constructor and again on every web login click, and the handlers read this
    /// field, so they use whichever parser is current. This default instance is only left in place
    /// when the constructor's setup throws.
    /// </summary>
    private GenomelinkParse _gml = new GenomelinkParse();
    /// <summary>
    /// Set by a running gather or report to cancel that run's token source, and reset to null in
    /// their finally blocks. Null means there is nothing to cancel.
    /// </summary>
    private Action? _cancelWork;
    /// <summary>
    /// Holds the part before the query string of the URL where a challenge was last seen; it is
    /// cleared when the challenge is resolved.
    /// </summary>
    private string _cloudflareFailedUrl = string.Empty;
    private IBrowser? _browser;
    /// <summary>
    /// Makes OnLoaded bind the browser view and add the URL-display handler only once, even if the
    /// control is loaded again.
    /// </summary>
    private bool _browserViewInitialized;
    private INetwork? _network;
    /// <summary>
    /// Only while this is true does the navigation handler treat a genomelink.io page without a
    /// challenge token as the end of a challenge.
    /// </summary>
    private bool _waitingForCloudflareResolution;

    /// <summary>
    /// Static, so every instance of this page shares it. Each response body is collected here by
    /// request URL until RequestCompleted takes it out.
    /// </summary>
    private static readonly Dictionary<string, StringBuilder> AjaxRequests = new();
    /// <summary>
    /// Entries live only while a URL's response is in flight; they are removed together with the
    /// buffer when the request completes.
    /// </summary>
    private static readonly Dictionary<string, Decoder> AjaxDecoders = new();
    /// <summary>
    /// One lock guards both dictionaries together, because chunk and completion events can run at
    /// the same time.
    /// </summary>
    private static readonly object _ajaxLock = new();

    private static readonly string BROWSER_ID = "genomelink";

    public GenomelinkGatherPage()
    {
        InitializeComponent();
        DataContext = this;
        // Gather and report start disabled. They are enabled once the last page of the match list
        // loads in WebPage_RequestCompleted, or by Buttons_On after a run.
        buttonGatherMatches.IsEnabled = false;
        buttonRunReport.IsEnabled = false;
        buttonCancel.IsEnabled = false;
        RefreshFolderStatus();

        try
        {
            _browser = BrowserManager.Instance.GetOrCreateBrowser(BROWSER_ID);
            if (_browser is not null)
            {
                // Network events are hooked only when the "AlnoTro" profile exists. Without it
                // nothing is captured from traffic.
                var profile = _browser.Engine.Profiles.FirstOrDefault(x => x.Name == "AlnoTro");
                if (profile is not null)
                {
                    _network = profile.Network;
                    _browser.Navigation.NavigationFinished += WebPage_webviewNavigated;
                    _network.ResponseBytesReceived += WebPage_ResponseReceived;
                    _network.RequestCompleted += WebPage_RequestCompleted;
                }
            }
            // The parser gets the browser, which may be null. Init is awaited in WebLogin_Click
            // but only started here, so the constructor can return before it finishes.
            _gml = new GenomelinkParse(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token, _browser);
            _gml.Init();
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.GEDmatchGather, "Error initializing browser profile in constructor", "Constructor");
        }
        // Subscribed outside the try so a challenge handler is attached even when setup throws; in
        // that case it is attached to the default parser.
        _gml.CloudflareChallengeDetected += OnCloudflareChallengeDetected;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        RefreshFolderStatus();

        // The view is bound at load time, and the flag is set only after it succeeds, so a failed
        // attempt is tried again on the next load.
        if (!_browserViewInitialized && _browser is not null)
        {
            try
            {
                GenomelinkBrowserView.InitializeFrom(_browser);
                _browser.Navigation.NavigationFinished += OnNavigationFinishedUrlDisplay;
                _browserViewInitialized = true;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.GEDmatchGather, "Error initializing embedded browser", "OnLoaded");
            }
        }
    }

    private void OnNavigationFinishedUrlDisplay(object? sender, NavigationFinishedEventArgs args)
    {
        // Posted to the UI thread because the text box may only be changed there.
        Dispatcher.UIThread.Post(() =>
        {
            BrowserUrlText.Text = args.Url;
        });
    }

    private void AddressBar_KeyDown(object? sender, global::Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == global::Avalonia.Input.Key.Enter && _browser is not null)
        {
            var url = BrowserUrlText.Text?.Trim();
            if (!string.IsNullOrEmpty(url))
            {
                if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    url = "https://" + url;
                _browser.Navigation.LoadUrl(url);
            }
            // Only Enter is marked handled, so every other key still edits the text.
            e.Handled = true;
        }
    }

    private void RefreshFolderStatus()
    {
        lblFolder.Text = $"You are currently storing your data in '{AppSettings.Instance.DBFolder}' in database file '{AppSettings.Instance.DBName}'.";
    }

    #region Core
    /// <summary>
    /// Switches the page to the running state: only Cancel is enabled and the main progress bar is
    /// shown in green.
    /// </summary>
    private void Buttons_Off()
    {
        gridStatus.IsVisible = true;
        buttonGatherMatches.IsEnabled = false;
        buttonRunReport.IsEnabled = false;
        buttonCancel.IsEnabled = true;
        DNAProgressBar.IsVisible = true;
        DNAProgressBar.Foreground = CommonFields.GreenFillColor;
    }

    /// <summary>
    /// Returns the page to idle: gather and report are enabled, Cancel is disabled and the main bar
    /// is hidden.
    /// </summary>
    private void Buttons_On()
    {
        gridStatus.IsVisible = true;
        buttonGatherMatches.IsEnabled = true;
        buttonRunReport.IsEnabled = true;
        buttonCancel.IsEnabled = false;
        DNAProgressBar.IsVisible = false;
    }

    private async void Matches_Click(object? sender, RoutedEventArgs e)
    {
        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.GEDmatchGather, "Gather started", "Matches_Click");
        Buttons_Off();
        CommonFields.GatherStarted();
        labelStatus.Text = "Gathering Genomelink data...";
        labelStatus.Foreground = CommonFields.GreenTextColor;
        // Yielding lets the UI draw the disabled buttons and the status text before the long work
        // begins.
        await Task.Yield();

        // The browser is shown because gathering works through it, and a Cloudflare challenge
        // needs the user to act in it.
        BrowserArea.IsVisible = true;

        try
        {
            // Each run gets a new token source, and the lambda stored in _cancelWork is the only
            // way to cancel it.
            var cancellationTokenSource = new CancellationTokenSource();
            _cancelWork = () => cancellationTokenSource.Cancel();

            // Created on the UI thread, so its callbacks run there and can set the controls
            // directly. For example, percent 42.5, cnt 85 and tot 200 with no message gives
            // "Gathering data - 42.5% complete (85 of 200)" and a bar value of 0.425.
            var progressBar = new Progress<ProgressClass>(i =>
            {
                float percentComplete = i.percent;
                gridStatus.IsVisible = true;
                if (!string.IsNullOrEmpty(i.message))
                    labelStatus.Text = $"{i.message} - {percentComplete:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
                else
                    labelStatus.Text = $"Gathering data - {percentComplete:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
                DNAProgressBar.Value = percentComplete / 100;
            });

            var ct = cancellationTokenSource.Token;
            // Fires GetStatus every two seconds. The using declaration disposes the timer when the
            // try block is left, on every path.
            using var dataTimer = new System.Timers.Timer(2000);
            dataTimer.Elapsed += GetStatus;
            dataTimer.AutoReset = true;
            dataTimer.Enabled = true;

            _gml.RunICW = ToggleSwitchICW.IsChecked == true;

            try
            {
                // Any error other than cancellation is shown in red for 15 seconds. The method
                // then goes on to the finished path below, so that message replaces the error.
                await _gml.GatherAdditionalData(ct, progressBar);
                await Task.Yield();
            }
            catch (OperationCanceledException)
            {
                dataTimer.Enabled = false;
                // Rethrown so the outer handler runs the cancel path, which also updates the kit
                // summary.
                throw;
            }
            catch (Exception gatherEx)
            {
                dataTimer.Enabled = false;
                gridStatus.IsVisible = true;
                labelStatus.Text = gatherEx.Message;
                labelStatus.Foreground = CommonFields.RedTextColor;
                await Task.Delay(15000);
                await Task.Yield();
            }
        }
        catch (OperationCanceledException)
        {
            gridStatus.IsVisible = true;
            labelStatus.Text = "Canceled gathering Genomelink data.";
            labelStatus.Foreground = CommonFields.GreenTextColor;
            try
            {
                var db = await Database.Get();
                // The kit summary is updated even after a cancel, so whatever was gathered before
                // it is still counted.
                await db.UpdateKitSummary("Genomelink", _gml.ownerUserId.ToString());
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, "Failed to update kit summary after cancel", "UpdateKitSummary");
            }
            CommonFields.GatherStopped();
            Buttons_On();
            await Task.Yield();
            return;
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.GEDmatchGather, "Error gathering Genomelink data", "Matches_Click");
            gridStatus.IsVisible = true;
            labelStatus.Text = "Error gathering Genomelink data.";
            labelStatus.Foreground = CommonFields.RedTextColor;
            try
            {
                var db = await Database.Get();
                await db.UpdateKitSummary("Genomelink", _gml.ownerUserId.ToString());
            }
            catch (Exception ex2)
            {
                AppInsightsLogger.LogError(ex2, AppInsightsLogger.ServiceArea.Database, "Failed to update kit summary after error", "UpdateKitSummary");
            }
            CommonFields.GatherStopped();
            Buttons_On();
            await Task.Yield();
            return;
        }
        finally
        {
            // This runs before the early returns in the catches and before the success code, so
            // _cancelWork is null by the time the automatic report sets its own.
            _cancelWork = null;
        }

        // The timer is already disposed here, so the ICW indicators are hidden directly rather
        // than by GetStatus.
        labelStatusICW.IsVisible = false;
        DNAProgressICW.IsVisible = false;
        gridStatus.IsVisible = true;
        labelStatus.Text = "Finished gathering Genomelink data.";
        labelStatus.Foreground = CommonFields.GreenTextColor;

        try
        {
            var db = await Database.Get();
            await db.UpdateKitSummary("Genomelink", _gml.ownerUserId.ToString());
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database, "Failed to update kit summary", "UpdateKitSummary");
        }
        CommonFields.GatherStopped();
        Buttons_On();
        await Task.Yield();

        // Runs after Buttons_On has restored the buttons; RunReport turns them off again.
        if (ToggleSwitchAutoReport.IsChecked == true)
        {
            await RunReport();
        }
    }

    /// <summary>
    /// Runs on a timer thread, reads the parser's progress values there and posts the control
    /// changes to the UI thread. The empty catch keeps a failed read from stopping later ticks.
    /// </summary>
    private void GetStatus(object? sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            // Requiring tot > 0 avoids dividing by zero below. For example, cnt 30 and tot 120
            // gives a bar value of 0.25.
            if (_gml.PCValues.ContainsKey("ICW") && _gml.PCValues["ICW"].tot > 0)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    DNAProgressICW.IsVisible = true;
                    DNAProgressICW.Value = 1.0 * _gml.PCValues["ICW"].cnt / _gml.PCValues["ICW"].tot;
                    labelStatusICW.Text = _gml.PCValues["ICW"].message;
                    labelStatusICW.IsVisible = true;
                });
            }
            else
            {
                Dispatcher.UIThread.Post(() =>
                {
                    labelStatusICW.Text = "";
                    labelStatusICW.IsVisible = false;
                    DNAProgressICW.IsVisible = false;
                });
            }
        }
        catch { }
    }

    private async void Report_Click(object? sender, RoutedEventArgs e)
    {
        await RunReport();
    }

    private async Task RunReport()
    {
        Buttons_Off();
        CommonFields.GatherStarted();
        // The main bar stays hidden during reports, but the progress callback below still sets its
        // value and the status text.
        DNAProgressBar.IsVisible = false;
        await Task.Yield();

        try
        {
            var cancellationTokenSource = new CancellationTokenSource();
            _cancelWork = () => cancellationTokenSource.Cancel();

            var progressBar = new Progress<ProgressClass>(i =>
            {
                float percentComplete = i.percent;
                gridStatus.IsVisible = true;
                labelStatus.Text = $"Running Reports - {percentComplete:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
                DNAProgressBar.Value = percentComplete / 100;
            });

            var ct = cancellationTokenSource.Token;
            // Text that does not parse leaves the default in place. For example, "abc" in the
            // minimum box gives 0, and "250" in the maximum box gives 250, so RunReports gets the
            // range 0 to 250.
            decimal cmMin = 0.0m, cmMax = 99999;
            if (decimal.TryParse(txtMin.Text, out var tmpMin)) cmMin = tmpMin;
            if (decimal.TryParse(txtMax.Text, out var tmpMax)) cmMax = tmpMax;

            await _gml.RunReports(_gml.ownerUserId.ToString(), ct, progressBar, cmMin, cmMax);
            await Task.Yield();

            labelStatus.Text = "Finished Creating Reports.";
            labelStatus.Foreground = CommonFields.GreenTextColor;
            await Task.Yield();
        }
        catch (OperationCanceledException)
        {
            // Unlike a canceled gather, a canceled report does not update the kit summary.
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
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.GEDmatchGather, "Error creating reports", "RunReport");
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

        gridStatus.IsVisible = true;
        labelStatus.Text = "Finished creating reports.";
        labelStatus.Foreground = CommonFields.GreenTextColor;
        CommonFields.GatherStopped();
        Buttons_On();
        await Task.Yield();
    }
    #endregion Core

    #region Buttons
    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing when no run is active. The running method restores the buttons once its
        // awaited work sees the cancellation.
        if (_cancelWork != null)
        {
            _cancelWork.Invoke();
            DNAProgressBar.IsVisible = false;
        }
    }
    #endregion Buttons

    #region Cloudflare handling
    private async void OnCloudflareChallengeDetected(object? sender, string message)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (message.Contains("detected at:"))
                _cloudflareFailedUrl = message.Substring(message.IndexOf("detected at:") + 12).Trim();

            _waitingForCloudflareResolution = true;
            BrowserArea.IsVisible = true;
            BrowserStatusText.Text = "CLOUDFLARE CHALLENGE - Please complete verification below";
            gridStatus.IsVisible = true;
            labelStatus.Text = "CLOUDFLARE CHALLENGE - Please complete verification in Browser View section above";
            labelStatus.Foreground = CommonFields.RedTextColor;
        });
    }
    #endregion Cloudflare handling

    #region Web login/logout
    private async void WebLogin_Click(object? sender, RoutedEventArgs e)
    {
        // Each login builds a new parser with a fresh challenge subscription and awaits its Init
        // before loading the dashboard.
        _gml = new GenomelinkParse(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token, _browser);
        _gml.CloudflareChallengeDetected += OnCloudflareChallengeDetected;
        await _gml.Init();
        BrowserArea.IsVisible = true;
        if (_browser is not null)
        {
            await _browser.Navigation.LoadUrl("https://genomelink.io/dashboard");
        }
    }

    private async void WebLogout_Click(object? sender, RoutedEventArgs e)
    {
        BrowserArea.IsVisible = true;
        if (_browser is not null)
        {
            await _browser.Navigation.LoadUrl("https://genomelink.io/sign-out/");
        }
    }

    private void WebPage_ResponseReceived(object? sender, DotNetBrowser.Net.Events.ResponseBytesReceivedEventArgs e)
    {
        try
        {
            var url = e.UrlRequest.Url;
            // Only genomelink.io URLs on the match or shared-match API paths are buffered, and all
            // other traffic is ignored. Any error while buffering is swallowed.
            if (url.Contains("genomelink.io"))
            {
                // Capture match list and shared match API responses
                if (url.Contains("/dna-match/api/match/") || url.Contains("/dna-match/api/shared/"))
                {
                    var bytes = e.Data;
                    if (bytes is null) return;
                    lock (_ajaxLock)
                    {
                        // A per-URL decoder joins a multi-byte character split across two chunks.
                        var body = Utf8Chunks.Decode(AjaxDecoders, url, bytes);
                        if (AjaxRequests.TryGetValue(url, out var existing))
                            existing.Append(body);
                        else
                            AjaxRequests[url] = new StringBuilder(body);
                    }
                }
            }
        }
        catch { }
    }

    private async void WebPage_RequestCompleted(object? s, RequestCompletedEventArgs e)
    {
        var url = e.UrlRequest.Url;
        StringBuilder? eventData;

        // Both entries are removed under the lock, so a later request to the same URL starts with
        // an empty buffer. URLs that were never buffered return here.
        lock (_ajaxLock)
        {
            AjaxDecoders.Remove(url);
            if (!AjaxRequests.Remove(url, out eventData))
                return;
        }

        // The body is built outside the lock, so a slow Process call does not hold up chunk events
        // for other requests.
        var body = eventData.ToString();

        try
        {
            await _gml.Process(url, body);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.GEDmatchGather,
                $"Error processing AJAX response for {url} (body length: {body.Length})",
                "WebPage_RequestCompleted");
        }

        // Update status after match data is processed
        if (url.Contains("/dna-match/api/match/") && !url.Contains("/dna-match/api/shared/") && !url.Contains("/dna-match/profile/"))
        {
            // Read before posting, so the UI message reflects the parser's state right after this
            // response was processed.
            var hasMore = _gml.HasMoreMatches;
            Dispatcher.UIThread.Post(() =>
            {
                gridStatus.IsVisible = true;
                labelStatus.Foreground = CommonFields.GreenTextColor;

                if (hasMore)
                {
                    labelStatus.Text = $"{_gml._matchesProcessed} matches loaded so far... loading more...";
                    BrowserStatusText.Text = $"Loading matches ({_gml._matchesProcessed})...";
                }
                else
                {
                    BrowserStatusText.Text = $"All matches loaded";
                    // When the last page of the match list has loaded, the gather and report
                    // buttons are enabled.
                    buttonGatherMatches.IsEnabled = true;
                    buttonRunReport.IsEnabled = true;
                    labelStatus.Text = $"{_gml._matchesProcessed} matches loaded.";
                }
            });
        }
    }

    private void WebPage_webviewNavigated(object? sender, NavigationFinishedEventArgs e)
    {
        // The URL is copied before posting, and every check then runs on the UI thread.
        var navigatedUrl = e.Url;
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (_browser is null) return;

                var url = navigatedUrl;

                // Detect CloudFlare challenge
                if (url.Contains("__cf_chl_rt_tk=") || url.Contains("__cf_chl_tk="))
                {
                    _gml.RaiseCloudflareChallengeEvent("CloudFlare challenge detected at: " + url.Split('?')[0]);
                    _cloudflareFailedUrl = url.Split('?')[0];
                    _waitingForCloudflareResolution = true;
                    BrowserArea.IsVisible = true;
                    BrowserStatusText.Text = "CLOUDFLARE CHALLENGE - Please complete verification";
                    return;
                }

                // Detect CloudFlare resolution
                if (_waitingForCloudflareResolution && url.Split('?')[0].Contains("genomelink.io") && !url.Contains("__cf_chl"))
                {
                    BrowserStatusText.Text = "CloudFlare resolved - Resuming...";
                    labelStatus.Text = "CloudFlare challenge resolved - Resuming gathering...";
                    labelStatus.Foreground = CommonFields.GreenTextColor;
                    _waitingForCloudflareResolution = false;
                    _cloudflareFailedUrl = string.Empty;
                    // Tells the parser it can continue the work that the challenge paused.
                    _gml.SignalCloudflareResolved();
                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.GEDmatchGather, "Error in navigation handler", "WebPage_webviewNavigated");
            }
        });
    }
    #endregion Web login/logout
}
