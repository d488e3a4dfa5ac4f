// Stand-in for System.ServiceProcess.ServiceController (Windows only) off Windows: a service is a
// command from the stub services table, started as a real process and stopped by killing it.
using System.Diagnostics;
using System.Text.Json;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1, StartPending = 2, StopPending = 3, Running = 4, ContinuePending = 5, PausePending = 6, Paused = 7
}

public class TimeoutException : SystemException
{
    public TimeoutException(string message) : base(message) { }
}

public class ServiceController : IDisposable
{
    private readonly string _name;
    private ServiceControllerStatus? _status;

    public ServiceController(string name) => _name = name;

    public string ServiceName => StubServices.Find(_name)?.Name ?? _name;
    public string DisplayName => Entry().DisplayName ?? Entry().Name;

    /// <summary>Read once and kept until Refresh, as the real controller does.</summary>
    public ServiceControllerStatus Status => _status ??= !StubServices.IsRunning(Entry().Name) ? ServiceControllerStatus.Stopped
        : StubServices.IsStopping(Entry().Name) ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Running;

    public void Start() => StubServices.Start(Entry());
    public void Stop() => StubServices.Stop(Entry());
    public void Refresh() => _status = null;

    public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        Refresh();
        while (Status != desiredStatus)
        {
            if (DateTime.UtcNow >= deadline)
                throw new TimeoutException("Time out has expired and the operation has not been completed.");
            Thread.Sleep(250);
            Refresh();
        }
    }

    public static ServiceController[] GetServices() =>
        StubServices.All().Select(s => new ServiceController(s.Name)).ToArray();

    public void Dispose() { }

    private StubServices.Entry Entry() => StubServices.Find(_name)
        ?? throw new InvalidOperationException($"Service {_name} was not found on computer '.'.");
}

/// <summary>
/// The stub services table (JSON array of {name, displayName, command, startMode, delayedAutoStart,
/// hangsOnStop} at $STOKER_STUB_SERVICES, else stub-services.json beside the agent) and the processes
/// started from it, shared by every controller and WMI query in the process. A service that hangs on
/// stop stays StopPending, refusing further stops, until its process ends.
/// </summary>
internal static class StubServices
{
    internal record Entry(string Name, string? DisplayName, string Command, string StartMode = "Manual", bool DelayedAutoStart = false, bool HangsOnStop = false);

    private static readonly object Lock = new();
    private static readonly Dictionary<string, Process> Running = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Stopping = new(StringComparer.OrdinalIgnoreCase);
    private static List<Entry> _table = [];
    private static (string, DateTime) _loaded;

    public static List<Entry> All()
    {
        var path = Environment.GetEnvironmentVariable("STOKER_STUB_SERVICES")
                   ?? Path.Combine(AppContext.BaseDirectory, "stub-services.json");
        lock (Lock)
        {
            // Re-read whenever the file (or the path) changes, so services can be defined at run time.
            var stamp = (path, File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue);
            if (stamp != _loaded)
            {
                _table = stamp.Item2 == DateTime.MinValue ? [] :
                    JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
                _loaded = stamp;
            }
            return _table;
        }
    }

    public static Entry? Find(string name) =>
        All().FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>PID of the service's live process, else 0.</summary>
    public static int Pid(string name)
    {
        lock (Lock)
            return Running.TryGetValue(name, out var p) && !p.HasExited ? p.Id : 0;
    }

    public static bool IsRunning(string name) => Pid(name) != 0;

    public static bool IsStopping(string name)
    {
        lock (Lock)
            return Stopping.Contains(name);
    }

    public static void Start(Entry service)
    {
        lock (Lock)
        {
            if (Pid(service.Name) != 0)
                throw new InvalidOperationException($"Cannot start service {service.Name}: an instance of the service is already running.");
            if (service.StartMode.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Cannot start service {service.Name}: the service is disabled.");
            var psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add($"exec {service.Command} </dev/null >/dev/null 2>&1");
            Running[service.Name] = Process.Start(psi)!;
            Stopping.Remove(service.Name);
        }
    }

    public static void Stop(Entry service)
    {
        lock (Lock)
        {
            if (!Running.TryGetValue(service.Name, out var p) || p.HasExited)
                throw new InvalidOperationException($"Cannot stop service {service.Name}: the service has not been started.");
            if (Stopping.Contains(service.Name))
                throw new InvalidOperationException($"Cannot stop service {service.Name}: the service cannot accept control messages at this time.");
            if (service.HangsOnStop)
                Stopping.Add(service.Name);
            else
                p.Kill(entireProcessTree: true);
        }
    }
}
