namespace Stoker.Agent;

public class AgentOptions
{
    /// <summary>Hub URL, e.g. https://hub.example.com or http://localhost:5210.</summary>
    public string HubUrl { get; set; } = "http://localhost:5210";

    /// <summary>API key shown in the hub Agents page when this agent was registered.</summary>
    public string ApiKey { get; set; } = "";

    /// <summary>
    /// Written by --configure from the agent-name argument.
    /// </summary>
    public string? AgentId { get; set; }

    /// <summary>Dev only: accept self-signed hub certificates.</summary>
    public bool TrustAnyCertificate { get; set; }

    /// <summary>
    /// Both intervals are in seconds; nothing here validates them, so zero or negative values pass
    /// through unchanged.
    /// </summary>
    public int SampleIntervalSeconds { get; set; } = 5;
    public int ReportIntervalSeconds { get; set; } = 15;

    public List<string> Tags { get; set; } = new();
    public List<Shared.ServiceRule> Services { get; set; } = new();
}
