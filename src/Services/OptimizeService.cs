/*
 * Builds an optimization score from weighted checks covering display refresh rate, registry and
 * service tweaks, junk files, autostart entries and free space on the system drive. Analyze
 * gathers each section in its own try block, so a section that throws is logged and left out,
 * shrinking the total weight instead of lowering the score. Each check carries a Value from 0 to 1
 * and, where possible, a Fix closure that captures what the analysis found. Report turns the list
 * into a percentage score and a projected potential, and Grade maps a score to a label.
 */
using System.IO;
using System.Management;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

/// <summary>Eine Prüfung: misst den aktuellen Zustand (0–1) und weiß, wie sie sich beheben lässt.</summary>
public sealed class OptCheck
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public double Weight { get; init; }          // Gewicht im Gesamtscore
    public double Value { get; init; }           // 0–1
    /// <summary>
    /// Accepts values from 0.999 to absorb rounding; checks capped at 0.9 therefore never count as
    /// Ok.
    /// </summary>
    public bool Ok => Value >= 0.999;
    public string Detail { get; init; } = "";
    public Func<string>? Fix { get; init; }      // null = nicht automatisch behebbar
    public bool NeedsAdmin { get; init; }
    public bool NeedsReboot { get; init; }
    public bool FixByDefault { get; init; } = true;
    /// <summary>
    /// Fixable only when a Fix exists, the check is not already Ok, and admin rights are present
    /// where the check requires them.
    /// </summary>
    public bool CanFix => Fix != null && !Ok && (!NeedsAdmin || Admin.IsElevated);
}

/// <summary>Optimierungs-Score 0–100: Bildwiederholrate, Windows-Feinabstimmung, NVIDIA-Extras,
/// freier Speicher, Datenmüll, Autostart.</summary>
public sealed record ScoreReport(int Score, int Potential, IReadOnlyList<OptCheck> Checks)
{
    /// <summary>
    /// Orders by points lost, Weight × (1 − Value): a weight-10 check at 0 (10 points) comes before
    /// a weight-15 check at 0.5 (7.5).
    /// </summary>
    public IEnumerable<OptCheck> Problems => Checks.Where(c => !c.Ok).OrderByDescending(c => c.Weight * (1 - c.Value));
}

public static class OptimizeService
{
    /// Gewichte der Registry-/Service-Tweaks im Score (passend zur Schwere des Fehlers).
    private static readonly (string Id, double Weight)[] TweakWeights =
    [
        // FPS/Latenz/Ruckler-Kategorie
        ("powerplan", 10), ("gamedvr", 8), ("gamemode", 5), ("hags", 5),
        ("mouseaccel", 4), ("mmcss", 4), ("netthrottle", 4),
        ("powerthrottle", 3), ("usbsuspend", 3),
        ("nvpower", 5), ("nvlatency", 5), ("nvshadercache", 3),
        // Hintergrund und Komfort
        ("windowedopt", 3), ("bgapps", 3),
        ("ads", 2), ("telemetry", 2), ("ducking", 2), ("stickykeys", 2),
    ];

    /// <summary>
    /// Only these cleanup category IDs feed the junk check and its Fix.
    /// </summary>
    private static readonly string[] SafeCleanup = ["usertemp", "wintemp", "browser", "apps", "crash", "thumbs", "deliveryopt"];

