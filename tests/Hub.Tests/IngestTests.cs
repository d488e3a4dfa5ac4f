using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Stoker.Shared;

namespace Stoker.Hub.Tests;

public class IngestTests
{
    [Fact]
    public async Task Keys_bind_to_their_first_agent_and_a_revoked_key_is_refused()
    {
        using var hub = new TestHub();
        var admin = await hub.Admin();
        var key = await hub.NewApiKey(admin, "k1");
        var c = hub.Client();
        Assert.Equal(HttpStatusCode.Unauthorized, (await H.Ingest(c, null, H.Snap("a1"))).StatusCode);

        var ack = await (await H.Ingest(c, key, H.Snap("a1"))).Json();
        Assert.Equal(JsonValueKind.Null, ack.GetProperty("ruleVersion").ValueKind);
        Assert.Equal(JsonValueKind.Null, ack.GetProperty("remediationPausedUntilUtc").ValueKind);
        Assert.Equal(HttpStatusCode.Forbidden, (await H.Ingest(c, key, H.Snap("a2"))).StatusCode);
        Assert.Single(await H.Events(admin, "agent.key_mismatch"));

        // the agent's config poll: no hub rules yet, and the key stays the agent's own
        var cfg = await (await H.Send(c, HttpMethod.Get, "/api/agent-config?agentId=a1", key)).Json();
        Assert.Equal(JsonValueKind.Null, cfg.GetProperty("version").ValueKind);
        Assert.Equal(JsonValueKind.Null, cfg.GetProperty("rules").ValueKind);
        Assert.Equal(HttpStatusCode.Forbidden, (await H.Send(c, HttpMethod.Get, "/api/agent-config?agentId=a2", key)).StatusCode);

        var k = (await admin.Json("/api/keys")).EnumerateArray().Single();
        Assert.Equal("k1", k.GetProperty("name").GetString());
        Assert.Equal("a1", k.GetProperty("bound").GetString());
        long id = k.GetProperty("id").GetInt64();
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/keys/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/keys/{id}")).StatusCode);
        Assert.True((await admin.Json("/api/keys"))[0].GetProperty("revoked").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, (await H.Ingest(c, key, H.Snap("a1"))).StatusCode);
        Assert.Single(await H.Events(admin, "agent.unauthorized"));
        // the machine is marked, and rules it can no longer fetch are refused
        Assert.True((await admin.Json("/api/agents"))[0].GetProperty("unauthorized").GetBoolean());
        Assert.Equal(HttpStatusCode.Conflict, (await admin.PutAsJsonAsync("/api/agents/a1/rules", new[] { new { name = "svc" } })).StatusCode);
    }

    [Fact]
    public async Task A_report_registers_the_agent_and_stores_its_metrics_tags_events_and_disk_state()
    {
        using var hub = new TestHub();
        var admin = await hub.Admin();
        var key = await hub.NewApiKey(admin);
        var c = hub.Client();
        var s = H.Snap("a1");
        s.Tags = ["Prod Web", "db"];
        s.Events =
        [
            new() { Type = "service.down", Severity = EventSeverity.Warning, Message = "Service 'Spooler' is stopped.", TimestampUtc = DateTime.UtcNow.AddMinutes(-1) },
            new() { Type = "custom.note", Message = "hello", Subject = "Own" },
        ];
        s.System.Disks =
        [
            new() { Name = "C:", TotalGb = 500, UsedGb = 490 },  // 98% used, 10 GB free
            new() { Name = "D:", TotalGb = 1000, UsedGb = 920 }, // 92% used, 80 GB free
            new() { Name = "E:", TotalGb = 4, UsedGb = 4 },      // below IgnoreSmallerThanGb
        ];
        (await H.Ingest(c, key, s)).EnsureSuccessStatusCode();

        Assert.Single(await H.Events(admin, "agent.registered"));
        Assert.Equal("Spooler", (await H.Events(admin, "service.down")).Single().GetProperty("subject").GetString());
        Assert.Equal("Own", (await H.Events(admin, "custom.note")).Single().GetProperty("subject").GetString());
        Assert.Equal("C:", (await H.Events(admin, "disk.critical")).Single().GetProperty("subject").GetString());
        Assert.Equal("D:", (await H.Events(admin, "disk.low")).Single().GetProperty("subject").GetString());
        var point = (await admin.Json("/api/agents/a1/history")).EnumerateArray().Single();
        Assert.Equal(12, point.GetProperty("cpu").GetDouble());
        Assert.Equal(4000, point.GetProperty("memUsed").GetDouble());
        Assert.Equal("db:1,prod-web:1", await H.Catalog(admin));

        // a second report: self-declared tags count on registration only; an unchanged disk raises nothing new
        s.Tags = ["other"];
        s.Events = [];
        (await H.Ingest(c, key, s)).EnsureSuccessStatusCode();
        Assert.Equal("db:1,prod-web:1", await H.Catalog(admin));
        Assert.Single(await H.Events(admin, "agent.registered"));
        Assert.Single(await H.Events(admin, "disk.critical"));
        Assert.Single(await H.Events(admin, "disk.low"));
        Assert.Equal(2, (await admin.Json("/api/agents/a1/history")).GetArrayLength());
    }

