/*
 * Holds the hub's editable timing and retention limits, each with a built-in default.
 */
namespace Stoker.Hub;

public class GeneralSettings
{
    public int AgentOfflineAfterSeconds { get; set; } = 60;
    public int MetricRetentionHours { get; set; } = 24;
    public int EventRetentionDays { get; set; } = 90;
    public int MaintenanceHistoryDays { get; set; } = 365;
}
