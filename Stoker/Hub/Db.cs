/*
 * Creates and upgrades the hub's SQLite schema when it is constructed, then hands out open
 * connections. The constructor takes the file path from Database:Path, or uses stoker.db beside
 * the executable. It runs one repeatable batch of CREATE ... IF NOT EXISTS statements, then adds
 * any columns that older files lack through AddColumnIfMissing. Services such as EventService take
 * a Db and call Open for each unit of work, disposing the connection themselves. Iso is the shared
 * text format for the schema's TEXT timestamp columns.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace Stoker.Hub;

public class Db
{
    /// <summary>
    /// Built once in the constructor and reused by every Open call.
    /// </summary>
    private readonly string _connString;

    /// <summary>
    /// All schema work happens here, so a file that can't be opened or a failing ALTER throws out
    /// of construction.
    /// </summary>
    public Db(IConfiguration config)
    {
        var path = config["Database:Path"] ?? Path.Combine(AppContext.BaseDirectory, "stoker.db");
        // Default Timeout sets a 10-second default command timeout for every command on
        // connections built from this string.
        _connString = $"Data Source={path};Default Timeout=10";

        // This connection is used only for setup and is disposed when the constructor returns.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Every statement uses IF NOT EXISTS, so the batch can run on each start. It never changes
        // a table that already exists, which is why new columns go through AddColumnIfMissing
        // below. The WAL journal mode is stored in the database file and stays in effect for later
        // connections.
        cmd.CommandText = """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS agents (
                id TEXT PRIMARY KEY,
                hostname TEXT NOT NULL,
                last_seen TEXT NOT NULL,
                online INTEGER NOT NULL DEFAULT 1,
                snapshot TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS metrics (
                agent_id TEXT NOT NULL,
                ts TEXT NOT NULL,
                cpu REAL NOT NULL,
                mem_used REAL NOT NULL,
                mem_total REAL NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_metrics_agent_ts ON metrics(agent_id, ts);
            CREATE TABLE IF NOT EXISTS events (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                ts TEXT NOT NULL,
                source TEXT NOT NULL,
                severity INTEGER NOT NULL,
                type TEXT NOT NULL,
                message TEXT NOT NULL,
                subject TEXT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_events_ts ON events(ts);
            CREATE TABLE IF NOT EXISTS settings (
                key TEXT PRIMARY KEY,
                value TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS checks (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL,
                url TEXT NOT NULL,
                interval_s INTEGER NOT NULL DEFAULT 30,
                timeout_s INTEGER NOT NULL DEFAULT 10,
                expected_status INTEGER NULL,
                keyword TEXT NULL,
                cert_warn_days INTEGER NOT NULL DEFAULT 14,
                enabled INTEGER NOT NULL DEFAULT 1,
                alerts INTEGER NOT NULL DEFAULT 1,
                failure_threshold INTEGER NOT NULL DEFAULT 2
            );
            CREATE TABLE IF NOT EXISTS api_keys (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL,
                key_hash TEXT NOT NULL,
                created TEXT NOT NULL,
                revoked INTEGER NOT NULL DEFAULT 0
            );
            CREATE TABLE IF NOT EXISTS agent_rules (
                agent_id TEXT PRIMARY KEY,
                version INTEGER NOT NULL,
                rules TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS users (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                username TEXT NOT NULL UNIQUE COLLATE NOCASE,
                password_hash TEXT NOT NULL,
                role TEXT NOT NULL DEFAULT 'admin',
                created TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS agent_tags (
                agent_id TEXT NOT NULL,
                tag TEXT NOT NULL COLLATE NOCASE,
                PRIMARY KEY (agent_id, tag)
            );
            CREATE INDEX IF NOT EXISTS ix_agent_tags_tag ON agent_tags(tag);
            CREATE TABLE IF NOT EXISTS maintenance_windows (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL,
                scope_kind TEXT NOT NULL,
                scope_value TEXT NULL,
                recurrence TEXT NULL,
                start_spec TEXT NOT NULL,
                offset_days INTEGER NOT NULL DEFAULT 0,
                timezone TEXT NOT NULL,
                duration_minutes INTEGER NOT NULL,
                pause_remediation INTEGER NOT NULL DEFAULT 1,
                verify_return INTEGER NOT NULL DEFAULT 1,
                mute_disk INTEGER NOT NULL DEFAULT 0,
                grace_minutes INTEGER NOT NULL DEFAULT 10,
                ignore_services TEXT NOT NULL DEFAULT '',
                enabled INTEGER NOT NULL DEFAULT 1,
                created_by TEXT NULL,
                created TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS maintenance_runs (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                window_id INTEGER NOT NULL,
                window_name TEXT NOT NULL,
                agent_id TEXT NOT NULL,
                started_utc TEXT NOT NULL,
                ends_utc TEXT NOT NULL,
                grace_minutes INTEGER NOT NULL DEFAULT 10,
                closed_utc TEXT NULL,
                baseline TEXT NOT NULL,
                outcome TEXT NOT NULL DEFAULT 'pending',
                detail TEXT NULL,
                offline_from_utc TEXT NULL,
                offline_to_utc TEXT NULL
            );
            -- The runner claims an occurrence by INSERT: this index is what makes two overlapping
            -- ticks (or two hub threads) unable to open the same run twice.
            CREATE UNIQUE INDEX IF NOT EXISTS ux_runs_occurrence
                ON maintenance_runs(window_id, agent_id, started_utc);
            CREATE INDEX IF NOT EXISTS ix_runs_open ON maintenance_runs(closed_utc);
            CREATE INDEX IF NOT EXISTS ix_runs_window ON maintenance_runs(window_id, started_utc);
            """;
        cmd.ExecuteNonQuery();

        // Some of these columns are not in the CREATE script at all (paused_until, agent_id,
        // bound_agent_id, allow_shared), so a fresh database gets them here too. Columns the
        // script already declares, such as alerts, make the call return false on new files.
        AddColumnIfMissing(conn, "agents", "paused_until", "TEXT NULL");
        AddColumnIfMissing(conn, "checks", "alerts", "INTEGER NOT NULL DEFAULT 1");
        AddColumnIfMissing(conn, "checks", "failure_threshold", "INTEGER NOT NULL DEFAULT 2");
        AddColumnIfMissing(conn, "checks", "agent_id", "TEXT NULL");
        // Additive migrations for databases created before these columns existed.
        AddColumnIfMissing(conn, "maintenance_windows", "ignore_services", "TEXT NOT NULL DEFAULT ''");
        AddColumnIfMissing(conn, "events", "subject", "TEXT NULL");

        // Key rows that predate the allow_shared column get sharing switched on.
        AddColumnIfMissing(conn, "api_keys", "bound_agent_id", "TEXT NULL");
        // This only returns true on the run that actually adds the column. That happens once per
        // file: on a fresh database the UPDATE touches zero rows, while on an older one every
        // existing key becomes 1.
        if (AddColumnIfMissing(conn, "api_keys", "allow_shared", "INTEGER NOT NULL DEFAULT 0"))
        {
            using var backfillCmd = conn.CreateCommand();
            backfillCmd.CommandText = "UPDATE api_keys SET allow_shared = 1";
            backfillCmd.ExecuteNonQuery();
        }
    }

    private static bool AddColumnIfMissing(SqliteConnection conn, string table, string column, string definition)
    {
        using var checkCmd = conn.CreateCommand();
        checkCmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info($table) WHERE name = $column";
        checkCmd.Parameters.AddWithValue("$table", table);
        checkCmd.Parameters.AddWithValue("$column", column);
        // If the column is already present, nothing is altered; this keeps repeated starts from
        // failing on a duplicate column.
        if (Convert.ToInt64(checkCmd.ExecuteScalar()) != 0) return false;

        using var alterCmd = conn.CreateCommand();
        // The table, column and definition are placed straight into the SQL text, so callers pass
        // fixed identifiers only.
        alterCmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
        alterCmd.ExecuteNonQuery();
        return true;
    }

    /// <summary>
    /// Each call makes and opens a new connection. The caller owns it and must dispose it.
    /// </summary>
    public SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connString);
        conn.Open();
        return conn;
    }

    /// <summary>
    /// The round-trip "o" format. For UTC-kind values the text has a fixed width and ends in Z, so
    /// comparing the strings in the TEXT ts columns follows time order.
    /// </summary>
    public static string Iso(DateTime utc) => utc.ToString("o");
}
