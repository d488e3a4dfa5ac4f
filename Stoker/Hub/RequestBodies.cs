/*
 * Immutable records give the shapes of the request bodies the hub accepts. Only WindowBody carries
 * logic: it converts itself into a MaintenanceWindow.
 */
using System.Diagnostics.Eventing.Reader;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using Stoker.Hub;
using Stoker.Shared;

/// <summary>
/// Mode is a free string, and nothing here checks its value. An empty AgentIds list passes through
/// as it is.
/// </summary>
internal record BulkRulesBody(List<ServiceRule> Rules, List<string> AgentIds, string Mode);
internal record TagsBody(List<string> Tags);
internal record BulkTagsBody(List<string> AgentIds, List<string> Tags);
internal record EnabledBody(bool Enabled);
/// <summary>
/// Minutes is copied without a range check, so zero or negative values reach the caller unchanged.
/// </summary>
internal record ExtendBody(int Minutes);
/// <summary>
/// ToWindow replaces a ScopeKind with "fleet" only when it is null, so "" stays "". A Timezone of "
/// " becomes "UTC". Numbers and flags are copied without checks.
/// </summary>
internal record WindowBody(string Name, string ScopeKind, string? ScopeValue, string? Recurrence, string StartSpec, int OffsetDays, string Timezone, int DurationMinutes, bool PauseRemediation, bool VerifyReturn, bool MuteDisk, int GraceMinutes, string IgnoreServices, bool Enabled)
{
    // Binds the flat request body onto a window, trimming text and filling defaults.
    public MaintenanceWindow ToWindow() => new()
    {
        Name = Name ?? "",
        ScopeKind = ScopeKind ?? "fleet",
        ScopeValue = string.IsNullOrWhiteSpace(ScopeValue) ? null : ScopeValue.Trim(),
        Recurrence = string.IsNullOrWhiteSpace(Recurrence) ? null : Recurrence.Trim(),
        StartSpec = (StartSpec ?? "").Trim(),
        OffsetDays = OffsetDays,
        Timezone = string.IsNullOrWhiteSpace(Timezone) ? "UTC" : Timezone.Trim(),
        DurationMinutes = DurationMinutes,
        PauseRemediation = PauseRemediation,
        VerifyReturn = VerifyReturn,
        MuteDisk = MuteDisk,
        GraceMinutes = GraceMinutes,
        IgnoreServices = IgnoreServices ?? "",
        Enabled = Enabled
    };
}
