/*
 * Applies command-line values to the Agent object of a JSON settings file. It picks the target
 * path (a config argument, or appsettings.json beside the executable) and loads it through
 * InstallArgs, with a template file also passed in. Each known option goes to an InstallArgs
 * setter that writes its matching key, and the whole document is then written back.
 */
using System.Text.Json.Nodes;
using Stoker.Shared;

namespace Stoker.Agent;

/// <summary>
/// Non-interactive configuration: writes the Agent section of appsettings.json
/// from command-line arguments.
/// </summary>
public static class ConfigWriter
{
    public static int Run(string[] args)
    {
        var a = InstallArgs.Parse(args);
        var path = a.GetValueOrDefault("config") ?? Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var template = Path.Combine(AppContext.BaseDirectory, "appsettings.template.json");

        var root = InstallArgs.LoadOrTemplate(path, template);
        // A missing Agent value, or one that is not a JSON object, is replaced by an empty object
        // so the setters below always have a target.
        if (root["Agent"] is not JsonObject agent)
        {
            agent = new JsonObject();
            root["Agent"] = agent;
        }

        InstallArgs.SetString(a, "hub-url", v => agent["HubUrl"] = v);
        InstallArgs.SetString(a, "api-key", v => agent["ApiKey"] = v);
        InstallArgs.SetString(a, "agent-name", v => agent["AgentId"] = v);
        InstallArgs.SetBool(a, "trust-cert", v => agent["TrustAnyCertificate"] = v);
        InstallArgs.SetInt(a, "sample-interval", v => agent["SampleIntervalSeconds"] = v);
        InstallArgs.SetInt(a, "report-interval", v => agent["ReportIntervalSeconds"] = v);

        // Always returns exit code 0 once the write call returns.
        InstallArgs.Write(path, root);
        Console.WriteLine($"Stoker Agent configuration written to {path}");
        return 0;
    }
}
