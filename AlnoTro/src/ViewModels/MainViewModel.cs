/*
 * Drives the app's main shell. The constructor sets up navigation, builds the welcome text, wires
 * commands and refreshes the onboarding checklist. It then configures telemetry and starts an
 * update check. The update check reads a remote settings JSON that also toggles telemetry and
 * announcements, picks a release entry by platform and channel, and fills ChangeLog when a newer
 * version exists. Onboarding milestone flags live in AppSettings: each Mark method sets its flag
 * once, saves, recomputes the checklist and may post the milestone, and a successful post sets a
 * matching Synced flag. Policy acceptance likewise posts, and on success it records the accepted
 * version.
 */
using System;
using System.Windows.Input;
using AlnoTro.Logging;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Reactive;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using Avalonia.Labs.Controls;
using AlnoTro.ViewModels;
using Avalonia;
using AlnoTro.Utilities;
using AlnoTro.Services;
using DNAParse.TreeComparison;

namespace AlnoTro.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// Remote settings document read by CheckForUpdates. One fetch supplies the telemetry
        /// switches, the announcement text, and the per-channel release versions and changelogs.
        /// </summary>
        private const string VersionUrl = "https://dl.familytree.example/ClientSettings.json";

        /// <summary>
        /// One client is shared by the update check and every post, and it lives for the whole
        /// process.
        /// </summary>
        static readonly HttpClient _http = new();

        /// <summary>
        /// Constructing any MainViewModel, this one included, starts an update check, a status
        /// prefetch and an hourly timer, so extra instances repeat those side effects.
        /// </summary>
        public static MainViewModel Instance { get; } = new MainViewModel();

        public CommonAncestorComputeService ComputeService { get; } = new CommonAncestorComputeService();

        public MainViewModel()
        {
            // The router must exist before NavigationViewModel, which receives it, and before the
            // first Push.
            NavigationRouter = new StackNavigationRouter();
            CurrentVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
            Navigation = new NavigationViewModel(NavigationRouter);

            // The navigation task is discarded, so pushing the initial page is not awaited by the
            // constructor.
            void Push(object target, NavigationMode mode = NavigationMode.Normal)
                => NavigationRouter.NavigateToAsync(target, mode);

            // The initial page is pushed with Clear mode rather than the Normal default.
            Push(new Views.OptionPage(), NavigationMode.Clear); // display initial page

            // Build version string, e.g. "4.0.439 (Early Access)"
            string baseVersion = CurrentVersion?.ToString(3);
            string eapSuffix = BuildInfo.IsEap
                ? " (Early Access)"
                : null;

            // Set the WelcomeMessage
            if (AppSettings.Instance.UserLevel == "Demo")
            {
                WelcomeMessage = "Welcome to the AlnoTro Client Demo " + baseVersion + eapSuffix + ".";
            }
            else
            {
                WelcomeMessage = "Welcome to the AlnoTro Client " + baseVersion + eapSuffix + ".";
            }
            UpdateCommand = ReactiveCommand.CreateFromTask(OnUpdate);
            DismissChecklistCommand = ReactiveCommand.Create(DismissChecklist);
            AcademyCommand = ReactiveCommand.CreateFromTask(() => IoHelpers.OpenBrowserAsync("https://www.familytree.example/academy/index.html"));
            ViewPolicyChangesCommand = ReactiveCommand.CreateFromTask(() => IoHelpers.OpenBrowserAsync("https://www.familytree.example/privacy.html#what-changed"));
            AcceptPolicyCommand = ReactiveCommand.CreateFromTask(AcceptPolicyAsync);
            // An empty or whitespace AnnouncementUrl makes this command do nothing instead of
            // opening a browser.
            AnnouncementLinkCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                if (!string.IsNullOrWhiteSpace(AnnouncementUrl))
                    await IoHelpers.OpenBrowserAsync(AnnouncementUrl);
            });

            // Computes the checklist flags from saved settings and, once per process, retries
            // milestone posts that never succeeded.
            RefreshChecklist();

            // Configure App Insights session/version dimensions and log startup.
            AlnoTro.Logging.AppInsightsLogger.AppVersion = CurrentVersion?.ToString() ?? "unknown";
            // An EAP build takes precedence over the beta-updates setting, the same precedence
            // that OnUpdate and CheckForUpdates use when choosing files and keys.
            AlnoTro.Logging.AppInsightsLogger.AppChannel =
                BuildInfo.IsEap ? "eap" :
                AppSettings.Instance.EnableBetaUpdates ? "beta" : "stable";
            AlnoTro.Logging.AppInsightsLogger.LogStartupVersion();

            // Re-log version every hour so a long session that crosses midnight
            // still produces a row for the new day.
            _dailyVersionTimer = new System.Threading.Timer(
                _ => AlnoTro.Logging.AppInsightsLogger.LogDailyVersionIfNeeded(),
                null,
                System.TimeSpan.FromHours(1),
                System.TimeSpan.FromHours(1));

            // Dedupe by message content so the same database error is only shown once.
            var _reportedDbErrors = new System.Collections.Concurrent.ConcurrentDictionary<string, byte>();
            // The handler may run on any thread, so the dedupe uses a concurrent set and the
            // visible change is posted to the UI thread. The set is never cleared, so each
            // distinct message is shown at most once per instance.
            AlnoTro.Logging.AppInsightsLogger.OnDatabaseError = (message, isCritical) =>
            {
                if (!_reportedDbErrors.TryAdd(message, 0))
                    return;
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    () => Navigation.AddDatabaseError(message, isCritical));
            };

            // This runs fire-and-forget, and the constructor returns before it finishes.
            // UpdateAvailable, ChangeLog and the announcement properties therefore change later,
            // after the view may already be bound.
            CheckForUpdates();
            ServiceStatusService.Instance.Prefetch();
        }

        public NavigationViewModel Navigation { get; }

        public Version CurrentVersion { get; }

        /// <summary>
        /// The toolkit generates the public NavigationRouter property, with change notification,
        /// from this field; the other attributed fields below work the same way.
        /// </summary>
        [ObservableProperty]
        private INavigationRouter _navigationRouter;

        [ObservableProperty]
        private bool _updateAvailable;

        [ObservableProperty]
        private string _welcomeMessage;

        [ObservableProperty]
        private string _changeLog;

        [ObservableProperty]
        private string _announcementMessage;

        /// <summary>
        /// This flag is set together with AnnouncementMessage. An empty announcement clears the
        /// flag but leaves the previous message text in place.
        /// </summary>
        [ObservableProperty]
        private bool _hasAnnouncement;

        [ObservableProperty]
        private string _announcementUrl;

        [ObservableProperty]
        private bool _hasAnnouncementUrl;

        [ObservableProperty]
        private bool _showGettingStarted;

        [ObservableProperty]
        private bool _onboardingDatabaseDone;

        [ObservableProperty]
        private bool _onboardingGatherDone;

        [ObservableProperty]
        private bool _onboardingMatchesDone;

        [ObservableProperty]
        private bool _onboardingClusterDone;

        [ObservableProperty]
        private bool _showPolicyNotice;

        /// <summary>
        /// Holds the version last passed to SetPolicyStatus; AcceptPolicyAsync records this value
        /// as accepted.
        /// </summary>
        [ObservableProperty]
        private string _policyNoticeVersion = string.Empty;

        /// <summary>
        /// Keeping the timer in a field keeps it referenced, so the hourly version log keeps
        /// firing; its callback runs on a thread-pool thread.
        /// </summary>
        private readonly System.Threading.Timer _dailyVersionTimer;

        public ICommand UpdateCommand { get; }

        /// <summary>
        /// Picks an installer by OS and channel and opens it in the browser. For example, a Linux
        /// machine with beta updates on gets "dna_linux_downloads/ClientInstaller4-Beta_amd64.deb"
        /// under the base URL. Any OS other than Windows or Linux gets the mac package.
        /// </summary>
        private async Task OnUpdate()
        {
            var baseUrl = "https://dl.familytree.example/";
            var suffix = BuildInfo.IsEap ? "-EAP"
                : AppSettings.Instance.EnableBetaUpdates ? "-Beta" : "";
            string url;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                url = baseUrl + "dna_windows_downloads/ClientInstaller4" + suffix + ".msi";
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                url = baseUrl + "dna_linux_downloads/ClientInstaller4" + suffix + "_amd64.deb";
            else
                url = baseUrl + "dna_mac_downloads/ClientInstaller4" + suffix + ".pkg";
            await IoHelpers.OpenBrowserAsync(url);
        }

        /// <summary>
        /// When accepted is true, the version is stored and the notice is hidden. Otherwise the
        /// notice shows only when the stored accepted version differs: a stored "3" with a version
        /// of "4" shows it, while a stored "4" hides it.
        /// </summary>
        public void SetPolicyStatus(string version, bool accepted)
        {
            PolicyNoticeVersion = version;

            if (accepted)
            {
                // Only the in-memory setting changes here; nothing in this method calls
                // SaveSettings.
                AppSettings.Instance.AcceptedPolicyVersion = version;
                ShowPolicyNotice = false;
                return;
            }

            ShowPolicyNotice = AppSettings.Instance.AcceptedPolicyVersion != version;
        }

        public ICommand AcceptPolicyCommand { get; }
        public ICommand AnnouncementLinkCommand { get; }
        public ICommand ViewPolicyChangesCommand { get; }

        /// <summary>
        /// Posts the user name and token. Only a JSON reply with success true records
        /// PolicyNoticeVersion as accepted and hides the notice. Any other reply, an unparsable
        /// body or a network error leaves the notice shown, with no message to the user.
        /// </summary>
        private async Task AcceptPolicyAsync()
        {
            try
            {
                var content = new StringContent(
                    new JObject
                    {
                        ["username"] = AppSettings.Instance.DGUser,
                        ["token"] = AppSettings.Instance.Token
                    }.ToString(),
                    System.Text.Encoding.UTF8, "application/json");

                var response = await _http.PostAsync("https://api.familytree.example/auth/accept-policy", content);
                var body = JObject.Parse(await response.Content.ReadAsStringAsync());
                if (body.Value<bool?>("success") == true)
                {
                    AppSettings.Instance.AcceptedPolicyVersion = PolicyNoticeVersion;
                    // A failed save is ignored, so the notice still hides and the accepted version
                    // stays in memory for this session.
                    try { AppSettings.Instance.SaveSettings(); } catch { }
                    ShowPolicyNotice = false;
                }
            }
            catch { }
        }
        public ICommand DismissChecklistCommand { get; }
        public ICommand AcademyCommand { get; }

        /// <summary>
        /// The checklist shows only for non-Demo users who have not dismissed it and still have at
        /// least one of the four steps open. The database step counts as done once DBFolder is
        /// non-empty.
        /// </summary>
        public void RefreshChecklist()
        {
            var s = AppSettings.Instance;
            OnboardingDatabaseDone = !string.IsNullOrEmpty(s.DBFolder);
            OnboardingGatherDone = s.OnboardingFirstGatherDone;
            OnboardingMatchesDone = s.OnboardingViewedMatches;
            OnboardingClusterDone = s.OnboardingRanCluster;
            ShowGettingStarted = s.UserLevel != "Demo"
                && !s.OnboardingChecklistDismissed
                && (!OnboardingDatabaseDone || !OnboardingGatherDone || !OnboardingMatchesDone || !OnboardingClusterDone);

            // One-shot retry: sync any milestone flags that are set locally but never
            // reached the server (e.g., account created after the flag was set, or
            // write failed). Once per process; skipped when milestone sync is disabled.
            if (!_milestoneRetryDone && MilestoneSyncEnabled)
            {
                // The static flag is set before any post starts. Later calls, including the one
                // SaveOnboardingFlags makes after every Mark, therefore never start duplicate
                // retries, even across instances.
                _milestoneRetryDone = true;
                if (s.OnboardingFirstGatherDone && !s.OnboardingFirstGatherSynced)
                    _ = SyncMilestoneAsync("first_gather", () => AppSettings.Instance.OnboardingFirstGatherSynced = true);
                if (s.OnboardingViewedMatches && !s.OnboardingViewedMatchesSynced)
                    _ = SyncMilestoneAsync("viewed_matches", () => AppSettings.Instance.OnboardingViewedMatchesSynced = true);
                if (s.OnboardingRanCluster && !s.OnboardingRanClusterSynced)
                    _ = SyncMilestoneAsync("ran_cluster", () => AppSettings.Instance.OnboardingRanClusterSynced = true);
            }
        }

        private static bool _milestoneRetryDone;

        /// <summary>
        /// Sync requires that the checklist is not dismissed, the user is not Demo and a token
        /// exists. Dismissing the checklist therefore stops all later milestone posts.
        /// </summary>
        private static bool MilestoneSyncEnabled =>
            !AppSettings.Instance.OnboardingChecklistDismissed
            && AppSettings.Instance.UserLevel != "Demo"
            && !string.IsNullOrEmpty(AppSettings.Instance.Token);

        // Fires a milestone update to the onboarding endpoint.
        private async System.Threading.Tasks.Task SyncMilestoneAsync(string milestone, System.Action markSynced)
        {
            // Only a reply with success true runs markSynced and saves. Otherwise the Synced flag
            // stays false, and RefreshChecklist retries the post in the next process.
            try
            {
                var content = new StringContent(
                    new JObject
                    {
                        ["username"] = AppSettings.Instance.DGUser,
                        ["token"] = AppSettings.Instance.Token,
                        ["milestone"] = milestone
                    }.ToString(),
                    System.Text.Encoding.UTF8, "application/json");
                var response = await _http.PostAsync("https://api.familytree.example/auth/onboarding", content);
                var body = Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync());
                if (body.Value<bool?>("success") == true) { markSynced(); try { AppSettings.Instance.SaveSettings(); } catch { } }
            }
            catch { /* fire-and-forget; failures are silently swallowed */ }
        }

        /// <summary>
        /// Saving and refreshing hides the checklist at once and turns MilestoneSyncEnabled off.
        /// </summary>
        private void DismissChecklist()
        {
            AppSettings.Instance.OnboardingChecklistDismissed = true;
            SaveOnboardingFlags();
        }

        public void MarkFirstGatherStarted()
        {
            // The early return makes repeat calls do nothing, so only the first call saves and
            // posts.
            if (AppSettings.Instance.OnboardingFirstGatherDone) return;
            AppSettings.Instance.OnboardingFirstGatherDone = true;
            SaveOnboardingFlags();
            // The Done flag is saved before the post, so it persists even when the post fails; the
            // Synced flag tracks the post separately.
            if (MilestoneSyncEnabled) _ = SyncMilestoneAsync("first_gather", () => AppSettings.Instance.OnboardingFirstGatherSynced = true);
        }

        public void MarkMatchesViewed()
        {
            if (AppSettings.Instance.OnboardingViewedMatches) return;
            AppSettings.Instance.OnboardingViewedMatches = true;
            SaveOnboardingFlags();
            if (MilestoneSyncEnabled) _ = SyncMilestoneAsync("viewed_matches", () => AppSettings.Instance.OnboardingViewedMatchesSynced = true);
        }

        public void MarkClusterRun()
        {
            if (AppSettings.Instance.OnboardingRanCluster) return;
            AppSettings.Instance.OnboardingRanCluster = true;
            SaveOnboardingFlags();
            if (MilestoneSyncEnabled) _ = SyncMilestoneAsync("ran_cluster", () => AppSettings.Instance.OnboardingRanClusterSynced = true);
        }

        private void SaveOnboardingFlags()
        {
            // A failed save is ignored, and the refresh still recomputes the checklist from the
            // in-memory settings.
            try { AppSettings.Instance.SaveSettings(); } catch { }
            RefreshChecklist();
        }

        private async void CheckForUpdates()
        {
            try
            {
                var jsonString = await _http.GetStringAsync(VersionUrl);
                var root = JObject.Parse(jsonString);

                // A missing key leaves telemetry on, but the user's SendDiagnostics setting must
                // also be true. A value that cannot convert to bool throws, and the catch below
                // then skips every later step.
                var appInsightsEnabled = root["ApplicationInsightsEnabled"]?.Value<bool>() ?? true;
                AppInsightsLogger.SetEnabled(appInsightsEnabled && AppSettings.Instance.SendDiagnostics);

                var disableCaptcha = root["DisableCaptcha"]?.Value<bool>() ?? false;
                AlnoTro.Logging.AppInsightsLogger.CaptchaDetectionDisabled = disableCaptcha;

                // Announcement
                var announcement = root["AnnouncementMessage"]?.ToString();
                if (!string.IsNullOrWhiteSpace(announcement))
                {
                    AnnouncementMessage = announcement;
                    HasAnnouncement = true;
                }
                else
                {
                    HasAnnouncement = false;
                }
                // The URL is stored independently of the message, so a link can exist without
                // announcement text.
                var announcementUrl = root["AnnouncementUrl"]?.ToString();
                AnnouncementUrl = announcementUrl;
                HasAnnouncementUrl = !string.IsNullOrWhiteSpace(announcementUrl);

                // Determine platform/release key
                string platformKey = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Win" :
                                    RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "Linux" : "Mac";
                string releaseKey;
                string changelogKey;
                string fallbackReleaseKey = null;
                // Builds the lookup keys from platform and channel. For example, Windows with beta
                // updates on reads "DGC4WinBeta", falls back to "DGC4Win" when that is missing or
                // empty, and takes its changelog from "VersionBeta".
                if (BuildInfo.IsEap)
                {
                    releaseKey = "DGC4" + platformKey + "Eap";
                    changelogKey = "VersionEap";
                }
                else if (AppSettings.Instance.EnableBetaUpdates)
                {
                    releaseKey = "DGC4" + platformKey + "Beta";
                    fallbackReleaseKey = "DGC4" + platformKey;
                    changelogKey = "VersionBeta";
                }
                else
                {
                    releaseKey = "DGC4" + platformKey;
                    changelogKey = "Version";
                }

                var latestStr = root[releaseKey]?.ToString();
                if (string.IsNullOrEmpty(latestStr) && fallbackReleaseKey != null)
                    latestStr = root[fallbackReleaseKey]?.ToString();
                // Text after the first hyphen is dropped, so "4.1.2-beta" becomes "4.1.2". If no
                // entry is found or the parse fails, UpdateAvailable keeps its current value.
                var cleanedLatestStr = latestStr?.Split('-')[0]; // strip beta/other suffix
                // UpdateAvailable is only ever set to true here and is never reset to false.
                if (System.Version.TryParse(cleanedLatestStr, out var latest) && latest > CurrentVersion)
                {
                    UpdateAvailable = true;
                    var changes = GetVersionChanges(root, CurrentVersion, latest, changelogKey);
                    // The changes are reversed before joining, so the log reads in the opposite of
                    // GetVersionChanges' sort order.
                    ChangeLog = string.Join(Environment.NewLine, changes.Reverse());
                }
            }
            catch (Exception error)
            {
                // Network, JSON or conversion failures are all logged as info, and the remaining
                // steps are skipped; properties already set before the failure keep their new
                // values.
                AlnoTro.Logging.AppInsightsLogger.LogInfo(
                    AlnoTro.Logging.AppInsightsLogger.ServiceArea.Update,
                    "Error checking for updates: " + error.Message,
                    "CheckForUpdates");
            }
        }

        /// <summary>
        /// Keeps entries whose numeric part is above current and at most latest. With current
        /// 4.0.439 and latest 4.0.450, "4.0.445-beta" is kept as "4.0.445-beta: &lt;commit&gt;",
        /// while "4.0.439" and "4.0.451" are dropped.
        /// </summary>
        private IEnumerable<string> GetVersionChanges(JObject json, Version current, Version latest, string changelogKey)
        {
            var changes = new List<string>();
            var versions = json[changelogKey]?.ToObject<List<VersionInfo>>();
            // Release channel falls back to Version if VersionBeta is absent
            if (versions == null && changelogKey == "VersionBeta")
                versions = json["Version"]?.ToObject<List<VersionInfo>>();
            if (versions != null)
            {
                // Entries are ordered by the raw Version string, compared as text.
                foreach (var verInfo in versions.OrderBy(x => x.Version))
                {
                    var verToken = verInfo.Version?.Split('-')[0];
                    if (System.Version.TryParse(verToken, out var ver) && ver > current && ver <= latest)
                        changes.Add(verInfo.Version + ": " + verInfo.Commit);
                }
            }
            return changes;
        }

        /// <summary>
        /// Shape of one changelog array element, filled by ToObject from the JSON properties
        /// Version and Commit.
        /// </summary>
        private class VersionInfo
        {
            public string Version { get; set; }
            public string Commit { get; set; }
        }
    }
}
