using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Stoker.Hub.Tests;

/// <summary>The real agent process reporting to the real hub process over a loopback socket.</summary>
public class EndToEndTests
{
    [Fact]
    public async Task The_agent_registers_reports_and_follows_hub_rules_and_pauses()
    {
        // the agent's build sits beside the hub's: 002_Agent/src/bin/<Configuration>/net10.0
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = testBin;
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "Stoker.slnx"))) root = root.Parent;
        Assert.NotNull(root);
        var agentDir = Path.Combine(root.FullName, "002_Agent", "src", "bin", testBin.Parent!.Name, testBin.Name);
        var agentDll = Path.Combine(agentDir, "Stoker.Agent.dll");
        Assert.True(File.Exists(agentDll), "Build the agent first: " + agentDll);
        var written = new[] { "maintenance.json", "hub-rules.json" }.Select(f => Path.Combine(agentDir, f)).ToArray();
        foreach (var f in written) File.Delete(f);

        var db = Path.Combine(Path.GetTempPath(), "stoker-e2e-" + Guid.NewGuid().ToString("N") + ".db");
        var url = $"http://127.0.0.1:{H.FreePort()}";
        var id = "e2e-" + Guid.NewGuid().ToString("N")[..8];
        Proc? hub = null, agent = null;
        string Logs() => "\nHUB:\n" + hub?.Output + "\nAGENT:\n" + agent?.Output;
        try
        {
            hub = new Proc(Proc.HubDll, new() { ["Database__Path"] = db }, "--urls", url);
            var web = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(url) };
            await H.Until(async () => { try { return (await web.GetAsync("/api/auth/status")).IsSuccessStatusCode; } catch (HttpRequestException) { return false; } }, 30, Logs);
            (await web.PostAsJsonAsync("/api/auth/setup", new { username = "admin", password = TestHub.AdminPassword })).EnsureSuccessStatusCode();
            var key = (await (await web.PostAsJsonAsync("/api/keys", new { name = "e2e" })).Json()).GetProperty("key").GetString()!;

            agent = new Proc(agentDll, new()
            {
                ["Agent__HubUrl"] = url, ["Agent__ApiKey"] = key, ["Agent__AgentId"] = id,
                ["Agent__SampleIntervalSeconds"] = "1", ["Agent__ReportIntervalSeconds"] = "1",
            });
            await H.Until(async () => (await web.Json("/api/agents")).EnumerateArray().Any(a => a.GetProperty("id").GetString() == id), 30, Logs);
            Assert.NotEqual(0, (await web.Json($"/api/agents/{id}/history")).GetArrayLength());

            // a rule set saved on the hub reaches the agent, which reports applying it
            var saved = await (await web.PutAsJsonAsync($"/api/agents/{id}/rules", new[] { new { name = "stoker-e2e-svc" } })).Json();
            Assert.Equal(1, saved.GetProperty("version").GetInt64());
            await H.Until(() => AgentSaid(web, id, "Applied hub-managed rules v1"), 30, Logs);

            // a pause on the hub holds the agent's auto-restart, mirrored into its maintenance file
            (await web.PostAsJsonAsync($"/api/agents/{id}/pause", new { minutes = 5 })).EnsureSuccessStatusCode();
            await H.Until(() => AgentSaid(web, id, "Auto-restart paused for 'stoker-e2e-svc'"), 30, Logs);
            var state = JsonDocument.Parse(File.ReadAllText(written[0])).RootElement;
            Assert.Equal("hub", state.GetProperty("source").GetString());
        }
        finally
        {
            agent?.Dispose();
            hub?.Dispose();
            foreach (var f in written.Concat([db, db + "-wal", db + "-shm"])) try { File.Delete(f); } catch { }
        }
    }

    static async Task<bool> AgentSaid(HttpClient web, string id, string text) =>
        (await web.Json("/api/events?q=" + Uri.EscapeDataString(text))).GetProperty("events").EnumerateArray()
            .Any(e => e.GetProperty("source").GetString() == "agent:" + id);
}
