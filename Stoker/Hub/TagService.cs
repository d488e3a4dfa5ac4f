using System.Linq;
using Microsoft.Data.Sqlite;

namespace Stoker.Hub;

/// <summary>Tags attached to agents (a machine → many tags, a tag → many machines). The
/// console sets the authoritative list (<see cref="SetForAgent"/>); an agent may also
/// declare tags in its heartbeat (merged on best-effort side).</summary>
public class TagService
{
    private readonly Db _db;
    public TagService(Db db) => _db = db;

    /// <summary>The tags on one agent, alphabetical.</summary>
    public List<string> ForAgent(string agentId)
    {
        using var conn = _db.Open();
        using var c = conn.CreateCommand();
        c.CommandText = "SELECT tag FROM agent_tags WHERE agent_id = $id ORDER BY tag";
        c.Parameters.AddWithValue("$id", agentId);
        var list = new List<string>();
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>Every agent's tags in one query (agent id → its tags, alphabetical).</summary>
    public Dictionary<string, List<string>> All()
    {
        // Keyed by the exact id, as ForAgent matches it; the ORDER BY keeps each list alphabetical
        // as it is filled.
        var map = new Dictionary<string, List<string>>();
        using var conn = _db.Open();
        using var c = conn.CreateCommand();
        c.CommandText = "SELECT agent_id, tag FROM agent_tags ORDER BY agent_id, tag";
        using var r = c.ExecuteReader();
        while (r.Read())
        {
            var id = r.GetString(0);
            if (!map.TryGetValue(id, out var list)) map[id] = list = new List<string>();
            list.Add(r.GetString(1));
        }
        return map;
    }

    /// <summary>The tag catalog: each in-use tag with how many machines carry it.</summary>
    public List<(string Tag, int Count)> Catalog()
    {
        using var conn = _db.Open();
        using var c = conn.CreateCommand();
        c.CommandText = "SELECT tag, COUNT(*) FROM agent_tags GROUP BY tag ORDER BY tag";
        var list = new List<(string, int)>();
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add((r.GetString(0), r.GetInt32(1)));
        return list;
    }

    /// <summary>The ids of every agent carrying a tag (case-insensitive).</summary>
    public List<string> AgentsWithTag(string tag)
    {
        using var conn = _db.Open();
        using var c = conn.CreateCommand();
        // COLLATE NOCASE matches stored tags regardless of case, so "Prod" finds rows stored as
        // "prod".
        c.CommandText = "SELECT agent_id FROM agent_tags WHERE tag = $tag COLLATE NOCASE";
        c.Parameters.AddWithValue("$tag", tag);
        var list = new List<string>();
        using var r = c.ExecuteReader();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>Replace an agent's whole tag set (the console's edit) — normalized and
    /// de-duplicated; returns what was stored.</summary>
    public List<string> SetForAgent(string agentId, IEnumerable<string> tags)
    {
        var clean = Normalize(tags);
        using var conn = _db.Open();
        // Delete and inserts share one transaction, so a failure part-way leaves the old set
        // intact rather than an empty or partial one.
        using var tx = conn.BeginTransaction();
        using (var del = conn.CreateCommand())
        {
            del.CommandText = "DELETE FROM agent_tags WHERE agent_id = $id";
            del.Parameters.AddWithValue("$id", agentId);
            del.ExecuteNonQuery();
        }
        foreach (var t in clean)
        {
            using var c = conn.CreateCommand();
            // OR IGNORE tolerates a pair that already exists; after the delete this only matters
            // if the table constrains (agent_id, tag).
            c.CommandText = "INSERT OR IGNORE INTO agent_tags (agent_id, tag) VALUES ($id, $tag)";
            c.Parameters.AddWithValue("$id", agentId);
            c.Parameters.AddWithValue("$tag", t);
            c.ExecuteNonQuery();
        }
        tx.Commit();
        return clean;
    }

    /// <summary>Add tags to many agents at once (the "tag all in this group" action) — the
    /// existing tags are kept. Returns how many (agent, tag) pairs were newly added.</summary>
    public int AddToAgents(IEnumerable<string> agentIds, IEnumerable<string> tags)
    {
        var clean = Normalize(tags);
        // Nothing to add after normalizing, so no connection or transaction is opened.
        if (clean.Count == 0) return 0;
        var added = 0;
        using var conn = _db.Open();
        using var tx = conn.BeginTransaction();
        // Blank ids are skipped and the rest trimmed and deduplicated, so " a " and "a" count
        // once.
        foreach (var id in agentIds.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).Distinct())
        foreach (var t in clean)
        {
            using var c = conn.CreateCommand();
            c.CommandText = "INSERT OR IGNORE INTO agent_tags (agent_id, tag) VALUES ($id, $tag)";
            c.Parameters.AddWithValue("$id", id);
            c.Parameters.AddWithValue("$tag", t);
            // ExecuteNonQuery returns 0 when OR IGNORE skips an existing pair, so the sum counts
            // only new rows.
            added += c.ExecuteNonQuery();
        }
        tx.Commit();
        return added;
    }

