using System.Collections.Concurrent;
using Stoker.Shared;
using System.Management;
using System.Net.Http.Json;
using System.ServiceProcess;
using Microsoft.Extensions.Options;

namespace Stoker.Agent;

/// <summary>
/// The agent's main loop: samples local resource/service metrics on a schedule, keeps
/// service rules ticking, and reports compact snapshots to the central hub.
/// </summary>
public class Worker : BackgroundService
{
    // The hub-managed rule file is cached next to the agent so a restart while the hub is
    // unreachable still guards the rules the hub last pushed.
    private static readonly string RulesCachePath = Path.Combine(AppContext.BaseDirectory, "hub-rules.json");

    private static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    private readonly AgentOptions _options;
    private readonly ILogger<Worker> _log;
    private readonly ILoggerFactory _loggerFactory;
    private readonly HttpClient _http;
    private readonly SystemStatsCollector _system = new();
    private readonly ConcurrentQueue<AgentEvent> _events = new();
    private readonly string _agentId;

    private List<ServiceWatcher> _watchers = [];
    private long? _appliedHubVersion;
    private DateTime? _remediationPausedUntil;     // stamped by the hub on its ingest Ack
    private DateTime? _localPausedUntil;            // read from the local maintenance file
    private DateTime _localPauseChecked = DateTime.MinValue;

    public Worker(IOptions<AgentOptions> options, ILogger<Worker> log, ILoggerFactory loggerFactory)
    {
        _options = options.Value;
        _log = log;
        _loggerFactory = loggerFactory;
        _agentId = string.IsNullOrWhiteSpace(_options.AgentId) ? Environment.MachineName : _options.AgentId;

        var handler = new HttpClientHandler();
        if (_options.TrustAnyCertificate)
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;

        _http = new HttpClient(handler) { BaseAddress = new Uri(_options.HubUrl), Timeout = TimeSpan.FromSeconds(10) };
        _http.DefaultRequestHeaders.Add("X-Api-Key", _options.ApiKey);

        // A maintenance window survives an agent restart - the flag file is on disk.
        _localPausedUntil = MaintenanceState.Load().Active(DateTime.UtcNow);
        if (_localPausedUntil is { } until)
            _log.LogInformation("Maintenance window in force until {Until:u}; auto-restart is held.", until);

        BuildWatchers(_options.Services);
        // Cached hub rules, if present, replace the local rules built just above until the hub
        // says otherwise.
        TryLoadCachedHubRules();
    }

