/*
 * Drives the app's navigation bar and its database status indicator. Each menu command first
 * writes the chosen menu name to CommonFields.ActiveMenu and then asks the router to navigate. The
 * router's Navigated event then shows the bar, copies the back-navigation state and recolours the
 * buttons from that shared ActiveMenu value, so the menu name must be set before navigating.
 * Separately, other parts of the app report database problems through AddDatabaseError, which
 * collects them in a list and sets the indicator's colour, icon text and message.
 * ClearDatabaseErrors resets everything.
 */
using Avalonia.Labs.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using System.Windows.Input;
using AlnoTro.Models;
using AlnoTro.Utilities;
using AlnoTro.ViewModels;
using AlnoTro.Views;
using System.Windows;

namespace AlnoTro.ViewModels
{
    public partial class NavigationViewModel : ViewModelBase
    {
        /// <summary>
        /// Assigned only after the constructor's first highlight pass, so that pass reads only
        /// CommonFields and not the router.
        /// </summary>
        private INavigationRouter _router;
        /// <summary>
        /// Created on the first Gather click and then reused, so every Gather navigation passes the
        /// same page instance with EnableCache, while the other commands build a new page each
        /// time.
        /// </summary>
        private GatherPage _gatherPage;

        [ObservableProperty]
        private bool _isVisible;

        [ObservableProperty]
        private bool _canGoBack;
        [ObservableProperty]
        private IBrush homeBackgroundColor;
        [ObservableProperty]
        private IBrush homeNavTextColor;
        [ObservableProperty]
        private IBrush gatherBackgroundColor;
        [ObservableProperty]
        private IBrush gatherNavTextColor;
        [ObservableProperty]
        private IBrush autosomalBackgroundColor;
        [ObservableProperty]
        private IBrush autosomalNavTextColor;
        [ObservableProperty]
        private IBrush peopleNavTextColor;
        [ObservableProperty]
        private IBrush peopleBackgroundColor;
        [ObservableProperty]
        private IBrush dataNavTextColor;
        [ObservableProperty]
        private IBrush dataBackgroundColor;
        [ObservableProperty]
        private IBrush ftDNATextColor;
        [ObservableProperty]
        private IBrush ftDNABackgroundColor;

        // Database health tracking
        [ObservableProperty]
        private bool _isDatabaseError;

        [ObservableProperty]
        private string _databaseErrorMessage = string.Empty;

        [ObservableProperty]
        private bool _isDatabaseInitializing;  // Track if database is currently initializing

        /// <summary>
        /// Stays gray until StartDatabaseInitialization, AddDatabaseError or ClearDatabaseErrors
        /// replaces it.
        /// </summary>
        [ObservableProperty]
        private IBrush _databaseIndicatorColor = new SolidColorBrush(Avalonia.Media.Color.Parse("#888888"));  // Start with gray (unknown status)

        [ObservableProperty]
        private string _databaseIndicatorText = "⏳ DB";  // Loading indicator initially

        // Track database errors through the application
        private readonly List<string> _databaseErrors = new();
        /// <summary>
        /// Sticky once set: after a critical error, later non-critical errors cannot turn the red
        /// indicator orange. Only ClearDatabaseErrors resets it.
        /// </summary>
        private bool _hasCriticalErrors;

