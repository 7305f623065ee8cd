namespace DNAParse.Gather
{
    /// <summary>
    /// What a processor asks the browser page to do (RequestBrowserActionEventArgs.Action).
    /// The processors and the page name three of them differently; each pair is one value.
    /// </summary>
    public enum BrowserAction
    {
        None,
        /// <summary>Show the Url in the visible browser.</summary>
        NavigateToUrl,
        /// <summary>Load the Url in the hidden browser, so its responses are captured unseen.</summary>
        LoadUrlInBackground,
        /// <summary>Ask the user to pick the DNA test to gather, after showing the Url if one is given.</summary>
        PromptDnaTestSelection,
        /// <summary>Run the JavaScript in the page.</summary>
        ExecuteJavaScript,
        /// <summary>Reload the page, bypassing the cache.</summary>
        Refresh,

        Navigate = NavigateToUrl,
        Background = LoadUrlInBackground,
        SelectKit = PromptDnaTestSelection,
    }
}
