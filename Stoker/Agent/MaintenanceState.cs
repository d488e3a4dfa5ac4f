using System.Text.Json;

namespace Stoker.Agent;

/// <summary>
/// Maintenance mode: pauses auto-restart and the hub's alert noise for a window so
/// staff can deploy / reboot / hot-patch without Stoker fighting back. Stored as a
/// small JSON file beside the agent so it works independently of connectivity.
/// </summary>
public class MaintenanceState
{
    /// <summary>
    /// Pause end in UTC; null or a past value means maintenance is off.
    /// </summary>
    public DateTime? PausedUntilUtc { get; set; }
    public string Source { get; set; } = "";

    public static string Path => System.IO.Path.Combine(AppContext.BaseDirectory, "maintenance.json");

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static MaintenanceState Load()
    {
        try
        {
            // A missing, unreadable or malformed file, or a JSON null, all yield an empty state,
            // which reads as maintenance off.
            return File.Exists(Path)
                ? JsonSerializer.Deserialize<MaintenanceState>(File.ReadAllText(Path), Json) ?? new()
                : new();
        }
        catch { return new(); }
    }

    // A file that can't be written or deleted throws, so `maintenance start|stop` fails instead
    // of reporting a change that was not saved.
    public void Save()
    {
        File.WriteAllText(Path, JsonSerializer.Serialize(this, Json));
    }

    public static void Clear()
    {
        if (File.Exists(Path)) File.Delete(Path);
    }

    /// <summary>End of the active pause in UTC, or null when inactive.</summary>
    public DateTime? Active(DateTime nowUtc) =>
        PausedUntilUtc is { } t && nowUtc < t ? t : null;

    /// <summary>
    /// Handles `stoker-agent maintenance [start [--minutes N] | stop | status]`.
    /// Returns an exit code when the arg was a maintenance command, otherwise null.
    /// </summary>
    public static int? RunCli(string[] args)
    {
        if (args.Length == 0 || !string.Equals(args[0], "maintenance", StringComparison.OrdinalIgnoreCase))
            return null;

        var sub = (args.ElementAtOrDefault(1) ?? "status").ToLowerInvariant();
        switch (sub)
        {
            case "start":
                var minutes = 60;
                // Stops one short of the end so args[i + 1] always exists; the last valid
                // --minutes wins and an unparsable value keeps the default of 60.
                for (var i = 2; i < args.Length - 1; i++)
                    if (args[i] is "--minutes" or "-m" && int.TryParse(args[i + 1], out var m))
                        minutes = m;
                // Zero or negative minutes become 1, and anything above 10080 becomes 10080.
                minutes = Math.Clamp(minutes, 1, 10080); // 1 min .. 7 days
                var until = DateTime.UtcNow.AddMinutes(minutes);
                // Overwrites any earlier pause instead of extending it.
                new MaintenanceState { PausedUntilUtc = until, Source = "local" }.Save();
                Console.WriteLine($"Maintenance on for {minutes} min (until {until:yyyy-MM-dd HH:mm} UTC). "
                                  + "Auto-restart is held on this machine and the hub will mute its alerts.");
                return 0;

            case "stop":
                Clear();
                Console.WriteLine("Maintenance off. Auto-restart and alerts are active again.");
                return 0;

            // Any unrecognised subcommand falls through to status and still exits 0.
            default:
                var state = Load();
                var active = state.Active(DateTime.UtcNow);
                Console.WriteLine(active is { } t
                    ? $"Maintenance on until {t:yyyy-MM-dd HH:mm} UTC (source: {state.Source})."
                    : "Maintenance off.");
                return 0;
        }
    }

    public static DateTime? Parse(string? iso) =>
        DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null;
}
