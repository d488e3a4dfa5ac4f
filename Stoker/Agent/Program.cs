/*
 * Startup has three exclusive paths. --configure writes settings and exits. A maintenance command
 * runs and exits. Otherwise the app hosts Worker as a Windows service, with AgentOptions bound
 * from the Agent configuration section.
 */
using Stoker.Agent;

if (args.Contains("--configure"))
{
    Environment.ExitCode = ConfigWriter.Run(args);
    return;
}

if (MaintenanceState.RunCli(args) is { } cli)
{
    Environment.ExitCode = cli;
    return;
}

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "Stoker Agent");

builder.Services.Configure<AgentOptions>(builder.Configuration.GetSection("Agent"));

builder.Services.AddHostedService<Worker>();

var host = builder.Build();
host.Run();
