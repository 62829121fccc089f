using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

/// <summary>Ein Eintrag der Windows-Programmliste (Uninstall-Schlüssel).</summary>
public sealed class InstalledApp
{
    public string Name { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string Version { get; init; } = "";
    public DateTime? InstallDate { get; init; }
    /// <summary>0 or less = unknown.</summary>
    public long Bytes { get; init; }
    public string? InstallLocation { get; init; }
    /// <summary>Plain file path, without quotes or icon index.</summary>
    public string? IconPath { get; init; }
    public RegistryHive Hive { get; init; }
    public string KeyPath { get; init; } = "";
    public string? UninstallString { get; init; }
}

public enum LeftoverKind { Folder, File, Registry }

/// <summary>Strong = sichere Übereinstimmung, vorausgewählt. Registry-Pfade als "HKCU\Software\X".</summary>
public sealed record Leftover(LeftoverKind Kind, string Path, bool Strong, long Bytes, string Reason);

/// <summary>Bytes = was in den Papierkorb ging; BackupFile = die .reg-Sicherung oder null.</summary>
public sealed record RemoveResult(int Removed, int Failed, long Bytes, string? BackupFile);

/// <summary>
/// Programmliste, Deinstaller starten, Reste finden und entfernen. Ordner und Dateien gehen in den
/// Papierkorb, Registry-Schlüssel werden vorher als .reg gesichert.
/// </summary>
public static class UninstallService
{
    static readonly (RegistryHive Hive, string Path)[] Lists =
    [
        (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        (RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall"),
    ];

    static string Dir(Environment.SpecialFolder f) => Environment.GetFolderPath(f);
    static readonly string Profile = Dir(Environment.SpecialFolder.UserProfile);

    /// <summary>Folders that hold many programs' data: never offered themselves.</summary>
    static readonly string[] Roots = new[]
    {
        Dir(Environment.SpecialFolder.ProgramFiles), Dir(Environment.SpecialFolder.ProgramFilesX86),
        Dir(Environment.SpecialFolder.CommonProgramFiles), Dir(Environment.SpecialFolder.CommonProgramFilesX86),
        Dir(Environment.SpecialFolder.ApplicationData), Dir(Environment.SpecialFolder.LocalApplicationData),
        Dir(Environment.SpecialFolder.CommonApplicationData), Profile.Length > 0 ? Path.Combine(Profile, "AppData", "LocalLow") : "",
        Dir(Environment.SpecialFolder.DesktopDirectory), Dir(Environment.SpecialFolder.CommonDesktopDirectory),
        Dir(Environment.SpecialFolder.Programs), Dir(Environment.SpecialFolder.CommonPrograms),
        Dir(Environment.SpecialFolder.MyDocuments), Profile,
    }.Where(r => r.Length > 0).Select(r => r.TrimEnd('\\', '/')).ToArray();

    /// <summary>Both Start menus lie under "Microsoft\Windows": only what is below them meets the vendor rule.</summary>
    static readonly string[] StartMenus = new[] { Dir(Environment.SpecialFolder.Programs), Dir(Environment.SpecialFolder.CommonPrograms) }
        .Where(r => r.Length > 0).Select(r => r.TrimEnd('\\', '/')).ToArray();

    public static List<InstalledApp> Load()
    {
        var list = new List<InstalledApp>();
        foreach (var (hive, root) in Lists)
        {
            using var key = Reg.Open(hive, root, false);
            if (key == null) continue;
            foreach (var sub in key.GetSubKeyNames())
            {
                try
                {
                    using var k = key.OpenSubKey(sub);
                    // Hidden the same way Windows hides them: system components and updates of a parent.
                    if (k?.GetValue("DisplayName") is not string name || name.Trim().Length == 0
                        || k.GetValue("UninstallString") is not string un || un.Trim().Length == 0
                        || k.GetValue("SystemComponent") is 1 || k.GetValue("ParentKeyName") != null) continue;
                    list.Add(new InstalledApp
                    {
                        Name = name.Trim(),
                        Publisher = (k.GetValue("Publisher") as string)?.Trim() ?? "",
                        Version = k.GetValue("DisplayVersion")?.ToString()?.Trim() ?? "",
                        InstallDate = k.GetValue("InstallDate") is string d
                            && DateTime.TryParseExact(d.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : null,
                        Bytes = k.GetValue("EstimatedSize") is int kb ? (uint)kb * 1024L : 0,   // kilobytes
                        InstallLocation = Clean(k.GetValue("InstallLocation") as string),
                        IconPath = Clean(k.GetValue("DisplayIcon") as string),
                        Hive = hive,
                        KeyPath = root + "\\" + sub,
                        UninstallString = un.Trim(),
                    });
                }
                catch (Exception ex) { App.Log(ex); }
            }
        }
        return list;
    }

    /// <summary>Expands variables and drops quotes and an icon index (",0").</summary>
    static string? Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var s = Environment.ExpandEnvironmentVariables(value.Trim());
        var q = s.StartsWith('"') ? s.IndexOf('"', 1) : -1;
        if (q > 0) s = s[1..q];
        else if (Regex.Match(s, @"^(.*),\s*-?\d+$") is { Success: true } m) s = m.Groups[1].Value;
        s = s.Trim().Trim('"').TrimEnd('\\');
        return s.Length > 0 ? s : null;
    }

    public static bool StillInstalled(InstalledApp a)
    {
        using var k = Reg.Open(a.Hive, a.KeyPath, false);
        return k != null;
    }

    public static Process? RunUninstaller(InstalledApp a)
    {
        // "MsiExec /I{…}" only opens the repair dialog; /X uninstalls.
        var cmd = Regex.Replace(a.UninstallString ?? "", @"(?i)^(\S*msiexec(\.exe)?""?\s+)/I\s*\{", "$1/X{");
        var (exe, args) = StartupService.SplitCommand(cmd) ?? throw new InvalidOperationException("Kein Deinstaller eingetragen.");
        // Shell-execute so that Windows can show its UAC prompt for the uninstaller.
        return Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
    }

    /// <summary>Sucht übrig gebliebene Ordner, Verknüpfungen und Registry-Schlüssel. Wirft nie.</summary>
    public static List<Leftover> ScanLeftovers(InstalledApp a)
    {
        var found = new List<Leftover>();
        try
        {
            var bad = Path.GetInvalidFileNameChars();
            bool Usable(string s) => s.Length >= 2 && s.IndexOfAny(bad) < 0;
            var name = a.Name.Trim();
            // "Foo 1.2 (x64)" leaves folders named "Foo": only a weaker hint, other programs may share it.
            var shortName = Regex.Replace(name, @"(?:[\s\-_]+(?:\(.*?\)|v?\d[\d.]*\w*|x64|x86|(?:32|64)-?bit))+$", "", RegexOptions.IgnoreCase).Trim();
            var pub = a.Publisher.Trim().TrimEnd('.');
            // While the program is still listed (uninstaller cancelled), nothing of it is a sure leftover.
            var gone = !StillInstalled(a);
            var machine = new[] { Dir(Environment.SpecialFolder.ProgramFiles), Dir(Environment.SpecialFolder.ProgramFilesX86),
                Dir(Environment.SpecialFolder.CommonApplicationData), Dir(Environment.SpecialFolder.CommonPrograms),
                Dir(Environment.SpecialFolder.CommonDesktopDirectory) }.Where(r => r.Length > 0).ToArray();

            void Add(LeftoverKind kind, string path, bool strong, string reason)
            {
                try
                {
                    if (IsProtectedPath(path) || found.Any(f => f.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) return;
                    long bytes = kind == LeftoverKind.Folder ? FolderBytes(path) : kind == LeftoverKind.File ? new FileInfo(path).Length : 0;
                    // A pre-ticked hit must be one that Remove can take: machine-wide ones need admin rights.
                    var needsAdmin = path.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase) || machine.Any(m => IsUnder(path, m));
                    found.Add(new(kind, path, strong && gone && (!needsAdmin || Admin.IsElevated), bytes, reason));
                }
                catch (Exception ex) { App.Log(ex); }
            }
            void Folder(string path, bool strong, string reason) { if (Directory.Exists(path)) Add(LeftoverKind.Folder, path, strong, reason); }

            if (a.InstallLocation is { } loc && Directory.Exists(loc))
            {
                // Only sure when the folder carries the program's name; some entries point at shared folders.
                var key = CoverService.Normalize(shortName);
                var dirName = CoverService.Normalize(Path.GetFileName(loc));
                Folder(loc, key.Length > 1 && dirName.Length > 1 && dirName.Contains(key), "Installationsordner des Programms");
            }

            var localAppData = Dir(Environment.SpecialFolder.LocalApplicationData);
            string[] dataRoots = [localAppData, Path.Combine(localAppData, "Programs"), Dir(Environment.SpecialFolder.ApplicationData),
                Path.Combine(Profile, "AppData", "LocalLow"), Dir(Environment.SpecialFolder.ProgramFiles),
                Dir(Environment.SpecialFolder.ProgramFilesX86), Dir(Environment.SpecialFolder.CommonApplicationData)];
            foreach (var root in dataRoots.Where(r => r.Length > 0 && Directory.Exists(r)))
            {
                if (Usable(name)) Folder(Path.Combine(root, name), true, "Ordner mit dem Namen des Programms");
                if (Usable(name) && Usable(pub)) Folder(Path.Combine(root, pub, name), true, "Ordner des Herstellers mit dem Programmnamen");
                if (Usable(shortName)) Folder(Path.Combine(root, shortName), false, "Ordner mit ähnlichem Namen");
            }

            // Shortcuts in the Start menu and on the desktops.
            string[] desks = [Dir(Environment.SpecialFolder.DesktopDirectory), Dir(Environment.SpecialFolder.CommonDesktopDirectory)];
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 2 };
            foreach (var m in StartMenus.Where(Directory.Exists))
            {
                foreach (var d in Directory.EnumerateDirectories(m, "*", opts))
                    if (Matches(Path.GetFileName(d), name, shortName) is { } exact) Folder(d, exact, "Startmenü-Ordner des Programms");
                foreach (var f in Directory.EnumerateFiles(m, "*.lnk", opts))
                    if (Matches(Path.GetFileNameWithoutExtension(f), name, shortName) is { } exact) Add(LeftoverKind.File, f, exact, "Verknüpfung im Startmenü");
            }
            foreach (var d in desks.Where(r => r.Length > 0 && Directory.Exists(r)))
                foreach (var f in Directory.EnumerateFiles(d, "*.lnk"))
                    if (Matches(Path.GetFileNameWithoutExtension(f), name, shortName) is { } exact) Add(LeftoverKind.File, f, exact, "Verknüpfung auf dem Desktop");

            // Registry: the program's own keys under Software, and its entry in the program list.
            void Key(RegistryHive hive, string sub, bool strong, string reason)
            {
                using var k = Reg.Open(hive, sub, false);
                if (k != null) Add(LeftoverKind.Registry, (hive == RegistryHive.CurrentUser ? "HKCU\\" : "HKLM\\") + sub, strong, reason);
            }
            foreach (var (hive, soft) in new[] { (RegistryHive.CurrentUser, "Software"), (RegistryHive.LocalMachine, "SOFTWARE"), (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node") })
            {
                if (Usable(name)) Key(hive, soft + "\\" + name, true, "Registry-Schlüssel mit dem Namen des Programms");
                if (Usable(name) && Usable(pub)) Key(hive, soft + "\\" + pub + "\\" + name, true, "Registry-Schlüssel des Herstellers mit dem Programmnamen");
                if (Usable(shortName)) Key(hive, soft + "\\" + shortName, false, "Registry-Schlüssel mit ähnlichem Namen");
            }
            if (a.KeyPath.Length > 0) Key(a.Hive, a.KeyPath, true, "Eintrag in der Programmliste");
        }
        catch (Exception ex) { App.Log(ex); }
        return found;
    }

    /// <summary>true = exact name, false = the shortened name, null = no match.</summary>
    static bool? Matches(string candidate, string name, string shortName) =>
        candidate.Equals(name, StringComparison.OrdinalIgnoreCase) ? true
        : shortName.Length >= 2 && candidate.Equals(shortName, StringComparison.OrdinalIgnoreCase) ? false : null;

    static long FolderBytes(string dir) =>
        new DirectoryInfo(dir).EnumerateFiles("*", new EnumerationOptions
        { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }).Sum(f => f.Length);

    /// <summary>Entfernt die Reste: Registry erst als .reg sichern, Ordner/Dateien in den Papierkorb. Wirft nie.</summary>
    public static RemoveResult Remove(IEnumerable<Leftover> items, string appName)
    {
        int removed = 0, failed = 0;
        long bytes = 0;
        string? backup = null;
        try
        {
            var list = items.ToList();
            var keys = list.Where(l => l.Kind == LeftoverKind.Registry && !IsProtectedPath(l.Path)).ToList();
            var saved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Without a backup file no key is deleted; folders still go.
            if (keys.Count > 0) try { backup = Export(keys, appName, saved); } catch (Exception ex) { App.Log(ex); saved.Clear(); }
            foreach (var l in list)
                try
                {
                    // Already gone together with a folder removed before it.
                    if (l.Kind != LeftoverKind.Registry && !File.Exists(l.Path) && !Directory.Exists(l.Path)) removed++;
                    // A key is only deleted once it is in the backup file.
                    else if (!IsProtectedPath(l.Path) && (l.Kind == LeftoverKind.Registry ? saved.Contains(l.Path) && DeleteKey(l.Path) : Recycle(l.Path)))
                    { removed++; if (l.Kind != LeftoverKind.Registry) bytes += l.Bytes; }
                    else failed++;
                }
                catch (Exception ex) { App.Log(ex); failed++; }
        }
        catch (Exception ex) { App.Log(ex); }
        return new(removed, failed, bytes, backup);
    }

    /// <summary>Exports the keys into one .reg file (UTF-16, as reg.exe writes it); double-click restores.</summary>
    static string? Export(List<Leftover> keys, string appName, HashSet<string> saved)
    {
        var sb = new StringBuilder();
        var tmp = Path.GetTempFileName();
        try
        {
            foreach (var k in keys)
            {
                if (Admin.Run("reg.exe", $"export \"{k.Path}\" \"{tmp}\" /y /reg:64").ExitCode != 0) continue;
                var text = File.ReadAllText(tmp);
                // Every export starts with the same header line; the combined file keeps the first.
                if (sb.Length > 0) text = text[(text.IndexOf('\n') + 1)..];
                sb.Append(text.TrimEnd()).Append("\r\n\r\n");
                saved.Add(k.Path);
            }
        }
        catch (Exception ex) { App.Log(ex); }
        finally { try { File.Delete(tmp); } catch { } }
        if (saved.Count == 0) return null;
        var dir = Path.Combine(BackupStore.Folder, "Registry-Sicherungen");
        Directory.CreateDirectory(dir);
        var safe = string.Concat(appName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var file = Path.Combine(dir, $"{safe} {DateTime.Now:yyyy-MM-dd HH-mm-ss}.reg");
        File.WriteAllText(file, sb.ToString(), Encoding.Unicode);
        return file;
    }

    static bool DeleteKey(string path)
    {
        var hive = path.StartsWith("HKCU", StringComparison.OrdinalIgnoreCase) ? RegistryHive.CurrentUser : RegistryHive.LocalMachine;
        var sub = path[5..];
        using var b = Reg.Base(hive);
        b.DeleteSubKeyTree(sub, false);
        using var k = b.OpenSubKey(sub);
        return k == null;
    }

    /// <summary>Sends a file or folder to the recycle bin, silently; true when it is gone.</summary>
    internal static bool Recycle(string path)
    {
        var op = new ShFileOp
        {
            Func = 3, // FO_DELETE
            From = Path.GetFullPath(path) + "\0\0",
            Flags = 0x40 | 0x10 | 0x4 | 0x400, // ALLOWUNDO | NOCONFIRMATION | SILENT | NOERRORUI
        };
        return SHFileOperation(ref op) == 0 && op.Aborted == 0 && !File.Exists(path) && !Directory.Exists(path);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ShFileOp
    {
        public IntPtr Hwnd;
        public uint Func;
        public string From;
        public string? To;
        public ushort Flags;
        public int Aborted;
        public IntPtr NameMappings;
        public string? Title;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHFileOperation(ref ShFileOp op);

    /// <summary>
    /// Geschützt: Laufwerke, Sammelordner (Programme, AppData, Profil …) und alles darüber, der
    /// Windows-Ordner, Hersteller-Ordner von Microsoft/Windows; in der Registry alles außer
    /// benannten Schlüsseln unter Software und Einträgen der Programmliste.
    /// </summary>
    public static bool IsProtectedPath(string path)
    {
        var p = Environment.ExpandEnvironmentVariables(path).Trim().TrimEnd('\\', '/');
        var parts = p.Split('\\', '/');
        static bool Vendor(string s) => s.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase) || s.StartsWith("Windows", StringComparison.OrdinalIgnoreCase);
        if (p.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase) || p.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase))
        {
            // An entry of the program list itself may go, the list may not.
            if (parts.Length >= 7 && parts[^2].Equals("Uninstall", StringComparison.OrdinalIgnoreCase) && p.Contains(@"\Microsoft\Windows\CurrentVersion\Uninstall\", StringComparison.OrdinalIgnoreCase)) return false;
            var first = parts.Length > 2 && parts[2].Equals("WOW6432Node", StringComparison.OrdinalIgnoreCase) ? 3 : 2;
            return parts.Length <= first || !parts[1].Equals("Software", StringComparison.OrdinalIgnoreCase)
                || parts.Skip(first).Any(s => Vendor(s) || s.Equals("Classes", StringComparison.OrdinalIgnoreCase) || s.Equals("Policies", StringComparison.OrdinalIgnoreCase));
        }
        // Drive roots, other hives, and Microsoft/Windows folders (the Windows folder among them).
        var menu = StartMenus.FirstOrDefault(m => IsUnder(p, m));
        var own = menu == null ? parts : p[(menu.Length + 1)..].Split('\\', '/');
        if (p.Length <= 2 || p.StartsWith("HK", StringComparison.OrdinalIgnoreCase) || own.Any(Vendor)) return true;
        // A shared folder itself or anything above one (drive, C:\Users, the profile).
        return Roots.Any(r => r.Equals(p, StringComparison.OrdinalIgnoreCase) || IsUnder(r, p));
    }

    static bool IsUnder(string child, string parent)
    {
        parent = parent.TrimEnd('\\', '/');
        return child.Length > parent.Length + 1 && child.StartsWith(parent, StringComparison.OrdinalIgnoreCase) && child[parent.Length] is '\\' or '/';
    }
}
