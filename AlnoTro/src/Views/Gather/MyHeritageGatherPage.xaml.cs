using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using DatabaseCore;
using DNAParse;
using AlnoTro.Utilities;
using Avalonia.Controls;
using Avalonia.Interactivity;
using MessageBox = MsBox.Avalonia.MessageBoxManager;
using System.Diagnostics;

namespace AlnoTro.Views.Gather
{
	public partial class MyHeritageGatherPage : UserControl
	{
		protected GatherMH dc;
		public List<ProfileItem> profileList;
		private Action? _cancelWork;
		FlatTreeDataGridSource<KitStat> _rows;
		
		public string username;
		public string password;
		private bool loggingOut;

		// DotNetBrowser instance for web gathering
		private DotNetBrowser.Browser.IBrowser? _browser;
		private bool _browserViewInitialized = false;
		public System.Collections.ObjectModel.ObservableCollection<KitStat> ks { get; set; }
		private string filter = string.Empty;

		private System.Collections.Generic.Dictionary<string, string> AjaxRequests = new Dictionary<string, string>();
		private System.Collections.Generic.Dictionary<string, int> _chunkCounts = new Dictionary<string, int>(); // Track chunk counts per URL
		private System.Collections.Generic.Dictionary<string, Decoder> _decoders = new Dictionary<string, Decoder>(); // Track UTF-8 decoder state per URL