        public NavigationViewModel(INavigationRouter router)
        {
            try
            {
                // Colours the buttons from whatever ActiveMenu already holds when the view model
                // is built. If ActiveMenu is empty or unknown, every button stays black on
                // transparent.
                NavButtonCurrentStatus();
            }
            catch (Exception ex)
            {

            }
            _router = router;
            // Runs after each navigation. It relies on ActiveMenu already holding the new menu
            // name, which is why every command assigns it before awaiting NavigateToAsync.
            _router.Navigated += (_, _) =>
            {
                IsVisible = true;
                CanGoBack = _router.CanGoBack;
                NavButtonCurrentStatus();
            };
            
            HomeCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    CommonFields.ActiveMenu = "Home";
                    await _router.NavigateToAsync(new HomePage());

                }
                catch (Exception ex)
                {

                }
            });

            GatherCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    // The lazy creation happens inside the try, so an exception from the page
                    // constructor is swallowed together with navigation errors.
                    if (_gatherPage == null)
                        _gatherPage = new GatherPage();

                    CommonFields.ActiveMenu = "Gather";
                    await _router.NavigateToAsync(_gatherPage, NavigationMode.EnableCache);

                }
                catch (Exception ex)
                {

                }
            });
            AutosomalCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    CommonFields.ActiveMenu = "Autosomal";
                    await _router.NavigateToAsync(new AutosomalPage(), NavigationMode.EnableCache);

                }
                catch (Exception ex)
                {

                }
            });
            PeopleCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    CommonFields.ActiveMenu = "People";
                    await _router.NavigateToAsync(new PeoplePage(), NavigationMode.EnableCache);

                }
                catch (Exception ex)
                {

                }
            });

            DataCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    CommonFields.ActiveMenu = "Data";
                    await _router.NavigateToAsync(new DataPage(), NavigationMode.EnableCache);

                }
                catch (Exception ex)
                {

                }
            });

            SettingsCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                try
                {
                    // An empty menu name matches no button in NavButtonCurrentStatus, so no nav
                    // button is highlighted while Settings is shown.
                    CommonFields.ActiveMenu = string.Empty;
                    await _router.NavigateToAsync(new SettingsPage(), NavigationMode.EnableCache);
                }
                catch (Exception ex)
                {

                }
            });

            // Unlike the other commands, Logout has no try/catch here, so an exception from it
            // reaches the ReactiveCommand.
            LogoutCommand = ReactiveCommand.CreateFromTask(async () => await Logout());
        }

        public ICommand LogoutCommand { get; }

        /// <summary>
        /// Constant true; the OnPropertyChanged calls for it only make bindings re-read the same
        /// value.
        /// </summary>
        public bool ShowDatabaseIndicator => true;  // Always show DB indicator

        // Initialize database indicator to loading state
        public void StartDatabaseInitialization()
        {
            IsDatabaseInitializing = true;
            DatabaseIndicatorColor = new SolidColorBrush(Avalonia.Media.Color.Parse("#0066CC"));  // Blue = initializing
            DatabaseIndicatorText = "⏳ DB";
            DatabaseErrorMessage = "Initializing database...";
            OnPropertyChanged(nameof(ShowDatabaseIndicator));
        }

        // Complete database initialization - update to final status
        public void CompleteDatabaseInitialization()
        {
            // If errors were recorded during start-up, the indicator keeps the red or orange state
            // set by AddDatabaseError and only the initializing flag changes. For example, one
            // warning means it stays "⚠ DB" and orange.
            IsDatabaseInitializing = false;
            
            // If no errors, set to OK
            if (_databaseErrors.Count == 0)
            {
                IsDatabaseError = false;
                DatabaseIndicatorColor = new SolidColorBrush(Avalonia.Media.Color.Parse("#009900"));  // Green = OK
                DatabaseIndicatorText = "✅ DB";
                DatabaseErrorMessage = "Database OK";
            }
            
            OnPropertyChanged(nameof(ShowDatabaseIndicator));
        }

        // Public method to record database errors from anywhere in the app
        public void AddDatabaseError(string errorMessage, bool isCritical = false)
        {
            // Duplicate messages are kept, and each one counts separately in the consolidated
            // message.
            _databaseErrors.Add(errorMessage);
            IsDatabaseError = true;
            IsDatabaseInitializing = false;  // Not initializing anymore if we got an error
            
            // Example: a warning then a critical error ends red with "❌ DB". A critical error then
            // a warning also stays red, because _hasCriticalErrors blocks the orange branch.
            if (isCritical)
            {
                _hasCriticalErrors = true;
                DatabaseIndicatorColor = new SolidColorBrush(Avalonia.Media.Color.Parse("#CC0000"));  // Red = critical
                DatabaseIndicatorText = "❌ DB";
            }
            else if (!_hasCriticalErrors)
            {
                DatabaseIndicatorColor = new SolidColorBrush(Avalonia.Media.Color.Parse("#FFA500"));  // Orange = warnings
                DatabaseIndicatorText = "⚠ DB";
            }
            
            // Rebuilt from the whole list on every call, so the message always reflects all errors
            // recorded so far, not only the newest.
            UpdateDatabaseErrorMessage();
            OnPropertyChanged(nameof(ShowDatabaseIndicator));
        }

        // Clear all database errors
        public void ClearDatabaseErrors()
        {
            _databaseErrors.Clear();
            IsDatabaseError = false;
            IsDatabaseInitializing = false;
            DatabaseErrorMessage = string.Empty;
            _hasCriticalErrors = false;
            DatabaseIndicatorColor = new SolidColorBrush(Avalonia.Media.Color.Parse("#009900"));  // Green
            DatabaseIndicatorText = "✅ DB";
            OnPropertyChanged(nameof(ShowDatabaseIndicator));
        }

        // Update error message to consolidate all errors
        private void UpdateDatabaseErrorMessage()
        {
            if (_databaseErrors.Count == 0)
            {
                // Not reachable from AddDatabaseError, which always adds an entry before calling
                // this.
                DatabaseErrorMessage = string.Empty;
            }
            else if (_databaseErrors.Count == 1)
            {
                DatabaseErrorMessage = _databaseErrors[0];
            }
            else
            {
                // Example with two errors "A" and "B": "Multiple database errors detected (2):", a
                // blank line, "Error 1:" then A, a "---" separator between blank lines, then
                // "Error 2:" then B. The numbering starts at 1 because idx is zero-based.
                DatabaseErrorMessage = $"Multiple database errors detected ({_databaseErrors.Count}):\n\n" +
                    string.Join("\n\n---\n\n", _databaseErrors.Select((err, idx) => $"Error {idx + 1}:\n{err}"));
            }
        }

        public ICommand HomeCommand { get; }

        public ICommand GatherCommand { get; }

        public ICommand AutosomalCommand { get; }

        public ICommand PeopleCommand { get; }
        public ICommand DataCommand { get; }

        public async Task Logout()
        {
            // Signing out drops the session's token and level; the login page becomes the only page.
            AppSettings.Instance.Token = string.Empty;
            AppSettings.Instance.UserLevel = string.Empty;
            CommonFields.ActiveMenu = string.Empty;
            // Clearing ActiveMenu before navigating means the Navigated handler finds no match and
            // leaves all nav buttons unselected.
            await _router.NavigateToAsync(new OptionPage(), NavigationMode.Clear);
        }
        public ICommand SettingsCommand { get; }

        /// <summary>
        /// Resets only the five menus that have brush properties; the FtDNA brushes are never set
        /// in this class.
        /// </summary>
        public void NavButtonStyle()
        {
            try
            {
                HomeNavTextColor = Brushes.Black;
                HomeBackgroundColor = Brushes.Transparent;

                GatherNavTextColor = Brushes.Black;
                GatherBackgroundColor = Brushes.Transparent;

                AutosomalNavTextColor = Brushes.Black;
                AutosomalBackgroundColor = Brushes.Transparent;

                PeopleNavTextColor = Brushes.Black;
                PeopleBackgroundColor = Brushes.Transparent;

                DataNavTextColor = Brushes.Black;
                DataBackgroundColor = Brushes.Transparent;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Each comparison is an exact, case-sensitive string match against ActiveMenu, so at most
        /// one button is highlighted. For example, "People" gives People a BlueFillColor background
        /// and white text, while the other four keep the black-on-transparent style from
        /// NavButtonStyle.
        /// </summary>
        public void NavButtonCurrentStatus()
        {
            try
            {
                // Must run first, because the branches below only set the selected button and rely
                // on this reset to unselect the rest.
                NavButtonStyle();
                IBrush selected = CommonFields.BlueFillColor;

                if (CommonFields.ActiveMenu == "Home")
                {
                    HomeBackgroundColor = selected;
                    HomeNavTextColor = Brushes.White;
                }
                if (CommonFields.ActiveMenu == "Gather")
                {
                    GatherBackgroundColor = selected;
                    GatherNavTextColor = Brushes.White;
                }
                if (CommonFields.ActiveMenu == "Autosomal")
                {
                    AutosomalBackgroundColor = selected;
                    AutosomalNavTextColor = Brushes.White;
                }
                if (CommonFields.ActiveMenu == "People")
                {
                    PeopleBackgroundColor = selected;
                    PeopleNavTextColor = Brushes.White;
                }
                if (CommonFields.ActiveMenu == "Data")
                {
                    DataBackgroundColor = selected;
                    DataNavTextColor = Brushes.White;
                }

            }
            catch (Exception ex)
            {

            }
        }

    }

}
