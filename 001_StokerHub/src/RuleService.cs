using Stoker.Shared;

namespace Stoker.Hub;

/// <summary>Hub-managed service rules per agent, versioned in agent_rules.</summary>
public class RuleService
{
    private readonly Db _db;
    private readonly EventService _events;

    public RuleService(Db db, EventService events)
    {
        _db = db;
        _events = events;
    }

    public (long Version, List<ServiceRule> Rules) Save(string agentId, List<ServiceRule> rules, string author, string note = "") => throw new NotImplementedException();
    public List<ServiceRule> Load(string agentId) => throw new NotImplementedException();
    public List<AgentRuleSummary> ListAgents() => throw new NotImplementedException();
    public static List<ServiceRule> Normalize(List<ServiceRule> rules) => throw new NotImplementedException();
    public static List<ServiceRule> Merge(List<ServiceRule> current, List<ServiceRule> sent) => throw new NotImplementedException();
}
