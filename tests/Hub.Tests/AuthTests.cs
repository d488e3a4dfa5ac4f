/*
 * Covers sign-in and access control over the API: first-run setup, logout, changing one's own
 * password, login lockout, user roles with the read-only gate, the legacy single admin password
 * and the Origin check on writes. Each test starts its own TestHub, and most state the hub expects
 * from earlier steps, such as a session cookie on the same client or a failure count on the same
 * user. Later assertions depend on those steps running first.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Stoker.Hub.Tests;

public class AuthTests
{
    [Fact]
    public async Task Setup_gate_and_logout()
    {
        using var hub = new TestHub();
        var c = hub.Client();
        // A fresh hub with no account asks for setup.
        Assert.True((await c.Json("/api/auth/status")).GetProperty("needsSetup").GetBoolean());
        // the gate: API calls get 401 (the redirect of pages is in PageTests)
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/events")).StatusCode);

        // A blank password is refused even for the first account.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/auth/setup", new { username = "root", password = " " })).StatusCode);
        (await c.PostAsJsonAsync("/api/auth/setup", new { username = "root", password = "pw1" })).EnsureSuccessStatusCode();
        var status = await c.Json("/api/auth/status");
        Assert.False(status.GetProperty("needsSetup").GetBoolean());
        // The account created by setup is an admin and is signed in at once.
        Assert.Equal("admin", status.GetProperty("role").GetString());
        Assert.Equal(HttpStatusCode.OK, (await c.GetAsync("/api/events")).StatusCode);
        // a second setup is refused
        Assert.Equal(HttpStatusCode.BadRequest, (await hub.Client().PostAsJsonAsync("/api/auth/setup", new { username = "x", password = "y" })).StatusCode);

        (await c.PostAsync("/api/auth/logout", null)).EnsureSuccessStatusCode();
        // Logout ends the session, so the same client is back behind the gate.
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/events")).StatusCode);
    }

    [Fact]
    public async Task Own_password_and_lockout()
    {
        using var hub = new TestHub();
        var c = await hub.Admin();
        // A wrong current password is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/auth/password", new { current = "wrong", @new = "pw2" })).StatusCode);
        // An empty new password is refused.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/auth/password", new { current = TestHub.AdminPassword, @new = "" })).StatusCode);
        (await c.PostAsJsonAsync("/api/auth/password", new { current = TestHub.AdminPassword, @new = "pw2" })).EnsureSuccessStatusCode();

        var other = hub.Client();
        Task<HttpResponseMessage> Login(string pw) => other.PostAsJsonAsync("/api/auth/login", new { username = TestHub.AdminName, password = pw });
        // The old password stops working once it has been changed.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(TestHub.AdminPassword)).StatusCode);
        (await Login("pw2")).EnsureSuccessStatusCode(); // a success resets the count
        // Five failures in a row, counted from the successful login above.
        for (int i = 0; i < 5; i++) Assert.Equal(HttpStatusCode.Unauthorized, (await Login("bad")).StatusCode);
        var locked = await Login("pw2");
        // After those five failures even the correct password gets 429.
        Assert.Equal((HttpStatusCode)429, locked.StatusCode);
        Assert.Contains("Try again in", await locked.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Users_roles_and_readonly_gate()
    {
        using var hub = new TestHub();
        var admin = await hub.Admin();
        // bob is a second account with the readonly role.
        var bob = await hub.User("bob", "bob-pw", "readonly");
        // Refused in turn: a name that differs from bob's only by case, a blank name, an empty
        // password and an unknown role.
        foreach (var bad in new object[] {
            new { username = "BOB", password = "x", role = "readonly" }, new { username = " ", password = "x", role = "admin" },
            new { username = "eve", password = "", role = "admin" }, new { username = "eve", password = "x", role = "root" } })
            Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/users", bad)).StatusCode);

        var users = (await admin.Json("/api/users")).EnumerateArray().ToList();
        // Only admin and bob exist, so none of the refused requests created an account.
        Assert.Equal(2, users.Count);
        // "self" marks the caller's own account, which gives the admin's id.
        long adminId = users.Single(u => u.GetProperty("self").GetBoolean()).GetProperty("id").GetInt64();
        long bobId = users.Single(u => u.GetProperty("username").GetString() == "bob").GetProperty("id").GetInt64();

        // read-only: reads pass, writes and admin reads are refused, own password and logout allowed
        Assert.Equal(HttpStatusCode.OK, (await bob.GetAsync("/api/events")).StatusCode);
        var post = await bob.PostAsJsonAsync("/api/keys", new { name = "k" });
        // A write from a read-only user is refused with a message naming the cause.
        Assert.Equal(HttpStatusCode.Forbidden, post.StatusCode);
        Assert.Contains("Read-only access", await post.Content.ReadAsStringAsync());
        // Admin-only reads are refused too, not just writes.
        Assert.Equal(HttpStatusCode.Forbidden, (await bob.GetAsync("/api/settings")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await bob.GetAsync("/api/keys/")).StatusCode);
        (await bob.PostAsJsonAsync("/api/auth/password", new { current = "bob-pw", @new = "bob-pw2" })).EnsureSuccessStatusCode();
        (await bob.PostAsync("/api/auth/logout", null)).EnsureSuccessStatusCode();
        (await bob.PostAsJsonAsync("/api/auth/login", new { username = "bob", password = "bob-pw2" })).EnsureSuccessStatusCode();

        // the last admin can be neither deleted nor demoted; an unknown id is refused
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync($"/api/users/{adminId}")).StatusCode);
        // Demoting the last admin is refused just as deleting it is.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync($"/api/users/{adminId}/role", new { role = "readonly" })).StatusCode);
        // An unknown id is a bad request, not a 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync("/api/users/999")).StatusCode);

        // a role change, and a deletion, take effect on the open session
        (await admin.PutAsJsonAsync($"/api/users/{bobId}/role", new { role = "admin" })).EnsureSuccessStatusCode();
        // bob's open session gains admin access without signing in again.
        Assert.Equal(HttpStatusCode.OK, (await bob.GetAsync("/api/settings")).StatusCode);
        (await admin.DeleteAsync($"/api/users/{bobId}")).EnsureSuccessStatusCode();
        // Deleting bob ends his open session.
        Assert.Equal(HttpStatusCode.Unauthorized, (await bob.GetAsync("/api/events")).StatusCode);
    }

    [Fact]
    public async Task Legacy_admin_password_until_first_account()
    {
        using var hub = new TestHub();
        var salt = new byte[16];
        // Builds a legacy hash in the form "iterations.base64 salt.base64 hash" with
        // PBKDF2-SHA256.
        var hash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2("old-pw", salt, 1000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        hub.Service<SettingsService>().SetPasswordHash($"1000.{Convert.ToBase64String(salt)}.{Convert.ToBase64String(hash)}");
        var c = hub.Client();
        // A stored legacy hash counts as configured, so setup is not offered.
        Assert.False((await c.Json("/api/auth/status")).GetProperty("needsSetup").GetBoolean());
        // Setup is refused while the legacy password is in force.
        Assert.Equal(HttpStatusCode.BadRequest, (await c.PostAsJsonAsync("/api/auth/setup", new { username = "x", password = "y" })).StatusCode);
        (await c.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "old-pw" })).EnsureSuccessStatusCode();
        (await c.PostAsJsonAsync("/api/users", new { username = "root", password = "pw", role = "admin" })).EnsureSuccessStatusCode();
        // once an account exists the old password and its session are done
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.GetAsync("/api/events")).StatusCode);
        // The legacy login is refused once an account exists.
        Assert.Equal(HttpStatusCode.Unauthorized, (await c.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "old-pw" })).StatusCode);
    }

    [Fact]
    public async Task Csrf_origin_check()
    {
        using var hub = new TestHub();
        var admin = await hub.Admin();
        async Task<HttpStatusCode> Post(string? origin)
        {
            // Each call posts to the same write endpoint, so only the Origin header differs.
            var req = new HttpRequestMessage(HttpMethod.Post, "/api/keys") { Content = JsonContent.Create(new { name = "k" }) };
            if (origin is not null) req.Headers.Add("Origin", origin);
            return (await admin.SendAsync(req)).StatusCode;
        }
        // A foreign Origin is refused.
        Assert.Equal(HttpStatusCode.Forbidden, await Post("http://evil.example"));
        // A localhost Origin is accepted.
        Assert.Equal(HttpStatusCode.OK, await Post("http://localhost"));
        // A request with no Origin header is accepted.
        Assert.Equal(HttpStatusCode.OK, await Post(null));
    }
}
