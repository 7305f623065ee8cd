/*
 * Backs the subscription page: it shows the user's tier, lists purchasable plans and hands
 * checkout, billing management and cancellation to a remote payments API by opening returned URLs
 * in the browser. The constructor seeds the tier from local settings, then starts
 * LoadSubscriptionDataAsync. That method fetches plans and the server-reported level, falling back
 * to two built-in plans on failure, and then fetches billing status. The status call stores the
 * payment provider in _currentProvider, which the billing and cancel commands read later, so those
 * commands send "stripe" until a status response has set it. Every request posts a JSON body and
 * uses its own HttpClient.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using AlnoTro.Logging;
using AlnoTro.Utilities;
using ReactiveUI;

namespace AlnoTro.ViewModels;

public partial class SubscriptionPageViewModel : ViewModelBase
{
    private const string SubscriptionApiUrl = "https://api.subscriptions.example/payments";

    /// <summary>
    /// Shared by every deserialization here. The DTO properties use the API's snake_case names, so
    /// keys bind directly; case-insensitivity also accepts keys that differ only in letter case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _hasSubscription;
    [ObservableProperty] private bool _hasManagedSubscription;
    [ObservableProperty] private bool _showYearlyPrices;
    [ObservableProperty] private string _currentLevel = string.Empty;
    [ObservableProperty] private string _currentLevelDescription = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    /// <summary>
    /// Plain field rather than an observable property because no UI binds to it; it is read only
    /// when building the manage-billing and cancel requests.
    /// </summary>
    private string _currentProvider = string.Empty;
    [ObservableProperty] private string _subscriptionDetails = string.Empty;
    [ObservableProperty] private ObservableCollection<PlanViewModel> _plans = new();

    public SubscriptionPageViewModel()
    {
        RefreshCommand = ReactiveCommand.CreateFromTask(LoadSubscriptionDataAsync);
        ManageBillingCommand = ReactiveCommand.CreateFromTask(OnManageBillingAsync);
        CancelSubscriptionCommand = ReactiveCommand.CreateFromTask(OnCancelSubscriptionAsync);

        CurrentLevel = NormalizeLevel(AppSettings.Instance.UserLevel);
        CurrentLevelDescription = GetLevelDescription(CurrentLevel);
        // Any level other than "User" or "Demo" counts as subscribed, including unrecognised names
        // such as "Angel" or a custom tier string.
        HasSubscription = CurrentLevel != "User" && CurrentLevel != "Demo";

        // The constructor returns before the network calls complete, so the locally derived level
        // and description stay visible until the server answers.
        LoadSubscriptionDataAsync();
    }

    public System.Windows.Input.ICommand RefreshCommand { get; }
    public System.Windows.Input.ICommand ManageBillingCommand { get; }
    public System.Windows.Input.ICommand CancelSubscriptionCommand { get; }

    /// <summary>
    /// Prefers the name held by the logger and falls back to the stored settings user when that
    /// name is null, empty or whitespace.
    /// </summary>
    private static string AccountUsername => string.IsNullOrWhiteSpace(AppInsightsLogger.DGUsername)
        ? AppSettings.Instance.DGUser
        : AppInsightsLogger.DGUsername;

    private async Task LoadSubscriptionDataAsync()
    {
        IsLoading = true;
        StatusMessage = string.Empty;

        try
        {
            // The same client is passed to LoadSubscriptionStatusAsync, so it stays alive for both
            // requests.
            using var httpClient = new HttpClient();
            var username = AccountUsername;

            var content = new StringContent(JsonSerializer.Serialize(new { username }), Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync($"{SubscriptionApiUrl}/plans", content);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<PlansResponse>(json, JsonOptions);
                // A null result (for example a body of "null") leaves Plans untouched and loads no
                // defaults; only a non-success status or an exception triggers the built-in plans.
                if (result != null)
                {
                    // A missing current_level falls back to the current local level. Examples:
                    // local "Gold" with server "User" keeps Gold; local "User" with server
                    // "Subscriber" becomes "Silver".
                    var serverLevel = NormalizeLevel(result.current_level ?? CurrentLevel);
                    // Only trust server-reported level when it's an actual paid tier.
                    // If server says "User" but we know they subscribed, keep the local level.
                    if (serverLevel != "User" || !HasSubscription)
                    {
                        CurrentLevel = serverLevel;
                        CurrentLevelDescription = GetLevelDescription(CurrentLevel);
                        HasSubscription = CurrentLevel != "User" && CurrentLevel != "Demo";
                    }

                    Plans.Clear();
                    if (result.plans != null)
                    {
                        foreach (var plan in result.plans)
                        {
                            Plans.Add(new PlanViewModel
                            {
                                Id = plan.id ?? "",
                                Name = plan.name ?? "",
                                Description = plan.description ?? "",
                                MonthlyPrice = plan.monthly_price,
                                YearlyPrice = plan.yearly_price,
                                Features = plan.features ?? Array.Empty<string>(),
                                IsCurrent = plan.is_current,
                                SubscribeCommand = ReactiveCommand.CreateFromTask<string>(period => OnSubscribeAsync(plan.id ?? "", period))
                            });
                        }
                    }
                }
            }
            else
            {
                LoadDefaultPlans();
            }

            // Runs after either a parsed response or the default plans. An exception earlier in
            // the try skips it, leaving the previous status values in place.
            await LoadSubscriptionStatusAsync(httpClient, username);
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.UI, "Failed to load subscription plans from server", "LoadSubscriptionDataAsync");
            LoadDefaultPlans();
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Any failure (network, non-JSON body) is swallowed and clears the managed-subscription flag
    /// and details. A non-success status code changes nothing.
    /// </summary>
    private async Task LoadSubscriptionStatusAsync(HttpClient httpClient, string username)
    {
        try
        {
            var content = new StringContent(JsonSerializer.Serialize(new { username, token = AppSettings.Instance.Token }), Encoding.UTF8, "application/json");
            var response = await httpClient.PostAsync($"{SubscriptionApiUrl}/status", content);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                var status = JsonSerializer.Deserialize<SubscriptionStatusResponse>(json, JsonOptions);
                if (status != null)
                {
                    HasManagedSubscription = status.has_managed_subscription;
                    _currentProvider = status.payment_provider ?? string.Empty;
                    SubscriptionDetails = FormatSubscriptionDetails(status);
                }
            }
        }
        catch
        {
            HasManagedSubscription = false;
            SubscriptionDetails = string.Empty;
        }
    }

    /// <summary>
    /// Builds a single line of details joined by a bullet separator. For example, yearly,
    /// cancel_at_period_end true and provider "stripe" give "Annual billing • Active until
    /// &lt;date&gt; • Cancellation pending • via Stripe".
    /// </summary>
    private static string FormatSubscriptionDetails(SubscriptionStatusResponse status)
    {
        // An inactive or unmanaged subscription shows no details at all, even if other fields are
        // filled.
        if (!status.active || !status.has_managed_subscription)
            return string.Empty;

        var parts = new System.Collections.Generic.List<string>();

        if (!string.IsNullOrEmpty(status.billing_interval))
        {
            // Only the exact string "yearly" reads as Annual; any other non-empty interval is
            // shown as Monthly.
            var cycle = status.billing_interval == "yearly" ? "Annual" : "Monthly";
            parts.Add($"{cycle} billing");
        }

        // current_period_end arrives as Unix seconds in a string. A non-numeric value silently
        // drops the date part.
        if (!string.IsNullOrEmpty(status.current_period_end) &&
            long.TryParse(status.current_period_end, out var epoch))
        {
            // Converted to the machine's local time zone before formatting with the month name
            // spelled out.
            var date = DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime;
            var label = status.cancel_at_period_end ? "Active until" : "Renews";
            parts.Add($"{label} {date:MMMM d, yyyy}");
        }

        if (status.cancel_at_period_end)
            parts.Add("Cancellation pending");

        if (!string.IsNullOrEmpty(status.payment_provider))
            parts.Add($"via {char.ToUpper(status.payment_provider[0])}{status.payment_provider[1..]}");

        return string.Join("  •  ", parts);
    }

    /// <summary>
    /// Fallback plans used when the server cannot be reached or rejects the plans request.
    /// IsCurrent is derived from the already normalised CurrentLevel rather than from the server.
    /// </summary>
    private void LoadDefaultPlans()
    {
        Plans.Clear();

        Plans.Add(new PlanViewModel
        {
            Id = "silver",
            Name = "Silver",
            Description = "Access to all DNA service data gathering",
            MonthlyPrice = 5.00m,
            YearlyPrice = 50.00m,
            Features = new[]
            {
                "Gather data from all supported DNA services",
                "Export to Excel and CSV",
                "Autosomal analysis tools"
            },
            IsCurrent = CurrentLevel == "Silver",
            SubscribeCommand = ReactiveCommand.CreateFromTask<string>(period => OnSubscribeAsync("silver", period))
        });

        Plans.Add(new PlanViewModel
        {
            Id = "gold",
            Name = "Gold",
            Description = "Everything in Silver plus advanced features",
            MonthlyPrice = 10.00m,
            YearlyPrice = 100.00m,
            Features = new[]
            {
                "Everything in Silver",
                "Anonymized name display",
                "Priority data processing"
            },
            IsCurrent = CurrentLevel == "Gold",
            SubscribeCommand = ReactiveCommand.CreateFromTask<string>(period => OnSubscribeAsync("gold", period))
        });
    }

    /// <summary>
    /// billingPeriod is the command parameter from the plan's button; null is sent as "monthly".
    /// The provider is always "stripe" for new checkouts.
    /// </summary>
    private async Task OnSubscribeAsync(string planId, string? billingPeriod)
    {
        StatusMessage = "Creating checkout session...";

        try
        {
            using var httpClient = new HttpClient();
            var username = AccountUsername;
            // The email falls back to the username when no notification email is configured.
            var content = new StringContent(
                JsonSerializer.Serialize(new
                {
                    username,
                    token = AppSettings.Instance.Token,
                    email = !string.IsNullOrWhiteSpace(AppSettings.Instance.NotifyEmail)
                        ? AppSettings.Instance.NotifyEmail : username,
                    plan = planId,
                    billing_period = billingPeriod ?? "monthly",
                    payment_provider = "stripe"
                }),
                Encoding.UTF8, "application/json");

            var response = await httpClient.PostAsync($"{SubscriptionApiUrl}/create-checkout", content);
            // The response status is not checked. An error body without checkout_url goes to the
            // "unable" message, and a body that is not JSON throws into the catch.
            var json = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<CheckoutResponse>(json, JsonOptions);

            if (result?.checkout_url != null)
            {
                StatusMessage = "Opening checkout in your browser...";
                await IoHelpers.OpenBrowserAsync(result.checkout_url);
                // Nothing is refreshed automatically after checkout; the user must trigger
                // RefreshCommand to pick up the new level.
                StatusMessage = "Complete your purchase in the browser, then click Refresh.";
            }
            else
            {
                StatusMessage = "Unable to create checkout session. Please try again or visit subscriptions.example.";
            }
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.UI, "Failed to create checkout session", "OnSubscribeAsync");
            StatusMessage = "Connection error. Please try again or subscribe at subscriptions.example.";
        }
    }

    private async Task OnManageBillingAsync()
    {
        StatusMessage = "Opening billing portal...";

        try
        {
            using var httpClient = new HttpClient();
            var username = AccountUsername;
            var content = new StringContent(
                JsonSerializer.Serialize(new
                {
                    username,
                    token = AppSettings.Instance.Token,
                    payment_provider = string.IsNullOrEmpty(_currentProvider) ? "stripe" : _currentProvider
                }),
                Encoding.UTF8, "application/json");

            var response = await httpClient.PostAsync($"{SubscriptionApiUrl}/manage-billing", content);
            var json = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<BillingResponse>(json, JsonOptions);

            if (result?.billing_url != null)
            {
                await IoHelpers.OpenBrowserAsync(result.billing_url);
                // Clears the progress message on success because the portal opens outside the app.
                StatusMessage = string.Empty;
            }
            else
            {
                StatusMessage = "Unable to open billing portal. Please visit subscriptions.example.";
            }
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.UI, "Failed to open billing portal", "OnManageBillingAsync");
            StatusMessage = "Connection error. Please manage your billing at subscriptions.example.";
        }
    }

    private async Task OnCancelSubscriptionAsync()
    {
        StatusMessage = "Processing cancellation...";

        try
        {
            using var httpClient = new HttpClient();
            var content = new StringContent(
                JsonSerializer.Serialize(new
                {
                    username = AccountUsername,
                    token = AppSettings.Instance.Token,
                    payment_provider = string.IsNullOrEmpty(_currentProvider) ? "stripe" : _currentProvider
                }),
                Encoding.UTF8, "application/json");

            var response = await httpClient.PostAsync($"{SubscriptionApiUrl}/cancel", content);
            var json = await response.Content.ReadAsStringAsync();
            var result = JsonSerializer.Deserialize<CancelResponse>(json, JsonOptions);

            // Only an explicit cancelled=true counts as success; a missing or false flag shows the
            // failure message.
            if (result?.cancelled == true)
            {
                // The server's message is shown when present. The local level and status are not
                // reloaded here.
                StatusMessage = result.message ?? "Subscription will be cancelled at the end of the billing period.";
            }
            else
            {
                StatusMessage = "Unable to cancel. Please contact support or manage at subscriptions.example.";
            }
        }
        catch (Exception ex)
        {
            AppInsightsLogger.LogError(ex, AppInsightsLogger.ServiceArea.UI, "Failed to cancel subscription", "OnCancelSubscriptionAsync");
            StatusMessage = "Connection error. Please try again.";
        }
    }

    /// <summary>
    /// Null or empty means "User", and the legacy name "Subscriber" maps to "Silver". Every other
    /// value, including whitespace, passes through unchanged, so "Gold" stays "Gold".
    /// </summary>
    private static string NormalizeLevel(string? level)
    {
        if (string.IsNullOrEmpty(level))
            return "User";
        return level == "Subscriber" ? "Silver" : level;
    }

    /// <summary>
    /// "User" and any unrecognised level fall through to the not-subscribed text.
    /// </summary>
    private static string GetLevelDescription(string level) => level switch
    {
        "Angel" => "You have full access to all features including scheduled gathering. Thank you for your support!",
        "Gold" => "You have access to all features including anonymized display.",
        "Silver" => "You have access to all DNA data gathering services.",
        "Demo" => "You are using the demo. Subscribe to unlock full features.",
        _ => "You are not currently subscribed. Subscribe to start gathering DNA data."
    };

    /// <summary>
    /// Response of the plans endpoint; property names match the JSON keys literally.
    /// </summary>
    private class PlansResponse
    {
        public PlanDto[]? plans { get; set; }
        public string? current_level { get; set; }
    }

    /// <summary>
    /// Prices are decimals, so missing numeric fields deserialize as 0 and a missing is_current as
    /// false.
    /// </summary>
    private class PlanDto
    {
        public string? id { get; set; }
        public string? name { get; set; }
        public string? description { get; set; }
        public string[]? features { get; set; }
        public decimal monthly_price { get; set; }
        public decimal yearly_price { get; set; }
        public bool is_current { get; set; }
    }

    private class CheckoutResponse
    {
        public string? checkout_url { get; set; }
    }

    private class BillingResponse
    {
        public string? billing_url { get; set; }
    }

    private class CancelResponse
    {
        public string? message { get; set; }
        public bool cancelled { get; set; }
    }

    /// <summary>
    /// Response of the status endpoint. current_period_end is kept as a string and parsed later by
    /// FormatSubscriptionDetails.
    /// </summary>
    private class SubscriptionStatusResponse
    {
        public string? level { get; set; }
        public bool active { get; set; }
        public string? payment_provider { get; set; }
        public bool has_managed_subscription { get; set; }
        public string? billing_interval { get; set; }
        public string? current_period_end { get; set; }
        public bool cancel_at_period_end { get; set; }
        public string? subscription_updated_at { get; set; }
    }
}
