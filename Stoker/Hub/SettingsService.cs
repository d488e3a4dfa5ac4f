/*
 * Keeps alert, general and disk settings, HTTP monitors and API keys in SQLite, and caches the
 * settings objects and the check list in memory for readers. The constructor seeds the database
 * from configuration once and then loads each cached value. Save methods write to the database
 * first and then swap the cached reference under a lock. Any check edit reloads the whole list and
 * increments a version counter. API keys are stored only as SHA-256 hashes, and the SMTP password
 * is DPAPI-encrypted on Windows when stored and masked when shown.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace Stoker.Hub;

/// <summary>
/// General settings, monitors and alert configuration, kept in SQLite so they can be
/// edited from the dashboard. Seeded once from appsettings on first start.
/// </summary>
public class SettingsService
{
    private readonly Db _db;
    /// <summary>
    /// Guards only the cached references and the version counter. Database writes happen outside
    /// it.
    /// </summary>
    private readonly object _lock = new();
    private AlertOptions _alerts = new();
    private GeneralSettings _general = new();
    private DiskSettings _disk = new();
    /// <summary>
    /// Always replaced as a whole list and never changed in place, so a reference handed out
    /// earlier stays stable.
    /// </summary>
    private List<StoredCheck> _checks = new();
    private int _checksVersion;

    /// <summary>Placeholder returned to the UI instead of the stored SMTP password.</summary>
    public const string SecretMask = "********";

    /// <summary>Prefix marking an SMTP password as DPAPI-protected (Windows only).</summary>
    private const string ProtectedPrefix = "dpapi:";

    public SettingsService(Db db, IOptions<HubOptions> seed)
    {
        // Seeding must run before the loads below, so that a first start reads the rows it has
        // just written.
        _db = db;
        SeedIfEmpty(seed.Value);

        // A missing row falls back to defaults rather than null, so callers can read these
        // properties without null checks.
        _alerts = Load<AlertOptions>("alerts") ?? new AlertOptions();
        // The cached copy holds the decrypted password. If decryption fails, the password becomes
        // null.
        if (_alerts.Smtp is { } smtp) smtp.Password = UnprotectSecret(smtp.Password);
        _general = Load<GeneralSettings>("general") ?? new GeneralSettings();
        _disk = Load<DiskSettings>("disk") ?? new DiskSettings();
        _checks = LoadChecks();
    }

    /// <summary>
    /// Each getter returns the cached object itself. The lock guarantees a current reference, not a
    /// snapshot of the object's contents.
    /// </summary>
    public AlertOptions Alerts { get { lock (_lock) return _alerts; } }
    public GeneralSettings General { get { lock (_lock) return _general; } }
    public DiskSettings Disk { get { lock (_lock) return _disk; } }
    public IReadOnlyList<StoredCheck> Checks { get { lock (_lock) return _checks; } }

    /// <summary>Incremented whenever the check list changes, so agents know to refresh.</summary>
    public int ChecksVersion { get { lock (_lock) return _checksVersion; } }

    /// <summary>Alert settings with the SMTP password masked, safe to send to the UI.</summary>
    public AlertOptions AlertsForDisplay
    {
        get
        {
            var a = Alerts;
            // When there is no password to hide, the cached object is returned directly.
            if (a.Smtp is null || string.IsNullOrEmpty(a.Smtp.Password)) return a;
            // A new object is built so the cached instance keeps the real password. Any property
            // added to AlertOptions or SmtpOptions must be copied here as well.
            return new AlertOptions
            {
                MinSeverity = a.MinSeverity,
                RepeatMinutes = a.RepeatMinutes,
                NotifyOnRecovery = a.NotifyOnRecovery,
                Webhook = a.Webhook,
                Smtp = new SmtpOptions
                {
                    Host = a.Smtp.Host,
                    Port = a.Smtp.Port,
                    UseSsl = a.Smtp.UseSsl,
                    From = a.Smtp.From,
                    To = a.Smtp.To,
                    Username = a.Smtp.Username,
                    Password = SecretMask,
                },
            };
        }
    }

    public void SaveAlerts(AlertOptions alerts)
    {
        // The masked placeholder means "keep existing secret".
        if (alerts.Smtp is not null && alerts.Smtp.Password == SecretMask)
            alerts.Smtp.Password = Alerts.Smtp?.Password;

        // Only the stored copy is encrypted. The cached object below keeps the plaintext for
        // sending mail.
        var stored = CloneWithProtectedPassword(alerts);
        Store("alerts", stored);
        // The cache is updated only after Store returns, so a failed write leaves the previous
        // settings in effect.
        lock (_lock) _alerts = alerts;
    }

    public void SaveGeneral(GeneralSettings general)
    {
        // Written exactly as given, with no range checks on the values.
        Store("general", general);
        lock (_lock) _general = general;
    }

    public void SaveDisk(DiskSettings disk)
    {
        Store("disk", disk);
        lock (_lock) _disk = disk;
    }

    public StoredCheck UpsertCheck(StoredCheck check)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // An Id of 0 means a new check, and any other Id updates that row.
        if (check.Id == 0)
        {
            // last_insert_rowid in the same command returns the new row's id to ExecuteScalar.
            cmd.CommandText = """
                INSERT INTO checks (name, url, interval_s, timeout_s, expected_status, keyword, cert_warn_days, enabled, alerts, failure_threshold, agent_id)
                VALUES ($n, $u, $i, $t, $es, $k, $c, $e, $a, $ft, $ag);
                SELECT last_insert_rowid();
                """;
        }
        else
        {
            cmd.CommandText = """
                UPDATE checks SET name=$n, url=$u, interval_s=$i, timeout_s=$t, expected_status=$es,
                    keyword=$k, cert_warn_days=$c, enabled=$e, alerts=$a, failure_threshold=$ft,
                    agent_id=$ag WHERE id=$id;
                SELECT $id;
                """;
            cmd.Parameters.AddWithValue("$id", check.Id);
        }
        cmd.Parameters.AddWithValue("$n", check.Name);
        cmd.Parameters.AddWithValue("$u", check.Url);
        cmd.Parameters.AddWithValue("$i", check.IntervalSeconds);
        cmd.Parameters.AddWithValue("$t", check.TimeoutSeconds);
        cmd.Parameters.AddWithValue("$es", check.ExpectedStatus ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$k", check.Keyword ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$c", check.CertWarnDays);
        cmd.Parameters.AddWithValue("$e", check.Enabled ? 1 : 0);
        cmd.Parameters.AddWithValue("$a", check.Alerts ? 1 : 0);
        // Stored as at least 1, so 0 or -3 are saved as 1. The returned object keeps the caller's
        // original value, but the reloaded list shows 1.
        cmd.Parameters.AddWithValue("$ft", Math.Max(1, check.FailureThreshold));
        // A blank agent id is stored as NULL, and any other value is trimmed first.
        cmd.Parameters.AddWithValue("$ag", string.IsNullOrWhiteSpace(check.AgentId) ? DBNull.Value : check.AgentId.Trim());

        // The id is written back into the caller's object, so callers receive the same instance
        // with its database id.
        check.Id = Convert.ToInt64(cmd.ExecuteScalar());
        ReloadChecks();
        return check;
    }

    public bool DeleteCheck(long id)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM checks WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        var removed = cmd.ExecuteNonQuery() > 0;
        // The list is reloaded only when a row was actually removed, so deleting an unknown id
        // leaves ChecksVersion unchanged.
        if (removed) ReloadChecks();
        return removed;
    }

    public bool IsValidApiKey(string key)
    {
        // Keys are matched by hash, and revoked keys never match. This method ignores agent
        // binding.
        var hash = HashKey(key);
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM api_keys WHERE key_hash = $h AND revoked = 0";
        cmd.Parameters.AddWithValue("$h", hash);
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>Outcome of authorising an agent for a key.</summary>
    public enum AgentAuth { Invalid, Ok, WrongAgent }

    /// <summary>
    /// Checks an agent's key and binds it to the agent the first time it is used. After
    /// that, only the same agent may authenticate with the key.
    /// </summary>
    public AgentAuth AuthorizeAgent(string key, string agentId)
    {
        // A blank agent id is rejected before the database is touched, so it can never bind a key.
        if (string.IsNullOrWhiteSpace(agentId)) return AgentAuth.Invalid;

        var hash = HashKey(key);
        using var conn = _db.Open();

        long id;
        bool allowShared;
        string? bound;
        using (var find = conn.CreateCommand())
        {
            find.CommandText = "SELECT id, allow_shared, bound_agent_id FROM api_keys WHERE key_hash = $h AND revoked = 0";
            find.Parameters.AddWithValue("$h", hash);
            using var r = find.ExecuteReader();
            // An unknown or revoked key gives Invalid.
            if (!r.Read()) return AgentAuth.Invalid;
            id = r.GetInt64(0);
            allowShared = r.GetInt64(1) == 1;
            bound = r.IsDBNull(2) ? null : r.GetString(2);
        }

        // Shared keys skip binding entirely and never record an agent.
        if (allowShared) return AgentAuth.Ok;

        if (bound is not null)
            return string.Equals(bound, agentId, StringComparison.OrdinalIgnoreCase)
                ? AgentAuth.Ok : AgentAuth.WrongAgent;

        // First real use claims the key. The WHERE guard makes this atomic if two agents race.
        using (var claim = conn.CreateCommand())
        {
            claim.CommandText = "UPDATE api_keys SET bound_agent_id = $a WHERE id = $id AND bound_agent_id IS NULL";
            claim.Parameters.AddWithValue("$a", agentId);
            claim.Parameters.AddWithValue("$id", id);
            // Exactly one changed row means this call made the binding.
            if (claim.ExecuteNonQuery() == 1) return AgentAuth.Ok;
        }

        // No row changed, so another caller bound the key between the read and the update.
        // Re-reading lets the same agent racing itself still get Ok.
        using (var recheck = conn.CreateCommand())
        {
            recheck.CommandText = "SELECT bound_agent_id FROM api_keys WHERE id = $id";
            recheck.Parameters.AddWithValue("$id", id);
            var current = recheck.ExecuteScalar() as string;
            return string.Equals(current, agentId, StringComparison.OrdinalIgnoreCase)
                ? AgentAuth.Ok : AgentAuth.WrongAgent;
        }
    }

    public (long Id, string Key) CreateApiKey(string name)
    {
        // 24 random bytes encode to 32 Base64 characters with no padding, giving a 36-character
        // key. Replacing '+' and '/' leaves only letters and digits after the prefix.
        var key = "stk_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
            .Replace('+', 'a').Replace('/', 'b').TrimEnd('=');
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO api_keys (name, key_hash, created, revoked) VALUES ($n, $h, $c, 0);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$n", name);
        // Only the hash is stored, so the plaintext key returned here cannot be recovered later.
        cmd.Parameters.AddWithValue("$h", HashKey(key));
        cmd.Parameters.AddWithValue("$c", Db.Iso(DateTime.UtcNow));
        var id = Convert.ToInt64(cmd.ExecuteScalar());
        return (id, key);
    }

    public bool RevokeApiKey(long id)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE api_keys SET revoked = 1 WHERE id = $id AND revoked = 0";
        cmd.Parameters.AddWithValue("$id", id);
        // Returns false for an unknown id or a key that is already revoked.
        return cmd.ExecuteNonQuery() > 0;
    }

    public List<object> ListApiKeys()
    {
        var result = new List<object>();
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // The key hashes are not selected, so listings never expose them.
        cmd.CommandText = "SELECT id, name, created, revoked, bound_agent_id, allow_shared FROM api_keys ORDER BY id";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            result.Add(new
            {
                Id = r.GetInt64(0),
                Name = r.GetString(1),
                Created = r.GetString(2),
                Revoked = r.GetInt64(3) == 1,
                Bound = r.IsDBNull(4) ? (string?)null : r.GetString(4),
                AllowShared = r.GetInt64(5) == 1,
            });
        return result;
    }

    // Admin password hash, stored raw rather than as JSON.
    public string? GetPasswordHash() => LoadRaw("admin_password");
    /// <summary>
    /// This value shares the settings table with the JSON entries and the keys used by GetValue and
    /// SetValue, which all form one key space.
    /// </summary>
    public void SetPasswordHash(string hash) => StoreRaw("admin_password", hash);

    /// <summary>Reads an arbitrary raw setting.</summary>
    public string? GetValue(string key) => LoadRaw(key);

    /// <summary>Writes an arbitrary raw setting.</summary>
    public void SetValue(string key, string value) => StoreRaw(key, value);

    /// <summary>Removes an arbitrary setting.</summary>
    public void DeleteValue(string key)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM settings WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        // Removing a key that does not exist is not an error.
        cmd.ExecuteNonQuery();
    }

    private static string HashKey(string key) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)));

    private void ReloadChecks()
    {
        lock (_lock)
        {
            // The list is read and swapped whole under the lock, so a slower reload can't put back
            // an older list, and readers holding the old list never see it change.
            _checks = LoadChecks();
            // Bumped on every reload, including seeding, so agents comparing versions will
            // refresh.
            _checksVersion++;
        }
    }

    private List<StoredCheck> LoadChecks()
    {
        var list = new List<StoredCheck>();
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // The list is ordered by name for display, and nullable columns map to null properties.
        cmd.CommandText = "SELECT id, name, url, interval_s, timeout_s, expected_status, keyword, cert_warn_days, enabled, alerts, failure_threshold, agent_id FROM checks ORDER BY name";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new StoredCheck
            {
                Id = r.GetInt64(0),
                Name = r.GetString(1),
                Url = r.GetString(2),
                IntervalSeconds = r.GetInt32(3),
                TimeoutSeconds = r.GetInt32(4),
                ExpectedStatus = r.IsDBNull(5) ? null : r.GetInt32(5),
                Keyword = r.IsDBNull(6) ? null : r.GetString(6),
                CertWarnDays = r.GetInt32(7),
                Enabled = r.GetInt64(8) == 1,
                Alerts = r.GetInt64(9) == 1,
                FailureThreshold = r.GetInt32(10),
                AgentId = r.IsDBNull(11) ? null : r.GetString(11),
            });
        return list;
    }

    /// <summary>On first start, import the appsettings seed into the database.</summary>
    private void SeedIfEmpty(HubOptions seed)
    {
        // The "seeded" row is the only marker checked. Deleting it would make the next start
        // import the seed again and insert duplicate checks and keys.
        if (LoadRaw("seeded") is not null) return;

        // The marker is written before anything else, so a seed that stops partway is not repeated
        // on the next start.
        StoreRaw("seeded", Db.Iso(DateTime.UtcNow));
        Store("alerts", seed.Alerts);
        // Only these two fields come from the seed. The retention days keep their class defaults.
        Store("general", new GeneralSettings
        {
            AgentOfflineAfterSeconds = seed.AgentOfflineAfterSeconds,
            MetricRetentionHours = seed.MetricRetentionHours,
        });
        foreach (var c in seed.HttpChecks)
            UpsertCheck(new StoredCheck
            {
                Name = c.Name,
                Url = c.Url,
                IntervalSeconds = c.IntervalSeconds,
                TimeoutSeconds = c.TimeoutSeconds,
                ExpectedStatus = c.ExpectedStatus,
                Keyword = c.Keyword,
                CertWarnDays = c.CertWarnDays,
                FailureThreshold = c.FailureThreshold,
            });
        // Blank entries are skipped. Each remaining key is hashed and inserted over its own
        // connection, with no duplicate check.
        foreach (var key in seed.ApiKeys.Where(k => !string.IsNullOrWhiteSpace(k)))
        {
            using var conn = _db.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO api_keys (name, key_hash, created, revoked) VALUES ('seeded from appsettings', $h, $c, 0)";
            cmd.Parameters.AddWithValue("$h", HashKey(key));
            cmd.Parameters.AddWithValue("$c", Db.Iso(DateTime.UtcNow));
            cmd.ExecuteNonQuery();
        }
    }

    // ----- secret protection -----

    /// <summary>
    /// Encrypts a secret with DPAPI on Windows so it never sits in the database as
    /// plaintext. On other platforms, or if protection fails, it is stored as-is.
    /// </summary>
    private static string? ProtectSecret(string? plain)
    {
        if (string.IsNullOrEmpty(plain) || !OperatingSystem.IsWindows()) return plain;
        try
        {
            // LocalMachine scope ties the ciphertext to this machine rather than to one user. A
            // database copied to another machine cannot decrypt the password.
            var protectedBytes = ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.LocalMachine);
            // For example, "secret" is stored as "dpapi:" followed by the Base64 of the protected
            // bytes, which UnprotectSecret recognises by that prefix.
            return ProtectedPrefix + Convert.ToBase64String(protectedBytes);
        }
        catch { return plain; }
    }

    /// <summary>Reverses <see cref="ProtectSecret"/>. Unprotected values pass through.</summary>
    private static string? UnprotectSecret(string? stored)
    {
        // Values without the prefix, such as passwords stored on non-Windows hosts, pass through
        // unchanged.
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
            return stored;
        // A protected value read on another platform yields null rather than returning ciphertext
        // as a password.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var bytes = Convert.FromBase64String(stored[ProtectedPrefix.Length..]);
            var plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.LocalMachine);
            return System.Text.Encoding.UTF8.GetString(plain);
        }
        catch { return null; }
    }

    private static AlertOptions CloneWithProtectedPassword(AlertOptions a)
    {
        // The same object is returned when there is no password, so the stored copy and the cache
        // are then shared.
        if (a.Smtp is null || string.IsNullOrEmpty(a.Smtp.Password)) return a;
        // This must list the same properties as AlertsForDisplay. Any property missing here would
        // be dropped from the stored JSON.
        return new AlertOptions
        {
            MinSeverity = a.MinSeverity,
            RepeatMinutes = a.RepeatMinutes,
            NotifyOnRecovery = a.NotifyOnRecovery,
            Webhook = a.Webhook,
            Smtp = new SmtpOptions
            {
                Host = a.Smtp.Host,
                Port = a.Smtp.Port,
                UseSsl = a.Smtp.UseSsl,
                From = a.Smtp.From,
                To = a.Smtp.To,
                Username = a.Smtp.Username,
                Password = ProtectSecret(a.Smtp.Password),
            },
        };
    }

    private T? Load<T>(string key) where T : class
    {
        var raw = LoadRaw(key);
        // Returns null for a missing row, which callers replace with defaults. The default
        // serializer options here match those used by Store.
        return raw is null ? null : System.Text.Json.JsonSerializer.Deserialize<T>(raw);
    }

    private void Store(string key, object value) =>
        StoreRaw(key, System.Text.Json.JsonSerializer.Serialize(value));

    private string? LoadRaw(string key)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        // A missing row makes ExecuteScalar return null, which "as string" passes through as null.
        return cmd.ExecuteScalar() as string;
    }

    private void StoreRaw(string key, string value)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // The upsert replaces the value on an existing key instead of failing with a duplicate-key
        // error.
        cmd.CommandText = "INSERT INTO settings (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = $v";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }
}
