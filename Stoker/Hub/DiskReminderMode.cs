/*
 * Defines three reminder modes, each with a fixed integer value.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Stoker.Hub;

/// <summary>
/// Explicit numbers keep each member's integer value if members are reordered.
/// </summary>
public enum DiskReminderMode { Once = 0, Backoff = 1, Fixed = 2 }