    // Hub and local maintenance windows both hold back automatic service remediation.
    private bool RemediationPaused()
    {
        var now = DateTime.UtcNow;
        // The maintenance file is re-read at most once every 5 seconds; each watcher calls this
        // delegate, so without the limit every poll would hit the disk.
        if (now - _localPauseChecked > TimeSpan.FromSeconds(5))
        {
            _localPauseChecked = now;
            _localPausedUntil = MaintenanceState.Load().Active(now);
        }
        // Either window alone holds remediation; a deadline at or before now counts as expired.
        return (_remediationPausedUntil is { } hub && now < hub)
            || (_localPausedUntil is { } local && now < local);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _log.LogInformation("Stoker agent '{AgentId}' starting: {Count} service rule(s), reporting to {Hub}",
            _agentId, _watchers.Count, _options.HubUrl);

        var sampleEvery = TimeSpan.FromSeconds(Math.Max(1, _options.SampleIntervalSeconds));
        // The report period is never shorter than the sample period, since a report can only go
        // out on a sampling tick. With sampling every 15 s and reporting every 60 s, a snapshot
        // goes out every fourth tick.
        var reportEvery = TimeSpan.FromSeconds(Math.Max(_options.SampleIntervalSeconds, _options.ReportIntervalSeconds));
        var lastReport = DateTime.MinValue;
        AgentSnapshot? latest = null;

        using var timer = new PeriodicTimer(sampleEvery);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                latest = BuildSnapshot();
                if (DateTime.UtcNow - lastReport >= reportEvery)
                {
                    // lastReport moves only on a successful send, so after a failed send the next
                    // tick tries again instead of waiting a full report period.
                    if (await TrySend(latest, stoppingToken))
                        lastReport = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Sampling cycle failed");
            }

            try
            {
                // A tick that falls due while a cycle is still running is kept, so a slow cycle is
                // followed at once by the next one rather than skipping a period.
                await timer.WaitForNextTickAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        // Best-effort final flush so events raised just before shutdown still reach the hub.
        if (latest is not null)
            await TrySend(latest, CancellationToken.None);
    }

    private AgentSnapshot BuildSnapshot()
    {
        var snapshot = new AgentSnapshot
        {
            AgentId = _agentId,
            Hostname = Environment.MachineName,
            AgentVersion = typeof(Worker).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
            TimestampUtc = DateTime.UtcNow,
            System = _system.Collect(),
            Inventory = CollectInventory(),
            Tags = _options.Tags,

            // Surfaced on the fleet board so a pause set on the machine itself (`maintenance
            // start`, Source "local") shows on the tiles; a hub pause mirrored into the flag file
            // is not sent back, or the hub would reopen it after a resume.
            LocalMaintenanceUntilUtc = MaintenanceState.Load() is { Source: "local" } local ? local.Active(DateTime.UtcNow) : null,
        };

        foreach (var watcher in _watchers)
            snapshot.Services.Add(watcher.Poll());

        return snapshot;
    }

    // Every service on the box with its current state and start mode.
    private List<InstalledService> CollectInventory()
    {
        var list = new List<InstalledService>();
        try
        {
            // One WMI query for every start mode (auto / manual / disabled) instead of a
            // query of its own per service.
            var startModes = CollectStartModes();

            // Start modes come from a lookup keyed by name without regard to case; a service
            // missing from the WMI result gets an empty start mode.
            foreach (var sc in ServiceController.GetServices())
            {
                using (sc)
                {
                    list.Add(new InstalledService
                    {
                        Name = sc.ServiceName,
                        DisplayName = sc.DisplayName,
                        State = sc.Status.ToString(),
                        StartMode = startModes.GetValueOrDefault(sc.ServiceName, ""),
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not enumerate installed services");
        }

        // Sorting by name gives the hub a stable order from report to report; on failure a partial
        // or empty list is still sent.
        list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return list;
    }

    /// <summary>
    /// Every service's start mode from one WMI query (Name, StartMode, DelayedAutoStart).
    /// </summary>
    private Dictionary<string, string> CollectStartModes()
    {
        var modes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, StartMode, DelayedAutoStart FROM Win32_Service");
            using var rows = searcher.Get();
            foreach (ManagementBaseObject row in rows)
            {
                using (row)
                {
                    if (row["Name"] is not string name || string.IsNullOrEmpty(name)) continue;
                    var mode = row["StartMode"] as string ?? "";
                    // WMI reports delayed-start services as plain Auto, so the DelayedAutoStart
                    // flag is folded into the mode text here.
                    if (mode.Equals("Auto", StringComparison.OrdinalIgnoreCase)
                        && row["DelayedAutoStart"] is bool delayed && delayed)
                        mode = "Auto (Delayed)";
                    modes[name] = mode;
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not read service start modes");
        }
        return modes;
    }

    private async Task<bool> TrySend(AgentSnapshot snapshot, CancellationToken ct)
    {
        // Queued events move onto the snapshot only for this attempt; on failure they are
        // re-enqueued behind any events raised meanwhile, so order across an outage is not kept.
        snapshot.Events.Clear();
        while (_events.TryDequeue(out var evt))
            snapshot.Events.Add(evt);

        try
        {
            var response = await _http.PostAsJsonAsync("/api/ingest", snapshot, ct);
            if (response.IsSuccessStatusCode)
            {
                await SyncHubRules(response, ct);
                return true;
            }
            _log.LogWarning("Hub rejected snapshot: {Status}", response.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _log.LogWarning("Could not reach hub at {Hub}: {Error}", _options.HubUrl, ex.Message);
        }

        // Put the events back so a transient outage doesn't lose alerts.
        foreach (var evt in snapshot.Events)
            _events.Enqueue(evt);
        snapshot.Events.Clear();
        return false;
    }

    // The hub Ack piggybacks its central rule-set version; when it changes, fetch and apply
    // the hub-managed rules, or fall back to local config if the hub clears theirs.
    private async Task SyncHubRules(HttpResponseMessage response, CancellationToken ct)
    {
        long? hubVersion;
        try
        {
            var ack = await response.Content.ReadFromJsonAsync<IngestAck>(Json, ct);
            hubVersion = ack?.RulesVersion;

            // Central maintenance: the hub broadcasts one fleet-wide pause deadline on the Ack.
            var hubPausedUntil = ack?.RemediationPausedUntil;
            // The flag file is touched only when the hub deadline changes, not on every Ack, so a
            // window ended or shortened locally is not rewritten from an unchanged hub value.
            if (hubPausedUntil != _remediationPausedUntil)
            {
                _remediationPausedUntil = hubPausedUntil;
                // Mirror hub-initiated windows to the flag file so local restarts see them -
                // but never shorten or remove a locally-set window.
                var state = MaintenanceState.Load();
                if (hubPausedUntil is { } until)
                {
                    // Only a later hub deadline replaces a local file; an earlier one leaves a longer
                    // local window in place, while a mirrored hub deadline follows the hub. A running
                    // local window is never replaced: the hub's echo of it ends a little later, and
                    // `maintenance stop` must still end it.
                    if ((state.Source != "local" || state.Active(DateTime.UtcNow) is null)
                        && (state.Source == "hub" || state.PausedUntilUtc is not { } localUntil || until > localUntil))
                        new MaintenanceState { PausedUntilUtc = until, Source = "hub" }.Save();
                }
                else if (state.Source == "hub")
                    MaintenanceState.Clear();
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning("Could not apply the hub's reply: {Error}", ex.Message);
            return;
        }

        // A null version on an unchanged Ack is equal to the null applied version, so the agent
        // reverts to local rules only once, when the hub stops sending a version.
        if (hubVersion == _appliedHubVersion) return;

        if (hubVersion is null)
        {
            BuildWatchers(_options.Services);
            _appliedHubVersion = null;
            try { File.Delete(RulesCachePath); } catch { /* ignore */ }
            RaiseConfigEvent($"Hub-managed rules removed. Reverted to local configuration ({_watchers.Count} rule(s)).");
            return;
        }

        try
        {
            var hubRules = await _http.GetFromJsonAsync<HubRules>(
                $"/api/agent-config?agentId={Uri.EscapeDataString(_agentId)}", Json, ct);

            // A missing rule list leaves _appliedHubVersion unchanged, so the fetch is retried
            // after the next accepted report.
            if (hubRules?.Rules is null) return;

            BuildWatchers(hubRules.Rules);
            // The version recorded is the one returned with the rules, not the Ack value, so if
            // the two differ the next Ack triggers another fetch.
            _appliedHubVersion = hubRules.Version;
            try { File.WriteAllText(RulesCachePath, System.Text.Json.JsonSerializer.Serialize(hubRules, Json)); }
            catch { /* cache is best-effort */ }
            RaiseConfigEvent($"Applied hub-managed rules v{hubRules.Version} ({hubRules.Rules.Count} rule(s)).");
        }
        catch (Exception ex)
        {
            _log.LogWarning("Could not fetch hub-managed rules: {Error}", ex.Message);
        }
    }

    // Rebuilds the service watchers from a rule set (local config or a hub push).
    private void BuildWatchers(List<ServiceRule> rules)
    {
        // Rules with a blank name are dropped. Each rebuild creates new watchers, so any state a
        // watcher held is lost.
        _watchers = rules
            .Where(r => !string.IsNullOrWhiteSpace(r.Name))
            .Select(r => new ServiceWatcher(r,
                _loggerFactory.CreateLogger("Stoker.Service." + r.Name),
                e => _events.Enqueue(e),
                RemediationPaused))
            .ToList();
    }

    // Startup fallback until the first hub Ack arrives (or if the hub is unreachable).
    private void TryLoadCachedHubRules()
    {
        try
        {
            if (!File.Exists(RulesCachePath)) return;
            var cached = System.Text.Json.JsonSerializer.Deserialize<HubRules>(File.ReadAllText(RulesCachePath), Json);
            if (cached?.Rules is null) return;
            BuildWatchers(cached.Rules);
            _appliedHubVersion = cached.Version;
            _log.LogInformation("Applied cached hub-managed rules v{Version} ({Count} rule(s))", cached.Version, cached.Rules.Count);
        }
        catch (Exception ex)
        {
            _log.LogWarning("Could not load cached hub rules: {Error}", ex.Message);
        }
    }

    // Config changes (rules pushed from or withdrawn by the hub) surface on the server as
    // events, so fleet-wide configuration history is auditable.
    private void RaiseConfigEvent(string message)
    {
        _log.LogInformation("{Message}", message);
        _events.Enqueue(new AgentEvent { TimestampUtc = DateTime.UtcNow, Severity = EventSeverity.Info, Type = "agent.config", Message = message });
    }
}
