using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stoker.Hub;

/// <summary>The locally-running Hub version, derived from the assembly version. Drives
/// both update checks and the UI.</summary>
public static class AppInfo
{
    public static readonly string Version =
        typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}

/// <summary>The latest published release, as served by the update feed. The update
/// service only discovers; it never downloads or runs anything.</summary>
public class UpdateManifest
{
    public string Version { get; set; } = "";
    public string? Url { get; set; }      // release page / description link
    public string? Notes { get; set; }
    public DateTime? PublishedUtc { get; set; }
}

/// <summary>The UI's view of update state: what's running, what's known, whether a
/// release is newer, and the diagnostics behind "updates" (feed URL, last check time,
/// last error). Wire shape — keep fields additive.</summary>
public class UpdateStatus
{
    public bool Enabled { get; set; }
    public string FeedUrl { get; set; } = "";
    public string CurrentVersion { get; set; } = AppInfo.Version;
    public string? LatestVersion { get; set; }
    public bool UpdateAvailable { get; set; }
    public string? DownloadUrl { get; set; }
    public string? Notes { get; set; }
    public DateTime? PublishedUtc { get; set; }
    public DateTime? LastCheckUtc { get; set; }
    public string? LastError { get; set; }
}

/// <summary>Checks a version feed (JSON manifest over HTTPS) for a newer Hub release,
/// once a day when enabled in Settings.
/// Discovery only — no downloads, no installs from here.</summary>
public class UpdateService : BackgroundService
{
    public const string DefaultFeedUrl = "https://updates.example/latest.json";

    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
    /// <summary>
    /// Web defaults bind camelCase feed fields such as "publishedUtc" to these properties,
    /// case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly SettingsService _settings;
    private readonly ILogger<UpdateService> _log;
    /// <summary>
    /// The 15-second timeout keeps a hung feed from stalling the check loop or the "check now"
    /// request.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly object _lock = new();
    private CachedResult? _last;

    public UpdateService(SettingsService settings, ILogger<UpdateService> log)
    {
        _settings = settings;
        _log = log;
        // Restore the last known result so the UI has a banner without waiting up to a day.
        var raw = _settings.GetValue("update_last");
        if (raw is not null)
            try { _last = JsonSerializer.Deserialize<CachedResult>(raw, Json); } catch { }
    }

    public bool Enabled => _settings.GetValue("update_check_enabled") == "true";
    /// <summary>
    /// A blank or missing setting falls back to the default feed.
    /// </summary>
    public string FeedUrl => _settings.GetValue("update_feed_url") is var url && !string.IsNullOrWhiteSpace(url) ? url : DefaultFeedUrl;

    public UpdateStatus Status()
    {
        lock (_lock)
        {
            var s = new UpdateStatus
            {
                Enabled = Enabled,
                FeedUrl = FeedUrl,
                CurrentVersion = AppInfo.Version,
                LatestVersion = _last?.LatestVersion,
                DownloadUrl = _last?.DownloadUrl,
                Notes = _last?.Notes,
                PublishedUtc = _last?.PublishedUtc,
                LastCheckUtc = _last?.LastCheckUtc,
                LastError = _last?.LastError,
            };
            // Computed on each read, not stored, so the same cached result compares correctly
            // after the Hub itself is upgraded.
            s.UpdateAvailable = IsNewer(s.LatestVersion, s.CurrentVersion);
            return s;
        }
    }

    /// <summary>Runs a feed check now (the Settings "check now" button, and the daily
    /// tick). A failed check keeps the last-known result and records the error; a cancelled one
    /// records nothing.</summary>
    public async Task<UpdateStatus> CheckNowAsync(CancellationToken ct = default)
    {
        // The check time is recorded even when the check fails, so a failing feed is retried a day
        // later, not hourly.
        var result = new CachedResult { LastCheckUtc = DateTime.UtcNow };
        try
        {
            var m = await _http.GetFromJsonAsync<UpdateManifest>(FeedUrl, Json, ct);
            if (m is null || string.IsNullOrWhiteSpace(m.Version))
            {
                result.LastError = "The update feed did not return a version.";
                CarryForwardLastKnown(result);
            }
            else
            {
                result.LatestVersion = m.Version.Trim();
                result.DownloadUrl = m.Url;
                result.Notes = m.Notes;
                result.PublishedUtc = m.PublishedUtc;
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            result.LastError = ex.Message;
            CarryForwardLastKnown(result);
            _log.LogWarning(ex, "Update check against {Feed} failed", FeedUrl);
        }

        // The cached field and the persisted copy change under the same lock that Status reads
        // under.
        lock (_lock)
        {
            _last = result;
            _settings.SetValue("update_last",
                JsonSerializer.Serialize(result, Json));
        }
        return Status();
    }

    // Background: a day-old result (or none) triggers a check; the worker wakes hourly so
    // a settings change (enable / new feed URL) takes effect without a restart.
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first check waits 30 seconds after start; cancellation during the wait ends the
        // worker quietly.
        try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); } catch (OperationCanceledException) { return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            // Runs when there is no prior check time, or the last check is at least 24 hours old.
            if (Enabled && (_last?.LastCheckUtc is not { } last || DateTime.UtcNow - last >= CheckInterval))
            {
                try { await CheckNowAsync(stoppingToken); }
                catch (Exception ex) { _log.LogWarning(ex, "Scheduled update check failed"); }
            }
            // Hourly wake-ups let a changed enable flag or feed URL apply within an hour.
            try { await Task.Delay(TimeSpan.FromHours(1), stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }

    // A failed check still surfaces the last-known release in the card/banner.
    private void CarryForwardLastKnown(CachedResult result)
    {
        // With no earlier result, a failed check stores only the error and the time.
        if (_last is null) return;
        result.LatestVersion = _last.LatestVersion;
        result.DownloadUrl = _last.DownloadUrl;
        result.Notes = _last.Notes;
        result.PublishedUtc = _last.PublishedUtc;
    }

    // "Newer" only when both sides parse as versions — the comparison is numeric, not
    // lexicographic (0.70.10 is newer than 0.70.9), and prerelease-suffixed strings never
    // masquerade as upgrades.
    private static bool IsNewer(string? candidate, string current) =>
        !string.IsNullOrWhiteSpace(candidate)
        && Version.TryParse(candidate, out var c) && Version.TryParse(current, out var cur) && c > cur;

    private class CachedResult
    {
        public string? LatestVersion { get; set; }
        public string? DownloadUrl { get; set; }
        public string? Notes { get; set; }
        public DateTime? PublishedUtc { get; set; }
        public DateTime? LastCheckUtc { get; set; }
        public string? LastError { get; set; }
    }
}
