using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Stoker.Shared;

namespace Stoker.Hub;

/// <summary>Runs the stored HTTP checks (one instance, shared with /api/overview).</summary>
public class CheckRunner : BackgroundService
{
    private readonly SettingsService _settings;
    private readonly EventService _events;
    private readonly ILogger<CheckRunner> _log;

    /// <summary>What /api/overview shows for one check after its latest run.</summary>
    public record CheckState(long Id, string Name, string Url, bool Up, int? StatusCode, string? Error,
        DateTime LastCheckedUtc, long ResponseMs, int? CertDaysLeft);

    // One per enabled check, keyed by check id; Check is swapped in place when an edit keeps the
    // name and URL, so the failure count and down state carry over.
    private sealed class Tracker
    {
        public volatile StoredCheck Check = null!;
        public CancellationTokenSource Cts = null!;
        public int Failures;
        public bool Down;
        public bool CertWarned;
        public volatile CheckState? State;
    }

    private readonly ConcurrentDictionary<long, Tracker> _trackers = new();

    public CheckRunner(SettingsService settings, EventService events, ILogger<CheckRunner> log)
    {
        _settings = settings;
        _events = events;
        _log = log;
    }

    public object States => _trackers.Values.Select(t => t.State).OfType<CheckState>()
        .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        int version = -1;
        while (!stoppingToken.IsCancellationRequested)
        {
            // The list is re-read only when SettingsService bumps its version.
            if (_settings.ChecksVersion != version)
            {
                version = _settings.ChecksVersion;
                var current = _settings.Checks.Where(c => c.Enabled).ToDictionary(c => c.Id);
                foreach (var (id, t) in _trackers)
                {
                    if (current.TryGetValue(id, out var c) && c.Name == t.Check.Name && c.Url == t.Check.Url)
                    {
                        t.Check = c;
                        continue;
                    }
                    t.Cts.Cancel();
                    _trackers.TryRemove(id, out _);
                }
                foreach (var c in current.Values.Where(c => !_trackers.ContainsKey(c.Id)))
                {
                    var t = new Tracker { Check = c, Cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken) };
                    _trackers[c.Id] = t;
                    _ = Loop(t, t.Cts.Token);
                }
            }
            try { await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task Loop(Tracker t, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try { await RunOnce(t, token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception ex) { _log.LogWarning(ex, "Check '{Name}' failed to run", t.Check.Name); }
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, t.Check.IntervalSeconds)), token); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task RunOnce(Tracker t, CancellationToken token)
    {
        var check = t.Check;
        X509Certificate2? cert = null;
        // A fresh handler per run, so every run makes its own connection and sees the certificate.
        using var handler = new SocketsHttpHandler();
        handler.SslOptions.RemoteCertificateValidationCallback = (_, c, _, errors) =>
        {
            cert = c as X509Certificate2;
            return errors == SslPolicyErrors.None;
        };
        using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, check.TimeoutSeconds)));

        int? status = null;
        string? error = null;
        var sw = Stopwatch.StartNew();
        try
        {
            using var resp = await http.GetAsync(check.Url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            status = (int)resp.StatusCode;
            if (check.ExpectedStatus is { } expected ? status != expected : !resp.IsSuccessStatusCode)
                error = check.ExpectedStatus is { } e ? $"HTTP {status}, expected {e}" : $"HTTP {status}";
            else if (!string.IsNullOrEmpty(check.Keyword) &&
                     !(await resp.Content.ReadAsStringAsync(timeout.Token)).Contains(check.Keyword, StringComparison.Ordinal))
                error = $"Keyword '{check.Keyword}' not found";
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            error = $"Timed out after {check.TimeoutSeconds} s";
        }
        catch (HttpRequestException ex)
        {
            error = ex.InnerException is { Message.Length: > 0 } inner && !ex.Message.Contains(inner.Message)
                ? $"{ex.Message} ({inner.Message})" : ex.Message;
        }
        sw.Stop();
        token.ThrowIfCancellationRequested();

        int? certDays = cert is null ? null : (int)Math.Floor((cert.NotAfter.ToUniversalTime() - DateTime.UtcNow).TotalDays);
        var source = "check:" + check.Name;
        if (error is null)
        {
            t.Failures = 0;
            if (t.Down)
            {
                t.Down = false;
                var sev = _settings.Alerts.NotifyOnRecovery ? EventSeverity.Warning : EventSeverity.Info;
                Record(check, source, sev, "check.recovered", $"Check '{check.Name}' is up again ({status}, {sw.ElapsedMilliseconds} ms).");
            }
        }
        else if (++t.Failures >= Math.Max(1, check.FailureThreshold) && !t.Down)
        {
            t.Down = true;
            Record(check, source, EventSeverity.Critical, "check.down",
                $"Check '{check.Name}' is down after {t.Failures} failed attempt(s): {error}.");
        }

        // Only https runs see a certificate. One warning each time the days left drop below the threshold; a renewal re-arms it.
        if (certDays is { } days)
        {
            if (days < check.CertWarnDays && !t.CertWarned)
            {
                t.CertWarned = true;
                Record(check, source, EventSeverity.Warning, "check.certificate",
                    $"The certificate of '{check.Name}' expires in {days} day(s) ({cert!.NotAfter.ToUniversalTime():yyyy-MM-dd}).");
            }
            else if (days >= check.CertWarnDays) t.CertWarned = false;
        }

        t.State = new CheckState(check.Id, check.Name, check.Url, !t.Down, status, error, DateTime.UtcNow,
            sw.ElapsedMilliseconds, certDays);
    }

    private void Record(StoredCheck check, string source, EventSeverity sev, string type, string message)
    {
        if (check.Alerts) _events.Record(source, sev, type, message);
        else _events.RecordSilently(source, sev, type, message);
    }
}
