using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Stoker.Hub;

// ── MaintenanceService ───────────────────────────────────────────────
//
// Backend (SQLite) for maintenance windows: stored windows scoped to the
// fleet, one agent or a tag, each checked by Schedule.Validate. Coverage
// (scope match + active occurrence) is the single "is this agent covered
// right now" answer.
//
// The former per-agent pause is only read for compatibility; it still
// counts as coverage and a remediation pause until it runs out.
public class MaintenanceService
{
    private readonly Db _db;
    private readonly TagService _tags;

    // Window list cache — coverage is asked per agent per state (health
    // adapter, watchlist row, disk alerting, remediation eval) and
    // reloading windows from SQLite each time is the hot-path cost this
    // service exists to keep off the per-agent pulse. Invalidated by
    // every mutation.
    private List<MaintenanceWindow>? _cache;
    private bool? _anyLegacyPause;
    private readonly object _gate = new();

    public MaintenanceService(Db db, TagService tags)
    {
        _db = db;
        _tags = tags;
    }

    /// <summary>
    /// InWindow is true exactly when EndsUtc has a value. Windows lists only the stored windows
    /// that currently cover the agent.
    /// </summary>
    public record Coverage(bool InWindow, DateTime? EndsUtc,
        DateTime? RemediationPausedUntil, bool MuteDisk, List<MaintenanceWindow> Windows)
    {
        public static readonly Coverage None =
            new(false, null, null, false, new List<MaintenanceWindow>());
    }

    // ── Queries ──────────────────────────────────────────────────────

    // Everything right now for one agent: whether it's covered, when the
    // latest active window ends, and whether any covering window still
    // wants its remediation engine paused. Multiple windows may overlap;
    // ends-at is the max, the pause is the union.
    //
    // A legacy (pre-window) single-agent pause still counts here, both as
    // coverage and as a remediation pause, until its stored date passes.
    public Coverage CoverageFor(string agentId) => CoverageFor(agentId, DateTime.UtcNow);

    public Coverage CoverageFor(string agentId, DateTime nowUtc)
    {
        var windows = Windows();
        // The agent's tags are looked up only when some enabled tag-scoped window exists;
        // otherwise the empty list makes every tag scope miss.
        var tags = windows.Any(w => w.ScopeKind == "tag" && w.Enabled)
            ? _tags.ForAgent(agentId)
            : new List<string>();

        var active = new List<MaintenanceWindow>();
        DateTime? endsUtc = null;
        DateTime? pauseUntil = null;
        var muteDisk = false;

        foreach (var w in windows)
        {
            if (!Covers(w, agentId, tags)) continue;
            var occ = w.ActiveOccurrence(nowUtc);
            if (occ == null) continue;

            active.Add(w);
            // Overlapping windows report the latest end. Windows that do not pause remediation
            // still extend endsUtc but not pauseUntil, so InWindow can be true while the pause is
            // null or earlier.
            endsUtc = endsUtc == null || occ.Value.ends > endsUtc ? occ.Value.ends : endsUtc;
            if (w.PauseRemediation)
                pauseUntil = pauseUntil == null || occ.Value.ends > pauseUntil
                    ? occ.Value.ends : pauseUntil;
            if (w.MuteDisk) muteDisk = true; // any covering window opts this agent in
        }

        // Legacy per-agent pause still honored until it runs out.
        if (AnyLegacyPause() && LegacyPausedUntil(agentId) is { } lp && lp > nowUtc)
        {
            endsUtc = endsUtc == null || lp > endsUtc ? lp : endsUtc;
            pauseUntil = pauseUntil == null || lp > pauseUntil ? lp : pauseUntil;
        }

        // Coverage is decided by endsUtc alone, so a live legacy pause yields InWindow true with
        // an empty Windows list and MuteDisk false.
        return endsUtc == null
            ? Coverage.None
            : new Coverage(true, endsUtc, pauseUntil, muteDisk, active);
    }

