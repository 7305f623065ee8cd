/*
 * Drives the MyHeritage gather page: event handlers read the toggles, text boxes and selected
 * profile, then pass the work to `dc` methods with a cancellation token and a progress callback
 * that updates the status label and bar. The `_cancelWork` delegate is shared state: each long
 * operation stores its own cancel action there, and `Cancel_Click` invokes whichever one is
 * current. `ExtractKitsFromDOM` runs script in the embedded browser, merges the kits it finds into
 * `dc.pil`, and rebuilds `profileList` and `comboProfile` in the same name order. `RunReport` and
 * `Reset_Click` index `profileList` by `comboProfile.SelectedIndex`, so they rely on that sort
 * order and on a profile being selected. The toggle handlers persist each switch's state to
 * `AppSettings.Instance`.
 */
using CommunityToolkit.Mvvm.Messaging;
using AlnoTro.Utilities;

using DatabaseCore;

using AlnoTro.Logging;


using AlnoTro.TemplatedControls;

using AlnoTro.ViewModels;




using DNAParse;


using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;

using Avalonia.Controls.ApplicationLifetimes;

using CSharpFunctionalExtensions;
using DotNetBrowser;
using DotNetBrowser.AvaloniaUi;
using DotNetBrowser.Dom;
using DotNetBrowser.Frames;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Zafiro.Avalonia;
using Zafiro.Avalonia.Dialogs;
using Avalonia.Platform;


namespace AlnoTro.Views.Gather;

public partial class MyHeritageGatherPage : UserControl
{
    private async Task RunReport()
    {
        // `Buttons_Off` comes before the first await, and each exit path below (cancel, error,
        // success) calls `Buttons_On` on its own, because the finally block only clears
        // `_cancelWork`.
        Buttons_Off();

        // Yielding lets the event loop process pending UI updates before the report setup
        // continues.
        await Task.Yield();

        try
        {
            // A fresh token source is made for each run, and `_cancelWork` captures it so
            // `Cancel_Click` cancels this run only.
            var source = new CancellationTokenSource();
            _cancelWork = () => source.Cancel();
            CancellationToken token = source.Token;

            // If nothing is selected, `SelectedIndex` is -1 and the list indexer throws
            // `ArgumentOutOfRangeException`, which the general catch below shows as a status
            // message.
            var pi = profileList[comboProfile.SelectedIndex];

            dc.RunChromo = ToggleSwitchChromosome.IsChecked.GetValueOrDefault();
            dc.RunICW = ToggleSwitchICW.IsChecked.GetValueOrDefault();

            dc.RunTree = ToggleSwitchTree.IsChecked.GetValueOrDefault();

            decimal mincM;
            decimal maxcM;
            // A failed parse leaves the value at 0, so an empty or non-numeric minimum means no
            // lower bound.
            decimal.TryParse(txtMin.Text, out mincM);
            dc.mincM = mincM;
            decimal.TryParse(txtMax.Text, out maxcM);
            // An empty, unparsable or zero maximum becomes 99999, in effect no upper bound; for
            // example min "20" and max "" give the range 20 to 99999.
            if (maxcM == 0.0M)
                maxcM = new decimal(99999.0);
            dc.maxcM = maxcM;

            // Reversed bounds are swapped rather than rejected; min "200" and max "50" become 50
            // to 200. The swap runs after the 99999 default, so min "500" with an empty max stays
            // 500 to 99999.
            if (dc.mincM > dc.maxcM)
            {
                decimal k = dc.mincM;
                dc.mincM = dc.maxcM;
                dc.maxcM = k;
            }

            labelStatus.Text = "Running reports...";
            labelStatus.Foreground = CommonFields.GreenTextColor;
            await Task.Yield();

            // `Progress<T>` posts the callback to the synchronization context captured when it is
            // constructed, so these control updates run there rather than on the worker. A report
            // of 42.5 percent shows "42.5%" in the label and sets the bar to 0.425, because the
            // bar uses a 0 to 1 scale.
            var progressReport = new Progress<ProgressClass>(i =>
            {
                var percent = (float)i.percent;
                gridStatus.IsVisible = true;
                labelStatus.Text = $"Running report {i.message} — {percent:N1}% complete ({i.cnt} of {i.tot})";
                DNAProgressBar.Value = percent / 100f;
            });

            // The bounds passed here are the normalized ones stored on `dc`, not the raw text box
            // values.
            await DoReportWork(pi.guid, token, progressReport, pi.name, dc.mincM, dc.maxcM, filter);
            await Task.Yield();
        }
        catch (OperationCanceledException)
        {
            // This catch must come before the general `Exception` catch, since
            // `OperationCanceledException` derives from `Exception` and would otherwise be handled
            // as an error.
            gridStatus.IsVisible = true;
            labelStatus.Text = "Canceled running reports.";
            labelStatus.Foreground = CommonFields.RedTextColor;
            Buttons_On();
            await Task.Yield();
            return;
        }
        catch (Exception exp)
        {
            // The error is appended to a text file in the database folder; `StreamWriter` in
            // append mode creates the file if it is missing.
            string outFile = Path.Combine(AppSettings.Instance.DBFolder, "MyHeritageDebug.txt");
            using (StreamWriter Line = new StreamWriter(outFile, true))
            {
                Line.WriteLine("Error running reports — " + exp.Message);
            }

            await Task.Yield();
            gridStatus.IsVisible = true;
            labelStatus.Text = exp.Message;
            labelStatus.Foreground = CommonFields.RedTextColor;
            // The buttons stay disabled for five seconds while the error message is shown.
            await Task.Delay(5000);
            Buttons_On();
            await Task.Yield();
            return;
        }
        finally
        {
            // Clearing the delegate on every path makes a later Cancel click a no-op once this run
            // has ended.
            _cancelWork = null;
        }

        // Reached only when `DoReportWork` completes without throwing; both catch blocks return
        // early.
        gridStatus.IsVisible = true;
        labelStatus.Text = "Finished creating MyHeritage reports.";
        labelStatus.Foreground = CommonFields.GreenTextColor;
        Buttons_On();
        await Task.Yield();
    }

