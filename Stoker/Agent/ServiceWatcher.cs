/*
 * Turns repeated Poll calls for one service rule into ServiceStatus results and AgentEvents. Each
 * poll reads the controller state and branches. A missing or stopped service is reported or
 * restarted, a pending transition is checked for stalled checkpoint progress, and a running
 * service has its process sampled against CPU and memory limits. Restarts run on a background task
 * guarded by _restarting, so polls during one report Restarting. Restart timestamps drive a
 * per-hour circuit breaker and a cooldown, and the paused callback holds restarts. The announced
 * flags make each event fire once per episode.
 */
using System.ServiceProcess;
using System.Diagnostics;
using System.Management;
using Stoker.Shared;

namespace Stoker.Agent;

/// <summary>
/// Watches one Windows service: reports status, samples process CPU/RAM, and when a
/// configured limit is breached for the grace period, restarts the service — capped by
/// a circuit breaker so it can't flap forever.
/// </summary>
public class ServiceWatcher
{
    private readonly ServiceRule _rule;
    private readonly ILogger _log;
    private readonly Action<AgentEvent> _raise;
    /// <summary>
    /// Consulted at the start of every poll and again just before any restart is started; when none
    /// is supplied, remediation is never paused.
    /// </summary>
    private readonly Func<bool> _remediationPaused;

    private bool _pauseAnnounced;

    /// <summary>
    /// Cached process id of the service; 0 means unknown and forces a WMI lookup on the next
    /// sample.
    /// </summary>
    private int _pid;
    private TimeSpan _prevCpuTime;
    /// <summary>
    /// Baseline for the CPU delta; the default value means no baseline yet, so no CPU percent is
    /// produced and no CPU breach can be counted.
    /// </summary>
    private DateTime _prevCpuSampleUtc;
    /// <summary>
    /// Time each breach was first seen; null whenever the latest evaluation found no breach.
    /// </summary>
    private DateTime? _cpuBreachStartUtc;
    private DateTime? _memBreachStartUtc;
    private DateTime? _lastRestartUtc;
    /// <summary>
    /// An int so Interlocked can flip it; 1 while a restart task runs. It is set on the polling
    /// thread and cleared from the task.
    /// </summary>
    private int _restarting;
    private bool _trippedAnnounced;
    private bool _downAnnounced;
    private bool _notFoundAnnounced;
    /// <summary>
    /// Pending-transition tracking: when the pending state started, when the SCM checkpoint last
    /// changed, and its last value; ResetPending clears all of them.
    /// </summary>
    private DateTime? _pendingSince;
    private DateTime? _lastProgressUtc;
    private uint? _lastCheckpoint;
    private bool _stuckAnnounced;
    /// <summary>
    /// Restart times, pruned to those under one hour old; the count feeds the circuit breaker and
    /// RestartsLastHour.
    /// </summary>
    private readonly List<DateTime> _restartTimes = new();

    public ServiceWatcher(ServiceRule rule, ILogger log, Action<AgentEvent> raise, Func<bool>? remediationPaused = null)
    {
        _rule = rule;
        _log = log;
        _raise = raise;
        _remediationPaused = remediationPaused ?? (() => false);
    }

