/*
 * Stores each agent's hub-managed service rules as one JSON row in agent_rules, with a version
 * that rises by one on every save. Rules can be read back per agent or summarised for all agents.
 * Save normalises the list before writing, so stored names are trimmed and unique regardless of
 * case, and then records an info event with the new version and the author. Normalize and Merge
 * work only on lists, and Merge lays a second list over a first by name.
 */
using System.Text.Json;
using Stoker.Shared;

namespace Stoker.Hub;

/// <summary>Hub-managed service rules per agent, versioned in agent_rules.</summary>
public class RuleService
{
    private readonly Db _db;
    private readonly EventService _events;

    // camelCase, as /api/agent-config hands the stored text to the agent unchanged
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public RuleService(Db db, EventService events)
    {
        _db = db;
        _events = events;
    }

    /// <summary>
    /// Normalize trims the Name of the passed rule objects in place, and the returned list holds
    /// those same objects.
    /// </summary>
    public (long Version, List<ServiceRule> Rules) Save(string agentId, List<ServiceRule> rules, string author, string note = "")
    {
        var normalized = Normalize(rules);
        long version;
        using (var conn = _db.Open())
        using (var cmd = conn.CreateCommand())
        {
            // one statement, so two saves at once can't hand out the same version
            cmd.CommandText = """
                INSERT INTO agent_rules (agent_id, version, rules) VALUES ($id, 1, $rules)
                ON CONFLICT(agent_id) DO UPDATE SET version = version + 1, rules = $rules
                RETURNING version
                """;
            cmd.Parameters.AddWithValue("$id", agentId);
            cmd.Parameters.AddWithValue("$rules", JsonSerializer.Serialize(normalized, Json));
            // A first save inserts version 1. Each later save hits the conflict on agent_id and
            // returns the old version plus one, so a row at version 2 becomes 3.
            version = Convert.ToInt64(cmd.ExecuteScalar());
        }
        // The note is appended directly after the author with no separator, so any spacing or
        // punctuation must come with the note itself.
        _events.Record("agent:" + agentId, EventSeverity.Info, "agent.config",
            $"Hub-managed rules for '{agentId}' set to v{version} ({normalized.Count} rule(s)) by {author}{note}.");
        return (version, normalized);
    }

    public List<ServiceRule> Load(string agentId)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT rules FROM agent_rules WHERE agent_id = $id";
        cmd.Parameters.AddWithValue("$id", agentId);
        // Both a missing row and a stored JSON null produce an empty list.
        return cmd.ExecuteScalar() is string text
            ? JsonSerializer.Deserialize<List<ServiceRule>>(text, Json) ?? new List<ServiceRule>()
            : new List<ServiceRule>();
    }

    public List<AgentRuleSummary> ListAgents()
    {
        var list = new List<AgentRuleSummary>();
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // The LEFT JOIN keeps agents that have no rules row; for them the fourth column is 0, and
        // COALESCE turns the null rule count into 0.
        cmd.CommandText = """
            SELECT a.id, a.hostname, a.online, r.agent_id IS NOT NULL, COALESCE(json_array_length(r.rules), 0)
            FROM agents a LEFT JOIN agent_rules r ON r.agent_id = a.id ORDER BY a.id
            """;
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new AgentRuleSummary(r.GetString(0), r.GetString(1), r.GetInt64(2) == 1, r.GetInt64(3) == 1, r.GetInt32(4)));
        return list;
    }

    /// <summary>Names trimmed, blank ones dropped; of rules sharing a name (any case) the last sent wins.</summary>
    public static List<ServiceRule> Normalize(List<ServiceRule> rules)
    {
        var result = new List<ServiceRule>();
        foreach (var rule in rules)
        {
            if (string.IsNullOrWhiteSpace(rule.Name)) continue;
            rule.Name = rule.Name.Trim();
            // Removing any earlier rule with the same name before adding keeps the last one sent,
            // in the later position. For example, names ' a ', 'B', 'A' end up as 'B', 'A'.
            result.RemoveAll(x => x.Name.Equals(rule.Name, StringComparison.OrdinalIgnoreCase));
            result.Add(rule);
        }
        return result;
    }

    /// <summary>The current rules with the sent ones laid over them by name; a sent rule wins.</summary>
    public static List<ServiceRule> Merge(List<ServiceRule> current, List<ServiceRule> sent)
    {
        // Merge neither trims nor de-duplicates the sent list, and it keeps the remaining current
        // rules in their order ahead of the sent ones. For example, current a, b with sent B gives
        // a, B.
        var result = current.Where(c => !sent.Any(s => s.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase))).ToList();
        result.AddRange(sent);
        return result;
    }
}
