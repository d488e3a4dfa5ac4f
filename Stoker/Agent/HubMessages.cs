using System.Text.Json.Serialization;
using Stoker.Shared;

namespace Stoker.Agent;

/// <summary>The hub's answer to /api/ingest, under the names the hub sends.</summary>
public class IngestAck
{
    [JsonPropertyName("ruleVersion")]
    public long? RulesVersion { get; set; }

    [JsonPropertyName("remediationPausedUntilUtc")]
    public DateTime? RemediationPausedUntil { get; set; }
}

/// <summary>The hub-managed rule set from /api/agent-config: {version, rules}.</summary>
public class HubRules
{
    public long? Version { get; set; }
    public List<ServiceRule>? Rules { get; set; }
}
