// Stand-in for System.Management (WMI, Windows only) off Windows: answers the agent's
// Win32_Service queries from the stub services table and its processes.
using System.Collections;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementObjectSearcher : IDisposable
{
    private static readonly Regex Wql = new(
        @"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+Win32_Service(?:\s+WHERE\s+Name\s*=\s*'(?<name>(?:[^'\\]|\\.)*)')?\s*$",
        RegexOptions.IgnoreCase);

    private readonly string _query;

    public ManagementObjectSearcher(string queryString) => _query = queryString;

    public ManagementObjectCollection Get()
    {
        var m = Wql.Match(_query);
        if (!m.Success)
            throw new NotSupportedException($"The stand-in answers only Win32_Service queries: {_query}");
        var props = m.Groups["props"].Value.Split(',', StringSplitOptions.TrimEntries);
        // WQL string escapes: \\ and \'.
        var name = m.Groups["name"].Success ? Regex.Replace(m.Groups["name"].Value, @"\\(.)", "$1") : null;

        // Rows carry only these six properties, with CheckPoint and WaitHint fixed at 0. Selecting
        // any other Win32_Service property, such as State, throws KeyNotFoundException in this
        // stub, whereas WMI returns the value.
        var rows = StubServices.All()
            .Where(s => name is null || string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
            .Select(s => new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                ["Name"] = s.Name,
                ["StartMode"] = s.StartMode,
                ["DelayedAutoStart"] = s.DelayedAutoStart,
                ["ProcessId"] = (uint)StubServices.Pid(s.Name),
                ["CheckPoint"] = 0u,
                ["WaitHint"] = 0u,
            })
            .Select(all => new ManagementObject(props is ["*"] ? all
                : props.ToDictionary(p => p, p => all[p], StringComparer.OrdinalIgnoreCase)))
            .ToList<ManagementBaseObject>();
        return new ManagementObjectCollection(rows);
    }

    public void Dispose() { }
}

public class ManagementObjectCollection : IEnumerable, IDisposable
{
    private readonly List<ManagementBaseObject> _items;
    internal ManagementObjectCollection(List<ManagementBaseObject> items) => _items = items;
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
    public void Dispose() { }
}

public class ManagementBaseObject : IDisposable
{
    private readonly Dictionary<string, object?> _properties;
    internal ManagementBaseObject(Dictionary<string, object?> properties) => _properties = properties;
    public object? this[string propertyName] => _properties[propertyName];
    public void Dispose() { }
}

public class ManagementObject : ManagementBaseObject
{
    internal ManagementObject(Dictionary<string, object?> properties) : base(properties) { }
}
