using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.AspNetCore.Http.Features;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Data.Sqlite;
using Stoker.Hub;
using Stoker.Hub.Controllers;
using Stoker.Shared;

// The same file runs as a console and as a Windows service.

public class Program
{
    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            // always the exe's own directory, never the caller's working directory
            ContentRootPath = AppContext.BaseDirectory
        });

        // This is handled before any service is registered, so configuration can be written
        // without opening the database or binding a port.
        if (args.Contains("--configure"))
        {
            // The exit code is set from ConfigWriter's result and the method returns without ever
            // building the web host.
            Environment.ExitCode = ConfigWriter.Run(args);
            return;
        }

        // recovery path for a forgotten admin password: must work without working auth, so it's
        // an argument, not a dashboard feature — clear the account(s) so setup runs again
        if (args.Contains("--reset-admin-password"))
        {
            // Db is constructed by hand here because DI has not been built yet. It reads the same
            // configuration the service would, so it clears the same database file.
            var resetDb = new Db(builder.Configuration);
            using (var conn = resetDb.Open())
            using (var cmd = conn.CreateCommand())
            {
                // Removing all users together with the legacy admin_password setting is what leads
                // NeedsSetup to report true, so the next dashboard visit shows the first-admin
                // form.
                cmd.CommandText = "DELETE FROM users; DELETE FROM settings WHERE key = 'admin_password';";
                cmd.ExecuteNonQuery();
            }
            Console.WriteLine("All accounts cleared. The next visit to the dashboard will ask you to create a new admin account.");
            return;
        }

        // pointless but harmless when run from a console
        builder.Services.AddWindowsService(options => options.ServiceName = "Stoker Hub");

        // The "Hub" section binds to HubOptions; the reverse-proxy settings under Hub:ReverseProxy
        // are read separately below, because they are needed before the app is built.
        builder.Services.Configure<HubOptions>(builder.Configuration.GetSection("Hub"));
        // enums travel as their names
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

        builder.Services.AddSingleton<Db>();
        builder.Services.AddSingleton<SettingsService>();
        builder.Services.AddSingleton<AuthService>();
        builder.Services.AddSingleton<LicenseService>();
        builder.Services.AddSingleton<TagService>();
        builder.Services.AddSingleton<MaintenanceService>();
        builder.Services.AddSingleton<AlertDispatcher>();
        builder.Services.AddSingleton<EventService>();
        builder.Services.AddSingleton<DiskWatcher>();
        builder.Services.AddSingleton<RuleService>();
        builder.Services.AddSingleton<CheckRunner>();
        // CheckRunner is registered once as a singleton and then handed to the host as that same
        // instance, so /api/overview reads the states of the runner that is actually executing the
        // checks, not of a second copy.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<CheckRunner>());
        builder.Services.AddHostedService<OfflineWatcher>();
        builder.Services.AddHostedService<MaintenanceRunner>();

        builder.Services.AddSingleton<UpdateService>();
        // Same pattern as CheckRunner: the endpoints and the background service must share one
        // UpdateService instance.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<UpdateService>());

        var proxy = builder.Configuration.GetSection("Hub:ReverseProxy").Get<ReverseProxyOptions>() ?? new ReverseProxyOptions();
        if (proxy.Enabled)
        {
            builder.Services.Configure<ForwardedHeadersOptions>(o =>
            {
                // only the configured proxies are trusted for the forwarded headers
                o.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedHost | ForwardedHeaders.XForwardedProto;
                // The default known-proxy lists are emptied so only the addresses in
                // Hub:ReverseProxy:KnownProxies are trusted. An entry that does not parse as an IP
                // address is skipped without any warning, so a hostname in that list has no
                // effect.
                o.KnownProxies.Clear();
                o.KnownIPNetworks.Clear();
                foreach (var proxyAddress in proxy.KnownProxies)
                {
                    if (System.Net.IPAddress.TryParse(proxyAddress, out var ip))
                        o.KnownProxies.Add(ip);
                }
            });
        }

        var app = builder.Build();
        // one serializer for all hand-built JSON responses: same camelCase policy, enum-to-name
        var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        // one-time migration of the old global fleet window
        app.Services.GetRequiredService<MaintenanceService>().MigrateLegacyFleetWindow(app.Services.GetRequiredService<SettingsService>());
        // Registered before the header, CSRF and auth middleware, so they all see the client
        // address, host and scheme with forwarded values already applied, including the HSTS
        // IsHttps check and the login lockout's RemoteIpAddress.
        if (proxy.Enabled)
            app.UseForwardedHeaders();

        // anti-framing/anti-sniffing headers; the CSP's style-src needs 'unsafe-inline' because the
        // dashboard sets inline style attributes.
        app.Use(async (ctx, next) =>
        {
            var h = ctx.Response.Headers;
            h["X-Robots-Tag"] = "noindex, nofollow";
            h["Content-Security-Policy"] =
                "default-src 'self'; " +
                "script-src 'self' 'unsafe-inline'; " +
                "style-src 'self' 'unsafe-inline'; " +
                "img-src 'self' data:; " +
                "connect-src 'self'; " +
                "form-action 'self'; " +
                "base-uri 'self'; object-src 'none'; frame-ancestors 'none'";
            h["X-Frame-Options"] = "DENY";
            h["X-Content-Type-Options"] = "nosniff";
            h["Referrer-Policy"] = "same-origin";
            if (ctx.Request.IsHttps)
                h["Strict-Transport-Security"] = "max-age=31536000";
            await next();
        });

        // CSRF defense: the session cookie is SameSite=Lax, which stops a form POST from a
        // cross-site page but still sends it on a top-level GET. Reject cross-origin state-
        // changing requests (a mismatching Origin) on every API POST/PUT/DELETE — the agent
        // ingest and the dashboard's same-origin calls send no cross-origin Origin, so both
        // still work.
        app.Use(async (ctx, next) =>
        {
            var method = ctx.Request.Method;
            // Only state-changing verbs are checked. GET and HEAD pass, which is why no endpoint
            // should change anything on a GET.
            if (method == "POST" || method == "PUT" || method == "DELETE" || method == "PATCH")
            {
                string path = ctx.Request.Path.Value ?? "/";
                // agent-authenticated ingest exempt; login and every other management POST are CSRF-checked
                bool agentIngest = path.Equals("/api/ingest", StringComparison.OrdinalIgnoreCase)
                    || path.Equals("/api/agent-config", StringComparison.OrdinalIgnoreCase);
                if (!agentIngest)
                {
                    string origin = ctx.Request.Headers.Origin.ToString();
                    // A request with no Origin header, or one that does not parse, is let through.
                    // This covers non-browser clients and same-origin requests from browsers that
                    // leave Origin out.
                    if (!string.IsNullOrEmpty(origin) && Uri.TryCreate(origin, UriKind.Absolute, out var originUri))
                    {
                        bool Matches(string? candidate)
                        {
                            if (string.IsNullOrWhiteSpace(candidate)) return false;
                            string candidateHost = candidate.Split(':')[0];
                            return candidate.Equals(originUri.Authority, StringComparison.OrdinalIgnoreCase)
                                || candidateHost.Equals(originUri.Host, StringComparison.OrdinalIgnoreCase);
                        }

                        // The browser's Origin is taken as-is (it includes any non-default port), so
                        // this has to be compared against an authority rather than a bare hostname —
                        // or a hub listening on a port would reject its own dashboard.
                        string? publicAuthority = proxy.PublicHost;
                        string? forwarded = ctx.Request.Headers["X-Forwarded-Host"].ToString();
                        // X-Forwarded-Host may hold a chain of hosts; only the first, the one
                        // nearest the client, is compared.
                        string? forwardedAuthority = string.IsNullOrEmpty(forwarded) ? null : forwarded.Split(',')[0].Trim();
                        string? bindingHost = ctx.Request.Host.Value;

                        var accepted = new List<string?> { publicAuthority, forwardedAuthority, bindingHost };
                        bool proxied = ctx.Request.Headers.ContainsKey("X-Original-Host");
                        // The check runs whenever the hub is not behind a configured proxy, or
                        // when there is some evidence of the public host. The one case where it is
                        // skipped is proxy mode with no PublicHost and no forwarded or
                        // X-Original-Host header, since the hub then has nothing reliable to
                        // compare against.
                        bool enforce = !string.IsNullOrWhiteSpace(proxy.PublicHost) || proxied || !string.IsNullOrEmpty(forwarded) || !proxy.Enabled;

                        if (enforce && !accepted.Any(Matches))
                        {
                            app.Logger.LogWarning(
                                "Rejected cross-origin {Method} {Path}: Origin '{Origin}' matched none of PublicHost '{PublicHost}', X-Forwarded-Host '{Forwarded}', Host '{Host}'.",
                                ctx.Request.Method, path, origin, publicAuthority, forwarded, ctx.Request.Host.Value);
                            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                            // The reply names the setting to change, because a proxy
                            // misconfiguration otherwise looks like a broken dashboard.
                            await ctx.Response.WriteAsJsonAsync(new
                            {
                                error = "Cross-origin request rejected.",
                                detail = "Origin '" + origin + "' does not match this hub's hostname. If the hub is behind a reverse proxy, set Hub:ReverseProxy:PublicHost in appsettings.json to the public hostname browsers use."
                            });
                            return;
                        }
                    }
                }
            }
            await next();
        });

        // everything is gated except the login page, the static assets, the auth API and the two
        // agent endpoints (/api/ingest, /api/agent-config), which check the agent's API key themselves.
        app.Use(async (ctx, next) =>
        {
            string p = ctx.Request.Path.Value ?? "/";
            // The exempt paths must match what the endpoints below expect. Anything under
            // /api/auth/ is open, so each auth endpoint that needs a user checks CurrentUser
            // itself, as /api/auth/password does.
            if (p != "/api/ingest" &&
                p != "/api/agent-config" &&
                !p.EndsWith(".css", StringComparison.OrdinalIgnoreCase) &&
                !p.EndsWith(".js", StringComparison.OrdinalIgnoreCase) &&
                !p.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) &&
                !p.Equals("/favicon.ico", StringComparison.OrdinalIgnoreCase) &&
                !p.Equals("/robots.txt", StringComparison.OrdinalIgnoreCase) &&
                !p.StartsWith("/api/auth/", StringComparison.OrdinalIgnoreCase) &&
                !p.Equals("/login.html", StringComparison.OrdinalIgnoreCase))
            {
                var auth = ctx.RequestServices.GetRequiredService<AuthService>();
                var user = auth.CurrentUser(ctx);
                if (user is null)
                {
                    // API callers get a bare 401 so scripts can tell it apart, while page
                    // navigations are sent to the login page.
                    if (p.StartsWith("/api/"))
                        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    else
                        ctx.Response.Redirect("/login.html");
                    return;
                }
                // read-only accounts can look but can't change anything; their own session ends
                // and own password are exempt so they can still sign out/change it. Reading the
                // settings, the API keys and the users is admin-only too.
                if (user.Value.Role == "readonly")
                {
                    var method = ctx.Request.Method;
                    bool mutating = method == "POST" || method == "PUT" || method == "DELETE" || method == "PATCH";
                    bool selfService = p.Equals("/api/auth/logout", StringComparison.OrdinalIgnoreCase)
                        || p.Equals("/api/auth/password", StringComparison.OrdinalIgnoreCase);
                    // For read-only accounts even a GET is blocked on settings, API keys and
                    // users, because those reads expose admin data. Everything else is readable.
                    // The key list is matched with or without a trailing slash, as routing serves both.
                    bool adminControl = method == "GET" && (p.StartsWith("/api/settings", StringComparison.OrdinalIgnoreCase)
                        || p.TrimEnd('/').Equals("/api/keys", StringComparison.OrdinalIgnoreCase)
                        || p.StartsWith("/api/users", StringComparison.OrdinalIgnoreCase));
                    // Self-service paths are exempt only from the mutating rule. A read-only user
                    // can still log out or change their own password.
                    if ((mutating && !selfService) || adminControl)
                    {
                        ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                        await ctx.Response.WriteAsJsonAsync(new { error = "Read-only access. This action requires an admin account." });
                        return;
                    }
                }
            }
            await next();
        });

        // The default-files middleware must come before static files so that "/" is rewritten to
        // the index page before the static-file middleware looks for a file.
        app.UseDefaultFiles();
        app.UseStaticFiles();

        app.MapGet("/api/auth/status", (AuthService auth, HttpContext ctx) =>
            Results.Json(new
            {
                needsSetup = auth.NeedsSetup,
                loggedIn = auth.CurrentUser(ctx) is not null,
                username = auth.CurrentUser(ctx)?.Username,
                role = auth.CurrentUser(ctx)?.Role
            }, json));

        app.MapPost("/api/auth/setup", (SetupBody body, AuthService auth, HttpContext ctx) =>
        {
            // CreateFirstAdmin is expected to refuse once an account exists; on success the new
            // admin is signed in straight away.
            string? err = auth.CreateFirstAdmin(body.Username ?? "", body.Password ?? "");
            if (err is not null) return Results.BadRequest(err);
            var u = auth.Authenticate(body.Username ?? "", body.Password ?? "");
            if (u is not null) auth.SignIn(ctx, u);
            return Results.Ok();
        });

        app.MapPost("/api/auth/login", (LoginBody body, AuthService auth, HttpContext ctx) =>
        {
            if (auth.NeedsSetup) return Results.Conflict("Setup required.");
            string ip = ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            // The lockout is keyed by client IP. Behind a proxy that is the forwarded address only
            // when forwarded headers are enabled; otherwise every client shares the proxy's
            // address and so shares one lockout.
            if (auth.LockedOutFor(ip) is { } wait)
                return Results.Json(new { error = $"Too many attempts. Try again in {Math.Ceiling(wait.TotalSeconds)}s." }, statusCode: 429);
            var user = auth.Authenticate(body.Username ?? "", body.Password ?? "");
            if (user is null)
            {
                // Only failures are counted. A success resets the counter for that IP.
                auth.RegisterFailure(ip);
                return Results.Unauthorized();
            }
            auth.RegisterSuccess(ip);
            auth.SignIn(ctx, user);
            return Results.Ok();
        });

        app.MapPost("/api/auth/logout", (AuthService auth, HttpContext ctx) =>
        {
            auth.SignOut(ctx);
            return Results.Ok();
        });

        app.MapPost("/api/auth/password", (ChangePasswordBody body, AuthService auth, HttpContext ctx) =>
        {
            // Authorization is re-checked here because /api/auth/ paths skip the gate above.
            if (auth.CurrentUser(ctx) is not { } cu) return Results.Unauthorized();
            string? err = auth.ChangeOwnPassword(cu.Username, body.Current ?? "", body.New ?? "");
            return err is null ? Results.Ok() : Results.BadRequest(err);
        });

        // ---- users ------------------------------------------------------------------------------

        app.MapGet("/api/users", (AuthService auth, HttpContext ctx) =>
            Results.Json(auth.ListUsers().Select(u => new
            {
                id = u.Id,
                username = u.Username,
                role = u.Role,
                created = u.CreatedUtc,
                self = string.Equals(u.Username, auth.CurrentUser(ctx)?.Username, StringComparison.OrdinalIgnoreCase)
            }), json));

        app.MapPost("/api/users", (NewUserBody body, AuthService auth) =>
        {
            string? err = auth.CreateUser(body.Username ?? "", body.Password ?? "", body.Role ?? "readonly");
            return err is null ? Results.Ok() : Results.BadRequest(err);
        });

        app.MapDelete("/api/users/{id:long}", (long id, AuthService auth) =>
        {
            string? err = auth.DeleteUser(id);
            return err is null ? Results.Ok() : Results.BadRequest(err);
        });

        app.MapPut("/api/users/{id:long}/password", (long id, PasswordBody body, AuthService auth) =>
        {
            string? err = auth.SetUserPassword(id, body.Password ?? "");
            return err is null ? Results.Ok() : Results.BadRequest(err);
        });

        app.MapPut("/api/users/{id:long}/role", (long id, RoleBody body, AuthService auth) =>
        {
            string? err = auth.SetUserRole(id, body.Role ?? "");
            return err is null ? Results.Ok() : Results.BadRequest(err);
        });

        // ---- settings ---------------------------------------------------------------------------

        app.MapGet("/api/settings", (SettingsService settings) =>
            Results.Json(new
            {
                // the secret part of the channels is masked — what comes back is safe to display
                alerts = settings.AlertsForDisplay,
                general = settings.General,
                disk = settings.Disk
            }, json));

        app.MapPut("/api/settings/alerts", (AlertOptions alerts, SettingsService settings) =>
        {
            settings.SaveAlerts(alerts);
            return Results.Ok();
        });

        app.MapPut("/api/settings/general", (GeneralSettings general, SettingsService settings) =>
        {
            // Out-of-range values are clamped, not rejected. For example, 10 seconds is stored as
            // 30 and 5000 as 3600.
            general.AgentOfflineAfterSeconds = Math.Clamp(general.AgentOfflineAfterSeconds, 30, 3600);
            general.MetricRetentionHours = Math.Clamp(general.MetricRetentionHours, 1, 720);
            general.EventRetentionDays = Math.Clamp(general.EventRetentionDays, 1, 3650);
            general.MaintenanceHistoryDays = Math.Clamp(general.MaintenanceHistoryDays, 7, 3650);
            settings.SaveGeneral(general);
            return Results.Ok();
        });

        app.MapPut("/api/settings/disk", (DiskSettings disk, SettingsService settings) =>
        {
            disk.WarnPercent = Math.Clamp(disk.WarnPercent, 1, 100);
            disk.CriticalPercent = Math.Clamp(disk.CriticalPercent, 1, 100);
            // This runs after clamping, so a request with warn 150 and critical 90 becomes warn
            // 100 against critical 90 and is rejected.
            if (disk.CriticalPercent < disk.WarnPercent)
                return Results.BadRequest("The critical threshold must be at or above the warning threshold.");
            disk.WarnFreeBelowGb = Math.Clamp(disk.WarnFreeBelowGb, 0, 1000000);
            disk.CriticalFreeBelowGb = Math.Clamp(disk.CriticalFreeBelowGb, 0, 1000000);
            // A free-space guard of 0 turns that guard off. The ordering rule applies only when
            // both guards are set, and it runs the opposite way to the percentage one, because a
            // critical level of free space is smaller.
            if (disk.WarnFreeBelowGb > 0 && disk.CriticalFreeBelowGb > 0 && disk.CriticalFreeBelowGb > disk.WarnFreeBelowGb)
                return Results.BadRequest("The critical free-space guard must be at or below the warning one.");
            disk.IgnoreSmallerThanGb = Math.Clamp(disk.IgnoreSmallerThanGb, 0, 100000);
            disk.ReminderHours = Math.Clamp(disk.ReminderHours, 1, 720);
            disk.ExcludeDrives = (disk.ExcludeDrives ?? "").Trim();
            settings.SaveDisk(disk);
            return Results.Ok();
        });

        // ---- event log --------------------------------------------------------------------------

        // The query clauses for GET /api/events and its export — the filters are identical (the export
        // uses the same WHERE over a larger window), so it lives in one place.
        static (string where, List<(string name, object val)> ps) EventFilter(long? before, string severity, string q)
        {
            var where = new List<string>();
            var ps = new List<(string name, object val)>();
            // id is used as the page cursor: the next page asks for ids below the last one shown.
            if (before is { } b) { where.Add("id < $before"); ps.Add(("$before", b)); }
            // An unknown or empty severity is ignored rather than rejected, so the filter silently
            // widens to every severity.
            if (Enum.TryParse<EventSeverity>(severity, true, out var sev)) { where.Add("severity = $sev"); ps.Add(("$sev", (int)sev)); }
            // The search text is passed as a parameter. Any % or _ the user types still acts as a
            // LIKE wildcard.
            if (!string.IsNullOrWhiteSpace(q)) { where.Add("(message LIKE $q OR source LIKE $q OR type LIKE $q)"); ps.Add(("$q", "%" + q.Trim() + "%")); }
            return (where.Count > 0 ? "WHERE " + string.Join(" AND ", where) : "", ps);
        }

        app.MapGet("/api/events", (Db db, long? before, int? limit, string? severity, string? q) =>
        {
            // At most 200 rows per page. take is a clamped int, so putting it straight into the
            // SQL string cannot inject anything.
            int take = Math.Clamp(limit ?? 100, 1, 200);
            var (where, ps) = EventFilter(before, severity, q);
            var list = new List<object>();
            using var conn = db.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT id, ts, source, severity, type, message, subject FROM events {where} ORDER BY id DESC LIMIT {take}";
            foreach (var (name, val) in ps) cmd.Parameters.AddWithValue(name, val);
            using var r = cmd.ExecuteReader();
            long last = 0;
            while (r.Read())
            {
                last = r.GetInt64(0);
                list.Add(new
                {
                    id = last,
                    timestampUtc = r.GetString(1),
                    source = r.GetString(2),
                    severity = (EventSeverity)r.GetInt32(3),
                    type = r.GetString(4),
                    message = r.GetString(5),
                    subject = r.IsDBNull(6) ? null : r.GetString(6)
                });
            }
            // a nextBefore only when the page is full; a short page means there is nothing older
            return Results.Json(new { events = list, nextBefore = list.Count == take ? last : (long?)null }, json);
        });

        // The filtered log as CSV, for attaching to an incident — rows match the event-log filters up
        // to a row cap (Excel copes; this is an export, not a query API). Values that start with a
        // spreadsheet formula character are prefixed so opening it can't run code.
        app.MapGet("/api/events/export", (Db db, string? severity, string? q) =>
        {
            var (where, ps) = EventFilter(null, severity, q);
            var sb = new StringBuilder("timestamp_utc,severity,source,subject,type,message\r\n");
            using var conn = db.Open();
            using var cmd = conn.CreateCommand();
            // The export uses the same filters as the list but has no cursor and stops at 50,000
            // rows, newest first.
            cmd.CommandText = "SELECT ts, severity, source, type, message, subject FROM events " + where + " ORDER BY id DESC LIMIT 50000";
            foreach (var (name, val) in ps) cmd.Parameters.AddWithValue(name, val);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                sb.Append(Csv(r.GetString(0))).Append(',').Append(Csv(((EventSeverity)r.GetInt32(1)).ToString())).Append(',')
                  .Append(Csv(r.GetString(2))).Append(',').Append(Csv(r.IsDBNull(5) ? "" : r.GetString(5))).Append(',')
                  .Append(Csv(r.GetString(3))).Append(',').Append(Csv(r.GetString(4))).Append("\r\n");
            // The filename carries the UTC export time, e.g. stoker-events-20240101-0930.csv.
            return Results.File(Encoding.UTF8.GetBytes(sb.ToString()), "text/csv", $"stoker-events-{DateTime.UtcNow:yyyyMMdd-HHmm}.csv");
        });

        app.MapPost("/api/settings/alerts/test", (AlertDispatcher alerts) =>
            Results.Json(new { result = alerts.SendTest() }, json));

        app.MapGet("/api/checks", (SettingsService settings) =>
            Results.Json(settings.Checks, json));

        app.MapPost("/api/checks", (StoredCheck check, SettingsService settings) =>
        {
            if (string.IsNullOrWhiteSpace(check.Name) || !Uri.TryCreate(check.Url, UriKind.Absolute, out var u) ||
                (u.Scheme != "http" && u.Scheme != "https"))
                return Results.BadRequest("A name and a valid http(s) URL are required.");
            // Interval is held between 5 seconds and one day; the timeout is held between 1 and
            // 120 seconds.
            check.IntervalSeconds = Math.Clamp(check.IntervalSeconds, 5, 86400);
            check.TimeoutSeconds = Math.Clamp(check.TimeoutSeconds, 1, 120);
            return Results.Json(settings.UpsertCheck(check), json);
        });

        app.MapDelete("/api/checks/{id:long}", (long id, SettingsService settings) =>
            settings.DeleteCheck(id) ? Results.Ok() : Results.NotFound());

        app.MapGet("/api/keys", (SettingsService settings) => Results.Json(settings.ListApiKeys(), json));

        app.MapPost("/api/keys", (KeyBody body, SettingsService settings) =>
        {
            // The key is returned only in this response; ListApiKeys does not include it.
            var (id, key) = settings.CreateApiKey(string.IsNullOrWhiteSpace(body.Name) ? "unnamed" : body.Name.Trim());
            return Results.Json(new { id, key }, json);
        });

        app.MapDelete("/api/keys/{id:long}", (long id, SettingsService settings) =>
            settings.RevokeApiKey(id) ? Results.Ok() : Results.NotFound());

        // This set is shared across concurrent requests, so every access below takes a lock on it.
        var licenseRejected = new HashSet<string>(); // one event per over-limit agent, not one per report
        // machines that ingested under the wrong credential — in memory so the fleet map can keep
        // marking them until someone has dealt with it (decommissioned, or re-keyed deliberately)
        var unauthorizedAgents = new ConcurrentDictionary<string, byte>();

        app.MapPost("/api/ingest", (AgentSnapshot snapshot, HttpRequest request, Db db, EventService events, SettingsService settings,
            LicenseService licensing, MaintenanceService maintenance, TagService tags, DiskWatcher disks) =>
        {
            if (string.IsNullOrWhiteSpace(snapshot.AgentId)) return Results.BadRequest("AgentId is required");

            var auth = request.Headers.TryGetValue("X-Api-Key", out var key)
                ? settings.AuthorizeAgent(key.ToString(), snapshot.AgentId)
                : SettingsService.AgentAuth.Invalid;
            if (auth == SettingsService.AgentAuth.WrongAgent)
            {
                // 403, not 401: the key is valid, it just belongs to somebody else
                if (unauthorizedAgents.TryAdd(snapshot.AgentId, 0))
                    events.Record("agent:" + snapshot.AgentId, EventSeverity.Critical, "agent.key_mismatch",
                        "Rejected a report claiming to be agent '" + snapshot.AgentId +
                        "' using an API key that belongs to a different agent. This is either a key copied between machines, " +
                        "or an attempt to impersonate one. Generate a separate key per machine.");
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            if (auth == SettingsService.AgentAuth.Invalid)
            {
                // only flag a machine the hub already knows — a scanner with a made-up ID is just
                // Internet background noise
                using (var conn = db.Open())
                using (var exists = conn.CreateCommand())
                {
                    exists.CommandText = "SELECT COUNT(*) FROM agents WHERE id = $id";
                    exists.Parameters.AddWithValue("$id", snapshot.AgentId);
                    // A missing key and a wrong or revoked key both arrive here. The warning is
                    // raised only for an ID already present in the agents table.
                    if (Convert.ToInt64(exists.ExecuteScalar()) > 0 && unauthorizedAgents.TryAdd(snapshot.AgentId, 0))
                        events.Record("agent:" + snapshot.AgentId, EventSeverity.Warning, "agent.unauthorized",
                            "Agent '" + snapshot.AgentId + "' is reporting with an invalid or revoked API key. " +
                            "If the revocation was intentional, remove the machine from the dashboard; otherwise generate a new key and update the agent.");
                }
                return Results.Unauthorized(); // unknown or revoked key
            }
            // The mark is cleared only after authentication succeeds and before the licence check,
            // so an agent turned away for licence reasons no longer shows as unauthorized.
            unauthorizedAgents.TryRemove(snapshot.AgentId, out _); // a valid report for this agent clears the flag

            var now = DateTime.UtcNow;
            bool wasOffline = false;
            bool isNew = true;
            using (var conn = db.Open())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM agents WHERE id = $id";
                    cmd.Parameters.AddWithValue("$id", snapshot.AgentId);
                    // The existence check is not atomic with the INSERT below. Two first reports
                    // arriving together could both be treated as new.
                    isNew = Convert.ToInt64(cmd.ExecuteScalar()) == 0;
                }

                var license = licensing.Status();
                if (isNew)
                {
                    using var count = conn.CreateCommand();
                    count.CommandText = "SELECT COUNT(*) FROM agents";
                    int current = Convert.ToInt32(count.ExecuteScalar());
                    // The limit is checked against every registered agent, whether online or not.
                    // With a MaxAgents of 5 and 5 rows already present, the sixth agent is refused
                    // and no row is written.
                    if (current >= license.MaxAgents)
                    {
                        lock (licenseRejected)
                            if (licenseRejected.Add(snapshot.AgentId))
                                events.Record("agent:" + snapshot.AgentId, EventSeverity.Warning, "license.limit",
                                    $"Agent '{snapshot.AgentId}' was not registered. The {license.MaxAgents}-agent limit of the {license.Edition} plan is reached. " +
                                    "Activate or upgrade a license under Settings → License.");
                        return Results.Json(new { error = "agent limit reached" }, statusCode: StatusCodes.Status403Forbidden);
                    }
                }
                else if (license.State != "LicenseExpired" && license.MaxAgents != int.MaxValue)
                {
                    // after a downgrade, agents registered earlier are "over the limit" — but a limit
                    // that splits a working fleet at random is a nasty way to discover it. The agents
                    // registered first keep working; the ones registered last are declined and each
                    // gets an event saying why.
                    using var rank = conn.CreateCommand();
                    // This counts the agents with a smaller rowid, meaning those registered
                    // earlier. The first MaxAgents rows have ranks 0 to MaxAgents-1 and are
                    // accepted. With a limit of 5, the agent of rank 5 and every later one is
                    // declined.
                    rank.CommandText = "SELECT COUNT(*) FROM agents WHERE rowid < (SELECT rowid FROM agents WHERE id = $id)";
                    rank.Parameters.AddWithValue("$id", snapshot.AgentId);
                    int earlier = Convert.ToInt32(rank.ExecuteScalar());
                    if (earlier >= license.MaxAgents)
                    {
                        lock (licenseRejected)
                            if (licenseRejected.Add(snapshot.AgentId))
                                events.Record("agent:" + snapshot.AgentId, EventSeverity.Warning, "license.limit",
                                    $"Agent '{snapshot.AgentId}' is over the {license.MaxAgents}-agent limit of the {license.Edition} plan and its reports are being declined. " +
                                    "The agent keeps enforcing its cached rules on the machine itself; activate a license under Settings → License to bring it back.");
                        return Results.Json(new { error = "agent limit reached" }, statusCode: StatusCodes.Status403Forbidden);
                    }
                }
                // When an agent is accepted again, its entry is removed, so it gets a fresh event
                // if it goes over the limit later.
                lock (licenseRejected) licenseRejected.Remove(snapshot.AgentId); // back under the limit

                // only transitions offline → online produce an "agent.online" event; the common
                // steady-state path (already online) stays one cheap UPDATE with no event churn.
                // It runs only once the report is accepted: a declined report leaves the row as it is
                using (var cmd = conn.CreateCommand())
                {
                    // This conditional UPDATE both flips the flag and tells us whether it was 0
                    // before. If it touches one row, the agent was offline.
                    cmd.CommandText = "UPDATE agents SET online = 1 WHERE id = $id AND online = 0";
                    cmd.Parameters.AddWithValue("$id", snapshot.AgentId);
                    wasOffline = cmd.ExecuteNonQuery() == 1;
                }

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = """
                        INSERT INTO agents (id, hostname, last_seen, online, snapshot)
                        VALUES ($id, $host, $seen, 1, $snap)
                        ON CONFLICT(id) DO UPDATE SET hostname = $host, last_seen = $seen, online = 1, snapshot = $snap
                        """;
                    cmd.Parameters.AddWithValue("$id", snapshot.AgentId);
                    cmd.Parameters.AddWithValue("$host", snapshot.Hostname);
                    cmd.Parameters.AddWithValue("$seen", Db.Iso(now));
                    // The same Web/camelCase options are used as for the responses, so the stored
                    // JSON has the property names that /api/overview and /api/agents/{id}/rules
                    // look up, such as "inventory" and "services".
                    cmd.Parameters.AddWithValue("$snap", JsonSerializer.Serialize(snapshot, json));
                    cmd.ExecuteNonQuery();
                }

                using (var cmd = conn.CreateCommand())
                {
                    // Each accepted report adds one metrics row stamped with hub time, not agent
                    // time.
                    cmd.CommandText = "INSERT INTO metrics (agent_id, ts, cpu, mem_used, mem_total) VALUES ($id, $ts, $cpu, $mu, $mt)";
                    cmd.Parameters.AddWithValue("$id", snapshot.AgentId);
                    cmd.Parameters.AddWithValue("$ts", Db.Iso(now));
                    cmd.Parameters.AddWithValue("$cpu", snapshot.System.CpuPercent);
                    cmd.Parameters.AddWithValue("$mu", snapshot.System.MemUsedMb);
                    cmd.Parameters.AddWithValue("$mt", snapshot.System.MemTotalMb);
                    cmd.ExecuteNonQuery();
                }
            }

            // tags the agent announces about itself seed the ones no admin has set yet, so labels
            // already written in the agent's own settings show up in the dashboard right away and
            // can be overridden here like any other — merged on registration only
            if (isNew && snapshot.Tags.Count > 0) tags.MergeSelfDeclared(snapshot.AgentId, snapshot.Tags);

            // the agent's own "go quiet until" time, for maintenance it was given on its command
            // line — the hub learns about it from every report and records it as a window
            // created by the agent CLI
            if (snapshot.LocalMaintenanceUntilUtc is { } localUntil && localUntil > DateTime.UtcNow)
            {
                // a window already covering the declared span is enough
                var cov = maintenance.CoverageFor(snapshot.AgentId).EndsUtc;
                // A one-minute allowance keeps rounding from opening a fresh window on every
                // report. A new window starts only when the agent's end is more than a minute past
                // the coverage already in place.
                if (cov is null || localUntil > cov.Value.AddMinutes(1))
                {
                    // The value is rounded up, so 90 seconds left becomes a 2-minute window.
                    int minutes = (int)Math.Ceiling((localUntil - DateTime.UtcNow).TotalMinutes);
                    maintenance.StartNow("agent", snapshot.AgentId, minutes, pauseRemediation: true, createdBy: "agent CLI", true);
                    events.Record("agent:" + snapshot.AgentId, EventSeverity.Info, "maintenance.start",
                        $"'{snapshot.AgentId}' declared a local maintenance window for {minutes} min " +
                        "(started on the machine itself). Alerts muted and auto-restart held.");
                }
            }
            // no local maintenance reported (`maintenance stop`, or it ran out): the window its
            // command line opened ends now; pauses and windows set on the hub stay
            else if (maintenance.EndNow(snapshot.AgentId, createdBy: "agent CLI") > 0)
                events.Record("agent:" + snapshot.AgentId, EventSeverity.Info, "maintenance.end",
                    $"'{snapshot.AgentId}' ended its local maintenance window. Alerts and auto-restart are active again.");

            if (isNew)
                events.Record("agent:" + snapshot.AgentId, EventSeverity.Info, "agent.registered",
                    $"Agent '{snapshot.AgentId}' ({snapshot.Hostname}) registered with the hub.");
            else if (wasOffline)
            {
                // A recovery is recorded as a Warning only when NotifyOnRecovery is set; otherwise
                // it stays Info.
                var recoverySev = settings.Alerts.NotifyOnRecovery ? EventSeverity.Warning : EventSeverity.Info; // informational unless the operator wants recoveries notified
                events.Record("agent:" + snapshot.AgentId, recoverySev, "agent.online",
                    "Agent '" + snapshot.AgentId + "' is reporting again.");
            }

            // Agent events keep their own timestamp. When an event has no subject, one is derived
            // from its type and message.
            foreach (var evt in snapshot.Events)
                events.Record("agent:" + snapshot.AgentId, evt.Severity, evt.Type, evt.Message,
                    string.IsNullOrWhiteSpace(evt.Subject) ? EventService.DeriveSubject(evt.Type, evt.Message) : evt.Subject, evt.TimestampUtc);

            // disk rules (low free space, disk about to fill up, restart hygiene) are checked from
            // the datapoint instead of in the agent — one place to maintain, and a hub upgrade's
            // threshold change reaches every machine in the fleet at once.
            disks.Evaluate(snapshot);

            // This uses a second connection, opened after disk evaluation. A null version means
            // the machine has no rules managed by the hub.
            long? version = null;
            using (var conn = db.Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT version FROM agent_rules WHERE agent_id = $id";
                cmd.Parameters.AddWithValue("$id", snapshot.AgentId);
                var v = cmd.ExecuteScalar();
                if (v != null) version = Convert.ToInt64(v);
            }

            // the agent learns with every report until when its auto-restart is paused
            DateTime? pausedUntil = maintenance.CoverageFor(snapshot.AgentId).RemediationPausedUntil;
            // The version and pause time are sent back with every report, so the agent knows when
            // to fetch rules without polling separately.
            return Results.Json(new { ruleVersion = version, remediationPausedUntilUtc = pausedUntil }, json);
        });

        // the agent calls this each cycle; mismatched version means it should re-fetch
        app.MapGet("/api/agent-config", (string agentId, HttpRequest request, Db db, SettingsService settings) =>
        {
            var auth = request.Headers.TryGetValue("X-Api-Key", out var key)
                ? settings.AuthorizeAgent(key.ToString(), agentId)
                : SettingsService.AgentAuth.Invalid;
            if (auth == SettingsService.AgentAuth.WrongAgent) return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (auth != SettingsService.AgentAuth.Ok) return Results.Unauthorized();

            using var conn = db.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT version, rules FROM agent_rules WHERE agent_id = $id";
            cmd.Parameters.AddWithValue("$id", agentId);
            using var r = cmd.ExecuteReader();
            // An agent with no hub-managed rules gets null for both version and rules, rather than
            // a 404.
            if (!r.Read()) return Results.Json(new { version = (long?)null, rules = (object?)null }, json);
            return Results.Json(new { version = r.GetInt64(0), rules = JsonNode.Parse(r.GetString(1)) }, json);
        });

        app.MapGet("/api/agents/{id}/rules", (string id, Db db) =>
        {
            long? version = null;
            object? rules = null;
            using var conn = db.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT version, rules FROM agent_rules WHERE agent_id = $id";
                cmd.Parameters.AddWithValue("$id", id);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    version = r.GetInt64(0);
                    rules = JsonSerializer.Deserialize<JsonElement>(r.GetString(1));
                }
            }
            object? inventory = null;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT snapshot FROM agents WHERE id = $id";
                cmd.Parameters.AddWithValue("$id", id);
                if (cmd.ExecuteScalar() is string snap)
                {
                    var parsed = JsonNode.Parse(snap);
                    inventory = parsed?["inventory"];
                    var services = parsed?["services"];
                    // When the agent has a snapshot, its inventory and services are returned
                    // together with the rules so the editor can offer service names. With no
                    // snapshot both come back null.
                    return Results.Json(new { managed = version is not null, version, rules, inventory, services }, json);
                }
            }
            return Results.Json(new { managed = version is not null, version, rules, inventory, services = (object?)null }, json);
        });

        app.MapPut("/api/agents/{id}/rules", (string id, List<ServiceRule> rules, RuleService ruleService, AuthService auth, HttpContext ctx) =>
        {
            // a machine whose key was revoked can't fetch new rules (401 on the version poll) —
            // say so instead of silently queueing them
            if (unauthorizedAgents.ContainsKey(id))
                return Results.Problem(
                    "This machine's API key has been revoked, so it can't receive new rules. Generate a new key and update the agent first, or remove the machine.",
                    statusCode: StatusCodes.Status409Conflict);
            string author = auth.CurrentUser(ctx)?.Username ?? "unknown";
            var (version, normalized) = ruleService.Save(id, rules, author);
            return Results.Json(new { version, rules = normalized }, json);
        });

        app.MapGet("/api/agents", (RuleService ruleService) =>
            // revoked-key machines are visibly marked so a revocation doesn't quietly strand them
            Results.Json(ruleService.ListAgents().Select(a => new { a.Id, a.Hostname, a.Online, a.Managed, a.RuleCount, unauthorized = unauthorizedAgents.ContainsKey(a.Id) }), json));

        // push one rule set to many machines at once (admin only by role exemption — it's a write).
        // "replace" overwrites each machine's rules; "merge" adds the set to whatever a machine
        // already has, matching rules by name. Each machine gets its own new version, so the agent
        // picks it up on its next sync exactly like a single-machine save.
        app.MapPost("/api/rules/apply", (BulkRulesBody body, RuleService ruleService, AuthService auth, HttpContext ctx) =>
        {
            // IDs are trimmed and de-duplicated ignoring case, and blank ones are dropped, so one
            // machine is saved at most once per call.
            var targets = (body.AgentIds ?? new List<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (targets.Count == 0) return Results.BadRequest("Pick at least one machine.");
            var sent = RuleService.Normalize(body.Rules ?? new List<ServiceRule>());
            bool merge = string.Equals(body.Mode, "merge", StringComparison.OrdinalIgnoreCase);
            // In merge mode an empty set is allowed and simply re-saves each machine's own rules
            // under a new version. In replace mode an empty set would wipe every target, so it is
            // refused.
            if (sent.Count == 0 && !merge) return Results.BadRequest("There are no rules to apply. Add at least one rule first.");

            var known = ruleService.ListAgents().ToDictionary(a => a.Id, StringComparer.OrdinalIgnoreCase);
            string author = auth.CurrentUser(ctx)?.Username ?? "unknown";
            var applied = new List<object>();
            var skipped = new List<object>();
            foreach (var id in targets)
            {
                if (!known.ContainsKey(id)) { skipped.Add(new { id, reason = "Unknown machine." }); continue; }
                if (unauthorizedAgents.ContainsKey(id)) { skipped.Add(new { id, reason = "API key revoked, the agent cannot fetch new rules." }); continue; }
                // In merge mode each machine's current rules are loaded separately, so the results
                // differ between machines.
                var final = merge ? RuleService.Merge(ruleService.Load(id), sent) : sent;
                // copy into fresh objects — one shared set across machines would alias
                var uniq = final.Select(r => new ServiceRule {
                    Name = r.Name, CpuLimitPercent = r.CpuLimitPercent, MemoryLimitMb = r.MemoryLimitMb,
                    BreachSeconds = r.BreachSeconds, RestartIfStopped = r.RestartIfStopped, CooldownSeconds = r.CooldownSeconds,
                    MaxRestartsPerHour = r.MaxRestartsPerHour, RestartTimeoutSeconds = r.RestartTimeoutSeconds,
                    StuckSeconds = r.StuckSeconds }).ToList();
                // Each machine gets its own version, so an agent's next sync sees a mismatch and
                // fetches.
                var (version, _) = ruleService.Save(id, uniq, author, merge ? " by bulk apply (merged)" : " by bulk apply");
                applied.Add(new { id, version, rules = uniq.Count });
            }
            return Results.Json(new { applied, skipped }, json);
        });

        // drop the hub-managed rules; the agent falls back to its local configuration
        app.MapDelete("/api/agents/{id}/rules", (string id, Db db, EventService events) =>
        {
            using var conn = db.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM agent_rules WHERE agent_id = $id";
            cmd.Parameters.AddWithValue("$id", id);
            if (cmd.ExecuteNonQuery() == 0) return Results.NotFound();
            events.Record("agent:" + id, EventSeverity.Info, "agent.config",
                "Hub-managed rules removed for '" + id + "'. Agent reverts to its local configuration.");
            return Results.Ok();
        });

        app.MapDelete("/api/agents/{id}", (string id, Db db, EventService events, AuthService auth, HttpContext ctx, DiskWatcher disks) =>
        {
            // The disk watcher's in-memory state is dropped before the delete. It is dropped even
            // when the id turns out not to exist.
            disks.Forget(id);
            using var conn = db.Open();
            int removed;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM agents WHERE id = $id";
                cmd.Parameters.AddWithValue("$id", id);
                removed = cmd.ExecuteNonQuery();
            }
            if (removed == 0) return Results.NotFound();

            // The cleanup runs only after the agent row was actually deleted. Metrics, rules and
            // tags go with it; events and maintenance runs are kept as history.
            foreach (var sql in new[] {
                "DELETE FROM metrics WHERE agent_id = $id",
                "DELETE FROM agent_rules WHERE agent_id = $id",
                "DELETE FROM agent_tags WHERE agent_id = $id" })
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.Parameters.AddWithValue("$id", id);
                cmd.ExecuteNonQuery();
            }

            unauthorizedAgents.TryRemove(id, out _);
            string author = auth.CurrentUser(ctx)?.Username ?? "unknown";
            events.Record("agent:" + id, EventSeverity.Info, "agent.removed",
                $"Machine '{id}' was removed from the hub by {author}. It keeps running on the machine itself until the agent is uninstalled.");
            return Results.Ok();
        });

        // pause one machine for N minutes: alerts muted and no restarts while the window is open;
        // the agent keeps monitoring and reports as usual.
        app.MapPost("/api/agents/{id}/pause", (string id, PauseBody body, MaintenanceService maintenance, EventService events, AuthService auth, HttpContext ctx) =>
        {
            var w = maintenance.StartNow("agent", id, body.Minutes, pauseRemediation: true, createdBy: auth.CurrentUser(ctx)?.Username, true);
            // The end time is taken from the duration the service actually stored, which may
            // differ from the one requested.
            var until = DateTime.UtcNow.AddMinutes(w.DurationMinutes);
            string author = auth.CurrentUser(ctx)?.Username ?? "unknown";
            events.Record("agent:" + id, EventSeverity.Info, "agent.paused",
                $"Monitoring paused for '{id}' by {author} until {until:yyyy-MM-dd HH:mm} UTC. Alerts muted and auto-restart held for this machine.");
            return Results.Json(new { until, windowId = w.Id }, json);
        });

        app.MapDelete("/api/agents/{id}/pause", (string id, MaintenanceService maintenance, EventService events, AuthService auth, HttpContext ctx) =>
        {
            // EndNow returns how many windows it ended; zero means no pause was open for this
            // machine.
            int ended = maintenance.EndNow(id);
            if (ended == 0) return Results.NotFound();
            string author = auth.CurrentUser(ctx)?.Username ?? "unknown";
            events.Record("agent:" + id, EventSeverity.Info, "agent.resumed",
                $"Monitoring resumed for '{id}' by {author}. Alerts and auto-restart are active again.");
            return Results.Ok();
        });

        // ---- tags — free labels ("prod", "customer-x") an admin attaches to machines in the dashboard.

        app.MapGet("/api/tags", (TagService tags) =>
            // the distinct set with the number of machines carrying each
            Results.Json(tags.Catalog().Select(t => new { tag = t.Tag, machines = t.Count }), json));

        app.MapPut("/api/agents/{id}/tags", (string id, TagsBody body, TagService tags, EventService events, AuthService auth, HttpContext ctx) =>
        {
            var set = tags.SetForAgent(id, body.Tags ?? new List<string>());
            string author = auth.CurrentUser(ctx)?.Username ?? "unknown";
            events.Record("agent:" + id, EventSeverity.Info, "agent.tagged",
                $"Tags for '{id}' set to {(set.Count == 0 ? "(none)" : string.Join(", ", set))} by {author}.");
            return Results.Json(new { tags = set }, json);
        });

        // tag many machines at once — adds the tags, never removes any
        app.MapPost("/api/tags/apply", (BulkTagsBody body, TagService tags, EventService events, AuthService auth, HttpContext ctx) =>
        {
            var ids = (body.AgentIds ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            if (ids.Count == 0) return Results.BadRequest("Pick at least one machine.");
            var add = TagService.Normalize(body.Tags);
            if (add.Count == 0) return Results.BadRequest("Add at least one tag.");
            tags.AddToAgents(ids, add);
            string author = auth.CurrentUser(ctx)?.Username ?? "unknown";
            events.Record("hub", EventSeverity.Info, "agent.tagged",
                $"{author} tagged {ids.Count} machine{(ids.Count == 1 ? "" : "s")} with {string.Join(", ", add)}.");
            return Results.Json(new { tagged = ids.Count, tags = add }, json);
        });

        app.MapGet("/api/overview", (Db db, CheckRunner checks, LicenseService licensing, UpdateService updates, MaintenanceService maintenance, TagService tagService, SettingsService settings, AuthService auth, HttpContext ctx) =>
        {
            var agents = new List<object>();
            // one lookup up front instead of a query per machine
            var maintenanceMarks = maintenance.ActiveAgents(DateTime.UtcNow);
            var agentTags = tagService.All();
            using (var conn = db.Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT id, hostname, last_seen, online, snapshot FROM agents ORDER BY id";
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // the latest snapshot drives the fleet map's panels; the bulky inventory stays
                    // per-machine
                    var snapshotJson = JsonNode.Parse(r.GetString(4))!;
                    // The inventory is removed from each row to keep the fleet payload small; the
                    // rules endpoint serves it per machine.
                    snapshotJson.AsObject().Remove("inventory");
                    var id = r.GetString(0);
                    agents.Add(new
                    {
                        id,
                        hostname = r.GetString(1),
                        lastSeenUtc = r.GetString(2),
                        online = r.GetInt64(3) == 1,
                        unauthorized = unauthorizedAgents.ContainsKey(id),
                        maintenanceUntilUtc = maintenanceMarks.TryGetValue(id, out var suspendedUntil) ? Db.Iso(suspendedUntil) : null,
                        tags = agentTags.TryGetValue(id, out var t) ? t : new List<string>(),
                        snapshot = snapshotJson
                    });
                }
            }
            var user = auth.CurrentUser(ctx);
            return Results.Json(new { agents, checks = checks.States, license = licensing.Status(), hubVersion = AppInfo.Version, disk = settings.Disk, update = updates.Status(), maintenance = maintenance.Status(), user = user is null ? null : new { username = user.Value.Username, role = user.Value.Role } }, json);
        });

        // ---- maintenance mode (fleet-wide)
        app.MapGet("/api/maintenance", (MaintenanceService m) => Results.Json(m.Status(), json));

        app.MapPut("/api/maintenance", (MaintenanceBody body, MaintenanceService m, EventService events, AuthService auth, HttpContext ctx) =>
        {
            // A fleet-wide window has no target. PauseRemediation decides whether the agents'
            // auto-restart is held as well as the alerts.
            var w = m.StartNow("fleet", null, body.Minutes, body.PauseRemediation, createdBy: auth.CurrentUser(ctx)?.Username, true);
            string what = body.PauseRemediation ? "alerts and agent auto-restart paused" : "alert notifications paused";
            events.Record("hub", EventSeverity.Info, "maintenance.start", $"Maintenance mode on for {w.DurationMinutes} min: {what}.");
            return Results.Json(m.Status(), json);
        });

        app.MapDelete("/api/maintenance", (MaintenanceService m, EventService events) =>
        {
            if (m.EndNow(null) > 0)
                events.Record("hub", EventSeverity.Info, "maintenance.end", "Maintenance mode ended. Monitoring and alerts resumed.");
            return Results.Json(m.Status(), json);
        });

        // ---- maintenance windows — the named-window CRUD behind the timeline; every
        // new/edited/deleted window records an event (who, when, what)
        app.MapGet("/api/maintenance/windows", (MaintenanceService m, SettingsService settings) =>
        {
            var now = DateTime.UtcNow;
            return Results.Json(new
            {
                displayZone = TimeZoneInfo.Local.Id,
                windows = m.Windows().Select(w => new
                {
                    w.Id, w.Name, w.ScopeKind, w.ScopeValue, w.Recurrence, w.StartSpec, w.OffsetDays, w.Timezone,
                    w.DurationMinutes, w.PauseRemediation, w.VerifyReturn, w.MuteDisk, w.GraceMinutes, w.IgnoreServices,
                    w.Enabled, w.CreatedBy,
                    activeUntil = m.ActiveWindowEnd(w, now),
                    nextStartUtc = w.NextOccurrence(now)?.start,
                    nextEndsUtc = m.NextWindowEnd(w, now),
                })
            }, json);
        });

        app.MapPost("/api/maintenance/windows", (WindowBody body, MaintenanceService m, EventService events, AuthService auth, HttpContext ctx) =>
        {
            var w = body.ToWindow();
            w.CreatedBy = auth.CurrentUser(ctx)?.Username;
            // Create and Update report validation failures as ArgumentException, and a missing id
            // on update as KeyNotFoundException. These are mapped to 400 and 404.
            try { w.Id = m.Create(w); }
            catch (ArgumentException ex) { return Results.BadRequest(ex.Message); }
            events.Record("hub", EventSeverity.Info, "maintenance.window",
                $"Maintenance window '{w.Name}' created by {w.CreatedBy ?? "unknown"}: {MaintenanceService.ScopeLabel(w)}, {w.Describe()}.");
            return Results.Json(new { id = w.Id }, json);
        });

        app.MapPut("/api/maintenance/windows/{id:long}", (long id, WindowBody body, MaintenanceService m, EventService events, AuthService auth, HttpContext ctx) =>
        {
            var w = body.ToWindow();
            try { m.Update(id, w); }
            catch (ArgumentException ex) { return Results.BadRequest(ex.Message); }
            catch (KeyNotFoundException) { return Results.NotFound(); }
            events.Record("hub", EventSeverity.Info, "maintenance.window",
                $"Maintenance window '{w.Name}' edited by {auth.CurrentUser(ctx)?.Username ?? "unknown"}: {MaintenanceService.ScopeLabel(w)}, {w.Describe()}.");
            return Results.Ok();
        });

        app.MapDelete("/api/maintenance/windows/{id:long}", (long id, MaintenanceService m, EventService events, AuthService auth, HttpContext ctx) =>
        {
            // The name is read before deleting, so the event can still give it.
            string name = m.Get(id)?.Name ?? id.ToString();
            if (!m.Delete(id)) return Results.NotFound();
            events.Record("hub", EventSeverity.Info, "maintenance.window",
                $"Maintenance window '{name}' deleted by {auth.CurrentUser(ctx)?.Username ?? "unknown"}.");
            return Results.Ok();
        });

        // enable/disable without re-typing the recurrence
        app.MapPost("/api/maintenance/windows/{id:long}/enabled", (long id, EnabledBody body, MaintenanceService m, EventService events, AuthService auth, HttpContext ctx) =>
        {
            string name = m.Get(id)?.Name ?? id.ToString();
            if (!m.SetEnabled(id, body.Enabled)) return Results.NotFound();
            events.Record("hub", EventSeverity.Info, "maintenance.window",
                $"Maintenance window '{name}' {(body.Enabled ? "enabled" : "disabled")} by {auth.CurrentUser(ctx)?.Username ?? "unknown"}.");
            return Results.Ok();
        });

        // push a window's end out by up to 12 hours
        app.MapPost("/api/maintenance/windows/{id:long}/extend", (long id, ExtendBody body, MaintenanceService m, EventService events, AuthService auth, HttpContext ctx) =>
        {
            var w = m.Get(id);
            if (w is null) return Results.NotFound();
            // Extensions run from 1 minute to 720 minutes, which is 12 hours. 0 becomes 1, and
            // 1000 becomes 720.
            int add = Math.Clamp(body.Minutes, 1, 720);
            if (m.Extend(id, add) == 0) return Results.NotFound();
            events.Record("hub", EventSeverity.Info, "maintenance.window",
                $"Maintenance window '{w.Name}' extended by {add} min by {auth.CurrentUser(ctx)?.Username ?? "unknown"}.");
            return Results.Json(m.Status(), json);
        });

        // ---- maintenance timeline — the recorded runs of the last N days, newest first,
        // optionally for one window only
        app.MapGet("/api/maintenance/runs", (Db db, long? windowId, int? days) =>
        {
            // 90 days by default, clamped to between 1 day and 10 years, and capped at 2000 rows.
            string since = Db.Iso(DateTime.UtcNow.AddDays(-Math.Clamp(days ?? 90, 1, 3650)));
            var runs = new List<object>();
            using var conn = db.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT id, window_id, window_name, agent_id, started_utc, ends_utc, closed_utc,
                       outcome, detail, offline_from_utc, offline_to_utc
                FROM maintenance_runs
                WHERE started_utc >= $since AND ($wid IS NULL OR window_id = $wid)
                ORDER BY started_utc DESC, agent_id
                LIMIT 2000
                """;
            cmd.Parameters.AddWithValue("$since", since);
            // A null parameter lets "$wid IS NULL" match every window in a single query.
            cmd.Parameters.AddWithValue("$wid", (object?)windowId ?? DBNull.Value);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                runs.Add(new
                {
                    id = r.GetInt64(0), windowId = r.GetInt64(1), window = r.GetString(2), agentId = r.GetString(3),
                    startedUtc = r.GetString(4), endsUtc = r.GetString(5),
                    closedUtc = r.IsDBNull(6) ? null : r.GetString(6),
                    outcome = r.GetString(7), detail = r.IsDBNull(8) ? null : r.GetString(8),
                    offlineFromUtc = r.IsDBNull(9) ? null : r.GetString(9),
                    offlineToUtc = r.IsDBNull(10) ? null : r.GetString(10)
                });
            return Results.Json(new { runs }, json);
        });

        app.MapGet("/api/updates", (UpdateService updates) =>
            Results.Json(updates.Status(), json));

        app.MapPost("/api/updates/check", async (UpdateService updates) =>
            Results.Json(await updates.CheckNowAsync(), json));

        // turn the automatic check on/off and/or repoint the feed from the dashboard; checks straight away when enabled
        app.MapPut("/api/updates/settings", async (UpdateSettingsBody body, SettingsService settings, UpdateService updates) =>
        {
            settings.SetValue("update_check_enabled", body.Enabled ? "true" : "false");
            // A blank feed URL leaves the stored one as it is; the flag is always saved.
            if (!string.IsNullOrWhiteSpace(body.FeedUrl)) settings.SetValue("update_feed_url", body.FeedUrl.Trim());
            if (body.Enabled) await updates.CheckNowAsync();
            return Results.Json(updates.Status(), json);
        });

        app.MapGet("/api/license", (LicenseService licensing) =>
            Results.Json(licensing.Status(), json));

        app.MapPut("/api/license", (LicenseBody body, LicenseService licensing) =>
        {
            string? error = licensing.Activate(body.Key ?? "");
            return error is null
                ? Results.Json(licensing.Status(), json)
                : Results.BadRequest(error);
        });

        app.MapDelete("/api/license", (LicenseService licensing) =>
        {
            licensing.Remove();
            return Results.Json(licensing.Status(), json);
        });

        app.MapGet("/api/agents/{id}/history", (string id, int? minutes, Db db) =>
        {
            // The window runs from 5 minutes to one day and defaults to an hour. Comparing ISO
            // timestamps as strings orders correctly only because Db.Iso always produces a single
            // fixed format.
            string cutoff = Db.Iso(DateTime.UtcNow.AddMinutes(-Math.Clamp(minutes ?? 60, 5, 1440)));
            var points = new List<object>();
            using var conn = db.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT ts, cpu, mem_used, mem_total FROM metrics WHERE agent_id = $id AND ts >= $cutoff ORDER BY ts";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$cutoff", cutoff);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                points.Add(new { ts = r.GetString(0), cpu = r.GetDouble(1), memUsed = r.GetDouble(2), memTotal = r.GetDouble(3) });
            return Results.Json(points, json);
        });

        app.Run();
    }

    // CSV-quote a field and neutralize spreadsheet formula injection (a value starting with = + - @ runs code in Excel)
    internal static string Csv(string s)
    {
        // A leading tab or carriage return is escaped too. For example, "=SUM(A1)" is written as
        // "'=SUM(A1)".
        if (s.Length > 0 && "=+-@\t\r".Contains(s[0])) s = "'" + s;
        // A field is quoted when it contains a comma, a quote, a newline or a carriage return, and
        // embedded quotes are doubled.
        return s.Contains(',') || s.Contains('"') || s.Contains('\n') || s.Contains('\r') ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
    }

}
