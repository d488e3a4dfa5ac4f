/*
 * Declares immutable positional records, visible only within this assembly, that group the fields
 * for account, user, key, license, update and maintenance operations and compare by value.
 */
namespace Stoker.Hub.Controllers;

internal record PasswordBody(string Password);

internal record ChangePasswordBody(string Current, string New);

internal record SetupBody(string Username, string Password);

internal record LoginBody(string Username, string Password);

internal record NewUserBody(string Username, string Password, string Role);

internal record RoleBody(string Role);

internal record KeyBody(string Name);

internal record LicenseBody(string Key);

internal record UpdateSettingsBody(bool Enabled, string FeedUrl);

/// <summary>
/// No range check is made here, so zero or negative Minutes reach the caller unchanged.
/// </summary>
internal record MaintenanceBody(
    int Minutes,
    bool PauseRemediation
);

internal record PauseBody(int Minutes);
