using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Stoker.Hub.Tests;

public class RuleTests
{
    [Fact]
    public async Task Rules_save_apply_serve_and_delete()
    {
        using var hub = new TestHub();
        var admin = await hub.Admin();
        var agent = hub.Client();
        agent.DefaultRequestHeaders.Add("X-Api-Key", await hub.NewApiKey(admin));
        (await agent.PostAsJsonAsync("/api/ingest", new { agentId = "m1", hostname = "h1" })).EnsureSuccessStatusCode();
        async Task<JsonElement> Send(Task<HttpResponseMessage> t)
        {
            var r = await t;
            r.EnsureSuccessStatusCode();
            return await r.Content.ReadFromJsonAsync<JsonElement>();
        }
        string Names(JsonElement rules) => string.Join(",", rules.EnumerateArray().Select(x => x.GetProperty("name").GetString()));

        // names trimmed, blanks dropped, the last of a duplicate name wins
        var saved = await Send(admin.PutAsJsonAsync("/api/agents/m1/rules", new object[] {
            new { name = " svc " }, new { name = "" }, new { name = "SVC", cpuLimitPercent = 50 }, new { name = "b" } }));
        // The first save sets version 1. Each later change adds one, whether single or bulk, as
        // the merge (2) and replace (3) below show.
        Assert.Equal(1, saved.GetProperty("version").GetInt64());
        // Duplicate names match without regard to case. " svc " and "SVC" collapse into one rule
        // that carries the later name and limit.
        Assert.Equal("SVC,b", Names(saved.GetProperty("rules")));
        var one = await admin.Json("/api/agents/m1/rules");
        Assert.True(one.GetProperty("managed").GetBoolean());
        Assert.Equal("SVC,b", Names(one.GetProperty("rules")));
        var listed = (await admin.Json("/api/agents")).EnumerateArray().Single();
        Assert.True(listed.GetProperty("managed").GetBoolean());
        Assert.Equal(2, listed.GetProperty("ruleCount").GetInt32());

        // the agent's own view, as it reads it
        var cfg = await agent.Json("/api/agent-config?agentId=m1");
        Assert.Equal(1, cfg.GetProperty("version").GetInt64());
        Assert.Equal(50, cfg.GetProperty("rules")[0].GetProperty("cpuLimitPercent").GetDouble());

        // bulk: replace refuses an empty set; merge keeps other rules, the sent one wins; unknown skipped
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/rules/apply",
            new { rules = Array.Empty<object>(), agentIds = new[] { "m1" }, mode = "replace" })).StatusCode);
        var merged = await Send(admin.PostAsJsonAsync("/api/rules/apply",
            new { rules = new object[] { new { name = "b", memoryLimitMb = 100 }, new { name = "c" } }, agentIds = new[] { "m1", "ghost" }, mode = "merge" }));
        // Unknown agents such as "ghost" are listed under skipped, and the request still succeeds
        // for the others.
        Assert.Equal(2, merged.GetProperty("applied")[0].GetProperty("version").GetInt64());
        Assert.Equal("ghost", merged.GetProperty("skipped")[0].GetProperty("id").GetString());
        var rules = (await admin.Json("/api/agents/m1/rules")).GetProperty("rules");
        Assert.Equal("SVC,b,c", Names(rules));
        // The existing rule "b" keeps its place and takes the sent memory limit, while the new
        // name "c" is appended.
        Assert.Equal(100, rules[1].GetProperty("memoryLimitMb").GetDouble());
        // The event text carries the new version, the rule count after the merge, the user and the
        // mode.
        var ev = await admin.Json("/api/events?q=" + Uri.EscapeDataString("v2 (3 rule(s)) by admin by bulk apply (merged)"));
        Assert.Single(ev.GetProperty("events").EnumerateArray());

        var replaced = await Send(admin.PostAsJsonAsync("/api/rules/apply",
            new { rules = new object[] { new { name = "x" } }, agentIds = new[] { "m1" }, mode = "replace" }));
        Assert.Equal(3, replaced.GetProperty("applied")[0].GetProperty("version").GetInt64());
        Assert.Equal("x", Names((await agent.Json("/api/agent-config?agentId=m1")).GetProperty("rules")));

        (await admin.DeleteAsync("/api/agents/m1/rules")).EnsureSuccessStatusCode();
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync("/api/agents/m1/rules")).StatusCode);
        // Without rules, the agent's config returns a null version and the listing shows the agent
        // as unmanaged.
        Assert.Equal(JsonValueKind.Null, (await agent.Json("/api/agent-config?agentId=m1")).GetProperty("version").ValueKind);
        Assert.False((await admin.Json("/api/agents")).EnumerateArray().Single().GetProperty("managed").GetBoolean());
    }
}
