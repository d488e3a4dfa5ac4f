using System.Net;

namespace Stoker.Hub.Tests;

public class PageTests
{
    [Fact]
    public async Task Login_page_is_open_and_the_dashboard_needs_a_session()
    {
        using var hub = new TestHub();
        var anon = hub.Client();
        var login = await anon.GetAsync("/login.html");
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        Assert.Contains("id=\"login-form\"", await login.Content.ReadAsStringAsync());
        var root = await anon.GetAsync("/");
        // An anonymous request for the root gets a plain redirect. The Location is compared as
        // written, so an absolute URL would fail here.
        Assert.Equal(HttpStatusCode.Redirect, root.StatusCode);
        Assert.Equal("/login.html", root.Headers.Location?.OriginalString);

        var page = await (await hub.Admin()).GetStringAsync("/");
        foreach (var id in new[] { "fleet", "events-form", "checks-form", "keys-form", "users-form", "settings-general-form" })
            Assert.Contains($"id=\"{id}\"", page);
    }
}
