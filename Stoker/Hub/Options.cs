namespace Stoker.Hub;

/// <summary>
/// Bound configuration for the Hub; every list and nested options object starts non-null, so an
/// absent config section means empty lists and default settings.
/// </summary>
public class HubOptions
{
    /// <summary>API keys an agent may authenticate with.</summary>
    public List<string> ApiKeys { get; set; } = new();
    /// <summary>How long since an agent's last report before it is shown offline.</summary>
    public int AgentOfflineAfterSeconds { get; set; } = 60;
    /// <summary>Retention window for ingested metrics.</summary>
    public int MetricRetentionHours { get; set; } = 24;
    /// <summary>Synthetic HTTP checks the Hub runs itself (agentless).</summary>
    public List<HttpCheck> HttpChecks { get; set; } = new();
    /// <summary>Outbound alert notifications.</summary>
    public AlertOptions Alerts { get; set; } = new();
    /// <summary>Running behind a reverse proxy (nginx, Caddy, Cloudflare Tunnel ...).</summary>
    public ReverseProxyOptions ReverseProxy { get; set; } = new();
}

public class ReverseProxyOptions
{
    /// <summary>
    /// When false, PublicHost and KnownProxies are not meant to take effect.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>Public hostname.</summary>
    public string? PublicHost { get; set; }

    /// <summary>IPs/CIDRs of proxies whose X-Forwarded-* headers are trusted.</summary>
    public List<string> KnownProxies { get; set; } = new();
}

public class AlertOptions
{
    /// <summary>Lowest severity that triggers notifications: Critical, Warning or Info.</summary>
    public string MinSeverity { get; set; } = "Warning";

    /// <summary>Re-notify an alert that stays open this often. 0 = notify once only.</summary>
    public int RepeatMinutes { get; set; } = 15;

    /// <summary>
    /// Sends a notification when an open alert clears, separate from the RepeatMinutes schedule.
    /// </summary>
    public bool NotifyOnRecovery { get; set; } = true;

    /// <summary>Generic JSON POST (Slack/Teams/ntfy/Discord incoming-webhook compatible).</summary>
    public WebhookOptions? Webhook { get; set; }

    /// <summary>
    /// Webhook and Smtp are both optional; null means that channel is not configured.
    /// </summary>
    public SmtpOptions? Smtp { get; set; }
}

public class WebhookOptions
{
    /// <summary>
    /// Empty by default; holds the target of the JSON POST.
    /// </summary>
    public string Url { get; set; } = "";
}
