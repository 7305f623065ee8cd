namespace DNAParse.Gather
{
    public partial class AncestryProcessor : IBrowserProcessor
    {
        #region State Machine

        /// <summary>
        /// Each trigger has an explicit number, so casts to or from int keep the same values even
        /// if members are reordered.
        /// </summary>
        private enum Trigger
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
        private enum State
        {
            /// <summary>
            /// Because it is zero, Uninitialized is the value any State field holds before it is
            /// first assigned.
            /// </summary>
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

        #endregion
    }

    /// <summary>
    /// Adds no members of its own, so an instance behaves as the AncestryProcessor it derives from.
    /// </summary>
    public class AncestryProcessorImpl : AncestryProcessor
    {
        /// <summary>
        /// The empty body only runs the base class's parameterless constructor.
        /// </summary>
        public AncestryProcessorImpl()
        {
        }
    }
}