    /// <summary>Returns the current status for this service; may kick off a restart.</summary>
    public ServiceStatus Poll()
    {
        // Maintenance mode pauses remediation (and the nags). Announce once.
        if (_remediationPaused())
        {
            // The pause and resume messages fire only on transitions, not on every poll while
            // paused.
            if (!_pauseAnnounced)
            {
                _pauseAnnounced = true;
                Raise(EventSeverity.Info, "service.maintenance",
                    $"Auto-restart paused for '{_rule.Name}' during hub maintenance.");
            }
        }
        else if (_pauseAnnounced)
        {
            _pauseAnnounced = false;
            Raise(EventSeverity.Info, "service.maintenance", $"Auto-restart resumed for '{_rule.Name}'.");
        }

        // PruneRestarts runs here, so RestartsLastHour counts only restarts less than an hour old.
        var status = new ServiceStatus
        {
            Name = _rule.Name,
            CpuLimitPercent = _rule.CpuLimitPercent,
            MemoryLimitMb = _rule.MemoryLimitMb,
            LastRestartUtc = _lastRestartUtc,
            RestartsLastHour = PruneRestarts()
        };

        ServiceControllerStatus state;
        try
        {
            // Any InvalidOperationException from the controller is treated as the service being
            // absent and handled in the catch below.
            using var controller = new ServiceController(_rule.Name);
            state = controller.Status;
            status.DisplayName = controller.DisplayName;
            _notFoundAnnounced = false; // it's back; re-arm the one-shot
        }
        catch (InvalidOperationException)
        {
            status.State = "NotFound";
            status.RuleState = RuleState.Error;
            // Pending tracking is dropped, so a reappearing service starts a fresh stuck timer.
            ResetPending();
            if (!_notFoundAnnounced)
            {
                _notFoundAnnounced = true;
                Raise(EventSeverity.Critical, "service.notfound",
                    $"Service '{_rule.Name}' does not exist on this machine.");
            }
            // Returns before any restart logic; the Critical event is raised once until the
            // service is found again.
            return status;
        }

        status.State = state.ToString();

        // While a restart is running the watcher reports a Restarting state; polling
        // the controller mid-transition would race its internal state.
        if (Volatile.Read(ref _restarting) == 1)
        {
            status.RuleState = RuleState.Restarting;
            return status;
        }

        if (state == ServiceControllerStatus.Stopped)
        {
            // With the process gone, breach clocks, pending tracking and the cached pid are all
            // stale.
            ResetBreaches();
            ResetPending();
            _pid = 0;

            // The breaker is checked before any restart, and a Tripped state also suppresses the
            // stopped warning below.
            if (IsTripped(status))
                return status;

            // Without RestartIfStopped, during cooldown, or while paused, the service is reported
            // as Error with a single warning per stopped episode.
            if (_rule.RestartIfStopped && CooldownElapsed() && !_remediationPaused())
            {
                status.RuleState = RuleState.Restarting;
                BeginRestart($"Service '{_rule.Name}' was stopped: starting it.");
            }
            else
            {
                status.RuleState = RuleState.Error;
                if (!_downAnnounced)
                {
                    _downAnnounced = true;
                    Raise(EventSeverity.Warning, "service.down", $"Service '{_rule.Name}' is stopped.");
                }
            }
            return status;
        }

        // Seeing the service in any non-stopped state re-arms the stopped warning.
        _downAnnounced = false;

        if (state != ServiceControllerStatus.Running)
        {
            // Paused counts as healthy and gets no stuck detection.
            if (state == ServiceControllerStatus.Paused)
            {
                ResetPending();
                status.RuleState = RuleState.Ok;
                return status;
            }
            EvaluatePending(status); // start/stop/continue/pause pending — watch for a wedged transition
            return status;
        }

        // The breaker is checked after sampling, so the CPU baseline stays current even while
        // tripped, and before limits, so a tripped breaker blocks limit-driven restarts.
        ResetPending();
        SampleProcess(status);

        if (IsTripped(status))
            return status;

        EvaluateLimits(status);
        return status;
    }

