/*
 * Turns on SwapEffectUpgradeEnable inside the semicolon-separated "key=value;" string stored in
 * the current user's DirectX GPU preferences, editing only that key. Parse and Join convert
 * between the string and a case-insensitive dictionary; TurnOn records the original value once in
 * BackupStore before writing, and Restore writes it back or removes the key, then drops the
 * record.
 */
using Microsoft.Win32;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

/// <summary>
///     Optimierungen für Spiele im Fenstermodus: setzt SwapEffectUpgradeEnable=1 in den
///     DirectX-Benutzereinstellungen; der vorherige Wert wird gesichert und per Restore
///     wiederhergestellt.
/// </summary>
public static class WindowedGames
{
    private const string Path = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string Name = "DirectXUserGlobalSettings";
    private const string Key = "SwapEffectUpgradeEnable";
    private const string BackupKey = "windowedopt";

    private static string Read() => Reg.Get(RegistryHive.CurrentUser, Path, Name) as string ?? "";

    /// <summary>
    /// Entries without '=' are dropped, only the first '=' splits, and among duplicate keys of any
    /// case the last wins: "a=1;A=2;b" parses to a=2.
    /// </summary>
    private static Dictionary<string, string> Parse(string s) =>
        s.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Split('=', 2))
            .Where(p => p.Length == 2)
            .GroupBy(p => p[0], StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last()[1], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every pair ends with ';', e.g. "a=2;SwapEffectUpgradeEnable=1;".
    /// </summary>
    private static string Join(Dictionary<string, string> d) =>
        string.Concat(d.Select(kv => kv.Key + "=" + kv.Value + ";"));

    /// <summary>Status fürs UI: true, wenn der Schlüssel auf 1 steht.</summary>
    public static bool IsOn() => Parse(Read()).TryGetValue(Key, out var v) && v == "1";

    /// <summary>Merge statt blindem Überschreiben: der Key lebt mit anderen.</summary>
    public static void TurnOn()
    {
        var before = Read();
        // Backed up only on the first TurnOn, so repeated calls keep the original; "-" marks that
        // the key was absent.
        if (!BackupStore.Current.Extra.ContainsKey(BackupKey))
        {
            BackupStore.Current.Extra[BackupKey] = Parse(before).TryGetValue(Key, out var orig) ? orig : "-";
            BackupStore.Save();
        }
        var d = Parse(before);
        d[Key] = "1";
        Write(Join(d));
    }

    public static void Restore()
    {
        if (!BackupStore.Current.Extra.TryGetValue(BackupKey, out var orig)) return;
        var d = Parse(Read());
        // The "-" marker removes the key; if nothing else remains, Join returns an empty string
        // and Write deletes the value.
        if (orig == "-") d.Remove(Key); else d[Key] = orig;
        Write(Join(d));
        BackupStore.Current.Extra.Remove(BackupKey);
        BackupStore.Save();
    }

    private static void Write(string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Path, true)!;
        // Leer → Wert loeschen statt einen leeren Eintrag zu schreiben.
        if (value.Length == 0) key.DeleteValue(Name, false);
        else key.SetValue(Name, value, RegistryValueKind.String);
    }

    internal static string MergeForTest(string current)
    {
        var d = Parse(current);
        d[Key] = "1";
        return Join(d);
    }
}
