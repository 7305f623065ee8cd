/*
 * Connects an embedded browser to a data-gathering processor and keeps the page's options and
 * resume state in step with both. The constructor builds reactive bindings that push page options
 * onto the selected processor. It also writes each option to AppSettings as it changes and
 * restores a paused run saved by an earlier session. Browser navigation, request and response
 * events flow into the processor, and the processor's status and browser-action events flow back
 * into page properties. Unsubscribe actions live in two CompositeDisposables that are rebuilt
 * whenever the browser service or the source changes, or the page is navigated to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using DatabaseCore;
using AlnoTro.Services;
using DNAParse.Gather;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using ReactiveUI;

namespace AlnoTro.ViewModels.Gather;

public partial class BrowserPageViewModel : PageViewModelBase
{
    /// <summary>
    /// Setting this runs OnSelectedSourceChanged, which moves the processor event handlers to the
    /// new source and queues its initialisation.
    /// </summary>
    [ObservableProperty] private BrowserProcessorViewModel? _selectedSource;
    /// <summary>
    /// Overwritten by every Navigated event from the browser, so it follows the browser rather than
    /// only what the user typed.
    /// </summary>
    [ObservableProperty] private string? _currentUrl;
    [ObservableProperty] private bool _isRunning;
    /// <summary>
    /// Assigning a service runs OnBrowserServiceChanged, which detaches the handlers from the
    /// previous service and attaches them to this one.
    /// </summary>
    [ObservableProperty] private IBrowserService? _browserService;
    /// <summary>
    /// Set by OnStatusChanged with the processor's navigation request count in front of the
    /// message.
    /// </summary>
    [ObservableProperty] private string _status;
    /// <summary>
    /// HoldStatus and IsHolding are set together; an empty hold message clears IsHolding, while a
    /// null one leaves both untouched.
    /// </summary>
    [ObservableProperty] private string? _holdStatus;
    [ObservableProperty] private bool _isHolding;

    /// <summary>
    /// Flipped between "Gather" and "Stop" by OnIsRunningChanged, because GatherCommand both starts
    /// and stops a run.
    /// </summary>
    [ObservableProperty] private string? _gatherButtonText;
    /// <summary>
    /// Computed by the constructor binding: true only while idle with the source named
    /// "Ancestry.com".
    /// </summary>
    [ObservableProperty] private bool _canShowAncestryOptions;

    /// <summary>
    /// Filter/campaign information shown next to the title.
    /// </summary>
    [ObservableProperty] private string _filterInfo = string.Empty;

    /// <summary>
    /// Drives ContinueCommand's can-execute; each change also rebuilds ContinueTooltip in
    /// OnCanContinueChanged.
    /// </summary>
    [ObservableProperty] private bool _canContinue;
    [ObservableProperty] private string _continueTooltip = "Continue gathering from where it left off";

    /// <summary>
    /// Selected collection type option for MatchesIcw campaigns.
    /// </summary>
    [ObservableProperty] private IcwSetting _selectedICWOption;

    /// <summary>
    /// List of collection type options for the dropdown.
    /// </summary>
    public List<IcwSetting> ICWOptions { get; }

    /// <summary>
    /// Holds the actions that remove this page's handlers from the current browser service;
    /// disposing it detaches them.
    /// </summary>
    private CompositeDisposable? _browserServiceDisposables;
    /// <summary>
    /// Holds the actions that remove this page's handlers from the processor's StatusChanged,
    /// RequestBrowserAction and ManuallyGatheredData events.
    /// </summary>
    private CompositeDisposable? _processorDisposables;

    public BrowserPageViewModel()
    {
        _status = string.Empty;
        _currentUrl = String.Empty;

        // Bind IsRunning to CanShowAncestryOptions status
        this.WhenAnyValue(model => model.IsRunning, x => x.SelectedSource.Model.Name,
                (isRunning, vendorName) => !isRunning && vendorName == "Ancestry.com")
            .BindTo(this, model => model.CanShowAncestryOptions);

        // Reactively fetch display name whenever the kit identifier changes
        this.WhenAnyObservable(model => model.SelectedSource.Model.SelectedKitChanged)
            .SelectMany(kitId =>
                Observable.FromAsync(async () =>
                {
                    // The kit identifier doubles as the display name whenever the database lookup
                    // throws or returns a blank name.
                    var name = kitId;
                    try
                    {
                        // Any failure in opening the database or in the lookup is swallowed, so a
                        // kit is still produced and RunReports can still enable.
                        var database = await Services.Database.Get();
                        var kit = await database.GetKitByGuid("Ancestry", kitId);
                        if (!string.IsNullOrWhiteSpace(kit?.name))
                            name = kit.name;
                    }
                    catch { /* ignore */ }

                    // Company is fixed to "Ancestry" whatever the selected source is.
                    return new KSKit
                    {
                        Company = "Ancestry",
                        KitIdentifier = kitId,
                        KitName = name
                    };
                }))
            .ObserveOn(RxApp.MainThreadScheduler)
            .BindTo(this, model => model.CurrentKit);

        // Reports can run only after a kit has been resolved and while the selected source is
        // named "Ancestry.com".
        var runReportsCanExecute = this.WhenAnyValue(
            x => x.CurrentKit,
            x => x.SelectedSource.Model.Name,
            (kit, kitName) => kit != null && kitName == "Ancestry.com");

        // The null-forgiving CurrentKit is covered by the can-execute above, which requires a
        // non-null kit.
        RunReports = ReactiveCommand.CreateFromTask(() => Operations.GenerateReports(CurrentKit!), runReportsCanExecute);

        _gatherButtonText = "Gather";

        // A single processor is offered, so SelectedSource always starts as this AncestryProcessor
        // wrapper.
        Sources = new List<BrowserProcessorViewModel>()
        {
            new BrowserProcessorViewModel(new AncestryProcessor())
        };

        // Going back is disabled while a gather runs; with no browser service attached the command
        // does nothing.
        BackCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            if (BrowserService != null)
            {
                await BrowserService.GoBack();
            }
        }, this.WhenAnyValue(x => x.IsRunning).Select(x => !x));

        // Blank input or a missing browser service makes this a no-op; the URL is trimmed before
        // use.
        NavigateToUrlCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            if (BrowserService == null || string.IsNullOrWhiteSpace(CurrentUrl))
                return;

            var url = CurrentUrl.Trim();

            if (!url.StartsWith("https://www.ancestry.com", StringComparison.OrdinalIgnoreCase))
            {
                var confirm = await MessageBoxManager.GetMessageBoxStandard(
                    "URL Warning",
                    "Only https://www.ancestry.com URLs are supported. Navigation to other sites may not work correctly. Continue anyway?",
                    ButtonEnum.YesNo,
                    MsBox.Avalonia.Enums.Icon.Warning).ShowAsync();

                if (confirm != MsBox.Avalonia.Enums.ButtonResult.Yes)
                    return;
            }

            await BrowserService.GotoUrl(url);
        });

        // One command toggles: when idle it starts a fresh run, and when running it stops the
        // processor.
        GatherCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            if (!IsRunning)
            {
                if (SelectedSource != null && BrowserService != null)
                {
                    var selectedProcessor = SelectedSource.Model;
                    // The processor takes its starting point from the browser URL first; then any
                    // saved resume position is dropped, so this run begins anew.
                    selectedProcessor.SyncFromBrowserUrl(CurrentUrl);
                    selectedProcessor.ClearResumeState();
                    selectedProcessor.ICWSetting = SelectedICWOption;

                    // The persisted resume fields are reset as well, so the next app start will
                    // not offer to continue the discarded run.
                    AppSettings.Instance.ALastGatherFilter = null;
                    AppSettings.Instance.ALastGatherPage = 0;
                    AppSettings.Instance.ALastGatherTotalPages = 0;
                    AppSettings.Instance.ALastGatherKitGuid = null;
                    AppSettings.Instance.SaveSettings();

                    await selectedProcessor.Start();
                    // IsRunning mirrors the processor once Start returns rather than being forced
                    // to true.
                    IsRunning = selectedProcessor.IsRunning;
                    CanContinue = false;

                    // Only reached when a source and browser service exist and a run was actually
                    // started.
                    MainViewModel.Instance.MarkFirstGatherStarted();
                }
            }
            else
            {
                // IsRunning is cleared on this path even when no source or service is present to
                // stop.
                Status = "Stopping";
                if (SelectedSource != null && BrowserService != null)
                {
                    SelectedSource.Model.Stop();
                }

                IsRunning = false;
            }
        });

        // Unlike GatherCommand, resume state is not cleared here, so Start picks up from the saved
        // page; the command is enabled only while CanContinue is true.
        ContinueCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            if (SelectedSource != null && BrowserService != null)
            {
                var selectedProcessor = SelectedSource.Model;

                // Ensure the selected ICW setting is applied to the processor
                selectedProcessor.ICWSetting = SelectedICWOption;
                await selectedProcessor.Start();
                IsRunning = selectedProcessor.IsRunning;
                // CanContinue is refreshed from the processor after Start returns.
                CanContinue = selectedProcessor.CanContinue;
            }
        }, this.WhenAnyValue(x => x.CanContinue));

        // This assignment runs OnSelectedSourceChanged, which subscribes to the processor and
        // posts Initialise. The posted work checks BrowserService only when it runs, so it does
        // nothing if no service has been assigned by then.
        SelectedSource = Sources.FirstOrDefault();

        // These one-way bindings write each page option onto the selected processor whenever the
        // option changes.
        this.WhenAnyValue(model => model.Tree).BindTo(this, model => model.SelectedSource.Model.Tree);
        this.WhenAnyValue(model => model.GatherMyTree).BindTo(this, model => model.SelectedSource.Model.GatherMyTree);
        this.WhenAnyValue(model => model.Ethnicity).BindTo(this, model => model.SelectedSource.Model.Ethnicity);
        this.WhenAnyValue(model => model.GatherDelayInSeconds).BindTo(this, model => model.SelectedSource.Model.GatherDelayInSeconds);
        this.WhenAnyValue(model => model.ForceRefresh).BindTo(this, model => model.SelectedSource.Model.ForceRefresh);
        this.WhenAnyValue(model => model.RefreshDaysThreshold).BindTo(this, model => model.SelectedSource.Model.RefreshDaysThreshold);

        // populate ICW option list and default selection from persisted settings
        ICWOptions = System.Enum.GetValues<IcwSetting>().ToList();
        // The current ICW, delay, tree, ethnicity and threshold values are assigned before the
        // persistence subscriptions below. WhenAnyValue emits the current value on subscribe, so
        // each of those subscriptions saves settings once during construction.
        SelectedICWOption = AppSettings.Instance.SelectedICWOption;

        // load persisted gather options; Force Refresh always starts off
        GatherDelayInSeconds = AppSettings.Instance.GatherDelayInSeconds;
        Tree = AppSettings.Instance.GatherTree;
        Ethnicity = AppSettings.Instance.GatherEthnicity;
        // ForceRefresh is reset both here and in settings while _isInitializing is still true, so
        // OnForceRefreshChanged shows no prompt at startup.
        ForceRefresh = false;
        AppSettings.Instance.AForceRefresh = false;
        RefreshDaysThreshold = AppSettings.Instance.ARefreshDaysThreshold;

        // Persist Ethnicity immediately when it changes
        this.WhenAnyValue(model => model.Ethnicity)
            .Do(value =>
            {
                AppSettings.Instance.GatherEthnicity = value;
                AppSettings.Instance.SaveSettings();
            })
            .Subscribe();

        // Persist Gather Tree immediately when it changes
        this.WhenAnyValue(model => model.Tree)
            .Do(value =>
            {
                AppSettings.Instance.GatherTree = value;
                AppSettings.Instance.SaveSettings();
            })
            .Subscribe();

        // persist collection type selection immediately when user changes combo
        this.WhenAnyValue(model => model.SelectedICWOption)
            .Do(value =>
            {
                AppSettings.Instance.SelectedICWOption = value;
                AppSettings.Instance.SaveSettings();
            })
            .Subscribe();

        // Persist gather delay immediately when it changes
        this.WhenAnyValue(model => model.GatherDelayInSeconds)
            .Do(value =>
            {
                AppSettings.Instance.GatherDelayInSeconds = value;
                AppSettings.Instance.SaveSettings();
            })
            .Subscribe();

        // Persist ForceRefresh immediately when it changes
        this.WhenAnyValue(model => model.ForceRefresh)
            .Do(value =>
            {
                AppSettings.Instance.AForceRefresh = value;
                AppSettings.Instance.SaveSettings();
            })
            .Subscribe();

        // Persist RefreshDaysThreshold immediately when it changes
        this.WhenAnyValue(model => model.RefreshDaysThreshold)
            .Do(value =>
            {
                AppSettings.Instance.ARefreshDaysThreshold = value;
                AppSettings.Instance.SaveSettings();
            })
            .Subscribe();

        // Subscribe to resume state saved events
        var selectedProcessor = SelectedSource?.Model;
        // Resume-state tracking is wired only when the selected processor is an AncestryProcessor
        // instance.
        if (selectedProcessor is AncestryProcessor ancestryProc)
        {
            ancestryProc.ResumeStateSaved += (_, _) =>
            {
                // The settings write and the property updates are posted to the UI thread rather
                // than run inline on the thread that raises the event.
                Dispatcher.UIThread.Post(() =>
                {
                    AppSettings.Instance.ALastGatherFilter = ancestryProc.CurrentFilter;
                    AppSettings.Instance.ALastGatherPage = ancestryProc.CurrentPage;
                    AppSettings.Instance.ALastGatherTotalPages = ancestryProc.TotalPages;
                    AppSettings.Instance.ALastGatherKitGuid = ancestryProc.SelectedKitGuid?.ToString();
                    AppSettings.Instance.SaveSettings();
                    CanContinue = ancestryProc.CanContinue;
                    // FilterInfo is replaced only when the processor reports it can continue;
                    // otherwise the previous text stays.
                    if (ancestryProc.CanContinue)
                    {
                        FilterInfo = $"Paused at page {ancestryProc.CurrentPage} of {ancestryProc.TotalPages}";
                    }
                });
            };

            // restore last gather state on app startup
            var savedFilter = AppSettings.Instance.ALastGatherFilter;
            var savedPage = AppSettings.Instance.ALastGatherPage;
            var savedTotalPages = AppSettings.Instance.ALastGatherTotalPages;
            // A restore needs a positive page, a positive total and a filter. GatherCommand resets
            // page and total to 0, so after a fresh gather nothing is restored until a resume
            // state is saved again.
            if (savedPage > 0 && savedTotalPages > 0 && !string.IsNullOrEmpty(savedFilter))
            {
                // The saved kit GUID string is passed back as stored and may be null.
                ancestryProc.RestoreResumeState(savedFilter, savedPage, savedTotalPages, AppSettings.Instance.ALastGatherKitGuid);
                CanContinue = ancestryProc.CanContinue;
                if (CanContinue)
                {
                    FilterInfo = $"Last session paused at page {savedPage} of {savedTotalPages}";
                }
            }
        }

        // Startup assignments are complete, so from here ForceRefresh prompts and option changes
        // clear resume state.
        _isInitializing = false;

        // Skip(1) drops the combined value emitted on subscribe. Any later change to these five
        // options discards a saved resume position; GatherDelayInSeconds is not watched, so
        // changing the delay keeps it.
        this.WhenAnyValue(
                x => x.Tree, x => x.Ethnicity, x => x.SelectedICWOption, x => x.ForceRefresh, x => x.RefreshDaysThreshold)
            .Skip(1)
            .Subscribe(_ =>
            {
                if (!_isInitializing && CanContinue)
                {
                    SelectedSource?.Model.ClearResumeState();
                    CanContinue = false;
                }
            });
    }

    /// <summary>
    /// Shows the processor's message as an information notification, using an empty string for a
    /// null message.
    /// </summary>
    private void OnManuallyGatheredData(object? sender, OperationStatusEventArgs e)
    {
        NotificationHelpers.Show("Information!",
            e.Message ?? string.Empty, null);
    }
    
    
    private void OnRequestBrowserAction(object? sender, RequestBrowserActionEventArgs e)
    {
        // Browser actions are posted to the UI thread; the async lambda is not awaited, so the
        // processor's event call returns before the action finishes.
        Dispatcher.UIThread.Post(async () =>
        {
            if (e.Action == BrowserAction.NavigateToUrl)
            {
                if (BrowserService != null)
                {
                    await BrowserService.GotoUrl(e.Url);
                }
            }
            else if (e.Action == BrowserAction.LoadUrlInBackground)
            {
                if (BrowserService != null)
                {
                    await BrowserService.LoadUrlInBackground(e.Url);
                }
            }
            else if (e.Action == BrowserAction.PromptDnaTestSelection)
            {
                // For a test-selection request the browser navigates only when a URL is supplied,
                // but the instruction dialog is shown in either case.
                if (BrowserService != null && !string.IsNullOrEmpty(e.Url))
                {
                    await BrowserService.GotoUrl(e.Url);
                }

                await MessageBoxManager.GetMessageBoxStandard(
                    "Select Your DNA Test",
                    "AlnoTro needs to know which DNA test to gather.\n\n" +
                    "Please open your DNA matches page in the browser below — if you have more than one test, choose the one you want to gather — then click \"Gather Data\" again.",
                    ButtonEnum.Ok,
                    MsBox.Avalonia.Enums.Icon.Info).ShowAsync();
            }
            else if (BrowserService != null)
            {
                // Every other action is passed to the browser service to handle.
                BrowserService?.HandleBrowserAction(e.Action);
            }
        });
    }

    private void OnStatusChanged(object? sender, OperationStatusEventArgs e)
    {
        if (e.Message != null)
        {
            // For example, a navigation count of 12 and the message "Ready!" give "(12) - Ready!";
            // a null count gives "() - Ready!".
            Status = $"({SelectedSource?.Model.NavigationRequestCount}) - " + e.Message;
                    
            // A substring match is used, so any message containing one of these words ends the run
            // and refreshes CanContinue from the processor.
            if (e.Message.Contains("Ready!") || e.Message.Contains("Finished") || e.Message.Contains("Logged out") || e.Message.Contains("Canceled") || e.Message.Contains("Login failed"))
            {
                IsRunning = false;
                CanContinue = SelectedSource?.Model.CanContinue ?? false;
            }
        }

        if (e.HoldMessage != null)
        {
            HoldStatus = e.HoldMessage;
            IsHolding = !string.IsNullOrEmpty(e.HoldMessage);
        }

        // A null FilterInfo leaves the current text in place; an empty string clears it.
        if (e.FilterInfo != null)
        {
            FilterInfo = e.FilterInfo;
        }
    }
    /// <summary>
    /// Every navigation event updates CurrentUrl, and Started and Completed are forwarded to the
    /// processor; other states only update the URL.
    /// </summary>
    private void BrowserServiceOnNavigated(object? sender, RequestEventArgs e)
    {
        CurrentUrl = e.Url;

        if (SelectedSource is not null)
        {
            if (e.State == NavigationState.Started)
            {
                // The same fixed code 100 is passed for both the started and the completed event.
                SelectedSource.Model.OnNavigationStarted(new BrowserRequestEventArgs(e.Url, 100));
            }
            else if (e.State == NavigationState.Completed)
            {
                SelectedSource.Model.OnNavigationCompleted(new BrowserRequestEventArgs(e.Url, 100));
            }
        }
    }
    /// <summary>
    /// As an async void handler it returns to the browser service at the first await, so the
    /// service does not wait for the processor to finish.
    /// </summary>
    private async void BrowserServiceOnResponseBytesReceived(object? sender, ResponseBytesReceivedEventArgs e)
    {
        if (SelectedSource is not null)
        {
            var responseEventArgs = new BrowserResponseEventArgs(e.Url, e.MimeType, e.Data);
            await SelectedSource.Model.OnResponseBytesReceived(responseEventArgs);
        }
    }

    /// <summary>
    /// The response code and headers are copied into the processor's own event args before
    /// forwarding.
    /// </summary>
    private async void BrowserServiceOnRequestCompleted(object? sender, RequestEventArgs e)
    {
        if (SelectedSource is not null)
        {
            var requestEventArgs = new BrowserRequestEventArgs(e.Url, e.ResponseCode)
            {
                Headers = e.Headers
            };
            await SelectedSource.Model.OnRequestCompleted(requestEventArgs);
        }
    }

    public List<BrowserProcessorViewModel> Sources { get; }
    public ICommand BackCommand { get; }
    public ICommand GatherCommand { get; }
    public ICommand ContinueCommand { get; }
    public ICommand NavigateToUrlCommand { get; }

    /// <summary>
    /// Leaving the page disposes nothing, so browser and processor handlers stay attached while the
    /// page is off screen.
    /// </summary>
    public override Task OnNavigatedFrom()
    {
        return base.OnNavigatedFrom();
    }

    /// <summary>
    /// Both subscription sets are rebuilt on each visit. Disposing the old set first keeps repeated
    /// visits from attaching the handlers twice.
    /// </summary>
    public override Task OnNavigatedTo()
    {
        if (BrowserService is { } browserService)
        {
            _browserServiceDisposables?.Dispose();
            _browserServiceDisposables = new CompositeDisposable();
            browserService.RequestCompleted += BrowserServiceOnRequestCompleted;
            browserService.ResponseBytesReceived += BrowserServiceOnResponseBytesReceived;
            browserService.Navigated += BrowserServiceOnNavigated;
            _browserServiceDisposables.Add(Disposable.Create(() => browserService.RequestCompleted -= BrowserServiceOnRequestCompleted));
            _browserServiceDisposables.Add(Disposable.Create(() => browserService.ResponseBytesReceived -= BrowserServiceOnResponseBytesReceived));
            _browserServiceDisposables.Add(Disposable.Create(() => browserService.Navigated -= BrowserServiceOnNavigated));
        }

        if (SelectedSource != null)
        {
            _processorDisposables?.Dispose();
            _processorDisposables = new CompositeDisposable();
            SelectedSource.Model.StatusChanged += OnStatusChanged;
            SelectedSource.Model.RequestBrowserAction += OnRequestBrowserAction;
            SelectedSource.Model.ManuallyGatheredData += OnManuallyGatheredData;
            // These lambdas read SelectedSource when they are disposed. By contrast, those in
            // OnSelectedSourceChanged capture the processor instance they subscribed to.
            Disposable.Create(() => SelectedSource.Model.StatusChanged -= OnStatusChanged)
                .DisposeWith(_processorDisposables);
            Disposable.Create(() => SelectedSource.Model.RequestBrowserAction -= OnRequestBrowserAction)
                .DisposeWith(_processorDisposables);
            Disposable.Create(() => SelectedSource.Model.ManuallyGatheredData -= OnManuallyGatheredData)
                .DisposeWith(_processorDisposables);
        }

        // Update IsRunning based on current processor state to ensure ContinueCommand is enabled properly
        if (SelectedSource is not null)
        {
            // Re-syncing IsRunning keeps the button text and the Back and Continue commands in
            // line with a run that went on while the page was away.
            IsRunning = SelectedSource.Model.IsRunning;
        }

        // The page outlives a change of database in Settings: an opened processor is pointed at
        // the database now in use (nothing happens when it is already that one).
        if (SelectedSource?.Model is AncestryProcessor ancestry && ancestry.DatabasePath != null)
        {
            // The switch only happens when the processor already has a database path. The task is
            // not awaited, so navigation completes before the switch does.
            _ = ancestry.UseDatabaseAsync(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName);
        }


        return base.OnNavigatedTo();
    }

    partial void OnSelectedSourceChanged(BrowserProcessorViewModel? oldValue, BrowserProcessorViewModel? newValue)
    {
        var selectedProcessor = newValue;

        // Old processor subscriptions are dropped even when the new value is null, leaving no
        // processor handlers attached.
        _processorDisposables?.Dispose();

        if (selectedProcessor != null)
        {
            _processorDisposables = new CompositeDisposable();
            selectedProcessor.Model.StatusChanged += OnStatusChanged;
            selectedProcessor.Model.RequestBrowserAction += OnRequestBrowserAction;
            selectedProcessor.Model.ManuallyGatheredData += OnManuallyGatheredData;
            Disposable.Create(() => selectedProcessor.Model.StatusChanged -= OnStatusChanged)
                .DisposeWith(_processorDisposables);
            Disposable.Create(() => selectedProcessor.Model.RequestBrowserAction -= OnRequestBrowserAction)
                .DisposeWith(_processorDisposables);
            Disposable.Create(() => selectedProcessor.Model.ManuallyGatheredData -= OnManuallyGatheredData)
                .DisposeWith(_processorDisposables);

            var processorModel = selectedProcessor.Model;
            // Initialise is posted to the UI thread and runs only if a browser service exists by
            // the time the post executes, using the database folder and name from settings.
            Dispatcher.UIThread.Post(async () =>
            {
                if (BrowserService != null)
                {
                    await processorModel.Initialise(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName);
                }
            });
        }
    }

    partial void OnIsRunningChanged(bool value)
    {
        GatherButtonText = value ? "Stop" : "Gather";
    }

    /// <summary>
    /// Disposing the old subscriptions runs lambdas that hold the service they were attached to,
    /// so the handlers are removed from the old service before the new one is wired.
    /// </summary>
    partial void OnBrowserServiceChanged(IBrowserService? value)
    {
        // A null service just clears the subscriptions, leaving no browser handlers attached.
        _browserServiceDisposables?.Dispose();
        _browserServiceDisposables = new CompositeDisposable();

        if (value != null)
        {
            value.RequestCompleted += BrowserServiceOnRequestCompleted;
            value.ResponseBytesReceived += BrowserServiceOnResponseBytesReceived;
            value.Navigated += BrowserServiceOnNavigated;
            _browserServiceDisposables.Add(Disposable.Create(() => value.RequestCompleted -= BrowserServiceOnRequestCompleted));
            _browserServiceDisposables.Add(Disposable.Create(() => value.ResponseBytesReceived -= BrowserServiceOnResponseBytesReceived));
            _browserServiceDisposables.Add(Disposable.Create(() => value.Navigated -= BrowserServiceOnNavigated));
        }
    }

    /// <summary>
    /// Builds the Continue tooltip from the processor's saved page and filter; when CanContinue is
    /// false the tooltip reverts to the default text.
    /// </summary>
    partial void OnCanContinueChanged(bool value)
    {
        if (!value)
        {
            ContinueTooltip = "Continue gathering from where it left off";
            return;
        }

        if (SelectedSource?.Model is AncestryProcessor ancestry)
        {
            var parts = new List<string>();
            parts.Add($"Page {ancestry.CurrentPage} of {ancestry.TotalPages}");

            var filter = ancestry.CurrentFilter;
            if (!string.IsNullOrEmpty(filter))
            {
                // The filter is parsed as a URL query string. currentPage and itemsPerPage are
                // left out because they describe paging, not the match filter.
                var queryParams = System.Web.HttpUtility.ParseQueryString(filter);
                var filterParts = new List<string>();
                foreach (string key in queryParams)
                {
                    if (!string.Equals(key, "currentPage", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(key, "itemsPerPage", StringComparison.OrdinalIgnoreCase))
                    {
                        filterParts.Add($"{key}={queryParams[key]}");
                    }
                }
                if (filterParts.Count > 0)
                {
                    parts.Add(string.Join(", ", filterParts));
                }
                else
                {
                    // A filter holding only paging keys is shown as "All Matches". An empty filter
                    // adds nothing, leaving "Resume: Page 3 of 40", for instance.
                    parts.Add("All Matches");
                }
            }

            // For example, page 3 of 40 with filter "a=1&currentPage=3" gives "Resume: Page 3 of
            // 40 | a=1".
            ContinueTooltip = $"Resume: {string.Join(" | ", parts)}";
        }
        else
        {
            // Sources that are not AncestryProcessor have no page data, so the default text is
            // used.
            ContinueTooltip = "Continue gathering from where it left off";
        }
    }

    /// <summary>
    /// Reactive command to execute <see cref="Operations.GenerateReports"/> request.
    /// </summary>
    public ReactiveUI.ReactiveCommand<Unit, Task<bool>> RunReports { get; }

    /// <summary>
    /// Guards OnForceRefreshChanged and the option-change subscription in the constructor. It is
    /// also raised briefly in OnForceRefreshChanged when reverting a declined Force Refresh.
    /// </summary>
    private bool _isInitializing = true;

    [ObservableProperty] private bool _tree = true;
    [ObservableProperty] private bool _gatherMyTree = true;
    /// <summary>
    /// These defaults are replaced by the values from settings in the constructor.
    /// </summary>
    [ObservableProperty] private int _gatherDelayInSeconds = 10;

    [ObservableProperty] private bool _ethnicity;
    [ObservableProperty] private bool _forceRefresh;

    /// <summary>
    /// Only switching Force Refresh on asks for confirmation; switching it off is silent.
    /// </summary>
    partial void OnForceRefreshChanged(bool value)
    {
        if (_isInitializing)
            return;

        if (value)
        {
            // The dialog task is not awaited, so ForceRefresh stays true, and is persisted as
            // true, until the user answers.
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var confirm = await MessageBoxManager.GetMessageBoxStandard(
                    "Force Refresh Warning",
                    "Enabling Force Refresh will re-gather ALL matches, which may take a significant amount of time. Are you sure you want to continue?",
                    ButtonEnum.YesNo,
                    MsBox.Avalonia.Enums.Icon.Warning).ShowAsync();

                if (confirm != MsBox.Avalonia.Enums.ButtonResult.Yes)
                {
                    // Raising _isInitializing around the revert stops this handler from prompting
                    // again. It also stops the option subscription from clearing resume state. The
                    // false value is still saved by the persistence subscription.
                    _isInitializing = true;
                    ForceRefresh = false;
                    _isInitializing = false;
                }
            });
        }
    }
    /// <summary>
    /// Replaced by ARefreshDaysThreshold from settings in the constructor.
    /// </summary>
    [ObservableProperty] private int _refreshDaysThreshold = 365;

    /// <summary>
    /// Filled by the constructor's kit lookup each time the processor reports a new selected kit.
    /// </summary>
    [ObservableProperty] private KSKit? _currentKit;

    partial void OnCurrentKitChanged(KSKit? oldValue, KSKit? newValue)
    {
        // Resume state is cleared only when switching between two known kits. The first assignment
        // from null keeps a restored position.
        if (oldValue != null && newValue != null && oldValue.KitIdentifier != newValue.KitIdentifier && CanContinue)
        {
            SelectedSource?.Model.ClearResumeState();
            CanContinue = false;
        }
    }
}
