/*
 * Drives the FTDNA gather page, where the user logs in, picks a profile and then gathers matches,
 * runs reports or starts a sync for that profile. Login_Click creates the DNAParse.GatherFTDNA
 * object in dc and fills profileList. Every later handler reuses dc and takes the profile from
 * profileList at comboProfile's selected index. Each long operation puts a cancel delegate in
 * _cancelWork, which Cancel_Click invokes, and clears it in a finally block. Buttons_Off and
 * Buttons_On switch the controls between the running state and the idle state. The toggle switches
 * write their state straight into AppSettings.Instance.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using DatabaseCore;
using AlnoTro.Logging;
using AlnoTro.Services;
using AlnoTro.Utilities;
using AlnoTro.ViewModels;
using AlnoTro.ViewModels.Gather; // ViewModel provider
using Avalonia.Labs.Controls;
using DNAParse;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zafiro.Avalonia.Dialogs;
using AlnoTro.Views;
using System.Timers;

namespace AlnoTro.Views.Gather {

    public partial class FTDNAGatherPage : UserControl {

        /// <summary>
        /// Gatherer that Login_Click creates. It stays null until a login attempt, so the stats
        /// handler checks it, and the gather, report and reset handlers expect a login first.
        /// </summary>
        protected DNAParse.GatherFTDNA dc;

        /// <summary>
        /// Profiles sorted by name, in the same order as the names in comboProfile, so a combo
        /// index is also an index into this list.
        /// </summary>
        public List<ProfileItem> profileList;
        /// <summary>
        /// Cancels whichever operation is running. It is set when an operation starts and reset to
        /// null in that operation's finally block, so a press of Cancel while nothing is running
        /// does nothing.
        /// </summary>
        private Action? _cancelWork;

        /// <summary>
        /// Rows shown in the stats grid. The grid source wraps this collection, so a Clear or Add
        /// here updates the grid directly.
        /// </summary>
        public ObservableCollection<KitStat> ks { get; set; }

        private string filter = string.Empty; // store last filter so refresh reuses it

        /// <summary>
        /// Trimmed credentials from the last login attempt. GFSync_Click later passes username on
        /// to the sync work.
        /// </summary>
        public string username;
        public string password;

        /// <summary>
        /// Builds the idle UI before any login. Gathering and cancel stay disabled until
        /// Login_Click succeeds and calls Buttons_On.
        /// </summary>
        public FTDNAGatherPage() {
            InitializeComponent();
            DataContext = this;

            // Buttons_Off enables Cancel, so the two lines after it disable Cancel and Gather
            // again for the logged-out state.
            Buttons_Off();

            this.buttonGatherMatches.IsEnabled = false;
            this.buttonCancel.IsEnabled = false;

            // Stored FTDNA username and password prefill the text boxes. Any failure here is
            // ignored and leaves the boxes empty.
            try {
                UserName.Text = AppSettings.Instance.FUsername!;
                Password.Text = AppSettings.Instance.FPassword!;
            } catch { }

            this.ToggleSwitchRemember.IsChecked = AppSettings.Instance.FRememberMe;
            this.ToggleSwitchAutoReport.IsChecked = AppSettings.Instance.FAutoReport;

            this.ToggleSwitchChromosome.IsChecked = AppSettings.Instance.FGatherChromosome;
            this.ToggleSwitchICW.IsChecked = AppSettings.Instance.FGatherICW;
            this.ToggleSwitchTree.IsChecked = AppSettings.Instance.FGatherTree;

            RefreshFolderStatus();
            // The collection must exist before the grid source wraps it, because the source keeps
            // this instance and no later code replaces it.
            ks = [];
            // The kit's counts show in the stats grid, as on the other gather pages.
            stats.lstStats.Source = new Avalonia.Controls.FlatTreeDataGridSource<KitStat>(ks)
            {
                Columns =
                {
                    new Avalonia.Controls.Models.TreeDataGrid.TextColumn<KitStat, string>("Statistic", x => x.name, GridLength.Star),
                    new Avalonia.Controls.Models.TreeDataGrid.TextColumn<KitStat, string>("Count", x => x.size, GridLength.Star)
                }
            };

            // Load credential list
            LoadCredentialList();

            // DataContext is replaced here, so XAML bindings resolve against the view model and
            // not against the page set earlier. Login_Click reads its credential from this view
            // model's editor.
            this.ViewModel = new FtdnaGatherViewModel(UIServices.Instance);
            DataContext = ViewModel;
        }

        public FtdnaGatherViewModel ViewModel { get; set; }

        /// <summary>
        /// Refreshes the folder text each time the page is shown, so a change to the database
        /// folder or name made elsewhere appears here.
        /// </summary>
        protected override void OnLoaded(RoutedEventArgs e) {
            base.OnLoaded(e);
            RefreshFolderStatus();
        }

        private void RefreshFolderStatus() {
            lblFolder.Text = $"You are currently storing your data in '{AppSettings.Instance.DBFolder}' in database file '{AppSettings.Instance.DBName}'.";
        }

        /// <summary>
        /// Opens the credential page scoped to "FTDNA" through the main navigation router.
        /// </summary>
        private async void Credentials_Click(object sender, RoutedEventArgs e)
        {
            var credentialsPage = new AlnoTro.Views.CredentialPage("FTDNA");
            await MainViewModel.Instance.NavigationRouter.NavigateToAsync(credentialsPage);
        }

        /// <summary>
        /// Rebuilds the credential combo from AppSettings. Login_Click calls it again after saving
        /// credentials, so new or renamed entries appear without a restart.
        /// </summary>
        private void LoadCredentialList()
        {
            #pragma warning disable CS0618
            System.Console.WriteLine($"=== LoadCredentialList called ===");
            System.Console.WriteLine($"Total credentials in AppSettings: {AppSettings.Instance.Credentials.Count}");
            
            this.comboCredential.Items.Clear();
            // "Manual Entry" is always item 0. comboCredential_SelectedIndexChanged matches this
            // exact text to clear the boxes, so the two strings must stay the same.
            this.comboCredential.Items.Add("Manual Entry");
            
            // Add FTDNA credentials with Name if available
            foreach (var credential in AppSettings.Instance.Credentials
                .Where(x => x.Company == "FTDNA")
                .OrderBy(x => x.Name ?? x.Username))
            {
                System.Console.WriteLine($"Credential: Company='{credential.Company}', Username='{credential.Username}', Name='{credential.Name ?? "NULL"}', Password length={credential.Password?.Length ?? 0}");
                // A named credential shows as "Name (Username)", and one without a name shows the
                // bare username. The selection handler parses this format back.
                var displayText = !string.IsNullOrWhiteSpace(credential.Name) 
                    ? $"{credential.Name} ({credential.Username})"
                    : credential.Username;
                System.Console.WriteLine($"  -> Display text: '{displayText}', IsNullOrWhiteSpace(Name)={string.IsNullOrWhiteSpace(credential.Name)}");
                this.comboCredential.Items.Add(displayText);
            }
            
            System.Console.WriteLine($"=== LoadCredentialList complete, added {this.comboCredential.Items.Count - 1} credentials ===");
            
            // Select first credential if any exist, otherwise "Manual Entry"
            try
            {
                if (this.comboCredential.Items.Count >= 1)
                {
                    this.comboCredential.SelectedIndex = 1; // First credential (after "Manual Entry")
                }
                else
                {
                    this.comboCredential.SelectedIndex = 0; // "Manual Entry"
                }
            }
            catch
            {
                this.comboCredential.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Copies the chosen credential into the UserName and Password boxes, or clears them for
        /// "Manual Entry".
        /// </summary>
        private void comboCredential_SelectedIndexChanged(object sender, SelectionChangedEventArgs e)
        {
            #pragma warning disable CS0618
            // With nothing selected, the handler picks index 0 and returns. Setting that index can
            // raise this handler again, this time with a selection.
            if (comboCredential.SelectedItem == null)
            {
                // Default to first item if nothing selected
                if (comboCredential.Items != null && comboCredential.Items.Count >= 1)
                {
                    comboCredential.SelectedIndex = 0;
                }
                return;
            }

            // Manual entry clears both boxes so the user types fresh values.
            if (comboCredential.SelectedItem.ToString() == "Manual Entry")
            {
                this.UserName.Text = string.Empty;
                this.Password.Text = string.Empty;
                return;
            }

            // Extract username from display text (could be "Name (Username)" or just "Username")
            var displayText = comboCredential.SelectedItem.ToString();
            var usernameToFind = displayText;
            
            // If it has format "Name (Username)", extract the username part
            var startIdx = displayText.LastIndexOf('(');
            var endIdx = displayText.LastIndexOf(')');
            if (startIdx > 0 && endIdx > startIdx)
            {
                usernameToFind = displayText.Substring(startIdx + 1, endIdx - startIdx - 1);
            }

            // Look up by username
            var credential = AppSettings.Instance.Credentials
                .Where(x => x.Company == "FTDNA" && x.Username == usernameToFind)
                .FirstOrDefault();

            if (credential != null)
            {
                this.UserName.Text = credential.Username;
                this.Password.Text = credential.Password;
            }
        }

        /// <summary>
        /// Refills the stats grid for the selected profile by calling dc.GatherStats with that
        /// profile's guid. Errors are logged and leave the grid empty, because it was cleared
        /// first.
        /// </summary>
        private async void comboProfile_SelectedIndexChanged(object sender, SelectionChangedEventArgs e)
        {
            #pragma warning disable CS0618
            // The selected kit's counts are shown once a login has made the gatherer.
            try
            {
                ks.Clear();
                // Before login dc is null. While the combo's items are being replaced the index
                // can be -1, so both cases skip the fetch.
                if (dc != null && profileList != null && comboProfile.SelectedIndex >= 0 && comboProfile.SelectedIndex < profileList.Count)
                    foreach (var stat in await dc.GatherStats(profileList[comboProfile.SelectedIndex].guid)) ks.Add(stat);
            }
            catch (System.Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.GATHER, "Error gathering FTDNA statistics", "GatherStats");
            }
        }

        #pragma warning disable CS0618
        /// <summary>
        /// Logs in, optionally saves the credential, loads the profiles and enables gathering. The
        /// inner catch reports profile-loading problems with a generic message. The outer catch
        /// reports cancellation or any earlier exception's own message.
        /// </summary>
        private async void Login_Click(object sender, RoutedEventArgs e) 
        {
            try
            {
                gridStatus.IsVisible = true;
                labelStatus.Text = "Logging into FTDNA... (Please be patient.)";
                labelStatus.Foreground = CommonFields.GreenTextColor;
                // Yielding lets the dispatcher render the status text before the slow login
                // starts.
                await Task.Yield();

                // Use the selected credential from the viewer/editor
                var selected = ViewModel.CredentialsEditor.SelectedCredential;
                username = selected?.Username?.Trim();
                password = selected?.Password?.Trim();

                if (!AlnoTro.Utilities.CommonUtility.IsUserAndPasswordValid(username, password))
                {
                    labelStatus.Text = "Please, select a credential first";
                    labelStatus.Foreground = CommonFields.RedTextColor;
                    return;
                }
                    
                // Each operation gets its own token source, and only the delegate in _cancelWork
                // can cancel it.
                var cts = new CancellationTokenSource();
                _cancelWork = () => cts.Cancel();
                var safeToken = cts.Token;

                // A new gatherer is created on every login attempt and replaces any earlier one,
                // along with its profile data.
                dc = new DNAParse.GatherFTDNA(AppSettings.Instance.DBFolder, AppSettings.Instance.DBName, AppSettings.Instance.Token);

                // Wire up 2FA prompt dialog (modal over main window)
                var ownerWindow = this.VisualRoot as Avalonia.Controls.Window;
                // GatherFTDNA calls this when the site asks for a verification code. The dialog
                // has to be created on the UI thread, so the call is marshalled there. The result
                // is the dialog's task, which is awaited in turn.
                dc.TwoFactorPromptAsync = async (challenge, ct) =>
                {
                    // Must run on UI thread
                    return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        return FtdnaTwoFactorDialog.PromptAsync(ownerWindow, challenge.VerificationCodeEmail, ct);
                    });
                };

                // A false result means the login was refused. dc.ErrorMsg then supplies the
                // message when it is not blank.
                bool loggedIn = await dc.Login(username, password, safeToken, false);
                if (!loggedIn)
                {
                    labelStatus.Text = string.IsNullOrWhiteSpace(dc.ErrorMsg) ? "Login failed." : dc.ErrorMsg;
                    labelStatus.Foreground = CommonFields.RedTextColor;
                    // Buttons_Off keeps Gather and Report disabled after a failed login.
                    Buttons_Off();
                    return;
                }

                try
                {
                    labelStatus.Text = "Login successful.";
                    labelStatus.Foreground = CommonFields.GreenTextColor;
                    await Task.Yield();

                    // Get existing kit name from database before updating AppSettings
                    string? kitName = null;
                    // The kit name is read before the credential is saved, so the stored
                    // credential can carry it as its display name. A lookup failure is only
                    // logged, and the credential is saved without a name.
                    try
                    {
                        var cm = await Database.Get();
                        System.Console.WriteLine("Looking up kit with eKit: " + dc.eKit);
                        var kitInDb = await cm.GetKitByGuid("FTDNA", dc.eKit);
                        if (kitInDb != null)
                        {
                            kitName = kitInDb.name;
                            System.Console.WriteLine("Found kit name: " + kitName);
                        }
                        else
                        {
                            System.Console.WriteLine("Kit not found in database");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        AppInsightsLogger.LogInfo(
                            AppInsightsLogger.ServiceArea.GATHER,
                            "Error getting kit name: " + ex.Message,
                            "GetKitName"
                        );
                        kitName = null;
                    }

                    // The remember flag is stored whatever happens next, and credentials are added
                    // or updated only when it is on.
                    AppSettings.Instance.FRememberMe = ToggleSwitchRemember.IsChecked ?? false;
                    if (ToggleSwitchRemember.IsChecked == true)
                    {
                        // Find existing credential by username
                        var existingCred = AppSettings.Instance.Credentials
                            .Where(x => x.Company == "FTDNA" && x.Username == username)
                            .FirstOrDefault();

                        // An existing entry for this username is updated in place, so logging in
                        // again never adds a duplicate.
                        if (existingCred == null)
                        {
                            // Create new credential if it doesn't exist
                            if (username != null && password != null)
                            {
                                System.Console.WriteLine($"Creating new credential for {username} with name: {kitName}");
                                AppSettings.Instance.Credentials.Add(new DNA_Credential { Company = "FTDNA", Username = username, Password = password, Name = kitName });
                            }
                        }
                        else
                        {
                            // Update existing credential with new login and kitName
                            System.Console.WriteLine($"Updating existing credential for {username} with name: {kitName}");
                            existingCred.Password = password;
                            existingCred.Name = kitName;
                        }
                        
                        // Save settings to persist credentials
                        try
                        {
                            // A failed save is ignored. The credential stays in memory for this
                            // session.
                            AppSettings.Instance.SaveSettings();
                        }
                        catch
                        {
                            // Settings save failed, but credential data is in memory - not critical for login success
                        }
                    }

                    // Reload credential list to show updated names
                    LoadCredentialList();

                    labelStatus.Text = "Login successful. Gathering profiles...";
                    await Task.Yield();

                    // GatherProfiles fills dc.pil. The sorted copy decides the order of both
                    // profileList and the combo names.
                    await dc.GatherProfiles();
                    profileList = dc.pil.OrderBy(x => x.name).ToList();

                    var names = new List<string>();
                    foreach (var pi in profileList) {
                        names.Add(pi.name);
                    }

                    this.comboProfile.ItemsSource = names;
                    // Selecting the first profile gives the stats handler and the later gather a
                    // valid index into profileList.
                    comboProfile.SelectedIndex = 0;

                    // Shows the kit identifier the gatherer reports for this login.
                    this.textGMP.Text = dc.eKit;
                    labelStatus.Text = "You are logged into FTDNA.";
                    await Task.Yield();

                    // Buttons_On enables gathering and reports. ToggleLogin flips the login
                    // expander, collapsing it after a successful login.
                    Buttons_On();
                    ToggleLogin();
                } catch (OperationCanceledException) {
                    // Rethrown to the outer handler, which reports it as a cancel, so cancellation
                    // is not shown as a login problem.
                    throw;  // Let outer handler deal with it
                } catch (System.Exception ex) {
                    // Failures after a successful login, such as loading profiles, get this
                    // generic message, and the gather buttons stay disabled.
                    labelStatus.Text = "Problem accessing FTDNA. Please retry later.";
                    labelStatus.Foreground = CommonFields.RedTextColor;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation at any stage, including the rethrow from the inner try, ends here.
                labelStatus.Text = "Canceled logging into FTDNA.";
                labelStatus.Foreground = CommonFields.RedTextColor;
            }
            catch (System.Exception ex2)
            {
                // Errors before or during dc.Login show the exception's own message.
                labelStatus.Text = ex2.Message;
                labelStatus.Foreground = CommonFields.RedTextColor;
            }
            finally
            {
                // The token source from this attempt can no longer be canceled through the Cancel
                // button.
                _cancelWork = null;
            }
        } // end of Login_Click

        /// <summary>
        /// Running state: blocks the gather, report, reset and sync actions, enables Cancel and
        /// shows the main progress bar.
        /// </summary>
        private void Buttons_Off() {
            gridStatus.IsVisible = true;

            this.buttonGatherMatches.IsEnabled = false;
            this.buttonRunReport.IsEnabled = false;
            this.buttonCancel.IsEnabled = true;

            DNAProgressBar.IsVisible = true;
            DNAProgressBar.Foreground = CommonFields.GreenFillColor;

            buttonResetChromosome.IsEnabled = false;
            buttonResetICW.IsEnabled = false;
            buttonResetTree.IsEnabled = false;
            buttonSyncToGF.IsEnabled = false;
        }

        /// <summary>
        /// Idle state: re-enables the actions and hides every progress bar and sub-status label
        /// that a run may have shown.
        /// </summary>
        private void Buttons_On() {
            gridStatus.IsVisible = true;

            this.buttonGatherMatches.IsEnabled = true;
            this.buttonRunReport.IsEnabled = true;
            this.buttonCancel.IsEnabled = false;

            labelRemaining.IsVisible = false;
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
            // Sync needs a stored token, so the sync button stays disabled without one.
            if (!string.IsNullOrEmpty(AppSettings.Instance.Token)) {
                buttonSyncToGF.IsEnabled = true;
            }
        }

        /// <summary>
        /// Runs a full match gather for the selected profile. Every outcome, whether success,
        /// cancel or error, then tries to update the kit summary for that profile. Only a
        /// successful run goes on to the optional auto-report.
        /// </summary>
        private async void Matches_Click(object sender, RoutedEventArgs e) {
            MainViewModel.Instance.MarkFirstGatherStarted();
            AppInsightsLogger.LogInfo(AppInsightsLogger.ServiceArea.GATHER, "Gather started", "Matches_Click");

            Buttons_Off();

            labelStatus.Text = "Gathering FTDNA data...";
            labelStatus.Foreground = CommonFields.GreenTextColor;
            await Task.Yield();

            // guid stays null only if an exception comes before the profile lookup, and in that
            // case the summary update is skipped.
            string? guid = null;

            try {
                // These defaults are replaced below by the parsed text box values.
                decimal mincM = 0;
                decimal maxcM = 99999;

                // Initialize the timing variables
                DateTime startTime = DateTime.UtcNow;
                DateTime lastTimeOne = DateTime.UtcNow;
                DateTime lastTimeTen = DateTime.UtcNow;

                // Integer percentage seen at the previous progress callback, used to notice when
                // the whole percent has advanced.
                int prevOne = 1;
                int prevTen = 10;

                TimeSpan timeSpentOne = TimeSpan.FromSeconds(0);
                TimeSpan timeSpentTen = TimeSpan.FromSeconds(0);

                var cts = new CancellationTokenSource();
                _cancelWork = () => cts.Cancel();

                // Progress<T> runs this callback on the UI thread, which it was created on, so it
                // can set labels directly.
                var progressReport = new Progress<ProgressClass>(i => {
                    float perc = (float)i.percent;

                    labelStatus.Text = $"{i.message} — {perc:N1}% complete ({i.cnt:N0} of {i.tot:N0})";
                    DNAProgressBar.Value = (double)perc;

                    //use timers to estimate time remaining
                    try
                    {
                        // The base estimate scales elapsed time to the remaining share. For
                        // example, 60 s elapsed at 20% gives 60 / 20 * 80 = 240 s. The adjustments
                        // below then add half of the last measured interval times 100, or times 10
                        // past 10%.
                        TimeSpan timeElapsed = DateTime.UtcNow - startTime;

                        // Calculate the remaining time
                        double timeRemaining = (timeElapsed.TotalSeconds / perc) * (100 - perc);

                        // For longer processes
                        if (perc > 1)
                        {
                            // timeSpentOne is re-measured only when the whole percentage has risen
                            // since the last callback. Otherwise the previous interval is reused.
                            if ((int)perc > prevOne)
                            {
                                timeSpentOne = DateTime.UtcNow - lastTimeOne;
                                lastTimeOne = DateTime.UtcNow;
                            }
                            timeRemaining += (timeSpentOne.TotalSeconds * 100) / 2; // Adjust based on recent iterations
                            prevOne = (int)perc;
                        }

                        if (perc > 10)
                        {
                            // This block runs only past 10%, and it adds the interval since
                            // lastTimeTen was last reset.
                            if ((int)perc + 9 > prevTen)
                            {
                                timeSpentTen = DateTime.UtcNow - lastTimeTen;
                                lastTimeTen = DateTime.UtcNow;
                            }
                            timeRemaining += (timeSpentTen.TotalSeconds * 10) / 2; // Adjust based on larger iteration blocks
                            prevTen = (int)perc;
                        }

                        // Only update the UI if we have a valid time remaining
                        if (!double.IsInfinity(timeRemaining))
                        {
                            // At 0% the division gives infinity, which the check above filters
                            // out. Any other bad value, such as NaN, throws in FromSeconds and is
                            // swallowed by the empty catch.
                            TimeSpan time = TimeSpan.FromSeconds(timeRemaining);
                            if (time.Days > 0)
                            {
                                labelRemaining.Text = $"Time remaining is {time:d\\.hh\\:mm\\:ss}.";
                            }
                            else
                            {
                                labelRemaining.Text = $"Time remaining is {time:hh\\:mm\\:ss}.";
                            }

                            labelRemaining.IsVisible = true;
                        }
                    }
                    catch { }
                });

                var safeToken = cts.Token;

                // If no profile is selected or profiles were never loaded, pi becomes null and
                // guid becomes empty instead of throwing out of the handler.
                ProfileItem? pi = null;
                try {
                    pi = profileList![comboProfile.SelectedIndex];
                    guid = pi.guid;
                } catch {
                    pi = null;
                    guid = string.Empty;
                }

                // The toggle switches decide which extra passes the gatherer runs. The ICW
                // progress row is shown up front only when that pass is on.
                dc.RunChromo = ToggleSwitchChromosome.IsChecked ?? false;
                dc.RunICW = ToggleSwitchICW.IsChecked ?? false;
                if (dc.RunICW) {
                    DNAProgressICW.IsVisible = true;
                    labelStatusICW.IsVisible = true;
                }

                dc.RunTree = ToggleSwitchTree.IsChecked ?? false;

                // A failed parse leaves 0. A max of 0 means no upper limit and becomes 99999, so
                // an empty min and max gather from 0 to 99999 cM.
                decimal.TryParse(txtMin.Text, out mincM);
                dc.mincM = mincM;

                decimal.TryParse(txtMax.Text, out maxcM);
                if (maxcM == 0) { maxcM = 99999; }

                dc.maxcM = maxcM;

                decimal chromoMin;
                decimal.TryParse(this.txtMinChromo.Text, out chromoMin);
                dc.ChromoCm = chromoMin;

                // A reversed range is swapped, so min 200 and max 100 gather from 100 to 200 cM.
                if (dc.mincM > dc.maxcM) {
                    decimal tmpcM = dc.mincM;
                    dc.mincM = dc.maxcM;
                    dc.maxcM = tmpcM;
                }

                using System.Timers.Timer timer = new System.Timers.Timer(2000);
                // The 2-second timer polls the gatherer's sub-task progress through GetStatus. The
                // using declaration disposes it when the try block exits, on every exit path.
                timer.Elapsed += GetStatus;
                timer.AutoReset = true;
                timer.Enabled = true;

                try {
                    // Cancellation from the token surfaces here as OperationCanceledException. The
                    // timer is stopped and the exception rethrown so the outer handler treats it
                    // as a cancel.
                    await DoMatchWork(guid!, safeToken, progressReport);
                    await Task.Yield();
                } catch (OperationCanceledException) {
                    // The timer is stopped before the rethrow, so GetStatus stops posting while
                    // the cancel handling runs.
                    timer.Enabled = false;
                    throw;
                } catch (System.Exception e2) {
                    timer.Enabled = false;

                    gridStatus.IsVisible = true;
                    labelStatus.Text = e2.Message;
                    labelStatus.Foreground = CommonFields.RedTextColor;
                    await Task.Yield();
                }
            }
            catch (OperationCanceledException)
            {
                // A canceled run still updates the kit summary, so the partial results count in
                // it.
                gridStatus.IsVisible = true;
                labelStatus.Text = "Canceled gathering FTDNA data.";
                labelStatus.Foreground = CommonFields.RedTextColor;
                
                // Update kit summary rollup table for this guid (partial results)
                labelStatus.Text = "Updating kit summary...";
                await Task.Yield();
                // The summary update runs under its own try, so a database failure is only logged
                // and the cancel path still restores the buttons.
                if (guid != null)
                {
                    try
                    {
                        var db = await Database.Get();
                        await db.UpdateKitSummary("FTDNA", guid);
                    }
                    catch (Exception updateEx)
                    {
                        AppInsightsLogger.LogError(updateEx, AppInsightsLogger.ServiceArea.DATABASE, 
                            "Failed to update kit summary rollup table after cancel", "UpdateKitSummary");
                    }
                }
                
                labelStatus.Text = "Canceled gathering FTDNA data.";
                
                // The delay keeps the buttons disabled for five seconds while the cancel message
                // stays visible.
                await Task.Delay(5000);
                Buttons_On();
                await Task.Yield();
                // As after an error: the success message and auto-report below are not for a canceled run.
                return;
            } catch (System.Exception e1) {
                // Any other failure is logged, then handled like a cancel: partial results are
                // summarized and the buttons are restored after a five-second pause.
                AppInsightsLogger.LogError(e1, AppInsightsLogger.ServiceArea.GATHER, "Error gathering FTDNA data", "GatherFTDNAData");
                
                gridStatus.IsVisible = true;
                labelStatus.Text = "Error gathering FTDNA data.";
                labelStatus.Foreground = CommonFields.RedTextColor;
                
                // Still try to update kit summary to include any partial results
                labelStatus.Text = "Updating kit summary...";
                await Task.Yield();
                if (guid != null)
                {
                    try
                    {
                        var db = await Database.Get();
                        await db.UpdateKitSummary("FTDNA", guid);
                    }
                    catch (Exception updateEx)
                    {
                        AppInsightsLogger.LogError(updateEx, AppInsightsLogger.ServiceArea.DATABASE, 
                            "Failed to update kit summary rollup table after error", "UpdateKitSummary");
                    }
                }
                
                labelStatus.Text = "Error gathering FTDNA data.";
                await Task.Delay(5000);
                Buttons_On();
                await Task.Yield();
                return;
            } finally {
                _cancelWork = null;
            }

            // Reached only on success, because both catch blocks return.
            gridStatus.IsVisible = true;
            labelStatus.Text = "Finished gathering FTDNA data.";
            
            // Update kit summary rollup table for this guid
            labelStatus.Text = "Updating kit summary...";
            await Task.Yield();
            if (guid != null)
            {
                try
                {
                    var db = await Database.Get();
                    await db.UpdateKitSummary("FTDNA", guid);
                }
                catch (Exception updateEx)
                {
                    AppInsightsLogger.LogError(updateEx, AppInsightsLogger.ServiceArea.DATABASE, 
                        "Failed to update kit summary rollup table", "UpdateKitSummary");
                }
            }
            
            labelStatus.Text = "Finished gathering FTDNA data.";
            Buttons_On();
            await Task.Yield();

            // Auto-report runs with the same gatherer and the same profile selection just
            // gathered.
            if (ToggleSwitchAutoReport.IsChecked ?? false) {
                await RunReport();
            }
        }

        /// <summary>
        /// Timer callback, which runs off the UI thread. It reads dc.PCValues and posts the UI
        /// changes to the dispatcher. Each posted lambda has its own try, because it runs later,
        /// outside this method's try block.
        /// </summary>
        private void GetStatus(Object? source, System.Timers.ElapsedEventArgs e) {

            try {
                // A negative ICW total skips the update. A total of 0 hides the ICW row, and a
                // positive total shows it.
                if (dc.PCValues["ICW"].tot >= 0) {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => {
                        labelStatusICW.Text = dc.PCValues["ICW"].message;
                        if (dc.PCValues["ICW"].tot > 0) {
                            DNAProgressICW.IsVisible = true;
                            // Shows the percentage done. For example, cnt 30 of tot 120 sets the
                            // bar to 25.
                            DNAProgressICW.Value = 100.0 * dc.PCValues["ICW"].cnt / dc.PCValues["ICW"].tot;
                            labelStatusICW.IsVisible = true;
                        } else {
                            DNAProgressICW.IsVisible = false;
                            labelStatusICW.IsVisible = false;
                            DNAProgressICW.Value = 0;
                        }
                    });
                }

                // The chromosome label is shown only while the gatherer has a message for that
                // pass. An empty message hides both the label and its progress bar.
                Avalonia.Threading.Dispatcher.UIThread.Post(() => {
                    try {
                        if (dc.RunChromo) {
                            if (dc.PCValues["Chromosome"].message != string.Empty) {
                                labelStatusChromo.Text = dc.PCValues["Chromosome"].message;
                                labelStatusChromo.IsVisible = true;
                            } else {
                                labelStatusChromo.Text = string.Empty;
                                labelStatusChromo.IsVisible = false;
                                DNAProgressChromo.IsVisible = false;
                            }
                        }
                    } catch { }
                });

                Avalonia.Threading.Dispatcher.UIThread.Post(() => {
                    try {
                        if (dc.RunTree) {
                            if (dc.PCValues["Tree"].message != string.Empty) {
                                labelStatusTree.Text = dc.PCValues["Tree"].message;
                                labelStatusTree.IsVisible = true;
                            } else {
                                labelStatusTree.Text = string.Empty;
                                labelStatusTree.IsVisible = false;
                            }
                        }
                    } catch { }
                });
            } catch {
            }
        }

        /// <summary>
        /// Asks for confirmation, then runs the sync for the selected profile with the chosen cM
        /// range and the ICW and chromosome options taken from the gather toggles.
        /// </summary>
        private async void GFSync_Click(object sender, RoutedEventArgs e) {
            labelStatus.Foreground = CommonFields.GreenTextColor;
            bool syncICW = ToggleSwitchICW.IsChecked ?? false;
            bool syncChromo = ToggleSwitchChromosome.IsChecked ?? false;

            // The prompt lists the selected parts. With ICW on and chromosome off it reads "Sync
            // Matches/ICW for this kit?", and declining does nothing.
            if (await this.DisplayAlert("Sync to GF", $"Sync Matches{(syncICW ? "/ICW" : "")}{(syncChromo ? "/Chromo" : "")} for this kit?")) {
                Buttons_Off();

                var cts = new CancellationTokenSource();
                _cancelWork = () => cts.Cancel();

                // The profile index comes from the combo, so this handler expects profiles to have
                // been loaded by a login.
                var profileIdx = comboProfile.SelectedIndex;
                var pi = profileList![profileIdx];

                var progressReport = new Progress<ProgressClass>(i => {
                    float perc = (float)i.percent;
                    gridStatus.IsVisible = true;
                    labelStatus.Text = $"Syncing to GF {i.message} — {perc:N1}% complete ({i.cnt} of {i.tot})";
                    DNAProgressBar.Value = (double)(perc / 100);
                });

                try {
                    var safeToken = cts.Token;

                    // The range rules match the gather: a failed parse gives 0, and a max of 0
                    // becomes 99999.
                    decimal min;
                    decimal.TryParse(txtMin.Text, out min);
                    dc.mincM = min;

                    decimal max;
                    decimal.TryParse(txtMax.Text, out max);
                    if (max == 0) { max = 99999; }

                    await DoGFSyncWork(username!, AppSettings.Instance.Token!, safeToken, progressReport,
                        min, max, syncICW, syncChromo);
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
                catch (System.Exception ex)
                {
                    AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.GATHER, "Error syncing FTDNA data to ElvoNo", "SyncToElvoNo");
                    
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
        }
        #pragma warning restore CS0618

        /// <summary>
        /// Report button entry point. The auto-report after a gather calls the same RunReport.
        /// </summary>
        private async void Report_Click(object sender, RoutedEventArgs e) {
            await RunReport();
        }

        /// <summary>
        /// Runs the reports for the selected profile with the current toggles, cM range and last
        /// filter. On an error it shows the exception's message for five seconds before restoring
        /// the buttons.
        /// </summary>
        private async Task RunReport() {
            Buttons_Off();
            await Task.Yield();

            try {
                decimal mincM = 0;
                decimal maxcM = 0;

                string guid = string.Empty;

                var cts = new CancellationTokenSource();
                _cancelWork = () => cts.Cancel();

                var safeToken = cts.Token;

                ProfileItem? pi = null;
                try {
                    // A missing selection gives a null pi. The pi!.name below then throws, and the
                    // general catch reports that error.
                    pi = profileList![comboProfile.SelectedIndex];
                    guid = pi.guid;
                } catch {
                    pi = null;
                    guid = string.Empty;
                }

                dc.RunChromo = ToggleSwitchChromosome.IsChecked ?? false;
                dc.RunICW = ToggleSwitchICW.IsChecked ?? false;
                dc.RunTree = ToggleSwitchTree.IsChecked ?? false;
                // The cM parsing and swap follow the same rules as the gather.
                decimal.TryParse(txtMin.Text, out mincM);
                dc.mincM = mincM;
                decimal.TryParse(txtMax.Text, out maxcM);
                if (maxcM == 0) { maxcM = 99999; }

                dc.maxcM = maxcM;

                if (dc.mincM > dc.maxcM) {
                    decimal tmpcM = dc.mincM;
                    dc.mincM = dc.maxcM;
                    dc.maxcM = tmpcM;
                }

                labelStatus.Text = "Running reports...";
                labelStatus.Foreground = CommonFields.GreenTextColor;
                await Task.Yield();

                var progressReport = new Progress<ProgressClass>(i => {
                    float perc = (float)i.percent;
                    gridStatus.IsVisible = true;
                    labelStatus.Text = $"Running report {i.message} — {perc:N1}% complete ({i.cnt} of {i.tot})";
                    DNAProgressBar.Value = (double)(perc / 100);
                });

                // The profile's display name is passed along with its guid to the report.
                await DoReportWork(guid!, safeToken, progressReport, pi!.name, mincM, maxcM, filter);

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
            catch (System.Exception ex)
            {
                AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.GATHER, "Error running FTDNA reports", "RunReports");
                await Task.Yield();
                
                // Display the error directly - the exception already has a friendly message
                gridStatus.IsVisible = true;
                labelStatus.Text = ex.Message;
                labelStatus.Foreground = CommonFields.RedTextColor;
                
                // The pause keeps the error visible before Buttons_On restores the idle state.
                await Task.Delay(5000);

                Buttons_On();
                await Task.Yield();
                return;
            }
            finally
            {
                _cancelWork = null;
            }

            gridStatus.IsVisible = true;
            labelStatus.Text = "Finished creating FTDNA reports.";
            labelStatus.Foreground = CommonFields.GreenTextColor;

            Buttons_On();
            await Task.Yield();
        }

        /// <summary>
        /// Thin wrapper over dc.GatherMatches. Cancellation and errors propagate to Matches_Click.
        /// </summary>
        private async Task DoMatchWork(string guid, CancellationToken token, IProgress<ProgressClass> progressReport) {
            await dc.GatherMatches(guid, token, progressReport);
        }

        /// <summary>
        /// Thin wrapper over dc.RunReports that passes the range and filter through unchanged.
        /// </summary>
        private async Task DoReportWork(string guid, CancellationToken token, IProgress<ProgressClass> progressReport, string name,
            decimal mincM, decimal maxcM, string? filter = null) {
            await dc.RunReports(guid, token, progressReport, name, mincM, maxcM, filter);
        }
        
        private async Task DoGFSyncWork(string guid, string gfToken, CancellationToken token,
            IProgress<ProgressClass> progressReport, decimal mincM, decimal maxcM, bool includeICW, bool includeChromo) {
            await Task.CompletedTask; // Placeholder for GF sync implementation
        }

        /// <summary>
        /// Cancels whichever operation set _cancelWork most recently.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) {
            _cancelWork?.Invoke();
        }

        /// <summary>
        /// Each reset button's first style class names what to reset for the selected profile. Any
        /// failure, including having no profile, is ignored.
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e) {
            try {
                Button btn = (Button)sender;
                var pi = profileList![comboProfile.SelectedIndex];

                dc.Reset(pi.guid, btn.Classes.FirstOrDefault()!);
            } catch { }
        }

        /// <summary>
        /// Flips the login expander between expanded and collapsed.
        /// </summary>
        private void ToggleLogin() {
            LoginArea.IsExpanded = !LoginArea.IsExpanded;
        }

        // Event handlers for ToggleSwitch state changes
        private void ToggleSwitchAutoReport_IsCheckChanged(object sender, RoutedEventArgs e) {
            // Each toggle writes its state to AppSettings.Instance at once, so the next visit to
            // the page starts with the same choices.
            AppSettings.Instance.FAutoReport = ToggleSwitchAutoReport.IsChecked ?? false;
        }

        private void ToggleSwitchChromosome_IsCheckChanged(object sender, RoutedEventArgs e) {
            AppSettings.Instance.FGatherChromosome = ToggleSwitchChromosome.IsChecked ?? false;
        }

        private void ToggleSwitchICW_IsCheckChanged(object sender, RoutedEventArgs e) {
            AppSettings.Instance.FGatherICW = ToggleSwitchICW.IsChecked ?? false;
        }

        private void ToggleSwitchTree_IsCheckChanged(object sender, RoutedEventArgs e) {
            AppSettings.Instance.FGatherTree = ToggleSwitchTree.IsChecked ?? false;
        }
    }
}
