/*
 * Holds one found game. Path, Bytes and ShaderBytes are settable because Load normalizes paths and
 * fills in sizes after creation, and ClearShaderCache re-measures the cache.
 */
namespace PcOptimizer.Services;

/// <summary>Ein gefundenes Spiel mit Ort, Größe und Pflegedaten.</summary>
public sealed class InstalledGame
{
    public required string Name { get; init; }
    public required string Source { get; init; }
    public string? Path { get; set; }
    public long Bytes { get; set; }
    public int SteamAppId { get; init; }
    public DateTime? LastUpdated { get; init; }
    public string? ShaderCachePath { get; init; }
    public long ShaderBytes { get; set; }
    public string? ExePath { get; init; }
    public string? UninstallUri { get; init; }
}
