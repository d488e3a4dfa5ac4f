/*
 * Stores hub events in the events table and passes them on to the alert dispatcher. Record writes
 * the row first and then dispatches, RecordSilently only writes, and Insert is the static write
 * both use, callable with just a Db. DeriveSubject extracts the quoted name from service messages.
 */
using Microsoft.Data.Sqlite;
using Stoker.Shared;

namespace Stoker.Hub;

/// <summary>Stores hub events and hands them to the alert dispatcher.</summary>
public class EventService
{
    readonly Db _db;
    readonly AlertDispatcher _alerts;

    public EventService(Db db, AlertDispatcher alerts)
    {
        _db = db;
        _alerts = alerts;
    }

    public void Record(string source, EventSeverity severity, string type, string message, string? subject = null, DateTime? tsUtc = null)
    {
        // The timestamp is taken once, so the stored row and the dispatched alert carry the same
        // time.
        var ts = tsUtc ?? DateTime.UtcNow;
        // If this insert throws, Dispatch is never reached, so no alert goes out for an event that
        // was not stored.
        Insert(_db, source, severity, type, message, ts, subject);
        _alerts.Dispatch(source, severity, type, message, ts, subject);
    }

    public void RecordSilently(string source, EventSeverity severity, string type, string message, string? subject = null, DateTime? tsUtc = null) =>
        Insert(_db, source, severity, type, message, tsUtc ?? DateTime.UtcNow, subject);

    public static void Insert(Db db, string source, EventSeverity severity, string type, string message, DateTime tsUtc, string? subject = null)
    {
        using var conn = db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO events (ts, source, severity, type, message, subject) VALUES ($ts, $source, $sev, $type, $msg, $subj)";
        cmd.Parameters.AddWithValue("$ts", Db.Iso(tsUtc));
        cmd.Parameters.AddWithValue("$source", source);
        // Severity is stored as the enum's integer value.
        cmd.Parameters.AddWithValue("$sev", (int)severity);
        cmd.Parameters.AddWithValue("$type", type);
        cmd.Parameters.AddWithValue("$msg", message);
        // A missing subject is stored as SQL NULL.
        cmd.Parameters.AddWithValue("$subj", subject ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>"... service 'Spooler' ..." → "Spooler". Null for anything else.</summary>
    public static string? DeriveSubject(string type, string message)
    {
        // Example: type "service.stopped" with message "Service 'Spooler' stopped" gives
        // "Spooler". Only the first pair of quotes is used, and an empty pair ('') gives null.
        if (!type.StartsWith("service.", StringComparison.OrdinalIgnoreCase)) return null;
        var open = message.IndexOf('\'');
        if (open < 0) return null;
        var close = message.IndexOf('\'', open + 1);
        return close > open + 1 ? message[(open + 1)..close] : null;
    }
}
