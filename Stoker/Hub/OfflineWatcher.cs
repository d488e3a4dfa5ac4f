/*
 * Runs a background loop that, every two seconds, sets agents whose last report is older than the
 * configured offline threshold to offline and records one critical agent.offline event for each of
 * them. Every five minutes, the same loop also deletes metrics and events older than their
 * retention settings. If a pass throws, the loop logs a warning and carries on, and only
 * cancellation ends it.
 */
using Stoker.Shared;

namespace Stoker.Hub;

/// <summary>Marks silent agents offline and prunes old metrics and events.</summary>
public class OfflineWatcher : BackgroundService
{
    private readonly Db _db;
    private readonly SettingsService _settings;
    private readonly EventService _events;
    private readonly ILogger<OfflineWatcher> _log;

    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PruneEvery = TimeSpan.FromMinutes(5);

    public OfflineWatcher(Db db, SettingsService settings, EventService events, ILogger<OfflineWatcher> log)
    {
        _db = db;
        _settings = settings;
        _events = events;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // MinValue makes the first pass prune at once, because UtcNow minus MinValue is far longer
        // than five minutes.
        var lastPrune = DateTime.MinValue;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                MarkOffline();
                if (DateTime.UtcNow - lastPrune >= PruneEvery)
                {
                    Prune();
                    lastPrune = DateTime.UtcNow;
                }
            }
            catch (Exception ex) { _log.LogWarning(ex, "Offline check failed"); }
            // The wait sits in its own try, so a pass that failed still waits a full tick before
            // the next one. Cancellation during the wait ends the loop without logging anything.
            try { await Task.Delay(Tick, stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }

    private void MarkOffline()
    {
        var after = _settings.General.AgentOfflineAfterSeconds;
        var offline = new List<(string id, string lastSeen)>();
        using (var conn = _db.Open())
        using (var cmd = conn.CreateCommand())
        {
            // One statement flips and lists the agents, so a report landing in between is not
            // overwritten and each agent gets one event per outage.
            cmd.CommandText = "UPDATE agents SET online = 0 WHERE online = 1 AND last_seen < $cutoff RETURNING id, last_seen";
            // For example, with AgentOfflineAfterSeconds at 30, the cutoff is now minus 30 s, so
            // an agent last seen 31 s ago is caught. The check compares stored last_seen text with
            // Db.Iso output, so both must share one format that sorts in time order.
            cmd.Parameters.AddWithValue("$cutoff", Db.Iso(DateTime.UtcNow.AddSeconds(-after)));
            using var r = cmd.ExecuteReader();
            while (r.Read()) offline.Add((r.GetString(0), r.GetString(1)));
        }
        // Events are recorded only after the reader and connection are disposed, and only for the
        // rows this statement actually changed.
        foreach (var (id, lastSeen) in offline)
            _events.Record("agent:" + id, EventSeverity.Critical, "agent.offline",
                $"Agent '{id}' has not reported for over {after} s (last seen {lastSeen}).");
    }

    private void Prune()
    {
        var g = _settings.General;
        var now = DateTime.UtcNow;
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM metrics WHERE ts < $m; DELETE FROM events WHERE ts < $e;";
        // Metrics are kept by hours and events by days. For example, MetricRetentionHours 48
        // deletes metrics whose ts is before now minus two days.
        cmd.Parameters.AddWithValue("$m", Db.Iso(now.AddHours(-g.MetricRetentionHours)));
        cmd.Parameters.AddWithValue("$e", Db.Iso(now.AddDays(-g.EventRetentionDays)));
        cmd.ExecuteNonQuery();
    }
}
