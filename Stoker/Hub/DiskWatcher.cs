/*
 * Turns the disk list in each agent snapshot into disk.low, disk.critical and disk.recovered
 * events. The last announced level for each (agent, drive) pair is kept in memory in a concurrent
 * dictionary. Evaluate raises an event only when a drive's level changes or a reminder falls due.
 * Each new level is written with a compare-and-swap, so two snapshots racing on the same drive
 * yield one event. Forget drops an agent's entries so it starts again from Ok.
 */
using System.Collections.Concurrent;
using Stoker.Shared;

namespace Stoker.Hub;

/// <summary>
/// Disk-pressure detection for everything that reports to the hub: warn once a drive reaches
/// <see cref="DiskSettings.WarnPercent"/> used and has less than
/// <see cref="DiskSettings.WarnFreeBelowGb"/> free; escalate to critical at
/// <see cref="DiskSettings.CriticalPercent"/> used with less than <see cref="DiskSettings.CriticalFreeBelowGb"/>
/// free (the free-space condition is bypassed when its threshold is 0); drop back only once the
/// drive is 3 percentage points below the threshold or — where a free-space guard is configured —
/// at least 5% more free than that guard, so a drive hovering at the line doesn't flap the event stream.
/// </summary>
public class DiskWatcher
{
    public enum Level
    {
        Ok,
        Warning,
        Critical
    }

    /// <summary>
    /// Level is the level last announced. NotifiedUtc is when the last event went out, and
    /// Reminders counts the repeats since that level was entered.
    /// </summary>
    readonly record struct VolumeState(Level Level, DateTime NotifiedUtc, int Reminders);

    /// <summary>
    /// The wait before each backoff reminder: 24 h after the first alert, then 72 h, 168 h, and
    /// every 336 h from then on.
    /// </summary>
    static readonly int[] BackoffHours = [24, 72, 168, 336];

    readonly SettingsService _settings;
    readonly EventService _events;
    readonly ConcurrentDictionary<(string AgentId, string Drive), VolumeState> _state = new();

    /// <summary>
    /// Percentage points subtracted from a threshold while a drive is already at that level. For
    /// example, a Warning at 85% holds until usage falls below 82%.
    /// </summary>
    private const double Hysteresis = 3;
    /// <summary>
    /// Factor applied to the free-space guard while a drive is already at that level. With a 100 GB
    /// guard, the drive stays flagged until at least 105 GB is free.
    /// </summary>
    private const double GuardHysteresis = 1.05;

    public DiskWatcher(SettingsService settings, EventService events)
    {
        _settings = settings;
        _events = events;
    }

