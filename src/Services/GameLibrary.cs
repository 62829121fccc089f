/*
 * Builds a list of installed games from the Steam library manifests, the Epic launcher manifests,
 * the registry uninstall entries of a fixed set of publishers, and the local Roblox folder. Load
 * runs each source in its own try block, so a failing source leaves the other sources' results in
 * place. It then fills in missing sizes with FolderSize, normalizes paths and merges duplicates.
 * FolderSize and ClearShaderCache share one set of enumeration options, and ClearShaderCache acts
 * only on entries whose ShaderCachePath the Steam source set.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

/// <summary>
/// Was ist alles auf diesem PC an Spielen? Vier Quellen: Steam, Epic,
/// die Uninstall-Liste der Registry und Roblox.
/// </summary>
public static partial class GameLibrary
{
    public static List<InstalledGame> Load()
    {
        var found = new List<InstalledGame>();
        try { found.AddRange(Steam()); } catch (Exception ex) { App.Log(ex); }
        try { found.AddRange(Epic()); } catch (Exception ex) { App.Log(ex); }
        try { found.AddRange(FromUninstallList()); } catch (Exception ex) { App.Log(ex); }
        try { var r = Roblox(); if (r != null) found.Add(r); } catch (Exception ex) { App.Log(ex); }

        // Größe fehlt oft (Steam: SizeOnDisk ist optional) → nachmessen.
        foreach (var g in found.Where(g => g.Bytes <= 0 && g.Path != null && Directory.Exists(g.Path)))
            g.Bytes = FolderSize(g.Path!);

        // Turns forward slashes into backslashes and drops trailing ones, so the same folder
        // reported by two sources yields the same grouping key below.
        foreach (var g in found.Where(g => g.Path != null))
            g.Path = g.Path!.Replace('/', '\\').TrimEnd('\\');

        // Groups by lowercase path, or by name when the path is null, and keeps the first entry,
        // so Steam beats the uninstall list for the same folder. Entries of 50 MiB (52,428,800
        // bytes) or less are dropped, and the rest are sorted largest first.
        return found.GroupBy(g => (g.Path ?? g.Name).ToLowerInvariant())
                    .Select(x => x.First())
                    .Where(g => g.Bytes > 50 * 1024 * 1024)
                    .OrderByDescending(g => g.Bytes)
                    .ToList();
    }

    // ---------- Steam ----------

    [GeneratedRegex(@"""path""\s+""([^""]+)""")]
    private static partial Regex VdfPath();

    /// <summary>
    /// Returns the first quoted value after the quoted key, matched without regard to case, or null
    /// when the key is absent; an empty value comes back as an empty string.
    /// </summary>
    private static string? Field(string acf, string key)
    {
        var m = Regex.Match(acf, "\"" + key + "\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    private static IEnumerable<InstalledGame> Steam()
    {
        if (Reg.Get(RegistryHive.CurrentUser, @"Software\Valve\Steam", "SteamPath") is not string root)
            yield break;
        root = root.Replace('/', '\\');

        var vdf = Path.Combine(root, @"steamapps\libraryfolders.vdf");
        // The Steam root is always scanned, and the library file adds further folders whose
        // backslashes are stored doubled and are halved here.
        var libs = new List<string> { root };
        if (File.Exists(vdf))
            libs.AddRange(VdfPath().Matches(File.ReadAllText(vdf))
                                   .Select(m => m.Groups[1].Value.Replace(@"\\", @"\")));

        foreach (var lib in libs.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var apps = Path.Combine(lib, "steamapps");
            if (!Directory.Exists(apps)) continue;

            foreach (var acf in Directory.EnumerateFiles(apps, "appmanifest_*.acf"))
            {
                string text;
                try { text = File.ReadAllText(acf); } catch { continue; }
                var name = Field(text, "name");
                if (name == null || name.Contains("Redistributable") || name.StartsWith("Proton")
                    || name.StartsWith("Steam Linux Runtime")) continue;

                // Missing or unparsable numbers leave appid and size at 0, and a size of 0 is
                // measured later in Load.
                int.TryParse(Field(text, "appid"), out int appid);
                long.TryParse(Field(text, "SizeOnDisk"), out long size);
                DateTime? updated = long.TryParse(Field(text, "LastUpdated"), out long t) && t > 0
                    ? DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime : null;

                var shader = Path.Combine(apps, "shadercache", appid.ToString());

                yield return new InstalledGame
                {
                    Name = name,
                    Source = "Steam",
                    Path = Path.Combine(apps, "common", Field(text, "installdir") ?? ""),
                    Bytes = size,
                    SteamAppId = appid,
                    LastUpdated = updated,
                    ShaderCachePath = Directory.Exists(shader) ? shader : null,
                    ShaderBytes = Directory.Exists(shader) ? FolderSize(shader) : 0,
                    UninstallUri = $"steam://uninstall/{appid}"
                };
            }
        }
    }

    // ---------- Epic ----------

    private static IEnumerable<InstalledGame> Epic()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Epic\EpicGamesLauncher\Data\Manifests");
        if (!Directory.Exists(dir)) yield break;

        foreach (var f in Directory.EnumerateFiles(dir, "*.item"))
        {
            InstalledGame? g = null;
            // A file that cannot be read or parsed, or that lacks InstallLocation or DisplayName,
            // throws and is skipped. The entry is yielded after the try because C# allows no yield
            // return inside a try block with a catch clause.
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(f));
                var r = doc.RootElement;
                var loc = r.GetProperty("InstallLocation").GetString();
                var exe = r.TryGetProperty("LaunchExecutable", out var e) ? e.GetString() : null;
                g = new InstalledGame
                {
                    Name = r.GetProperty("DisplayName").GetString() ?? "?",
                    Source = "Epic",
                    Path = loc,
                    Bytes = r.TryGetProperty("InstallSize", out var s) && s.TryGetInt64(out long b) ? b : 0,
                    ExePath = loc != null && exe != null ? Path.Combine(loc, exe) : null,
                    UninstallUri = "com.epicgames.launcher://store/library"
                };
            }
            catch { }
            if (g != null) yield return g;
        }
    }

    // ---------- Rest ----------

    private static readonly string[] Publishers =
        ["Riot Games", "Ubisoft", "Blizzard Entertainment", "Electronic Arts",
         "Rockstar Games", "Activision", "Bethesda", "Mojang"];

    /// <summary>Launcher und Laufzeiten schleichen mit denselben Publishern herein.</summary>
    private static readonly string[] NotGames =
        ["Launcher", "Client", "Connect", "Battle.net", "EA app", "Redistributable",
         "Vanguard", "Social Club", "Update", "Uplay"];

    private static IEnumerable<InstalledGame> FromUninstallList()
    {
        // An entry counts only if it has a DisplayName, is not marked SystemComponent 1, names a
        // listed publisher and has no NotGames word in its name, all compared without regard to
        // case.
        foreach (var (hive, path) in new[]
        {
            (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (RegistryHive.CurrentUser,  @"Software\Microsoft\Windows\CurrentVersion\Uninstall")
        })
        {
            using var key = Reg.Open(hive, path, writable: false);
            if (key == null) continue;
            foreach (var sub in key.GetSubKeyNames())
            {
                using var k = key.OpenSubKey(sub);
                if (k == null) continue;
                var name = k.GetValue("DisplayName") as string;
                var publisher = k.GetValue("Publisher") as string ?? "";
                if (name == null || k.GetValue("SystemComponent") is int c && c == 1) continue;
                if (!Publishers.Any(p => publisher.Contains(p, StringComparison.OrdinalIgnoreCase))) continue;
                if (NotGames.Any(n => name.Contains(n, StringComparison.OrdinalIgnoreCase))) continue;

                var loc = (k.GetValue("InstallLocation") as string)?.Trim('"');
                // EstimatedSize is taken as kilobytes, so 2048 becomes 2,097,152 bytes. A missing
                // or non-DWORD value gives 0, which triggers measuring in Load.
                long kb = k.GetValue("EstimatedSize") is int i ? i : 0;
                // DisplayIcon may carry a trailing icon index such as "game.exe",0. Only the part
                // before the comma is kept, without quotes, and it becomes ExePath only if it ends
                // in .exe.
                var icon = (k.GetValue("DisplayIcon") as string)?.Split(',')[0].Trim('"');

                yield return new InstalledGame
                {
                    Name = name,
                    Source = publisher.Contains("Riot") ? "Riot"
                           : publisher.Contains("Ubisoft") ? "Ubisoft"
                           : publisher.Contains("Blizzard") || publisher.Contains("Activision") ? "Battle.net"
                           : publisher.Contains("Electronic Arts") ? "EA"
                           : publisher.Contains("Rockstar") ? "Rockstar"
                           : publisher,
                    Path = string.IsNullOrWhiteSpace(loc) ? null : loc,
                    Bytes = kb * 1024,
                    ExePath = icon != null && icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? icon : null,
                    UninstallUri = "ms-settings:appsfeatures"
                };
            }
        }
    }

    private static InstalledGame? Roblox()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox");
        if (!Directory.Exists(dir)) return null;
        // Roblox updatet jede Woche – die Versionsordner verschwinden dabei.
        var versions = Path.Combine(dir, "Versions");
        // Takes the first RobloxPlayerBeta.exe found anywhere under Versions, or null when there
        // is none; the size always covers the whole Roblox folder.
        var exe = Directory.Exists(versions)
            ? Directory.EnumerateFiles(versions, "RobloxPlayerBeta.exe", SearchOption.AllDirectories).FirstOrDefault()
            : null;
        return new InstalledGame
        {
            Name = "Roblox", Source = "Roblox", Path = dir, Bytes = FolderSize(dir),
            ExePath = exe, UninstallUri = "ms-settings:appsfeatures"
        };
    }

    // ---------- Größe, Pflege ----------

    /// <summary>Summiert beim Aufzählen: große Spiele haben zehntausende Dateien.</summary>
    public static long FolderSize(string dir)
    {
        try
        {
            // Walks every subfolder. A file whose length cannot be read adds 0, and any other
            // failure makes the whole result 0.
            return new DirectoryInfo(dir).EnumerateFiles("*", Opts)
                .Sum(f => { try { return f.Length; } catch { return 0L; } });
        }
        catch { return 0; }
    }

    /// <summary>
    /// Inaccessible folders are skipped instead of throwing, and reparse points such as junctions
    /// are left out, so linked folders are neither counted nor emptied.
    /// </summary>
    private static readonly EnumerationOptions Opts = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    /// <summary>
    /// Shader-Cache gezielt leeren – die Dateien sind unkritisch, Windows/Steam
    /// bauen sie bei jedem Start neu auf.
    /// </summary>
    public static long ClearShaderCache(InstalledGame g)
    {
        if (g.ShaderCachePath == null || !Directory.Exists(g.ShaderCachePath)) return 0;
        long freed = 0;
        foreach (var f in new DirectoryInfo(g.ShaderCachePath).EnumerateFiles("*", Opts).ToList())
        {
            // The length is read before Delete, so a file that fails to delete stays and is not
            // counted.
            try { var n = f.Length; f.Delete(); freed += n; } catch { }
        }
        // Re-measures what remains so that ShaderBytes matches the folder; empty subfolders stay.
        g.ShaderBytes = FolderSize(g.ShaderCachePath);
        return freed;
    }
}
