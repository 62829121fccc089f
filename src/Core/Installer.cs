/*
 * Installs the running executable into a program folder, creates shortcuts and writes the Windows
 * uninstall entry, and later removes all of this again. Install first asks running copies to quit,
 * then replaces the executable, and only then writes shortcuts and registry data. SyncRegistration
 * keeps the registered version in line with the running build. Uninstall can restore backed-up
 * settings, deletes links, registry entry and optionally the data folder, and removes the install
 * folder through a delayed shell command.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using PcOptimizer.Services;

namespace PcOptimizer.Core;

/// <summary>
/// Setup, Deinstallation, Updates: Nyra als ordentliches Windows-Programm mit Startmenü-Eintrag,
/// Programme-und-Funktionen-Registrierung und sauberer Deinstallation.
/// </summary>
public static class Installer
{
    public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Nyra";
    /// <summary>
    /// The "Local\" prefix puts the event in the current session's namespace; CloseRunningInstances
    /// sets it to ask other running instances to quit.
    /// </summary>
    public const string QuitEventName = @"Local\Nyra.Quit";

    public static string DefaultDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Nyra");

    public static string InstalledExe(string dir) => Path.Combine(dir, "Nyra.exe");
    private static string StartMenuLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Nyra.lnk");
    private static string DesktopLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Nyra.lnk");

    /// <summary>Nyra-Setup.exe oder explizit --install
    /// → Assistent statt normalem Programmstart.</summary>
    public static bool IsSetupLaunch(string[] args)
    {
        if (args.Contains("--install")) return true;
        // Example: a process file "X-Setup.exe" gives "X-Setup", which contains "setup" ignoring
        // case, so setup mode starts.
        return Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "")
            .Contains("setup", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Installationsordner laut Registrierung (null = nicht installiert oder EXE fehlt).</summary>
    public static string? InstalledDir()
    {
        // A missing or non-string InstallLocation means not installed; a registered folder without
        // the executable also yields null.
        if (Reg.Get(RegistryHive.LocalMachine, UninstallKey, "InstallLocation") is not string dir) return null;
        return File.Exists(InstalledExe(dir)) ? dir : null;
    }

    public static Version? InstalledVersion()
    {
        var v = Reg.Get(RegistryHive.LocalMachine, UninstallKey, "DisplayVersion") as string;
        return Version.TryParse(v, out var r) ? r : null;
    }

    public static bool RunningInstalled
    {
        get
        {
            var dir = InstalledDir();
            // True only when the registered executable's full path matches this process's path,
            // ignoring case.
            return dir != null && string.Equals(Path.GetFullPath(InstalledExe(dir)), Environment.ProcessPath,
                StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// With Register false only the executable is copied: no instances are closed, no shortcuts or
    /// registry entries are made.
    /// </summary>
    public sealed record Options(string Dir, bool DesktopShortcut, bool Autostart, bool Register = true);

    /// <summary>Installiert/aktualisiert Nyra. Liefert den Pfad zur installierten EXE.</summary>
    public static string Install(Options o, IProgress<string>? step = null)
    {
        if (o.Register)
        {
            step?.Report("Nyra wird beendet …");
            CloseRunningInstances(o.Dir);
        }
        step?.Report("Dateien werden kopiert …");
        Directory.CreateDirectory(o.Dir);
        var exe = InstalledExe(o.Dir);
        if (File.Exists(exe))
        {
            // Eine laufende EXE kann zwar umbenannt, nicht aber überschrieben/gelöscht werden.
            var old = exe + ".old";
            try { if (File.Exists(old)) File.Delete(old); } catch { }
            // If the rename fails, a direct delete is tried; if that fails too, the exception
            // leaves Install.
            try { File.Move(exe, old); } catch { File.Delete(exe); }
        }
        // The program installs itself by copying the executable that is currently running.
        File.Copy(Environment.ProcessPath!, exe, true);
        // Ohne Registrierung nur die EXE kopieren, keine Verknüpfungen und kein Windows-Eintrag
        if (!o.Register) return exe;

        step?.Report("Verknüpfungen werden angelegt …");
        CreateShortcut(StartMenuLink, exe);
        // Without the option an existing desktop link is deleted, so an update can also remove the
        // shortcut.
        if (o.DesktopShortcut) CreateShortcut(DesktopLink, exe);
        else if (File.Exists(DesktopLink)) File.Delete(DesktopLink);

        step?.Report("Wird bei Windows registriert …");
        Register(o.Dir, exe);
        return exe;
    }

    private static void Register(string dir, string exe)
    {
        // Writes under HKEY_LOCAL_MACHINE, which needs an elevated process.
        using var k = Registry.LocalMachine.CreateSubKey(UninstallKey, true);
        k.SetValue("DisplayName", "Nyra – Game Optimizer");
        k.SetValue("DisplayVersion", UpdateService.Current.ToString());
        k.SetValue("Publisher", "Nyra");
        k.SetValue("DisplayIcon", "\"" + exe + "\",0");
        k.SetValue("InstallLocation", dir);
        k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
        k.SetValue("QuietUninstallString", "\"" + exe + "\" --uninstall --quiet");
        k.SetValue("URLInfoAbout", "https://nyra.example/");
        k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        // EstimatedSize is stored in kilobytes, e.g. a 5,242,880-byte file gives 5120.
        k.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord);
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    /// <summary>Hält die Programme-und-Funktionen-Anzeige auf dem Stand der laufenden Version.</summary>
    public static void SyncRegistration()
    {
        try
        {
            // Only an elevated process running from the registered location rewrites the entry,
            // and only when the stored version differs from the current one.
            if (!Admin.IsElevated || !RunningInstalled) return;
            if (InstalledVersion() != UpdateService.Current)
                Register(Path.GetDirectoryName(Environment.ProcessPath)!, Environment.ProcessPath!);
        }
        catch (Exception ex) { App.Log(ex); }
    }

    /// <summary>Deinstallieren. Der Installationsordner wird zeitverzögert über cmd gelöscht,
    /// damit auch der Ordner entfernt werden kann, aus dem Nyra gerade läuft.</summary>
    public static void Uninstall(bool revertChanges, bool removeData)
    {
        if (revertChanges) RevertAll();
        try { Tray.SetAutostart(false); } catch { }
        foreach (var lnk in new[] { StartMenuLink, DesktopLink })
            try { if (File.Exists(lnk)) File.Delete(lnk); } catch { }
        // Falls back to this executable's folder when the registration is gone or its executable
        // is missing.
        var installDir = InstalledDir() ?? Path.GetDirectoryName(Environment.ProcessPath)!;
        try { Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false); } catch { }
        if (removeData) try { Directory.Delete(BackupStore.Folder, true); } catch { }

        // The folder is removed only if its name ends with the expected program folder name and
        // the executable is in it; the ping to the local loopback merely waits about two seconds
        // so this process can exit first.
        if (installDir.EndsWith("Nyra", StringComparison.OrdinalIgnoreCase) && File.Exists(InstalledExe(installDir)))
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"{installDir}\"")
                { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
    }

    private static void RevertAll()
    {
        // Each revert has its own try, so one failing item is logged and the rest still run.
        foreach (var t in TweakService.All)
            try { if (t.CanRevert) TweakService.Revert(t); } catch (Exception ex) { App.Log(ex); }
        try { ServiceManager.RestoreAll(); } catch (Exception ex) { App.Log(ex); }
        try { if (NvidiaSettings.IsSupported) NvidiaProfiles.RevertAll(); } catch (Exception ex) { App.Log(ex); }
    }

    /// <summary>Läuft Nyra noch? → bitten, sich zu beenden, notfalls erzwingen.</summary>
    private static void CloseRunningInstances(string dir)
    {
        try
        {
            // The event exists only while another instance has created it; with none running,
            // nothing is signalled.
            if (EventWaitHandle.TryOpenExisting(QuitEventName, out var quit))
            {
                quit.Set();
                quit.Dispose();
            }
        }
        catch { }

        var self = Environment.ProcessId;
        // One deadline covers all processes: if the first takes 4 seconds to exit, the next one
        // gets at most about 2.
        var deadline = DateTime.Now.AddSeconds(6);
        foreach (var p in Process.GetProcessesByName("Nyra"))
        {
            using (p)
            {
                if (p.Id == self) continue;
                try
                {
                    var left = deadline - DateTime.Now;
                    if (left > TimeSpan.Zero && p.WaitForExit(left)) continue;
                    // Only processes whose executable lies in the target folder are killed;
                    // reading MainModule can throw for protected processes, which the catch skips.
                    if (string.Equals(Path.GetDirectoryName(p.MainModule?.FileName), dir, StringComparison.OrdinalIgnoreCase))
                        p.Kill();
                }
                catch { }
            }
        }
    }

    internal static void CreateShortcut(string lnk, string target)
    {
        // The shell's COM object is created by ProgID and driven through dynamic, since no typed
        // interop is referenced.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
        var sc = shell.CreateShortcut(lnk);
        sc.TargetPath = target;
        sc.WorkingDirectory = Path.GetDirectoryName(target)!;
        sc.IconLocation = target + ",0";
        sc.Description = "Nyra – Game Optimizer";
        sc.Save();
    }
}
