using System.Text.RegularExpressions;
using Microsoft.Win32;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

/// <summary>Ein Autostart-Eintrag aus der Registry oder einem Autostart-Ordner.</summary>
public sealed class StartupItem
{
    public string Name { get; init; } = "";
    public string Publisher { get; init; } = "";
    /// <summary>German label of where the entry lives; translated where shown.</summary>
    public string Source { get; init; } = "";
    public string Command { get; init; } = "";
    public bool Enabled { get; set; }
    /// <summary>All-users entry: changing it needs admin rights.</summary>
    public bool NeedsAdmin { get; init; }
    public string? FilePath { get; init; }

    // Where Task Manager keeps the on/off state of this entry.
    internal RegistryHive Hive { get; init; }
    internal string ApprovedKey { get; init; } = "";
    internal string ValueName { get; init; } = "";
}

/// <summary>
/// Autostart wie im Task-Manager: Run-Schlüssel und Autostart-Ordner. Ein/Aus steht in
/// StartupApproved, genau dort, wo auch der Task-Manager schaltet.
/// </summary>
public static class StartupService
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    static readonly Regex ExeAtStart = new(@"^(.+?\.exe)(\s.*)?$", RegexOptions.IgnoreCase);

    public static List<StartupItem> Load()
    {
        var list = new List<StartupItem>();
        var lm = RegistryHive.LocalMachine;
        Action[] sources =
        [
            () => ReadRun(list, RegistryHive.CurrentUser, RunKey, "Run", "Registry (Benutzer)"),
            () => ReadRun(list, lm, RunKey, "Run", "Registry (alle Benutzer)"),
            () => ReadRun(list, lm, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "Run32", "Registry (alle Benutzer, 32-Bit)"),
            () => ReadFolder(list, RegistryHive.CurrentUser, Environment.SpecialFolder.Startup, "Autostart-Ordner (Benutzer)"),
            () => ReadFolder(list, lm, Environment.SpecialFolder.CommonStartup, "Autostart-Ordner (alle Benutzer)"),
        ];
        // One unreadable source must not hide the others.
        foreach (var read in sources)
            try { read(); } catch (Exception ex) { App.Log(ex); }
        return list.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    static void ReadRun(List<StartupItem> list, RegistryHive hive, string path, string approved, string source)
    {
        using var k = Reg.Open(hive, path, false);
        if (k == null) return;
        foreach (var name in k.GetValueNames())
            if (name.Length > 0 && k.GetValue(name) is string cmd && cmd.Trim().Length > 0)
                list.Add(Item(name, cmd, ExtractExe(cmd), source, hive, approved, name));
    }

    static void ReadFolder(List<StartupItem> list, RegistryHive hive, Environment.SpecialFolder folder, string source)
    {
        var dir = Environment.GetFolderPath(folder);
        if (dir.Length == 0 || !Directory.Exists(dir)) return;
        foreach (var f in Directory.EnumerateFiles(dir))
        {
            var file = Path.GetFileName(f);
            if (file.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            string cmd = f, exe = f;
            if (f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                try
                {
                    var (target, args) = ReadShortcut(f);
                    if (target.Length > 0) { exe = target; cmd = ("\"" + target + "\" " + args).Trim(); }
                }
                catch (Exception ex) { App.Log(ex); }
            list.Add(Item(Path.GetFileNameWithoutExtension(f), cmd, exe, source, hive, "StartupFolder", file));
        }
    }

    static StartupItem Item(string name, string cmd, string? exe, string source, RegistryHive hive, string approved, string value) => new()
    {
        Name = name, Command = cmd, FilePath = exe, Source = source, Publisher = Publisher(exe),
        // No StartupApproved value means on; Task Manager marks "off" with an odd first byte.
        Enabled = Reg.Get(hive, Approved + approved, value) is not byte[] { Length: > 0 } b || (b[0] & 1) == 0,
        NeedsAdmin = hive == RegistryHive.LocalMachine,
        Hive = hive, ApprovedKey = approved, ValueName = value,
    };

    static string Publisher(string? exe)
    {
        try { return exe != null && File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).CompanyName?.Trim() ?? "" : ""; }
        catch { return ""; }
    }

    /// <summary>Schaltet wie der Task-Manager: der Eintrag bleibt, Windows überspringt ihn nur.</summary>
    public static void SetEnabled(StartupItem item, bool enabled)
    {
        // Task Manager's 12-byte value: 2 = on, 3 = off, then the time of switching off (FILETIME).
        var v = new byte[12];
        v[0] = (byte)(enabled ? 2 : 3);
        if (!enabled) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(v, 4);
        using (var k = Reg.Create(item.Hive, Approved + item.ApprovedKey))
            k.SetValue(item.ValueName, v, RegistryValueKind.Binary);
        item.Enabled = enabled;
    }

    public static void OpenLocation(StartupItem item)
    {
        if (item.FilePath is { } f && File.Exists(f))
            Process.Start("explorer.exe", "/select,\"" + f + "\"");
    }

    /// <summary>Das Programm einer Befehlszeile (ohne Argumente), oder null.</summary>
    public static string? ExtractExe(string command) => SplitCommand(command)?.Exe;

    /// <summary>Splits a command line into program and arguments, as Windows would read it.</summary>
    internal static (string Exe, string Args)? SplitCommand(string? command)
    {
        var c = Environment.ExpandEnvironmentVariables(command ?? "").Trim();
        if (c.Length == 0) return null;
        if (c[0] == '"')
        {
            var end = c.IndexOf('"', 1);
            if (end < 0) return (c[1..], "");
            return end > 1 ? (c[1..end], c[(end + 1)..].Trim()) : null;
        }
        // Unquoted paths may hold spaces: like CreateProcess, the first prefix that is a file wins.
        for (var i = c.IndexOf(' '); ; i = c.IndexOf(' ', i + 1))
        {
            var head = i < 0 ? c : c[..i];
            var rest = i < 0 ? "" : c[(i + 1)..].Trim();
            if (File.Exists(head)) return (head, rest);
            if (File.Exists(head + ".exe")) return (head + ".exe", rest);
            if (i < 0) break;
        }
        // Nothing on disk (uninstalled, other machine): everything up to the first ".exe".
        var m = ExeAtStart.Match(c);
        return m.Success ? (m.Groups[1].Value, m.Groups[2].Value.Trim()) : null;
    }

    /// <summary>Target and arguments of a .lnk file.</summary>
    internal static (string Target, string Args) ReadShortcut(string lnk)
    {
        // Late-bound WScript.Shell, as Installer.CreateShortcut writes them; here it only reads.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        var sc = shell.CreateShortcut(lnk);
        return ((string)sc.TargetPath ?? "", (string)sc.Arguments ?? "");
    }
}
