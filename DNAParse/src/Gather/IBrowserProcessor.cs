using System;
using System.Threading.Tasks;

namespace DNAParse.Gather
{
    /// <summary>
    /// A vendor gatherer driven by the embedded browser: the browser page feeds it the requests
    /// and responses it sees, and it asks the page to navigate (RequestBrowserAction).
    /// </summary>
    public interface IBrowserProcessor
    {
        string Name { get; }
        string LoginUrl { get; }
        bool IsRunning { get; }
        /// <summary>A stopped gather has a saved position it can resume from.</summary>
        bool CanContinue { get; }

        IcwSetting ICWSetting { get; set; }
        bool Tree { get; set; }
        bool GatherMyTree { get; set; }
        bool Ethnicity { get; set; }
        bool ForceRefresh { get; set; }
        int GatherDelayInSeconds { get; set; }
        int RefreshDaysThreshold { get; set; }
        int NavigationRequestCount { get; }

        /// <summary>The identifier of the kit the browser is on, each time it changes.</summary>
        IObservable<string> SelectedKitChanged { get; }

        event EventHandler<RequestBrowserActionEventArgs> RequestBrowserAction;
        event EventHandler<OperationStatusEventArgs> StatusChanged;
        event EventHandler<OperationStatusEventArgs> ManuallyGatheredData;

        Task Initialise(string exportDir, string dbName);
        Task Start();
        void Stop();
        void ClearResumeState();
        void SyncFromBrowserUrl(string url);

        Task OnRequestCompleted(BrowserRequestEventArgs args);
        Task OnResponseBytesReceived(BrowserResponseEventArgs args);
        void OnNavigationStarted(BrowserRequestEventArgs args);
        void OnNavigationCompleted(BrowserRequestEventArgs args);
    }
}
