/*
 * Builds a ranked list of likely causes of stutter on the local PC by running a series of
 * independent checks, each a lazy iterator that yields Finding records with a level, an
 * explanation and, where possible, a fix delegate or a navigation target. Run calls the checks in
 * a fixed order and reports a progress label before each group. It gathers everything into one
 * list and sorts it by level, highest first. The checks read the system through WMI queries,
 * process snapshots, drive info, the tweak list and driver services. A check that throws is logged
 * while the remaining checks still run. Fix delegates are only stored here and change nothing
 * until the caller invokes one.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

public static class StutterCheck
{
    /// <summary>Fehlern-Jagd: sucht die wahrscheinlichsten Gründe für Ruckler, hakeliges Bild und Mikroruckler – als erklärte Liste mit Verursacher.</summary>
    public static List<Finding> Run(IProgress<string>? step = null)
    {
        var r = new List<Finding>();

        // Each check is an iterator, so its body only runs while AddRange enumerates it; the try
        // therefore also catches exceptions thrown inside the check's yield body, not just the
        // call itself.
        void Add(Func<IEnumerable<Finding>> check)
        { try { r.AddRange(check()); } catch (Exception ex) { App.Log(ex); } }

        // BackgroundLoad sleeps for 1.5 seconds, so the progress step that precedes it is the
        // slowest one the caller sees.
        step?.Report("Arbeitsspeicher …"); Add(Memory); Add(PageFile);
        step?.Report("Laufwerke und Spiele …"); Add(Disks);
        step?.Report("Bildschirme …"); Add(Displays);
        step?.Report("Hintergrundlast …"); Add(BackgroundLoad); Add(Recorders);
        step?.Report("Windows und Treiber …"); Add(WindowsSettings); Add(Driver);
        // OrderByDescending is stable, so findings with equal level keep the order in which the
        // checks produced them.
        return r.OrderByDescending(f => f.Level).ToList();
    }

    // ----- Arbeitsspeicher -----

    static IEnumerable<Finding> Memory()
    {
        // Alle Riegel einzeln lesen.
        var sticks = new List<(long cap, int conf, int speed, int smbios, string part)>();
        // Each physical module is one row; missing values become 0 or an empty string, so a module
        // without a reported speed does not throw during conversion.
        using (var ms = new System.Management.ManagementObjectSearcher(
                   "SELECT Capacity, ConfiguredClockSpeed, Speed, SMBIOSMemoryType, PartNumber FROM Win32_PhysicalMemory"))
            foreach (System.Management.ManagementObject m in ms.Get())
                sticks.Add((Convert.ToInt64(m["Capacity"] ?? 0L), Convert.ToInt32(m["ConfiguredClockSpeed"] ?? 0),
                            Convert.ToInt32(m["Speed"] ?? 0), Convert.ToInt32(m["SMBIOSMemoryType"] ?? 0),
                            (m["PartNumber"]?.ToString() ?? "").Trim()));
        // With no modules reported, nothing is yielded at all, including the total-RAM and
        // memory-load warnings below, and Min is never called on an empty list.
        if (sticks.Count == 0) yield break;

        var total = sticks.Sum(x => x.cap);
        // The slowest module sets the reported speed, e.g. 3200 and 2133 give 2133; a module
        // reporting 0 makes speed 0, which disables both speed checks below because each requires
        // speed > 0.
        var speed = sticks.Min(x => x.conf);
        // Type and the capacity shown in desc come from the first module only, so a mixed set is
        // described as if every module matched it.
        int smbios = sticks[0].smbios;
        string type = smbios == 34 ? "DDR5" : smbios == 26 ? "DDR4" : "RAM";
        string desc = Loc.F("{0}× {1}, {2} {3} MT/s", sticks.Count, Format.Bytes(sticks[0].cap), type, speed);

        // XMP/EXPO: die Nenn-Geschwindigkeit steht in der Modulnummer des Riegels.
        int xmp = sticks.Select(x => RatedFromPart(x.part)).DefaultIfEmpty(0).Min();

        // Ohne XMP/EXPO laufen RAM-Kits oft auf JEDEC-Basis (2133 bei DDR4, ~4800 bei DDR5).
        bool slowDefault = smbios == 26 && speed > 0 && speed <= 2666
                        || smbios == 34 && speed > 0 && speed <= 4800;

        // This finding is independent of the speed branch below, so a single module can produce
        // both this and an XMP/EXPO finding.
        if (sticks.Count == 1)
            yield return new() { Level = FindingLevel.Bad,
                Title = "Nur ein RAM-Riegel (Single-Channel)",
                Detail = Loc.F("{0}. Mit nur einem Riegel halbiert sich die Speicher-Bandbreite – das kostet in vielen Spielen spürbar FPS und sorgt für Ruckler. Ein zweiter gleicher Riegel hilft am meisten.", desc) };

        // xmp is the minimum over all modules, so one unrecognised part number makes it 0 and
        // suppresses this branch. The 100 MT/s margin means rated 6000 running at 4800 is flagged
        // (6000 > 4900) while rated 3200 at 3133 is not (3200 > 3233 fails). The Ok entry only
        // appears when neither warning fired and there is more than one module.
        if (xmp > speed + 100 && speed > 0)
            yield return new() { Level = FindingLevel.Bad,
                Title = Loc.F("RAM läuft mit {0} statt {1} MT/s – XMP/EXPO ist aus", speed, xmp),
                Detail = Loc.F("{0} ({1}) ist für {2} MT/s gebaut. Im BIOS „XMP“ (Intel) bzw. „EXPO/DOCP“ (AMD) einschalten – das ist eine vorgesehene Einstellung, kein Übertakten. Bringt vor allem bessere 1-%-Lows.", desc, sticks[0].part, xmp) };
        else if (xmp == 0 && slowDefault)
            yield return new() { Level = FindingLevel.Warn,
                Title = "RAM läuft vermutlich ohne XMP/EXPO",
                Detail = Loc.F("{0}. Gaming-RAM ist meist für mehr ausgelegt (z. B. 3200–3600 bei DDR4, 6000 bei DDR5) – steht auf dem Riegel. Wenn ja: im BIOS „XMP“ bzw. „EXPO“ einschalten.", desc) };
        else if (sticks.Count > 1)
            yield return new() { Level = FindingLevel.Ok, Title = "Arbeitsspeicher",
                Detail = Loc.F("{0}, Dual-Channel.", desc) };

        var mem = new Native.MEMORYSTATUSEX();
        // Fills the struct in place; dwMemoryLoad is the percentage of physical memory currently
        // in use.
        Native.GlobalMemoryStatusEx(mem);
        // With a 15 GiB threshold, a 16 GiB total passes while 8 or 12 GiB warns.
        if (total < 15L * 1024 * 1024 * 1024)
            yield return new() { Level = FindingLevel.Warn,
                Title = "Wenig Arbeitsspeicher",
                Detail = Loc.F("{0} RAM. Aktuelle Spiele wollen 16 GB – mit weniger lagert Windows aus, das ruckelt.", Format.Bytes(total)) };
        // The attached fix purges the standby list when the user clicks it; at 85 % or more the
        // warning appears.
        if (mem.dwMemoryLoad >= 85)
            yield return new() { Level = FindingLevel.Warn,
                Title = "Arbeitsspeicher gerade fast voll",
                Detail = Loc.F("{0} % belegt. Browser und Hintergrund-Apps schließen oder den Standby-Speicher leeren.", mem.dwMemoryLoad),
                FixText = "Standby leeren", Fix = TweakService.PurgeStandby };
    }

    /// <summary>Liest die Nenn-Geschwindigkeit aus der Modulnummer, z. B. KF560C36BBE-32 → 6000, CMK32GX5M2X6000C32 → 6000.</summary>
    internal static int RatedFromPart(string part)
    {
        // Upper-casing lets the upper-case patterns match part numbers written in any case; every
        // pattern is anchored at the start.
        string p = part.ToUpperInvariant();
        Match m;
        // Four digits are taken directly as MT/s, e.g. F4-3600C16 gives 3600.
        if ((m = Regex.Match(p, @"^F[45]-(\d{4})C")).Success) return int.Parse(m.Groups[1].Value);          // G.Skill
        // The greedy middle part skips the capacity code, e.g. CMK32GX5M2X6000C32 matches X5M2,
        // then X, then 6000.
        if ((m = Regex.Match(p, @"^CM[A-Z0-9]*X[45]M\d[A-Z](\d{4})C")).Success) return int.Parse(m.Groups[1].Value); // Corsair
        // Two digits are multiplied by 100, e.g. KF560C36BBE-32 captures 60 and returns 6000.
        if ((m = Regex.Match(p, @"^KF[45](\d{2})C")).Success) return int.Parse(m.Groups[1].Value) * 100;    // Kingston FURY
        // Also two digits times 100, e.g. a part with 16G32C after the prefix returns 3200.
        if ((m = Regex.Match(p, @"^BL\d+G(\d{2})C")).Success) return int.Parse(m.Groups[1].Value) * 100;    // Ballistix
        // Zero means "rated speed unknown", which Memory treats as no XMP information.
        return 0;
    }

    /// <summary>
    /// Reports only when automatic management is off and Win32_PageFileUsage returns no rows,
    /// meaning no page file is in use.
    /// </summary>
    static IEnumerable<Finding> PageFile()
    {
        bool auto = false, any = false;
        using (var cs = new System.Management.ManagementObjectSearcher(
                   "SELECT AutomaticManagedPagefile FROM Win32_ComputerSystem"))
            foreach (System.Management.ManagementObject m in cs.Get())
                auto = m["AutomaticManagedPagefile"] is bool b && b;
        using (var pf = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_PageFileUsage"))
            any = pf.Get().Count > 0;
        if (!auto && !any)
            yield return new()
            {
                Level = FindingLevel.Bad,
                Title = "Auslagerungsdatei ist aus",
                Detail = "Ohne Auslagerungsdatei stürzen Spiele bei vollem RAM ab oder stocken. " +
                         "Windows → „Erweiterte Systemeinstellungen“ → Leistung → Virtueller Arbeitsspeicher → „automatisch verwalten“.",
            };
    }

    // ----- Laufwerk & Spiele -----

    static IEnumerable<Finding> Disks()
    {
        // Laufwerksbuchstaben mit Festplatten (MediaType 3) raussuchen
        var hdd = new HashSet<char>();
        // If the storage namespace cannot be queried, the error is logged and hdd stays empty, so
        // the game check is skipped but the free-space check below still runs.
        try
        {
            var types = new Dictionary<string, int>();
            using (var s = new System.Management.ManagementObjectSearcher(
                       @"root\Microsoft\Windows\Storage", "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk"))
                foreach (System.Management.ManagementObject m in s.Get())
                    types[m["DeviceId"]?.ToString() ?? ""] = Convert.ToInt32(m["MediaType"] ?? 0);
            using (var s = new System.Management.ManagementObjectSearcher(
                       @"root\Microsoft\Windows\Storage", "SELECT DriveLetter, DiskNumber FROM MSFT_Partition"))
                foreach (System.Management.ManagementObject m in s.Get())
                {
                    // Partitions without a drive letter come back as '\0' and are skipped.
                    char letter = Convert.ToChar(m["DriveLetter"] ?? '\0');
                    if (letter != 0 && types.TryGetValue(m["DiskNumber"]?.ToString() ?? "", out int t) && t == 3)
                        hdd.Add(char.ToUpperInvariant(letter));
                }
        }
        catch (Exception ex) { App.Log(ex); }

        if (hdd.Count > 0)
        {
            // Only the first character of the install path is compared with the HDD letters;
            // Length > 2 requires at least something like "D:\x".
            var games = GameLibrary.Load()
                .Where(g => g.Path is { Length: > 2 } && hdd.Contains(char.ToUpperInvariant(g.Path[0])))
                .Select(g => g.Name).ToList();
            // At most six names are listed, followed by an ellipsis when there are more.
            if (games.Count > 0)
                yield return new()
                {
                    Level = FindingLevel.Bad,
                    Title = Loc.F("{0} Spiele liegen auf einer Festplatte (HDD)", games.Count),
                    Detail = Loc.F("{0}. Festplatten laden Texturen und Gebiete zu langsam nach – typische Nachlade-Ruckler. Auf eine SSD verschieben (Steam: Eigenschaften → Installierte Dateien → Ordner verschieben).", string.Join(", ", games.Take(6)) + (games.Count > 6 ? " …" : "")),
                };
            else
                yield return new() { Level = FindingLevel.Ok, Title = "Spiele liegen auf SSDs", Detail = "Keines deiner erkannten Spiele liegt auf einer Festplatte." };
        }

        // Windows-Platte knapp?
        var sys = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
        // Bytes are converted to GiB; below 5 the level is Bad, from 5 up to 15 it is Warn, e.g.
        // 8.4 free gives Warn and the title shows 8.
        double freeGb = sys.AvailableFreeSpace / 1073741824.0;
        if (freeGb < 15)
            yield return new()
            {
                Level = freeGb < 5 ? FindingLevel.Bad : FindingLevel.Warn,
                Title = Loc.F("Nur noch {0:0} GB frei auf {1}", freeGb, sys.Name.TrimEnd('\\')),
                Detail = "Windows braucht Platz für Auslagerungsdatei und Shader-Cache. Ist die Systemplatte voll, stocken Spiele beim Nachladen.",
                FixText = "Aufräumen", GoTo = "cleanup",
            };
    }

    // ----- Anzeige -----

    static IEnumerable<Finding> Displays()
    {
        // One finding is produced per monitor, either a mismatch or an Ok entry.
        foreach (var mon in DisplayService.Monitors())
        {
            if (mon.IsBelowMax)
            {
                yield return new()
                {
                    Level = FindingLevel.Bad,
                    Title = Loc.F("Bildschirm läuft mit {0} statt {1} Hz", mon.CurrentHz, mon.MaxHz),
                    Detail = Loc.F("{0}: Windows nutzt nicht die volle Bildwiederholrate – das Spiel wirkt dadurch ruckeliger, selbst bei hohen FPS.", mon.Name),
                    FixText = Loc.F("Auf {0} Hz stellen", mon.MaxHz),
                    Fix = () => { DisplayService.SetMaxRefresh(mon); return Loc.F("{0} läuft jetzt mit {1} Hz.", mon.Name, mon.MaxHz); },
                };
            }
            else
                yield return new() { Level = FindingLevel.Ok, Title = Loc.F("Bildschirm: {0} Hz", mon.CurrentHz),
                    Detail = Loc.F("{0} läuft mit voller Bildwiederholrate.", mon.Name) };
        }
    }

    // ----- Prozesse -----

    /// <summary>Prozesse, die üblicherweise nicht fressen – der Rest wird auffällig, wenn sie mitlaufen.</summary>
    static readonly HashSet<string> IgnoreLoad = new(StringComparer.OrdinalIgnoreCase)
        { "Idle", "System", "Nyra", "dwm", "csrss", "Registry", "MemCompression", "Interrupts", "explorer",
          "svchost", "WmiPrvSE", "audiodg", "MsMpEng", "SearchHost", "StartMenuExperienceHost",
          "ShellExperienceHost", "TextInputHost", "smss", "wininit", "services", "lsass", "fontdrvhost",
          "conhost", "RuntimeBroker", "sihost", "taskhostw", "ctfmon" };

    /// <summary>
    /// Game executables from the saved profiles are excluded along with IgnoreLoad, so a running
    /// game is not reported as background load.
    /// </summary>
    static IEnumerable<Finding> BackgroundLoad()
    {
        // Zwei CPU-Zeit-Proben im Abstand → Last in Prozent des gesamten Systems.
        var games = AppSettings.Current.Profiles.Select(p => Path.GetFileNameWithoutExtension(p.Exe)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The monitor is disposed when the iterator finishes or is abandoned.
        using var mon = new SystemMonitor();
        var before = mon.ProcessSnapshot().ToDictionary(p => p.Pid, p => (p.Name, p.Cpu, p.Memory));
        var t0 = DateTime.UtcNow;
        // This blocks the calling thread, and Run is synchronous, so callers should not run it on
        // a UI thread.
        Thread.Sleep(1500);
        var after = mon.ProcessSnapshot();
        // Elapsed wall time times logical processors is the total CPU time available, e.g. 1500 ms
        // × 8 = 12000 ms, so a process that used 600 ms of CPU scores 5 %.
        double ms = (DateTime.UtcNow - t0).TotalMilliseconds * Environment.ProcessorCount;
        // Processes that started between the samples have no before entry and are skipped;
        // processes with the same name are summed, then anything below 4 % of the whole system is
        // dropped and the top five are kept.
        var top = after.Where(p => before.ContainsKey(p.Pid) && !IgnoreLoad.Contains(p.Name) && !games.Contains(p.Name))
            .Select(p => (name: p.Name, pct: (p.Cpu - before[p.Pid].Cpu).TotalMilliseconds / ms * 100))
            .GroupBy(p => p.name, StringComparer.OrdinalIgnoreCase)
            .Select(g => (name: g.Key, pct: g.Sum(x => x.pct)))
            .Where(p => p.pct >= 4)
            .OrderByDescending(p => p.pct).Take(5).ToList();
        if (top.Count > 0)
            yield return new()
            {
                Level = FindingLevel.Warn,
                Title = "Programme ziehen im Hintergrund Leistung",
                Detail = Loc.F("Gerade: {0}. Vor dem Spielen schließen – oder im Game-Boost „Beim Spielstart schließen“ nutzen.", string.Join(", ", top.Select(h => $"{h.name} {h.pct:0} %"))),
                FixText = "Game-Boost", GoTo = "games",
            };
        else
            yield return new() { Level = FindingLevel.Ok, Title = "Kaum Hintergrundlast", Detail = "Kein Programm braucht gerade nennenswert CPU." };
    }

    /// <summary>
    /// Each pair holds a process name as reported by ProcessName (without extension) and the label
    /// shown to the user.
    /// </summary>
    static readonly (string, string)[] RecorderApps =
    {
        ("Medal", "Medal"), ("Overwolf", "Overwolf"), ("Outplayed", "Outplayed"),
        ("SteelSeriesGG", "SteelSeries Moments"), ("obs64", "OBS (Replay-Puffer?)"), ("RTSS", "RivaTuner"), ("Insights Capture", "Insights Capture"),
    };

    static IEnumerable<Finding> Recorders()
    {
        var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each Process object is disposed right after its name has been read.
        foreach (var p in Process.GetProcesses()) { using (p) running.Add(p.ProcessName); }
        // Labels appear in the array's order, not in the order the processes were found.
        var found = RecorderApps.Where(r => running.Contains(r.Item1)).Select(r => r.Item2).ToList();
        if (found.Count > 0)
            yield return new()
            {
                Level = FindingLevel.Info,
                Title = "Aufnahme- oder Overlay-Tools laufen",
                Detail = Loc.F("{0}. Dauerhaftes Mitschneiden kostet etwas Leistung und kann Mikroruckler machen. Wenn du die Clips nicht brauchst: ausschalten und vergleichen.", string.Join(", ", found)),
            };
    }

    // ----- Windows & Treiber -----

    static IEnumerable<Finding> WindowsSettings()
    {
        // IsActive false means the tweak is not applied, so the recording is still on; an unknown
        // id gives null and the pattern skips the finding.
        var dvr = ById("gamedvr");
        if (dvr is { IsActive: false })
            yield return new()
            {
                Level = FindingLevel.Warn,
                Title = "Xbox-Hintergrundaufnahme ist an",
                Detail = "Windows nimmt im Hintergrund dauernd auf, um Clips speichern zu können – kostet FPS und kann ruckeln.",
                FixText = "Ausschalten", Fix = () => { TweakService.Apply(dvr); return Loc.T("Xbox-Hintergrundaufnahme ist aus."); },
            };
        // Same pattern as above: an inactive power-plan tweak means the power-saving plan is still
        // in use.
        var pp = ById("powerplan");
        if (pp is { IsActive: false })
            yield return new()
            {
                Level = FindingLevel.Info,
                Title = "Energieplan spart Strom",
                Detail = "Die CPU taktet zwischendurch herunter und parkt Kerne – das kann Frametimes unruhig machen. Mit einem Spielprofil schaltet Nyra das nur während des Spiels um.",
                FixText = "Spielprofile", GoTo = "games",
            };
        // An inactive tweak here means memory integrity is still enabled; no fix is offered, only
        // an explanation.
        var vbs = ById("vbs");
        if (vbs is { IsActive: false })
            yield return new()
            {
                Level = FindingLevel.Info,
                Title = "Speicherintegrität (HVCI) ist an",
                Detail = "Sicherheitsfunktion von Windows, die in manchen Spielen ein paar Prozent FPS kostet. Ausschalten nur, wenn du weißt, was du tust (Tweaks → Experte). Manche Anti-Cheats verlangen sie.",
            };
        // IsSupported is checked first, so IsActive is only queried on systems where the driver
        // settings are available.
        if (NvidiaSettings.IsSupported && !NvidiaSettings.IsActive(NvidiaSettings.ShaderCache))
            yield return new()
            {
                Level = FindingLevel.Info,
                Title = "NVIDIA-Shader-Cache ist begrenzt",
                Detail = "Ist der Cache voll, löscht der Treiber alte Shader – sie werden im Spiel neu kompiliert, das ruckelt. „Unbegrenzt“ verhindert das.",
                FixText = "Unbegrenzt", Fix = () => { NvidiaSettings.Apply(NvidiaSettings.ShaderCache); return Loc.T("Shader-Cache ist jetzt unbegrenzt."); },
            };
    }

    static IEnumerable<Finding> Driver()
    {
        // A null result means no driver information was found, and nothing is reported.
        var info = DriverCheck.Check();
        if (info is null) yield break;
        // Drivers older than 120 days get Warn, otherwise Info; without a known latest version no
        // finding is produced at all.
        if (info.Latest is not null && info.IsOutdated)
            yield return new()
            {
                Level = info.AgeDays > 120 ? FindingLevel.Warn : FindingLevel.Info,
                Title = Loc.F("Grafiktreiber veraltet ({0})", info.Installed),
                Detail = Loc.F("Neu ist {0} vom {1:dd.MM.yyyy}. Neue Treiber bringen oft Leistung und Fehlerkorrekturen für aktuelle Spiele.", info.Latest, info.LatestDate),
                FixText = "Herunterladen", Fix = () => { DriverCheck.OpenDownload(info); return Loc.T("NVIDIA-Download geöffnet."); },
            };
        else if (info.Latest is not null)
            yield return new() { Level = FindingLevel.Ok, Title = Loc.F("Grafiktreiber aktuell ({0})", info.Installed), Detail = info.GpuName };
    }

    /// <summary>
    /// Returns the first tweak whose Id matches exactly with case-sensitive comparison, or null if
    /// none does.
    /// </summary>
    internal static Tweak? ById(string id) => TweakService.All.FirstOrDefault(t => t.Id == id);
}