    async Task DoMatchWork(string guid, CancellationToken token, IProgress<ProgressClass> progressReport)
    {
        await dc.GatherAdditionalDataBrowser(guid, token, progressReport);
    }

    async Task DoReportWork(string guid, CancellationToken token, IProgress<ProgressClass> progressReport,
        string name, decimal mincM, decimal maxcM, string? filter = null)
    {
        await dc.RunReports(guid, token, progressReport, name, mincM, maxcM, filter);
    }

    async Task DoGFSyncWork(string guid, string gfToken, CancellationToken token, IProgress<ProgressClass> progressReport,
        decimal mincM, decimal maxcM, bool includeICW, bool includeChromo)
    {
        // `Replace` swaps every occurrence, not only a leading one; for example "dnakit-ABC"
        // becomes "D-ABC".
        string gfGuid = guid.Replace("dnakit-", "D-");
        await dc.SyncToGF(gfGuid, gfToken, token, progressReport, mincM, maxcM, includeICW, includeChromo);
    }

    private static readonly string BROWSER_ID = "myheritage";

    private void Cancel_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // When no operation is running, `_cancelWork` is null and the click does nothing.
        if (_cancelWork != null)
            _cancelWork();
    }

    private void Reset_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The sender's first style class is passed to `dc.Reset`, so one handler can serve several
        // buttons that differ only by class; a button with no classes passes null.
        var btn = (Button)sender;
        var pi = profileList[comboProfile.SelectedIndex];
        dc.Reset(pi.guid, btn.Classes.FirstOrDefault());
    }

    private async void File_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Unlike `RunReport`, this handler sets the button states directly and re-enables them
        // after either outcome.
        buttonGatherMatches.IsEnabled = false;
        buttonCancel.IsEnabled = true;
        buttonFile.IsEnabled = false;

        labelStatus.Text = $"Loading files '{textMatch.Text}' and '{textChromo.Text}'...";
        labelStatus.Foreground = CommonFields.GreenTextColor;
        await Task.Yield();

        try
        {
            var source = new CancellationTokenSource();
            _cancelWork = () => source.Cancel();

            // During file loading, the progress callback shows only the message text and hides the
            // progress bar.
            var progressReport = new Progress<ProgressClass>(i =>
            {
                gridStatus.IsVisible = true;
                labelStatus.Text = i.message;
                DNAProgressBar.IsVisible = false;
            });

            var token = source.Token;

            await dc.LoadFiles(textMatch.Text, textChromo.Text, token, progressReport);

            labelStatus.Text = "Files loaded successfully.";
            labelStatus.Foreground = CommonFields.GreenTextColor;
        }
        catch (Exception exp)
        {
            gridStatus.IsVisible = true;
            labelStatus.Text = "Error loading files — " + exp.Message;
            labelStatus.Foreground = CommonFields.RedTextColor;
            await Task.Yield();
        }

        buttonGatherMatches.IsEnabled = true;
        buttonCancel.IsEnabled = false;
        buttonFile.IsEnabled = true;
        await Task.Yield();
    }

    async void OnMatchPick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var ofd = new OpenFileDialog();

        // `ShowAsync` returns null when the dialog is dismissed; only the first chosen path is
        // used.
        var result = await ofd.ShowAsync(this.VisualRoot as Avalonia.Controls.Window);

        if (result != null && result.Length > 0)
        {
            textMatch.Text = result.FirstOrDefault();
        }
    }

    async void OnChromoPick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var ofd = new OpenFileDialog();

        var result = await ofd.ShowAsync(this.VisualRoot as Avalonia.Controls.Window);

        // Same pattern as `OnMatchPick`, but it fills the chromosome file box.
        if (result != null && result.Length > 0)
        {
            textChromo.Text = result.FirstOrDefault();
        }
    }

    private void ToggleSwitchAutoReport_IsCheckedChanged(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Each toggle handler below mirrors one switch into its own setting, treating an
        // indeterminate state as false.
        AppSettings.Instance.MAutoReport = ToggleSwitchAutoReport.IsChecked.GetValueOrDefault();
    }

    private void ToggleSwitchChromosome_IsCheckedChanged(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        AppSettings.Instance.MGatherChromosome = ToggleSwitchChromosome.IsChecked.GetValueOrDefault();
    }

    private void ToggleSwitchICW_IsCheckedChanged(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        AppSettings.Instance.MGatherICW = ToggleSwitchICW.IsChecked.GetValueOrDefault();
    }

    private void ToggleSwitchTriag_IsCheckedChanged(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        AppSettings.Instance.MGatherTriag = ToggleSwitchTriag.IsChecked.GetValueOrDefault();
    }

    private void ToggleSwitchTree_IsCheckedChanged(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        AppSettings.Instance.MGatherTree = ToggleSwitchTree.IsChecked.GetValueOrDefault();
    }

    private void ToggleSwitchFTDNATrees_IsCheckedChanged(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        AppSettings.Instance.MGatherFTDNATrees = ToggleSwitchFTDNATrees.IsChecked.GetValueOrDefault();
    }

    /// <summary>
    /// Extracts kit information from the MyHeritage page DOM via JavaScript.
    ///
    /// Primary method: Reads window.clientData.preloaded_state.profileKit.profileKits
    /// Fallback: Scrapes the profile dropdown selector items from the DOM
    /// </summary>
    private async System.Threading.Tasks.Task ExtractKitsFromDOM()
    {
        try
        {
            // Before a browser exists there is nothing to read, so the method exits quietly.
            if (_browser == null)
                return;

            // JavaScript to extract kit info from clientData preloaded_state.
            // Primary source: window.clientData which MyHeritage sets in <head>.
            // Fallback: DOM scraping of profile dropdown selector items.
            const string jsScript = @"
                (function() {
                    var result = [];

                    // Primary source: window.clientData (most reliable)
                    if (window.clientData &&
                        window.clientData.preloaded_state &&
                        window.clientData.preloaded_state.profileKit &&
                        window.clientData.preloaded_state.profileKit.profileKits) {

                        var kits = window.clientData.preloaded_state.profileKit.profileKits;
                        var currentKit = window.clientData.preloaded_state.profileKit.currentKit;
                        var currentKitId = currentKit ? currentKit.id : '';

                        for (var i = 0; i < kits.length; i++) {
                            var kit = kits[i];
                            var kitId = kit.id ? kit.id.replace('dnakit-', '') : '';
                            var name = '';

                            // Try associated_individual first, then member
                            if (kit.associated_individual && kit.associated_individual.name) {
                                name = kit.associated_individual.name;
                            } else if (kit.member && kit.member.name) {
                                name = kit.member.name;
                            } else if (kit.name) {
                                name = kit.name;
                            }

                            if (name && kitId) {
                                result.push({
                                    name: name,
                                    kitId: kitId,
                                    isCurrent: kit.id === currentKitId
                                });
                            }
                        }

                        return JSON.stringify({ source: 'clientData', kits: result });
                    }

                    // Fallback: DOM scraping
                    // First get the current kit name from the header
                    var currentHeader = document.querySelector('.dropdown_header_container [data-automations=""ProfileDetailsName""]');
                    if (currentHeader && currentHeader.textContent) {
                        var name = currentHeader.textContent.trim();
                        name = name.replace(/, this is you$/, '').trim();
                        if (name) {
                            var urlParams = new URLSearchParams(window.location.search);
                            var kitId = urlParams.get('kitId') || '';
                            result.push({ name: name, kitId: kitId, isCurrent: true });
                        }
                    }

                    // Get all kits from the dropdown selector
                    var items = document.querySelectorAll('[data-automations=""kit_selector_item""]');
                    for (var i = 0; i < items.length; i++) {
                        var item = items[i];
                        var nameEl = item.querySelector('[data-automations=""ProfileDetailsName""]');
                        if (!nameEl) continue;

                        var name = nameEl.textContent.trim();
                        if (!name || result.some(function(r) { return r.name === name; })) continue;

                        var kitId = '';
                        var link = item.querySelector('a[href*=""kitId=""]');
                        if (link) {
                            var href = link.getAttribute('href');
                            var match = href.match(/kitId=([^&]+)/);
                            if (match) {
                                kitId = match[1];
                            }
                        }

                        result.push({ name: name, kitId: kitId, isCurrent: false });
                    }

                    return JSON.stringify({ source: 'dom', kits: result });
                })();
            ";

            var mainFrame = _browser.MainFrame;
            if (mainFrame == null)
                return;

            string? result = null;
            try
            {
                // The script returns a JSON string with a `source` tag and a `kits` array; script
                // errors are logged and abandon the extraction.
                result = await mainFrame.ExecuteJavaScript<string>(jsScript);
            }
            catch (Exception jsExec)
            {
                AppInsightsLogger.LogError(jsExec, AppInsightsLogger.ServiceArea.MyHeritageGather, "Error executing JavaScript in MyHeritage browser", "ExecuteJavaScript");
                return;
            }

            // A null or empty result, for example when the script returns nothing, leaves the
            // profile list unchanged.
            if (string.IsNullOrEmpty(result))
                return;

            // Parse the JSON result
            JObject parsed;
            try
            {
                parsed = JObject.Parse(result);
            }
            catch (Exception jsonParseEx)
            {
                AppInsightsLogger.LogError(jsonParseEx, AppInsightsLogger.ServiceArea.MyHeritageGather, "Error parsing JSON from JavaScript result", "ParseJavaScriptJSON");
                return;
            }

            var source = (string)parsed["source"];
            var kitsToken = parsed["kits"] as JArray;

            if (kitsToken == null || kitsToken.Count == 0)
                return;

            List<DomKitItem> kits;
            try
            {
                // Entries that cannot be mapped to `DomKitItem` make the whole batch be skipped
                // silently.
                kits = kitsToken.ToObject<List<DomKitItem>>();
            }
            catch (Exception)
            {
                return;
            }

            if (kits == null || kits.Count == 0)
                return;

            // Add discovered kits to the profile list
            if (dc == null)
                return;

            // `dc.pil` is created on demand so kits found on the page can populate an empty list.
            if (dc.pil == null)
                dc.pil = new List<ProfileItem>();

            // `added` becomes true for any change, including renames and GUID upgrades, because
            // each of them needs the combo box rebuilt.
            bool added = false;
            foreach (var kit in kits)
            {
                if (string.IsNullOrEmpty(kit.name))
                    continue;

                // Generate a kit-based GUID
                var newGuid = string.IsNullOrEmpty(kit.kitId)
                    ? $"dnakit-dom-{kit.name.GetHashCode():X8}"
                    : $"dnakit-{kit.kitId}";

                // Check if we already have this kit by GUID
                var existingByGuid = dc.pil.FirstOrDefault(p => p.guid == newGuid);
                // A GUID match never adds a duplicate; it only replaces placeholder names that
                // begin with "Kit " or equal "Current Kit".
                if (existingByGuid != null)
                {
                    // Update name if it was a placeholder from HTML scraping
                    if (existingByGuid.name.StartsWith("Kit ") || existingByGuid.name == "Current Kit")
                    {
                        existingByGuid.name = kit.name;
                        added = true;
                    }
                    continue;
                }

                // Check if we have this kit by name (may have a different GUID)
                var existingByName = dc.pil.FirstOrDefault(p =>
                    p.name.Equals(kit.name, StringComparison.OrdinalIgnoreCase));
                // The case-insensitive name match upgrades a hash-based GUID to the real kit-id
                // GUID once the page supplies an id, and otherwise keeps the existing entry as it
                // is.
                if (existingByName != null)
                {
                    // Update GUID if it was a placeholder
                    if (!string.IsNullOrEmpty(kit.kitId) && existingByName.guid.StartsWith("dnakit-dom-"))
                    {
                        existingByName.guid = newGuid;
                        added = true;
                    }
                    continue;
                }

                // Add new profile
                var newProfile = new ProfileItem
                {
                    name = kit.name,
                    guid = newGuid
                };
                // Reached only when neither the GUID nor the name matched an existing profile.
                dc.pil.Add(newProfile);
                added = true;
            }

            // Update UI on main thread if we added new profiles
            if (added)
            {
                // Control changes are posted to the UI thread, since the code after the awaits
                // above may not be running there.
                Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        // The combo items are the names in the same sorted order as `profileList`,
                        // which keeps `SelectedIndex` a valid index into `profileList`.
                        profileList = dc.pil.OrderBy(x => x.name).ToList();

                        var profiles = profileList.Select(pi => pi.name).ToList();
                        comboProfile.ItemsSource = profiles;

                        // The first profile is selected only when none was selected, so the user's
                        // current choice is kept.
                        if (profileList.Count > 0 && comboProfile.SelectedIndex < 0)
                        {
                            comboProfile.SelectedIndex = 0;
                        }

                        labelStatus.Text = $"Loaded {profileList.Count} profiles from page.";
                        labelStatus.Foreground = CommonFields.GreenTextColor;

                        Buttons_On();
                    }
                    catch (Exception)
                    {
                        // Ignore UI update errors
                    }
                });
            }
        }
        catch (Exception exp)
        {
            // Any other failure is logged and the page keeps its previous profile list.
            AppInsightsLogger.LogError(exp, AppInsightsLogger.ServiceArea.MyHeritageGather, "Error extracting kits from DOM", "ExtractKitsFromDOM");
        }
    }
}
