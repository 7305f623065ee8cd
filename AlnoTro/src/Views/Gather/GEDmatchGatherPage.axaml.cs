/*
 * Drives GEDmatch match gathering and local reporting from a page with an embedded DotNetBrowser
 * view. The browser's navigation and network events are fed into a GedMatchProcessor, which runs
 * the gather. The processor drives the browser back through its RequestBrowserAction event and
 * reports status and completion, which are marshalled onto the UI thread. A GMParse instance is
 * created only when the user starts the web login. It supplies kit statistics, reports, resets and
 * the GF sync, so those actions do nothing until login has been clicked. Buttons_Off and
 * Buttons_On switch the controls between busy and idle states around every long-running action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Threading;
using Avalonia.Interactivity;
using DNAParse;
using DNAParse.Gather;
using DatabaseCore;
using AlnoTro.Utilities;
using DotNetBrowser.Browser;
using DotNetBrowser.Net;
using DotNetBrowser.Net.Events;
using AlnoTro.TemplatedControls;
using AlnoTro.ViewModels;
using AlnoTro.Behaviors;
using AlnoTro.Logging;

namespace AlnoTro.Views.Gather;

public partial class GEDmatchGatherPage : UserControl
{
    /// <summary>
    /// Database-side parser created in WebLogin_Click; null until then, and every stats, report,
    /// sync and reset path checks it first.
    /// </summary>
    protected GMParse? dc;
    /// <summary>
    /// Kits scraped from the page after login, sorted by name; its order matches the combo box
    /// items, so a combo index can be used directly as an index into this list.
    /// </summary>
    public List<ProfileItem>? profileList;
    /// <summary>
    /// Cancels the token-based job started last (report or GF sync); Cancel_Click invokes it if
    /// set, and RunReport clears it when it finishes.
    /// </summary>
    Action? _cancelWork;
    /// <summary>
    /// Statistics rows for the selected kit; bound to the grid through _rows, so adding to or
    /// clearing it updates the table.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<KitStat> ks { get; set; }
    /// <summary>
    /// Filter passed to the report run; nothing on this page assigns it, so it stays empty.
    /// </summary>
    private string filter = string.Empty;
    /// <summary>
    /// Grid source built over ks in the constructor; the Gather and Report columns use named cell
    /// templates from the markup.
    /// </summary>
    FlatTreeDataGridSource<KitStat> _rows = null!;
    private IBrowser? _browser;
    private INetwork? _network;
    /// <summary>
    /// Set once the visible browser view has been bound to _browser, so a second OnLoaded does not
    /// bind again or subscribe the URL display handler twice.
    /// </summary>
    private bool _browserViewInitialized;
    /// <summary>
    /// Gather engine; the page only configures it, forwards browser events to it and reacts to its
    /// events.
    /// </summary>
    private GedMatchProcessor _processor;
    /// <summary>
    /// Key passed to BrowserManager to get this page's browser instance.
    /// </summary>
    private static readonly string BROWSER_ID = "gedmatch";

    // Text assembly for Partial responses
    private static readonly Dictionary<string, System.Text.StringBuilder> AjaxRequests = new();
    /// <summary>
    /// Guards AjaxRequests, because byte-received and request-completed callbacks are raised by the
    /// browser's network layer and can run on different threads.
    /// </summary>
    private static readonly object _ajaxLock = new();

    public GEDmatchGatherPage()
    {
        // Controls must exist before any of the settings and button state below can be applied.
        InitializeComponent();
        // The page is its own binding context, so markup bindings resolve against its public
        // members such as ks and KitNumber.
        DataContext = this;

        // Start in the busy state until a login finishes and turns the buttons back on.
        Buttons_Off();

        // Ensure buttons are properly disabled until we load the browser view.
        buttonGatherMatches.IsEnabled = false;
        // Buttons_Off enables Cancel, so it is switched off again here because nothing is running
        // yet.
        buttonCancel.IsEnabled = false;

        // The toggles start from saved settings; the IsCheckedChanged handlers at the end write
        // every change back.
        ToggleSwitchAutoReport.IsChecked = AppSettings.Instance.GAutoReport;
        ToggleSwitchChromosome.IsChecked = AppSettings.Instance.GGatherChromosome;
        ToggleSwitchICW.IsChecked = AppSettings.Instance.GGatherICW;
        ToggleSwitchTriag.IsChecked = AppSettings.Instance.GGatherTriag;
        ToggleSwitchTree.IsChecked = AppSettings.Instance.GGatherTree;

        // Shows the database folder and file that the login step will open.
        RefreshFolderStatus();

        // ks must exist before the grid source is built over it.
        ks = new();
        _rows = new FlatTreeDataGridSource<KitStat>(ks)
        {
            Columns =
                {
                    new TextColumn<KitStat, string>("Statistic", x => x.name, GridLength.Star),
                    new TextColumn<KitStat, string>("Count", x => x.size, GridLength.Star),
                    new TemplateColumn<KitStat>("Gather", "GatherCell", width: GridLength.Star),
                    new TemplateColumn<KitStat>("Report", "ReportCell", width: GridLength.Star)
                },
        };
        // The statistics control displays the columns defined above.
        stats.lstStats.Source = _rows;

        try
        {

            // Failures from here on are only logged, leaving _browser or _network null; later
            // handlers check _browser and skip browser work when it is missing.
            _browser = BrowserManager.Instance.GetOrCreateBrowser(BROWSER_ID);

            if (_browser != null)
            {
                // Use the network of the dedicated profile.
                var profile = _browser.Engine.Profiles.FirstOrDefault(x => x.Name == "AlnoTro");
                // Event handlers are wired only when the named profile is found; without it the
                // page never sees navigations or responses, so no gather callbacks arrive.
                if (profile != null)
                {
                    _network = profile.Network;

                    // Navigation finished handler
                    _browser.Navigation.NavigationFinished += WebPage_webviewNavigated;

                    // Network handlers
                    _network.ResponseBytesReceived += WebPage_ResponseReceived;
                    // Marks the end of a tracked AJAX request so the processor can act on the full
                    // response.
                    _network.RequestCompleted += WebPage_RequestCompleted;
                }
            }
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.HTTP, "Error initializing browser profile in constructor", "Constructor");
        }

        // Initialize Processor
        _processor = new GedMatchProcessor();
        // Processor events may come from background threads, so each UI change is posted to the
        // dispatcher; a null message leaves the label unchanged.
        _processor.StatusChanged += (sender, args) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (args.Message != null)
                {
                    labelStatus.Text = args.Message;
                    labelStatus.Foreground = CommonFields.GreenTextColor;
                }
            });
        };
        // A finished gather returns the page to the idle state and reloads the statistics grid for
        // the current kit.
        _processor.GatherCompleted += (sender, args) =>
        {
            Dispatcher.UIThread.Post(async () =>
            {
                // Re-enabled before the stats refresh so a slow or failing refresh does not keep
                // the buttons locked.
                Buttons_On();
                // Refresh stats once gather finishes
                try
                {
                    var kit = KitNumber;
                    if (!string.IsNullOrEmpty(kit))
                        await GatherStats(kit);
                }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.HTTP, "Post-gather stats refresh failed", "GEDmatchGatherPage.GatherCompleted");
                }
            });
        };
        // Lets the processor steer the browser: it asks either for a script to run in the main
        // frame or for a URL to load.
        _processor.RequestBrowserAction += async (sender, args) =>
        {
            // An optional delay runs before the requested action. JavaScript errors and
            // navigation errors are only logged.
            if (_browser == null) return;
            // A delay is awaited inside the handler, so the requested action runs that long after
            // the event is raised.
            if (args.Delay != null)
            {
                await Task.Delay(args.Delay.Value);
            }

            // A JavaScript request with an empty script or no main frame does nothing; the URL
            // branch is only tried when the action is not ExecuteJavaScript.
            if (args.Action == BrowserAction.ExecuteJavaScript)
            {
                if (!string.IsNullOrEmpty(args.JavaScript) && _browser.MainFrame != null)
                {
                    try
                    {
                        await _browser.MainFrame.ExecuteJavaScript<string?>(args.JavaScript, false);
                    }
                    catch (Exception ex)
                    {
                        AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.HTTP,
                            $"Error executing JavaScript: {ex.Message}", "RequestBrowserAction.ExecuteJavaScript");
                    }
                }
            }
            else if (!string.IsNullOrEmpty(args.Url))
            {
                try
                {
                    await _browser.Navigation.LoadUrl(args.Url);
                }
                catch (Exception ex)
                {
                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.HTTP,
                        $"Error loading URL: {ex.Message}", "RequestBrowserAction.LoadUrl");
                }
            }
        };
    }


    /// <summary>
    /// Typed text wins over the combo selection; otherwise the selected kit's guid is returned, and
    /// null when neither is set.
    /// </summary>
    public string KitNumber
    {
        get
        {
            // Text typed by hand is returned as it is and also serves as KitName.
            if (!String.IsNullOrEmpty(textBoxProfile.Text))
            {
                return textBoxProfile.Text;
            }
            else if (comboProfile.SelectedIndex != -1 && profileList != null)
            {
                // Safe only because profileList and the combo items share one order; see where the
                // list is filled after login.
                return profileList[comboProfile.SelectedIndex].guid;
            }
            return null;
        }
    }
    /// <summary>
    /// Same precedence as KitNumber but returns the display name; with typed text, name and number
    /// are the same string.
    /// </summary>
    public string KitName
    {
        get
        {
            // Typed text takes precedence, mirroring KitNumber, so both properties always describe
            // the same kit.
            if (!String.IsNullOrEmpty(textBoxProfile.Text))
            {
                return textBoxProfile.Text;
            }
            else if (comboProfile.SelectedIndex != -1 && profileList != null)
            {
                return profileList[comboProfile.SelectedIndex].name;
            }
            return null;
        }
    }

    /// <summary>
    /// The view can be bound only once the control is loaded; the folder label is refreshed in case
    /// the settings changed since construction.
    /// </summary>
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        RefreshFolderStatus();

        // If binding throws, the flag stays false and the next OnLoaded tries again.
        if (!_browserViewInitialized && _browser != null)
        {
            try
            {
                BrowserViewExtensions.InitializeFrom(GedmatchBrowserView, _browser);
                _browser.Navigation.NavigationFinished += OnNavigationFinishedUrlDisplay;
                // Set only after both steps succeed, so a partial failure is retried.
                _browserViewInitialized = true;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.HTTP, "Error initializing embedded browser", "OnLoaded");
            }
        }
    }

    /// <summary>
    /// Shows the current address above the embedded browser; posted because navigation events
    /// arrive off the UI thread.
    /// </summary>
    private void OnNavigationFinishedUrlDisplay(object? sender, DotNetBrowser.Navigation.Events.NavigationFinishedEventArgs args)
    {
        Dispatcher.UIThread.Post(() =>
        {
            BrowserUrlText.Text = args.Url;
        });
    }

    /// <summary>
    /// Reads the current folder and database name from AppSettings each time, so repeated calls
    /// pick up changes.
    /// </summary>
    private void RefreshFolderStatus()
    {
        lblFolder.Text = $"You are currently storing your data in '{AppSettings.Instance.DBFolder}' in database file '{AppSettings.Instance.DBName}'.";
    }

    /// <summary>
    /// Login opens the processor's database and a fresh GMParse before loading the login page, so
    /// the database is ready when navigation reaches the kit list.
    /// </summary>
    private async void WebLogin_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            gridStatus.IsVisible = true;
            labelStatus.Text = "Opening GEDmatch login...";
            labelStatus.Foreground = CommonFields.GreenTextColor;

            BrowserArea.IsVisible = true;
            BrowserArea.IsExpanded = true;

            // Must finish before navigation, because later navigation events call into the
            // processor.
            await _processor.Initialise(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName);
            // Replaces any earlier instance; Quick is set before Init so it applies to that
            // initialization.
            dc = new GMParse(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, "http://dev.genealogy-service.example", string.Empty);
            dc.Quick = true;
            await dc.Init();

            // With no browser, the database is still opened but no login page appears and no kit
            // list is scraped.
            if (_browser != null)
            {
                await _browser.Navigation.LoadUrl("https://app.gedmatch.com/login1.php");
            }
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.HTTP, "Error during web login", "WebLogin_Click");
            labelStatus.Text = "Error: " + ex.Message;
            labelStatus.Foreground = CommonFields.RedTextColor;
        }
    }

    /// <summary>
    /// Loads the logout page and disables gathering and reporting; the reset and sync buttons keep
    /// whatever state they had.
    /// </summary>
    private async void WebLogout_Click(object? sender, RoutedEventArgs e)
    {
        BrowserArea.IsVisible = true;
        BrowserArea.IsExpanded = true;

        if (_browser != null)
        {
            await _browser.Navigation.LoadUrl("https://app.gedmatch.com/logout.php");
        }

        // Disabled without waiting for any navigation result, so the page looks logged out even if
        // the logout page fails to load.
        buttonGatherMatches.IsEnabled = false;
        buttonRunReport.IsEnabled = false;
        labelStatus.Text = "Logged out.";
    }

    /// <summary>
    /// Central navigation router: every finished navigation is passed to the processor, then
    /// matched by URL substring to a page-specific step on the UI thread.
    /// </summary>
    private async void WebPage_webviewNavigated(object? sender, DotNetBrowser.Navigation.Events.NavigationFinishedEventArgs e)
    {
        // Copied before the deferred work because the posted lambda runs later, after the event
        // handler has returned.
        string navigatedUrl = e.Url;

        // Notify processor
        _processor.OnNavigationCompleted(new BrowserRequestEventArgs(navigatedUrl, 200));

        // Handle UI updates on main thread
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                // Every branch below is a separate if, so a URL matching several patterns runs
                // several steps in order.
                if (string.IsNullOrEmpty(navigatedUrl)) return;

                // Handle login success
                if (navigatedUrl.Contains("select.php"))
                {
                    labelStatus.Text = "Login successful. Reading kit list...";
                    labelStatus.Foreground = CommonFields.GreenTextColor;
                    await Task.Delay(2000); // Wait for page to fully render
                    try
                    {
                        // If there is no document element, nothing happens and the buttons stay
                        // off until another action turns them on.
                        var document = _browser?.MainFrame?.Document;
                        if (document?.DocumentElement != null)
                        {
                            var html = document.DocumentElement.InnerHtml;
                            // The parser reads the kit list from the rendered HTML, not from a
                            // network response.
                            var scraped = GMParse.ParseProfilesHtml(html);
                            if (scraped.Count > 0)
                            {
                                // Sorting here, before building the combo items, keeps list
                                // indexes and combo indexes equal.
                                profileList = scraped.OrderBy(x => x.name).ToList();
                                var kitStrings = profileList.Select(x => x.name).ToList();
                                comboProfile.ItemsSource = kitStrings;
                                // Selecting the first kit raises
                                // comboProfile_SelectedIndexChanged, which loads that kit's
                                // statistics.
                                comboProfile.SelectedIndex = 0;

                                // The browser panel is collapsed after a successful login; on the
                                // no-kits and error paths it stays open for manual use.
                                BrowserArea.IsExpanded = false;
                                Buttons_On();
                                labelStatus.Text = $"Logged into GEDmatch. {scraped.Count} kit(s) found.";
                            }
                            else
                            {
                                labelStatus.Text = "Login successful but no kits found. Try entering a kit number manually.";
                                labelStatus.Foreground = CommonFields.RedTextColor;
                                Buttons_On();
                            }
                        }
                    }
                    catch (Exception domEx)
                    {
                        AppInsightsLogger.LogError(domEx, AppInsightsLogger.ServiceArea.HTTP, "Error reading kit list from DOM", "WebPage_webviewNavigated");
                        labelStatus.Text = "Error reading kit list. Try entering a kit number manually.";
                        labelStatus.Foreground = CommonFields.RedTextColor;
                        Buttons_On();
                    }
                }

                // Handle 1:Many page load - extract kit_num from DOM after a short delay
                if (_processor.IsRunning && navigatedUrl.Contains("OneToManyTier1Full.php"))
                {
                    // Only while a gather runs: after the page renders, the kit number is read
                    // from its #kit_num field and given to the processor, with an empty string
                    // when the field is missing.
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.HTTP, "OneToManyTier1Full.php detected, waiting 1.5s for JS render...", "WebPage_webviewNavigated");
                    await Task.Delay(1500);
                    try
                    {
                        if (_browser?.MainFrame != null)
                        {
                            var kitNum = await _browser.MainFrame.ExecuteJavaScript<string?>(
                                "document.querySelector('#kit_num')?.value || ''", false);
                            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.HTTP, $"Read kit_num from DOM: '{kitNum}'", "WebPage_webviewNavigated");
                            // An empty string rather than null reaches the processor when the
                            // field is absent or the script returns null.
                            _processor.OnOneToManyPageLoaded(kitNum ?? string.Empty);
                        }
                        else
                        {
                            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.HTTP, "Browser MainFrame is null, cannot read DOM", "WebPage_webviewNavigated");
                        }
                    }
                    catch (Exception domEx)
                    {
                        AppInsightsLogger.LogError(domEx, AppInsightsLogger.ServiceArea.HTTP, "Error reading kit number from OneToMany DOM", "WebPage_webviewNavigated");
                    }
                }

                // Handle segment_search.php page load - auto-submit the search form
                if (_processor.IsRunning && navigatedUrl.Contains("segment_search.php") &&
                    !navigatedUrl.Contains("segment_search2.php") &&
                    !navigatedUrl.Contains("segment_search_results.php"))
                {
                    // The delay gives the form time to render before the processor submits it; the
                    // extra checks keep the second-step and results pages from triggering another
                    // submit.
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.HTTP, "segment_search.php detected, waiting 1s then auto-submitting...", "WebPage_webviewNavigated");
                    await Task.Delay(1000);
                    _processor.OnSegmentSearchPageLoaded();
                }

                // Handle triangulate1.php page load - auto-submit the triangulation form
                if (_processor.IsRunning && navigatedUrl.Contains("triangulate1.php") &&
                    !navigatedUrl.Contains("triangulate_results.php"))
                {
                    // Same pattern as the segment search: wait, then let the processor submit the
                    // form, but never on the results page.
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.HTTP, "triangulate1.php detected, waiting 1s then auto-submitting...", "WebPage_webviewNavigated");
                    await Task.Delay(1000);
                    _processor.OnTriangulationPageLoaded();
                }

                // Handle segment_search2.php - server job submitted, results come via statusAPI polling
                if (_processor.IsRunning && navigatedUrl.Contains("segment_search2.php"))
                {
                    // Nothing is done here; the job's results arrive as statusAPI responses
                    // handled in WebPage_ResponseReceived.
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.HTTP, "segment_search2.php detected — server job submitted, polling statusAPI...", "WebPage_webviewNavigated");
                }

                // Handle ClusterDisplay.php - extract JSON from page DOM
                if (navigatedUrl.Contains("ClusterDisplay.php"))
                {
                    // Not gated on IsRunning, so it also runs when the user opens the cluster page
                    // by hand.
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.HTTP, "ClusterDisplay.php detected, extracting cluster JSON...", "WebPage_webviewNavigated");
                    await Task.Delay(3000); // Wait for JS to render and window.json to be defined

                    try
                    {
                        if (_browser?.MainFrame != null)
                        {
                            var jsonResult = await _browser.MainFrame.ExecuteJavaScript<string?>(
                                "typeof json !== 'undefined' ? JSON.stringify(json) : ''", false);

                            if (!string.IsNullOrEmpty(jsonResult))
                            {
                                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.HTTP,
                                    $"Cluster JSON extracted ({jsonResult.Length} chars)", "WebPage_webviewNavigated");
                                // Given an empty base kit; the kit number read next is used only
                                // for the ancestor and location data.
                                await _processor.ProcessClusterJson(jsonResult, string.Empty);

                                // Stays empty if the json object has no kitNum or the script
                                // fails; the empty catch leaves extraction going on.
                                string baseKit = string.Empty;
                                try
                                {
                                    var kitFromJson = await _browser.MainFrame.ExecuteJavaScript<string?>(
                                        "typeof json !== 'undefined' && json.kitNum ? json.kitNum : ''", false);
                                    baseKit = kitFromJson ?? string.Empty;
                                }
                                catch { }

                                try
                                {
                                    // Collects every window array whose name starts with the
                                    // ancestors prefix into one JSON array; an empty string means
                                    // none were found and processing is skipped.
                                    var ancestorsJson = await _browser.MainFrame.ExecuteJavaScript<string?>(
                                        @"(function() {
                                            var all = [];
                                            for (var key in window) {
                                                if (key.indexOf('commonAncestors_') === 0 && Array.isArray(window[key])) {
                                                    all = all.concat(window[key]);
                                                }
                                            }
                                            return all.length > 0 ? JSON.stringify(all) : '';
                                        })()", false);
                                    if (!string.IsNullOrEmpty(ancestorsJson))
                                    {
                                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.HTTP,
                                            $"Common ancestors extracted ({ancestorsJson.Length} chars)", "WebPage_webviewNavigated");
                                        await _processor.ProcessCommonAncestorsJson(ancestorsJson, baseKit);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.HTTP,
                                        $"Error extracting common ancestors: {ex.Message}", "WebPage_webviewNavigated");
                                }

                                try
                                {
                                    // Same collection for the surname table arrays; each of the
                                    // three extractions has its own try, so one failure does not
                                    // stop the others.
                                    var locationsJson = await _browser.MainFrame.ExecuteJavaScript<string?>(
                                        @"(function() {
                                            var all = [];
                                            for (var key in window) {
                                                if (key.indexOf('surnameTableData_') === 0 && Array.isArray(window[key])) {
                                                    all = all.concat(window[key]);
                                                }
                                            }
                                            return all.length > 0 ? JSON.stringify(all) : '';
                                        })()", false);
                                    if (!string.IsNullOrEmpty(locationsJson))
                                    {
                                        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.HTTP,
                                            $"Location clusters extracted ({locationsJson.Length} chars)", "WebPage_webviewNavigated");
                                        await _processor.ProcessCommonLocationsJson(locationsJson, baseKit);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.HTTP,
                                        $"Error extracting location clusters: {ex.Message}", "WebPage_webviewNavigated");
                                }
                            }
                            else
                            {
                                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.HTTP, "ClusterDisplay.php: 'json' variable not found on page", "WebPage_webviewNavigated");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.HTTP, "Error extracting cluster JSON from ClusterDisplay.php", "WebPage_webviewNavigated");
                    }
                }

                // Handle AutoSegment2.php - poll for #loading_overlay to hide, then extract ZIP download URL
                if (navigatedUrl.Contains("AutoSegment2.php"))
                {
                    AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.HTTP, "AutoSegment2.php detected, waiting for completion...", "WebPage_webviewNavigated");

                    // Poll for completion: #loading_overlay gets display:none when done
                    var maxWait = TimeSpan.FromMinutes(15);
                    // Polls every 5 s for at most 15 minutes; the overlay lookup returns 'block'
                    // when the element or its style is missing, so polling goes on until the
                    // timeout.
                    var started = DateTime.UtcNow;
                    while (DateTime.UtcNow - started < maxWait)
                    {
                        // The wait comes before the first check, so even a finished page is read
                        // at least 5 s after navigation.
                        await Task.Delay(5000);
                        try
                        {
                            // A missing frame or a script error stops polling early, and the code
                            // still tries to extract the ZIP link.
                            if (_browser?.MainFrame == null) break;
                            var display = await _browser.MainFrame.ExecuteJavaScript<string?>(
                                "document.getElementById('loading_overlay')?.style?.display ?? 'block'", false);
                            // Any value other than exactly "none" counts as still loading.
                            if (display == "none")
                                break;
                        }
                        catch { break; }
                    }

                    // Extract the ZIP download URL from downloadZIP() function source
                    try
                    {
                        // The ZIP name is parsed from the text of the page's downloadZIP function
                        // with a regular expression; an empty result means it was not found.
                        if (_browser?.MainFrame != null)
                        {
                            // Reads the filename string from the function's source, since the page
                            // exposes the name only inside that function.
                            var zipUrl = await _browser.MainFrame.ExecuteJavaScript<string?>(
                                @"(function() {
                                    var fn = downloadZIP.toString();
                                    var m = fn.match(/var\s+filename\s*=\s*'([^']+)'/);
                                    return m ? m[1] : '';
                                })()", false);

                            // A missing kit_num variable yields an empty kit number rather than
                            // null.
                            var kitNum = await _browser.MainFrame.ExecuteJavaScript<string?>(
                                "typeof kit_num !== 'undefined' ? kit_num : ''", false) ?? string.Empty;

                            if (!string.IsNullOrEmpty(zipUrl))
                            {
                                AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.HTTP,
                                    $"AutoSegment ZIP URL extracted for kit {kitNum}, downloading in background...", "WebPage_webviewNavigated");
                                // Runs on the thread pool and is not awaited, so a long download
                                // does not block the UI thread; errors are only logged inside the
                                // task.
                                _ = System.Threading.Tasks.Task.Run(async () =>
                                {
                                    try { await _processor.ProcessAutoSegmentZip(zipUrl, kitNum); }
                                    catch (Exception zipEx)
                                    {
                                        AppInsightsLogger.LogError(zipEx, AppInsightsLogger.ServiceArea.HTTP,
                                            "Error in background AutoSegment processing", "WebPage_webviewNavigated");
                                    }
                                });
                            }
                            else
                            {
                                AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.HTTP, "AutoSegment2.php: Could not extract ZIP download URL", "WebPage_webviewNavigated");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.HTTP, "Error extracting AutoSegment ZIP URL", "WebPage_webviewNavigated");
                    }
                }
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.HTTP, "Error in navigation handler", "WebPage_webviewNavigated");
            }
        });
    }

    /// <summary>
    /// Filters raw response chunks from the GEDmatch app host, detects session expiry and forwards
    /// data endpoints to the processor; all exceptions are swallowed so a bad chunk cannot break
    /// the network callback.
    /// </summary>
    private void WebPage_ResponseReceived(object? sender, ResponseBytesReceivedEventArgs e)
    {
        try
        {
            var url = e.UrlRequest.Url;

            // Responses from any other host are ignored.
            if (string.IsNullOrEmpty(url) || !url.Contains("app.gedmatch.com")) return;
            // Detect server-side session expiry: a short "Logged out" response while a gather is running.
            if (_processor.IsRunning && e.Data != null && e.Data.Length is > 0 and < 256
                && System.Text.Encoding.UTF8.GetString(e.Data).TrimStart().TrimStart('"')
                       .StartsWith("Logged out", StringComparison.OrdinalIgnoreCase))
            {
                _processor.HandleSessionExpired(url);
                return;
            }

            // Chunks from these three endpoints are both buffered and forwarded; buffering is what
            // makes WebPage_RequestCompleted later treat the URL as tracked.
            if (url.Contains("OneToManyAPI.php")
                || url.Contains("segment_search_results.php")
                || url.Contains("triangulate_results.php"))
            {
                // A chunk with no data is neither buffered nor forwarded, and does not start
                // tracking.
                var data = e.Data;
                if (data == null) return;

                var dataStr = System.Text.Encoding.UTF8.GetString(data);
                // Assemble chunks for JS Partial responses
                lock (_ajaxLock)
                {
                    // The first chunk creates the entry; later chunks for the same URL are
                    // appended. Two requests to the same URL at once would share one buffer.
                    if (AjaxRequests.TryGetValue(url, out var sb))
                        sb.Append(dataStr);
                    else
                        AjaxRequests[url] = new System.Text.StringBuilder(dataStr);
                }

                // Each chunk is forwarded as it arrives; the processor is told separately when the
                // request completes.
                _processor.OnResponseBytesReceived(new BrowserResponseEventArgs(url, "application/json", data));
            }

            // Handle Status API Response (Polling)
            if (url.Contains("statusAPI.php"))
            {
                // Status polling responses are forwarded but never buffered, so no completion
                // notice is sent for them.
                var data = e.Data;
                if (data != null)
                {
                    _processor.OnResponseBytesReceived(new BrowserResponseEventArgs(url, "application/json", data));
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Tells the processor that a tracked request has finished and drops its buffer; requests that
    /// never had buffered bytes are ignored.
    /// </summary>
    private async void WebPage_RequestCompleted(object? s, RequestCompletedEventArgs e)
    {
        var url = e.UrlRequest.Url;

        // Remove both checks and deletes the entry, so each URL gets at most one completion notice
        // for each tracked request.
        lock (_ajaxLock)
        {
            if (!AjaxRequests.Remove(url, out var sb))
                return; // Not an AJAX request we're tracking
        }

        // Status 200 is passed whatever the real result of the request was.
        await _processor.OnRequestCompleted(new BrowserRequestEventArgs(url, 200));
    }
    /// <summary>
    /// Choosing a kit clears any typed kit number so KitNumber follows the selection, then shows
    /// the kit's guid and loads its statistics.
    /// </summary>
    async private void comboProfile_SelectedIndexChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the text also re-enables the combo through TextBoxProfile_TextChanged.
        textBoxProfile.Text = null;
        // The bounds check covers the -1 index raised when the selection is cleared, and the case
        // before login when dc is null.
        if (dc != null && profileList != null && comboProfile.SelectedIndex >= 0 && comboProfile.SelectedIndex < profileList.Count)
        {
            var profile = profileList[comboProfile.SelectedIndex];
            textGMP.Text = profile.guid;
            // The guid is used as the statistics key, the same value KitNumber returns for a combo
            // selection.
            await GatherStats(profile.guid);
        }
    }
    /// <summary>
    /// The combo is usable only while the text box is empty, so both inputs are not active at once.
    /// </summary>
    private void TextBoxProfile_TextChanged(object sender, TextChangedEventArgs e)
    {
        comboProfile.IsEnabled = String.IsNullOrEmpty(textBoxProfile.Text);
    }
    /// <summary>
    /// Refills the statistics grid for one kit; failures are logged and leave the grid empty.
    /// </summary>
    async Task GatherStats(string guid)
    {
        try
        {
            // Cleared before the fetch, so an error or a null dc leaves an empty grid rather than
            // the old kit's numbers.
            ks.Clear();
            if (dc != null)
            {
                // Gather for the chosen GMP id
                var kitStats = await dc.GatherStats(guid);
                foreach (var statItem in kitStats)
                {
                    ks.Add(statItem);
                }
            }
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.HTTP, "Error gathering GEDmatch statistics", "GatherStats");
        }
    }
    /// <summary>
    /// Busy state: the progress bar is shown, Cancel is enabled, and gather, report, reset and sync
    /// are disabled.
    /// </summary>
    void Buttons_Off()
    {
        gridStatus.IsVisible = true;
        buttonGatherMatches.IsEnabled = false;
        buttonRunReport.IsEnabled = false;
        // Cancel is the only action available during work.
        buttonCancel.IsEnabled = true;
        DNAProgressBar.IsVisible = true;
        DNAProgressBar.Foreground = CommonFields.GreenFillColor;

        buttonResetChromosome.IsEnabled = false;
        buttonResetICW.IsEnabled = false;
        buttonResetTriag.IsEnabled = false;
        buttonResetTree.IsEnabled = false;
        buttonSyncToGF.IsEnabled = false;
    }
    /// <summary>
    /// Idle state: actions are enabled again and every progress bar and per-section status label is
    /// hidden.
    /// </summary>
    void Buttons_On()
    {
        gridStatus.IsVisible = true;
        buttonGatherMatches.IsEnabled = true;
        buttonRunReport.IsEnabled = true;
        buttonCancel.IsEnabled = false;
        labelRemaining.IsVisible = false;
        DNAProgressBar.IsVisible = false;
        DNAProgressChromo.IsVisible = false;
        labelStatusChromo.IsVisible = false;
        DNAProgressICW.IsVisible = false;
        labelStatusICW.IsVisible = false;
        DNAProgressTree.IsVisible = false;
        labelStatusTree.IsVisible = false;

        // Reset buttons come back whether or not a kit is selected; Reset_Click checks for one
        // itself.
        buttonResetChromosome.IsEnabled = true;
        buttonResetICW.IsEnabled = true;
        buttonResetTriag.IsEnabled = true;
        buttonResetTree.IsEnabled = true;
        // Sync is offered only when a ElvoNo token is stored.
        if (!String.IsNullOrEmpty(AppSettings.Instance.Token))
        {
            buttonSyncToGF.IsEnabled = true;
        }
    }
    /// <summary>
    /// Reads the kit and options from the page, pushes them into the processor and dc, then starts
    /// the gather; the buttons come back through GatherCompleted or on an error here.
    /// </summary>
    private async void Matches_Click(object sender, RoutedEventArgs e)
    {
        // Recorded before validation, so it is marked even when no kit is selected.
        MainViewModel.Instance.MarkFirstGatherStarted();
        AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.HTTP, "Gather started", "Matches_Click");

        // Typed text takes precedence over the combo, as defined in KitNumber.
        var kitNumber = KitNumber;
        if (string.IsNullOrEmpty(kitNumber))
        {
            labelStatus.Text = "Please select or enter a kit number.";
            labelStatus.Foreground = CommonFields.RedTextColor;
            return;
        }

        // Busy state is set before the yield so the disabled buttons render before work starts.
        Buttons_Off();
        labelStatus.Text = "Gathering GEDmatch data...";
        labelStatus.Foreground = CommonFields.GreenTextColor;

        // Let the UI render before heavy operations
        await Task.Yield();

        try
        {
            // Prepare processor configuration
            _processor.SetKitNumber(kitNumber);
            _processor.RunChromo = ToggleSwitchChromosome.IsChecked ?? false;
            _processor.RunICW = ToggleSwitchICW.IsChecked ?? false;
            _processor.RunTriag = ToggleSwitchTriag.IsChecked ?? false;
            _processor.RunTree = ToggleSwitchTree.IsChecked ?? false;

            // Triangulation depends on in-common-with data, so switching triangulation on also
            // switches ICW on, both in the processor and below in dc.
            if (_processor.RunTriag) _processor.RunICW = true;

            // TryParse always writes its out value and writes 0 when parsing fails, so these
            // starting values do not survive the calls.
            decimal lowMatch = 0;

            decimal highMatch = 99999;

            // A blank or invalid minimum becomes 0.
            decimal.TryParse(txtMin.Text, out lowMatch);
            decimal.TryParse(txtMax.Text, out highMatch);

            // A blank, invalid or zero maximum means no upper limit: for example an empty max box
            // gives 0, which becomes 99999.
            if (highMatch == 0)
            {
                highMatch = 99999;
            }

            // Bounds entered backwards are swapped: min 90 and max 20 become 20 and 90.
            if (lowMatch > highMatch)
            {
                var tempDecimal = lowMatch;
                lowMatch = highMatch;
                highMatch = tempDecimal;
            }

            _processor.MinCM = lowMatch;
            _processor.MaxCM = highMatch;

            // Also update settings/DB parser directly so we don't need to restart
            if (dc != null)
            {
                // RunTriag has no counterpart on dc, so only these flags and the cM range are
                // copied.
                dc.RunChromo = _processor.RunChromo;
                dc.RunICW = _processor.RunICW;
                dc.RunTree = _processor.RunTree;
                dc.mincM = lowMatch;
                dc.maxcM = highMatch;
            }

            // Start returns once the gather is under way; completion is reported through
            // GatherCompleted.
            await _processor.Start();
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.HTTP, "Error starting gather", "Matches_Click");
            labelStatus.Text = "Error: " + ex.Message;
            labelStatus.Foreground = CommonFields.RedTextColor;
            Buttons_On();
        }
    }
    /// <summary>
    /// After a confirmation dialog, sends this kit's data to GF with the entered cM range and the
    /// ICW and chromosome toggles, cancellable through Cancel_Click.
    /// </summary>
    private async void GFSync_Click(object sender, RoutedEventArgs e)
    {
        if (dc == null) return;

        labelStatus.Foreground = CommonFields.GreenTextColor;

        // The dialog text lists the parts that will be sent, for example "Sync Matches/ICW/Chromo"
        // when both toggles are on.
        bool result = await this.DisplayAlert("Sync to GF", "Sync Matches" + (ToggleSwitchICW.IsChecked == true ? "/ICW" : "") + (ToggleSwitchChromosome.IsChecked == true ? "/Chromo" : "") + " for this kit?");
        if (result)
        {
            Buttons_Off();

            // A new source each run; _cancelWork points at the latest one, which Cancel_Click
            // triggers.
            var cancellationTokenSource = new CancellationTokenSource();
            // Unlike RunReport, this handler does not clear _cancelWork when the sync ends.
            _cancelWork = () => cancellationTokenSource.Cancel();

            var cancellationToken = cancellationTokenSource.Token;

            // Progress is created on the UI thread, so its callback runs there and may touch
            // controls directly.
            IProgress<DatabaseCore.ProgressClass>? progressReport = new Progress<DatabaseCore.ProgressClass>(i =>
            {
                float f = (float)i.percent;
                gridStatus.IsVisible = true;
                labelStatus.Text = $"Syncing to GF {i.message} — {f:N1}% complete ({i.cnt} of {i.tot})";
                // The percent is scaled to a fraction before it is assigned, so 45.5 percent
                // becomes 0.455.
                DNAProgressBar.Value = f / 100;
            });

            try
            {
                decimal lowMatch = 0;
                decimal highMatch = 99999;

                // Only the minimum is stored on dc; both bounds reach the sync as arguments, and a
                // zero or blank maximum becomes 99999. Reversed bounds are not swapped here.
                decimal.TryParse(txtMin.Text, out lowMatch);
                dc.mincM = lowMatch;

                decimal.TryParse(txtMax.Text, out highMatch);
                if (highMatch == 0)
                {
                    highMatch = 99999;
                }

                // The typed or selected kit is used, with the stored token for the GF side.
                await DoGFSyncWork(KitNumber, AppSettings.Instance.Token, cancellationToken, progressReport, lowMatch, highMatch, ToggleSwitchICW.IsChecked ?? false, ToggleSwitchChromosome.IsChecked ?? false);

            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported without logging; other errors are logged and show a
                // generic message.
                gridStatus.IsVisible = true;
                labelStatus.Text = "Canceled syncing to GF.";
                labelStatus.Foreground = CommonFields.RedTextColor;
                Buttons_On();
                return;
            }
            catch (Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.HTTP, "Error syncing GEDmatch data to ElvoNo", "SyncToElvoNo");
                gridStatus.IsVisible = true;
                labelStatus.Text = "Error syncing to GF";
                labelStatus.Foreground = CommonFields.RedTextColor;
                Buttons_On();
                return;
            }

            gridStatus.IsVisible = true;
            labelStatus.Text = "Finished syncing data to GF.";
            labelStatus.Foreground = CommonFields.GreenTextColor;
            Buttons_On();
        }
    }
    /// <summary>
    /// Async void is the event-handler form; RunReport handles its own errors, so nothing escapes
    /// here.
    /// </summary>
    private async void Report_Click(object sender, RoutedEventArgs e)
    {
        await RunReport();
    }
    /// <summary>
    /// Runs the local reports for the current kit with the page's toggles and cM range, shows
    /// progress, and returns to the idle state in every outcome.
    /// </summary>
    async Task RunReport()
    {
        // Requires both a parser and a scraped kit list, so a kit typed by hand before any kit
        // list was read cannot run reports.
        if (dc == null || profileList == null) return;

        Buttons_Off();

        // Let the UI render before heavy operations
        await Task.Yield();

        try
        {
            decimal lowMatch = 0;
            decimal highMatch = 99999;

            // This run's cancellation is published through _cancelWork so Cancel_Click can stop
            // it.
            var cancellationTokenSource = new CancellationTokenSource();
            _cancelWork = () => cancellationTokenSource.Cancel();

            var cancellationToken = cancellationTokenSource.Token;

            // Indexes the kit list by the combo position; the value is not used further in this
            // method.
            var current = profileList[comboProfile.SelectedIndex];
            dc.RunChromo = ToggleSwitchChromosome.IsChecked ?? false;
            dc.RunICW = ToggleSwitchICW.IsChecked ?? false;
            dc.RunTree = ToggleSwitchTree.IsChecked ?? false;

            decimal.TryParse(txtMin.Text, out lowMatch);
            dc.mincM = lowMatch;

            decimal.TryParse(txtMax.Text, out highMatch);
            if (highMatch == 0)
            {
                highMatch = 99999;
            }
            dc.maxcM = highMatch;

            // Same backward-bounds swap as in Matches_Click, applied to dc's fields. The local
            // values passed to DoReportWork are not swapped.
            if (dc.mincM > dc.maxcM)
            {
                var temp = dc.mincM;
                dc.mincM = dc.maxcM;
                dc.maxcM = temp;
            }

            labelStatus.Text = "Running reports...";
            labelStatus.Foreground = CommonFields.GreenTextColor;

            // Let the UI update the label before starting the async work
            await Task.Yield();

            // Created on the UI thread, so updates are raised there and the percent is scaled to a
            // fraction for the bar.
            IProgress<DatabaseCore.ProgressClass>? progressReport = new Progress<DatabaseCore.ProgressClass>(i =>
            {
                float f = (float)i.percent;
                gridStatus.IsVisible = true;
                labelStatus.Text = $"Running report {i.message} — {f:N1}% complete ({i.cnt} of {i.tot})";
                DNAProgressBar.Value = f / 100;
            });

            // KitNumber and KitName follow the same precedence, so both describe the typed kit or
            // both the selected one.
            await DoReportWork(KitNumber, cancellationToken, progressReport, KitName, lowMatch, highMatch, filter);

            // Ensure UI updates after async work
            await Task.Yield();


        }
        catch (OperationCanceledException)
        {
            gridStatus.IsVisible = true;
            labelStatus.Text = "Canceled running reports.";
            labelStatus.Foreground = CommonFields.RedTextColor;
            Buttons_On();
            return;
        }
        catch (Exception ex)
        {
            // The error text stays on screen for five seconds before the idle state comes back and
            // buttons return.
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.HTTP, "Error running GEDmatch reports", "RunReports");
            gridStatus.IsVisible = true;
            labelStatus.Text = ex.Message;
            labelStatus.Foreground = CommonFields.RedTextColor;
            await Task.Delay(5000); // Let user see the error message
            Buttons_On();
            return;
        }
        finally
        {
            // Runs on every exit path, after the catch blocks, so Cancel no longer reaches a
            // finished run.
            _cancelWork = null;
        }

        gridStatus.IsVisible = true;
        labelStatus.Text = "Finished creating GEDmatch reports.";
        labelStatus.Foreground = CommonFields.GreenTextColor;
        Buttons_On();
    }

    /// <summary>
    /// Thin wrapper that passes the arguments through to dc's report runner.
    /// </summary>
    private async Task DoReportWork(string guid, CancellationToken token, IProgress<DatabaseCore.ProgressClass> progressReport, string name, decimal mincM, decimal maxcM, string filter = null)
    {
        await dc.RunReports(guid, token, progressReport, name, mincM, maxcM, filter);
    }

    /// <summary>
    /// Thin wrapper around dc's GF sync that adapts the kit id first.
    /// </summary>
    private async Task DoGFSyncWork(string guid, string gfToken, CancellationToken token, IProgress<DatabaseCore.ProgressClass> progressReport, decimal mincM, decimal maxcM, bool includeICW, bool includeChromo)
    {
        // Every "dnakit-" in the id is replaced by "D-", so "dnakit-1234" is sent as "D-1234"; ids
        // without it pass through unchanged.
        await dc.SyncToGF(guid.Replace("dnakit-", "D-"), gfToken, token, progressReport, mincM, maxcM, includeICW, includeChromo);
    }

    /// <summary>
    /// Shared handler: the clicked button's first style class is passed to dc.Reset as the section
    /// to clear for the current kit.
    /// </summary>
    void Reset_Click(object sender, RoutedEventArgs e)
    {
        if (dc == null || KitNumber == null) return;
        // A button with no classes passes null as the section.
        var btn = (Button)sender;
        dc.Reset(KitNumber, btn.Classes.FirstOrDefault());
    }
    /// <summary>
    /// Each toggle writes straight to AppSettings, so the choice is restored the next time a page
    /// is constructed.
    /// </summary>
    void ToggleSwitchAutoReport_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        AppSettings.Instance.GAutoReport = ToggleSwitchAutoReport.IsChecked ?? false;
    }
    void ToggleSwitchChromosome_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        AppSettings.Instance.GGatherChromosome = ToggleSwitchChromosome.IsChecked ?? false;
    }
    void ToggleSwitchICW_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        AppSettings.Instance.GGatherICW = ToggleSwitchICW.IsChecked ?? false;
    }
    void ToggleSwitchTriag_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        AppSettings.Instance.GGatherTriag = ToggleSwitchTriag.IsChecked ?? false;
    }
    void ToggleSwitchTree_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        AppSettings.Instance.GGatherTree = ToggleSwitchTree.IsChecked ?? false;
    }
    #region System Work
    /// <summary>
    /// Stops both kinds of work at once: the processor's gather and any token-based report or sync
    /// job.
    /// </summary>
    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Called even when no gather is running.
        _processor.Stop();
        _cancelWork?.Invoke();
        labelStatus.Text = "Canceled.";
        labelStatus.Foreground = CommonFields.RedTextColor;
        // The idle state is restored at once rather than when the cancelled work actually ends.
        Buttons_On();
    }
    #endregion
}
