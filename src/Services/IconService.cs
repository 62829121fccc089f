using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

/// <summary>Programm-Icons für Listen und das Auffinden installierter Programme per EXE-Name.</summary>
public static class IconService
{
    static readonly Regex NotTheProgram = new(@"unins|setup|install|update|crash|helper|report", RegexOptions.IgnoreCase);

    /// <summary>Icon of a file (exe, dll, .lnk, any document) at the given size, frozen for pool threads; null on failure.</summary>
    public static ImageSource? FromFile(string? path, int size)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var file = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            if (!File.Exists(file)) return null;
            // A shortcut shows its target's icon; without a target file, the shell's icon for the link (below).
            if (file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && StartupService.ReadShortcut(file).Target is var t && File.Exists(t)) file = t;
            var h = new IntPtr[1];
            var n = PrivateExtractIcons(file, 0, size, size, h, null, 1, 0);
            if (n == 0 || n == uint.MaxValue || h[0] == IntPtr.Zero)
            {
                // No embedded icon (documents, .ico-less files): the shell's icon for the file.
                var info = new ShFileInfo();
                if (SHGetFileInfo(file, 0, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), 0x100) == IntPtr.Zero || info.Icon == IntPtr.Zero) return null;   // SHGFI_ICON
                h[0] = info.Icon;
            }
            try
            {
                var src = Imaging.CreateBitmapSourceFromHIcon(h[0], Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(size, size));
                src.Freeze();
                return src;
            }
            finally { DestroyIcon(h[0]); }
        }
        catch (Exception ex) { App.Log(ex); return null; }
    }

    /// <summary>Voller Pfad eines installierten Programms anhand seines EXE-Namens, sonst null.</summary>
    public static string? FindExe(string exeName)
    {
        try
        {
            // A running copy knows its path best (other users' or elevated ones may refuse).
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName)))
                using (p)
                    try { if (p.MainModule?.FileName is { } f && File.Exists(f)) return f; } catch { }

            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                if (Reg.Get(hive, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exeName, "") is string s
                    && File.Exists(s = Environment.ExpandEnvironmentVariables(s.Trim().Trim('"'))))
                    return s;

            var key = CoverService.Normalize(Path.GetFileNameWithoutExtension(exeName));
            var apps = UninstallService.Load();
            if (apps.FirstOrDefault(a => a.IconPath is { } i && Path.GetFileName(i).Equals(exeName, StringComparison.OrdinalIgnoreCase) && File.Exists(i)) is { } byIcon)
                return byIcon.IconPath;
            // Programs named like the exe: look in their folder and one level below (e.g. Discord\app-1.0\).
            foreach (var a in apps.Where(a => CoverService.Normalize(a.Name) is var n && n.Length > 1 && (n.Contains(key) || key.Contains(n))))
            {
                var dir = a.InstallLocation ?? (a.IconPath is { } i ? Path.GetDirectoryName(i) : null);
                if (dir is null || !Directory.Exists(dir)) continue;
                var hit = Directory.EnumerateFiles(dir, exeName, new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 1, IgnoreInaccessible = true })
                    .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                if (hit != null) return hit;
            }
        }
        catch (Exception ex) { App.Log(ex); }
        return null;
    }

    /// <summary>Die vermutliche Haupt-EXE im Installationsordner (für das Ersatz-Icon), sonst null.</summary>
    public static string? GuessExe(string? installLocation, string name)
    {
        try
        {
            var dir = installLocation?.Trim().Trim('"');
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
            var exes = Directory.EnumerateFiles(dir, "*.exe", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 1, IgnoreInaccessible = true })
                .Where(f => !NotTheProgram.IsMatch(Path.GetFileName(f))).Select(f => new FileInfo(f)).ToList();
            var key = CoverService.Normalize(name);
            // An exe named like the program wins, else the biggest one, usually the program itself.
            return (exes.FirstOrDefault(f => CoverService.Normalize(Path.GetFileNameWithoutExtension(f.Name)) is var n && n.Length > 1 && key.Contains(n))
                    ?? exes.MaxBy(f => f.Length))?.FullName;
        }
        catch (Exception ex) { App.Log(ex); return null; }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ShFileInfo
    {
        public IntPtr Icon;
        public int IconIndex;
        public uint Attributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string DisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string TypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SHGetFileInfo(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint PrivateExtractIcons(string file, int index, int cx, int cy, IntPtr[] icons, uint[]? ids, uint count, uint flags);

    [DllImport("user32.dll")]
    static extern bool DestroyIcon(IntPtr h);
}