    /// <summary>Vollständige Diagnose aller Prüfungen.</summary>
    public static ScoreReport Analyze()
    {
        var checks = new List<OptCheck>();

        // ----- Bildwiederholrate ------------------------------------------------------
        try
        {
            var monitors = DisplayService.Monitors();
            var low = monitors.Where(m => m.IsBelowMax).ToList();
            // The value is all or nothing, so one monitor below its maximum makes the check 0; the
            // Fix reuses the captured low list and raises exactly the monitors found here.
            checks.Add(new OptCheck
            {
                Id = "refresh", Title = Loc.T("Bildwiederholrate"), Weight = 15,
                Value = low.Count == 0 ? 1 : 0,
                Detail = low.Count == 0 ? string.Join(", ", monitors.Select(m => $"{m.CurrentHz} Hz"))
                                        : string.Join(", ", low.Select(m => Loc.F("{0} läuft mit {1} statt {2} Hz", m.Name, m.CurrentHz, m.MaxHz))),
                Fix = () => { foreach (var m in low) DisplayService.SetMaxRefresh(m); return string.Join(", ", low.Select(m => $"{m.MaxHz} Hz")); },
            });
        }
        catch (Exception ex) { App.Log(ex); }

        // ----- Registry-/Service-Tweaks -----------------------------------------------
        foreach (var (id, w) in TweakWeights)
        {
            // IDs without a matching tweak are skipped, as is any tweak whose IsActive throws, so
            // neither adds weight.
            Tweak? t = TweakService.All.FirstOrDefault(x => x.Id == id);
            if (t == null) continue;
            bool active;
            try { active = t.IsActive; } catch { continue; }
            checks.Add(new OptCheck
            {
                Id = id, Title = Loc.T(t.Title), Weight = w, Value = active ? 1 : 0,
                Detail = Loc.T(t.Description), NeedsAdmin = t.NeedsAdmin, NeedsReboot = t.NeedsReboot,
                Fix = () => { TweakService.Apply(t); return Loc.T("aktiviert"); },
            });
        }

        // ----- Datenmüll ---------------------------------------------------------------
        try
        {
            // Categories that need admin rights are dropped when not elevated, so they are neither
            // measured nor cleaned.
            var cats = CleanupService.Categories.Where(c => SafeCleanup.Contains(c.Id) && (!c.NeedsAdmin || Admin.IsElevated)).ToList();
            // A category whose scan throws counts as 0 bytes instead of aborting the whole junk
            // check.
            long junk = cats.Sum(c => { try { return CleanupService.Scan(c).Bytes; } catch { return 0L; } });
            double junkGb = junk / 1024.0 / 1024 / 1024;
            // Under 1 GB scores 1; from 1 GB on, the value falls by 1/9 per GB and is capped at
            // 0.9, so 4 GB gives 1 − 3/9 ≈ 0.67 and 10 GB or more gives 0.
            checks.Add(new OptCheck
            {
                Id = "junk", Title = Loc.T("Datenmüll entfernen"), Weight = 10,
                Value = junkGb < 1 ? 1 : Math.Clamp(1 - (junkGb - 1) / 9, 0, 0.9),
                Detail = Loc.F("{0} Temp- und Cache-Dateien (Papierkorb bleibt unangetastet)", Format.Bytes(junk)),
                Fix = () => { long f = cats.Sum(c => { try { return CleanupService.Clean(c).FreedBytes; } catch { return 0L; } }); return Loc.F("{0} freigegeben", Format.Bytes(f)); },
            });
        }
        catch (Exception ex) { App.Log(ex); }

        // ----- Autostart --------------------------------------------------------------
        try
        {
            int n = StartupService.Load().Count(s => s.Enabled);
            // Up to 8 enabled entries score 1; each extra entry costs 0.1, capped at 0.9, so 13
            // gives 0.5 and 18 or more give 0. No Fix is set, so this check never raises the
            // potential.
            checks.Add(new OptCheck
            {
                Id = "startup", Title = Loc.T("Programme im Autostart"), Weight = 8,
                Value = n <= 8 ? 1 : Math.Clamp(1 - (n - 8) / 10.0, 0, 0.9),
                Detail = n <= 8 ? Loc.F("{0} Programme – passt", n) : Loc.F("{0} Programme starten mit Windows – unter „Autostart“ ausmisten", n),
            });
        }
        catch (Exception ex) { App.Log(ex); }

        // ----- Freier Speicher auf C: ---------------------------------------------------
        try
        {
            // Takes the drive of the Windows system directory rather than a fixed letter.
            string root = Path.GetPathRoot(Environment.SystemDirectory)!;
            var (total, free) = StorageService.Drive(root);
            double pct = 100.0 * free / total;
            // Free space of 10 % or more scores 1; below that the value falls linearly, so 5 %
            // gives 0.5.
            checks.Add(new OptCheck
            {
                Id = "disk", Title = Loc.F("Freier Speicher auf {0}", root.TrimEnd('\\')), Weight = 5,
                Value = pct >= 10 ? 1 : pct / 10,
                Detail = Loc.F("{0} frei ({1:0} %)", Format.Bytes(free), pct) + (pct < 10 ? Loc.T(" – unter „Aufräumen“ und „Speicherfresser“ Platz schaffen") : ""),
            });
        }
        catch (Exception ex) { App.Log(ex); }

        // An empty willFix set makes Report project every fixable check.
        return Report(checks, new HashSet<string>());
    }

    /// <summary>Score aus den geprüften Checks; <paramref name="willFix"/> begrenzt die Potenzial-Projektion
    /// auf diese Checks (leer = alle behebbaren Checks).</summary>
    public static ScoreReport Report(List<OptCheck> checks, IReadOnlySet<string> willFix)
    {
        double total = checks.Sum(c => c.Weight);
        // With no weighted checks at all, both score and potential are reported as 100.
        if (total <= 0) return new ScoreReport(100, 100, checks);
        double score = checks.Sum(c => c.Weight * c.Value);
        // A check counts as fully fixed when CanFix holds and willFix is empty or names it;
        // weights 10 (Value 0, fixable) and 5 (Value 1) give score 5/15 → 33 and potential 15/15 →
        // 100.
        double potential = checks.Sum(c => c.Weight * (c.CanFix && (willFix.Count == 0 || willFix.Contains(c.Id)) ? 1 : c.Value));
        return new ScoreReport((int)Math.Round(score / total * 100), (int)Math.Round(potential / total * 100), checks);
    }

    /// <summary>
    /// Ranges are tested top down: 92 gets the first label, 80 the second, 60 the third, and
    /// anything below 55 the last.
    /// </summary>
    public static string Grade(int score) => score switch
    {
        >= 90 => "Top – dein PC ist bereit",
        >= 75 => "Gut, aber da geht noch was",
        >= 55 => "Mittel – spürbares Potenzial",
        _ => "Da liegt einiges brach",
    };
}
