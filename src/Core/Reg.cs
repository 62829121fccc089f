/*
 * Opens registry keys in the 64-bit view, so a 32-bit process still reaches the same keys as
 * 64-bit programs.
 */
using Microsoft.Win32;

namespace PcOptimizer.Core;

/// <summary>Zugriff auf die 64-Bit-Ansicht der Registry.</summary>
internal static class Reg
{
    public static RegistryKey Base(RegistryHive hive) => RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);

    /// <summary>
    /// The caller owns the returned key and must dispose it; null means the key does not exist.
    /// </summary>
    public static RegistryKey? Open(RegistryHive hive, string path, bool writable)
    {
        using var b = Base(hive);
        return b.OpenSubKey(path, writable);
    }

    public static RegistryKey Create(RegistryHive hive, string path)
    {
        using var b = Base(hive);
        return b.CreateSubKey(path, true);
    }

    public static object? Get(RegistryHive hive, string path, string name)
    {
        using var k = Open(hive, path, false);
        return k?.GetValue(name);
    }
}
