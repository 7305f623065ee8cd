/*
 * Holds app-wide constants (application and database names, service endpoints, user-facing
 * messages, membership-level strings and UI brushes), plus a little process-wide mutable state.
 * IsPaidLevel sorts level strings into paid and unpaid using four of the level constants.
 * ActiveMenu and IsLoggedIn are plain static fields that any caller can read or overwrite.
 * Gathering is tracked as a count, so callers must pair each GatherStarted with one GatherStopped,
 * and IsGathering reports whether any gather is still running.
 */
using Avalonia.Media;

namespace AlnoTro.Utilities
{
    public class CommonFields
    {
        public const string AppName = "AlnoTroClient";
        public const string AppDBName = "AlnoTro.db";
        public const string BaseUrl = "https://genealogy-service.example/";
        public const string ApiEndPoint_AuthAuthenticate = "Auth/Authenticate";
        public const string ApiEndPoint_SettingQuerySystem = "Setting/QuerySystem";
        public const string Text_EnterUserNameAndPassword = "Please, select a credential first";
        public const string Demo = "Demo";
        public const string Subscriber = "Subscriber";
        public const string Silver = "Silver";
        public const string Angel = "Angel";
        public const string Admin = "Admin";
        public const string Gold = "Gold";
        public const string User = "User";
        public const string Invalid = "Invalid";
        public const string InvalidLogin = "Invalid login";
        public const string Error = "Error";
        public const string UserStatusMessage = "You need to be a Paid Subscriber." +
                            "Login to AlnoTro, choose Member / Subscriber and subscribe.";
        public const string InvalidStatusMessage = "Your username or password is incorrect. Status - ";
        public const string ErrorStatusMessage = "There is an error connecting to AlnoTro. " +
                            "Please check your internet connection and try again later.";
        public const string ServerError = "There was a problem accessing the AlnoTro servers - ";
        public const string AncestryLoginMessage = "You are logged into Ancestry";
        public const string NeedDatabase = "Please provide database name";
        public const string NeedDatabasePath = "Please select folder to create database";
        public const string NeedProfile = "Please select the profile to gather all";
        public const string NeedToLogin = "Please login first to gather all";
        public const string Home = "Home";
        public const string Gather = "Gather";
        public const string Autosomal = "Autosomal";
        public const string People = "People";
        public const string Data = "Data";
        public const string YouAreGathering = "Your are gathering all data of ";
        public const string ButtonText_GatherMatchesOverlapping = "Gather Overlapping Matches";
        public const string ButtonText_GatherMatchesAll = "Gather All Matches";

        /// <summary>
        /// Uses exact, case-sensitive string equality, so only Silver, Subscriber, Gold and Angel
        /// return true; Demo, Admin, User, a differently cased value or null all return false.
        /// </summary>
        public static bool IsPaidLevel(string level)
        {
            return level == AlnoTro.Utilities.CommonFields.Silver ||
                   level == AlnoTro.Utilities.CommonFields.Subscriber ||
                   level == AlnoTro.Utilities.CommonFields.Gold ||
                   level == AlnoTro.Utilities.CommonFields.Angel;
        }

        /// <summary>
        /// Shared static state that starts as an empty menu name and logged out; nothing in this
        /// class updates it.
        /// </summary>
        public static string ActiveMenu = "";
        public static bool IsLoggedIn = false;

        /// <summary>
        /// The hex strings are parsed once, when the class is first used, and every caller then
        /// shares the same brush instances.
        /// </summary>
        public static readonly IBrush GreenFillColor = Brush.Parse("#8BD666");
        public static readonly IBrush BlueFillColor = Brush.Parse("#585EA4");
        public static readonly IBrush GreenTextColor = Brushes.Green;
        public static readonly IBrush RedTextColor = Brushes.Red;

        /// <summary>
        /// A counter rather than a bool lets gathers overlap: two starts followed by one stop leave
        /// the count at 1, so IsGathering stays true.
        /// </summary>
        private static int _gatherCount = 0;
        public static bool IsGathering => _gatherCount > 0;

        /// <summary>
        /// Interlocked keeps concurrent starts and stops from different threads from losing
        /// updates. An unmatched start keeps IsGathering true forever, and an extra stop drives the
        /// count negative, which reads as not gathering.
        /// </summary>
        public static void GatherStarted() => System.Threading.Interlocked.Increment(ref _gatherCount);
        public static void GatherStopped() => System.Threading.Interlocked.Decrement(ref _gatherCount);
    }
}