    /// <summary>Merge an agent's self-declared tags into its stored set (best effort — the
    /// console-set tags stay authoritative; self-declared ones are added on top).</summary>
    public void MergeSelfDeclared(string agentId, IEnumerable<string>? tags)
    {
        if (tags == null) return;
        var clean = Normalize(tags);
        if (clean.Count == 0) return;
        // Goes through AddToAgents, so declared tags are only ever added and never remove
        // console-set ones.
        AddToAgents(new[] { agentId }, clean);
    }

    /// <summary>Drop all of an agent's tags (when the agent is decommissioned — its group
    /// assignment goes with it, so its tags should too).</summary>
    public void ClearAgent(string agentId)
    {
        using var conn = _db.Open();
        using var c = conn.CreateCommand();
        c.CommandText = "DELETE FROM agent_tags WHERE agent_id = $id";
        c.Parameters.AddWithValue("$id", agentId);
        c.ExecuteNonQuery();
    }

    /// <summary>Rename <paramref name="from"/> to <paramref name="to"/> on every agent,
    /// merging if a machine already has the target. Returns how many machine-tags changed.</summary>
    public int Rename(string from, string to)
    {
        // The target name is normalized the same way stored tags are; if it normalizes to nothing
        // (blank, or over 60 chars) the rename does nothing.
        var clean = Normalize(new[] { to }).FirstOrDefault();
        if (clean == null) return 0;
        using var conn = _db.Open();
        using (var ins = conn.CreateCommand())
        {
            // Copy first, then delete: agents already carrying the target are skipped by OR
            // IGNORE, which merges the two tags.
            ins.CommandText = @"INSERT OR IGNORE INTO agent_tags (agent_id, tag)
SELECT agent_id, $to FROM agent_tags WHERE tag = $from COLLATE NOCASE";
            ins.Parameters.AddWithValue("$to", clean);
            ins.Parameters.AddWithValue("$from", from);
            ins.ExecuteNonQuery();
        }
        using var del = conn.CreateCommand();
        // The tag <> $to guard keeps the new rows when from and to differ only in case; renaming
        // "prod" to "prod" deletes nothing and returns 0.
        del.CommandText = "DELETE FROM agent_tags WHERE tag = $from COLLATE NOCASE AND tag <> $to COLLATE NOCASE";
        del.Parameters.AddWithValue("$from", from);
        del.Parameters.AddWithValue("$to", clean);
        // The count is rows removed under the old name, which is how many machines carried it.
        return del.ExecuteNonQuery();
    }

    /// <summary>Lowercase, trimmed, spaces → hyphens, deduped, capped at 20 tags × 60 chars.</summary>
    public static List<string> Normalize(IEnumerable<string> tags) =>
        (tags ?? Enumerable.Empty<string>())
            .Select(t => (t ?? "").Trim().ToLowerInvariant().Replace(",", "").Replace(" ", "-"))
            .Where(t => t.Length is > 0 and <= 60)
            .Distinct(StringComparer.Ordinal)
            .Take(20)
            .ToList();
}
