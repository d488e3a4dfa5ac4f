/*
 * Starts the real hub and the real agent as processes, joined over a loopback port, and follows
 * one agent through registration, hub-managed rules, pauses from the hub and from the agent's own
 * maintenance command, and service restarts. The agent watches a stub service list from a temp
 * file holding one sleep command, so killing that PID stands in for a service crash. Each step is
 * checked through the hub's API, mostly by counting events the agent sent with given text. Steps
 * must run in this order, since counts such as "paused" rising to 2 depend on earlier steps. The
 * finally block disposes both processes and deletes the temp files and the files the agent writes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stoker.Hub.Tests;

/// <summary>The real agent process reporting to the real hub process over a loopback socket.</summary>
public class EndToEndTests
{
    [Fact]
    public async Task The_agent_registers_reports_follows_hub_rules_and_ends_pauses_from_either_side()
    {
        // the agent's build sits beside the hub's: Stoker/Agent/bin/<Configuration>/net10.0
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = testBin;
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "Stoker.slnx"))) root = root.Parent;
        Assert.NotNull(root);
        // testBin.Parent is the configuration folder and testBin the framework folder.
        var agentDir = Path.Combine(root.FullName, "Stoker", "Agent", "bin", testBin.Parent!.Name, testBin.Name);
        var agentDll = Path.Combine(agentDir, "Stoker.Agent.dll");
        Assert.True(File.Exists(agentDll), "Build the agent first: " + agentDll);
        // The agent writes these files beside its DLL; deleting them first keeps an earlier run
        // from leaking in.
        var written = new[] { "maintenance.json", "hub-rules.json" }.Select(f => Path.Combine(agentDir, f)).ToArray();
        foreach (var f in written) File.Delete(f);

        // Unique names for the service list and the database keep runs apart.
        var services = Path.Combine(Path.GetTempPath(), "stoker-e2e-services-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(services, """[{ "name": "stoker-e2e-svc", "command": "sleep 600" }]""");
        var db = Path.Combine(Path.GetTempPath(), "stoker-e2e-" + Guid.NewGuid().ToString("N") + ".db");
        var url = $"http://127.0.0.1:{H.FreePort()}";
        var id = "e2e-" + Guid.NewGuid().ToString("N")[..8];
        Proc? hub = null, agent = null;
        // Returns both process logs, passed in to be shown if a wait gives up.
        string Logs() => "\nHUB:\n" + hub?.Output + "\nAGENT:\n" + agent?.Output;
        try
        {
            hub = new Proc(Proc.HubDll, new() { ["Database__Path"] = db }, "--urls", url);
            // The cookie container keeps the session from setup for every later call.
            var web = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(url) };
            // An HttpRequestException while the hub is not yet listening counts as not ready.
            await H.Until(async () => { try { return (await web.GetAsync("/api/auth/status")).IsSuccessStatusCode; } catch (HttpRequestException) { return false; } }, 30, Logs);
            (await web.PostAsJsonAsync("/api/auth/setup", new { username = "admin", password = TestHub.AdminPassword })).EnsureSuccessStatusCode();
            // The key returned here lets the agent ingest.
            var key = (await (await web.PostAsJsonAsync("/api/keys", new { name = "e2e" })).Json()).GetProperty("key").GetString()!;

            agent = new Proc(agentDll, new()
            {
                ["Agent__HubUrl"] = url, ["Agent__ApiKey"] = key, ["Agent__AgentId"] = id,
                ["Agent__SampleIntervalSeconds"] = "1", ["Agent__ReportIntervalSeconds"] = "1",
                ["STOKER_STUB_SERVICES"] = services,
            });
            // Waits until the hub lists the agent by its generated id; one-second intervals keep
            // the wait short.
            await H.Until(async () => (await web.Json("/api/agents")).EnumerateArray().Any(a => a.GetProperty("id").GetString() == id), 30, Logs);
            Assert.NotEqual(0, (await web.Json($"/api/agents/{id}/history")).GetArrayLength());

            // a rule set saved on the hub reaches the agent, which applies it and starts the stopped service
            var saved = await (await web.PutAsJsonAsync($"/api/agents/{id}/rules", new[] { new { name = "stoker-e2e-svc", cooldownSeconds = 0, maxRestartsPerHour = 10 } })).Json();
            // The first rule set saved for an agent is version 1.
            Assert.Equal(1, saved.GetProperty("version").GetInt64());
            await H.Until(async () => await AgentSaid(web, id, "Applied hub-managed rules v1") > 0, 30, Logs);
            // 0 as the old PID accepts any running PID.
            var pid = await RunningPid(web, id, 0, Logs);

            // a pause on the hub holds the agent's auto-restart, mirrored into its maintenance file
            var windowId = (await (await web.PostAsJsonAsync($"/api/agents/{id}/pause", new { minutes = 5 })).Json()).GetProperty("windowId").GetInt64();
            await H.Until(async () => await AgentSaid(web, id, "Auto-restart paused for 'stoker-e2e-svc'") == 1, 30, Logs);
            // written[0] is maintenance.json, whose source shows the pause came from the hub.
            var state = JsonDocument.Parse(File.ReadAllText(written[0])).RootElement;
            Assert.Equal("hub", state.GetProperty("source").GetString());

            // the hub shortening its pause shortens the mirrored deadline too
            var window = JsonNode.Parse((await web.Json("/api/maintenance/windows")).GetProperty("windows").EnumerateArray()
                .Single(w => w.GetProperty("id").GetInt64() == windowId).GetRawText())!;
            window["durationMinutes"] = 2;
            (await web.PutAsJsonAsync($"/api/maintenance/windows/{windowId}", window)).EnsureSuccessStatusCode();
            // Cutting 5 minutes to 2 moves the deadline 3 minutes earlier, which clears the
            // 2-minute check below.
            var hubUntil = state.GetProperty("pausedUntilUtc").GetDateTime();
            // An empty read counts as not yet, so the wait goes on until the file has content.
            await H.Until(() => Task.FromResult(File.ReadAllText(written[0]) is var text && text.Length > 0
                && JsonDocument.Parse(text).RootElement.GetProperty("pausedUntilUtc").GetDateTime() < hubUntil.AddMinutes(-2)), 30, Logs);

            // a resume on the hub holds: no window reopened from the agent's report, and a killed service is restarted
            (await web.DeleteAsync($"/api/agents/{id}/pause")).EnsureSuccessStatusCode();
            // The agent reports the resume once.
            await H.Until(async () => await AgentSaid(web, id, "Auto-restart resumed for 'stoker-e2e-svc'") == 1, 30, Logs);
            Process.GetProcessById(pid).Kill();
            // A new PID shows the agent restarted the killed service once resumed.
            pid = await RunningPid(web, id, pid, Logs);
            Assert.DoesNotContain((await web.Json("/api/maintenance/windows")).GetProperty("windows").EnumerateArray(),
                w => w.GetProperty("createdBy").GetString() == "agent CLI");

            // `maintenance start` on the machine shows on the hub and holds restarts; the hub's echo leaves the file local
            Assert.Equal(0, Proc.Run(agentDll, null, "maintenance", "start", "--minutes", "30").Exit);
            await H.Until(async () => await AgentSaid(web, id, "declared a local maintenance window") == 1, 30, Logs);
            // The count of pause events reaches 2 because the hub's pause earlier logged the
            // first.
            await H.Until(async () => await AgentSaid(web, id, "Auto-restart paused for 'stoker-e2e-svc'") == 2, 30, Logs);
            Process.GetProcessById(pid).Kill();
            // While the local window is open, the killed service is reported stopped.
            await H.Until(async () => await AgentSaid(web, id, "'stoker-e2e-svc' is stopped") == 1, 30, Logs);
            state = JsonDocument.Parse(File.ReadAllText(written[0])).RootElement;
            // The file now names a local source.
            Assert.Equal("local", state.GetProperty("source").GetString());

            // `maintenance stop` ends the hub's window on the next report, and the service is restarted
            Assert.Equal(0, Proc.Run(agentDll, null, "maintenance", "stop").Exit);
            await RunningPid(web, id, pid, Logs);
            Assert.False((await web.Json("/api/maintenance")).GetProperty("windowActive").GetBoolean());
        }
        finally
        {
            agent?.Dispose();
            hub?.Dispose();
            // SQLite's -wal and -shm side files are deleted with the database; a failed delete is
            // ignored.
            foreach (var f in written.Concat([services, db, db + "-wal", db + "-shm"])) try { File.Delete(f); } catch { }
        }
    }

    /// <summary>
    /// Counts events from this agent whose text matches, which gives how many times the agent
    /// reported it.
    /// </summary>
    static async Task<int> AgentSaid(HttpClient web, string id, string text) =>
        (await web.Json("/api/events?q=" + Uri.EscapeDataString(text))).GetProperty("events").EnumerateArray()
            .Count(e => e.GetProperty("source").GetString() == "agent:" + id);

    /// <summary>Waits until the agent reports its service running under a PID other than the one given.</summary>
    static async Task<int> RunningPid(HttpClient web, string id, int old, Func<string> why)
    {
        // Set inside the condition, so it holds the PID from the check that passed.
        int pid = 0;
        await H.Until(async () =>
        {
            var svc = (await web.Json($"/api/agents/{id}/rules")).GetProperty("services");
            return svc.GetArrayLength() == 1 && svc[0].GetProperty("state").GetString() == "Running"
                && svc[0].GetProperty("pid").ValueKind == JsonValueKind.Number && (pid = svc[0].GetProperty("pid").GetInt32()) != old;
        }, 30, why);
        return pid;
    }
}