    public void Evaluate(AgentSnapshot snapshot)
    {
        var cfg = _settings.Disk;
        if (!cfg.Enabled) return;

        var warnPct = Math.Clamp(cfg.WarnPercent, 1, 100);
        var critPct = Math.Clamp(cfg.CriticalPercent, 1, 100);
        // Makes sure critical is the higher percentage: Warn 95 with Critical 85 is treated as
        // warn at 85, critical at 95.
        if (critPct < warnPct) (warnPct, critPct) = (critPct, warnPct);

        // "c:\, D:" becomes {"C", "D"}; disk names get the same trimming and upper-casing before
        // lookup.
        var excluded = cfg.ExcludeDrives
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(d => d.TrimEnd('\\', ':').ToUpperInvariant())
            .ToHashSet();

        foreach (var disk in snapshot.System.Disks)
        {
            // A zero or negative total is skipped here, which also keeps the percentage below from
            // dividing by zero.
            if (disk.TotalGb <= 0 || disk.TotalGb < cfg.IgnoreSmallerThanGb) continue;
            if (excluded.Contains(disk.Name.TrimEnd('\\', ':').ToUpperInvariant())) continue;

            var key = (snapshot.AgentId, disk.Name);
            var found = _state.TryGetValue(key, out var previous);
            // A drive with no entry counts as Ok. A drive first seen healthy therefore produces no
            // event, while one first seen over a threshold is announced at once.
            var prev = found ? previous : new VolumeState { Level = Level.Ok };

            // Example: 950 GB used of 1000 GB gives 95% used and 50.0 GB free.
            var pct = disk.UsedGb / disk.TotalGb * 100;
            var freeGb = Math.Round(disk.TotalGb - disk.UsedGb, 1);
            var level = Classify(pct, freeGb, prev.Level, warnPct, critPct, cfg);

            var now = DateTime.UtcNow;
            var changed = level != prev.Level;
            // Reminders apply only while the level is unchanged and not Ok.
            var due = !changed && level != Level.Ok && ReminderDue(cfg, prev, now);
            if (!changed && !due) continue;
            // A reminder keeps the level and bumps the count. A level change starts a fresh state
            // with Reminders at 0, which resets the backoff.
            var next = due ? prev with { NotifiedUtc = now, Reminders = prev.Reminders + 1 }
                           : new VolumeState { Level = level, NotifiedUtc = now };
            // TryUpdate succeeds only if the stored state still equals prev, and TryAdd fails if
            // another thread added the key first. The losing caller sends no event, and the next
            // snapshot is evaluated against the winner's state.
            if (!(found ? _state.TryUpdate(key, next, prev) : _state.TryAdd(key, next))) continue;

            var subject = $"Disk {disk.Name} on '{snapshot.AgentId}'";
            var usage = $"{freeGb:F1} GB free of {disk.TotalGb:F1} GB ({pct:F0}% used)";
            if (due)  // repeat reminder while still in trouble, even with nothing new having changed
            {
                _events.Record($"agent:{snapshot.AgentId}",
                    level == Level.Critical ? EventSeverity.Critical : EventSeverity.Warning,
                    level == Level.Critical ? "disk.critical" : "disk.low",
                    $"{subject} is still low: {usage}.", disk.Name);
            }
            else if (level == Level.Ok)
            {
                // The recovery is recorded either way; NotifyOnRecovery only decides whether it
                // carries Warning or Info severity.
                var sev = _settings.Alerts.NotifyOnRecovery ? EventSeverity.Warning : EventSeverity.Info;
                _events.Record($"agent:{snapshot.AgentId}", sev, "disk.recovered", $"{subject} has recovered: {usage}.", disk.Name);
            }
            else
            {
                var (sev, type, threshold, guard) = level == Level.Critical
                    ? (EventSeverity.Critical, "disk.critical", critPct, cfg.CriticalFreeBelowGb)
                    : (EventSeverity.Warning, "disk.low", warnPct, cfg.WarnFreeBelowGb);
                // When the guard is 0 the free-space clause is left out, matching Classify, where
                // such a guard imposes no free-space condition.
                var reason = guard > 0 ? $"at or above {threshold}% used with under {guard:F0} GB free" : $"at or above {threshold}% used";
                _events.Record($"agent:{snapshot.AgentId}", sev, type, $"{subject} is {usage}, {reason}.", disk.Name);
            }
        }
    }

    static Level Classify(double pct, double freeGb, Level previous, int warnPct, int critPct, DiskSettings cfg)
    {
        // Since the enum orders Ok < Warning < Critical, a drive that was Critical also gets the
        // lower thresholds on the warning test. Example with warn 85 and a 100 GB guard,
        // previously Warning: 83% used with 90 GB free holds (83 ≥ 82 and 90 < 105). From Ok, the
        // same drive holds nothing, because 83 < 85.
        bool Holds(int thresholdPct, double guardGb, Level level)
        {
            var wasAtLeast = previous >= level;
            var pctThreshold = wasAtLeast ? thresholdPct - Hysteresis : thresholdPct;
            if (pct < pctThreshold) return false;
            if (guardGb <= 0) return true;
            var gbThreshold = wasAtLeast ? guardGb * GuardHysteresis : guardGb;
            return freeGb < gbThreshold;
        }

        // Critical is tested first, so it wins when both tests hold.
        if (Holds(critPct, cfg.CriticalFreeBelowGb, Level.Critical)) return Level.Critical;
        if (Holds(warnPct, cfg.WarnFreeBelowGb, Level.Warning)) return Level.Warning;
        return Level.Ok;
    }

    /// <summary>
    /// Once yields 0 hours, and so does Fixed with ReminderHours of 0 or less; both mean no
    /// reminders. Backoff indexes by the reminder count, capped at the last entry.
    /// </summary>
    static bool ReminderDue(DiskSettings cfg, VolumeState state, DateTime now)
    {
        var hours = cfg.ReminderMode switch
        {
            DiskReminderMode.Once => 0,
            DiskReminderMode.Fixed => Math.Max(0, cfg.ReminderHours),
            _ => BackoffHours[Math.Min(state.Reminders, BackoffHours.Length - 1)]
        };
        return hours > 0 && now - state.NotifiedUtc >= TimeSpan.FromHours(hours);
    }

    public void Forget(string agentId)
    {
        // The matching keys are copied to a list before any are removed.
        foreach (var key in _state.Keys.Where(k => k.AgentId == agentId).ToList())
            _state.TryRemove(key, out _);
    }
}