    private void SampleProcess(ServiceStatus status)
    {
        try
        {
            // The pid is resolved again when it is unknown or its process has exited; clearing the
            // baseline means the first sample of a new process yields memory but no CPU percent.
            if (_pid == 0 || !ProcessAlive(_pid))
            {
                _pid = ResolvePid();
                _prevCpuSampleUtc = default;
            }
            if (_pid == 0)
                return;

            using var process = Process.GetProcessById(_pid);
            status.Pid = _pid;
            // Working set bytes to MB, for example 524,288,000 / 1,048,576 = 500.0.
            status.MemoryMb = Math.Round(process.WorkingSet64 / 1048576.0, 1);

            var now = DateTime.UtcNow;
            var cpuTime = process.TotalProcessorTime;
            if (_prevCpuSampleUtc != default)
            {
                var wallSeconds = (now - _prevCpuSampleUtc).TotalSeconds;
                if (wallSeconds > 0)
                {
                    var cpuDelta = (cpuTime - _prevCpuTime).TotalSeconds;
                    // CPU seconds per wall second, spread over all logical processors. For
                    // example, 2 s of CPU over 5 s on 4 processors gives 2 / 5 / 4 × 100 = 10%.
                    var percent = cpuDelta / wallSeconds / Environment.ProcessorCount * 100.0;
                    status.CpuPercent = Math.Round(Math.Clamp(percent, 0, 100), 1);
                }
            }
            _prevCpuTime = cpuTime;
            _prevCpuSampleUtc = now;
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not sample process for service {Service}", _rule.Name);
            // Any sampling failure drops the pid, so the next poll resolves it again and resets
            // the CPU baseline.
            _pid = 0;
        }
    }

    private void EvaluateLimits(ServiceStatus status)
    {
        var now = DateTime.UtcNow;

        var cpuBreach = _rule.CpuLimitPercent is { } cpuLimit && _prevCpuSampleUtc != default && status.CpuPercent > cpuLimit;
        var memBreach = _rule.MemoryLimitMb is { } memLimit && status.MemoryMb > memLimit;

        // The first breach time is kept while the breach continues and is cleared by any
        // evaluation without a breach. With BreachSeconds 30, a breach first seen at t triggers a
        // restart at the first poll where 30 s have passed.
        _cpuBreachStartUtc = cpuBreach ? _cpuBreachStartUtc ?? now : null;
        _memBreachStartUtc = memBreach ? _memBreachStartUtc ?? now : null;

        string? reason = null;
        // CPU is checked first, so its reason wins when both limits have been breached long
        // enough.
        if (_cpuBreachStartUtc is { } cpuSince && (now - cpuSince).TotalSeconds >= _rule.BreachSeconds)
            reason = $"CPU {status.CpuPercent}% above limit {_rule.CpuLimitPercent}% for {_rule.BreachSeconds}s";
        else if (_memBreachStartUtc is { } memSince && (now - memSince).TotalSeconds >= _rule.BreachSeconds)
            reason = $"memory {status.MemoryMb} MB above limit {_rule.MemoryLimitMb} MB for {_rule.BreachSeconds}s";

        if (reason is null)
        {
            // Breached means over a limit but still inside the grace period.
            status.RuleState = cpuBreach || memBreach ? RuleState.Breached : RuleState.Ok;
            return;
        }

        if (!CooldownElapsed() || _remediationPaused())
        {
            status.RuleState = RuleState.Breached; // breach persists, but the cooldown/maintenance gate holds the restart
            return;
        }

        status.RuleState = RuleState.Restarting;
        // Breach clocks are cleared so the restarted process is judged from scratch.
        ResetBreaches();
        BeginRestart($"Restarting '{_rule.Name}': {reason}.");
    }

