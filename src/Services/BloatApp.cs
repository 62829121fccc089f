/*
 * Immutable record describing an app with display name and note.
 */
namespace PcOptimizer.Services;

public sealed record BloatApp(string Name, string FriendlyName, string FullName, string Note);
