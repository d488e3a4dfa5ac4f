namespace Stoker.Hub;

/// <summary>An HTTP monitor managed through the dashboard and persisted in SQLite.</summary>
public class StoredCheck : HttpCheck
{
    public long Id { get; set; }
    /// <summary>
    /// Null when the check is not tied to one agent; stored trimmed.
    /// </summary>
    public string? AgentId { get; set; }

    /// <summary>Paused checks are not evaluated.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Whether downtime dispatches notifications.</summary>
    public bool Alerts { get; set; } = true;
}
