/*
 * Carries a user's id, name, role and creation time as one value.
 */
namespace Stoker.Hub;

public record UserInfo(long Id, string Username, string Role, DateTime CreatedUtc);
