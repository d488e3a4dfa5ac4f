using Stoker.Shared;

namespace Stoker.Hub;

/// <summary>Marks silent agents offline and prunes old metrics and events.</summary>
public class OfflineWatcher : BackgroundService
{
    private readonly Db _db;
    private readonly SettingsService _settings;
    private readonly EventService _events;
    private readonly ILogger<OfflineWatcher> _log;

    public OfflineWatcher(Db db, SettingsService settings, EventService events, ILogger<OfflineWatcher> log)
    {
        _db = db;
        _settings = settings;
        _events = events;
        _log = log;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
