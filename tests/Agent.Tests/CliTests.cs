/*
 * Tests the agent's command-line side: writing the Agent section of a JSON config file, switching
 * maintenance on and off, and collecting CPU, memory and disk stats. MaintenanceTests shares the
 * "agent files" collection with WorkerTests, so xUnit runs them one after another rather than in
 * parallel. It also swaps Console.Out to read what the commands print and restores it in finally.
 */
using System.Text.Json.Nodes;
using Stoker.Agent;

namespace Agent.Tests;

public class ConfigTests
{
    [Fact]
    public void Configure_writes_agent_section_and_rerun_changes_one_value()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        try
        {
            ConfigWriter.Run(["--configure", "--hub-url", "https://hub:5210", "--api-key", "K1", "--agent-name", "web-01",
                "--trust-cert", "--sample-interval", "7", "--report-interval", "30", "--config", path]);
            var agent = JsonNode.Parse(File.ReadAllText(path))!["Agent"]!;
            Assert.Equal(("https://hub:5210", "K1", "web-01", true, 7, 30),
                ((string)agent["HubUrl"]!, (string)agent["ApiKey"]!, (string)agent["AgentId"]!,
                 (bool)agent["TrustAnyCertificate"]!, (int)agent["SampleIntervalSeconds"]!, (int)agent["ReportIntervalSeconds"]!));

            // A rerun that names only the report interval must return 0 and keep every other value
            // from the first run. The expected JSON is the first result with just that one field
            // changed.
            Assert.Equal(0, ConfigWriter.Run(["--configure", "--report-interval", "60", "--config", path]));
            agent["ReportIntervalSeconds"] = 60;
            Assert.Equal(agent.ToJsonString(), JsonNode.Parse(File.ReadAllText(path))!["Agent"]!.ToJsonString());
        }
        finally { File.Delete(path); }
    }
}

[Collection("agent files")]
public class MaintenanceTests
{
    [Fact]
    public void Maintenance_start_status_stop()
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, MaintenanceState.RunCli(["maintenance", "start", "--minutes", "5"]));
            // Active gives the end of the current window. An end between 4.9 and 5 minutes from
            // now allows for the time spent between the start command and this check.
            Assert.InRange(MaintenanceState.Load().Active(DateTime.UtcNow)!.Value,
                DateTime.UtcNow.AddMinutes(4.9), DateTime.UtcNow.AddMinutes(5));
            MaintenanceState.RunCli(["maintenance", "status"]);
            Assert.Contains("Maintenance on until", output.ToString());

            Assert.Equal(0, MaintenanceState.RunCli(["maintenance", "stop"]));
            Assert.False(File.Exists(MaintenanceState.Path));
            MaintenanceState.RunCli(["maintenance", "status"]);
            // Output accumulates everything printed so far, so EndsWith checks only the latest
            // status line.
            Assert.EndsWith("Maintenance off." + Environment.NewLine, output.ToString());

            // a flag file that can't be written fails the command instead of reporting maintenance on
            Directory.CreateDirectory(MaintenanceState.Path);
            // A directory at the flag file's path makes the write fail, so the start must throw
            // instead of printing its confirmation.
            Assert.ThrowsAny<SystemException>(() => MaintenanceState.RunCli(["maintenance", "start"]));
            Assert.DoesNotContain("Maintenance on for 60 min", output.ToString());
        }
        finally
        {
            Console.SetOut(console);
            // The directory is removed even when an assertion failed, so later tests in the
            // collection find nothing at the flag path.
            if (Directory.Exists(MaintenanceState.Path)) Directory.Delete(MaintenanceState.Path);
        }
    }
}

public class StatsTests
{
    [Fact]
    public void Collects_memory_disks_and_cpu_from_second_call()
    {
        var collector = new SystemStatsCollector();
        // The first Collect has no earlier sample to compare against and reports 0 CPU. The 300 ms
        // busy loop that follows gives the second call load it can measure.
        Assert.Equal(0, collector.Collect().CpuPercent);
        var busyUntil = DateTime.UtcNow.AddMilliseconds(300);
        while (DateTime.UtcNow < busyUntil) { }
        var stats = collector.Collect();

        Assert.InRange(stats.CpuPercent, 0.1, 100);
        // Used memory must be at least 1 MB and at least 1 MB below the total.
        Assert.InRange(stats.MemUsedMb, 1, stats.MemTotalMb - 1);
        // This expects a disk named "/", as on Unix-like systems.
        Assert.Contains(stats.Disks, d => d.Name == "/" && d.TotalGb > 0);
    }
}
