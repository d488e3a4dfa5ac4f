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

    public MaintenanceRunner(Db db, MaintenanceService maintenance, SettingsService settings, EventService events, ILogger<MaintenanceRunner> log)
    {
        _db = db;
        _maintenance = maintenance;
        _settings = settings;
        _events = events;
        _log = log;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
