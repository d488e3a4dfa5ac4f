/*
 * Runs the built hub as a separate dotnet process to test its command-line modes: --configure
 * writing appsettings.json and --reset-admin-password clearing accounts. Proc starts a process
 * with optional environment variables and a temp working directory and gathers its stdout and
 * stderr into one log. A TestHub started over the resulting config or database shows the effect.
 * Proc is also used by the end-to-end test to run the agent.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stoker.Hub.Tests;

public class CliTests
{
    [Fact]
    public async Task Configure_writes_appsettings_from_the_template_and_a_rerun_keeps_earlier_values()
    {
        // A temp folder holds the config and data so the runs do not touch the build output.
        var dir = Directory.CreateTempSubdirectory("stoker-cfg-").FullName;
        try
        {
            var config = Path.Combine(dir, "appsettings.json");
            var data = Path.Combine(dir, "data");
            Assert.Equal(0, Proc.Hub(null, "--configure", "--config", config, "--port", "6123", "--data-dir", data,
                "--offline-after", "120", "--metric-retention", "48", "--reverse-proxy", "--known-proxies", "10.0.0.1, 10.0.0.2").Exit);
            var j = JsonNode.Parse(File.ReadAllText(config))!;
            // The port becomes an HTTP Urls entry on all interfaces.
            Assert.Equal("http://*:6123", (string?)j["Urls"]);
            Assert.Equal("Warning", (string?)j["Logging"]!["LogLevel"]!["Microsoft.AspNetCore"]); // from the template
            // The database is stoker.db inside the data directory, and that directory is created.
            Assert.Equal(Path.Combine(data, "stoker.db"), (string?)j["Database"]!["Path"]);
            Assert.True(Directory.Exists(data));
            var hub = j["Hub"]!;
            Assert.Equal(120, (int)hub["AgentOfflineAfterSeconds"]!);
            Assert.Equal(48, (int)hub["MetricRetentionHours"]!);
            Assert.True((bool)hub["ReverseProxy"]!["Enabled"]!);
            // The comma-separated proxy list is split and trimmed into a JSON array.
            Assert.Equal("[\"10.0.0.1\",\"10.0.0.2\"]", hub["ReverseProxy"]!["KnownProxies"]!.ToJsonString());

            // HTTPS keeps the port in use; nothing else given, nothing else changes
            Assert.Equal(0, Proc.Hub(null, "--configure", "--config", config, "--cert-subject", "hub.example", "--offline-after", "x").Exit);
            // The second run passed "--offline-after x"; the non-numeric value is ignored, and 120
            // remains.
            j = JsonNode.Parse(File.ReadAllText(config))!;
            // An HTTPS endpoint replaces Urls, so Urls is removed.
            Assert.Null(j["Urls"]);
            var https = j["Kestrel"]!["Endpoints"]!["Https"]!;
            Assert.Equal("https://*:6123", (string?)https["Url"]);
            Assert.Equal("hub.example", (string?)https["Certificate"]!["Subject"]);
            Assert.Equal(120, (int)j["Hub"]!["AgentOfflineAfterSeconds"]!);
            Assert.Equal(Path.Combine(data, "stoker.db"), (string?)j["Database"]!["Path"]);
            Assert.Equal(2, j["Hub"]!["ReverseProxy"]!["KnownProxies"]!.AsArray().Count);

            // a --data-dir relative to the working directory (the temp folder) is written in full,
            // so the hub started from another working directory finds its database
            var relative = Path.GetRelativePath(Path.GetTempPath(), Path.Combine(dir, "relative"));
            Assert.Equal(0, Proc.Hub(null, "--configure", "--config", config, "--data-dir", relative).Exit);
            // A hub started over the stored path opens a new database there and asks for setup.
            using var started = new TestHub((string)JsonNode.Parse(File.ReadAllText(config))!["Database"]!["Path"]!);
            Assert.True((await started.Client().Json("/api/auth/status")).GetProperty("needsSetup").GetBoolean());
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Reset_admin_password_clears_the_accounts_so_setup_runs_again()
    {
        using var before = new TestHub();
        await before.Admin();
        Assert.False((await before.Client().Json("/api/auth/status")).GetProperty("needsSetup").GetBoolean());

        // Database__Path overrides Database:Path through the environment, so the reset runs
        // against this test's database.
        var run = Proc.Hub(new() { ["Database__Path"] = before.DbPath }, "--reset-admin-password");
        // The process output is the failure message if the exit code is not 0.
        Assert.True(run.Exit == 0, run.Output);
        Assert.Contains("All accounts cleared", run.Output);

        // the hub started again over the same file
        using var after = new TestHub(before.DbPath);
        // With all accounts cleared, setup is required again.
        Assert.True((await after.Client().Json("/api/auth/status")).GetProperty("needsSetup").GetBoolean());
    }
}

/// <summary>The built hub (the copy beside the test assembly) or agent, run as a process.</summary>
internal sealed class Proc : IDisposable
{
    /// <summary>
    /// The hub DLL is looked up in the test assembly's own folder.
    /// </summary>
    public static string HubDll => Path.Combine(AppContext.BaseDirectory, "Stoker.Hub.dll");
    readonly Process _p;
    readonly StringBuilder _log = new();

    /// <summary>
    /// Runs "dotnet &lt;dll&gt; args" with the temp folder as working directory; stdout and stderr
    /// are redirected into one log.
    /// </summary>
    public Proc(string dll, Dictionary<string, string>? env, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetTempPath() };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? new()) psi.Environment[k] = v;
        _p = new Process { StartInfo = psi };
        // The output events come in on other threads, so appends to the log take the lock.
        _p.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _p.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _p.Start();
        _p.BeginOutputReadLine();
        _p.BeginErrorReadLine();
    }

    /// <summary>
    /// Takes the lock so a read does not clash with an append.
    /// </summary>
    public string Output { get { lock (_log) return _log.ToString(); } }

    public static (int Exit, string Output) Hub(Dictionary<string, string>? env, params string[] args) => Run(HubDll, env, args);

    public static (int Exit, string Output) Run(string dll, Dictionary<string, string>? env, params string[] args)
    {
        using var p = new Proc(dll, env, args);
        // Fails the test if the process runs longer than 60 seconds.
        Assert.True(p._p.WaitForExit(60_000), "the hub did not exit");
        // The call without a timeout also waits for the redirected output to be read to its end,
        // so Output is complete.
        p._p.WaitForExit();
        return (p._p.ExitCode, p.Output);
    }

    public void Dispose()
    {
        // Kills the whole process tree; errors, such as a process that has already exited, are
        // ignored.
        try { _p.Kill(entireProcessTree: true); _p.WaitForExit(10_000); } catch { }
        _p.Dispose();
    }
}
