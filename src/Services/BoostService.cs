using PcOptimizer.Core;

namespace PcOptimizer.Services;

/// <summary>
/// The background apps that the Games page offers to close when a game starts ("System-Tweaks").
/// The toggles live in AppSettings.BoostApps, keyed by exe; an app never switched on stays open.
/// </summary>
public static class BoostService
{
    // Recorders and overlays (the ones StutterCheck warns about) plus common sync/chat clients
    // that keep working in the background while a game runs.
    public static IReadOnlyList<BoostApp> Known { get; } =
    [
        new("Medal", "Medal.exe", "Nimmt im Hintergrund Clips auf"),
        new("Overwolf", "Overwolf.exe", "Overlays und Aufnahme im Hintergrund"),
        new("Outplayed", "Outplayed.exe", "Nimmt im Hintergrund Clips auf"),
        new("SteelSeries GG", "SteelSeriesGG.exe", "Moments nimmt im Hintergrund auf"),
        new("OBS Studio", "obs64.exe", "Replay-Puffer kostet Leistung"),
        new("RivaTuner", "RTSS.exe", "Overlay in jedem Spiel"),
        new("Insights Capture", "Insights Capture.exe", "Nimmt im Hintergrund Clips auf"),
        new("OneDrive", "OneDrive.exe", "Synchronisiert Dateien im Hintergrund"),
        new("Microsoft Teams", "ms-teams.exe", "Läuft im Hintergrund mit"),
        new("Adobe Creative Cloud", "Creative Cloud.exe", "Adobe-Dienste im Hintergrund"),
    ];

    public static bool IsEnabled(BoostApp app) =>
        AppSettings.Current.BoostApps.TryGetValue(app.Exe, out var on) && on;

    public static void SetEnabled(BoostApp app, bool on)
    {
        AppSettings.Current.BoostApps[app.Exe] = on;
        AppSettings.Current.Save();
    }
}
