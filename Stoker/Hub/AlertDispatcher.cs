using System.Collections.Concurrent;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using System.Net.Mail;
using Stoker.Shared;

namespace Stoker.Hub;

/// <summary>
/// Fires notifications when something happens that you have asked to hear about: a check
/// that went into alarm, an agent that stopped reporting, a disk nearly full. One place
/// decides whether an event is worth sending, so the delivery code below stays dumb.
/// </summary>
public class AlertDispatcher
{
    /// <summary>
    /// One client is shared by every send so connections are reused; the ten-second timeout bounds
    /// how long a stuck receiver holds a delivery.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly SettingsService _settings;
    private readonly MaintenanceService _maintenance;
    private readonly Db _db;
    private readonly ILogger<AlertDispatcher> _log;

    // Remembers when each distinct problem last fired, so a failing check does not
    // send an alert every thirty seconds until someone notices.
    private readonly ConcurrentDictionary<(string source, string type, string subject), DateTime> _lastSent = new();

    public AlertDispatcher(SettingsService settings, MaintenanceService maintenance, Db db, ILogger<AlertDispatcher> log)
    {
        _settings = settings;
        _maintenance = maintenance;
        _db = db;
        _log = log;
    }

    /// <summary>Decide whether an event is worth alerting on, then send it.</summary>
    public void Dispatch(string source, EventSeverity severity, string type, string message, DateTime tsUtc, string? subject = null)
    {
        if (IsMuted(source, type)) return;

        var cfg = _settings.Alerts;

        // A missing or misspelled MinSeverity falls back to Warning rather than disabling alerts
        // or letting everything through.
        var minSeverity = Enum.TryParse(cfg.MinSeverity, true, out EventSeverity s) ? s : EventSeverity.Warning;
        if (severity < minSeverity) return;

        // Negative RepeatMinutes is clamped to zero, which turns repeat suppression off entirely.
        var repeat = TimeSpan.FromMinutes(Math.Max(0, cfg.RepeatMinutes));
        if (repeat > TimeSpan.Zero)
        {
            var now = DateTime.UtcNow;
            // A null subject is stored as an empty string, so events without a subject share one
            // key per source and type.
            var key = (source, type, subject ?? "");
            // Example: with RepeatMinutes 15, an alert sent at 10:00 blocks the same key until
            // 10:15. The check and the write are separate steps, so two concurrent calls can both
            // pass.
            if (_lastSent.TryGetValue(key, out var sent) && now - sent < repeat) return;
            // The timestamp is recorded before delivery, so a failed send still starts the
            // suppression period.
            _lastSent[key] = now;
        }

        // Delivery is fire-and-forget; Dispatch returns before either channel finishes, and
        // outcomes appear only as recorded events.
        if (cfg.Webhook is { Url.Length: > 0 } webhook)
            _ = SendWebhook(webhook.Url, source, severity, type, message, tsUtc, subject);

        if (cfg.Smtp is { Host.Length: > 0 } smtp)
            _ = Task.Run(() => SendEmail(smtp, source, severity, message, subject));
    }

    /// <summary>Whether the source's coverage window has muted it for this kind of event.</summary>
    private bool IsMuted(string source, string type)
    {
        // Maintenance events themselves are never muted.
        if (type.StartsWith("maintenance.", StringComparison.Ordinal)) return false;

        // Sources that are neither agents nor checks tied to an agent are never muted.
        var agent = ResolveAgent(source);
        if (agent is null) return false;

        var c = _maintenance.CoverageFor(agent);
        if (!c.InWindow) return false;

        // Disk events still alert during a window unless the coverage explicitly mutes disk.
        if (type.StartsWith("disk.", StringComparison.Ordinal) && !c.MuteDisk) return false;
        return true;
    }

