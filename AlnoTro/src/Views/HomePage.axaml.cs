/*
 * Shows where the user's data is stored and opens the database in the background, reporting
 * progress and errors to the page and the navigation header. In demo mode the constructor hides
 * the database label and the links and does no database work; otherwise the constructor and each
 * load refresh the folder text and call CheckDatabase. Two static fields are shared by every
 * instance: _dbinit stays true until an open succeeds, and _dbInitInFlight allows one background
 * task at a time. The task runs CheckDatabaseAsync and posts every control change back to the UI
 * thread. Failures go either to per-message reporting or to a generic error path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Labs.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using DatabaseCore;
using AlnoTro.Logging;
using AlnoTro.TemplatedControls;
using AlnoTro.Utilities;
using AlnoTro.ViewModels;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AlnoTro.Views
{
    public partial class HomePage : UserControl
    {
        /// <summary>
        /// Static, so once one instance opens the database, later instances only hide the status
        /// label. It stays true after a failed open, so the next page load tries again.
        /// </summary>
        private static bool _dbinit = true;
        /// <summary>
        /// 0 when idle and 1 while a background open runs. It is read and written with Interlocked
        /// because the reset happens on a thread-pool thread.
        /// </summary>
        private static int _dbInitInFlight;

        public HomePage()
        {
            InitializeComponent();

            // Demo users get fixed text instead of the folder path, and no database check starts.
            if (AppSettings.Instance.UserLevel == "Demo")
            {
                lblFolder.Content = "You are currently using the demo data. To unlock use with your own data, log in as a subscribed user.";
                lblMenu.IsVisible = false;
                lblDB.IsVisible = false;
                SettingsLink.IsVisible = false;
                SubscriptionLink.IsVisible = false;
                FileLink.IsVisible = false;
            }
            else
            {
                RefreshFolderStatus();
                // Any exception from creating the folder or from starting the check is swallowed,
                // so the page still builds and keeps the folder text already set.
                try {
                    if (!Directory.Exists(AppSettings.Instance.DBFolder))
                    {
                        Directory.CreateDirectory(AppSettings.Instance.DBFolder);
                    }
                    CheckDatabase();
                } catch {
                    /*error on load if folder doesn't exist*/
                }
            }
        }


        /// <summary>
        /// Both the constructor and this method call CheckDatabase. The in-flight flag keeps this
        /// second call from starting a duplicate task while the first is still running.
        /// </summary>
        protected override void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);

            // Refresh the status whenever the page is loaded (in case user navigated back)
            if (AppSettings.Instance.UserLevel != "Demo")
            {
                RefreshFolderStatus();
                CheckDatabase();
            }

            // Refresh onboarding checklist when home page is revisited
            MainViewModel.Instance.RefreshChecklist();
        }

        private void RefreshFolderStatus()
        {
            lblFolder.Content = $"You are currently storing your data in '{AppSettings.Instance.DBFolder}' in database file '{AppSettings.Instance.DBName}'.";
        }

        private void CheckDatabase()
        {
            if (_dbinit)
            {
                // Sets the flag from 0 to 1 only if it was 0. A nonzero result means another task
                // already owns the open.
                if (Interlocked.CompareExchange(ref _dbInitInFlight, 1, 0) != 0)
                {
                    // Guard against re-entering while init is running. This can happen if the
                    // home page is revisited and another load attempt starts before the prior
                    // task sets _dbinit = false.
                    return;
                }

                // Start database initialization without blocking UI
                lblDB.Content = "Initializing database...";
                // The navigation is told that the open has started before the task is queued.
                // CompleteDatabaseInitialization is reached only on the success path.
                MainViewModel.Instance.Navigation.StartDatabaseInitialization();
                // Runs InitDB off the UI thread. The task is discarded, so CheckDatabaseAsync must
                // catch its own errors.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await CheckDatabaseAsync();
                    }
                    finally
                    {
                        // The reset runs even after a failure, so a later load can retry while
                        // _dbinit is still true.
                        Interlocked.Exchange(ref _dbInitInFlight, 0);
                    }
                });
            }
            else
            {
                // The database was already opened, so the status label is hidden.
                lblDB.IsVisible = false;
            }
        }

        /// <summary>
        /// This runs on the thread pool, so every label and navigation update is posted to the UI
        /// thread.
        /// </summary>
        private async Task CheckDatabaseAsync(System.Threading.CancellationToken token = default)
        {
            DBManager? bed = null;
            try
            {
                // Set initial status on UI thread
                Dispatcher.UIThread.Post(() =>
                {
                    lblDB.Content = "Opening database... (If this shows for more than a few minutes, please contact support.)";
                    lblDB.Foreground = CommonFields.GreenTextColor;
                });

                bed = new DBManager
                {
                    ExportDir = AppSettings.Instance.DBFolder
                };

                // Yield one tick before DB work
                await Task.Yield();

                // Initialize database
                await bed.InitDB(AppSettings.Instance.DBName, true);
                
                // Check for errors from database initialization
                if (bed.ErrorMessages.Count > 0)
                {
                    // InitDB reports problems through ErrorMessages rather than only by throwing.
                    // Returning here leaves _dbinit true, so the next load retries.
                    HandleDatabaseInitError(bed);
                    return;
                }

                // Update UI on completion
                Dispatcher.UIThread.Post(() =>
                {
                    lblDB.Content = "Database available.";
                    lblDB.Foreground = CommonFields.GreenTextColor;
                    MainViewModel.Instance.Navigation.CompleteDatabaseInitialization();
                });
                // Reached only when InitDB returned with no messages.
                _dbinit = false;
            }
            catch (Exception e)
            {
                // InitDB may throw after recording messages. In that case the specific messages
                // are preferred over the exception text.
                if (bed != null && bed.ErrorMessages.Count > 0)
                {
                    HandleDatabaseInitError(bed);
                }
                else
                {
                    HandleGenericDatabaseError(e);
                }
            }
        }

        /// <summary>
        /// Each entry is split on '|' into four fields, logged to Application Insights with those
        /// fields, and shown in the header as a critical error. The list is then cleared.
        /// </summary>
        private void HandleDatabaseInitError(DBManager bed)
        {
            // Parse and display the specific error
            // Format: "ErrorType|TableType|DatabasePath|Message"
            foreach (string errorMsg in bed.ErrorMessages)
            {
                var parts = errorMsg.Split('|');
                // Entries with fewer than four fields are skipped but still cleared afterwards.
                // Fields after the fourth are dropped, so a message that itself contains '|' gets
                // cut short. For example, "Locked|Orders|x.db|File in use" shows in the header as
                // "[Orders] File in use".
                if (parts.Length >= 4)
                {
                    var errorType = parts[0];
                    var tableType = parts[1];
                    var dbPath = parts[2];
                    var userMessage = parts[3];

                    bool isCriticalError = true; // All DB errors are critical during initialization

                    // Log the database error with full context for Application Insights
                    AppInsightsLogger.LogErrorWithProperties(
                        new Exception($"Database initialization error at startup: {errorType}"),
                        AppInsightsLogger.ServiceArea.Database,
                        $"CRITICAL: {errorType} during app startup",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "ErrorType", errorType },
                            { "TableType", tableType },
                            { "DatabasePath", dbPath },
                            { "IsCriticalError", isCriticalError },
                            { "InitializationContext", "Application Startup" }
                        },
                        "CheckDatabaseAsync");

                    // One post is queued per valid entry. Each post sets the same label text, and
                    // each adds its own header error.
                    Dispatcher.UIThread.Post(() =>
                    {
                        lblDB.Content = $"⚠\uFE0F Database initialization error - See details in header";
                        lblDB.Foreground = CommonFields.RedTextColor;
                        MainViewModel.Instance.Navigation.AddDatabaseError($"[{tableType}] {userMessage}", isCriticalError);
                    });
                }
            }
            
            // Clear errors after reporting
            bed.ErrorMessages.Clear();
        }

        /// <summary>
        /// Unlike the per-message path, this header entry is marked as not critical and has the
        /// table shown as Unknown.
        /// </summary>
        private void HandleGenericDatabaseError(Exception ex)
        {
            // For other errors, log and display restart recommendation
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.Database,
                "Unhandled database initialization error at startup", "CheckDatabaseAsync");
                
            Dispatcher.UIThread.Post(() =>
                {
                    lblDB.Content = "Cannot open database - See header for details";
                    lblDB.Foreground = Brushes.Orange;
                    var errorMsg = $"Database Error: {ex.Message}\n\n" +
                        "Please check database file permissions and try restarting the application.";
                    MainViewModel.Instance.Navigation.AddDatabaseError($"[Unknown] {errorMsg}", false);
                });
        }

        private void OnOpenSettings(object? sender, RoutedEventArgs e)
        {
            // Clear mode is passed to the router for this navigation.
            _ = MainViewModel.Instance.NavigationRouter.NavigateToAsync(new SettingsPage(), NavigationMode.Clear);
        }

        private void OnOpenSubscription(object? sender, RoutedEventArgs e)
        {
            // The active menu is reset before going to the subscription page, which the settings
            // link does not do.
            CommonFields.ActiveMenu = string.Empty;

            _ = MainViewModel.Instance.NavigationRouter.NavigateToAsync(new SubscriptionPage(), NavigationMode.Clear);
        }

        private void OnOpenFolderClicked(object? sender, RoutedEventArgs e)
        {
            IoHelpers.OpenFolderInFileExplorer(AppSettings.Instance.DBFolder);
        }
    }
}
