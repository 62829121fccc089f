/*
 * Decides at startup what the process will do, based on its command-line switches, checked in a
 * fixed order where the first match wins. Each diagnostic switch runs a one-shot job, writes its
 * result to a file named by a following argument, and shuts down. Uninstall and setup launches
 * show a SetupWindow instead. A normal launch takes the single-instance mutex, waits briefly for
 * it after an update, and tidies installation state. It then registers a named quit event that
 * closes the main window through the dispatcher, and opens the main window either into the tray or
 * with the intro.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PcOptimizer.Core;
using PcOptimizer.Services;

namespace PcOptimizer;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Single-instance mutex held for the rest of the process. It stays null for diagnostic, setup
    /// and uninstall runs, which return before it is created.
    /// </summary>
    private static Mutex? _single;

    /// <summary>
    /// The language switch is applied before Loc.Install, so localized strings are set up before
    /// any window or result text is produced.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Sprache per Schalter auf Englisch
        if (e.Args.Contains("--lang-en")) AppSettings.Current.Language = "en";
        Loc.Install();                                 // Sprache der Strings umbiegen

        // ---------- FPS-Messlauf (Dev-Tool) ----------
        int fp = Array.IndexOf(e.Args, "--fpsprobe");
        // Both the process name and the output path must follow the switch. For example, args
        // ["--fpsprobe","game","out.txt"] give fp=0 and 0+2<3; without the path argument the
        // switch is ignored and startup continues.
        if (fp >= 0 && fp + 2 < e.Args.Length)
        {
            string result;
            try
            {
                var ps = Process.GetProcessesByName(e.Args[fp + 1]);
                // Only the first process with that name is measured, and an empty result maps to
                // pid 0. Every returned Process object is disposed whether or not it is used.
                int pid = ps.FirstOrDefault()?.Id ?? 0;
                foreach (var x in ps) x.Dispose();
                if (pid == 0) result = "Prozess läuft nicht";
                else
                {
                    // Measures for a fixed five seconds and formats frame count, average and the 1
                    // % and 0.1 % lows into one line.
                    var f = await FpsMeter.MeasureAsync(pid, TimeSpan.FromSeconds(5));
                    result = $"OK: {f.Frames} Bilder in {f.Seconds} s → Ø {f.Avg} FPS, 1 % Low {f.Low1}, 0,1 % Low {f.Low01}";
                }
            }
            catch (Exception ex) { result = "FEHLER: " + ex.Message; }
            // The result file is written in every case, because each failure path above assigns an
            // error text to result.
            File.WriteAllText(e.Args[fp + 2], result);
            Shutdown();
            return;
        }

        // ---------- Selbsttest der Aktualisierung (Prüfschlüssel/Version, ohne Netz) ----------
        int vp = Array.IndexOf(e.Args, "--verify-update");
        // Needs three following arguments: the version JSON, the package file and the output path.
        if (vp >= 0 && vp + 3 < e.Args.Length)
        {
            string r;
            try
            {
                var info = UpdateService.Parse(File.ReadAllText(e.Args[vp + 1]));
                // Parse returning null means the JSON was rejected. Otherwise Verify checks the
                // package bytes against the parsed info, and only success reports the version.
                r = info == null ? "FEHLER: version.json ungültig"
                  : UpdateService.Verify(File.ReadAllBytes(e.Args[vp + 2]), info) ? "OK " + info.Version
                  : "FEHLER: Signatur/Hash passt nicht";
            }
            catch (Exception ex) { r = "FEHLER: " + ex.Message; }
            File.WriteAllText(e.Args[vp + 3], r);
            Shutdown();
            return;
        }

        // ---------- Screenshots der drei Setup-Zustände (Dev-Tool, Zielordner als Argument) ----------
        int sp = Array.IndexOf(e.Args, "--setup-snapshot");
        if (sp >= 0 && sp + 1 < e.Args.Length)
        {
            AppSettings.ReadOnly = true;
            // Keeps the app alive until the explicit Shutdown below, whatever windows open or
            // close while the three snapshots are taken in sequence.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            string dir = e.Args[sp + 1];
            Directory.CreateDirectory(dir);
            await SetupWindow.SnapshotAsync(SetupWindow.Mode.Install,   Path.Combine(dir, "setup-1-install.png"));
            await SetupWindow.SnapshotAsync(SetupWindow.Mode.Install,   Path.Combine(dir, "setup-2-fertig.png"), done: true);
            await SetupWindow.SnapshotAsync(SetupWindow.Mode.Uninstall, Path.Combine(dir, "setup-3-deinstall.png"));
            Shutdown();
            return;
        }

        // ---------- Test: NVIDIA-Treibereinstellungen (Dev-Tool) ----------
        int nv = Array.IndexOf(e.Args, "--nvprobe");
        if (nv >= 0 && nv + 1 < e.Args.Length)
        {
            var sb = new StringBuilder();
            void AddLine(string s) => sb.AppendLine(s);
            try
            {
                // Anzeigenamen aus der Treiberspalte — die ID sagt nichts über die Bedeutung
                foreach (uint sid in new uint[] { 0x10835002, 0x007BA09E, 0x00A879CF, 0x1057EB71,
                                                  0x00CE2691, 0x00AC8497, 0x0005F543,
                                                  0x10835000, 0x10835001, 0x10835005, 0x20C1221E })
                {
                    string values;
                    // Each ID is tried separately, so a failing lookup becomes an ERR entry and
                    // the loop goes on with the next ID. def receives the driver's default value.
                    try { var all = NvidiaProfiles.AvailableValues(sid, out uint def);
                          values = $"def=0x{def:X8} [{string.Join(", ", all.Select(x => "0x" + x.ToString("X8")))}]"; }
                    catch (Exception ex) { values = "ERR " + ex.Message; }
                    AddLine($"0x{sid:X8} „{NvidiaSettings.NameOf(sid)}“ {values}");
                    try { var g = NvidiaProfiles.GetGlobal(sid);
                          // A null value prints "-", and the location shows where the value was
                          // found.
                          AddLine($"     global: {g.Value?.ToString("X8") ?? "-"} ({g.Location})"); }
                    catch (Exception ex) { AddLine("     global ERR " + ex.Message); }
                }
                foreach (string exe in new[] { "cs2.exe", "RainbowSix.exe", "VALORANT-Win64-Shipping.exe",
                                                "r5apex_dx12.exe", "nyra-gibtsnicht.exe" })
                {
                    try
                    {
                        // A failure for one executable is caught per executable, so the remaining
                        // executables are still probed.
                        AddLine(exe + ": Profil „" + (NvidiaProfiles.ProfileNameFor(exe) ?? "(keins)") + "“");
                        foreach (uint sid in new uint[] { 0x10835002, 0x00A879CF, 0x007BA09E, 0x1057EB71 })
                        {
                            var v = NvidiaProfiles.GetForExe(exe, sid);
                            AddLine($"     0x{sid:X8} = {v.Value?.ToString("X8") ?? "-"} ({v.Location}, vordefiniert {v.IsPredefined})");
                        }
                    }
                    catch (Exception ex) { AddLine(exe + ": ERR " + ex.Message); }
                }
            }
            catch (Exception ex) { AddLine("FEHLER " + ex); }
            // The collected text is written even after an outer failure, because that failure is
            // appended as a FEHLER line.
            File.WriteAllText(e.Args[nv + 1], sb.ToString());
            Shutdown();
            return;
        }

        // ---------- Selbsttest (Dev-Tool) ----------
        int sf = Array.IndexOf(e.Args, "--selftest");
        if (sf >= 0 && sf + 1 < e.Args.Length)
        {
            SelfTest.Run(e.Args[sf + 1]);
            Shutdown();
            return;
        }

        // ---------- Ambient-Test: Animationswerte laufend, angehalten und fortgesetzt ----------
        int ap = Array.IndexOf(e.Args, "--ambientprobe");
        if (ap >= 0 && ap + 1 < e.Args.Length)
        {
            AppSettings.ReadOnly = true;
            var w = new MainWindow(dockToTray: false);
            MainWindow = w;
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            // Placed far off-screen, not activated and not in the taskbar, so the window runs its
            // real rendering without being seen or taking focus.
            w.Left = -20000; w.Top = -20000;
            w.ShowActivated = false;
            w.ShowInTaskbar = false;
            w.Show();
            var sb = new StringBuilder();
            // Each sample waits 1.5 s first, so the seven samples span at least about 10.5 s
            // across running, paused and resumed phases.
            async Task Sample(string label)
            {
                await Task.Delay(1500);
                var (x, y, rot) = w.AmbientSample();
                sb.AppendLine($"{label,-28} x={x,8:0.00} y={y,8:0.00} rot={rot,7:0.00}");
            }
            await Sample("laufend 1");
            await Sample("laufend 2");
            await Sample("laufend 3");
            w.SetAmbient(false);
            await Sample("angehalten 1");
            await Sample("angehalten 2");
            w.SetAmbient(true);
            await Sample("fortgesetzt 1");
            await Sample("fortgesetzt 2");
            File.WriteAllText(e.Args[ap + 1], sb.ToString());
            Shutdown();
            return;
        }

        // ---------- CPU-Last im Leerlauf (Dev-Tool) ----------
        int pp = Array.IndexOf(e.Args, "--perfprobe");
        if (pp >= 0 && pp + 1 < e.Args.Length)
        {
            AppSettings.ReadOnly = true;
            var w = new MainWindow(dockToTray: false);
            MainWindow = w;
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = -20000; w.Top = -20000;
            w.ShowActivated = false;
            w.ShowInTaskbar = false;                                   // kein Fokus-Rauben im Test
            w.Show();
            if (e.Args.Contains("--no-ambient")) w.SetAmbient(false);
            if (e.Args.Contains("--other-page")) w.NavTweaks.IsChecked = true;
            // Optional switches change the window before measuring. The 25 s settle time comes
            // before the optional monitor pause and before the CPU baseline is taken.
            await Task.Delay(25000);                                   // Einschwingzeit
            if (e.Args.Contains("--no-monitor")) w.Monitor.Paused = true;
            var me = Process.GetCurrentProcess();
            var cpu0 = me.TotalProcessorTime;
            var t0 = DateTime.UtcNow;
            await Task.Delay(20000);
            // Refresh drops cached process data, so the working-set figure reflects the end of the
            // measuring window.
            me.Refresh();
            // CPU time is divided by wall time and core count. For example, 2000 ms CPU over 20000
            // ms on 8 cores gives 2000/20000/8*100 = 1.25 %.
            double cpu = (me.TotalProcessorTime - cpu0).TotalMilliseconds
                       / (DateTime.UtcNow - t0).TotalMilliseconds / Environment.ProcessorCount * 100.0;
            File.WriteAllText(e.Args[pp + 1],
                $"CPU {cpu:0.00} % (aller Kerne), RAM {me.WorkingSet64 / 1048576} MB");
            Shutdown();
            return;
        }

        // ---------- Screenshots des Intro-Fensters (Dev-Tool, Zielordner als Argument) ----------
        int sfr = Array.IndexOf(e.Args, "--splash-frames");
        if (sfr >= 0 && sfr + 1 < e.Args.Length)
        {
            AppSettings.ReadOnly = true;               // Dev-Tool: Einstellungen nicht überschreiben
            var w = new MainWindow(dockToTray: false);
            MainWindow = w;
            await w.RunSplashFramesAsync(e.Args[sfr + 1]);
            Shutdown();
            return;
        }

        // ---------- Screenshot-Testlauf (Dev-Tool, Zielordner als Argument) ----------
        int snap = Array.IndexOf(e.Args, "--snapshot");
        if (snap >= 0 && snap + 1 < e.Args.Length)
        {
            AppSettings.ReadOnly = true;               // Dev-Tool: Einstellungen nicht überschreiben
            var w = new MainWindow(dockToTray: false);
            MainWindow = w;
            await w.RunSnapshotAsync(e.Args[snap + 1]);
            Shutdown();
            return;
        }

        // Errors are only logged, and the process always exits without opening a window.
        if (e.Args.Contains("--register-autostart"))
        {   // Startwert ist pfadgebunden → wird bei Versions-/Ordnerwechsel neu gesetzt
            try { Tray.SetAutostart(autostart: true); }
            catch (Exception ex) { Log(ex); }
            Shutdown();
            return;
        }

        if (e.Args.Contains("--uninstall"))
        {
            if (e.Args.Contains("--quiet"))
            {   // stille Deinstallation ohne Fenster
                // The quiet path removes data but does not revert changes, and exits immediately.
                Installer.Uninstall(revertChanges: false, removeData: true);
                Shutdown();
            }
            else
            {
                // Closing the setup window ends the process.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                MainWindow = new SetupWindow(SetupWindow.Mode.Uninstall);
                MainWindow.Show();
            }
            return;
        }

        if (Installer.IsSetupLaunch(e.Args))
        {
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow = new SetupWindow(SetupWindow.Mode.Install);
            MainWindow.Show();                    // eigener kurzer Lebensweg; kein Mutex,
            return;                               // keine Update-/Tray-Initialisierung
        }

        // first is true only if this call created the mutex, in which case it is also owned.
        // Otherwise another instance holds it.
        _single = new Mutex(true, "Local\\Nyra.SingleInstance", out bool first);
        // Retries only when launched with --updated: up to 20 attempts, 250 ms apart, so about 5 s
        // in total before giving up.
        for (int retry = 0;
             !first && e.Args.Contains("--updated") && retry < 20;
             retry++)
        {   // Selbst-Update nach Versionswechsel: die alte Instanz wird gerade beendet und
            // gibt das Mutex erst einen Moment nach unserem Start frei.
            await Task.Delay(250);
            // WaitOne(0) polls without blocking. An abandoned mutex is still acquired by this
            // thread, so it counts as success.
            try { first = _single.WaitOne(0); }
            catch (AbandonedMutexException) { first = true; }
        }
        if (!first) { Shutdown(); return; }       // läuft schon → beenden

        // These run only in the instance that owns the mutex, so two instances never do this
        // cleanup at the same time.
        UpdateService.CleanupOld();               // liegengebliebene Pakete/Staging von Update-Läufen
        Installer.SyncRegistration();             // Install-Icon/-Version je Version nachziehen
        Tray.MigrateAutostart();                  // Autostart einmalig nachziehen (nach Update/Neuinstall)

        // Beenden-Signal von außen (Update-Installer, Neustart)
        ThreadPool.RegisterWaitForSingleObject(
            new EventWaitHandle(false, EventResetMode.AutoReset, Installer.QuitEventName),
            (_, _) => Dispatcher.BeginInvoke(() => { (MainWindow as MainWindow)?.ExitApp(); }), null, -1, true);

        // Mit --tray direkt in den Tray, sonst Intro abspielen, sobald das Fenster geladen ist.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Because ShutdownMode is explicit, the Closed handler below is what ends the process when
        // the main window closes.
        var win = new MainWindow(dockToTray: true);
        MainWindow = win;
        win.Closed += (_, _) => Shutdown();
        if (e.Args.Contains("--tray"))
            win.HideToTray();
        else
        {
            // The shell stays invisible until PlaySplash runs, which happens once the window
            // raises Loaded.
            win.Shell.Opacity = 0;
            win.Loaded += (_, _) => win.PlaySplash();
            win.Show();
        }
    }

    /// <summary>
    /// Safe to call more than once: after the first call _single is null and both steps do nothing.
    /// </summary>
    public static void ReleaseSingleInstance()
    {   // vor External-Start (Update/Neustart): das eigene Mutex muss frei sein, bevor der neue
        // Prozess hochfährt — die alte Instanz steht sonst bis zum späten Prozessende im Weg.
        try { _single?.ReleaseMutex(); } catch { }
        _single?.Dispose();
        _single = null;
    }

    /// <summary>
    /// Logs the exception and shows it as an error toast when the main window is a MainWindow.
    /// Setting Handled keeps the application running.
    /// </summary>
    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception);
        (MainWindow as MainWindow)?.Toast("Fehler: " + e.Exception.Message, ToastKind.Error);
        e.Handled = true;
    }

    // Diagnose-Log (nur Debug) an derselben Stelle wie error.log, für Live-Tests.
    [Conditional("DEBUG")]
    public static void Trace(string msg)
    {
        try
        {
            // The folder is created first because AppendAllText does not create missing
            // directories. Any I/O error is ignored so tracing never throws.
            Directory.CreateDirectory(BackupStore.Folder);
            File.AppendAllText(Path.Combine(BackupStore.Folder, "trace.log"),
                $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\n");
        }
        catch { }
    }

    /// <summary>
    /// Appends the full exception text with a timestamp and a blank separator line. Failures are
    /// swallowed so logging from error paths cannot raise a second exception.
    /// </summary>
    public static void Log(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(BackupStore.Folder);
            File.AppendAllText(Path.Combine(BackupStore.Folder, "error.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\n\n");
        }
        catch { }
    }
}
