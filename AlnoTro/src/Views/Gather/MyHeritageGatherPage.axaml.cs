/*
 * Code-behind for a page that gathers MyHeritage DNA data through an embedded DotNetBrowser view.
 * The login and logout buttons replace the GatherMH instance held in dc, rewire its events and
 * browser callbacks, and load the site. The navigation handler then acts on the resulting URL: it
 * logs out, or it copies the browser cookies into the GatherMH instance and records kit ids found
 * in match-page URLs. Matches_Click and GFSync_Click read the toggles and cM range and run the
 * long work with a cancellation source reachable through _cancelWork, while a timer polls
 * per-stage status into the UI. Buttons_Off and Buttons_On switch the controls between the running
 * and idle states around these runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AlnoTro.Controls;
using AlnoTro.Services;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Net;
using System.Collections.Generic;
using Avalonia.Collections;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DatabaseCore;
using AlnoTro.Utilities;
using static AlnoTro.Utilities.UiExtensions;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Net.Http;
using DNAParse;
using AlnoTro.ViewModels;
using System.Runtime.InteropServices;
using System.Text.Json;
using AlnoTro.Logging;
using DotNetBrowser;
using DotNetBrowser.Browser;
using DotNetBrowser.Cookies;
using DotNetBrowser.Engine;
using DotNetBrowser.Navigation.Events;
using DotNetBrowser.Profile;
using ReactiveUI;

namespace AlnoTro.Views.Gather
{
	public partial class MyHeritageGatherPage : UserControl
	{
	    // Login button - opens browser for MyHeritage login
		private async void WebLogin_Click(object? sender, RoutedEventArgs e)
		{
			// Any failure while setting up login is logged and shown in labelStatus instead of
			// escaping this async void handler unhandled.
			try
			{
			    // Clear HTTP cache on current profile
			    try
			    {
			        // Only the HTTP cache of the profile named "AlnoTro" is cleared and cookies
			        // are left alone; a failure here is swallowed so login still goes ahead.
			        if (_browser is not null)
			        {
			            var profile = _browser.Engine.Profiles.FirstOrDefault(x => x.Name == "AlnoTro");
			            profile?.HttpCache.Clear();
			        }
			    }
			    catch (Exception e2)
			    {
			        // ignored
			    }
			    
			    // Handlers are detached from the old instance before it is replaced; otherwise it
			    // would keep a reference to this page and could still raise into these handlers
			    // alongside the new one.
			    if (dc is not null)
				{
					dc.ProfilesUpdated -= OnProfilesUpdated;
					dc.MatchesProcessed -= OnMatchesProcessed;
					dc.AdditionalDataProgress -= OnAdditionalDataProgress;
					dc.AdditionalDataCompleted -= OnAdditionalDataCompleted;
				}
				// A fresh GatherMH is built from the current settings on each login, so a changed
				// database folder, name or token takes effect.
				dc = new DNAParse.GatherMH(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token);
				dc.ProfilesUpdated += OnProfilesUpdated;
				dc.MatchesProcessed += OnMatchesProcessed;
				dc.AdditionalDataProgress += OnAdditionalDataProgress;
				dc.AdditionalDataCompleted += OnAdditionalDataCompleted;
				// The new instance is handed the page's own browser navigation and script
				// execution, so it can drive the embedded browser.
				dc.NavigateToUrlAsync = NavigateBrowserToUrl;
				dc.ExecuteJavaScriptAsync = ExecuteJavaScriptInBrowser;
				
				// Read by the navigation handler: while false, a URL containing "login" is not
				// treated as a logout.
				loggingOut = false;
				
				// Always expand browser and navigate (even if MH profile list exists from cache)
				BrowserArea.IsExpanded = true;
				BrowserStatusText.Text = "";
				
				// Navigate to MyHeritage login
				if (_browser is not null)
				{
					// The outcome of the login is handled in WebPage_webviewNavigated once pages
					// finish loading, not here.
					await _browser.Navigation.LoadUrl("https://www.myheritage.com");
				}
				else
				{
					labelStatus.Text = "Browser not available. Please restart the application.";
					labelStatus.Foreground = Utilities.CommonFields.RedTextColor;
				}
			}
			catch (Exception ex)
			{
				AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gather, "Error in WebLogin_Click", "WebLogin_Click");
				labelStatus.Text = $"Error: {ex.Message}";
				labelStatus.Foreground = Utilities.CommonFields.RedTextColor;
			}
		}
		
		// Logout button
		private async void WebLogout_Click(object? sender, RoutedEventArgs e)
		{
			// Same rewiring as login, but loggingOut is set to true so the navigation handler
			// treats a later "login" URL as the end of the session.
			try
			{
				if (dc is not null)
				{
					dc.ProfilesUpdated -= OnProfilesUpdated;
					dc.MatchesProcessed -= OnMatchesProcessed;
					dc.AdditionalDataProgress -= OnAdditionalDataProgress;
					dc.AdditionalDataCompleted -= OnAdditionalDataCompleted;
				}
				dc = new DNAParse.GatherMH(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token);
				dc.ProfilesUpdated += OnProfilesUpdated;
				dc.MatchesProcessed += OnMatchesProcessed;
				dc.AdditionalDataProgress += OnAdditionalDataProgress;
				dc.AdditionalDataCompleted += OnAdditionalDataCompleted;
				dc.NavigateToUrlAsync = NavigateBrowserToUrl;
				dc.ExecuteJavaScriptAsync = ExecuteJavaScriptInBrowser;
				
				loggingOut = true;
				BrowserArea.IsExpanded = true;
				BrowserStatusText.Text = "";
				
				// Navigate to MyHeritage logout
				if (_browser is not null)
				{
					await _browser.Navigation.LoadUrl("https://www.myheritage.com/FP/logout.php");
				}
			}
			catch (Exception ex)
			{
				// Errors here are only logged; unlike login, no error text is shown to the user.
				AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gather, "Error in WebLogout_Click", "WebLogout_Click");
			}
		}
		
		/// <summary>
		/// Navigation outcomes are decided from the URL alone, in this order: off-site pages are
		/// ignored, logout URLs end the session, URLs containing "site" or "/dna/" count as logged
		/// in, and anything else is ignored.
		/// </summary>
		async void WebPage_webviewNavigated(object? sender, NavigationFinishedEventArgs e)
		{
			// DotNetBrowser events fire on their thread; post all UI updates to the Avalonia dispatcher
			Dispatcher.UIThread.Post(async () =>
			{
				try
				{
					if (_browser is null)
					{
						gridStatus.IsVisible = true;
						labelStatus.Text = "Browser initialization failed. Please restart the application and check that antivirus is not blocking AlnoTro.";
						labelStatus.Foreground = Utilities.CommonFields.RedTextColor;
						return;
					}
				
					string webpage = _browser.Url;
					if (!webpage.Contains("myheritage.com"))
					{
						return;
					}

					// Check if user clicked Logout
					if (webpage.Contains("FP/logout") || (webpage.Contains("login") && loggingOut))
					{
						// Reached for any URL containing "FP/logout", or for any "login" URL while
						// loggingOut is set.
						await dc!.Logout();
						BrowserStatusText.Text = "Logged out";
						labelStatus.Text = "Logged out of MyHeritage.";
						labelStatus.Foreground = Utilities.CommonFields.GreenTextColor;
						return;
					}
				
					// Check if we navigated to MyHeritage site (logged in)
					if (webpage.Contains("site") || webpage.Contains("/dna/"))
					{
						// Sync cookies from browser to GatherMH (get cookies from default and account profile)
						IEnumerable<DotNetBrowser.Cookies.Cookie> cookies = await _browser.Engine.Profiles.Default.CookieStore.GetAllCookies(null);
						var accountProfile = _browser.Engine.Profiles.FirstOrDefault(x => x.Name == "AlnoTro");
						if (accountProfile != null)
						{
							// When the AlnoTro profile exists, its cookies replace the default
							// profile's set rather than adding to it, so only one store is ever
							// copied into the session.
							cookies = await accountProfile.CookieStore.GetAllCookies(null);
						}
						// Each browser cookie is copied with only its name, value, path and
						// domain; other attributes such as expiry are not carried over.
						CookieContainer gmhCookies = new CookieContainer();
						foreach (DotNetBrowser.Cookies.Cookie cookie in cookies)
						{
							try
							{
								// CookieContainer.Add throws for cookies it cannot accept, such as
								// one with an empty domain; those are skipped so one bad cookie
								// does not stop the rest.
								gmhCookies.Add(new System.Net.Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.DomainName));
							}
							catch
							{
								// Ignore invalid cookies
							}
						}
						// Called on each logged-in navigation, so the GatherMH instance receives
						// the browser's current cookies.
						dc!.SetCookies(gmhCookies);
						
					// Parse kit ids from URLs like /dna/matches?kitId=<id>
						try
						{
							// Example: ".../dna/matches?kitId=ABC&page=2" gives the query
							// "kitId=ABC&page=2"; the part "kitId=ABC" yields kitVal "ABC", guid
							// "dnakit-ABC" and name "Kit ABC". A part whose value itself contains
							// '=' splits into three pieces and is skipped.
							if (webpage.Contains("/dna/") && webpage.Contains("kitId="))
							{
								// extract kitId parameter value
								var qpos = webpage.IndexOf('?');
								if (qpos >= 0)
								{
									var query = webpage.Substring(qpos + 1);
									var parts = query.Split('&');
									foreach (var part in parts)
									{
										var kv = part.Split('=');
										if (kv.Length == 2 && kv[0] == "kitId")
										{
											var kitVal = Uri.UnescapeDataString(kv[1]);
											if (!string.IsNullOrEmpty(kitVal))
											{
												var fullKitId = "dnakit-" + kitVal;
												// only add when not already present to avoid showing duplicates
												var exists = dc!.pil.Exists(p => p.guid == fullKitId);
												if (!exists)
												{
													var profileItem = new DatabaseCore.ProfileItem { guid = fullKitId, name = "Kit " + kitVal };
													dc!.pil.Add(profileItem);
												}
											}
											// The loop stops at the first kitId pair even when its
											// value was empty.
											break;
										}
									}
								}
							}
						}
						catch (Exception)
						{
							// parsing errors are non-fatal
						}
						
						try
						{
							gridStatus.IsVisible = true;
							labelStatus.Text = "Login successful. Navigate to DNA Matches to load match list.";
							labelStatus.Foreground = Utilities.CommonFields.GreenTextColor;
							
							// Update browser status
							BrowserStatusText.Text = "Logged in - profiles will load via AJAX interception";
							
							// Yielding lets the status text render before the buttons switch to
							// the logged-in state.
							await Task.Yield();
							Buttons_On();
							ToggleLogin();
							await Task.Yield();
						}
						catch (Exception ex)
						{
							// Failures in this step go to MHDebug.txt in the database folder,
							// appended, rather than to AppInsightsLogger.
							await using (StreamWriter writer = new (Path.Combine(AppSettings.Instance.DBFolder, "MHDebug.txt"), true))
							{
								writer.WriteLine("Error logging in (web login) — " + ex.Message + " / " + ex.StackTrace);
							}
							gridStatus.IsVisible = true;
							labelStatus.Text = "Problem accessing MyHeritage. Please retry later.";
							labelStatus.Foreground = Utilities.CommonFields.RedTextColor;
							return;
						}
					
						return;
					}

					if (!webpage.Contains("login"))
					{
						return;
					}
				}
				catch (Exception ex)
				{
					AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Gather, "Error in WebPage_webviewNavigated", "WebPage_webviewNavigated");
				}
			});
		}
		
		/// <summary>
		/// Puts the page in the running state: the start, report, reset and sync buttons are
		/// disabled, Cancel is enabled, and the main progress bar is shown in green.
		/// </summary>
		private void Buttons_Off()
		{
			gridStatus.IsVisible = true;
			buttonGatherMatches.IsEnabled = false;
			buttonRunReport.IsEnabled = false;
			buttonCancel.IsEnabled = true;
			DNAProgressBar.IsVisible = true;
			DNAProgressBar.Foreground = Utilities.CommonFields.GreenFillColor;
			buttonResetChromosome.IsEnabled = false;
			buttonResetICW.IsEnabled = false;
			buttonResetTriag.IsEnabled = false;
			buttonResetTree.IsEnabled = false;
			buttonSyncToGF.IsEnabled = false;
		}
		
		/// <summary>
		/// Returns the page to the idle state after login or a run, hiding every progress bar and
		/// stage label and disabling Cancel.
		/// </summary>
		private void Buttons_On()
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
			buttonFile.IsEnabled = true;
			buttonResetChromosome.IsEnabled = true;
			buttonResetICW.IsEnabled = true;
			buttonResetTriag.IsEnabled = true;
			buttonResetTree.IsEnabled = true;
			
			// Enable Sync to GF button if we have a token
			if (!string.IsNullOrEmpty(AppSettings.Instance.Token))
			{
				// Without a token the sync button keeps its previous state, which after
				// Buttons_Off is disabled.
				buttonSyncToGF.IsEnabled = true;
			}
		}

		/// <summary>
		/// Runs a full gather for the profile chosen in comboProfile, then updates the kit summary
		/// whether the run finished, was canceled or failed.
		/// </summary>
		private async void Matches_Click(object? sender, RoutedEventArgs e)
		{
			MainViewModel.Instance.MarkFirstGatherStarted();
			if (profileList is null || profileList.Count == 0 || comboProfile.SelectedIndex < 0)
			{
				gridStatus.IsVisible = true;
				labelStatus.Text = "No profile selected. Please log in first and navigate to DNA Matches page.";
				labelStatus.Foreground = Utilities.CommonFields.RedTextColor;
				return;
			}
			
			// The combo index must also fall inside profileList before it is used to index it.
			if (comboProfile.SelectedIndex >= profileList.Count)
			{
				gridStatus.IsVisible = true;
				labelStatus.Text = "Invalid profile selection. Please select a valid profile.";
				labelStatus.Foreground = Utilities.CommonFields.RedTextColor;
				return;
			}

			AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.Gather, "Gather started", "Matches_Click");
			Buttons_Off();
			
			labelStatus.Text = "Gathering MyHeritage data...";
			labelStatus.Foreground = Utilities.CommonFields.GreenTextColor;
			await Task.Yield(); // let Avalonia repaint before work starts
			
			ProfileItem? pi = null;
			try
			{
				decimal min;
				decimal max;
				DateTime startTime = DateTime.UtcNow;
				DateTime lastTimeOne = DateTime.UtcNow;
				DateTime lastTimeTen = DateTime.UtcNow;
				int prevOne = 1;
				int prevTen = 10;
				TimeSpan timeSpentOne = TimeSpan.FromSeconds(0);
				TimeSpan timeSpentTen = TimeSpan.FromSeconds(0);
				var cancellationTokenSource = new CancellationTokenSource();
				// _cancelWork lets the Cancel button reach this run's token source; it is cleared
				// in the finally block.
				_cancelWork = () => cancellationTokenSource.Cancel();
				// A Progress<T> created on the UI thread posts its callbacks back to that thread,
				// so this lambda can update controls directly.
				Progress<ProgressClass> progressReport = new Progress<ProgressClass>(i =>
				{
					float pct = (float)i.percent;
					labelStatus.Text = $"{i.message} — {pct:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
					DNAProgressBar.Value = pct / 100;
					try
					{
						TimeSpan timeTried = DateTime.UtcNow - startTime;
						// Linear estimate from elapsed time: at 25% after 100 s, 100 / 25 * 75 =
						// 300 s remain. Past 1% it adds timeSpentOne * 50, and past 10% it also
						// adds timeSpentTen * 5.
						double secRemaining = timeTried.TotalSeconds / pct * (100 - pct);
						if (pct > 1)
						{
							if ((int)pct > prevOne)
							{
								timeSpentOne = DateTime.UtcNow - lastTimeOne;
								lastTimeOne = DateTime.UtcNow;
							}

							// Guess at time remaining for DNA
							secRemaining += timeSpentOne.TotalSeconds * 100.0 / 2.0;
							prevOne = (int)pct;
						}
						if (pct > 10)
						{
							if ((int)pct + 9 > prevTen)
							{
								timeSpentTen = DateTime.UtcNow - lastTimeTen;
								lastTimeTen = DateTime.UtcNow;
							}

							// Guess at time remaining for TRs
							secRemaining += timeSpentTen.TotalSeconds * 10.0 / 2.0;
							prevTen = (int)pct;
						}

						// At 0% the division gives infinity and the label is skipped; with no
						// elapsed time it gives NaN, which TimeSpan.FromSeconds rejects with an
						// exception that the empty catch absorbs.
						if (!double.IsInfinity(secRemaining))
						{
							TimeSpan rem = TimeSpan.FromSeconds(secRemaining);
							// Days are shown only when nonzero, e.g. "1.02:30:00" versus
							// "02:30:00".
							if (rem.Days > 0)
							{
								labelRemaining.Text = $"Time remaining is {rem:d\\.hh\\:mm\\:ss}.";
							}
							else
							{
								labelRemaining.Text = $"Time remaining is {rem:hh\\:mm\\:ss}.";
							}
							labelRemaining.IsVisible = true;
						}
						_ = dc!.RunChromo;
					}
					catch { }
				});
				var token = cancellationTokenSource.Token;
				pi = profileList[comboProfile.SelectedIndex];

				// Toggle states are copied onto the GatherMH instance once, before work begins.
				dc!.RunChromo = ToggleSwitchChromosome.IsChecked.GetValueOrDefault();
				dc.RunTriag = ToggleSwitchTriag.IsChecked.GetValueOrDefault();
				// Turning on triangulation forces the ICW toggle on before RunICW is read, so a
				// triangulation run always includes ICW.
				if (dc.RunTriag)
				{
					ToggleSwitchICW.IsChecked = true;
				}
				dc.RunICW = ToggleSwitchICW.IsChecked.GetValueOrDefault();
				if (dc.RunICW)
				{
					DNAProgressICW.IsVisible = true;
					labelStatusICW.IsVisible = true;
				}
				dc.RunTree = ToggleSwitchTree.IsChecked.GetValueOrDefault();
				dc.RunFTDNATrees = ToggleSwitchFTDNATrees.IsChecked.GetValueOrDefault();

				// A blank or unparsable field leaves 0. A max of 0 becomes 99999, and a reversed
				// range is swapped. Example: min "200" and max "100" give 100 to 200; min "50" and
				// an empty max give 50 to 99999.
				decimal.TryParse(txtMin.Text, out min);
				dc.mincM = min;

				decimal.TryParse(txtMax.Text, out max);
				if (max == 0)
				{
					max = 99999;
				}

				dc.maxcM = max;
				if (dc.mincM > dc.maxcM)
				{
					decimal temp = dc.mincM;
					dc.mincM = dc.maxcM;
					dc.maxcM = temp;
				}

				// The timer fires GetStatus every 2 seconds on a thread-pool thread for the whole
				// run; leaving the using block disposes it.
				using (System.Timers.Timer aTimer = new System.Timers.Timer(2000))
				{
					aTimer.Elapsed += GetStatus;
					aTimer.AutoReset = true;
					aTimer.Enabled = true;
					try
					{
						await Task.Yield();
						await DoMatchWork(pi.guid, token, progressReport);
					}
					catch (OperationCanceledException)
					{
						// Cancellation is rethrown to the outer handler, which shows the canceled
						// status and updates the kit summary.
						aTimer.Enabled = false;
						throw;
					}
					catch (Exception ex)
					{
						// Other errors show their message for 15 seconds and are then rethrown, so
						// the outer handler logs them to MyHeritageDebug.txt and updates the
						// summary.
						aTimer.Enabled = false;
						gridStatus.IsVisible = true;
						labelStatus.Text = ex.Message;
						labelStatus.Foreground = Utilities.CommonFields.RedTextColor;
						
					// Show the error for 15 seconds before returning to main screen
					await Task.Delay(15000);
					await Task.Yield();
					throw;
					}
				}
				labelRemaining.IsVisible = false;
			}
			catch (OperationCanceledException)
			{
				gridStatus.IsVisible = true;
				labelStatus.Text = "Canceled gathering MyHeritage data.";
				labelStatus.Foreground = Utilities.CommonFields.RedTextColor;
				
				// Update kit summary even if cancelled (GEDMatch-style)
				labelStatus.Text = "Updating kit summary...";
				await Task.Yield(); // let UI show "Updating kit summary" before potentially long DB call
				if (pi is not null)
				{
					try
					{
						// The summary key is the guid with "dnakit-" replaced, e.g. "dnakit-ABC"
						// becomes "D-ABC"; a failure is logged and does not change the canceled
						// outcome.
						await (await Database.Get()).UpdateKitSummary("MyHeritage", pi.guid.Replace("dnakit-", "D-"));
					}
					catch (Exception sumEx)
					{
						AppInsightsLogger.LogError(sumEx, AppInsightsLogger.ServiceArea.Database,
							"Failed to update kit summary rollup table after cancel", "UpdateKitSummary");
					}
				}
				
				// Restore status text after update
				labelStatus.Text = "Canceled gathering MyHeritage data.";
				Buttons_On();
				await Task.Yield();
				return;
			}
			catch (Exception ex)
			{
				// Only the exception message is appended, not the stack trace.
				await using (StreamWriter w = new StreamWriter(Path.Combine(AppSettings.Instance.DBFolder, "MyHeritageDebug.txt"), true))
				{
					await w.WriteLineAsync("Error gathering MyHeritage data — " + ex.Message);
				}
				gridStatus.IsVisible = true;
				labelStatus.Text = "Error gathering MyHeritage data.";
				labelStatus.Foreground = Utilities.CommonFields.RedTextColor;
				
				// Update kit summary even if error (GEDMatch-style)
				labelStatus.Text = "Updating kit summary...";
				await Task.Yield(); // let UI show "Updating kit summary" before potentially long DB call
				if (pi is not null)
				{
					try
					{
						await (await Database.Get()).UpdateKitSummary("MyHeritage", pi.guid.Replace("dnakit-", "D-"));
					}
					catch (Exception sumEx)
					{
						AppInsightsLogger.LogError(sumEx, AppInsightsLogger.ServiceArea.Database,
							"Failed to update kit summary rollup table after error", "UpdateKitSummary");
					}
				}
				
				// Restore status text after update
				labelStatus.Text = "Error gathering MyHeritage data.";
				
				// The error text stays for 5 more seconds before the buttons return.
				await Task.Delay(5000);
				Buttons_On();
				await Task.Yield();
				return;
			}
			finally
			{
				// Runs on every exit from the try, including the returns in the catch blocks, so a
				// later Cancel does not reach this run's token source.
				_cancelWork = null;
			}

			// A run can return without throwing yet leave ErrorMsg set; that text replaces the
			// success message and the kit summary is not updated.
			if (dc!.ErrorMsg is not null)
			{
				gridStatus.IsVisible = true;
				labelStatus.Text = dc.ErrorMsg;
				labelStatus.Foreground = Utilities.CommonFields.RedTextColor;
				Buttons_On();
				await Task.Yield();
				return;
			}

			gridStatus.IsVisible = true;
			labelStatus.Text = "Finished gathering MyHeritage data.";
			labelStatus.Foreground = Utilities.CommonFields.GreenTextColor;
			
			// Update kit summary rollup table (matches GEDMatch behavior)
			labelStatus.Text = "Updating kit summary...";
			await Task.Yield(); // let UI show "Updating kit summary" before potentially long DB call
			if (pi is not null)
			{
				try
				{
					await (await Database.Get()).UpdateKitSummary("MyHeritage", pi.guid.Replace("dnakit-", "D-"));
				}
				catch (Exception sumEx)
				{
					AppInsightsLogger.LogError(sumEx, AppInsightsLogger.ServiceArea.Database,
						"Failed to update kit summary rollup table", "UpdateKitSummary");
				}
			}
			
			// Restore status text after update
			labelStatus.Text = "Finished gathering MyHeritage data.";
			
			Buttons_On();
			await Task.Yield();

			// The automatic report runs only after a successful run, once the buttons are back on.
			if (ToggleSwitchAutoReport.IsChecked.GetValueOrDefault())
			{
				await RunReport();
			}
		}
		
		/// <summary>
		/// Called by the timer off the UI thread. It reads dc.PCValues and posts control updates to
		/// the dispatcher, each inside its own try, so a missing key or other exception is silently
		/// dropped.
		/// </summary>
		void GetStatus(Object? sender, System.Timers.ElapsedEventArgs e)
		{
			try
			{
				// ICW progress is shown only when triangulation is on and the ICW total is not
				// negative.
				if (dc!.RunTriag && dc.PCValues["ICW"].tot >= 0)
				{
					Dispatcher.UIThread.Post(() =>
					{
						labelStatusICW.Text = dc.PCValues["ICW"].message;
						if (dc.PCValues["ICW"].tot > 0)
						{
							DNAProgressICW.IsVisible = true;
							// Fraction done, e.g. 30 of 120 gives 0.25; a total of 0 hides the bar
							// instead of dividing by zero.
							DNAProgressICW.Value = ((1.0 * dc.PCValues["ICW"].cnt) / dc.PCValues["ICW"].tot);
						}
						else
						{
							DNAProgressICW.IsVisible = false;
							DNAProgressICW.Value = 0;
						}
					});
				}

				// Chromosome and Tree statuses are taken from PCValues
				Dispatcher.UIThread.Post(() =>
				{
					try
					{
						if (dc!.RunChromo)
						{
							// An empty message hides the chromosome label and bar; any other
							// message is shown.
							if (dc.PCValues["Chromosome"].message != string.Empty)
							{
								labelStatusChromo.Text = dc.PCValues["Chromosome"].message;
								labelStatusChromo.IsVisible = true;
							}
							else
							{
								labelStatusChromo.Text = string.Empty;
								labelStatusChromo.IsVisible = false;
								DNAProgressChromo.IsVisible = false;
							}
						}
					}
					catch { }
				});
				Dispatcher.UIThread.Post(() =>
				{
					try
					{
						if (dc!.RunTree)
						{
							// The tree stage follows the same rule as the chromosome stage.
							if (dc.PCValues["Tree"].message != string.Empty)
							{
								labelStatusTree.Text = dc.PCValues["Tree"].message;
								labelStatusTree.IsVisible = true;
							}
							else
							{
								labelStatusTree.Text = string.Empty;
								labelStatusTree.IsVisible = false;
								DNAProgressTree.IsVisible = false;
							}
						}
					}
					catch { }
				});
			}
			catch { }
		}

		/// <summary>
		/// Asks for confirmation, then syncs the selected kit through DoGFSyncWork using the cM
		/// range and the ICW and chromosome toggles, with the same cancel wiring as a gather.
		/// </summary>
		private async void GFSync_Click(object? sender, RoutedEventArgs e)
		{
			labelStatus.Foreground = Utilities.CommonFields.GreenTextColor;

			// The question names the enabled parts, e.g. "Sync Matches/ICW/Chromo for this kit?"
			// when both toggles are on.
			var ret = await this.DisplayAlert("Sync to GF",
				"Sync Matches" + (ToggleSwitchICW.IsChecked.GetValueOrDefault() ? "/ICW" : "") +
				(ToggleSwitchChromosome.IsChecked.GetValueOrDefault() ? "/Chromo" : "") + " for this kit?");
			
			if (ret)
			{
				if (profileList is null || comboProfile.SelectedIndex < 0 || comboProfile.SelectedIndex >= profileList.Count)
				{
					gridStatus.IsVisible = true;
					labelStatus.Text = "No profile selected. Please log in first and navigate to DNA Matches page.";
					labelStatus.Foreground = Utilities.CommonFields.RedTextColor;
					return;
				}

				Buttons_Off();
				
				var cancellationTokenSource = new CancellationTokenSource();
				_cancelWork = () => cancellationTokenSource.Cancel();
				
				ProfileItem pi = profileList[comboProfile.SelectedIndex];
				Progress<ProgressClass> progressReport = new Progress<ProgressClass>(i =>
				{
					float pct = (float)i.percent;
					gridStatus.IsVisible = true;
					labelStatus.Text = $"Syncing to GF {i.message} — {pct:N1}% complete ({i.cnt} of {i.tot})";
					DNAProgressBar.Value = pct / 100;
				});
				try
				{
					var token = cancellationTokenSource.Token;
					
					decimal min;
					decimal.TryParse(txtMin.Text, out min);
					dc!.mincM = min;

					decimal max;
					// Unlike a gather, min and max are not swapped when reversed, and max is
					// passed to DoGFSyncWork directly rather than set on the GatherMH instance.
					decimal.TryParse(txtMax.Text, out max);
					if (max == 0)
					{
						max = 99999;
					}
					
					await DoGFSyncWork(pi.guid, AppSettings.Instance.Token, token, progressReport, 
						min, max, ToggleSwitchICW.IsChecked.GetValueOrDefault(), ToggleSwitchChromosome.IsChecked.GetValueOrDefault());
				}
				catch (OperationCanceledException)
				{
					gridStatus.IsVisible = true;
					labelStatus.Text = "Canceled syncing to GF.";
					labelStatus.Foreground = Utilities.CommonFields.RedTextColor;
					Buttons_On();
					await Task.Yield();
					return;
				}
				catch (Exception ex)
				{
					await using (StreamWriter w = new StreamWriter(Path.Combine(AppSettings.Instance.DBFolder, "AncestryDebug.txt"), true))
					{
						await w.WriteLineAsync("Error syncing to GF — " + ex.Message);
					}
					gridStatus.IsVisible = true;
					labelStatus.Text = "Error syncing to GF";
					labelStatus.Foreground = Utilities.CommonFields.RedTextColor;
					Buttons_On();
					await Task.Yield();
					return;
				}
				gridStatus.IsVisible = true;
				labelStatus.Text = "Finished syncing data to GF.";
				labelStatus.Foreground = Utilities.CommonFields.GreenTextColor;
				Buttons_On();
				await Task.Yield();
			}

			return;
		}

		/// <summary>
		/// Runs the same report that Matches_Click starts after a successful gather when the
		/// auto-report toggle is on.
		/// </summary>
		private async void Report_Click(object? sender, RoutedEventArgs e)
		{
			await RunReport();
		}
	}
}
