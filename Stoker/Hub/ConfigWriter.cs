using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json.Nodes;
using Stoker.Shared;

namespace Stoker.Hub;

/// <summary>
/// Writes appsettings.json for the Hub from command-line options.
/// </summary>
public static class ConfigWriter
{
    /// <summary>
    /// Returns 0 once the file is written; any option it does not recognise is left to the helpers
    /// in InstallArgs and is otherwise ignored here.
    /// </summary>
    public static int Run(string[] args)
    {
        var opts = InstallArgs.Parse(args);
        var configPath = opts.GetValueOrDefault("config") ?? Path.Combine(AppContext.BaseDirectory, "appsettings.json");

        // Starts from the existing file when present so a rerun keeps earlier settings, otherwise
        // from the template beside the binary.
        var root = InstallArgs.LoadOrTemplate(configPath, Path.Combine(AppContext.BaseDirectory, "appsettings.template.json"));

        // Resolved before either endpoint shape is written, so switching between HTTP and HTTPS
        // keeps the port already in use.
        var port = ResolvePort(opts, root);

        // Either serve plain HTTP (the default) or HTTPS with a LocalMachine-store certificate,
        // matched by subject. The two shapes below are mutually exclusive: Urls is removed
        // once a Kestrel Endpoints section is written.
        string? certSubject = opts.TryGetValue("cert-subject", out var cs) && !string.IsNullOrWhiteSpace(cs) ? cs.Trim() : null;
        if (certSubject is not null)
        {
            root.Remove("Urls");
            root["Kestrel"] = new JsonObject
            {
                ["Endpoints"] = new JsonObject
                {
                    ["Https"] = new JsonObject
                    {
                        ["Url"] = $"https://*:{port}",
                        ["Certificate"] = new JsonObject
                        {
                            ["Subject"] = certSubject,
                            ["Store"] = "My",
                            ["Location"] = "LocalMachine",
                            ["AllowInvalid"] = false
                        }
                    }
                }
            };
        }
        else if (opts.ContainsKey("port") || !root.ContainsKey("Urls"))
        {
            root["Urls"] = $"http://*:{port}";
        }

        InstallArgs.SetString(opts, "data-dir", dir =>
        {
            Directory.CreateDirectory(dir);
            // Applied before the database path is recorded; on failure only a warning is printed
            // and the path is still written.
            RestrictToAdmins(dir);
            // The full path, since the hub may start from another working directory (as a service).
            EnsureObject(root, "Database")["Path"] = Path.Combine(Path.GetFullPath(dir), "stoker.db");
        });

        var hub = EnsureObject(root, "Hub");
        // Each value is written only when its option is present and parses; otherwise the existing
        // value stays.
        InstallArgs.SetInt(opts, "offline-after", v => hub["AgentOfflineAfterSeconds"] = v);
        InstallArgs.SetInt(opts, "metric-retention", v => hub["MetricRetentionHours"] = v);
        // --known-proxies replaces the KnownProxies array.
        if (opts.ContainsKey("reverse-proxy") || opts.ContainsKey("known-proxies"))
        {
            // The section is created only when one of the two options is present, so a rerun
            // without them does not add an empty ReverseProxy object.
            var rp = EnsureObject(hub, "ReverseProxy");
            InstallArgs.SetBool(opts, "reverse-proxy", v => rp["Enabled"] = v);
            InstallArgs.SetString(opts, "known-proxies", v =>
            {
                var arr = new JsonArray();
                foreach (var entry in InstallArgs.SplitList(v)) arr.Add(entry);
                rp["KnownProxies"] = arr;
            });
        }

        InstallArgs.Write(configPath, root);
        Console.WriteLine("Stoker Hub configuration written to " + configPath);
        return 0;
    }

    /// <summary>Port from --port first, then an http Urls entry, then the https Kestrel endpoint, then 5210.</summary>
    private static int ResolvePort(Dictionary<string, string> opts, JsonObject root)
    {
        // A --port that does not parse as an integer falls through to the port already in the file
        // rather than failing.
        if (opts.TryGetValue("port", out var p) && int.TryParse(p.Trim(), out var n)) return n;
        if (ParsePort(root["Urls"]?.GetValue<string>()) is { } plain) return plain;
        return ParsePort(root["Kestrel"]?["Endpoints"]?["Https"]?["Url"]?.GetValue<string>()) ?? 5210;
    }

    private static int? ParsePort(string? url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        var colon = url.LastIndexOf(':');
        if (colon < 0) return null;
        return int.TryParse(url[(colon + 1)..].TrimEnd('/'), out var n) ? n : null;
    }

    // Restrict the DB directory to SYSTEM + Administrators so only Administrator-level users
    // (and code running as them) can read it.
    private static void RestrictToAdmins(string dir)
    {
        // On other platforms the directory keeps whatever permissions it inherited.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var di = new DirectoryInfo(dir);
            var acl = new DirectorySecurity();
            acl.SetAccessRuleProtection(true, false);  // drop inherited ACEs from the parent
            foreach (var sid in new[] { new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) })
            {
                acl.AddAccessRule(new FileSystemAccessRule(sid,
                    FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            }
            // Replaces the whole ACL; the two Allow rules inherit down to files and subfolders
            // created inside.
            di.SetAccessControl(acl);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Warning: could not restrict permissions on '{dir}' ({ex.Message}). " +
                "The database may be readable by other local users. Fix with: icacls \"" + dir + "\" /inheritance:r /grant:r \"*S-1-5-18:(OI)(CI)F\" \"*S-1-5-32-544:(OI)(CI)F\"");
        }
    }

    /// <summary>
    /// A key holding a non-object value, such as a string, is overwritten with an empty object.
    /// </summary>
    private static JsonObject EnsureObject(JsonObject parent, string key)
    {
        if (parent[key] is JsonObject existing) return existing;
        var created = new JsonObject();
        parent[key] = created;
        return created;
    }
}
