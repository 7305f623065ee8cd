/*
 * Declares the states and triggers nested in the partial AncestryProcessor class, plus a subclass
 * that adds only a constructor.
 */
namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        /// <summary>
        /// Explicit numbers keep each member's int value fixed if members are reordered;
        /// Uninitialized is 0, the default value of an unset State field.
        /// </summary>
        internal enum State : int
        {
            Uninitialized = 0,
            LoggedOut = 1,
            LoggedIn = 2,
            LoadKits = 3,
            Idle = 4,
            Navigating = 5,
            Browse = 6,
            Process = 7,
            WaitingForRequests = 8,
            Holding = 9,
            ChallengePaused = 10,
        }

        /// <summary>
        /// Numbered apart from State: Initialised shares 0 with Uninitialized, but the two enums
        /// don't convert implicitly.
        /// </summary>
        internal enum Trigger : int
        {
            Initialised = 0,
            Login = 1,
            Logout = 2,
            Start = 3,
            Stop = 4,
            NeedRequests = 5,
            Timeout = 6,
            ServerOverload = 7,
            BrowserResponse = 8,
            BrowserRequest = 9,
            NavigationStarted = 10,
            NavigationEnded = 11,
            Timer = 12,
            LoadedKits = 13,
            ChallengeDetected = 14,
            ChallengeResolved = 15,
        }
    }

    /// <summary>
    /// Adds no members; its constructor just calls the base parameterless one.
    /// </summary>
    public class AncestryProcessorImpl : AncestryProcessor
    {
        public AncestryProcessorImpl() : base() { }
    }
}
