using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Stoker.Hub.Tests;

public class MaintenanceWindowTests
{
    static DateTime U(string s) => DateTime.Parse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal);

    static MaintenanceWindow W(string? rec, string start, int minutes, string tz = "UTC", int offset = 0) =>
        new() { Recurrence = rec, StartSpec = start, DurationMinutes = minutes, Timezone = tz, OffsetDays = offset };

    [Fact]
    public void A_one_shot_is_active_from_its_start_until_its_end_and_never_while_disabled()
    {
        var w = W(null, Db.Iso(U("2026-12-13T10:00:00Z")), 60);
        Assert.Equal((U("2026-12-13T10:00:00Z"), U("2026-12-13T11:00:00Z")), w.ActiveOccurrence(U("2026-12-13T10:30:00Z")));
        Assert.Null(w.ActiveOccurrence(U("2026-12-13T09:59:00Z")));
        Assert.Null(w.ActiveOccurrence(U("2026-12-13T11:00:00Z")));
        w.Enabled = false;
        Assert.Null(w.ActiveOccurrence(U("2026-12-13T10:30:00Z")));
    }

    [Fact]
    public void Daily_runs_past_local_midnight_and_follows_daylight_saving()
    {
        // 23:00 Berlin for 2 h: CET (UTC+1) on 28 March 2026, CEST (UTC+2) from the 29th.
        var w = W("daily", "23:00", 120, "Europe/Berlin");
        Assert.Equal(U("2026-03-28T22:00:00Z"), w.ActiveOccurrence(U("2026-03-28T23:30:00Z"))?.start);
        Assert.Equal(U("2026-03-29T21:00:00Z"), w.ActiveOccurrence(U("2026-03-29T21:30:00Z"))?.start);
        Assert.Null(w.ActiveOccurrence(U("2026-03-29T20:30:00Z")));
    }

    [Fact]
    public void Weekly_covers_only_the_listed_days()
    {
        var w = W("weekly:mon,thu", "02:00", 60);
        Assert.NotNull(w.ActiveOccurrence(U("2026-12-14T02:30:00Z"))); // Monday
        Assert.Null(w.ActiveOccurrence(U("2026-12-15T02:30:00Z")));    // Tuesday
        Assert.NotNull(w.ActiveOccurrence(U("2026-12-17T02:30:00Z"))); // Thursday
    }

    [Fact]
    public void Monthly_day_of_month_uses_the_last_day_of_shorter_months()
    {
        var w = W("monthly:15", "22:00", 180);
        Assert.Equal(U("2027-02-15T22:00:00Z"), w.ActiveOccurrence(U("2027-02-16T00:30:00Z"))?.start);
        Assert.Null(w.ActiveOccurrence(U("2027-02-14T22:30:00Z")));
        var last = W("monthly:31", "22:00", 60);
        Assert.NotNull(last.ActiveOccurrence(U("2027-02-28T22:30:00Z")));
        Assert.Null(last.ActiveOccurrence(U("2027-03-28T22:30:00Z")));
    }

    [Fact]
    public void Monthly_nth_weekday_plus_offset_is_the_saturday_after_the_second_tuesday()
    {
        // 2nd Tuesday of December 2026 is the 8th; +4 days is Saturday the 12th, 10:00 CET = 09:00Z.
        var w = W("monthly:2tue", "10:00", 240, "Europe/Berlin", offset: 4);
        Assert.Equal((U("2026-12-12T09:00:00Z"), U("2026-12-12T13:00:00Z")), w.ActiveOccurrence(U("2026-12-12T10:00:00Z")));
        Assert.Null(w.ActiveOccurrence(U("2026-12-08T10:00:00Z")));
        Assert.Null(w.ActiveOccurrence(U("2026-12-05T10:00:00Z")));
    }

    [Fact]
    public void Validate_refuses_what_cannot_be_scheduled()
    {
        Assert.Null(Schedule.Validate(W("monthly:2tue", "02:00", 60, "W. Europe Standard Time", 4)));
        Assert.Null(Schedule.Validate(W(null, Db.Iso(DateTime.UtcNow), 60)));
        var bad = new[]
        {
            new MaintenanceWindow { ScopeKind = "rack", StartSpec = "02:00", Recurrence = "daily", DurationMinutes = 60 },
            new MaintenanceWindow { ScopeKind = "agent", StartSpec = "02:00", Recurrence = "daily", DurationMinutes = 60 },
            new MaintenanceWindow { ScopeKind = "tag", ScopeValue = " ", StartSpec = "02:00", Recurrence = "daily", DurationMinutes = 60 },
            W("fortnightly", "02:00", 60), W("weekly:mon,xyz", "02:00", 60), W("weekly", "02:00", 60),
            W("monthly:32", "02:00", 60), W("monthly:6tue", "02:00", 60),
            W("daily", "25:00", 60), W("daily", "2026-12-13T02:00:00Z", 60), W(null, "02:00", 60),
            W("daily", "02:00", 60, "Mars/Olympus"), W("daily", "02:00", 0),
        };
        foreach (var w in bad) Assert.NotNull(Schedule.Validate(w));
    }

    static async Task<JsonElement> Windows(HttpClient c) =>
        (await c.GetFromJsonAsync<JsonElement>("/api/maintenance/windows")).GetProperty("windows");

    [Fact]
    public async Task Fleet_maintenance_turns_on_as_a_one_shot_and_off()
    {
        using var hub = new TestHub();
        var c = await hub.Admin();
        var on = await (await c.PutAsJsonAsync("/api/maintenance", new { minutes = 30, pauseRemediation = true }))
            .Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(on.GetProperty("windowActive").GetBoolean());
        Assert.True(on.GetProperty("anyPausingRemediation").GetBoolean());
        var w = (await Windows(c))[0];
        Assert.Equal("fleet", w.GetProperty("scopeKind").GetString());
        Assert.InRange(w.GetProperty("activeUntil").GetDateTime(), DateTime.UtcNow.AddMinutes(29), DateTime.UtcNow.AddMinutes(31));
        Assert.Equal(JsonValueKind.Null, w.GetProperty("nextEndsUtc").ValueKind);

        var off = await (await c.DeleteAsync("/api/maintenance")).Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(off.GetProperty("windowActive").GetBoolean());
    }

    [Fact]
    public async Task Windows_are_created_edited_enabled_extended_and_deleted()
    {
        using var hub = new TestHub();
        var c = await hub.Admin();
        var body = new Dictionary<string, object?>
        {
            ["name"] = "nightly", ["scopeKind"] = "tag", ["scopeValue"] = "db", ["recurrence"] = "daily",
            ["startSpec"] = DateTime.UtcNow.AddMinutes(-10).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), ["offsetDays"] = 0, ["timezone"] = "UTC",
            ["durationMinutes"] = 60, ["pauseRemediation"] = true, ["verifyReturn"] = false, ["muteDisk"] = true,
            ["graceMinutes"] = 5, ["ignoreServices"] = "spooler", ["enabled"] = true,
        };
        Assert.Equal(HttpStatusCode.BadRequest,
            (await c.PostAsJsonAsync("/api/maintenance/windows", new Dictionary<string, object?>(body) { ["recurrence"] = "hourly" })).StatusCode);
        var id = (await (await c.PostAsJsonAsync("/api/maintenance/windows", body)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetInt64();

        var w = (await Windows(c))[0];
        foreach (var (k, v) in body) Assert.Equal(JsonSerializer.SerializeToElement(v).ToString(), w.GetProperty(k).ToString());
        var until = w.GetProperty("activeUntil").GetDateTime();
        Assert.InRange(until, DateTime.UtcNow.AddMinutes(48), DateTime.UtcNow.AddMinutes(51));
        Assert.Equal(until.AddDays(1), w.GetProperty("nextEndsUtc").GetDateTime());
        Assert.Equal(until.AddDays(1).AddMinutes(-60), w.GetProperty("nextStartUtc").GetDateTime());

        body["durationMinutes"] = 90;
        (await c.PutAsJsonAsync($"/api/maintenance/windows/{id}", body)).EnsureSuccessStatusCode();
        (await c.PostAsJsonAsync($"/api/maintenance/windows/{id}/extend", new { minutes = 15 })).EnsureSuccessStatusCode();
        Assert.Equal(105, (await Windows(c))[0].GetProperty("durationMinutes").GetInt32());

        (await c.PostAsJsonAsync($"/api/maintenance/windows/{id}/enabled", new { enabled = false })).EnsureSuccessStatusCode();
        w = (await Windows(c))[0];
        Assert.Equal(JsonValueKind.Null, w.GetProperty("activeUntil").ValueKind);
        Assert.Equal(JsonValueKind.Null, w.GetProperty("nextEndsUtc").ValueKind);
        Assert.Equal(JsonValueKind.Null, w.GetProperty("nextStartUtc").ValueKind);

        Assert.Equal(HttpStatusCode.OK, (await c.DeleteAsync($"/api/maintenance/windows/{id}")).StatusCode);
        Assert.Equal(0, (await Windows(c)).GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, (await c.DeleteAsync($"/api/maintenance/windows/{id}")).StatusCode);
    }
}
