using System.Collections.Concurrent;
using System.ServiceProcess;
using Microsoft.Extensions.Logging.Abstractions;
using Stoker.Agent;
using Stoker.Shared;

namespace Agent.Tests;

// Stand-in services (stubs/ServiceController.cs): each is a command run as a real process.
public class ServiceWatcherTests : IDisposable
{
    private static readonly string[] Names = ["svc-a", "svc-b", "svc-mem", "svc-hang"];

    /// <summary>
    /// The table is written beside the test assembly, which is where StubServices looks when
    /// STOKER_STUB_SERVICES is unset; it rereads the file whenever the file changes.
    /// </summary>
    static ServiceWatcherTests() => File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "stub-services.json"), """
        [{ "name": "svc-a", "command": "sleep 60" }, { "name": "svc-b", "command": "sleep 60" },
         { "name": "svc-mem", "command": "perl -e '$x = \"x\" x 100000000; sleep 60'" },
         { "name": "svc-hang", "command": "sleep 60", "hangsOnStop": true }]
        """);

    private readonly ConcurrentQueue<AgentEvent> _events = new();

    /// <summary>
    /// Watcher events go straight into _events. When a paused function is given, it is passed
    /// through as the watcher's pause check.
    /// </summary>
    private ServiceWatcher Watch(ServiceRule rule, Func<bool>? paused = null) =>
        new(rule, NullLogger.Instance, _events.Enqueue, paused);

    private string[] Types() => _events.Select(e => e.Type).ToArray();

    /// <summary>
    /// A new controller is created on each call because the stub keeps Status until Refresh, so a
    /// reused one could report a stale state.
    /// </summary>
    private static ServiceControllerStatus Status(string name) => new ServiceController(name).Status;

    private static void Until(Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        foreach (var name in Names)
            if (Status(name) == ServiceControllerStatus.Running)
                new ServiceController(name).Stop();
    }

    [Fact]
    public void Stopped_service_is_restarted_until_the_breaker_trips()
    {
        var watcher = Watch(new ServiceRule { Name = "svc-a", CooldownSeconds = 0, MaxRestartsPerHour = 1 });
        // CooldownSeconds 0 allows an immediate restart, and MaxRestartsPerHour 1 allows only one.
        // The second stop below must therefore trip the breaker and leave the service stopped.
        Assert.Equal(RuleState.Restarting, watcher.Poll().RuleState);
        // Poll returns Restarting at once and the restart finishes later, so the test waits for
        // service.restarted before checking the event order.
        Until(() => Types().Contains("service.restarted"));
        Assert.Equal(["service.restarting", "service.restarted"], Types());
        Assert.Equal(ServiceControllerStatus.Running, Status("svc-a"));

        new ServiceController("svc-a").Stop();
        Until(() => Status("svc-a") == ServiceControllerStatus.Stopped);
        Assert.Equal(RuleState.Tripped, watcher.Poll().RuleState);
        Assert.Equal("service.tripped", Types().Last());
        Assert.Equal(ServiceControllerStatus.Stopped, Status("svc-a"));
    }

    [Fact]
    public void Down_notfound_and_paused_remediation()
    {
        var status = Watch(new ServiceRule { Name = "svc-b", RestartIfStopped = false }).Poll();
        // With RestartIfStopped off, a stopped service is only an Error with a single service.down
        // event.
        Assert.Equal((RuleState.Error, "Stopped", "service.down"), (status.RuleState, status.State, Types().Single()));

        status = Watch(new ServiceRule { Name = "no-such-svc" }).Poll();
        Assert.Equal(("NotFound", "service.notfound"), (status.State, Types().Last()));

        _events.Clear();
        var paused = true;
        var watcher = Watch(new ServiceRule { Name = "svc-b" }, () => paused);
        // While paused, the watcher records service.maintenance and service.down without
        // restarting. Once the check returns false, the next poll restarts the service.
        Assert.Equal(RuleState.Error, watcher.Poll().RuleState);
        Assert.Equal(["service.maintenance", "service.down"], Types());
        paused = false;
        Assert.Equal(RuleState.Restarting, watcher.Poll().RuleState);
        Until(() => Types().Contains("service.restarted"));
    }

    [Fact]
    public void Process_over_memory_limit_is_restarted()
    {
        new ServiceController("svc-mem").Start();
        // A 1 s breach window over a 50 MB limit lets the large perl process be restarted well
        // within Until's timeout, and the restart message must mention memory.
        var watcher = Watch(new ServiceRule { Name = "svc-mem", MemoryLimitMb = 50, BreachSeconds = 1 });
        var first = watcher.Poll().Pid;
        Assert.NotNull(first);
        Until(() => watcher.Poll().RuleState == RuleState.Restarting);
        Assert.Contains("memory", _events.Single(e => e.Type == "service.restarting").Message);
        Until(() => Types().Contains("service.restarted"));
        // A different PID shows that a new process replaced the old one.
        Until(() => watcher.Poll().Pid is { } pid && pid != first);
    }

    [Fact]
    public void Service_wedged_in_stop_pending_is_killed_and_started_again()
    {
        new ServiceController("svc-hang").Start();
        var watcher = Watch(new ServiceRule { Name = "svc-hang", StuckSeconds = 1, RestartTimeoutSeconds = 5 });
        var first = watcher.Poll().Pid;
        Assert.NotNull(first);
        new ServiceController("svc-hang").Stop();
        // svc-hang has hangsOnStop set, so Stop leaves it StopPending with its process still
        // alive.
        Assert.Equal(ServiceControllerStatus.StopPending, Status("svc-hang"));

        Until(() => watcher.Poll().RuleState == RuleState.Restarting);
        Until(() => Types().Any(t => t is "service.restarted" or "service.restart_failed"));
        // With StuckSeconds 1, the wedged service is reported stuck, then killed and started
        // again, in exactly this event order.
        Assert.Equal(["service.stuck", "service.restarting", "service.killed", "service.restarted"], Types());
        Until(() => watcher.Poll().Pid is { } pid && pid != first);
    }
}