    private void EvaluatePending(ServiceStatus status)
    {
        var now = DateTime.UtcNow;
        var (checkpoint, waitHintMs) = ReadPendingProgress();

        // The first pending poll starts both clocks; after that, only a change in the checkpoint
        // counts as progress.
        if (_pendingSince is null)
        {
            _pendingSince = now;
            _lastCheckpoint = checkpoint;
            _lastProgressUtc = now;
        }
        else if (_lastCheckpoint != checkpoint)
        {
            _lastCheckpoint = checkpoint;
            _lastProgressUtc = now;
        }

        // StuckSeconds of 0 or less turns off stuck detection, though progress is still tracked.
        if (_rule.StuckSeconds <= 0)
        {
            status.RuleState = RuleState.Ok;
            return;
        }

        // The service's own wait hint can extend the allowance beyond the configured one.
        var stuckAfter = TimeSpan.FromSeconds(_rule.StuckSeconds);
        var waitHint = TimeSpan.FromMilliseconds(waitHintMs);
        // The larger allowance wins. For example, StuckSeconds 60 with a WaitHint of 120,000 ms
        // gives a 120 s threshold.
        var threshold = waitHint > stuckAfter ? waitHint : stuckAfter;
        var silent = now - (_lastProgressUtc ?? now);
        if (silent < threshold)
        {
            status.RuleState = RuleState.Ok;
            return;
        }

        status.RuleState = RuleState.Stuck;
        // Raised once per pending episode; ResetPending re-arms it.
        if (!_stuckAnnounced)
        {
            _stuckAnnounced = true;
            var pendingFor = (int)(now - _pendingSince.Value).TotalSeconds;
            Raise(EventSeverity.Critical, "service.stuck",
                $"Service '{_rule.Name}' has been {status.State} for {pendingFor}s and has reported no " +
                $"progress to the service control manager for {(int)silent.TotalSeconds}s.");
        }

        // When tripped, the state becomes Tripped; during cooldown or pause it stays Stuck with no
        // restart.
        if (IsTripped(status))
            return;

        if (CooldownElapsed() && !_remediationPaused())
        {
            status.RuleState = RuleState.Restarting;
            ResetPending();
            BeginRestart($"Restarting '{_rule.Name}': wedged in {status.State} with no progress for {(int)silent.TotalSeconds}s.");
        }
    }