		public MyHeritageGatherPage()
		{
			InitializeComponent();
			this.DataContext = this;
			Buttons_Off();
			buttonGatherMatches.IsEnabled = false;
			buttonFile.IsEnabled = false;
			buttonCancel.IsEnabled = false;

			ToggleSwitchAutoReport.IsChecked = AppSettings.Instance.MAutoReport;
			ToggleSwitchChromosome.IsChecked = AppSettings.Instance.MGatherChromosome;
			ToggleSwitchICW.IsChecked = AppSettings.Instance.MGatherICW;
			ToggleSwitchTriag.IsChecked = AppSettings.Instance.MGatherTriag;
			ToggleSwitchTree.IsChecked = AppSettings.Instance.MGatherTree;
			ToggleSwitchFTDNATrees.IsChecked = AppSettings.Instance.MGatherFTDNATrees;

			RefreshFolderStatus();

			ks = new System.Collections.ObjectModel.ObservableCollection<KitStat>();
			_rows = new FlatTreeDataGridSource<KitStat>(ks);
			_rows.Columns.Add(
				new Avalonia.Controls.Models.TreeDataGrid.TextColumn<KitStat, string>("Statistic", x => x.name,
					new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star)));
			_rows.Columns.Add(
				new Avalonia.Controls.Models.TreeDataGrid.TextColumn<KitStat, string>("Count", x => x.size,
					new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star)));
			_rows.Columns.Add(
				new Avalonia.Controls.Models.TreeDataGrid.TemplateColumn<KitStat>("Gather", "GatherCell",
					width: new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star)));
			_rows.Columns.Add(
				new Avalonia.Controls.Models.TreeDataGrid.TemplateColumn<KitStat>("Report", "ReportCell",
					width: new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star)));
			stats.lstStats.Source = _rows;

			// Initialize DotNetBrowser
			try
			{
				// The browser comes from a shared manager keyed by BROWSER_ID, so it can outlive
				// this page. The handlers attached here are never detached in OnUnloaded.
				_browser = AlnoTro.Behaviors.BrowserManager.Instance.GetOrCreateBrowser(BROWSER_ID);
				if (_browser != null)
				{
					// Network events are hooked only on the profile named "AlnoTro". If that
					// profile is missing, nothing is captured, and navigation-finished is not
					// wired either.
					var profile = _browser.Engine.Profiles.FirstOrDefault(x => x.Name == "AlnoTro");
					if (profile != null)
					{
						var network = profile.Network;
						_browser.Navigation.NavigationFinished += WebPage_webviewNavigated;
						network.ResponseBytesReceived += WebPage_ResponseReceived;
						network.RequestCompleted += WebPage_RequestCompleted;
					}
				}
			}
			catch (Exception ex)
			{
				AlnoTro.Logging.AppInsightsLogger.LogError(ex, AlnoTro.Logging.AppInsightsLogger.ServiceArea.GATHERING, "Error initializing MyHeritage browser in constructor");
			}
			
			// Clear the HTTP cache on initialization if browser is ready
			try
			{
				if (_browser != null)
				{
					var profile = _browser.Engine.Profiles.FirstOrDefault(x => x.Name == "AlnoTro");
					if (profile != null)
					{
						// The cache is cleared so the site sends fresh responses rather than
						// serving them from cache. Cached responses may not raise the byte events
						// that the capture depends on.
						profile.HttpCache.Clear();
					}
					else
					{
						// If profile doesn't exist yet, try to clear the default profile cache
						_browser.Engine.Profiles.Default.HttpCache.Clear();
					}
				}
			}
			catch (Exception)
			{
				// Cache might not be ready yet, that's okay
			}

			// The GatherMH object is created after the browser hooks are attached, but its
			// handlers and callbacks are set before any response can be processed on the UI flow.
			dc = new GatherMH(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token);
			
			// Subscribe to profile updates event
			dc.ProfilesUpdated += OnProfilesUpdated;
			
			// Subscribe to match processing events
			dc.MatchesProcessed += OnMatchesProcessed;
			
			// Subscribe to additional data gathering events
			dc.AdditionalDataProgress += OnAdditionalDataProgress;
			dc.AdditionalDataCompleted += OnAdditionalDataCompleted;
			
			// Set up browser navigation function for additional data gathering
			dc.NavigateToUrlAsync = NavigateBrowserToUrl;
			// GatherMH drives the browser through these two callbacks. Both marshal onto the UI
			// thread because DotNetBrowser calls are made from this page's view.
			dc.ExecuteJavaScriptAsync = ExecuteJavaScriptInBrowser;
		}

		// Navigate the existing DotNetBrowser instance to a URL (for additional data gathering)
		private async Task NavigateBrowserToUrl(string url)
		{
			await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
			{
				BrowserStatusText.Text = "Navigating to match...";
				if (_browser != null)
				{
					await _browser.Navigation.LoadUrl(url);
				}
			});
		}

		// Execute JavaScript in the browser
		private async Task<string> ExecuteJavaScriptInBrowser(string script)
		{
			// The default empty string is returned when there is no browser. "null" means the
			// script returned null, and "error" means it threw.
			string result = "";
			await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
			{
				try
				{
					if (_browser != null)
					{
						var jsResult = await _browser.MainFrame.ExecuteJavaScript<string>(script);
						result = jsResult ?? "null";
					}
				}
				catch (Exception)
				{
					result = "error";
				}
			});
			// This returns only after the dispatched delegate has finished, so result has been set
			// by then.
			return result;
		}

		// Update UI with additional data gathering progress
		private void OnAdditionalDataProgress(object? sender, string message)
		{
			Avalonia.Threading.Dispatcher.UIThread.Post(() =>
			{
				BrowserStatusText.Text = message;
			});
		}

		// All additional data gathering completed
		private void OnAdditionalDataCompleted(object? sender, EventArgs e)
		{
			Avalonia.Threading.Dispatcher.UIThread.Post(() =>
			{
				BrowserStatusText.Text = "Additional data gathering completed";
				labelStatus.Text = "Finished gathering additional data (chromosome/ICW).";
				labelStatus.Foreground = CommonFields.GreenTextColor;
			});
		}

		// Clear MyHeritage cache button handler
		private void ClearCache_Click(object? sender, RoutedEventArgs e)
		{
			try
			{
				if (_browser != null)
				{
					var profile = _browser.Engine.Profiles.FirstOrDefault(x => x.Name == "AlnoTro");
					if (profile != null)
					{
						profile.HttpCache.Clear();
					}
					else
					{
						_browser.Engine.Profiles.Default.HttpCache.Clear();
					}
				}
				// Also clear any tracked AJAX requests
				AjaxRequests.Clear();
				
				BrowserStatusText.Text = "Cache cleared";
				labelStatus.Text = "Browser cache cleared. Navigate to DNA Matches page to capture fresh data.";
				labelStatus.Foreground = CommonFields.GreenTextColor;
			}
			catch (Exception ex)
			{
				BrowserStatusText.Text = "Cache clear failed";
				labelStatus.Text = "Error clearing cache: " + ex.Message;
				labelStatus.Foreground = CommonFields.RedTextColor;
			}
		}

		// Event handler for when profiles are updated via AJAX interception
		private void OnProfilesUpdated(object? sender, EventArgs e)
		{
			// Update UI on the UI thread
			Avalonia.Threading.Dispatcher.UIThread.Post(() =>
			{
				try
				{
					// Update profile list
					profileList = dc.GetProfiles().OrderBy(x => x.name).ToList();
					
					// Update the profile combo box
					var profileNames = new System.Collections.Generic.List<string>();
					foreach (var item in profileList)
					{
						profileNames.Add(item.name);
					}
					comboProfile.ItemsSource = profileNames;
					
					// Select the first profile if available
					if (profileList.Count > 0)
					{
						// Setting the index raises SelectionChanged, which loads the stats for the
						// first kit.
						comboProfile.SelectedIndex = 0;
						labelStatus.Text = $"Loaded {profileList.Count} profiles from AJAX interception.";
						labelStatus.Foreground = CommonFields.GreenTextColor;
						Buttons_On();
					}
				}
				catch (Exception ex)
				{
					AlnoTro.Logging.AppInsightsLogger.LogError(ex, AlnoTro.Logging.AppInsightsLogger.ServiceArea.GATHERING, "Error updating profiles from event");
				}
			});
		}

		// Event handler for when matches are processed during AJAX interception
		private void OnMatchesProcessed(object? sender, int matchCount)
		{
			// Update UI on the UI thread with match count
			Avalonia.Threading.Dispatcher.UIThread.Post(() =>
			{
				try
				{
					string totalInfo = "";
					// A total of zero means it is still unknown, so the "of N total" part is left
					// out.
					if (dc.TotalMatchesAvailable > 0)
					{
						totalInfo = $" ({dc.MatchesLoadedSoFar} of {dc.TotalMatchesAvailable} total)";
					}
					
					// Update status to show we've loaded new matches
					BrowserStatusText.Text = $"Loaded {matchCount} matches{totalInfo}";
					labelStatus.Text = $"Loaded {dc.MatchesLoadedSoFar} DNA matches from AJAX interception{(dc.TotalMatchesAvailable > 0 ? $" (out of {dc.TotalMatchesAvailable} total)" : "")}. Click 'Gather DNA Data' to gather additional data. Scroll down in browser to load more matches.";
					labelStatus.Foreground = CommonFields.GreenTextColor;
					
					// If there's a selected kit, make sure it's selected in the dropdown
					if (!string.IsNullOrEmpty(dc.SelectedKitGuid) && profileList != null && profileList.Count > 0)
					{
						var selectedProfile = profileList.FirstOrDefault(p => p.guid == dc.SelectedKitGuid);
						if (selectedProfile != null)
						{
							int selectedIndex = profileList.IndexOf(selectedProfile);
							// The index is set only when it differs, to avoid raising
							// SelectionChanged and reloading stats on every batch of matches.
							if (selectedIndex >= 0 && comboProfile.SelectedIndex != selectedIndex)
							{
								comboProfile.SelectedIndex = selectedIndex;
							}
						}
					}
				}
				catch
				{
					// Ignore errors updating UI
				}
			});
		}

		protected override void OnLoaded(RoutedEventArgs e)
		{
			base.OnLoaded(e);
			
			// Refresh folder status when page becomes visible (in case settings changed)
			RefreshFolderStatus();
			
			// Initialize the browser view if not already done
			if (!_browserViewInitialized && _browser != null)
			{
				try
				{
					// Use InitializeFrom to properly bind the view to the browser
					DotNetBrowser.Browser.BrowserViewExtensions.InitializeFrom(MyHeritageBrowserView, _browser);
					
					// Set up navigation handler to update URL text
					_browser.Navigation.NavigationFinished += (s, args) =>
					{
						Avalonia.Threading.Dispatcher.UIThread.Post(() =>
						{
							try
							{
								BrowserUrlText.Text = args.Url;
							}
							catch { }
						});
					};
					
					_browserViewInitialized = true;
				}
				catch (Exception ex)
				{
					AlnoTro.Logging.AppInsightsLogger.LogError(ex, AlnoTro.Logging.AppInsightsLogger.ServiceArea.GATHERING, "Error initializing MyHeritage browser view");
				}
			}
		}
		
		protected override void OnUnloaded(RoutedEventArgs e)
		{
			base.OnUnloaded(e);
		}

		// AJAX intercept code.
		private void WebPage_ResponseReceived(object? sender, DotNetBrowser.Net.Events.ResponseBytesReceivedEventArgs e)
		{
			try
			{
				// Access properties directly on the event args (no Params in v4.x)
				var url = e.UrlRequest.Url;

				// Capture requests to MyHeritage domains
				if (url.Contains("familygraphql.myheritage.com") || 
				    url.Contains("myheritage.com") || 
				    url.Contains("familygraph"))
				{
					// Capture chunked responses - accumulate all chunks per URL
					if (url.Contains("/fetch_dna_matches") || url.Contains("/dna_single_match_get_shared_") 
						|| url.Contains("/manage_dna_get_manageable_kits/") || url.Contains("/get_profile_kit_metadata/")
						|| url.Contains("familygraph.myheritage.com") || url.Contains("familygraphql"))
					{
						byte[] myHeritageResponse = e.Data;
						if (myHeritageResponse == null)
						{
							return;
						}

						// Chunks are decoded with a per-URL decoder, so a multi-byte UTF-8
						// character split across two chunks is joined correctly.
						var body = Utf8Chunks.Decode(_decoders, url, myHeritageResponse);
						
						// Track chunk count
						if (!_chunkCounts.ContainsKey(url))
						{
							_chunkCounts[url] = 0;
						}
						// Chunks for one URL arrive as separate ResponseBytesReceived events, so
						// the count starts at zero on the first chunk and goes up by one for each
						// later chunk.
						_chunkCounts[url]++;
						
						// Accumulate chunks
						if (AjaxRequests.ContainsKey(url))
						{
							// Chunks are appended in arrival order under the URL as key. Two
							// requests to the same URL in flight at once would therefore have
							// their bodies mixed into one string.
							AjaxRequests[url] += body;
						}
						else
						{
							AjaxRequests.Add(url, body);
						}
						
						// Update status to show we're receiving data
						string shortUrl = url.Length > 80 ? url.Substring(0, 80) + "..." : url;
						int chunkNum = _chunkCounts[url];
						// This is the length in characters of the accumulated string, not a byte
						// count, so it can differ from the bytes received when the body holds
						// non-ASCII text.
						int totalBytes = AjaxRequests[url].Length;
						
						System.Diagnostics.Debug.WriteLine($"[MH AJAX] Chunk #{chunkNum} received: {body.Length} bytes for {shortUrl}");
						
						Avalonia.Threading.Dispatcher.UIThread.Post(() =>
						{
							try
							{
								BrowserStatusText.Text = $"Receiving data... chunk #{chunkNum} ({totalBytes:N0} bytes total)";
							}
							catch { }
						});
					}
				}
			}
			catch
			{
				// Ignore errors in AJAX interception
			}
		}

		private void WebPage_RequestCompleted(object s, DotNetBrowser.Net.Events.RequestCompletedEventArgs e)
		{
			try
			{
				// Access properties directly on the event args (no Params in v4.x)
				var url = e.UrlRequest.Url;

				// Only URLs that collected at least one chunk in WebPage_ResponseReceived are
				// handled here. Completed requests for any other URL are ignored.
				if (AjaxRequests.ContainsKey(url))
				{
					// Complete response received
					string body = AjaxRequests[url];
					int chunkCount = _chunkCounts.ContainsKey(url) ? _chunkCounts[url] : 1;
					// The buffer and the chunk count are removed before parsing. A later request
					// to the same URL then starts from an empty buffer, even if processing throws.
					AjaxRequests.Remove(url);
					_chunkCounts.Remove(url);
					_decoders.Remove(url);
					
					// Validate the JSON is complete (should end with } or ])
					bool isValidJson = body.TrimStart().StartsWith("{") || body.TrimStart().StartsWith("[");
					bool endsCorrectly = body.TrimEnd().EndsWith("}") || body.TrimEnd().EndsWith("]");

					// Process all AJAX responses in GatherMH (it will filter for relevant ones)
					try
					{
						// Every completed body is passed on. Any filtering by URL happens in
						// GatherMH, and an exception here is logged so the UI update below still
						// runs.
						dc.ProcessAjaxResponse(url, body);
					}
					catch (Exception ex)
					{
						AlnoTro.Logging.AppInsightsLogger.LogError(ex, AlnoTro.Logging.AppInsightsLogger.ServiceArea.GATHERING, "Error processing AJAX response");
					}

					// Collapse browser area and show success when matches are loaded
					if (url.Contains("/fetch_dna_matches_for_"))
					{
						// Network events can fire off the UI thread, so control updates are posted
						// to the dispatcher.
						Avalonia.Threading.Dispatcher.UIThread.Post(() =>
						{
							try
							{
								AlnoTro.Logging.AppInsightsLogger.LogInfo(AlnoTro.Logging.AppInsightsLogger.ServiceArea.GATHERING, $"Match list received - {chunkCount} chunks, {body.Length:N0} bytes, ValidJSON={isValidJson && endsCorrectly}");
								
								BrowserArea.IsExpanded = false;
								BrowserStatusText.Text = $"Match list loaded ({body.Length:N0} bytes)";
							}
							catch
							{
								// Ignore UI update errors
							}
						});
					}
				}
			}
			catch (Exception)
			{
				// Ignore errors in AJAX processing
			}
		}


		private void RefreshFolderStatus()
		{
			lblFolder.Text = $"You are currently storing your data in '{AppSettings.Instance.DBFolder}' in database file '{AppSettings.Instance.DBName}'.";
		}

		async private void comboProfile_SelectedIndexChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
		{
			if (dc != null)
			{
				// profileList is null until profiles arrive. With no items the combo index is -1,
				// so this check passes first and profileList is never read.
				if (comboProfile.SelectedIndex >= 0 && comboProfile.SelectedIndex < profileList.Count)
				{
					var item = profileList[comboProfile.SelectedIndex];

					textGMP.Text = item.guid.Replace("dnakit-", "D-");
					await this.GatherStats(item.guid);
				}
			}
		}

		private async Task GatherStats(string guid)
		{
			try
			{
				// The stats list is cleared before the await, so the grid stays empty if gathering
				// fails.
				ks.Clear();
				var s = await dc.GatherStats(guid);
				foreach (var item in s)
				{
					ks.Add(item);
				}
			}
			catch (Exception ex)
			{
				// Errors are appended to MHDebug.txt in the database folder rather than shown to
				// the user.
				using (StreamWriter mhwriter = new StreamWriter(System.IO.Path.Combine(AppSettings.Instance.DBFolder, "MHDebug.txt"), true))
				{
					mhwriter.WriteLine("Error gathering stats — " + ex.Message);
				}
			}
		}

		void ToggleLogin()
		{
			LoginArea.IsExpanded = !LoginArea.IsExpanded;
		}
	}
}
