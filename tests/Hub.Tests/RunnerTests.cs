using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;

namespace Stoker.Hub.Tests;

public class RunnerTests
{
    /// <summary>
    /// Matches on both source and type. Sources are prefixed "agent:" or "check:" as used below.
    /// </summary>
    static async Task<bool> HasEvent(HttpClient c, string source, string type) =>
        (await c.Json("/api/events")).GetProperty("events").EnumerateArray()
            .Any(e => e.GetProperty("source").GetString() == source && e.GetProperty("type").GetString() == type);

    static async Task<JsonElement[]> Checks(HttpClient c) =>
        (await c.Json("/api/overview")).GetProperty("checks").EnumerateArray().ToArray();

    // A client with a key of its own: a key binds to the first agent that uses it.
    static async Task<HttpClient> Agent(TestHub hub, HttpClient admin)
    {
        var c = hub.Client();
        c.DefaultRequestHeaders.Add("X-Api-Key", await hub.NewApiKey(admin));
        return c;
    }

    /// <summary>
    /// The hostname is always the agent id. Calling with no services sends an empty list.
    /// </summary>
    static Task<HttpResponseMessage> Report(HttpClient agent, string id, params (string name, string state)[] services) =>
        agent.PostAsJsonAsync("/api/ingest", new { agentId = id, hostname = id, services = services.Select(s => new { s.name, s.state }) });

    [Fact]
    public async Task Checks_are_managed_and_go_down_and_up()
    {
        using var hub = new TestHub();
        var admin = await hub.Admin();
        using var server = new LocalHttp { Reply = "hello stoker" };
        var url = server.Url;

        // An ftp URL is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/checks", new { name = "x", url = "ftp://x/" })).StatusCode);
        var added = await (await admin.PostAsJsonAsync("/api/checks", new { name = "web", url })).Content.ReadFromJsonAsync<JsonElement>();
        var id = added.GetProperty("id").GetInt64();
        await H.Until(async () => (await Checks(admin)).Any(c => c.GetProperty("name").GetString() == "web" && c.GetProperty("up").GetBoolean() && c.GetProperty("statusCode").GetInt32() == 200));
        (await admin.PostAsJsonAsync("/api/checks", new { id, name = "site", url })).EnsureSuccessStatusCode();
        Assert.Equal("site", (await admin.Json("/api/checks"))[0].GetProperty("name").GetString());
        // A rename reuses the same POST with the id. The overview must end with only the new name,
        // not both.
        await H.Until(async () => (await Checks(admin)).Select(c => c.GetProperty("name").GetString()).SequenceEqual(new[] { "site" }));
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/checks/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/checks/{id}")).StatusCode);
        await H.Until(async () => (await Checks(admin)).Length == 0);

        // 1 s interval, down only after two misses of the keyword in a row
        hub.Service<SettingsService>().UpsertCheck(new StoredCheck { Name = "kw", Url = url, IntervalSeconds = 1, Keyword = "stoker", FailureThreshold = 2 });
        await H.Until(async () => (await Checks(admin)).Any(c => c.GetProperty("up").GetBoolean()));
        server.Reply = "maintenance page";
        JsonElement state = default;
        // The first miss sets an error while up stays true. The captured state lets the next
        // assert read that same snapshot.
        await H.Until(async () => (state = (await Checks(admin)).Single()).GetProperty("error").ValueKind == JsonValueKind.String);
        Assert.True(state.GetProperty("up").GetBoolean()); // one miss is not down yet
        await H.Until(() => HasEvent(admin, "check:kw", "check.down"));
        state = (await Checks(admin)).Single();
        Assert.False(state.GetProperty("up").GetBoolean());
        Assert.Contains("stoker", state.GetProperty("error").GetString());
        server.Reply = "stoker is back";
        await H.Until(() => HasEvent(admin, "check:kw", "check.recovered"));
        Assert.True((await Checks(admin)).Single().GetProperty("up").GetBoolean());
    }

