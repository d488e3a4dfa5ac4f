namespace Stoker.Hub;

/// <summary>A stored maintenance window: a one-shot or recurring period in which the agents in
/// its scope have their alerts muted and, optionally, their auto-restart paused.</summary>
public class MaintenanceWindow
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>fleet, agent or tag.</summary>
    public string ScopeKind { get; set; } = "fleet";
    public string? ScopeValue { get; set; }
    /// <summary>Null for a one-shot; else daily, weekly:mon,thu, monthly:15 or monthly:2tue.</summary>
    public string? Recurrence { get; set; }
    /// <summary>A one-shot's ISO start instant; a recurring window's HH:mm in Timezone.</summary>
    public string StartSpec { get; set; } = "";
    public int OffsetDays { get; set; }
    public string Timezone { get; set; } = "UTC";
    public int DurationMinutes { get; set; }
    public bool PauseRemediation { get; set; }
    public bool VerifyReturn { get; set; }
    public bool MuteDisk { get; set; }
    public int GraceMinutes { get; set; } = 10;
    public string IgnoreServices { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string? CreatedBy { get; set; }
    public DateTime Created { get; set; }

    public bool IsOneShot => string.IsNullOrWhiteSpace(Recurrence);

    /// <summary>The occurrence covering nowUtc, or null (always null while disabled).</summary>
    public (DateTime start, DateTime ends)? ActiveOccurrence(DateTime nowUtc) => throw new NotImplementedException();

    /// <summary>The schedule in words, for the event texts.</summary>
    public string Describe() => throw new NotImplementedException();
}

public static class Schedule
{
    /// <summary>The error text for a window that can't be stored, or null.</summary>
    public static string? Validate(MaintenanceWindow w) => throw new NotImplementedException();
}
