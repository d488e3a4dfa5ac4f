using System.Globalization;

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
    public (DateTime start, DateTime ends)? ActiveOccurrence(DateTime nowUtc)
    {
        // Looks back far enough for the previous occurrences still running; the latest-ending wins.
        (DateTime start, DateTime ends)? hit = null;
        foreach (var o in Occurrences(nowUtc, DurationMinutes / 1440 + 2))
        {
            if (o.start > nowUtc) break;
            if (o.ends > nowUtc) hit = o;
        }
        return hit;
    }

    /// <summary>The first occurrence starting after nowUtc, or null.</summary>
    internal (DateTime start, DateTime ends)? NextOccurrence(DateTime nowUtc)
    {
        foreach (var o in Occurrences(nowUtc, 1))
            if (o.start > nowUtc) return o;
        return null;
    }

    // Occurrences in start order, from the rule dates `back` days before now's local date (less
    // OffsetDays) up to 400 days on. None while disabled or when the schedule doesn't parse.
    private IEnumerable<(DateTime start, DateTime ends)> Occurrences(DateTime nowUtc, int back)
    {
        if (!Enabled) yield break;
        if (IsOneShot)
        {
            if (Schedule.Instant(StartSpec) is { } s) yield return (s, s.AddMinutes(DurationMinutes));
            yield break;
        }
        if (Schedule.Rule(Recurrence) is not { } rule || Schedule.Zone(Timezone) is not { } tz
            || Schedule.TimeOfDay(StartSpec) is not { } at) yield break;

        var first = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, tz).Date.AddDays(-OffsetDays - back);
        for (var d = first; d < first.AddDays(400); d = d.AddDays(1))
        {
            if (!rule(d)) continue;
            var local = d.AddDays(OffsetDays) + at;
            // A start inside a spring-forward gap keeps the offset from before it (02:30 → 03:30).
            var start = tz.IsInvalidTime(local)
                ? DateTime.SpecifyKind(local - tz.GetUtcOffset(local.AddDays(-1)), DateTimeKind.Utc)
                : TimeZoneInfo.ConvertTimeToUtc(local, tz);
            yield return (start, start.AddMinutes(DurationMinutes));
        }
    }

    /// <summary>The schedule in words, for the event texts.</summary>
    public string Describe()
    {
        if (IsOneShot)
            return "one-shot from " + (Schedule.Instant(StartSpec) is { } s
                ? s.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC" : StartSpec)
                + $" for {DurationMinutes} min";
        var offset = OffsetDays == 0 ? "" : $" {OffsetDays:+0;-0} days";
        return $"{Recurrence!.Trim().Replace(':', ' ')}{offset} at {StartSpec} {Timezone} for {DurationMinutes} min";
    }
}

public static class Schedule
{
    private static readonly string[] Days = { "sun", "mon", "tue", "wed", "thu", "fri", "sat" };

    /// <summary>The error text for a window that can't be stored, or null.</summary>
    public static string? Validate(MaintenanceWindow w)
    {
        if (w.ScopeKind is not ("fleet" or "agent" or "tag")) return "Scope must be fleet, agent or tag.";
        if (w.ScopeKind != "fleet" && string.IsNullOrWhiteSpace(w.ScopeValue))
            return $"A {w.ScopeKind} scope needs a value.";
        if (w.DurationMinutes < 1) return "Duration must be at least 1 minute.";
        if (Zone(w.Timezone) == null) return $"Unknown time zone '{w.Timezone}'.";
        if (w.IsOneShot)
            return Instant(w.StartSpec) == null ? "A one-shot window starts at an ISO date and time." : null;
        if (Rule(w.Recurrence) == null)
            return $"Unknown recurrence '{w.Recurrence}': use daily, weekly:mon,thu, monthly:15 or monthly:2tue.";
        if (TimeOfDay(w.StartSpec) == null) return "A recurring window starts at HH:mm.";
        // Extend caps a recurring window at a day; the offset stays within a year.
        if (w.DurationMinutes > 1440) return "A recurring window lasts at most 1440 minutes.";
        if (Math.Abs(w.OffsetDays) > 365) return "The day offset must be between -365 and 365.";
        return null;
    }

    // Which local dates carry an occurrence (before OffsetDays), or null when it doesn't parse.
    internal static Func<DateTime, bool>? Rule(string? recurrence)
    {
        var parts = (recurrence ?? "").Trim().ToLowerInvariant().Split(':', 2);
        var arg = parts.Length > 1 ? parts[1] : null;
        switch (parts[0])
        {
            case "daily" when arg == null:
                return _ => true;
            case "weekly" when arg != null:
                var days = arg.Split(',').Select(s => Array.IndexOf(Days, s.Trim())).ToList();
                return days.Contains(-1) ? null : d => days.Contains((int)d.DayOfWeek);
            // monthly:15 — in a shorter month, its last day.
            case "monthly" when int.TryParse(arg, NumberStyles.None, CultureInfo.InvariantCulture, out var dom):
                return dom is < 1 or > 31 ? null
                    : d => d.Day == Math.Min(dom, DateTime.DaysInMonth(d.Year, d.Month));
            // monthly:2tue — the n-th (1-5) weekday; a month without it is skipped.
            case "monthly" when arg is { Length: 4 } && arg[0] is >= '1' and <= '5'
                                && Array.IndexOf(Days, arg[1..]) is var wd and >= 0:
                var n = arg[0] - '0';
                return d => (int)d.DayOfWeek == wd && (d.Day - 1) / 7 + 1 == n;
        }
        return null;
    }

    // A one-shot's start, ISO date and time (as Db.Iso writes it); without an offset it counts as UTC.
    internal static DateTime? Instant(string spec) =>
        DateTime.TryParseExact(spec, new[] { "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd'T'HH:mmK" },
            CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var t) ? t : null;

    internal static TimeSpan? TimeOfDay(string spec) =>
        DateTime.TryParseExact(spec, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t.TimeOfDay : null;

    internal static TimeZoneInfo? Zone(string id)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return null; }
    }
}