    [Fact]
    public async Task Silent_agent_goes_offline_and_back()
    {
        using var hub = new TestHub(b => b.UseSetting("Hub:AgentOfflineAfterSeconds", "2"));
        var admin = await hub.Admin();
        var agent = await Agent(hub, admin);
        (await Report(agent, "a1")).EnsureSuccessStatusCode();
        await H.Until(() => HasEvent(admin, "agent:a1", "agent.offline"), 10);
        Assert.False((await admin.Json("/api/overview")).GetProperty("agents")[0].GetProperty("online").GetBoolean());
        (await Report(agent, "a1")).EnsureSuccessStatusCode();
        // This is checked without waiting, so the online event must exist by the time ingest
        // returns.
        Assert.True(await HasEvent(admin, "agent:a1", "agent.online"));
    }

    [Fact]
    public async Task Maintenance_runs_are_claimed_and_closed_with_outcomes()
    {
        using var hub = new TestHub(b => b.UseSetting("Hub:AgentOfflineAfterSeconds", "2"));
        var admin = await hub.Admin();
        var (ok, down) = (await Agent(hub, admin), await Agent(hub, admin));
        await Report(ok, "ok", ("Spooler", "Running"), ("Noise", "Running"));
        await Report(down, "down", ("Spooler", "Running"));
        await Report(await Agent(hub, admin), "gone", ("Spooler", "Running"));
        hub.Service<MaintenanceService>().Create(new MaintenanceWindow
        {
            Name = "patch", ScopeKind = "fleet", StartSpec = Db.Iso(DateTime.UtcNow.AddSeconds(-52)), DurationMinutes = 1,
            VerifyReturn = true, GraceMinutes = 0, IgnoreServices = "noise, other",
        });
        JsonElement[] runs = [];
        await H.Until(async () =>
        {
            // "ok" and "down" keep reporting, with services stopped once the runs are claimed;
            // "gone" falls silent
            var stop = runs.Length == 3 ? "Stopped" : "Running";
            await Report(ok, "ok", ("Spooler", "Running"), ("Noise", stop));
            await Report(down, "down", ("Spooler", stop));
            runs = (await admin.Json("/api/maintenance/runs")).GetProperty("runs").EnumerateArray().ToArray();
            return runs.Length == 3 && runs.All(r => r.GetProperty("closedUtc").ValueKind == JsonValueKind.String);
        });
        JsonElement Run(string a) => runs.Single(r => r.GetProperty("agentId").GetString() == a);
        Assert.Equal("ok", Run("ok").GetProperty("outcome").GetString());
        Assert.Equal("services_down", Run("down").GetProperty("outcome").GetString());
        Assert.Contains("Spooler", Run("down").GetProperty("detail").GetString());
        // "gone" reported once and then stayed silent past the 2 s offline limit, so its run
        // closes as offline with the time it dropped.
        Assert.Equal("offline", Run("gone").GetProperty("outcome").GetString());
        Assert.Equal(JsonValueKind.String, Run("gone").GetProperty("offlineFromUtc").ValueKind);
        Assert.True(await HasEvent(admin, "agent:ok", "maintenance.verified"));
        Assert.True(await HasEvent(admin, "agent:down", "maintenance.failed"));
    }

    [Fact]
    public async Task A_window_ended_early_has_its_run_verified_at_the_new_end()
    {
        using var hub = new TestHub();
        var admin = await hub.Admin();
        var agent = await Agent(hub, admin);
        await Report(agent, "a1", ("Spooler", "Running"));
        hub.Service<MaintenanceService>().Create(new MaintenanceWindow
        {
            Name = "long", ScopeKind = "agent", ScopeValue = "a1", StartSpec = Db.Iso(DateTime.UtcNow), DurationMinutes = 60,
            VerifyReturn = true, GraceMinutes = 0,
        });
        await H.Until(async () => (await admin.Json("/api/maintenance/runs")).GetProperty("runs").GetArrayLength() == 1);
        (await admin.DeleteAsync("/api/agents/a1/pause")).EnsureSuccessStatusCode();
        JsonElement run = default;
        await H.Until(async () => (run = (await admin.Json("/api/maintenance/runs")).GetProperty("runs")[0]).GetProperty("closedUtc").ValueKind == JsonValueKind.String);
        Assert.Equal("ok", run.GetProperty("outcome").GetString());
        // endsUtc is moved to the early end, not left at start plus 60 minutes.
        Assert.True(run.GetProperty("endsUtc").GetDateTime() <= DateTime.UtcNow);
    }
}
