using System.Management;
using Microsoft.Win32;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

/// <summary>Windows-Dienste über WMI (Win32_Service) und die Registry. Der ursprüngliche Starttyp
/// wird vor der ersten Änderung in BackupStore.Current.Services gesichert.</summary>
public static class ServiceManager
{
    private const string Key = @"SYSTEM\CurrentControlSet\Services\";

    private static readonly Dictionary<string, ServiceTip> Tips = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DiagTrack"] = new(StartMode.Deaktiviert, "Telemetrie-Dienst – sendet Nutzungsdaten an Microsoft."),
        ["dmwappushservice"] = new(StartMode.Deaktiviert, "Leitet Telemetrie-Nachrichten weiter; wird sonst für nichts gebraucht."),
        ["RemoteRegistry"] = new(StartMode.Deaktiviert, "Erlaubt Zugriff auf die Registry über das Netzwerk – unnötiges Risiko."),
        ["RetailDemo"] = new(StartMode.Deaktiviert, "Vorführmodus für Geräte im Laden."),
        ["Fax"] = new(StartMode.Deaktiviert, "Nur für Faxgeräte nötig."),
        ["SysMain"] = new(StartMode.Deaktiviert, "Lädt Programme vorab in den RAM – auf SSDs kaum Nutzen, greift aber auch während des Spielens auf den Datenträger zu."),
        ["MapsBroker"] = new(StartMode.Manuell, "Lädt Offline-Karten herunter – nur für die Karten-App."),
        ["WerSvc"] = new(StartMode.Manuell, "Fehlerberichte an Microsoft – startet bei Bedarf von selbst."),
        ["PcaSvc"] = new(StartMode.Manuell, "Programmkompatibilitäts-Assistent – nur für sehr alte Programme nützlich."),
        ["TabletInputService"] = new(StartMode.Manuell, "Bildschirmtastatur und Stifteingabe – ohne Touchscreen nicht nötig."),
        ["XblAuthManager"] = new(StartMode.Manuell, "Xbox-Anmeldung – für Game-Pass-Spiele nötig, auf Manuell startet er nur bei Bedarf."),
        ["XblGameSave"] = new(StartMode.Manuell, "Xbox-Spielstände in der Cloud – für Game-Pass-Spiele nötig, auf Manuell startet er nur bei Bedarf."),
        ["XboxNetApiSvc"] = new(StartMode.Manuell, "Xbox-Live-Netzwerk – für Game-Pass-Spiele nötig, auf Manuell startet er nur bei Bedarf."),
        ["wuauserv"] = new(StartMode.Manuell, "Windows Update – nicht deaktivieren, sonst fehlen Sicherheitsupdates."),
    };

    public static List<ServiceItem> Load()
    {
        var list = new List<ServiceItem>();
        using var q = new ManagementObjectSearcher("SELECT Name, DisplayName, Description, StartMode, State FROM Win32_Service");
        using var res = q.Get();
        foreach (ManagementObject m in res)
            using (m)
            {
                var name = (string)m["Name"];
                list.Add(new ServiceItem
                {
                    Name = name,
                    DisplayName = m["DisplayName"] as string ?? name,
                    Description = m["Description"] as string ?? "",
                    Running = m["State"] as string == "Running",
                    Mode = (m["StartMode"] as string) switch { "Manual" => StartMode.Manuell, "Disabled" => StartMode.Deaktiviert, _ => StartMode.Automatisch },
                    Tip = Tips.GetValueOrDefault(name),
                });
            }
        return list.OrderBy(s => s.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public static void SetMode(ServiceItem s, StartMode m)
    {
        var backup = BackupStore.Current.Services;
        bool fresh = backup.TryAdd(s.Name, ReadStart(s.Name));
        if (fresh) BackupStore.Save();
        try { ChangeStartMode(s.Name, m switch { StartMode.Automatisch => 2, StartMode.Manuell => 3, _ => 4 }); }
        catch
        {
            // Nothing changed, so the service must not show up as "changed".
            if (fresh) { backup.Remove(s.Name); BackupStore.Save(); }
            throw;
        }
        s.Mode = m;
    }

    public static void Restore(ServiceItem s)
    {
        if (!BackupStore.Current.Services.TryGetValue(s.Name, out var orig)) return;
        s.Mode = WriteBack(s.Name, orig);
        BackupStore.Current.Services.Remove(s.Name);
        BackupStore.Save();
    }

    public static void RestoreAll()
    {
        foreach (var (name, orig) in BackupStore.Current.Services.ToList())
            // One failing service (e.g. uninstalled since) must not keep the others from being restored.
            try { WriteBack(name, orig); BackupStore.Current.Services.Remove(name); }
            catch (Exception ex) { App.Log(ex); }
        BackupStore.Save();
    }

    public static void StartOrStop(ServiceItem s, bool start)
    {
        using var svc = Service(s.Name);
        Check(svc.InvokeMethod(start ? "StartService" : "StopService", null));
        string want = start ? "Running" : "Stopped";
        // The SCM only accepts the request; the state change follows asynchronously.
        for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < 30; Thread.Sleep(250))
        {
            svc.Get();
            s.Running = svc["State"] as string == "Running";
            if (svc["State"] as string == want) return;
        }
        throw new InvalidOperationException(start ? "Der Dienst ist nicht rechtzeitig gestartet." : "Der Dienst hat nicht rechtzeitig angehalten.");
    }

    /// <summary>Registry start value ("0".."4") plus "d" for a delayed automatic start.</summary>
    private static string ReadStart(string name)
    {
        using var k = Reg.Open(RegistryHive.LocalMachine, Key + name, false)
                      ?? throw new InvalidOperationException("Dienst nicht gefunden.");
        return $"{k.GetValue("Start")}" + (k.GetValue("DelayedAutostart") is 1 ? "d" : "");
    }

    private static StartMode WriteBack(string name, string orig)
    {
        int start = int.Parse(orig.TrimEnd('d'));
        ChangeStartMode(name, start);
        // WMI cannot set the delayed start; the SCM reads this value at boot, the only time it matters.
        if (orig.EndsWith('d'))
            using (var k = Reg.Create(RegistryHive.LocalMachine, Key + name)) k.SetValue("DelayedAutostart", 1, RegistryValueKind.DWord);
        return start <= 2 ? StartMode.Automatisch : start == 3 ? StartMode.Manuell : StartMode.Deaktiviert;
    }

    /// <summary>Through the SCM (WMI), so the change applies at once and not only after a reboot.</summary>
    private static void ChangeStartMode(string name, int start)
    {
        using var svc = Service(name);
        Check(svc.InvokeMethod("ChangeStartMode", [start switch { 0 => "Boot", 1 => "System", 2 => "Automatic", 3 => "Manual", _ => "Disabled" }]));
    }

    private static ManagementObject Service(string name) => new($"Win32_Service.Name='{name}'");

    private static void Check(object rc)
    {
        uint code = Convert.ToUInt32(rc);
        if (code != 0) throw new InvalidOperationException(code switch
        {
            2 => "Zugriff verweigert – dafür werden Admin-Rechte gebraucht.",
            3 => "Andere laufende Dienste hängen von diesem Dienst ab.",
            5 => "Der Dienst nimmt diesen Befehl gerade nicht an.",
            14 => "Der Dienst ist deaktiviert.",
            _ => Loc.F("Windows hat abgelehnt (Fehler {0}).", code),
        });
    }
}