    // Scope match. Coverage is scope AND window — the scheduler's active
    // set is always intersected with scope matches, and an agent gets the
    // union of all matching windows' coverage.
    private static bool Covers(MaintenanceWindow w, string agentId, List<string> tags)
        => w.ScopeKind switch
        {
            "fleet" => true,
            "agent" => string.Equals(w.ScopeValue, agentId, StringComparison.OrdinalIgnoreCase),
            "tag" => tags.Contains(w.ScopeValue ?? "", StringComparer.OrdinalIgnoreCase),
            _ => false,
        };

    // Every agent covered right now with its latest covering-window end
    // — computed once per request so fleet views don't run the scheduler
    // per row — one all-agents tag load for the whole query.
    public Dictionary<string, DateTime> ActiveAgents(DateTime nowUtc)
    {
        var result = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        // Only windows with an active occurrence are kept. When there are none, the method returns
        // before loading agent ids or tags.
        var windows = Windows().Select(w => (w, occ: w.ActiveOccurrence(nowUtc)))
            .Where(x => x.occ != null).ToList();
        if (windows.Count == 0) return result;

        var tagsById = _tags.All();
        foreach (var id in AllAgentIds())
        {
            // Agents with no tags get an empty list, so only fleet and agent scopes can match
            // them.
            tagsById.TryGetValue(id, out var tags);
            foreach (var (w, occ) in windows)
                if (Covers(w, id, tags ?? new List<string>())
                    && (!result.TryGetValue(id, out var e) || occ!.Value.ends > e))
                    result[id] = occ!.Value.ends;
        }
        return result;
    }

    // The agents a window covers, for history and the ignored-services
    // list.
    public List<string> AgentsInScope(MaintenanceWindow w)
    {
        // The id is returned as stored in the agents table; an agent scope naming an unknown id
        // yields an empty list.
        if (w.ScopeKind == "agent")
            return AllAgentIds().Where(id =>
                string.Equals(id, w.ScopeValue, StringComparison.OrdinalIgnoreCase)).ToList();
        if (w.ScopeKind == "tag")
        {
            var all = AllAgentIds().ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Tag holders are intersected with the agents table, so ids no longer listed as agents
            // are dropped.
            return _tags.AgentsWithTag(w.ScopeValue ?? "").Where(all.Contains).ToList();
        }
        // Fleet scope and any unrecognised kind both return every agent here, although Covers
        // matches nothing for an unknown kind.
        return AllAgentIds();
    }

    // ── Fleet schedule view ──────────────────────────────────────────

    // Status payload for the dashboard. Neither it nor Windows appears on
    // a per-agent hot path.
    public object Status()
    {
        var now = DateTime.UtcNow;
        var all = Windows().Select(w => (w, active: w.ActiveOccurrence(now)))
            .Where(x => x.active != null).ToList();
        // When nothing is active, the agent and tag loads in ActiveAgents are skipped.
        var activeAgents = all.Count == 0
            ? new Dictionary<string, DateTime>()
            : ActiveAgents(now);

        return new
        {
            windowActive = all.Count > 0,
            agentsCovered = activeAgents.Count,
            latestEnd = all.Count == 0 ? (DateTime?)null
                : all.Max(x => x.active!.Value.ends),
            anyPausingRemediation = all.Any(x => x.w.PauseRemediation),
            windows = all.Select(x => new
            {
                id = x.w.Id,
                name = x.w.Name,
                scope = ScopeLabel(x.w),
                endsUtc = x.active!.Value.ends,
                pausesRemediation = x.w.PauseRemediation,
            }).ToList(),
            agents = activeAgents.Select(kv => new { id = kv.Key, endsUtc = kv.Value })
                .OrderBy(a => a.id).ToList(),
        };
    }

    // When the window's current occurrence ends, or null when it is not active now.
    public DateTime? ActiveWindowEnd(MaintenanceWindow w, DateTime nowUtc) => w.ActiveOccurrence(nowUtc)?.ends;

    // When the window's next occurrence ends, or null when none is to come.
    public DateTime? NextWindowEnd(MaintenanceWindow w, DateTime nowUtc) => w.NextOccurrence(nowUtc)?.ends;

