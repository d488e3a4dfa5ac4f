namespace Stoker.Hub;

/// <summary>A managed agent summarised for the rules overview.</summary>
public record AgentRuleSummary(string Id, string Hostname, bool Online, bool Managed, int RuleCount);
