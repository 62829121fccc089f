using PcOptimizer.Core;

namespace PcOptimizer.Services;

/// <summary>
/// Vorinstallierte Store-Apps, die ein Spiele-PC nicht braucht. Die Xbox-Apps fehlen mit Absicht:
/// Game Bar und Game Pass hängen an ihnen.
/// </summary>
public static class AppxService
{
    static readonly (string Name, string FriendlyName, string Note)[] Known =
    [
        ("Microsoft.BingNews", "Microsoft News", "Nachrichten-App, lädt im Hintergrund Schlagzeilen."),
        ("Microsoft.BingWeather", "Wetter", "Wetter-App, aktualisiert sich im Hintergrund."),
        ("Microsoft.GetHelp", "Hilfe anfordern", "Support-App von Microsoft."),
        ("Microsoft.Getstarted", "Tipps", "Einführungstipps zu Windows."),
        ("Microsoft.MicrosoftSolitaireCollection", "Solitaire Collection", "Kartenspiele mit Werbung."),
        ("Microsoft.MicrosoftOfficeHub", "Microsoft 365 (Office)", "Startseite für Office-Abos, nicht Office selbst."),
        ("Microsoft.People", "Kontakte", "Kontakte-App, kaum genutzt."),
        ("Microsoft.WindowsFeedbackHub", "Feedback-Hub", "Rückmeldungen an Microsoft."),
        ("Microsoft.WindowsMaps", "Karten", "Offline-Karten und Kartendienst."),
        ("Microsoft.ZuneVideo", "Filme & TV", "Video-Store von Microsoft."),
        ("Microsoft.SkypeApp", "Skype", "Vorinstalliertes Skype."),
        ("Microsoft.549981C3F5F10", "Cortana", "Sprachassistentin, läuft gern im Hintergrund."),
        ("Microsoft.MixedReality.Portal", "Mixed-Reality-Portal", "Nur für VR-Brillen mit Windows Mixed Reality."),
        ("Microsoft.Microsoft3DViewer", "3D-Viewer", "Betrachter für 3D-Modelle."),
        ("Microsoft.Todos", "Microsoft To Do", "Aufgabenliste von Microsoft."),
        ("Microsoft.PowerAutomateDesktop", "Power Automate", "Automatisierung für Büroabläufe."),
        ("Clipchamp.Clipchamp", "Clipchamp", "Videoschnitt-App mit Online-Konto."),
        ("MicrosoftTeams", "Teams (privat)", "Vorinstallierter Teams-Chat, startet mit Windows."),
        ("MSTeams", "Teams (privat)", "Vorinstallierter Teams-Chat, startet mit Windows."),
        ("king.com.CandyCrushSaga", "Candy Crush Saga", "Werbe-Spiel, von Windows vorinstalliert."),
        ("king.com.CandyCrushSodaSaga", "Candy Crush Soda Saga", "Werbe-Spiel, von Windows vorinstalliert."),
        ("Disney.37853FC22B2CE", "Disney+", "Vorinstallierte Streaming-App."),
    ];

    /// <summary>Die bekannten Apps, die für diesen Benutzer installiert sind.</summary>
    public static List<BloatApp> Load()
    {
        var (code, output) = Admin.RunPs("Get-AppxPackage | ForEach-Object { $_.Name + '|' + $_.PackageFullName }");
        if (code != 0) throw new InvalidOperationException("Die Store-Apps ließen sich nicht auflisten.");
        var installed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            if (line.Split('|') is [var name, var full]) installed.TryAdd(name, full);
        return Known.Where(k => installed.ContainsKey(k.Name))
                    .Select(k => new BloatApp(k.Name, k.FriendlyName, installed[k.Name], k.Note)).ToList();
    }

    public static void Remove(BloatApp app)
    {
        // With redirected streams PowerShell writes errors as CLIXML: the script puts Windows' reason
        // on standard output itself (e.g. a system app that cannot be removed).
        var (code, output) = Admin.RunPs(
            $"try {{ Remove-AppxPackage -Package '{app.FullName}' -ErrorAction Stop }} catch {{ $_.Exception.Message; exit 1 }}");
        if (code == 0) return;
        var first = output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        throw new InvalidOperationException(first ?? "Die App ließ sich nicht entfernen.");
    }
}