    public static string ScopeLabel(MaintenanceWindow w) =>
        w.ScopeKind switch
        {
            "fleet" => "All machines",
            "tag" => "Tag: " + w.ScopeValue,
            _ => w.ScopeValue ?? "",
        };

    // ── Stored windows (for editing, preview, API) ───────────────────

    public List<MaintenanceWindow> Windows()
    {
        lock (_gate)
            return _cache ??= Load();
    }

    public MaintenanceWindow? Get(long id) =>
        Windows().FirstOrDefault(w => w.Id == id);

    private void Invalidate()
    {
        lock (_gate) _cache = null;
    }

    private List<MaintenanceWindow> Load()
    {
        var list = new List<MaintenanceWindow>();
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, name, scope_kind, scope_value, recurrence, start_spec, offset_days, timezone,
                   duration_minutes, pause_remediation, verify_return, mute_disk, grace_minutes,
                   ignore_services, enabled, created_by, created
            FROM maintenance_windows ORDER BY name
            """;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new MaintenanceWindow
            {
                Id = r.GetInt64(0),
                Name = r.GetString(1),
                ScopeKind = r.GetString(2),
                ScopeValue = r.IsDBNull(3) ? null : r.GetString(3),
                Recurrence = r.IsDBNull(4) ? null : r.GetString(4),
                StartSpec = r.GetString(5),
                OffsetDays = r.GetInt32(6),
                Timezone = r.GetString(7),
                DurationMinutes = r.GetInt32(8),
                PauseRemediation = r.GetInt32(9) != 0,
                VerifyReturn = r.GetInt32(10) != 0,
                MuteDisk = r.GetInt32(11) != 0,
                GraceMinutes = r.GetInt32(12),
                IgnoreServices = r.IsDBNull(13) ? "" : r.GetString(13),
                Enabled = r.GetInt32(14) != 0,
                CreatedBy = r.IsDBNull(15) ? null : r.GetString(15),
                Created = DateTime.TryParse(r.GetString(16), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var c)
                    ? c : DateTime.UtcNow,
            });
        }
        return list;
    }

    public long Create(MaintenanceWindow w)
    {
        var err = Schedule.Validate(w);
        if (err != null) throw new ArgumentException(err);

        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO maintenance_windows
              (name, scope_kind, scope_value, recurrence, start_spec, offset_days, timezone,
               duration_minutes, pause_remediation, verify_return, mute_disk, grace_minutes,
               ignore_services, enabled, created_by, created)
            VALUES ($name, $kind, $val, $rec, $start, $off, $tz, $dur, $pause, $verify, $disk,
                    $grace, $ignore, $en, $by, $created);
            SELECT last_insert_rowid();
            """;
        Bind(cmd, w);
        cmd.Parameters.AddWithValue("$by", (object?)w.CreatedBy ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$created", Db.Iso(DateTime.UtcNow));
        // The insert and last_insert_rowid run in one command on one connection, so the id
        // returned belongs to this row.
        var id = Convert.ToInt64(cmd.ExecuteScalar());
        Invalidate();
        return id;
    }

    public void Update(long id, MaintenanceWindow w)
    {
        var err = Schedule.Validate(w);
        if (err != null) throw new ArgumentException(err);

        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE maintenance_windows SET
              name = $name, scope_kind = $kind, scope_value = $val, recurrence = $rec,
              start_spec = $start, offset_days = $off, timezone = $tz, duration_minutes = $dur,
              pause_remediation = $pause, verify_return = $verify, mute_disk = $disk,
              grace_minutes = $grace, ignore_services = $ignore, enabled = $en
            WHERE id = $id
            """;
        Bind(cmd, w);
        cmd.Parameters.AddWithValue("$id", id);
        // Zero affected rows means the id does not exist. The cache is left as it was in that
        // case.
        if (cmd.ExecuteNonQuery() == 0) throw new KeyNotFoundException($"window {id}");
        Invalidate();
    }

    private static void Bind(SqliteCommand cmd, MaintenanceWindow w)
    {
        cmd.Parameters.AddWithValue("$name", w.Name);
        cmd.Parameters.AddWithValue("$kind", w.ScopeKind);
        cmd.Parameters.AddWithValue("$val", (object?)w.ScopeValue ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$rec",
            string.IsNullOrWhiteSpace(w.Recurrence) ? DBNull.Value : w.Recurrence);
        cmd.Parameters.AddWithValue("$start", w.StartSpec);
        cmd.Parameters.AddWithValue("$off", w.OffsetDays);
        cmd.Parameters.AddWithValue("$tz", w.Timezone);
        cmd.Parameters.AddWithValue("$dur", w.DurationMinutes);
        cmd.Parameters.AddWithValue("$pause", w.PauseRemediation ? 1 : 0);
        cmd.Parameters.AddWithValue("$verify", w.VerifyReturn ? 1 : 0);
        cmd.Parameters.AddWithValue("$disk", w.MuteDisk ? 1 : 0);
        cmd.Parameters.AddWithValue("$grace", w.GraceMinutes);
        cmd.Parameters.AddWithValue("$ignore", w.IgnoreServices ?? "");
        cmd.Parameters.AddWithValue("$en", w.Enabled ? 1 : 0);
    }

    public bool Delete(long id)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM maintenance_windows WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        var n = cmd.ExecuteNonQuery() > 0;
        // The cache is dropped only when a row actually changed.
        if (n) Invalidate();
        return n;
    }

    public bool SetEnabled(long id, bool enabled)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE maintenance_windows SET enabled = $en WHERE id = $id";
        cmd.Parameters.AddWithValue("$en", enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", id);
        var n = cmd.ExecuteNonQuery() > 0;
        if (n) Invalidate();
        return n;
    }

    // ── One-shot windows ─────────────────────────────────────────────

    // Start a one-shot window now (Start Maintenance). The duration is
    // clamped to between one minute and a week; the window starts now.
    public MaintenanceWindow StartNow(string scopeKind, string scopeValue, int minutes,
        bool pauseRemediation, string? createdBy, bool verifyReturn = true)
    {
        var w = new MaintenanceWindow
        {
            Name = scopeKind == "fleet" ? "Ad-hoc: all machines" : "Ad-hoc: " + scopeValue,
            ScopeKind = scopeKind,
            ScopeValue = scopeKind == "fleet" ? null : scopeValue,
            Recurrence = null,
            StartSpec = Db.Iso(DateTime.UtcNow),
            Timezone = "UTC",
            DurationMinutes = Math.Clamp(minutes, 1, 7 * 1440),
            PauseRemediation = pauseRemediation,
            VerifyReturn = verifyReturn,
            CreatedBy = createdBy,
        };
        w.Id = Create(w);
        return w;
    }

    // End now: shorten each covering active one-shot so it comes due now
    // (auditable by its duration change); recurring windows are
    // untouched. A createdBy keeps it to the windows that creator opened.
    // Returns how many were ended.
    public int EndNow(string? agentId, string? createdBy = null)
    {
        var now = DateTime.UtcNow;
        var ended = new List<(MaintenanceWindow w, DateTime start)>();
        // Tags are loaded only for a specific agent; the null-forgiving use below is reached only
        // on that path.
        var scopeTags = agentId == null ? null : _tags.ForAgent(agentId);
        foreach (var w in Windows())
        {
            if (!w.IsOneShot || (createdBy != null && w.CreatedBy != createdBy)) continue;
            var occ = w.ActiveOccurrence(now);
            if (occ == null) continue;
            // A null agentId skips the scope test, so every active one-shot window ends, whatever
            // its scope.
            if (agentId != null && !Covers(w, agentId, scopeTags!)) continue;
            ended.Add((w, occ.Value.start));
        }
        if (ended.Count == 0) return 0;

        using var conn = _db.Open();
        foreach (var (w, start) in ended)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE maintenance_windows SET duration_minutes = $dur WHERE id = $id";
            // Floor keeps the new end at or before now, so the occurrence is no longer active once
            // the cache reloads. For example, a start of 10:00 and a now of 10:37:40 give 37
            // minutes, so the window now ends at 10:37. Max(0, …) keeps the stored duration from
            // going negative if now reads earlier than start.
            var dur = (int)Math.Max(0, Math.Floor((now - start).TotalMinutes));
            cmd.Parameters.AddWithValue("$dur", dur);
            cmd.Parameters.AddWithValue("$id", w.Id);
            cmd.ExecuteNonQuery();

            // The open verification runs of this occurrence follow the new end, so they are
            // checked at the new end plus their grace.
            using var runs = conn.CreateCommand();
            runs.CommandText = "UPDATE maintenance_runs SET ends_utc = $ends WHERE window_id = $id AND started_utc = $s AND closed_utc IS NULL";
            runs.Parameters.AddWithValue("$ends", Db.Iso(start.AddMinutes(dur)));
            runs.Parameters.AddWithValue("$id", w.Id);
            runs.Parameters.AddWithValue("$s", Db.Iso(start));
            runs.ExecuteNonQuery();
        }
        Invalidate();
        return ended.Count;
    }

    // Extend a window's remainder by `minutes` (+15/+60 chips): one-shot
    // tops out at a week, recurring at a day.
    public int Extend(long windowId, int minutes)
    {
        var w = Get(windowId);
        if (w == null) return 0;
        var cap = w.IsOneShot ? 7 * 1440 : 1440;
        // Each request adds 1 to 720 minutes, and the total is then held to between 1 and the cap.
        // A recurring window at 1430 minutes extended by 60 stores 1440, not 1490; a one-shot is
        // capped at 10080.
        var newDur = Math.Clamp(w.DurationMinutes + Math.Clamp(minutes, 1, 720), 1, cap);
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE maintenance_windows SET duration_minutes = $dur WHERE id = $id";
        cmd.Parameters.AddWithValue("$dur", newDur);
        cmd.Parameters.AddWithValue("$id", windowId);
        cmd.ExecuteNonQuery();
        Invalidate();
        return newDur;
    }

    // ── Legacy per-agent pause (read-only compatibility, no new writers)

    // true while any legacy pause could be live — the dominant case skips
    // the per-agent settings lookup entirely.
    private bool AnyLegacyPause()
    {
        if (_anyLegacyPause == false) return false;
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT COUNT(*) FROM agents WHERE paused_until IS NOT NULL AND paused_until <> ''";
        // A false result is remembered, and after that the agents table is never queried again for
        // this instance. A true result is not remembered, so the count is rerun on each call.
        return (_anyLegacyPause = Convert.ToInt64(cmd.ExecuteScalar()) > 0) == true;
    }

    private DateTime? LegacyPausedUntil(string agentId)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT paused_until FROM agents WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", agentId);
        // A null, empty or unparsable paused_until, or an unknown agent, counts as no pause.
        return cmd.ExecuteScalar() is string s && !string.IsNullOrEmpty(s)
            && DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out var dt)
            ? dt : null;
    }

    private List<string> AllAgentIds()
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id FROM agents";
        var list = new List<string>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    // ── Setup (idempotent) ───────────────────────────────────────────

    // Carry the old global maintenance setting into an equivalent
    // fleet-scope window, once. The migration neither creates nor absorbs
    // an ignored-services list.
    public void MigrateLegacyFleetWindow(SettingsService settings)
    {
        var until = settings.GetValue("maintenance_until");
        if (string.IsNullOrEmpty(until)) return;
        // The setting is cleared before parsing, so an unparsable or expired value is dropped and
        // never retried on later startups.
        settings.SetValue("maintenance_until", "");  // clear first: at most one migration, ever

        if (!DateTime.TryParse(until, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var endsUtc))
            return;
        // Ceiling rounds the remaining time up, so a setting with 30 seconds left still becomes a
        // one-minute window. An end already in the past gives zero or less and creates nothing.
        var minutes = (int)Math.Ceiling((endsUtc - DateTime.UtcNow).TotalMinutes);
        if (minutes <= 0) return;

        var pauses = settings.GetValue("maintenance_pause_remediation") == "true";
        // Migrated windows are attributed to "upgrade" and do not verify return, since they
        // replace a setting that had no such check.
        StartNow("fleet", null, minutes, pauses, createdBy: "upgrade", verifyReturn: false);
    }
}
