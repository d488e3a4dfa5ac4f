using Stoker.Shared;

namespace Stoker.Hub;

/// <summary>Runs the stored HTTP checks (one instance, shared with /api/overview).</summary>
public class CheckRunner : BackgroundService
{
    private readonly SettingsService _settings;
    private readonly EventService _events;
    private readonly ILogger<CheckRunner> _log;

    public CheckRunner(SettingsService settings, EventService events, ILogger<CheckRunner> log)
    {
        _settings = settings;
        _events = events;
        _log = log;
    }

    public object States => throw new NotImplementedException();

    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
}