    /// <summary>The agent an event comes from, so its coverage window applies.</summary>
    private string? ResolveAgent(string source)
    {
        if (source.StartsWith("agent:", StringComparison.Ordinal)) return source["agent:".Length..];
        if (!source.StartsWith("check:", StringComparison.Ordinal)) return null;

        var name = source["check:".Length..];
        var check = _settings.Checks.FirstOrDefault(c =>
            string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        // A check with an empty or missing AgentId is treated as having no agent, so it is never
        // muted.
        return check?.AgentId is { Length: > 0 } id ? id : null;
    }

    /// <summary>Sends a test message to every configured channel, bypassing the filters.</summary>
    public string SendTest()
    {
        var cfg = _settings.Alerts;
        var sent = new List<string>();

        if (cfg.Webhook is { Url.Length: > 0 } webhook)
        {
            // Test sends skip muting, severity and repeat suppression, and do not touch the repeat
            // timestamps.
            _ = SendWebhook(webhook.Url, "hub", EventSeverity.Info, "test",
                "Test alert from Stoker. Your webhook is wired up.", DateTime.UtcNow);
            sent.Add("webhook");
        }
        if (cfg.Smtp is { Host.Length: > 0 } smtp)
        {
            _ = Task.Run(() => SendEmail(smtp, "hub", EventSeverity.Info,
                "Test alert from Stoker. Your SMTP settings work."));
            sent.Add("email");
        }

        // The reply lists channels a send was started on, not channels that succeeded.
        return sent.Count == 0
            ? "No alert channels are configured."
            : $"Test sent to: {string.Join(", ", sent)}.";
    }

    private async Task SendWebhook(string url, string source, EventSeverity severity, string type, string message, DateTime tsUtc, string? subject = null)
    {
        // Name the endpoint without echoing its whole URL, which often carries a secret.
        var host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : "webhook";

        try
        {
            var response = await Http.PostAsJsonAsync(url, new
            {
                source,
                severity = severity.ToString(),
                type,
                subject,
                message,
                tsUtc,
                // Field names vary by receiver: chat services read "text", while generic
                // receivers read "message". Both are set so the payload works unchanged.
                text = $"[{severity}] {source}: {message}"
            });

            // Each outcome is written back as an event; these carry alert.* types, so if they are
            // ever dispatched they are not maintenance events and can be muted.
            if (response.IsSuccessStatusCode)
                EventService.Insert(_db, source, EventSeverity.Info, "alert.webhook",
                    $"Alert webhook delivered to {host}: [{severity}] {message}", DateTime.UtcNow, subject);
            else
                EventService.Insert(_db, source, EventSeverity.Warning, "alert.webhook.error",
                    $"Alert webhook to {host} returned HTTP {(int)response.StatusCode}.", DateTime.UtcNow, subject);
        }
        catch (Exception ex)
        {
            // HttpRequestException puts the real cause (a timeout, a refused connection)
            // on InnerException, so it is appended when the outer message lacks it.
            var detail = ex.InnerException?.Message;
            var error = detail is { Length: > 0 } && !ex.Message.Contains(detail)
                ? $"{ex.Message} ({detail})" : ex.Message;

            _log.LogWarning("Webhook alert failed: {Error}", error);
            EventService.Insert(_db, source, EventSeverity.Warning, "alert.webhook.error",
                $"Alert webhook to {host} failed: {error}", DateTime.UtcNow, subject);
        }
    }

    private void SendEmail(SmtpOptions smtp, string source, EventSeverity severity, string message, string? subject = null)
    {
        try
        {
            using var client = new SmtpClient(smtp.Host, smtp.Port) { EnableSsl = smtp.UseSsl };
            if (!string.IsNullOrEmpty(smtp.Username))
                client.Credentials = new System.Net.NetworkCredential(smtp.Username, smtp.Password);

            // The mail subject carries severity and source only; the subject argument goes only to
            // the recorded event.
            client.Send(new MailMessage(smtp.From, smtp.To,
                $"[Stoker {severity}] {source}",
                message));

            EventService.Insert(_db, source, EventSeverity.Info, "alert.email",
                $"Alert email sent to {smtp.To}: [{severity}] {message}", DateTime.UtcNow, subject);
        }
        catch (Exception ex)
        {
            var detail = ex.InnerException?.Message;
            var error = detail is { Length: > 0 } && !ex.Message.Contains(detail)
                ? $"{ex.Message} ({detail})" : ex.Message;

            _log.LogWarning("Email alert failed: {Error}", error);
            EventService.Insert(_db, source, EventSeverity.Warning, "alert.email.error",
                $"Alert email to {smtp.To} failed: {error}", DateTime.UtcNow, subject);
        }
    }
}
