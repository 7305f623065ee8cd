using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AlnoTro.Logging;
using Newtonsoft.Json;

namespace AlnoTro.Services;

/// <summary>
/// Client for the service-status feed. The feed is polled on a short TTL so the client can
/// warn the user about service problems. Failures are silent (a show-nothing fallback);
/// nothing here blocks the app.
/// </summary>
public sealed class ServiceStatusService
{
    public static ServiceStatusService Instance { get; } = new();

    private const string Url = "https://status-feed.example/service-status.json";
    /// <summary>
    /// The cached feed is reused for 60 seconds before another fetch.
    /// </summary>
    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Shared client for every fetch; a 10-second timeout falls into the catch and returns the
    /// stale copy.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Allows only one fetch at a time, so concurrent callers share a single request.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private ServiceStatusFeed? _cached;
    private DateTime _fetchedUtc = DateTime.MinValue;

    private ServiceStatusService()
    {
    }

    /// <summary>Returns the latest feed, refreshing if the cached copy is older than the TTL.</summary>
    public async Task<ServiceStatusFeed?> GetFeedAsync()
    {
        // Lock-free fast path for a fresh cache.
        if (_cached is not null && DateTime.UtcNow - _fetchedUtc < Ttl)
        {
            return _cached;
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Re-check inside the lock in case another caller just refreshed.
            if (_cached is not null && DateTime.UtcNow - _fetchedUtc < Ttl)
            {
                return _cached;
            }

            try
            {
                // Bust any edge/intermediary cache; cheap and keeps the TTL meaningful.
                long bucket = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
                string json = await _http.GetStringAsync($"{Url}?t={bucket}").ConfigureAwait(false);

                var feed = JsonConvert.DeserializeObject<ServiceStatusFeed>(json);
                // A null result, as for the JSON text "null", keeps the previous cache and does
                // not refresh the timestamp.
                if (feed is not null)
                {
                    _cached = feed;
                    // Only a successful parse resets the timestamp, so failures retry on the next
                    // call.
                    _fetchedUtc = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                // Silent UI fallback; keep any stale copy we already have.
                AppInsightsLogger.LogInfo(
                    AppInsightsLogger.ServiceArea.UI,
                    $"Service-status feed fetch failed: {ex.Message}",
                    "ServiceStatus.Fetch");
            }

            return _cached;
        }
        finally
        {
            // Released in finally so a failed fetch cannot keep the gate locked.
            _gate.Release();
        }
    }

    /// <summary>Returns one service's entry, or null if the feed is unavailable / lacks the key.</summary>
    public async Task<ServiceStatus?> GetServiceAsync(string key)
    {
        var feed = await GetFeedAsync().ConfigureAwait(false);
        // Null when the feed, its service map or the key is missing.
        return feed?.Services is not null && feed.Services.TryGetValue(key, out var s) ? s : null;
    }

    /// <summary>Kicks off a fetch in the background (fire-and-forget) so a later read finds it warm.</summary>
    public void Prefetch()
    {
        // Any exceptions are caught inside GetFeedAsync, so the discarded task does not fault.
        _ = GetFeedAsync();
    }

    // -------------------------------------------------------------------------
    // Pure helpers (unit-testable): the merge / gating logic the client applies.
    // -------------------------------------------------------------------------

    /// <summary>Banner display level. An explicit level wins; otherwise it's derived from status.</summary>
    public static string ResolveLevel(string? level, string? status)
    {
        // Unknown or empty levels are ignored and derived from status.
        if (level == "warning" || level == "tip" || level == "note")
        {
            return level;
        }

        // Only degraded and disrupted turn into a warning; every other status gives a note.
        return status == "degraded" || status == "disrupted" ? "warning" : "note";
    }

    /// <summary>Alert-window badge text for a status. Empty for "operational" (no badge).</summary>
    public static string BadgeLabel(string? status) => status switch
    {
        "coming_soon" => "Coming Soon",
        "unavailable" => "Unavailable",
        "degraded" => "Degraded",
        "disrupted" => "Down",
        _ => ""
    };

    /// <summary>-1/0/1 semantic compare; treats missing/blank segments as 0 (e.g. 4.0 &lt; 4.0.379).</summary>
    public static int CompareVersions(string a, string b)
    {
        // Keeps each segment's leading digits, so "2-beta" reads as 2, and non-numeric or blank
        // parts read as 0.
        int[] Parts(string v) => (v ?? "").Split('.')
                                      .Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n)
                                                       ? n : 0)
                                      .ToArray();

        var pa = Parts(a);
        var pb = Parts(b);
        // The shorter version is padded with zeros: "4.0" vs "4.0.379" compares 0 with 379 and
        // returns -1.
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            int va = i < pa.Length ? pa[i] : 0;
            int vb = i < pb.Length ? pb[i] : 0;
            if (va != vb)
            {
                return va.CompareTo(vb);
            }
        }

        return 0;
    }

    /// <summary>True when the running client predates the feature's min_client_version (needs update).</summary>
    public static bool NeedsUpdate(ServiceStatus svc, string clientVersion)
        => !string.IsNullOrEmpty(svc.MinClientVersion)
           && CompareVersions(clientVersion, svc.MinClientVersion!) < 0;

    /// <summary>True when a notice that says "already working in a newer release" applies to this client.</summary>
    public static bool ResolvedInThisBuild(ServiceStatus svc, string clientVersion)
        => !string.IsNullOrEmpty(svc.MinClientVersion)
           && CompareVersions(clientVersion, svc.MinClientVersion!) >= 0;

    /// <summary>True when the client predates this build's first possible failure — i.e. the issue cannot apply.</summary>
    public static bool PredatesIssue(ServiceStatus svc, string clientVersion)
        => !string.IsNullOrEmpty(svc.MinAffectedVersion)
           && CompareVersions(clientVersion, svc.MinAffectedVersion!) < 0;
}

// -----------------------------------------------------------------------------
// Feed model. Unknown fields are ignored by Json.NET, so new optional fields
// never break an older client.
// -----------------------------------------------------------------------------

public sealed class ServiceStatusFeed
{
    public string? LastUpdated { get; set; }
    public string? LatestClientVersion { get; set; }
    /// <summary>
    /// Defaults to empty, though a JSON null can still set it to null; GetServiceAsync checks for
    /// that.
    /// </summary>
    public Dictionary<string, ServiceStatus> Services { get; set; } = new();
}

public sealed class ServiceStatus
{
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string? MinClientVersion { get; set; }
    public string? MinAffectedVersion { get; set; }
    public StatusBanner? Banner { get; set; }
    public List<HistoryEntry>? History { get; set; }
    public string? LastChecked { get; set; }

    /// <summary>True when there is no degradation to warn about (green).</summary>
    public bool IsOperational => string.IsNullOrEmpty(Status) || Status == "operational";
}

public sealed class StatusBanner
{
    public string Level { get; set; } = "";   // warning | note | tip
    public string Text { get; set; } = "";
}

public sealed class HistoryEntry
{
    public string? Date { get; set; }
    public string Version { get; set; } = "";
    public string Note { get; set; } = "";
    public string? Status { get; set; }
}
