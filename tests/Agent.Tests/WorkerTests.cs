/*
 * Runs the built agent as a separate process, aimed at a local port where nothing is listening,
 * and waits for two failed sends. It then listens on that port and checks that the next report
 * goes to /api/ingest and still carries the service.notfound event queued while the hub was down.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Agent.Tests;

[Collection("agent files")]
public class WorkerTests
{
    [Fact]
    public async Task Agent_keeps_events_queued_while_hub_is_down_and_retries()
    {
        // Listening on port 0 lets the OS pick a free port, which is released straight away for
        // the agent to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var hubUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();

        var psi = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Stoker.Agent.dll")])
            { RedirectStandardOutput = true, WorkingDirectory = Path.GetTempPath() };
        // Double underscores in environment variable names map to nested configuration keys, so
        // these set Agent:HubUrl, the sample interval and the first rule's Name.
        psi.Environment["Agent__HubUrl"] = hubUrl;
        psi.Environment["Agent__SampleIntervalSeconds"] = "1";
        psi.Environment["Agent__Services__0__Name"] = "no-such-svc";
        using var agent = Process.Start(psi)!;
        try
        {
            // Two failed sends: the first report and the retry on the next tick.
            for (var failures = 0; failures < 2;)
                if ((await agent.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)))!.Contains("Could not reach hub"))
                    failures++;

            using var hub = new HttpListener { Prefixes = { hubUrl } };
            hub.Start();
            // The wait is capped at 30 s so a silent agent fails the test instead of hanging it.
            var request = await hub.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
            var body = await new StreamReader(request.Request.InputStream).ReadToEndAsync();
            request.Response.Close();
            Assert.Equal("/api/ingest", request.Request.Url!.AbsolutePath);
            Assert.Contains("\"type\":\"service.notfound\"", body);
        }
        finally { agent.Kill(true); }
    }
}
