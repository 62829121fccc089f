/*
 * Carries one diagnostic scan result; every property is init-only, and Level and Title are
 * required when the object is created.
 */
namespace PcOptimizer.Services;

/// <summary>Výsledek diagnostického skenu.</summary>
public sealed class Finding
{
    public required FindingLevel Level { get; init; }
    public required string Title { get; init; }
    public string Detail { get; init; } = "";
    public string? FixText { get; init; }
    public Func<string>? Fix { get; init; }
    public string? GoTo { get; init; }
}
