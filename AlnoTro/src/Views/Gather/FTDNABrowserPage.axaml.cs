/*
 * Hosts an embedded FTDNA browser and harvests match data from the site's own AJAX traffic while
 * the user browses. Response bytes for a short allow-list of data endpoints are buffered per URL
 * in shared static dictionaries. When a request completes, its text is handed to the browser
 * gatherer, whose running counts drive the status line. Navigation events detect sign-in and pick
 * the kit from the URL's ekit parameter, or the user picks it from the profile combo. The gather
 * button then runs the gatherer's own crawl with the toggled sub-tasks, under a cancellation token
 * and a two-second progress timer.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using CSharpFunctionalExtensions;
using DatabaseCore;
using AlnoTro.Behaviors;
using AlnoTro.Services;
using AlnoTro.Utilities;
using DNAParse;
using DNAParse.Gather;
using DotNetBrowser;
using DotNetBrowser.Engine;
using DotNetBrowser.Navigation.Events;
using DotNetBrowser.Net;
using DotNetBrowser.Net.Events;
using DotNetBrowser.Profile;
using DotNetBrowser.Browser;
using DotNetBrowser.AvaloniaUi;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System.Web;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using AlnoTro.Logging;
using Database = AlnoTro.Services.Database;
using static AlnoTro.Logging.AppInsightsLogger;

namespace AlnoTro.Views.Gather;

public partial class FTDNABrowserPage : UserControl
{
	/// <summary>
	/// Replaced in the constructor and again on each sign-in click, so handlers must read the field
	/// at call time rather than hold an earlier instance.
	/// </summary>
	private GatherFTDNABrowser? _parser = new GatherFTDNABrowser();
	/// <summary>
	/// Holds the cancel action for the running gather; null when no gather is running, so
	/// Cancel_Click does nothing then.
	/// </summary>
	private Action? _cancelWork;
	/// <summary>
	/// Static, so the buffers and decoders are shared by every page instance; a buffer is keyed by
	/// request URL and lives from its first captured chunk until RequestCompleted removes it.
	/// </summary>
	private static readonly Dictionary<string, StringBuilder> AjaxRequests = new();
	/// <summary>
	/// One Decoder per URL, kept between chunks so its state can carry over from one chunk of a
	/// response to the next; removed together with the buffer.
	/// </summary>
	private static readonly Dictionary<string, Decoder> AjaxDecoders = new();
	/// <summary>
	/// Guards both dictionaries, because network callbacks can arrive on threads other than the UI
	/// thread.
	/// </summary>
	private static readonly object _ajaxLock = new();
	private static readonly string BROWSER_ID = "ftdna-browser";
	private IBrowser? _browser;
	private bool _browserViewInitialized;
	private INetwork? _network;
	private bool _isLoggedIn;
	private bool _isGapMode;
	private List<ProfileItem> _profileList = new();

	/// <summary>
	/// Disables gather, report and cancel until a login is detected. The browser comes from
	/// BrowserManager under a fixed id, so the same browser instance can be handed back for that
	/// id.
	/// </summary>
	public FTDNABrowserPage()
	{
		InitializeComponent();
		DataContext = this;
		buttonGatherMatches.IsEnabled = false;
		buttonRunReport.IsEnabled = false;
		buttonCancel.IsEnabled = false;

		// Load switch states
		ToggleSwitchAutoReport.IsChecked = AppSettings.Instance.FAutoReport;
		ToggleSwitchChromosome.IsChecked = AppSettings.Instance.FGatherChromosome;
		ToggleSwitchICW.IsChecked = AppSettings.Instance.FGatherICW;
		ToggleSwitchTree.IsChecked = AppSettings.Instance.FGatherTree;

		// Display current folder info
		RefreshFolderStatus();

		// Get or create the browser
		try
		{
			// Only the navigation-based login detection and response capture hang on the profile
			// below; OnLoaded attaches the view whenever the browser itself exists.
			_browser = BrowserManager.Instance.GetOrCreateBrowser(BROWSER_ID);
			if (_browser is not null)
			{
				// Network capture is wired only when the "AlnoTro" profile exists. Without that
				// profile, no responses are captured, but navigation still works.
				var profile = _browser.Engine.Profiles.FirstOrDefault(x => x.Name == "AlnoTro");

				if (profile is not null)
				{
					_network = profile.Network;
					// Subscribe to navigation events to track login and URL changes
					_browser.Navigation.NavigationFinished += WebPage_webviewNavigated;
					_network.ResponseBytesReceived += WebPage_ResponseReceived;
					_network.RequestCompleted += WebPage_RequestCompleted;
				}
			}

			// Create the FTDNA browser parser with the current settings
			_parser = new GatherFTDNABrowser(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token);
		}
		catch (Exception ex)
		{
			// A failure here leaves _parser as the default-constructed instance from the field
			// initializer, and the handlers may be unsubscribed.
			AppInsightsLogger.LogError(ex, ServiceArea.Browser,
				"Error initializing browser profile in constructor", "FTDNABrowserPage.Constructor");
		}


	}

	/// <summary>
	/// Attaches the browser view once per page. The flag is set only after InitializeFrom succeeds,
	/// so a failed attempt is retried on the next load and the URL handler is never subscribed
	/// twice.
	/// </summary>
	protected override void OnLoaded(RoutedEventArgs e)
	{
		base.OnLoaded(e);
		
		// Refresh folder status when view loads (in case user changed folder in main window)
		RefreshFolderStatus();
		
		// Initialize the browser view control once it's loaded
		if (!_browserViewInitialized && _browser != null)
		{
			try
			{
				FTDNABrowserView.InitializeFrom(_browser);
				_browser.Navigation.NavigationFinished += OnNavigationFinishedUrlDisplay;
				_browserViewInitialized = true;
			}
			catch (Exception ex)
			{
				AppInsightsLogger.LogError(ex, ServiceArea.Browser,
					"Error initializing embedded browser", "FTDNABrowserPage.OnLoaded");
			}
		}
	}

	/// <summary>
	/// Navigation events can arrive off the UI thread, so the text box is written through a posted
	/// action.
	/// </summary>
	private void OnNavigationFinishedUrlDisplay(object? sender, NavigationFinishedEventArgs args)
	{
		// Update URL text in the UI thread
		Dispatcher.UIThread.Post(() =>
		{
			BrowserUrlText.Text = args.Url;
		});
	}

	private void RefreshFolderStatus()
	{
		lblFolder.Text = $"You are currently storing your data in '{AppSettings.Instance.DBFolder}' in database file '{AppSettings.Instance.DBName}'.";
	}

	/// <summary>
	/// A fresh parser is built and initialised before navigating, so everything captured after
	/// sign-in goes to a parser that uses the current folder, database and token. Any kit chosen
	/// earlier is dropped with the old parser.
	/// </summary>
	private async void WebLogin_Click(object? sender, RoutedEventArgs e)
	{
		_isLoggedIn = false;
		_isGapMode = false;

		// Recreate parser with current settings (user may have changed folder in main window)
		_parser = new GatherFTDNABrowser(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token);
		await _parser.Init();

		BrowserArea.IsExpanded = true;
		gridStatus.IsVisible = true;
		labelStatus.Text = "Navigating to FTDNA sign-in...";
		labelStatus.Foreground = CommonFields.GreenTextColor;

		if (_browser is not null)
		{
			await _browser.Navigation.LoadUrl("https://www.familytreedna.com/sign-in");
		}
	}

	/// <summary>
	/// Same as WebLogin_Click but targets the GAP site and presets GAP mode; the navigation handler
	/// confirms the mode once a non-login GAP page loads.
	/// </summary>
	private async void GAPLogin_Click(object? sender, RoutedEventArgs e)
	{
		_isLoggedIn = false;
		_isGapMode = true;

		// Recreate parser with current settings (user may have changed folder in main window)
		_parser = new GatherFTDNABrowser(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token);
		await _parser.Init();

		BrowserArea.IsExpanded = true;
		gridStatus.IsVisible = true;
		labelStatus.Text = "Navigating to FTDNA GAP...";
		labelStatus.Foreground = CommonFields.GreenTextColor;

		if (_browser is not null)
		{
			await _browser.Navigation.LoadUrl("https://gap.familytreedna.com/");
		}
	}

	/// <summary>
	/// Only clears the login flag; GAP mode and the selected kit stay until the next sign-in click.
	/// </summary>
	private async void WebLogout_Click(object? sender, RoutedEventArgs e)
	{
		_isLoggedIn = false;
		BrowserArea.IsExpanded = true;
		
		if (_browser is not null)
		{
			await _browser.Navigation.LoadUrl("https://www.familytreedna.com/sign-out");
		}
	}

	private void WebPage_ResponseReceived(object? sender, DotNetBrowser.Net.Events.ResponseBytesReceivedEventArgs e)
	{
		try
		{
			var requestUrl = e.UrlRequest.Url;
			if (string.IsNullOrEmpty(requestUrl))
				return;

			// Only process familytreedna.com domain with specific paths
			if (!requestUrl.Contains("familytreedna.com"))
				return;

			if (IsFilteredUrl(requestUrl))
				return;

			// Filter out static assets and common tracking/bundle paths
			if (requestUrl.Contains("/bundles/") || requestUrl.Contains("paypal.com"))
				return;

			// Filter for AJAX requests containing data
			if (!(requestUrl.Contains("/familyfinder/matches/search") ||
				  requestUrl.Contains("/header/get-gap-projects") ||
				  requestUrl.Contains("/chromosome-browser/get-matches-chromosome-segments") ||
				  requestUrl.Contains("/chromosome-browser/search") ||
				  requestUrl.Contains("/chromosome-browser/compare-dna-init") ||
				  requestUrl.Contains("shared-matches") ||
				  requestUrl.Contains("/api/tree/") ||
				  requestUrl.Contains("/api/family-finder/")))
				return;

			Console.WriteLine($"[FTDNA-CAPTURE] {requestUrl}");

			var data = e.Data;
			if (data is null)
				return;

			lock (_ajaxLock)
			{
				// Decoding and appending happen under the same lock, so chunks of one URL join the
				// buffer in arrival order.
				var chunk = Utf8Chunks.Decode(AjaxDecoders, requestUrl, data);
				if (AjaxRequests.TryGetValue(requestUrl, out var existing))
					existing.Append(chunk);
				else
					AjaxRequests[requestUrl] = new StringBuilder(chunk);
			}
		}
		catch { }
	}

	/// <summary>
	/// The decoder and buffer are removed under the lock, and parsing runs after the lock is
	/// released, so a slow parse does not block capture of other responses. URLs that were never
	/// buffered, such as filtered ones, return at Remove.
	/// </summary>
	private async void WebPage_RequestCompleted(object? s, RequestCompletedEventArgs e)
	{
		string url = e.UrlRequest.Url;

		StringBuilder? buffer;
		lock (_ajaxLock)
		{
			AjaxDecoders.Remove(url);
			if (!AjaxRequests.Remove(url, out buffer))
				return;
		}

		string body = buffer.ToString();
		if (string.IsNullOrEmpty(body))
			return;

		try
		{
			Console.WriteLine($"[FTDNA-PROCESS] Processing {url} ({body.Length} chars)");
			// Process runs on the callback's thread; only the status refresh is posted to the UI
			// thread.
			await _parser.Process(url, body);
			Console.WriteLine($"[FTDNA-PROCESS] Done. Matches={_parser.MatchCount} ICW={_parser.ICWCount} Chromo={_parser.ChromoCount}");

			Dispatcher.UIThread.Post(() => UpdateCaptureStatus());
		}
		catch (Exception ex)
		{
			AppInsightsLogger.LogError(ex, ServiceArea.Browser,
				$"Error processing AJAX response for {url} (body length: {body.Length})",
				"FTDNABrowserPage.WebPage_RequestCompleted");
		}
	}

	/// <summary>
	/// Lists only the non-zero counts and leaves the label as it is when all three are zero. For
	/// example, MatchCount 12, ICWCount 0 and ChromoCount 3 give "Captured: 12 matches, 3 chromo".
	/// </summary>
	private void UpdateCaptureStatus()
	{
		var parts = new List<string>();
		if (_parser.MatchCount > 0) parts.Add($"{_parser.MatchCount} matches");
		if (_parser.ICWCount > 0) parts.Add($"{_parser.ICWCount} ICW");
		if (_parser.ChromoCount > 0) parts.Add($"{_parser.ChromoCount} chromo");

		if (parts.Count > 0)
		{
			gridStatus.IsVisible = true;
			labelStatus.Text = "Captured: " + string.Join(", ", parts);
			labelStatus.Foreground = CommonFields.GreenTextColor;
		}
	}

	/// <summary>
	/// Nothing is awaited here; all the work is posted to the UI thread, because it touches
	/// controls and the login flags.
	/// </summary>
	private async void WebPage_webviewNavigated(object? sender, NavigationFinishedEventArgs e)
	{
		string url = e.Url;
		
		Dispatcher.UIThread.Post(() =>
		{
			try
			{
				if (string.IsNullOrEmpty(url))
					return;

				// Detect login to regular FTDNA (when URL changes from /sign-in to /my/)
				if (!_isLoggedIn && url.StartsWith("https://www.familytreedna.com/my/", StringComparison.OrdinalIgnoreCase))
				{
					_isLoggedIn = true;
					_isGapMode = false;
					gridStatus.IsVisible = true;
					labelStatus.Text = "Logged in to FTDNA. Navigate to match pages or select a kit.";
					labelStatus.Foreground = CommonFields.GreenTextColor;
					buttonGatherMatches.IsEnabled = true;
					buttonRunReport.IsEnabled = true;
					AppInsightsLogger.LogInfo(ServiceArea.Browser, "Login detected (regular)", "FTDNABrowserPage.WebPage_webviewNavigated");
				}

				// Detect login to GAP
				if (!_isLoggedIn && url.StartsWith("https://gap.familytreedna.com/", StringComparison.OrdinalIgnoreCase))
				{
					// GAP root or any non-login GAP page means logged in
					// FTDNA redirects to login first, then after auth redirects to GAP
					if (!url.Contains("login", StringComparison.OrdinalIgnoreCase) &&
						!url.Contains("sign-in", StringComparison.OrdinalIgnoreCase))
					{
						_isLoggedIn = true;
						_isGapMode = true;
						gridStatus.IsVisible = true;
						labelStatus.Text = "Logged in to FTDNA GAP. Navigate to a project and select a kit.";
						labelStatus.Foreground = CommonFields.GreenTextColor;
						buttonGatherMatches.IsEnabled = true;
						buttonRunReport.IsEnabled = true;
						AppInsightsLogger.LogInfo(ServiceArea.Browser, "Login detected (GAP mode)", "FTDNABrowserPage.WebPage_webviewNavigated");
					}
				}

				// Detect kit from URL - GAP mode, parse ekit query parameter
				DetectKitFromUrl(url);
			}
			catch (Exception ex)
			{
				AppInsightsLogger.LogError(ex, ServiceArea.Browser,
					"Error in navigation handler", "FTDNABrowserPage.WebPage_webviewNavigated");
			}
		});
	}

	private void DetectKitFromUrl(string url)
	{
		try
		{
			// GAP URLs include eKit as query param: ?ekit=...
			if (url.Contains("ekit=", StringComparison.OrdinalIgnoreCase))
			{
				var uri = new Uri(url);
				var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
				var ekit = query["ekit"];

				if (!string.IsNullOrEmpty(ekit) && ekit != _parser.SelectedEkit)
				{
					_parser.SelectedEkit = ekit;
					textGMP.Text = ekit;
					gridStatus.IsVisible = true;
					labelStatus.Text = $"Kit detected: {ekit}";
					labelStatus.Foreground = CommonFields.GreenTextColor;
					AppInsightsLogger.LogInfo(ServiceArea.Browser,
						$"Kit detected from URL: ekit={ekit}",
						"FTDNABrowserPage.DetectKitFromUrl");
				}
			}
		}
		catch (Exception ex)
		{
			AppInsightsLogger.LogWarning(ServiceArea.Browser,
				$"Error parsing ekit from URL: {ex.Message}",
				"FTDNABrowserPage.DetectKitFromUrl");
		}
	}

	/// <summary>
	/// Locks the page into gathering state: only Cancel stays usable and the main progress bar is
	/// shown.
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
		buttonResetTree.IsEnabled = false;
		buttonSyncToGF.IsEnabled = false;
		comboProfile.IsEnabled = false;
	}

	/// <summary>
	/// Also hides the per-task progress bars and labels that GetStatus showed. Sync is re-enabled
	/// only when a token is set.
	/// </summary>
	private void Buttons_On()
	{
		gridStatus.IsVisible = true;
		buttonGatherMatches.IsEnabled = true;
		buttonRunReport.IsEnabled = true;
		buttonCancel.IsEnabled = false;
		DNAProgressBar.IsVisible = false;
		DNAProgressChromo.IsVisible = false;
		labelStatusChromo.IsVisible = false;
		DNAProgressICW.IsVisible = false;
		labelStatusICW.IsVisible = false;
		DNAProgressTree.IsVisible = false;
		labelStatusTree.IsVisible = false;
		buttonResetChromosome.IsEnabled = true;
		buttonResetICW.IsEnabled = true;
		buttonResetTree.IsEnabled = true;
		comboProfile.IsEnabled = true;
		if (!string.IsNullOrEmpty(AppSettings.Instance.Token))
			buttonSyncToGF.IsEnabled = true;
	}

	/// <summary>
	/// Needs a selected kit and a browser, or it stops with a red message before any state changes.
	/// </summary>
	private async void Matches_Click(object? sender, RoutedEventArgs e)
	{
		if (string.IsNullOrEmpty(_parser.SelectedEkit))
		{
			labelStatus.Text = "No kit selected. Navigate to a kit page first (the eKit will be detected from the URL).";
			labelStatus.Foreground = CommonFields.RedTextColor;
			return;
		}

		if (_browser is null)
		{
			labelStatus.Text = "Browser not available. Please restart the application.";
			labelStatus.Foreground = CommonFields.RedTextColor;
			return;
		}

		AppInsightsLogger.LogInfo(ServiceArea.Browser, $"Browser gather started for eKit: {_parser.SelectedEkit}", "FTDNABrowserPage.Matches_Click");

		Buttons_Off();
		labelStatus.Text = "Gathering FTDNA data via browser...";
		labelStatus.Foreground = CommonFields.GreenTextColor;
		// Yields so the disabled buttons and the status text render before the long gather starts.
		await Task.Yield();

		var tokenSource = new CancellationTokenSource();
		_cancelWork = () => tokenSource.Cancel();

		_parser.RunChromo = ToggleSwitchChromosome.IsChecked ?? false;
		_parser.RunICW = ToggleSwitchICW.IsChecked ?? false;
		_parser.RunTree = ToggleSwitchTree.IsChecked ?? false;

		// A field that fails to parse becomes 0. A max of 0 means no upper limit (99999), so min
		// "50" with an empty max gives the range 50 to 99999.
		decimal.TryParse(txtMin.Text, out decimal min);
		_parser.mincM = min;
		decimal.TryParse(txtMax.Text, out decimal max);
		if (max == 0)
			max = 99999;
		_parser.maxcM = max;

		// Reversed bounds are swapped rather than rejected: min 200 and max 100 become 100 to 200.
		if (_parser.mincM > _parser.maxcM)
		{
			(_parser.mincM, _parser.maxcM) = (_parser.maxcM, _parser.mincM);
		}

		decimal.TryParse(txtMinChromo.Text, out decimal chromoMin);
		_parser.ChromoCm = chromoMin;

		// Set the browser on the parser before gathering
		_parser.SetBrowser(_browser);

		// Start progress timer
		using (var timer = new System.Timers.Timer(2000))
		{
			// Elapsed fires on a thread-pool thread every 2000 ms until the using block disposes
			// the timer after the gather finishes, whether it ends normally, cancelled or with an
			// error.
			timer.Elapsed += GetStatus;
			timer.AutoReset = true;
			timer.Enabled = true;

			try
			{
				await _parser.GatherAll(tokenSource.Token);
			}
			catch (OperationCanceledException)
			{
				labelStatus.Text = "Gather cancelled.";
			}
			catch (Exception ex)
			{
				AppInsightsLogger.LogError(ex, ServiceArea.Browser,
					"Error during browser gather", "FTDNABrowserPage.Matches_Click");
				labelStatus.Text = "Error: " + ex.Message;
				labelStatus.Foreground = CommonFields.RedTextColor;
			}
		}

		// Update kit summary after gather
		if (!string.IsNullOrEmpty(_parser.SelectedEkit))
		{
			try
			{
				labelStatus.Text = "Updating kit summary...";
				await Task.Yield();
				var comp = await Database.Get();
				await comp.UpdateKitSummary("FTDNA", _parser.SelectedEkit);
			}
			catch (Exception ex)
			{
				AppInsightsLogger.LogError(ex, ServiceArea.Database, "Failed to update kit summary", "UpdateKitSummary");
			}
		}

		labelStatus.Text = $"Finished. Matches: {_parser.MatchCount}, ICW: {_parser.ICWCount}, Chromo: {_parser.ChromoCount}";
		labelStatus.Foreground = CommonFields.GreenTextColor;
		Buttons_On();
		_cancelWork = null;

		// Auto-report if requested
		if (ToggleSwitchAutoReport.IsChecked ?? false)
		{
			await RunReport();
		}
	}

	/// <summary>
	/// Runs on the timer thread and only posts work to the UI thread. Each sub-task label appears
	/// only once the gatherer has put a non-empty message under its key; errors are swallowed so a
	/// failing tick cannot end the timer callback with an exception.
	/// </summary>
	private void GetStatus(object? sender, ElapsedEventArgs e)
	{
		try
		{
			Dispatcher.UIThread.Post(() =>
			{
				try
				{
					if (_parser.PCValues.TryGetValue("ICW", out var icw) && !string.IsNullOrEmpty(icw.message))
					{
						labelStatusICW.Text = icw.message;
						labelStatusICW.IsVisible = true;
					}
					if (_parser.PCValues.TryGetValue("Chromosome", out var chromo) && !string.IsNullOrEmpty(chromo.message))
					{
						labelStatusChromo.Text = chromo.message;
						labelStatusChromo.IsVisible = true;
					}
					if (_parser.PCValues.TryGetValue("Tree", out var tree) && !string.IsNullOrEmpty(tree.message))
					{
						labelStatusTree.Text = tree.message;
						labelStatusTree.IsVisible = true;
					}
					UpdateCaptureStatus();
				}
				catch { }
			});
		}
		catch { }
	}

	private async void Report_Click(object? sender, RoutedEventArgs e)
	{
		await RunReport();
	}

	private async Task RunReport()
	{
		labelStatus.Text = "Report generation not yet implemented for browser mode.";
		labelStatus.Foreground = CommonFields.GreenTextColor;
		await Task.CompletedTask;
	}

	private void Cancel_Click(object? sender, RoutedEventArgs e)
	{
		_cancelWork?.Invoke();
	}

	private void Reset_Click(object? sender, RoutedEventArgs e)
	{
		// Clears what the button's class names (Chromosome, ICW, Tree) for the selected kit, in the
		// FTDNA tables this page's captures fill, through the FTDNA gatherer.
		try
		{
			if (sender is not Button btn || string.IsNullOrEmpty(_parser?.SelectedEkit)) return;
			_ = new GatherFTDNA(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token)
				.Reset(_parser.SelectedEkit, btn.Classes.FirstOrDefault()!);
		}
		catch { }
	}

	/// <summary>
	/// The combo index is used directly as a position in _profileList, so the items must be in the
	/// same order as that list. The bounds check skips -1, which is the index when the selection is
	/// cleared.
	/// </summary>
	private void comboProfile_SelectedIndexChanged(object? sender, SelectionChangedEventArgs e)
	{
		if (comboProfile.SelectedIndex >= 0 && comboProfile.SelectedIndex < _profileList.Count)
		{
			var profile = _profileList[comboProfile.SelectedIndex];
			_parser.SelectedEkit = profile.guid;
			_parser.SelectedKitName = profile.name;
			textGMP.Text = profile.guid;
			labelStatus.Text = $"Kit selected: {profile.name} ({profile.guid})";
			labelStatus.Foreground = CommonFields.GreenTextColor;
			gridStatus.IsVisible = true;
		}
	}

	/// <summary>
	/// Each toggle handler writes its setting as soon as it changes; an indeterminate (null) state
	/// is stored as false.
	/// </summary>
	private void ToggleSwitchAutoReport_IsCheckedChanged(object? sender, RoutedEventArgs e)
	{
		AppSettings.Instance.FAutoReport = ToggleSwitchAutoReport.IsChecked ?? false;
	}

	private void ToggleSwitchChromosome_IsCheckedChanged(object? sender, RoutedEventArgs e)
	{
		AppSettings.Instance.FGatherChromosome = ToggleSwitchChromosome.IsChecked ?? false;
	}

	private void ToggleSwitchICW_IsCheckedChanged(object? sender, RoutedEventArgs e)
	{
		AppSettings.Instance.FGatherICW = ToggleSwitchICW.IsChecked ?? false;
	}

	private void ToggleSwitchTree_IsCheckedChanged(object? sender, RoutedEventArgs e)
	{
		AppSettings.Instance.FGatherTree = ToggleSwitchTree.IsChecked ?? false;
	}

	/// <summary>
	/// Matches a substring anywhere in the URL, not just the host, so an FTDNA URL that contains
	/// one of these strings, for example in its query, is also dropped.
	/// </summary>
	private static bool IsFilteredUrl(string url)
	{
		return url.Contains("omtrdc.net") ||
				url.Contains("googleapis.com") ||
				url.Contains("analytics.google.com") ||
				url.Contains("bam.nr-data.net") ||
				url.Contains("doubleclick.net") ||
				url.Contains("adservice.google.com") ||
				url.Contains("quora.com") ||
				url.Contains("facebook.") ||
				url.Contains("bing.com") ||
				url.Contains("google-analytics.com") ||
				url.Contains("googletagmanager.com") ||
				url.Contains("hotjar.com") ||
				url.Contains("cloudflareinsights.com") ||
				url.Contains("sentry.io") ||
				url.Contains("newrelic.com");
	}
}
