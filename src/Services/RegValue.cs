using Microsoft.Win32;
namespace PcOptimizer.Services;

/// <summary>A single registry value a tweak manages: hive, path, name, expected data.</summary>
public sealed record RegValue(RegistryHive Hive, string Path, string Name, RegistryValueKind Kind, object? Value);
