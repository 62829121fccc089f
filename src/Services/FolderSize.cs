namespace PcOptimizer.Services;

/// <summary>Display is the path relative to the scanned root, e.g. AppData\Local\Temp.</summary>
public sealed record FolderSize(string Path, string Display, long Bytes);
