namespace PcOptimizer.Services;

/// <summary>
/// A background app the game boost can close at game start. Name and Note are German and
/// translated where shown; Exe is the file name (process name plus ".exe").
/// </summary>
public sealed record BoostApp(string Name, string Exe, string Note);