    [Fact]
    public async Task Local_maintenance_opens_a_window_that_pauses_remediation_and_mutes_alerts()
    {
        using var web = new LocalHttp();
        using var hub = new TestHub();
        var admin = await hub.Admin();
        (await admin.PutAsJsonAsync("/api/settings/alerts", new { minSeverity = "Warning", repeatMinutes = 15, webhook = new { url = web.Url } })).EnsureSuccessStatusCode();
        string k1 = await hub.NewApiKey(admin), k2 = await hub.NewApiKey(admin);
        var c = hub.Client();
        var s = H.Snap("a1");
        s.LocalMaintenanceUntilUtc = DateTime.UtcNow.AddMinutes(10);
        var ack = await (await H.Ingest(c, k1, s)).Json();
        var paused = ack.GetProperty("remediationPausedUntilUtc").GetDateTime().ToUniversalTime();
        Assert.InRange(paused, DateTime.UtcNow.AddMinutes(9), DateTime.UtcNow.AddMinutes(11));
        (await H.Ingest(c, k1, s)).EnsureSuccessStatusCode(); // already covered: no second window
        Assert.Single(await H.Events(admin, "maintenance.start"));
        var m = await admin.Json("/api/maintenance");
        Assert.True(m.GetProperty("windowActive").GetBoolean());
        Assert.Equal("a1", m.GetProperty("agents").EnumerateArray().Single().GetProperty("id").GetString());

        // a warning from the covered machine stays quiet, the same from another one is sent
        s.Events = [new() { Type = "service.down", Severity = EventSeverity.Warning, Message = "Service 'A1svc' is stopped." }];
        (await H.Ingest(c, k1, s)).EnsureSuccessStatusCode();
        var o = H.Snap("a2");
        o.Events = [new() { Type = "service.down", Severity = EventSeverity.Warning, Message = "Service 'A2svc' is stopped." }];
        (await H.Ingest(c, k2, o)).EnsureSuccessStatusCode();
        await H.Until(() => Task.FromResult(web.Bodies.Any(b => b.Contains("A2svc"))));
        await H.Until(async () => (await H.Events(admin, "alert.webhook")).Count == 1);
        Assert.DoesNotContain(web.Bodies, b => b.Contains("A1svc"));

        // a report without local maintenance ends the agent's own window; a pause set on the hub stays
        (await admin.PostAsJsonAsync("/api/agents/a1/pause", new { minutes = 5 })).EnsureSuccessStatusCode();
        s.LocalMaintenanceUntilUtc = null;
        ack = await (await H.Ingest(c, k1, s)).Json();
        Assert.Single(await H.Events(admin, "maintenance.end"));
        paused = ack.GetProperty("remediationPausedUntilUtc").GetDateTime().ToUniversalTime();
        Assert.InRange(paused, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(6));
    }

    [Fact]
    public async Task A_trial_admits_every_agent_and_an_expired_trial_admits_one()
    {
        using (var fresh = new TestHub())
        {
            var admin = await fresh.Admin();
            var lic = await admin.Json("/api/license");
            Assert.Equal("Trial", lic.GetProperty("state").GetString());
            Assert.Equal(30, lic.GetProperty("trialDaysLeft").GetInt32());
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/license", new { key = "STOKER-AAAA.BBBB" })).StatusCode);
            Assert.Equal("Trial", (await (await admin.DeleteAsync("/api/license")).Json()).GetProperty("state").GetString());
            foreach (var id in new[] { "t1", "t2", "t3" })
                (await H.Ingest(fresh.Client(), await fresh.NewApiKey(admin), H.Snap(id))).EnsureSuccessStatusCode();
        }

        // the trial clock anchors to the oldest row, so a database with 40-day-old data is past it
        var path = Path.Combine(Path.GetTempPath(), "stoker-old-" + Guid.NewGuid().ToString("N") + ".db");
        var db = new Db(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Database:Path"] = path }).Build());
        EventService.Insert(db, "hub", EventSeverity.Info, "test.old", "old row", DateTime.UtcNow.AddDays(-40));
        // a1 and a2 were registered before the trial ran out; a2 has gone offline since
        using (var conn = db.Open())
            foreach (var (id, online) in new[] { ("a1", 1), ("a2", 0) })
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT INTO agents (id, hostname, last_seen, online, snapshot) VALUES ($id, $id, $seen, $online, $snap)";
                cmd.Parameters.AddWithValue("$id", id);
                cmd.Parameters.AddWithValue("$seen", Db.Iso(DateTime.UtcNow.AddHours(-1)));
                cmd.Parameters.AddWithValue("$online", online);
                cmd.Parameters.AddWithValue("$snap", "{}");
                cmd.ExecuteNonQuery();
            }
        using var hub = new TestHub(path);
        var a = await hub.Admin();
        var status = await a.Json("/api/license");
        Assert.Equal("Free", status.GetProperty("state").GetString());
        Assert.Equal(1, status.GetProperty("maxAgents").GetInt32());
        var c = hub.Client();
        string k1 = await hub.NewApiKey(a), k2 = await hub.NewApiKey(a), k3 = await hub.NewApiKey(a);
        (await H.Ingest(c, k1, H.Snap("a1"))).EnsureSuccessStatusCode();
        // the one registered later is declined, and its row stays as it was: offline
        for (int i = 0; i < 2; i++)
        {
            var r = await H.Ingest(c, k2, H.Snap("a2"));
            Assert.Equal(HttpStatusCode.Forbidden, r.StatusCode);
            Assert.Contains("agent limit reached", await r.Content.ReadAsStringAsync());
        }
        var a2 = (await a.Json("/api/overview")).GetProperty("agents").EnumerateArray().Single(x => x.GetProperty("id").GetString() == "a2");
        Assert.False(a2.GetProperty("online").GetBoolean());
        // a new one is not registered
        Assert.Equal(HttpStatusCode.Forbidden, (await H.Ingest(c, k3, H.Snap("a3"))).StatusCode);
        Assert.Equal(2, (await H.Events(a, "license.limit")).Count); // one event per refused agent
        Assert.Equal(HttpStatusCode.OK, (await H.Ingest(c, k1, H.Snap("a1"))).StatusCode); // the first keeps reporting
    }
}
