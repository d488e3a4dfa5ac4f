/*
 * Drives the hub's HTTP API as an admin and asserts its replies: settings masking and clamping,
 * the test alert, agent pause and removal, tag normalization, event search and CSV export, and the
 * update check. Each test starts its own TestHub, so no state is shared between tests. Within a
 * test, order matters: agents exist only after an ingest, and later assertions read state that
 * earlier calls left behind. Results are compared as joined strings, which checks several fields
 * and their order in one assertion.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Stoker.Shared;

namespace Stoker.Hub.Tests;

public class ApiTests
{
    [Fact]
    public async Task Settings_mask_the_smtp_password_and_clamp_or_refuse_bad_values()
    {
        using var hub = new TestHub();
        var admin = await hub.Admin();
        // Only the password differs between calls, so the two PUTs below show how that one field
        // is handled.
        object Alerts(string pw) => new { minSeverity = "Warning", repeatMinutes = 5, smtp = new { host = "127.0.0.1", from = "a@x", to = "b@x", username = "u", password = pw } };
        (await admin.PutAsJsonAsync("/api/settings/alerts", Alerts("s3cret"))).EnsureSuccessStatusCode();
        var shown = await admin.Json("/api/settings");
        // A GET returns the mask in place of the stored SMTP password.
        Assert.Equal(SettingsService.SecretMask, shown.GetProperty("alerts").GetProperty("smtp").GetProperty("password").GetString());
        (await admin.PutAsJsonAsync("/api/settings/alerts", Alerts(SettingsService.SecretMask))).EnsureSuccessStatusCode();
        // Sending the mask back is taken as "unchanged", so the stored password stays s3cret; this
        // is read from the service because the API never returns it.
        Assert.Equal("s3cret", hub.Service<SettingsService>().Alerts.Smtp!.Password);

        (await admin.PutAsJsonAsync("/api/settings/general", new { agentOfflineAfterSeconds = 10, metricRetentionHours = 5000, eventRetentionDays = 0, maintenanceHistoryDays = 1 })).EnsureSuccessStatusCode();
        var g = (await admin.Json("/api/settings")).GetProperty("general");
        // Each value is clamped: 10 rises to 30, 5000 falls to 720, 0 rises to 1 and 1 rises to 7;
        // string.Join over the JsonElements writes each number's raw text.
        Assert.Equal("30,720,1,7", string.Join(",", g.GetProperty("agentOfflineAfterSeconds"), g.GetProperty("metricRetentionHours"), g.GetProperty("eventRetentionDays"), g.GetProperty("maintenanceHistoryDays")));

        // warn 150 clamps to 100, above critical 90; a critical free-space guard above the warning one
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/settings/disk", new { warnPercent = 150, criticalPercent = 90 })).StatusCode);
        // Values that are each in range are still refused when the free-space guards are out of
        // order.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/settings/disk", new { warnPercent = 80, criticalPercent = 90, warnFreeBelowGb = 10, criticalFreeBelowGb = 20 })).StatusCode);
        (await admin.PutAsJsonAsync("/api/settings/disk", new { enabled = true, warnPercent = 0, criticalPercent = 400, warnFreeBelowGb = -5, criticalFreeBelowGb = 0, reminderHours = 0, excludeDrives = " D: " })).EnsureSuccessStatusCode();
        // The PUT above succeeds because the values are clamped before the order checks, leaving
        // warn 1 below critical 100 and neither free-space guard above the other.
        var d = (await admin.Json("/api/settings")).GetProperty("disk");
        // Clamping traced: warnPercent 0 becomes 1, criticalPercent 400 becomes 100,
        // warnFreeBelowGb -5 becomes 0, reminderHours 0 becomes 1, and " D: " is trimmed to "D:".
        Assert.Equal("1,100,0,1,D:", string.Join(",", d.GetProperty("warnPercent"), d.GetProperty("criticalPercent"), d.GetProperty("warnFreeBelowGb"), d.GetProperty("reminderHours"), d.GetProperty("excludeDrives").GetString()));
    }

    [Fact]
    public async Task The_test_alert_reaches_the_webhook()
    {
        using var web = new LocalHttp();
        using var hub = new TestHub();
        var admin = await hub.Admin();
        // With no channel set, the test endpoint still answers with a JSON result that says so.
        Assert.Equal("No alert channels are configured.", (await (await admin.PostAsync("/api/settings/alerts/test", null)).Json()).GetProperty("result").GetString());
        (await admin.PutAsJsonAsync("/api/settings/alerts", new { minSeverity = "Warning", webhook = new { url = web.Url } })).EnsureSuccessStatusCode();
        // The result lists each channel the test went to, here only the webhook.
        Assert.Equal("Test sent to: webhook.", (await (await admin.PostAsync("/api/settings/alerts/test", null)).Json()).GetProperty("result").GetString());
        await H.Until(() => Task.FromResult(!web.Bodies.IsEmpty));
        // Single() fails if the webhook got more than one body, so the test alert is delivered
        // once.
        var body = JsonDocument.Parse(web.Bodies.Single()).RootElement;
        Assert.Equal("test", body.GetProperty("type").GetString());
        // The test alert goes out at Info even though minSeverity is Warning.
        Assert.StartsWith("[Info] hub: Test alert", body.GetProperty("text").GetString());
        // One alert.webhook event is expected after the send.
        await H.Until(async () => (await H.Events(admin, "alert.webhook")).Count == 1);
    }

    [Fact]
    public async Task Agents_are_listed_paused_resumed_and_removed()
    {
        using var hub = new TestHub();
        var admin = await hub.Admin();
        // Each agent gets its own API key for its ingest.
        string k1 = await hub.NewApiKey(admin), k2 = await hub.NewApiKey(admin);
        var c = hub.Client();
        (await H.Ingest(c, k1, H.Snap("a1"))).EnsureSuccessStatusCode();
        (await H.Ingest(c, k2, H.Snap("a2"))).EnsureSuccessStatusCode();
        // The first ingest with a key is enough for the agent to be listed.
        Assert.Equal("a1,a2", await Ids(admin));

        (await admin.PostAsJsonAsync("/api/agents/a1/pause", new { minutes = 30 })).EnsureSuccessStatusCode();
        // The ingest reply tells the agent how long remediation is paused; the one-minute margins
        // either side of 30 allow for clock drift during the test.
        var until = (await (await H.Ingest(c, k1, H.Snap("a1"))).Json()).GetProperty("remediationPausedUntilUtc").GetDateTime().ToUniversalTime();
        Assert.InRange(until, DateTime.UtcNow.AddMinutes(29), DateTime.UtcNow.AddMinutes(31));
        Assert.Single(await H.Events(admin, "agent.paused"));

        // The overview combines agents, license and the current user in one reply.
        var o = await admin.Json("/api/overview");
        var rows = o.GetProperty("agents").EnumerateArray().ToDictionary(a => a.GetProperty("id").GetString()!);
        // Only the paused agent shows a maintenance deadline.
        Assert.NotEqual(JsonValueKind.Null, rows["a1"].GetProperty("maintenanceUntilUtc").ValueKind);
        Assert.Equal(JsonValueKind.Null, rows["a2"].GetProperty("maintenanceUntilUtc").ValueKind);
        Assert.Equal("a2-host", rows["a2"].GetProperty("snapshot").GetProperty("hostname").GetString());
        // The overview's snapshot leaves out inventory.
        Assert.False(rows["a2"].GetProperty("snapshot").TryGetProperty("inventory", out _));
        Assert.Equal("Trial", o.GetProperty("license").GetProperty("state").GetString());
        Assert.Equal("admin", o.GetProperty("user").GetProperty("username").GetString());

        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync("/api/agents/a1/pause")).StatusCode);
        // Once the pause is deleted, the next ingest reply carries a null pause time.
        Assert.Equal(JsonValueKind.Null, (await (await H.Ingest(c, k1, H.Snap("a1"))).Json()).GetProperty("remediationPausedUntilUtc").ValueKind);
        // A second resume finds no pause and returns 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync("/api/agents/a1/pause")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync("/api/agents/a2")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync("/api/agents/a2")).StatusCode);
        Assert.Equal("a1", await Ids(admin));
        // The history of a removed agent is an empty array, not a 404.
        Assert.Equal(0, (await admin.Json("/api/agents/a2/history")).GetArrayLength());
        Assert.Single(await H.Events(admin, "agent.removed"));
    }

    /// <summary>
    /// Sorted with Order so the result does not depend on the order the API lists agents in.
    /// </summary>
    static async Task<string> Ids(HttpClient admin) =>
        string.Join(",", (await admin.Json("/api/agents")).EnumerateArray().Select(a => a.GetProperty("id").GetString()).Order());

    [Fact]
    public async Task Tags_are_set_normalized_applied_in_bulk_and_counted()
    {
        using var hub = new TestHub();
        var admin = await hub.Admin();
        // The reply carries the tags as stored after normalization.
        var set = await (await admin.PutAsJsonAsync("/api/agents/a1/tags", new { tags = new[] { " Prod ", "prod", "Web Server", "a,b" } })).Json();
        // " Prod " and "prod" collapse into one "prod", the space in "Web Server" becomes a hyphen
        // and the comma in "a,b" is dropped, leaving "ab"; first-seen order is kept.
        Assert.Equal("prod,web-server,ab", string.Join(",", set.GetProperty("tags").EnumerateArray()));
        (await admin.PutAsJsonAsync("/api/agents/a2/tags", new { tags = new[] { "old" } })).EnsureSuccessStatusCode();
        (await admin.PostAsJsonAsync("/api/tags/apply", new { agentIds = new[] { "a1", "a2", " " }, tags = new[] { "EU" } })).EnsureSuccessStatusCode();
        // The catalog counts agents per tag in name order; the blank id in the apply above was
        // ignored, so eu counts 2.
        Assert.Equal("ab:1,eu:2,old:1,prod:1,web-server:1", await H.Catalog(admin));
        // Refused when no agent id is left after blanks are dropped.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/tags/apply", new { agentIds = new[] { " " }, tags = new[] { "x" } })).StatusCode);
        // Refused when no tag is left after blanks are dropped.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/tags/apply", new { agentIds = new[] { "a1" }, tags = new[] { " " } })).StatusCode);
        (await admin.PutAsJsonAsync("/api/agents/a2/tags", new { tags = Array.Empty<string>() })).EnsureSuccessStatusCode();
        // Clearing a2's tags drops "old" from the catalog and brings eu down to 1.
        Assert.Equal("ab:1,eu:1,prod:1,web-server:1", await H.Catalog(admin));
        Assert.Equal(4, (await H.Events(admin, "agent.tagged")).Count);
    }

    [Fact]
    public async Task Events_filter_page_and_export_as_safe_csv()
    {
        using var hub = new TestHub();
        var admin = await hub.Admin();
        var ev = hub.Service<EventService>();
        // The message begins with "=" and the subject contains a comma, so the CSV export must
        // both escape and quote them.
        ev.RecordSilently("hub", EventSeverity.Critical, "t.crit", "=HYPERLINK(\"x\") zq", "disk, C:");
        for (int i = 0; i < 3; i++) ev.RecordSilently("agent:a1", EventSeverity.Info, "t.info", "zq note " + i);

        // The severity filter matches regardless of case.
        var crit = (await admin.Json("/api/events?severity=critical")).GetProperty("events");
        Assert.Equal("t.crit", crit.EnumerateArray().Single().GetProperty("type").GetString());
        // q matches text in the message; only the three notes contain "note".
        Assert.Equal(3, (await admin.Json("/api/events?q=note")).GetProperty("events").GetArrayLength());

        var page = await admin.Json("/api/events?q=zq&limit=2");
        // Results are newest first, so the first page of two holds notes 2 and 1.
        Assert.Equal("zq note 2,zq note 1", string.Join(",", page.GetProperty("events").EnumerateArray().Select(e => e.GetProperty("message").GetString())));
        // nextBefore is the cursor for older events; the next page holds note 0 and the critical
        // event.
        var next = await admin.Json($"/api/events?q=zq&limit=2&before={page.GetProperty("nextBefore").GetInt64()}");
        Assert.Equal(2, next.GetProperty("events").GetArrayLength());
        // From that cursor only two events remain, so a limit of 3 leaves the page short and
        // nextBefore is null.
        Assert.Equal(JsonValueKind.Null, (await admin.Json($"/api/events?q=zq&limit=3&before={page.GetProperty("nextBefore").GetInt64()}")).GetProperty("nextBefore").ValueKind);

        var r = await admin.GetAsync("/api/events/export?severity=critical");
        Assert.Equal("text/csv", r.Content.Headers.ContentType!.MediaType);
        // Rows end in CRLF, and empty entries are dropped so a trailing line break adds no row.
        var lines = (await r.Content.ReadAsStringAsync()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("timestamp_utc,severity,source,subject,type,message", lines[0]);
        // The subject with a comma is quoted, and the message starting with "=" gets a leading
        // apostrophe so a spreadsheet does not read it as a formula, with its inner quotes
        // doubled.
        Assert.EndsWith(",Critical,hub,\"disk, C:\",t.crit,\"'=HYPERLINK(\"\"x\"\") zq\"", lines.Single(l => l.Contains("t.crit")));
        // The header plus one row shows the severity filter also applies to the export.
        Assert.Equal(2, lines.Length);
    }

    [Fact]
    public async Task The_update_check_reads_the_feed_and_keeps_the_last_release_on_failure()
    {
        // The local server answers the feed request with Reply, which the test changes between
        // checks.
        using var feed = new LocalHttp { Reply = """{"version":"99.0.0","url":"http://127.0.0.1/rel","notes":"big"}""" };
        using var hub = new TestHub();
        var admin = await hub.Admin();
        var s = await admin.Json("/api/updates");
        // The update check is off by default and points at the default feed.
        Assert.False(s.GetProperty("enabled").GetBoolean());
        Assert.Equal(UpdateService.DefaultFeedUrl, s.GetProperty("feedUrl").GetString());

        s = await (await admin.PutAsJsonAsync("/api/updates/settings", new { enabled = true, feedUrl = " " + feed.Url + "latest.json " })).Json();
        // The feed URL is trimmed before it is stored.
        Assert.Equal(feed.Url + "latest.json", s.GetProperty("feedUrl").GetString());
        // Enabling the check runs it at once: 99.0.0 is newer than the hub, so an update is
        // reported.
        Assert.True(s.GetProperty("updateAvailable").GetBoolean());
        Assert.Equal("99.0.0|http://127.0.0.1/rel|big", $"{s.GetProperty("latestVersion")}|{s.GetProperty("downloadUrl")}|{s.GetProperty("notes")}");

        feed.Reply = """{"notes":"no version"}""";
        s = await (await admin.PostAsync("/api/updates/check", null)).Json();
        // A feed reply without a version keeps the last known release and records the error.
        Assert.Equal("99.0.0", s.GetProperty("latestVersion").GetString());
        Assert.Equal("The update feed did not return a version.", s.GetProperty("lastError").GetString());

        feed.Reply = """{"version":"0.0.1"}""";
        s = await (await admin.PostAsync("/api/updates/check", null)).Json();
        // An older version clears both the update flag and the earlier error.
        Assert.False(s.GetProperty("updateAvailable").GetBoolean());
        Assert.Equal(JsonValueKind.Null, s.GetProperty("lastError").ValueKind);

        s = await (await admin.PutAsJsonAsync("/api/updates/settings", new { enabled = false, feedUrl = "" })).Json();
        Assert.False(s.GetProperty("enabled").GetBoolean());
        // An empty feedUrl leaves the stored URL as it was.
        Assert.Equal(feed.Url + "latest.json", s.GetProperty("feedUrl").GetString());
    }
}
