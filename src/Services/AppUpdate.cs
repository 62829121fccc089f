/*
 * Immutable record holding five strings that describe one app update entry.
 */
namespace PcOptimizer.Services;

public sealed record AppUpdate(string Name, string Id, string Version, string Available, string Source);