    private (uint CheckPoint, uint WaitHint) ReadPendingProgress()
    {
        try
        {
            // Backslashes and single quotes are escaped so the name fits inside the WQL string
            // literal.
            var safe = _rule.Name.Replace("\\", "\\\\").Replace("'", "\\'");
            using var searcher = new ManagementObjectSearcher(
                $"SELECT CheckPoint, WaitHint FROM Win32_Service WHERE Name = '{safe}'");
            // Only the first matching row is read. With no row or on failure, (0, 0) is returned:
            // the checkpoint looks unchanged and the configured threshold applies.
            foreach (ManagementObject service in searcher.Get())
            {
                using (service)
                    return (Convert.ToUInt32(service["CheckPoint"] ?? 0u), Convert.ToUInt32(service["WaitHint"] ?? 0u));
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not read SCM progress for service {Service}", _rule.Name);
        }
        return (0u, 0u);
    }

    private void ResetPending()
    {
        _pendingSince = null;
        _lastProgressUtc = null;
        _lastCheckpoint = null;
        _stuckAnnounced = false;
    }

    private bool IsTripped(ServiceStatus status)
    {
        PruneRestarts();
        // For example, with MaxRestartsPerHour 3, three restarts under an hour old trip the
        // breaker. It resets on its own once the oldest ages out, which also re-arms the
        // announcement.
        if (_restartTimes.Count < _rule.MaxRestartsPerHour)
        {
            _trippedAnnounced = false;
            return false;
        }

        status.RuleState = RuleState.Tripped;
        if (!_trippedAnnounced)
        {
            _trippedAnnounced = true;
            Raise(EventSeverity.Critical, "service.tripped",
                $"Circuit breaker tripped for '{_rule.Name}': {_rule.MaxRestartsPerHour} restarts within an hour. " +
                "Automatic restarts suspended until the window clears. Investigate the service.");
        }
        return true;
    }

    private void BeginRestart(string reason)
    {
        // Single-flight: at most one restart per service at a time.
        if (Interlocked.CompareExchange(ref _restarting, 1, 0) != 0)
            return;

        // The restart is recorded before it runs, so a failed attempt still counts toward the
        // breaker and the cooldown.
        _restartTimes.Add(DateTime.UtcNow);
        _lastRestartUtc = DateTime.UtcNow;
        Raise(EventSeverity.Warning, "service.restarting", reason);

        // Fire-and-forget: Poll returns at once, and the success or failure events are raised from
        // a thread-pool thread through the same callback.
        _ = Task.Run(() =>
        {
            try
            {
                DoRestart();
                Raise(EventSeverity.Info, "service.restarted", $"Service '{_rule.Name}' restarted successfully.");
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Restart of {Service} failed", _rule.Name);
                var hint = ex is InvalidOperationException or System.ComponentModel.Win32Exception
                    ? " (is the agent running with permission to control services?)"
                    : "";
                Raise(EventSeverity.Critical, "service.restart_failed", $"Failed to restart '{_rule.Name}': {ex.Message}{hint}");
            }
            finally
            {
                // Cleared whatever the outcome, so the next poll resumes normal evaluation.
                Volatile.Write(ref _restarting, 0);
            }
        });
    }

    private void DoRestart()
    {
        var timeout = TimeSpan.FromSeconds(_rule.RestartTimeoutSeconds);
        using var controller = new ServiceController(_rule.Name);

        if (controller.Status != ServiceControllerStatus.Stopped)
        {
            try
            {
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            // A stop refused while the service is wedged in a pending state is handled the same way.
            catch (Exception ex) when (ex is System.ServiceProcess.TimeoutException
                || (ex is InvalidOperationException && controller.Status != ServiceControllerStatus.Running))
            {
                // A kill needs a known live pid. The pid may be 0 if the process was never
                // sampled, for example when wedged in a pending state, and then the kill is
                // skipped.
                if (_pid != 0 && ProcessAlive(_pid))
                {
                    Raise(EventSeverity.Warning, "service.killed",
                        $"Service '{_rule.Name}' did not stop within {timeout.TotalSeconds}s. killing PID {_pid}.");
                    using var process = Process.GetProcessById(_pid);
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(10_000);
                }
                // Refresh discards the cached status. If the service is still not stopped after 10
                // s, WaitForStatus throws and the failure surfaces in BeginRestart's catch.
                controller.Refresh();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
            }
        }

        // The old pid is dropped so the next sample looks up the new process.
        _pid = 0;
        controller.Start();
        controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
    }

    private int ResolvePid()
    {
        // ServiceController doesn't expose the PID; WMI does.
        var safe = _rule.Name.Replace("\\", "\\\\").Replace("'", "\\'");
        using var searcher = new ManagementObjectSearcher(
            $"SELECT ProcessId FROM Win32_Service WHERE Name = '{safe}'");
        using var results = searcher.Get();
        foreach (ManagementObject service in results)
        {
            using (service)
                return Convert.ToInt32(service["ProcessId"]);
        }
        // 0 is returned when WMI has no row for the name.
        return 0;
    }

    private static bool ProcessAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch
        {
            // Any failure, such as no process with that id, counts as not alive.
            return false;
        }
    }

    /// <summary>
    /// For example, with CooldownSeconds 300, the next restart is allowed 300 s after the previous
    /// one began.
    /// </summary>
    private bool CooldownElapsed() =>
        _lastRestartUtc is null || (DateTime.UtcNow - _lastRestartUtc.Value).TotalSeconds >= _rule.CooldownSeconds;

    private int PruneRestarts()
    {
        _restartTimes.RemoveAll(t => (DateTime.UtcNow - t).TotalHours >= 1);
        return _restartTimes.Count;
    }

    private void ResetBreaches()
    {
        _cpuBreachStartUtc = null;
        _memBreachStartUtc = null;
    }

    private void Raise(EventSeverity sev, string type, string message)
    {
        // Critical maps to Error, Warning to Warning, and everything else to Information. The
        // event carries the rule name as its subject.
        _log.Log(sev is EventSeverity.Critical ? LogLevel.Error
               : sev is EventSeverity.Warning ? LogLevel.Warning : LogLevel.Information, "{Message}", message);
        _raise(new AgentEvent { TimestampUtc = DateTime.UtcNow, Severity = sev, Type = type, Message = message, Subject = _rule.Name });
    }
}
