namespace Stoker.Shared;

/// <summary>Stored as an int and compared with &lt;, so the order is the severity order.</summary>
public enum EventSeverity { Info = 0, Warning = 1, Critical = 2 }

/// <summary>What a service watcher's rule is doing on this poll.</summary>
public enum RuleState { Ok, Breached, Restarting, Tripped, Stuck, Error }

/// <summary>One report from an agent to the hub's /api/ingest.</summary>
public class AgentSnapshot
{
    public string AgentId { get; set; } = "";
    public string Hostname { get; set; } = "";
    public string AgentVersion { get; set; } = "";
    public DateTime TimestampUtc { get; set; }
    public SystemStats System { get; set; } = new();
    public List<ServiceStatus> Services { get; set; } = new();
    public List<InstalledService> Inventory { get; set; } = new();
    public List<AgentEvent> Events { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public DateTime? LocalMaintenanceUntilUtc { get; set; }
}

public class SystemStats
{
    public double CpuPercent { get; set; }
    public double MemTotalMb { get; set; }
    public double MemUsedMb { get; set; }
    public double UptimeHours { get; set; }
    public List<DiskStats> Disks { get; set; } = new();
}

public class DiskStats
{
    public string Name { get; set; } = "";
    public double TotalGb { get; set; }
    public double UsedGb { get; set; }
}

/// <summary>A watched service as one poll saw it.</summary>
public class ServiceStatus
{
    public string Name { get; set; } = "";
    public string? DisplayName { get; set; }
    public string State { get; set; } = "";
    public RuleState RuleState { get; set; }
    public int? Pid { get; set; }
    public double? CpuPercent { get; set; }
    public double? MemoryMb { get; set; }
    public double? CpuLimitPercent { get; set; }
    public double? MemoryLimitMb { get; set; }
    public DateTime? LastRestartUtc { get; set; }
    public int RestartsLastHour { get; set; }
}

/// <summary>Something that happened on the agent, queued until a report carries it.</summary>
public class AgentEvent
{
    public DateTime TimestampUtc { get; set; }
    public EventSeverity Severity { get; set; }
    public string Type { get; set; } = "";
    public string Message { get; set; } = "";
    public string? Subject { get; set; }
}

/// <summary>One service installed on the machine, for the rule editor's picker.</summary>
public class InstalledService
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string State { get; set; } = "";
    public string StartMode { get; set; } = "";
}

/// <summary>
/// How one service is guarded. A rule with only a name restarts the service when it stops and
/// applies no CPU or memory limit.
/// </summary>
public class ServiceRule
{
    public string Name { get; set; } = "";
    public double? CpuLimitPercent { get; set; }
    public double? MemoryLimitMb { get; set; }
    public int BreachSeconds { get; set; } = 60;
    public bool RestartIfStopped { get; set; } = true;
    public int CooldownSeconds { get; set; } = 120;
    public int MaxRestartsPerHour { get; set; } = 3;
    public int RestartTimeoutSeconds { get; set; } = 30;
    public int StuckSeconds { get; set; } = 300;
}
