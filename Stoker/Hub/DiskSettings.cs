/*
 * Disk-alert thresholds and reminder policy read by DiskWatcher.Evaluate on every snapshot;
 * percentages are of total size, sizes in GB.
 */
namespace Stoker.Hub;

public class DiskSettings
{
    public bool Enabled { get; set; } = true;
    public int WarnPercent { get; set; } = 85;
    public double WarnFreeBelowGb { get; set; } = 100;
    public int CriticalPercent { get; set; } = 95;
    public double CriticalFreeBelowGb { get; set; } = 50;
    public double IgnoreSmallerThanGb { get; set; } = 8;
    /// <summary>
    /// Comma-separated drive names, matched case-insensitively with any trailing backslash or colon
    /// ignored.
    /// </summary>
    public string ExcludeDrives { get; set; } = "";
    public DiskReminderMode ReminderMode { get; set; } = DiskReminderMode.Backoff;
    public int ReminderHours { get; set; } = 24;
}
