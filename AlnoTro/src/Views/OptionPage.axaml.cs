/*
 * Runs the login page and works out the user's subscription level. The constructor fills in saved
 * credentials, and OnLoaded hides navigation and may log in automatically. Login gets a level
 * string from Subscribed, which tries three sources in turn: a JSON post to LambdaAuthUrl, a JSON
 * post to a second service, and then DGC.DGHelper.CheckStatus. It moves on only when a source
 * yields "Error". ParseAuthResponse sets the Token field and AppSettings.Instance.Token as a side
 * effect, and Login then writes the level, the remember-me choice, the queue factories and the
 * saved settings into the shared AppSettings.Instance.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using AlnoTro.Logging;
using DNAParse;
using AlnoTro.Utilities;
using AlnoTro.ViewModels;
using Newtonsoft.Json;
using ReactiveUI;

namespace AlnoTro.Views;

public partial class OptionPage : UserControl
{
    /// <summary>
    /// Copied from the text boxes at the start of each Login call and read only within that call.
    /// </summary>
    private string username;
    private string password;
    /// <summary>
    /// Makes the first load do the one-time setup and auto-login, while later loads only reset the
    /// status text and, unless remember-me is on, clear the fields.
    /// </summary>
    private bool isAlreadyLoaded = false;
    private const string LambdaAuthUrl = "https://api.auth-service.example/auth/login";

    public OptionPage()
    {
        InitializeComponent();

        try 
        {
            // The empty catch below means a settings failure leaves the boxes blank and the token
            // uncleared, but the page is still built.
            if (AppSettings.Instance.RememberMe)
            {
                UserName.Text = AppSettings.Instance.DGUser;
                Password.Text = AppSettings.Instance.DGPass;
                SwitchRemember.IsChecked = true;
                btnLogin.Focus();
            }
            // Clearing the token on every construction stops a token from an earlier session from
            // being used before Login sets a new one.
            AppSettings.Instance.Token = string.Empty;
        }
        catch { }

        // The same version lookup is repeated in Subscribed to fill ClientVersion.
        String s = Assembly.GetEntryAssembly().GetName().Version.ToString();
        labelStatus.Content = $"Please enter your AlnoTro login details.";
        labelHeader.Content = $"AlnoTro";
        versionHeader.Content = $"Client Version {s}";
    }

    protected override async void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (isAlreadyLoaded)
        {
            labelStatus.Content = $"Please enter your AlnoTro login details.";
            if (!AppSettings.Instance.RememberMe)
            {
                UserName.Text = string.Empty;
                Password.Text = string.Empty;
            }

            return;

        }
        else
            MainViewModel.Instance.Navigation.IsVisible = false;


        // Set before any await, so a second OnLoaded during auto-login takes the early-return
        // branch.
        isAlreadyLoaded = true;

        // Auto-login needs a name, a password and RememberMe; with an empty name the page only
        // focuses that box.
        if (UserName.Text == string.Empty)
        {
            UserName.Focus();
            return;
        }

        if (Password.Text != string.Empty && AppSettings.Instance.RememberMe)
        {
            // On the first load, non-empty boxes can only have come from the constructor's saved
            // settings.
            await Login();
        }
    }

    private async void Login_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {        
        await Login();
    }

    private async Task Login()
    {
        try
        {
            username = UserName.Text;
            password = Password.Text;

            // Cleared first so the level reads empty while authentication runs, or if an exception
            // skips the assignment at the end.
            AppSettings.Instance.UserLevel = string.Empty;

            // Fast path for demo logins
            if (username == "demo" && password == "demo")
            {
                // The fixed demo pair skips every network call and turns RememberMe off. Its
                // return also skips the queue factories and SaveSettings below.
                AppSettings.Instance.UserLevel = "Angel";
                AppSettings.Instance.RememberMe = false;

                // Set logging
                AppInsightsLogger.DGUsername = username;

                await MainViewModel.Instance.NavigationRouter.NavigateToAsync(new HomePage(),
                    Avalonia.Labs.Controls.NavigationMode.Clear);
                return;
            }

            if (!CommonUtility.IsUserAndPasswordValid(username, password))
            {                
                labelStatus.IsVisible = true;
                labelStatus.Content = "Please, select a credential first";
                labelStatus.Foreground = CommonFields.RedTextColor;
                return;
            }

            // A level name such as Gold, Silver, Angel or User, or Invalid or Error, or any other
            // level string a service sends back.
            string status = await Subscribed(username, password);

            // don't show anon for subscribers
            if (status == "Gold" || status == "Angel" || status == "Silver")
            {

            }
            else
            {
                // Anon is forced off for every status except the three above; for those three it
                // keeps its earlier value.
                AppSettings.Instance.Anon = false;
            }


            // Set logging
            AppInsightsLogger.DGUsername = UserName.Text;

            AppSettings.Instance.RememberMe = SwitchRemember.IsChecked.Value;

            // Saved credentials are kept only when the switch is on, so the constructor refills
            // the boxes next time only in that case.
            if (SwitchRemember.IsChecked.Value)
            {
                AppSettings.Instance.DGUser = UserName.Text;
                AppSettings.Instance.DGPass = Password.Text;
            }
            else
            {
                AppSettings.Instance.DGUser = String.Empty;
                AppSettings.Instance.DGPass = String.Empty;
            }

            // For paid levels, the token set by ParseAuthResponse (or cleared by TryLegacyAuth) is
            // copied to settings, the queues are sized and the app navigates home.
            if (CommonFields.IsPaidLevel(status))
            {
                labelStatus.IsVisible = true;
                labelStatus.Content = $"You are {Util.ChooseIndefiniteArticle(status)} {status}.";
                labelStatus.Foreground = CommonFields.GreenTextColor;

                AppSettings.Instance.Token = Token;

                // Angel gets scheduling and a queue size of 100, and every other paid level gets
                // 1. This page only ever sets CanSchedule to true.
                if (status == "Angel")
                {
                    AppSettings.Instance.CanSchedule = true;
                    AppSettings.Instance.MaxQueue = 100;

                }
                else
                {
                    AppSettings.Instance.MaxQueue = 1;
                }

                // setup queue size
                SOLLETROQueueing.AFactory = new SOLLETROFactory(AppSettings.Instance.MaxQueue);
                // All five factories are rebuilt with the same size, so each login replaces the
                // earlier ones with the new limit.
                SOLLETROQueueing.MFactory = new SOLLETROFactory(AppSettings.Instance.MaxQueue);
                SOLLETROQueueing.TFactory = new SOLLETROFactory(AppSettings.Instance.MaxQueue);
                SOLLETROQueueing.FFactory = new SOLLETROFactory(AppSettings.Instance.MaxQueue);
                SOLLETROQueueing.GFactory = new SOLLETROFactory(AppSettings.Instance.MaxQueue);

                // Clean up legacy log files
                AppSettings.CleanupLegacyLogFiles();

                await MainViewModel.Instance.NavigationRouter.NavigateToAsync(new HomePage(),
                    Avalonia.Labs.Controls.NavigationMode.Clear);
            }
            else if (status == "User")
            {
                labelStatus.IsVisible = true;
                labelStatus.Content = $"You need to be a Paid Subscriber." +
                                      $"Login to AlnoTro, choose Member / Subscriber and subscribe.";
                labelStatus.Foreground = CommonFields.RedTextColor;

                // The 5 second wait delays writing UserLevel and saving settings. The message
                // stays up until something changes it.
                await Task.Delay(5000);
            }
            else if (status == "Invalid")
            {
                labelStatus.IsVisible = true;
                labelStatus.Content = $"Your username or password is incorrect. Status - {status}";
                labelStatus.Foreground = CommonFields.RedTextColor;

                await Task.Delay(5000);
            }
            else if (status == "Error")
            {
                labelStatus.IsVisible = true;
                // ServerError is only set when TryLegacyAuth throws; otherwise it is empty or
                // still holds an earlier failure.
                labelStatus.Content = $"There is an error connecting to AlnoTro. Please check your internet connection and try again later. - {ServerError}";
                labelStatus.Foreground = CommonFields.RedTextColor;
            }
            else
            {
                labelStatus.IsVisible = true;
                labelStatus.Content = $"There was a problem accessing the AlnoTro servers - {status}";
                labelStatus.Foreground = CommonFields.RedTextColor;

                await Task.Delay(5000);
            }

            // Written for every non-demo outcome that does not throw, including Invalid and Error.
            AppSettings.Instance.UserLevel = status;
        }
        catch (Exception ex)
        {
            // Any exception from the steps above ends here, and its message replaces the status
            // text.
            labelStatus.IsVisible = true;
            labelStatus.Content = ex.Message;
            labelStatus.Foreground = CommonFields.GreenTextColor;
        }

        // Runs after both success and failure, so the remember-me and credential changes are saved
        // even when the level is not paid.
        AppSettings.Instance.SaveSettings();

    }

    /// <summary>
    /// Set by ParseAuthResponse and TryLegacyAuth; Login copies it to settings only for paid
    /// levels.
    /// </summary>
    public string Token = string.Empty;
    private string ServerError = string.Empty;

    public async Task<string> Subscribed(string UserName, string Password)
    {
        string clientVersion = Assembly.GetEntryAssembly().GetName().Version.ToString();

        // Try new API Gateway + Lambda API
        string result = await TryLambdaAuth(UserName, Password, clientVersion);
        // Any result other than Error, Invalid included, stops the chain, so rejected credentials
        // are not retried against the other sources.
        if (result != "Error")
            return result;

        // Fall back to the secondary service, then the legacy helper
        result = await TryElvoNoAuth(UserName, Password, clientVersion);
        if (result != "Error")
            return result;

        return await TryLegacyAuth(UserName, Password);
    }

    private async Task<string> TryLambdaAuth(string UserName, string Password, string clientVersion)
    {
        try
        {
            // The ExpandoObject serializes as a plain JSON object with exactly these five property
            // names.
            dynamic authData = new System.Dynamic.ExpandoObject();
            authData.UserName = UserName;
            authData.Password = Password;
            authData.ClientSource = "Client";
            authData.ClientOS = AppSettings.Instance.OS;
            authData.ClientVersion = clientVersion;

            // A network or parsing exception is logged as a warning and becomes Error, so
            // Subscribed tries the next source.
            dynamic authRes = await PostAsJsonAsync(LambdaAuthUrl, authData);
            string result = ParseAuthResponse(authRes);
            return result;
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Authentication,
                $"Lambda auth failed, falling back: {ex.Message}", "TryLambdaAuth");
            return "Error";
        }
    }

    private async Task<string> TryElvoNoAuth(string UserName, string Password, string clientVersion)
    {
        try
        {
            dynamic authData = new System.Dynamic.ExpandoObject();
            authData.UserName = UserName;
            authData.Password = Password;            
            authData.ClientSource = "Client";
            authData.ClientOS = AppSettings.Instance.OS;
            authData.ClientVersion = clientVersion;

            // Same request body and parsing as TryLambdaAuth, sent to a second endpoint.
            dynamic authRes = await PostAsJsonAsync("https://genetic-service.example/Auth/Authenticate", authData);

            string result = ParseAuthResponse(authRes);
            return result;
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogWarning(AppInsightsLogger.ServiceArea.Authentication,
                $"genetic-service.example auth failed, falling back: {ex.Message}", "TryElvoNoAuth");
            return "Error";
        }
    }

    private async Task<string> TryLegacyAuth(string UserName, string Password)
    {
        try
        {
            DGC.DGHelper DNAHelper = new DGC.DGHelper();
            string result = DNAHelper.CheckStatus(UserName, Password);

            // A null, empty or "Unknown" result falls through to Error without setting
            // ServerError. A real status clears the token because this source returns none.
            if (!String.IsNullOrEmpty(result) && result != "Unknown")
            {
                Token = string.Empty;
                AppSettings.Instance.Token = Token;
                return result;
            }
        }
        catch (Exception err)
        {
            // Keeps both message and stack trace for the Error branch of Login to display.
            ServerError = $"{err.Message}/{err.StackTrace}";
            AppInsightsLogger.LogError(err, AppInsightsLogger.ServiceArea.Authentication,
                "All auth methods failed", "TryLegacyAuth");
        }

        return "Error";
    }

    private string ParseAuthResponse(dynamic authRes)
    {
        try
        {
            // If Token cannot be read as a string the catch runs; either way the field ends up
            // non-null.
            string token = authRes.Token;
            Token = token ?? string.Empty;
        }
        catch
        {
            Token = string.Empty;
        }
        AppSettings.Instance.Token = Token;

        // Save policy status from response
        try
        {
            // The policy fields are optional. A failed read or cast is ignored, and an empty
            // version skips SetPolicyStatus.
            string policyVersion = (string)authRes.PolicyVersion;
            bool policyAccepted = (bool)authRes.PolicyAccepted;
            if (!string.IsNullOrEmpty(policyVersion))
                MainViewModel.Instance.SetPolicyStatus(policyVersion, policyAccepted);
        }
        catch { }

        string s = (string)authRes.Message;
        // Both sides are lowered, so any casing of "Invalid login" matches; a null Message skips
        // this test.
        if (s?.ToLower() == "Invalid login".ToLower())
        {
            return "Invalid";
        }
        else if (authRes.Level != null)
        {
            // Admin maps to Angel, and any other level passes through unchanged, so Gold stays
            // Gold.
            string level = (string)authRes.Level;
            if (level == "Admin")
                return "Angel";
            else
                return level;
        }
        else if (s == string.Empty)
        {
            // With no Level, an empty Message means bad credentials, while a null or other Message
            // gives Error and the next source is tried.
            return "Invalid";
        }
        else
        {
            return "Error";
        }
    }

    /// <summary>
    /// Returns the parsed body whatever the HTTP status, so a JSON error reply still reaches
    /// ParseAuthResponse. An empty body parses to null, which makes ParseAuthResponse throw and the
    /// caller return Error.
    /// </summary>
    public static async Task<dynamic> PostAsJsonAsync(string url, dynamic data)
    {
        HttpClient httpClient = new HttpClient();

        StringContent jsonContent =
            new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(data));
        // StringContent would otherwise label the body text/plain, so the media type is set to
        // JSON here.
        jsonContent.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

        HttpResponseMessage response = await httpClient.PostAsync(url, jsonContent);
        HttpContent responseContent = response.Content;

        var resJson = await responseContent.ReadAsStringAsync();
        dynamic authRes = Newtonsoft.Json.JsonConvert.DeserializeObject(resJson);
        return authRes;
    }

    private async void Recover_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Open recover password url
        try
        {
            await IoHelpers.OpenBrowserAsync("https://www.account-portal.example/forgot-password.html");
        }
        catch
        {
            // If no browser can be opened, the button is hidden and lblRecover and txtRecover are
            // shown in its place.
            btnRecover.IsVisible = false;
            lblRecover.IsVisible = true;
            txtRecover.IsVisible = true;
        }
    }

    private async void Password_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Open change password url
        try
        {
            await IoHelpers.OpenBrowserAsync("https://www.account-portal.example/account.html");
        }
        catch
        {
            // Same fallback as Recover_Clicked, using the change-password controls.
            btnPassword.IsVisible = false;
            lblPassword.IsVisible = true;
            txtPassword.IsVisible = true;
        }
    }

}
