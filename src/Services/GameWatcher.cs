using System.ComponentModel;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

/// <summary>
/// The game boost ("Nyra Core"): polls the process list for the game of an enabled profile,
/// applies that profile's settings while the game runs and undoes them when it ends. Polling
/// needs no admin rights and runs from the tray as well.
/// </summary>
public sealed class GameWatcher
{
    static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);

    // Guards ticks against Stop: a tick and Stop never overlap, so a boost is undone exactly once.
    readonly object _lock = new();
    System.Threading.Timer? _timer;
    bool _vibranceChanged;
    // The scheme active before the boost, kept only in memory: BackupStore.PowerPlan belongs to
    // the powerplan tweak and must not be overwritten by a temporary switch.
    string? _prevScheme;

    /// <summary>The profile being boosted now (one of AppSettings.Current.Profiles), else null.</summary>
    public GameProfile? Active { get; private set; }
    /// <summary>Raised on the watcher's thread when a boost starts (the profile) or ends (null).</summary>
    public event Action<GameProfile?>? ActiveChanged;

    public void Start()
    {
        // One-shot timer, re-armed after each tick, so a slow tick (closing apps) never overlaps the next.
        lock (_lock) _timer ??= new System.Threading.Timer(_ => Tick(), null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Ends the watch and undoes an active boost.</summary>
    public void Stop()
    {
        lock (_lock)
        {
            _timer?.Dispose();
            _timer = null;
            // No balloon: the app is quitting and the tray icon goes right after.
            if (Active != null) End(notify: false);
        }
    }

    void Tick()
    {
        lock (_lock)
        {
            if (_timer == null) return;   // stopped while this tick waited for the lock
            try
            {
                var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in Process.GetProcesses())
                    using (p) running.Add(p.ProcessName);
                // Switching the profile off (or removing it) while playing also ends its boost.
                if (Active is { } a && (!a.Enabled || !running.Contains(ProcName(a)))) End(notify: true);
                // A copy, since the Games page changes the list on the UI thread.
                if (Active == null && AppSettings.Current.Profiles.ToArray()
                        .FirstOrDefault(p => p.Enabled && running.Contains(ProcName(p))) is { } game)
                    Begin(game);
            }
            catch (Exception ex) { App.Log(ex); }
            _timer.Change(Interval, Timeout.InfiniteTimeSpan);
        }
    }

    static string ProcName(GameProfile p) => Path.GetFileNameWithoutExtension(p.Exe);

    void Begin(GameProfile p)
    {
        // Each step stands alone: one that fails (no driver, no rights) must not skip the others.
        if (p.ChangeVibrance && Vibrance.IsSupported) Try(() => { Vibrance.SetPercent(p.Vibrance); _vibranceChanged = true; });
        if (p.HighPriority && Admin.IsElevated) Try(() => SetHighPriority(p, true));
        if (p.UltimatePower) Try(() => { var prev = TweakService.ActiveScheme(); TweakService.ActivateUltimate(); _prevScheme = prev; });
        if (p.PurgeStandby && Admin.IsElevated) Try(() => TweakService.PurgeStandby());
        if (p.CloseApps) Try(CloseApps);
        if (p.TimerBoost) Try(TimerResolution.Request);
        // The page updates LastPlayed only while it is loaded; in tray mode only this does.
        Try(() => { p.LastPlayed = DateTime.Now; AppSettings.Current.Save(); });
        Active = p;
        if (AppSettings.Current.BoostNotifications)
            Try(() => Tray.Notify(Loc.F("Boost aktiv: {0}", p.Name), "Wird zurückgesetzt, sobald du das Spiel beendest."));
        ActiveChanged?.Invoke(p);
    }

    void End(bool notify)
    {
        var p = Active!;
        // Back to the desktop value; null means the neutral 50.
        if (_vibranceChanged) Try(() => Vibrance.SetPercent(AppSettings.Current.DesktopVibrance ?? 50));
        if (_prevScheme is { } prev) Try(() => TweakService.SetScheme(prev));
        // Release is a no-op unless Request ran (TimerResolution keeps that state itself).
        Try(TimerResolution.Release);
        _vibranceChanged = false;
        _prevScheme = null;
        Active = null;
        if (notify && AppSettings.Current.BoostNotifications)
            Try(() => Tray.Notify(Loc.F("Boost beendet: {0}", p.Name), "Alles ist wieder wie vorher."));
        ActiveChanged?.Invoke(null);
    }

    static void Try(Action step)
    {
        try { step(); } catch (Exception ex) { App.Log(ex); }
    }

    /// <summary>
    /// Sets every running process of the game to High, or back to Normal. A game that is not
    /// running is no error.
    /// </summary>
    public static void SetHighPriority(GameProfile profile, bool on)
    {
        bool denied = false;
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(profile.Exe)))
            using (p)
                try { p.PriorityClass = on ? ProcessPriorityClass.High : ProcessPriorityClass.Normal; }
                catch (InvalidOperationException) { }   // exited in the meantime
                catch (Win32Exception) { denied = true; }   // e.g. shielded by an anti-cheat
        if (denied) throw new InvalidOperationException("Die Priorität ließ sich nicht ändern – das Spiel verweigert den Zugriff.");
    }

    static void CloseApps()
    {
        foreach (var app in BoostService.Known.Where(BoostService.IsEnabled))
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(app.Exe)))
                using (p)
                    // Asks the main window to close first; tray-only processes have none and are ended.
                    try { if (!p.CloseMainWindow() || !p.WaitForExit(3000)) p.Kill(entireProcessTree: true); }
                    catch (Exception ex) { App.Log(ex); }
    }
}
