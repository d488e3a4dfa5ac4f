using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Stoker.Shared;

namespace Stoker.Hub;

/// <summary>Verifies that the agents in a VerifyReturn window come back healthy after it.</summary>
public class MaintenanceRunner : BackgroundService
{
    private readonly Db _db;
    private readonly MaintenanceService _maintenance;
    private readonly SettingsService _settings;
    private readonly EventService _events;
    private readonly ILogger<MaintenanceRunner> _log;

    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(5);

    public MaintenanceRunner(Db db, MaintenanceService maintenance, SettingsService settings, EventService events, ILogger<MaintenanceRunner> log)
    {
        _db = db;
        _maintenance = maintenance;
        _settings = settings;
        _events = events;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var now = DateTime.UtcNow;
                Claim(now);
                NoteOffline(now);
                Close(now);
                Prune(now);
            }
            catch (Exception ex) { _log.LogWarning(ex, "Maintenance verification failed"); }
            try { await Task.Delay(Tick, stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }

    // One run per agent in scope of each active occurrence; the unique index turns a repeat claim
    // into a no-op.
    private void Claim(DateTime now)
    {
        using var conn = _db.Open();
        foreach (var w in _maintenance.Windows().Where(w => w.Enabled && w.VerifyReturn))
        {
            if (w.ActiveOccurrence(now) is not { } occ) continue;
            var started = Db.Iso(occ.start);
            var ends = Db.Iso(occ.ends);
            var claimed = new HashSet<string>();
            using (var cmd = conn.CreateCommand())
            {
                // An extended window moves the end of its open runs along.
                cmd.CommandText = """
                    UPDATE maintenance_runs SET ends_utc = $ends
                    WHERE window_id = $w AND started_utc = $s AND closed_utc IS NULL AND ends_utc <> $ends;
                    SELECT agent_id FROM maintenance_runs WHERE window_id = $w AND started_utc = $s;
                    """;
                cmd.Parameters.AddWithValue("$w", w.Id);
                cmd.Parameters.AddWithValue("$s", started);
                cmd.Parameters.AddWithValue("$ends", ends);
                using var r = cmd.ExecuteReader();
                while (r.Read()) claimed.Add(r.GetString(0));
            }
            var ignored = w.IgnoreServices.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var agent in _maintenance.AgentsInScope(w).Where(a => !claimed.Contains(a)))
            {
                var baseline = Running(conn, agent).running.Where(s => !ignored.Contains(s)).Order().ToList();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = """
                    INSERT OR IGNORE INTO maintenance_runs (window_id, window_name, agent_id, started_utc, ends_utc, grace_minutes, baseline)
                    VALUES ($w, $name, $a, $s, $ends, $grace, $base)
                    """;
                cmd.Parameters.AddWithValue("$w", w.Id);
                cmd.Parameters.AddWithValue("$name", w.Name);
                cmd.Parameters.AddWithValue("$a", agent);
                cmd.Parameters.AddWithValue("$s", started);
                cmd.Parameters.AddWithValue("$ends", ends);
                cmd.Parameters.AddWithValue("$grace", w.GraceMinutes);
                cmd.Parameters.AddWithValue("$base", JsonSerializer.Serialize(baseline));
                cmd.ExecuteNonQuery();
            }
        }
    }

    // An open run keeps the first drop and the last return of its agent.
    private void NoteOffline(DateTime now)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE maintenance_runs SET offline_from_utc = COALESCE(offline_from_utc, $now), offline_to_utc = NULL
            WHERE closed_utc IS NULL AND (offline_from_utc IS NULL OR offline_to_utc IS NOT NULL)
              AND agent_id IN (SELECT id FROM agents WHERE online = 0);
            UPDATE maintenance_runs SET offline_to_utc = $now
            WHERE closed_utc IS NULL AND offline_from_utc IS NOT NULL AND offline_to_utc IS NULL
              AND agent_id IN (SELECT id FROM agents WHERE online = 1);
            """;
        cmd.Parameters.AddWithValue("$now", Db.Iso(now));
        cmd.ExecuteNonQuery();
    }

    private void Close(DateTime now)
    {
        using var conn = _db.Open();
        var due = new List<(long id, string window, string agent, int grace, List<string> baseline)>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT id, window_name, agent_id, ends_utc, grace_minutes, baseline FROM maintenance_runs WHERE closed_utc IS NULL";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                if (DateTime.Parse(r.GetString(3), null, DateTimeStyles.RoundtripKind).ToUniversalTime().AddMinutes(r.GetInt32(4)) <= now)
                    due.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt32(4),
                        JsonSerializer.Deserialize<List<string>>(r.GetString(5)) ?? new List<string>()));
        }
        foreach (var (id, window, agent, grace, baseline) in due)
        {
            var (online, running) = Running(conn, agent);
            var missing = baseline.Where(s => !running.Contains(s)).ToList();
            var (outcome, sev, type, detail) =
                online != true ? ("offline", EventSeverity.Critical, "maintenance.failed",
                    $"'{agent}' is still offline {grace} min after maintenance '{window}' ended.")
                : missing.Count > 0 ? ("services_down", EventSeverity.Warning, "maintenance.failed",
                    $"'{agent}' is back after maintenance '{window}' but not running: {string.Join(", ", missing)}.")
                : ("ok", EventSeverity.Info, "maintenance.verified",
                    $"'{agent}' is back after maintenance '{window}' with all {baseline.Count} service(s) running.");
            using var cmd = conn.CreateCommand();
            // The closed_utc guard leaves a run that another pass already closed alone.
            cmd.CommandText = "UPDATE maintenance_runs SET closed_utc = $now, outcome = $o, detail = $d WHERE id = $id AND closed_utc IS NULL";
            cmd.Parameters.AddWithValue("$now", Db.Iso(now));
            cmd.Parameters.AddWithValue("$o", outcome);
            cmd.Parameters.AddWithValue("$d", detail);
            cmd.Parameters.AddWithValue("$id", id);
            if (cmd.ExecuteNonQuery() == 1) _events.Record("agent:" + agent, sev, type, detail);
        }
    }

    private void Prune(DateTime now)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM maintenance_runs WHERE started_utc < $cutoff";
        cmd.Parameters.AddWithValue("$cutoff", Db.Iso(now.AddDays(-_settings.General.MaintenanceHistoryDays)));
        cmd.ExecuteNonQuery();
    }

    // The agent's online flag (null when unknown) and the services Running in its stored snapshot.
    private static (bool? online, HashSet<string> running) Running(SqliteConnection conn, string agent)
    {
        var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT online, snapshot FROM agents WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", agent);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return (null, running);
        if (JsonNode.Parse(r.GetString(1))?["services"] is JsonArray services)
            foreach (var s in services)
                if (string.Equals((string?)s?["state"], "Running", StringComparison.OrdinalIgnoreCase) && (string?)s?["name"] is { Length: > 0 } name)
                    running.Add(name);
        return (r.GetInt64(0) == 1, running);
    }
}
