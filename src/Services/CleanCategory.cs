namespace PcOptimizer.Services;

/// <summary>
/// Path may hold environment variables and one '*' segment. Only "*" with Recurse prunes empty
/// folders; MinAgeHours 0 disables the age check.
/// </summary>
public sealed record CleanTarget(string Path, string Pattern = "*", bool Recurse = true, int MinAgeHours = 0);

/// <summary>Note explains a size that cannot be known before the run.</summary>
public sealed record ScanResult(long Bytes, int Files, string? Note = null);

/// <summary>One row of the cleanup list: plain targets, the recycle bin, or custom scan/clean callbacks.</summary>
public sealed class CleanCategory
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public string? Warning { get; init; }
    public bool NeedsAdmin { get; init; }
    public bool IsRecycleBin { get; init; }
    public bool DefaultOn { get; init; } = true;
    public CleanTarget[] Targets { get; init; } = [];
    public Func<ScanResult>? CustomScan { get; init; }
    public Func<CleanResult>? CustomClean { get; init; }
}
