/*
 * Decides which tier the hub runs under. A stored license key wins if it verifies offline against
 * the embedded ECDSA public key. Otherwise a 30-day trial runs from an anchor date, and after that
 * a one-agent free tier applies. The constructor fixes the trial anchor once, using the settings
 * and the oldest event or metric timestamp, and loads any saved key. Status, Activate and Remove
 * share the cached license under one lock, and Activate persists a key only after TryParse accepts
 * it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Stoker.Hub;

public class LicensePayload
{
    public string Id { get; set; } = "";
    public string To { get; set; } = "";
    public string Edition { get; set; } = "";
    public int MaxAgents { get; set; }
    public DateTime IssuedUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
}

public class LicenseStatus
{
    public string State { get; set; } = ""; // Free | Trial | Licensed | LicenseExpired
    public string Edition { get; set; } = "";
    public string? LicensedTo { get; set; }
    public int MaxAgents { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public int? TrialDaysLeft { get; set; }
}

/// <summary>
/// Offline license verification (ECDSA P-256, public key below) plus the 30-day
/// trial clock. The trial clock is anchored to the oldest row in the database.
/// </summary>
public class LicenseService
{
    const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEJMPQH3hvLpAjv3J/qcEq+Pfuy0E1uwERNw1+5lnG7jadhe6pP4y1Iw1LbOk55xgBOUN2wMtpsyLAlNS14CxBAg==";
    const int FreeTierAgents = 1;
    const int TrialDays = 30;

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    // The trial marker is re-anchored whenever an old row outlives it (deleting the DB
    // must not reset the clock) — so it is HMAC-signed with this fixed key.
    static readonly byte[] TrialSigKey =
        Encoding.UTF8.GetBytes("TRIAL_SIGNING_KEY_PLACEHOLDER");

    readonly SettingsService _settings;
    readonly DateTime _trialStart;
    /// <summary>
    /// Null when no valid key is stored; it is read and replaced only under _lock.
    /// </summary>
    LicensePayload? _license;
    readonly object _lock = new();

    public LicenseService(SettingsService settings, Db db)
    {
        _settings = settings;
        _trialStart = LoadTrialStart(db);
        // A stored key that no longer verifies is ignored without error, leaving the hub on trial
        // or free terms while the setting itself stays in place.
        if (_settings.GetValue("license") is { } key && TryParse(key, out var license, out _))
            _license = license;
    }

    static string Sign(string value) => Convert.ToHexString(
        HMACSHA256.HashData(TrialSigKey, Encoding.UTF8.GetBytes(value)));

    DateTime LoadTrialStart(Db db)
    {
        var stamp = _settings.GetValue("trial_start");
        var sig = _settings.GetValue("trial_start_sig");
        using (var conn = db.Open())
        using (var cmd = conn.CreateCommand())
        {
            // The outer MIN skips the NULL from an empty table, so oldest is null only when both
            // tables are empty or the value is not returned as a string.
            cmd.CommandText = "SELECT MIN(ts) FROM (SELECT MIN(ts) AS ts FROM events UNION ALL SELECT MIN(ts) FROM metrics)";
            var oldest = cmd.ExecuteScalar() as string;

            // Anchor = earliest observed data. If that moves BACKWARDS (data was deleted and an
            // older row came in), re-anchor to it: deleting the DB must not reset the 30 days.
            var genuine = stamp != null && sig != null && sig == Sign(stamp);
            var anchor = stamp ?? Db.Iso(DateTime.UtcNow);
            // The ordinal text comparison stands in for a time comparison, so it relies on both
            // strings sharing one ISO layout.
            if (oldest != null && string.CompareOrdinal(oldest, anchor) < 0) anchor = oldest;

            // Rewrites the anchor and a fresh signature whenever the stamp or signature is
            // missing, the signature does not match, or the anchor moved earlier.
            if (!genuine || anchor != stamp)
            {
                // First run, missing/invalid signature, or an older row: (re)anchor and re-sign.
                _settings.SetValue("trial_start", anchor);
                _settings.SetValue("trial_start_sig", Sign(anchor));
            }

            // RoundtripKind keeps the kind encoded in the stamp string instead of converting it to
            // local time.
            return DateTime.Parse(anchor, null, System.Globalization.DateTimeStyles.RoundtripKind);
        }
    }

    public LicenseStatus Status()
    {
        lock (_lock)
        {
            if (_license is not null)
            {
                // A license without ExpiresUtc never expires; an expired one keeps its holder and
                // edition but drops to the free agent limit.
                var expired = _license.ExpiresUtc is { } e && e < DateTime.UtcNow;
                return new LicenseStatus
                {
                    State = expired ? "LicenseExpired" : "Licensed",
                    Edition = _license.Edition,
                    LicensedTo = _license.To,
                    MaxAgents = expired ? FreeTierAgents : _license.MaxAgents,
                    ExpiresUtc = _license.ExpiresUtc
                };
            }
            // Elapsed days are floored: 0.9 days gives 30 left, 29.5 gives 1, and 30.0 gives 0,
            // which falls through to Free.
            var daysLeft = TrialDays - (int)Math.Floor((DateTime.UtcNow - _trialStart).TotalDays);
            if (daysLeft > 0)
                return new LicenseStatus
                {
                    State = "Trial",
                    Edition = "Trial",
                    MaxAgents = int.MaxValue,
                    TrialDaysLeft = daysLeft
                };
            return new LicenseStatus { State = "Free", Edition = "Free", MaxAgents = FreeTierAgents };
        }
    }

    /// <summary>Returns null on success, or an error message.</summary>
    public string? Activate(string key)
    {
        // Validation happens before taking the lock, so a rejected key leaves the stored license
        // untouched.
        if (!TryParse(key, out var license, out var error)) return error;
        lock (_lock)
        {
            // The trimmed form is stored, which is the same text TryParse trims and reads back at
            // startup.
            _settings.SetValue("license", key.Trim());
            _license = license;
        }
        return null;
    }

    public void Remove()
    {
        lock (_lock)
        {
            _settings.DeleteValue("license");
            _license = null;
        }
    }

    static bool TryParse(string key, out LicensePayload license, out string? error)
    {
        byte[] B64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores the '=' padding that base64url drops. For length 10, 10 % 4 = 2 and (4 - 2)
            // % 4 = 2, so two '=' are added; length 12 gets none.
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
        license = null!;
        error = null;
        try
        {
            key = key.Trim();
            if (!key.StartsWith("STOKER-", StringComparison.Ordinal))
            {
                error = "Not a Stoker license key.";
                return false;
            }
            // After the prefix there must be exactly a payload and a signature separated by one
            // dot; the signature covers the decoded payload bytes.
            var parts = key["STOKER-".Length..].Split('.');
            if (parts.Length != 2)
            {
                error = "Malformed license key.";
                return false;
            }
            var payload = B64Url(parts[0]);
            var signature = B64Url(parts[1]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            // By default VerifyData expects the fixed-length r||s signature form, not DER.
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            {
                error = "Invalid license signature.";
                return false;
            }
            license = JsonSerializer.Deserialize<LicensePayload>(payload, Json)!;
            // Even a correctly signed payload is rejected if it grants fewer than one agent.
            if (license is null || license.MaxAgents < 1)
            {
                error = "Malformed license payload.";
                return false;
            }
            return true;
        }
        catch
        {
            // Any base64, key-import or JSON exception lands here and gets this single generic
            // message.
            error = "Could not read the license key. Check for missing characters.";
            return false;
        }
    }
}
