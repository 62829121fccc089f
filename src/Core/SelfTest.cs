/*
 * Runs a fixed series of checks against the app's services and writes the results as a text report
 * named selftest.txt into the given folder. Each section runs in its own try block, so an
 * exception only fails that section and the run goes on to the next one. The local Check function
 * is the only path by which results reach the log and the failure count; the summary line comes
 * from that count. Registry, file and desktop tests work on throwaway keys and folders, which they
 * create and remove again, while the remaining sections only read machine state or use fixed
 * inputs.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using PcOptimizer.Services;

namespace PcOptimizer.Core;

/// <summary>
/// Automatische Prüfungen: testet unter anderem echt, dass Backup und
/// Wiederherstellung der Registry funktionieren – echt, nie bloß behauptet.
/// Legt im HKCU einen Testschlüssel an und räumt danach wieder auf.
/// </summary>
static class SelfTest
{
    /// <summary>
    /// Throwaway HKCU subkey for the backup/restore test; the finally block deletes its whole tree
    /// whether the test passes or not.
    /// </summary>
    const string TestKey = @"Software\Nyra-SelfTest";

    public static void Run(string dir)
    {
        // The report is written into this folder at the end, and the cleanup test builds its
        // subfolders here, so it must exist first.
        Directory.CreateDirectory(dir);
        var log = new System.Text.StringBuilder();
        int fails = 0;

        // Appends one OK/FAIL line and counts failures; every section reports through here, and
        // the count decides the final summary line.
        void Check(string name, bool ok)
        {
            log.AppendLine($"{(ok ? "OK  " : "FAIL")} {name}");
            if (!ok) fails++;
        }

        try
        {
            // 1) Registry: vorher-sichern → ändern → wiederherstellen → prüfen
            using (var k = Reg.Create(RegistryHive.CurrentUser, TestKey))
            {
                k.SetValue("Dw", 5, RegistryValueKind.DWord);
                // A DWORD above 2^31 can only be passed as an int, so it is stored as a negative
                // number; the later check compares the same cast value to prove the high bit
                // survives backup and restore.
                k.SetValue("DwBig", unchecked((int)0xFFFFFFF0), RegistryValueKind.DWord);
                k.SetValue("Str", "alt", RegistryValueKind.String);
                // Makes sure "Neu" is absent before the backup, so the backup records it as
                // missing and the restore must delete it (checked further down).
                k.DeleteValue("Neu", false);
            }

            // Sicherung wie beim echten Umbiegen
            var hive = RegistryHive.CurrentUser;
            // The backup is taken before any value changes, as the real tweaks do; "Neu" is
            // included although it does not exist yet.
            foreach (var v in new[] { "Dw", "DwBig", "Str", "Neu" })
            {
                BackupStore.RememberRegistry(hive, TestKey, v);
            }

            // Werte verbiegen
            using (var k = Reg.Create(hive, TestKey))
            {
                // Every value is changed, and "Neu" is created, so each restore below has
                // something to undo.
                k.SetValue("Dw", 1, RegistryValueKind.DWord);
                k.SetValue("DwBig", 0, RegistryValueKind.DWord);
                k.SetValue("Str", "neu", RegistryValueKind.String);
                k.SetValue("Neu", 1, RegistryValueKind.DWord);
            }

            // Wiederherstellung
            BackupStore.RememberRegistry(hive, TestKey, "Dw");
            // The Dw check below passes only if the second RememberRegistry call, made after Dw
            // was changed to 1, leaves the earlier saved value 5 in place.
            foreach (var v in new[] { "Dw", "DwBig", "Str", "Neu" })
            {
                BackupStore.RestoreRegistry(hive, TestKey, v);
            }

            Check("DWORD wiederhergestellt", Reg.Get(hive, TestKey, "Dw") is int a && a == 5);
            Check("großes DWORD (>2^31) wiederhergestellt", Reg.Get(hive, TestKey, "DwBig") is int b && b == unchecked((int)0xFFFFFFF0));
            Check("String wiederhergestellt", Reg.Get(hive, TestKey, "Str") as string == "alt");
            // Passes only if restore deletes a value that was missing when the backup was taken,
            // rather than writing a default.
            Check("vorher fehlender Wert wieder gelöscht", Reg.Get(hive, TestKey, "Neu") == null);
            // After a restore, no backup entry whose key holds the test key name may remain in
            // BackupStore.Current.Registry.
            Check("Backup-Einträge aufgeräumt", !BackupStore.Current.Registry.Keys.Any(k => k.Contains("Nyra-SelfTest")));
        }
        catch (Exception ex)
        {
            // An exception from any registry step is logged as one failure, and the finally block
            // still removes the test key.
            Check("Registry-Test: " + ex.Message, false);
        }
        finally
        {
            using var k = Reg.Base(RegistryHive.CurrentUser);
            // With throwOnMissingSubKey set to false, this does not throw if the key was never
            // created.
            k.DeleteSubKeyTree(TestKey, false);
        }

        // 2) Aufräumen: nur echte Dateien im Ziel, Links nie durchlaufen
        try
        {
            var cleanDir = Path.Combine(dir, "clean");
            var outside = Path.Combine(dir, "outside");
            // Removes a clean folder that an earlier, interrupted run may have left, so the file
            // counts below start from a known state.
            if (Directory.Exists(cleanDir)) Directory.Delete(cleanDir, true);
            Directory.CreateDirectory(Path.Combine(cleanDir, "sub", "deep"));
            Directory.CreateDirectory(outside);
            // Worked numbers: 1000 bytes here plus 500 bytes in sub\deep give the expected 2 files
            // and 1500 bytes.
            File.WriteAllText(Path.Combine(cleanDir, "a.tmp"), new string('x', 1000));
            File.WriteAllText(Path.Combine(cleanDir, "sub", "deep", "b.tmp"), new string('x', 500));
            var keep = Path.Combine(outside, "WICHTIG.txt");
            // This file lies outside the target and is reachable only through the junction; it
            // must still exist after the clean.
            File.WriteAllText(keep, "darf nie gelöscht werden");

            var link = Path.Combine(cleanDir, "link");
            // mklink /J creates a directory junction inside cleanDir pointing at "outside", the
            // case the scan and clean must not follow.
            var mk = Admin.Run("cmd.exe", $"/c mklink /J \"{link}\" \"{outside}\"");
            Check("Junction angelegt", mk.ExitCode == 0 && Directory.Exists(link));

            var cat = new CleanCategory
            {
                Id = "t",
                Name = "t",
                Description = "t",
                Targets = [new CleanTarget(cleanDir, "*")],
            };

            var s = CleanupService.Scan(cat);
            // If the junction were followed, the file behind it would count as a third file and
            // add its bytes, so the check would fail.
            Check($"Scan zählt nur echte Dateien (2 Dateien, 1500 B) – war {s.Files} / {s.Bytes} B", s.Files == 2 && s.Bytes == 1500);

            var r = CleanupService.Clean(cat);
            Check($"2 Dateien gelöscht – war {r.Deleted}", r.Deleted == 2);
            Check("Datei hinter der Junction existiert noch", File.Exists(keep));
            // The clean empties the target but must leave the target folder itself in place.
            Check("Zielordner selbst bleibt", Directory.Exists(cleanDir));
            // After b.tmp is deleted, sub and sub\deep are empty; the check expects both removed.
            Check("leere Unterordner entfernt", !Directory.Exists(Path.Combine(cleanDir, "sub")));

            // Mindestalter
            var fresh = Path.Combine(cleanDir, "jung.tmp");
            File.WriteAllText(fresh, "x");
            // With MinAgeHours set to 24, the file just written is too new and must not be
            // deleted.
            CleanupService.Clean(new CleanCategory { Id = "t2", Name = "t2", Description = "t", Targets = [new CleanTarget(cleanDir, "*", MinAgeHours: 24)] });
            Check("Datei jünger als 24 h bleibt liegen", File.Exists(fresh));

            // The junction is removed on its own before the recursive delete of cleanDir.
            // Directory.Delete without recursion takes away only the link, not the "outside"
            // folder it points to.
            if (Directory.Exists(link)) Directory.Delete(link);
            // The junction is gone by now, so this recursive delete cannot reach the "outside"
            // folder; that folder is deleted on its own below.
            Directory.Delete(cleanDir, true);
            Directory.Delete(outside, true);
        }
        catch (Exception ex)
        {
            Check("Aufräum-Test: " + ex.Message, false);
        }

        // 3) Autostart
        try
        {
            Check("ExtractExe mit Anführungszeichen", StartupService.ExtractExe("\"C:\\Windows\\notepad.exe\" -x") == @"C:\Windows\notepad.exe");
            // The unquoted path is compared without regard to case, and a null result counts as
            // failure through the "== true" comparison.
            Check("ExtractExe ohne Anführungszeichen", StartupService.ExtractExe("C:\\Windows\\notepad.exe -x")?.Equals(@"C:\Windows\notepad.exe", StringComparison.OrdinalIgnoreCase) == true);

            var items = StartupService.Load();
            // Passes only if at least one autostart entry exists on this machine.
            Check($"Autostart lesbar ({items.Count} Einträge)", items.Count > 0);
        }
        catch (Exception ex)
        {
            Check("Autostart-Test: " + ex.Message, false);
        }

        // 4) Prozesse (von uns selbst benutzt – braucht nichts Privilegiertes)
        try
        {
            using (var mon = new SystemMonitor())
            {
                var procs = mon.ProcessSnapshot();
                var total = System.Diagnostics.Process.GetProcesses().Length;
                var mine = procs.FirstOrDefault(p => p.Pid == Environment.ProcessId);
                // Compares the snapshot with the framework's own process list and values: process
                // count within 15, own working set within 20,000,000 bytes, and CPU time above
                // zero. Memory divided by 1048576 shows it in MiB.
                Check($"Prozess-Snapshot: {procs.Count} Prozesse (Process.GetProcesses: {total}), eigener Name „{mine.Name}“, {mine.Memory / 1048576} MB, CPU {mine.Cpu.TotalMilliseconds:0} ms",
                    Math.Abs(procs.Count - total) < 15 && mine.Name == "Nyra" && Math.Abs(mine.Memory - System.Diagnostics.Process.GetCurrentProcess().WorkingSet64) < 20_000_000 && mine.Cpu > TimeSpan.Zero);

                // Icons: echte Datei + echte Verknüpfung des Startmenüs
                var icon = IconService.FromFile(@"%WINDIR%\notepad.exe", 48);
                Check($"Icon aus .exe ({icon?.Width}x{icon?.Height})", icon != null);

                var lnk = Directory.EnumerateFiles(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "*.lnk",
                    new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).FirstOrDefault();
                // Passes when no .lnk exists in the common Start menu; otherwise that first
                // shortcut must yield an icon.
                Check("Icon aus Verknüpfung " + Path.GetFileName(lnk), lnk == null || IconService.FromFile(lnk, 48) != null);

                var found = BoostService.Known.Select(a => (a.Name, Exe: IconService.FindExe(a.Exe))).Where(x => x.Exe != null).ToList();
                // Always passes; it only records which of the known booster apps have an
                // executable on this machine.
                Check("Booster-Apps gefunden: " + string.Join(", ", found.Select(f => f.Name)), true);
            }
        }
        catch (Exception ex)
        {
            Check("Prozesse/Icons: " + ex.Message, false);
        }

        // 5) Optimierung: Status der Tweaks lesen
        try
        {
            // Only proves that reading IsActive of every tweak does not throw; the number active
            // is just logged.
            var on = TweakService.All.Count(t => t.IsActive);
            Check($"Tweak-Status lesbar ({on} aktiv)", true);
        }
        catch (Exception ex) { Check("Tweak-Status: " + ex.Message, false); }

        // Sättigung: lesen, gleichen Wert setzen, zurücklesen
        try
        {
            if (Vibrance.IsSupported)
            {
                int? now = Vibrance.GetPercent();
                Check($"Sättigung lesbar ({now} %, Minimum {Vibrance.MinPercent} %)", now != null);
                // Writing back the value just read leaves the display unchanged while still
                // testing the set path; it passes only when a fresh read returns the same number.
                if (now is int n) { Vibrance.SetPercent(n); Check("Sättigung setzen (gleicher Wert) klappt", Vibrance.GetPercent() == n); }
            }
            else Check("Sättigung nicht unterstützt: " + Vibrance.Error, true);
        }
        catch (Exception ex) { Check("Sättigung: " + ex.Message, false); }

        // Bildschirme
        try
        {
            var screens = DisplayService.Monitors();
            Check("Bildschirme erkannt: " + string.Join("; ", screens.Select(m => $"{m.Name} {m.Width}x{m.Height} {m.CurrentHz}/{m.MaxHz} Hz")), screens.Count > 0);
        }
        catch (Exception ex) { Check("Bildschirme: " + ex.Message, false); }

        // NVIDIA: Einstellungen lesen
        try
        {
            if (NvidiaSettings.IsSupported)
            {
                foreach (var s in NvidiaSettings.All)
                {
                    var v = NvidiaSettings.Get(s);
                    // A null value is shown as "Standard"; each entry always passes, so this
                    // section fails only on an exception.
                    Check($"NVIDIA lesen: {s.Title} [{NvidiaSettings.NameOf(s.Id)}] = {v?.ToString() ?? "Standard"}", true);
                }
            }
            else Check("NVIDIA-Einstellungen nicht verfügbar", true);
        }
        catch (Exception ex) { Check("NVIDIA-Einstellungen: " + ex.Message, false); }

        // Namen zu Einstellungs-IDs protokollieren
        try
        {
            if (NvidiaSettings.IsSupported)
            {
                // These IDs are only logged by their resolved names through log.AppendLine, not
                // through Check, so they never count as failures.
                foreach (var id in new[] { 0xCE2691u, 0x198FFC0Cu, 0xAC8497u, 0x10835002u, 0xA879CFu, 0x84CD70u, 0xE73211u })
                {
                    log.AppendLine($"     ID 0x{id:X8} = „{NvidiaSettings.NameOf(id)}“");
                }
            }
        }
        catch (Exception ex) { log.AppendLine("     ID-Namen: " + ex.Message); }

        // Desktop aufräumen – alles in einem Wegwerf-Ordner, echter Desktop wird nicht angefasst
        try
        {
            var tdir = Path.Combine(Path.GetTempPath(), "Nyra-DesktopTest");
            if (Directory.Exists(tdir)) Directory.Delete(tdir, true);
            Directory.CreateDirectory(tdir);
            // The undo file sits next to the test folder, not inside it, so deleting the folder
            // does not remove it; it is deleted separately below.
            var tundo = Path.Combine(tdir, "..", "Nyra-DesktopTest-undo.json");
            if (File.Exists(tundo)) File.Delete(tundo);

            // Attrappen anlegen
            File.WriteAllText(Path.Combine(tdir, "Counter-Strike 2.url"), "[InternetShortcut]\r\nURL=steam://rungameid/730\r\n");
            File.WriteAllText(Path.Combine(tdir, "YouTube.url"), "[InternetShortcut]\r\nURL=https://www.youtube.com/\r\n");
            var notepad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "notepad.exe");
            Installer.CreateShortcut(Path.Combine(tdir, "Editor.lnk"), notepad);                      // Programm
            Installer.CreateShortcut(Path.Combine(tdir, "Editor Kopie.lnk"), notepad);                // Dublette
            Installer.CreateShortcut(Path.Combine(tdir, "Altes Spiel.lnk"), @"C:\Nyra-gibt-es-nicht\spiel.exe");  // kaputt
            File.WriteAllBytes(Path.Combine(tdir, "setup.exe"), [0x4D, 0x5A]);                         // Installer
            File.WriteAllText(Path.Combine(tdir, "notizen.txt"), "x");                                 // Datei
            // This own folder is not expected among the scanned items (the check wants exactly 7),
            // and it must survive both Tidy and Undo.
            Directory.CreateDirectory(Path.Combine(tdir, "Mein Ordner"));                              // eigener Ordner – bleibt unangetastet

            var items = DesktopTidy.ScanDirs([(tdir, false)]);
            // First throws when a name is missing, which ends the section in its catch as one
            // failure.
            DeskCat Cat(string n) => items.First(i => i.Name == n).Category;
            // Of the two identical "Editor" shortcuts, one must be a program and the other a
            // duplicate, whichever way round.
            Check("Desktop-Sortierung: " + string.Join(", ", items.Select(i => $"{i.Name}={i.Category}")),
                Cat("Counter-Strike 2") == DeskCat.Games && Cat("YouTube") == DeskCat.Websites && Cat("setup") == DeskCat.Installers && Cat("notizen") == DeskCat.Files
                && Cat("Altes Spiel") == DeskCat.Broken
                && items.Count(i => i.Name.StartsWith("Editor") && i.Category == DeskCat.Programs) == 1
                && items.Count(i => i.Name.StartsWith("Editor") && i.Category == DeskCat.Duplicate) == 1
                && items.Count == 7);

            // Broken and duplicate items are left out, so 5 of the 7 items are handed over: both
            // web shortcuts, one editor shortcut, setup.exe and notizen.txt, hence the expected
            // Moved of 5.
            var res = DesktopTidy.Tidy(items.Where(i => i.Category is not (DeskCat.Broken or DeskCat.Duplicate)), tdir, tundo);
            var aufgeraeumt = File.Exists(Path.Combine(tdir, DesktopTidy.FolderName(DeskCat.Games), "Counter-Strike 2.url"))
                && !File.Exists(Path.Combine(tdir, "setup.exe")) && Directory.Exists(Path.Combine(tdir, "Mein Ordner"));
            Check($"Desktop aufgeräumt: {res.Moved} verschoben, eigener Ordner unangetastet", res.Moved == 5 && aufgeraeumt);

            // Undo reads the undo file written by Tidy; it must bring back all 5 items and remove
            // the now-empty category folders.
            var undone = DesktopTidy.Undo(tundo);
            var zurueck = File.Exists(Path.Combine(tdir, "setup.exe")) && File.Exists(Path.Combine(tdir, "Counter-Strike 2.url"))
                && !Directory.Exists(Path.Combine(tdir, DesktopTidy.FolderName(DeskCat.Games)));
            Check($"Rückgängig: {undone} zurück, leere Ordner wieder weg", undone == 5 && zurueck);

            Directory.Delete(tdir, true);
            File.Delete(tundo);

            // Der echte Desktop wird beim Test NICHT sortiert – nur Erkennen prüfen, nichts verschieben
            var real = DesktopTidy.Scan();
            Check($"Echter Desktop: {real.Count} Einträge erkannt (nur gelesen)", true);
        }
        catch (Exception ex) { Check("Desktop aufräumen: " + ex.Message, false); }

        // AMD-Sättigung: Umrechnung muss hin und zurück exakt stimmen, sonst bleibt ein falscher Wert bestehen
        try
        {
            // Every percent from 0 to 100 is converted to a value and back with the same arguments
            // and must come back unchanged.
            bool roundtrip = Enumerable.Range(0, 101).All(p => AmdColor.ToPercent(AmdColor.ToValue(p, 100, 0, 200), 100, 0, 200) == p);
            Check($"AMD-Sättigung: 50 % = {AmdColor.ToValue(50, 100, 0, 200)}, 100 % = {AmdColor.ToValue(100, 100, 0, 200)}, 0 % = {AmdColor.ToValue(0, 100, 0, 200)}, Hin-und-zurück exakt",
                roundtrip && AmdColor.ToValue(50, 100, 0, 200) == 100 && AmdColor.ToValue(100, 100, 0, 200) == 200);

            // Ob die AMD-Bibliothek geladen werden kann, hängt vom PC und vom installierten Treiber ab
            if (Vibrance.IsNvidia) Check($"AMD-Bibliothek auf NVIDIA-PC: {(AmdColor.Init() ? "gefunden?!" : "sauber nicht verfügbar")} ({AmdColor.Error})", true);
            // Fails on any PC where no saturation control is available, and names the vendor path
            // used.
            Check("Sättigung über: " + Vibrance.Vendor, Vibrance.IsSupported);
        }
        catch (Exception ex) { Check("AMD-Sättigung: " + ex.Message, false); }

        // Treiberversion umrechnen, RAM-Nenntakt aus der Teilenummer
        try
        {
            // Both expected results fit one pattern: the last digit of the third field joined to
            // the fourth field, with a dot before the last two digits (16.1714 gives 617.14).
            Check("Treiberversion umrechnen: 32.0.16.1714 → 617.14", DriverCheck.ToNvidiaVersion("32.0.16.1714") == "617.14");
            Check("Treiberversion umrechnen: 32.0.15.6094 → 560.94", DriverCheck.ToNvidiaVersion("32.0.15.6094") == "560.94");
            // Each expected speed is the one readable in the part number (3000, 32 → 3200, 436 →
            // 3600, 6000); for a part number without one, 0 is expected.
            Check("RAM-Nenntakt aus Teilenummern", StutterCheck.RatedFromPart("F4-3000C16-16GISB") == 3000 && StutterCheck.RatedFromPart("CMK16GX4M2B3200C16") == 3200
                && StutterCheck.RatedFromPart("KF436C17BBK2/16") == 3600 && StutterCheck.RatedFromPart("BL8G32C16U4B.M8FE1") == 3200 && StutterCheck.RatedFromPart("CMK32GX5M2B6000C36") == 6000
                && StutterCheck.RatedFromPart("M378A1K43CB2-CTD") == 0);

            var tr = DriverCheck.Check();
            // Passes when there is no matching card, or when the latest version could be found.
            Check("Treiber-Check: " + (tr is null ? "keine NVIDIA-Karte" : $"{tr.GpuName}: installiert {tr.Installed}, neueste {tr.Latest ?? "?"} ({tr.LatestDate:dd.MM.yyyy}), veraltet {tr.IsOutdated}"), tr is null || tr.Latest != null);

            var t0 = DateTime.Now;
            var findings = StutterCheck.Run();
            // The elapsed time is only logged; the check requires at least one finding, and all
            // findings go into the log below.
            Check($"Ruckler-Check: {findings.Count} Ergebnisse in {(DateTime.Now - t0).TotalSeconds:0.0} s", findings.Count > 0);
            foreach (var f in findings) log.AppendLine($"     [{f.Level}] {f.Title} – {f.Detail}");
        }
        catch (Exception ex) { Check("Treiber/Ruckler-Check: " + ex.Message, false); }

        // Spielprofil: anlegen, schreiben, lesen, wieder löschen – echt gegen den Treiber
        try
        {
            // Runs only with both driver settings support and an elevated process; otherwise
            // nothing is checked and no failure is counted.
            if (NvidiaSettings.IsSupported && Admin.IsElevated)
            {
                var got = NvidiaProfiles.TestRoundtrip();
                // TestRoundtrip returns what it read back as one pipe-separated string, which must
                // equal exactly what was written.
                Check("NVIDIA-Spielprofil anlegen/schreiben/lesen: " + got, got == "Nyra - SelfTest|77|Current|True");
                Check("NVIDIA-Wegwerf-Profil wieder gelöscht", NvidiaProfiles.TestProfileGone());
                Check("NVIDIA-Profil für cs2.exe: " + (NvidiaProfiles.ProfileNameFor("cs2.exe") ?? "keins"), true);

                var vals = NvidiaProfiles.AvailableValues(0xA879CFu, out _);
                Check($"V-Sync-Werte vom Treiber: {vals.Length}", vals.Contains(0x08416747u) && vals.Contains(0x47814940u));
            }
        }
        catch (Exception ex) { Check("NVIDIA-Spielprofile: " + ex.Message, false); }

        // Autostart: Aufgabe im Taskplaner anlegen, lesen, wieder löschen
        try
        {
            if (Admin.IsElevated)
            {
                var got = Tray.TestTaskRoundtrip();
                // The created task must read back with the highest run level and the current
                // executable path.
                Check("Autostart-Aufgabe anlegen/lesen/löschen: " + got, got == $"highest;{Environment.ProcessPath}");
            }
            // Reports the current autostart state on every run, elevated or not, and always
            // passes.
            Check("Autostart aktuell: " + (Tray.IsAutostart() ? "an" : "aus") + ", Aufgabe: " + (Tray.TaskCommand() ?? "keine"), true);
        }
        catch (Exception ex) { Check("Autostart-Aufgabe: " + ex.Message, false); }

        // Setup + Update: Installieren in einen Wegwerf-Ordner, danach wieder weg
        try
        {
            var test = Path.Combine(Path.GetTempPath(), "Nyra-SetupTest");
            // Starts from an empty throwaway install folder so the copied exe can be compared with
            // the running one by length.
            if (Directory.Exists(test)) Directory.Delete(test, true);
            var installed = Installer.Install(new Installer.Options(test, false, false, false));
            Check("Setup kopiert die Exe", File.Exists(installed) && new FileInfo(installed).Length == new FileInfo(Environment.ProcessPath!).Length);
            var lnk = Path.Combine(test, "Nyra.lnk");
            Installer.CreateShortcut(lnk, installed);
            Check("Verknüpfung angelegt", File.Exists(lnk));
            // The install folder, exe and shortcut are removed again right after the checks.
            Directory.Delete(test, true);

            // With no arguments, the running program must not count as a setup launch.
            Check("Als Setup erkannt: „NyraSetup.exe“-Regel, aktuell " + (Installer.IsSetupLaunch([]) ? "Setup" : "App"), !Installer.IsSetupLaunch([]));
            Check($"Installiert: {Installer.InstalledDir() ?? "nein"} (Version {Installer.InstalledVersion()?.ToString() ?? "–"})", true);

            // version.json lesen, Signaturprüfung darf bei einer falschen Signatur nicht durchgehen
            var info = UpdateService.Parse("{\"version\":\"9.9.9\",\"url\":\"https://updates.example/nyra/Nyra.exe\",\"sha256\":\"00\",\"sig\":\"AA==\",\"size\":1,\"notes\":[\"a\"]}");
            Check("version.json lesbar", info?.Version == new Version(9, 9, 9) && info.Notes.Length == 1);
            // A plain http URL must make Parse return null.
            Check("http-Links werden abgelehnt", UpdateService.Parse("{\"version\":\"9.9.9\",\"url\":\"http://x/Nyra.exe\",\"sha256\":\"\",\"sig\":\"\"}") == null);
            var data = new byte[] { 1, 2, 3 };
            // The hash matches the data, so a rejection by Verify can only come from the
            // signature, which is 384 zero bytes.
            var forged = info with { Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)), Signature = Convert.ToBase64String(new byte[384]) };
            Check("Datei mit richtigem Hash, aber ohne echte Signatur wird abgelehnt", !UpdateService.Verify(data, forged));
            // Fails only if both major and minor are 0.
            Check($"Eigene Version: {UpdateService.Current}", UpdateService.Current.Major + UpdateService.Current.Minor > 0);
        }
        catch (Exception ex) { Check("Setup/Update: " + ex.Message, false); }

        // Fenstermodus-Optimierung: Wert einsetzen, bestehenden erhalten, bei vorhandenem überschreiben
        Check("Fenstermodus-Optimierung: anhängen", WindowedGames.MergeForTest(@"VRROptimizeEnable=0;") == @"VRROptimizeEnable=0;SwapEffectUpgradeEnable=1;");
        // Replacing keeps the position of the existing entry and leaves the other entries
        // untouched.
        Check("Fenstermodus-Optimierung: ersetzen", WindowedGames.MergeForTest(@"SwapEffectUpgradeEnable=0;AutoHDREnable=1;") == @"SwapEffectUpgradeEnable=1;AutoHDREnable=1;");
        Check("Fenstermodus-Optimierung: leer", WindowedGames.MergeForTest(@"") == @"SwapEffectUpgradeEnable=1;");
        Check("Fenstermodus-Optimierung aktuell: " + (WindowedGames.IsOn() ? "an" : "aus"), true);

        // FPS aus einem synthetischen Verlauf: 144 Hz, alle 100 Bilder einer in 30 ms → 1 % Low ~144, 0,1 % Low ~33
        try
        {
            var hist = new List<double> { 0 };
            // Builds 1441 cumulative timestamps in ms: 1426 frames of about 6.944 ms and 14 frames
            // of 30 ms. Total about 10,323 ms, so the average is about 1440 / 10.323 s ≈ 139.5
            // FPS; the slowest 0.1 % are 30 ms frames, about 33 FPS.
            for (int i = 1; i <= 1440; i++) hist.Add(hist[^1] + (i % 100 == 0 ? 30 : 1_000.0 / 144));
            var f = FpsMeter.Analyze(hist.ToArray());
            Check($"FPS-Auswertung: Ø {f.Avg}, 1 % Low {f.Low1}, 0,1 % Low {f.Low01}", f.Avg is > 130 and < 145 && f.Low1 < 144 && f.Low01 < 40);
        }
        catch (Exception ex) { Check("FPS-Auswertung: " + ex.Message, false); }

        // Score analysieren (nur messen, nichts anwenden)
        try
        {
            var res = OptimizeService.Analyze();
            // Only the score's range 0..100 is checked; the detected problems and the potential
            // are logged.
            Check($"Score: {res.Score}/100, möglich {res.Potential} – Probleme: {string.Join(", ", res.Problems.Select(p => p.Id))}", res.Score is >= 0 and <= 100);
        }
        catch (Exception ex) { Check("Score: " + ex.Message, false); }

        // Timer-Auflösung lesen
        try
        {
            // Passes as long as the current resolution can be read (not null).
            Check($"Timer-Auflösung: {TimerResolution.CurrentMs():0.###} ms, global erlaubt: {TimerResolution.GlobalAllowed}", TimerResolution.CurrentMs() != null);
        }
        catch (Exception ex) { Check("Timer-Auflösung: " + ex.Message, false); }

        // Geplante Aufgaben von Drittanbietern
        try
        {
            var tasks = ScheduledTasks.Load();
            Check($"Geplante Aufgaben (Drittanbieter): {tasks.Count}, z. B. {string.Join(", ", tasks.Take(3).Select(t => t.Name))}", true);
        }
        catch (Exception ex) { Check("Geplante Aufgaben: " + ex.Message, false); }

        // Spiele-Speicher
        try
        {
            var games = GameLibrary.Load();
            Check($"Spiele gefunden: {games.Count} ({Format.Bytes(games.Sum(g => g.Bytes))}) – {string.Join(", ", games.Take(4).Select(g => $"{g.Name} [{g.Source}] {Format.Bytes(g.Bytes)}"))}", true);
        }
        catch (Exception ex) { Check("Spiele-Speicher: " + ex.Message, false); }

        // Ping zum ersten Ziel der Liste
        try
        {
            // Task.Run runs the async measurement on the thread pool, keeping its continuations
            // off any caller's synchronization context while this thread blocks on the result.
            var r = Task.Run(() => PingService.MeasureAsync(PingService.Targets[0], 3)).GetAwaiter().GetResult();
            Check($"Ping {r.Target.Name}: {r.MedianMs} ms, Jitter {r.JitterMs}", r.Ok);
        }
        catch (Exception ex) { Check("Ping: " + ex.Message, false); }

        // Uninstaller: geschützte Ordner und Registry-Zweige werden pauschal abgelehnt
        try
        {
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Program Files and AppData\Local must be refused as a whole, while a normal program
            // folder inside Program Files must be allowed.
            Check("Schutz: Program Files selbst gesperrt", UninstallService.IsProtectedPath(pf));
            Check("Schutz: AppData\\Local selbst gesperrt", UninstallService.IsProtectedPath(lad));
            Check("Schutz: Windows-Ordner gesperrt", UninstallService.IsProtectedPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32")));
            Check("Schutz: Microsoft-Unterordner gesperrt", UninstallService.IsProtectedPath(Path.Combine(lad, "Microsoft", "Edge")));
            Check("Schutz: Laufwerkswurzel gesperrt", UninstallService.IsProtectedPath(@"C:\"));
            Check("Normaler Programmordner nicht gesperrt", !UninstallService.IsProtectedPath(Path.Combine(pf, "SomeTool")));

            // Reste-Suche findet den eigenen Fake-Ordner und Registry-Schlüssel über den Namen
            var fakeDir = Path.Combine(lad, "NyraSelfTestApp");
            Directory.CreateDirectory(fakeDir);
            File.WriteAllText(Path.Combine(fakeDir, "settings.ini"), "test=1");
            using (var k = Reg.Create(RegistryHive.CurrentUser, @"Software\NyraSelfTestApp"))
            {
                k.SetValue("Test", 1, RegistryValueKind.DWord);
            }

            // The KeyPath does not exist, so any leftovers found must come from the search by the
            // app name.
            var leftovers = UninstallService.ScanLeftovers(new InstalledApp
            {
                Name = "NyraSelfTestApp",
                Hive = RegistryHive.CurrentUser,
                KeyPath = @"Software\Nyra-NotExisting\Uninstall\X",
                UninstallString = "x",
            });
            bool dirFound = leftovers.Any(l => l.Kind == LeftoverKind.Folder && l.Path.Equals(fakeDir, StringComparison.OrdinalIgnoreCase) && l.Strong);
            bool regFound = leftovers.Any(l => l.Kind == LeftoverKind.Registry && l.Path.Equals(@"HKCU\Software\NyraSelfTestApp", StringComparison.OrdinalIgnoreCase) && l.Strong);
            Check($"Reste gefunden: Ordner {dirFound}, Registry {regFound} (insgesamt {leftovers.Count})", dirFound && regFound);

            // Only entries marked Strong are removed; at least the test folder and the test
            // registry key are expected.
            var r = UninstallService.Remove(leftovers.Where(l => l.Strong), "NyraSelfTestApp");
            Check($"Entfernt: {r.Removed}, fehlgeschlagen: {r.Failed}", r.Failed == 0 && r.Removed >= 2);
            Check("Ordner weg (im Papierkorb)", !Directory.Exists(fakeDir));
            Check("Registry-Schlüssel weg", Reg.Get(RegistryHive.CurrentUser, @"Software\NyraSelfTestApp", "Test") == null);

            // Sicherung zuerst: eine .reg-Datei muss entstanden sein und den Schlüssel enthalten
            var backupOk = r.BackupFile != null
                && File.ReadAllText(r.BackupFile).Contains("NyraSelfTestApp");
            Check("Registry-Backup (.reg) enthält den Schlüssel", backupOk);
            if (r.BackupFile != null) File.Delete(r.BackupFile);
        }
        catch (Exception ex)
        {
            Check("Uninstaller-Test: " + ex.Message, false);
        }
        finally
        {
            using var k = Reg.Base(RegistryHive.CurrentUser);
            // Removes the fake registry key even if the uninstall test failed partway; a missing
            // key does not throw here.
            k.DeleteSubKeyTree(@"Software\NyraSelfTestApp", false);
        }

        // winget: nur die Liste vorhandener Updates lesen, nichts aktualisieren
        try
        {
            if (WingetService.IsAvailable)
            {
                // Only reads the list of available updates; nothing is installed.
                var ups = Task.Run(WingetService.ListUpdates).GetAwaiter().GetResult();
                Check($"winget-Updates erkannt: {ups.Count} – {string.Join(", ", ups.Take(4).Select(u => $"{u.Name} ({u.Id}) {u.Version}→{u.Available}"))}", true);
            }
            else Check("winget nicht vorhanden", true);
        }
        catch (Exception ex) { Check("winget: " + ex.Message, false); }

        // Loading settings must provide at least as many profiles as there are presets.
        try { Check($"Spielprofile geladen ({AppSettings.Current.Profiles.Count})", AppSettings.Current.Profiles.Count >= AppSettings.Presets.Length); }
        catch (Exception ex) { Check("Einstellungen: " + ex.Message, false); }

        // Reports success only when no Check call failed; exceptions were already counted through
        // Check.
        log.AppendLine(fails == 0 ? "\nALLE TESTS BESTANDEN" : $"\n{fails} TEST(S) FEHLGESCHLAGEN");
        // Overwrites any earlier report in the target folder.
        File.WriteAllText(Path.Combine(dir, "selftest.txt"), log.ToString());
    }
}
