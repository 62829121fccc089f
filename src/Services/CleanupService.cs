/*
 * Defines fixed cleanup categories and measures or deletes their files. Each category is a list of
 * folder patterns with an age limit and a file pattern, a recycle-bin flag, or custom scan and
 * clean delegates. Scan and Clean check custom delegates first, then the recycle bin through shell
 * calls; otherwise Files expands each target through ExpandDirs and filters by last write time.
 * Scanning counts each path once, while cleaning snapshots each target's matches, deletes file by
 * file counting failures as skipped, then prunes empty subfolders for recursive "*" targets.
 * Locked, vanished or unreadable files are swallowed rather than thrown; the DISM step raises an
 * exception on a non-zero exit code.
 */
using System.IO;
using System.Runtime.InteropServices;
using PcOptimizer.Core;
using static PcOptimizer.Core.Native;

namespace PcOptimizer.Services;

/// <summary>
/// Totals from one clean: bytes freed, files (or operations) removed, and files left behind or that
/// could not be deleted.
/// </summary>
public sealed record CleanResult(long FreedBytes, int Deleted, int Skipped);

public static class CleanupService
{
    /// <summary>
    /// Resolved once when the class is first used; every target path below is built from these four
    /// roots.
    /// </summary>
    private static readonly string Local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string Roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static readonly string Win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    private static readonly string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    // ---- targets ---------------------------------------------------------

    private static CleanTarget[] Chromium(string userDataDir) =>
    [
        new(userDataDir + @"\*\Cache", MinAgeHours: 0),
        new(userDataDir + @"\*\Code Cache", MinAgeHours: 0),
        new(userDataDir + @"\*\GPUCache", MinAgeHours: 0),
        new(userDataDir + @"\*\Service Worker\CacheStorage", MinAgeHours: 0),
        new(userDataDir + @"\ShaderCache", MinAgeHours: 0),
        new(userDataDir + @"\GrShaderCache", MinAgeHours: 0),
    ];

    /// <summary>
    /// A MinAgeHours of 0 takes every file regardless of age, while 24 or 72 keeps recently written
    /// files that may still be in use.
    /// </summary>
    public static IReadOnlyList<CleanCategory> Categories { get; } =
    [
        new()
        {
            Id = "usertemp", Name = "Temporäre Dateien (Benutzer)",
            Description = "Reste von Installern und Programmen in %TEMP%. Nur Dateien älter als 24 Stunden.",
            Targets = [new(Path.GetTempPath().TrimEnd('\\'), MinAgeHours: 24)],
        },
        new()
        {
            Id = "wintemp", Name = "Temporäre Dateien (Windows)", NeedsAdmin = true,
            Description = @"C:\Windows\Temp, nur Dateien älter als 24 Stunden.",
            Targets = [new($@"{Win}\Temp", MinAgeHours: 24)],
        },
        new()
        {
            Id = "recycle", Name = "Papierkorb", IsRecycleBin = true,
            Description = "Leert den Papierkorb auf allen Laufwerken.",
        },
        new()
        {
            Id = "browser", Name = "Browser-Cache",
            Description = "Cache von Chrome, Edge, Brave, Opera GX und Firefox. " +
                          "Logins und Verlauf bleiben erhalten.",
            Warning = "Am besten bei geschlossenem Browser – sonst werden gesperrte Dateien übersprungen.",
            Targets = [.. Chromium($@"{Local}\Google\Chrome\User Data"),
                       .. Chromium($@"{Local}\Microsoft\Edge\User Data"),
                       .. Chromium($@"{Local}\BraveSoftware\Brave-Browser\User Data"),
                       new($@"{Local}\Opera Software\Opera GX Stable\Cache", MinAgeHours: 0),
                       new($@"{Roaming}\Opera Software\Opera GX Stable\Code Cache", MinAgeHours: 0),
                       new($@"{Roaming}\Opera Software\Opera GX Stable\GPUCache", MinAgeHours: 0),
                       new($@"{Local}\Mozilla\Firefox\Profiles\*\cache2", MinAgeHours: 0)],
        },
        new()
        {
            Id = "apps", Name = "App-Caches",
            Description = "Cache von Discord, Spotify, Steam-Browser und Teams.",
            Warning = "Discord/Spotify vorher schließen.",
            Targets =
            [
                new($@"{Roaming}\discord\Cache", MinAgeHours: 0),
                new($@"{Roaming}\discord\Code Cache", MinAgeHours: 0),
                new($@"{Roaming}\discord\GPUCache", MinAgeHours: 0),
                new($@"{Local}\Spotify\Data", MinAgeHours: 0),
                new($@"{Local}\Steam\htmlcache", MinAgeHours: 0),
                new($@"{Local}\Microsoft\Teams\Cache", MinAgeHours: 0),
                new($@"{Local}\Packages\MSTeams_8wekyb3d8bbwe\LocalCache\Microsoft\MSTeams\EBWebView\Default\Cache", MinAgeHours: 0),
            ],
        },
        new()
        {
            Id = "crash", Name = "Absturzberichte & Speicherabbilder",
            Description = "Crash-Dumps von Programmen und Windows-Fehlerberichte.",
            Targets =
            [
                new($@"{Local}\CrashDumps", MinAgeHours: 0),
                new($@"{Local}\Microsoft\Windows\WER", MinAgeHours: 0),
                new($@"{ProgramData}\Microsoft\Windows\WER\ReportArchive", MinAgeHours: 0),
                new($@"{ProgramData}\Microsoft\Windows\WER\ReportQueue", MinAgeHours: 0),
                new($@"{Win}\Minidump", MinAgeHours: 0),
                new($@"{Win}", "MEMORY.DMP", Recurse: false),
            ],
        },
        new()
        {
            Id = "thumbs", Name = "Miniaturansichten-Cache",
            Description = "Vorschaubilder im Explorer. Werden bei Bedarf neu erzeugt.",
            Warning = "Der Explorer hält einige Dateien offen – die werden übersprungen.",
            Targets = [new($@"{Local}\Microsoft\Windows\Explorer", "thumbcache_*.db", Recurse: false)],
        },
        new()
        {
            Id = "wu", Name = "Windows-Update-Downloads", NeedsAdmin = true, DefaultOn = false,
            Description = "Bereits installierte Update-Pakete. Windows lädt sie bei Bedarf neu.",
            Warning = "Nicht während ein Update läuft.",
            Targets = [new($@"{Win}\SoftwareDistribution\Download", MinAgeHours: 72)],
        },
        new()
        {
            Id = "deliveryopt", Name = "Übermittlungsoptimierung", NeedsAdmin = true,
            Description = "Update-Stücke, die Windows mit anderen PCs teilt. Werden bei Bedarf neu geladen.",
            Targets = [new($@"{Win}\ServiceProfiles\NetworkService\AppData\Local\Microsoft\Windows\DeliveryOptimization\Cache", MinAgeHours: 0)],
            CustomClean = () =>
            {
                // The category is looked up when the lambda runs because the list is still being
                // built when the lambda is created, so the entry cannot refer to itself directly.
                var c = Categories.First(c => c.Id == "deliveryopt");
                // The command deletes on its own, so the result comes from scanning the folder
                // before and after: 500 files and 2 GB before, 20 files and 100 MB after gives 1.9
                // GB freed, 480 deleted and 20 skipped. Math.Max keeps the numbers from going
                // negative if the folder grew meanwhile.
                var before = ScanFiles(c);
                Admin.RunPs("Delete-DeliveryOptimizationCache -Force");
                var after = ScanFiles(c);
                return new(Math.Max(0, before.Bytes - after.Bytes), Math.Max(0, before.Files - after.Files), after.Files);
            },
        },
        new()
        {
            Id = "winsxs", Name = "Windows-Komponentenspeicher (WinSxS)", NeedsAdmin = true, DefaultOn = false,
            Description = "Entfernt alte Versionen von Windows-Komponenten nach Updates – mit Windows’ eigenem Werkzeug (DISM).",
            Warning = "Dauert 2–15 Minuten. Danach lassen sich bereits installierte Updates nicht mehr deinstallieren.",
            CustomScan = () => new ScanResult(0, 0, "Größe erst nach dem Lauf bekannt"),
            CustomClean = () =>
            {
                // Freed space is the change in free space on the Windows drive, since DISM reports
                // no byte count; other writes to that drive during the run shift the figure, and
                // Math.Max clamps a drop to zero.
                var drive = Path.GetPathRoot(Win)!;
                var before = new DriveInfo(drive).AvailableFreeSpace;
                var (code, output) = Admin.Run("dism.exe", "/Online /Cleanup-Image /StartComponentCleanup /NoRestart");
                // Only the last line of the output goes into the exception message, so the message
                // stays short.
                if (code != 0)
                    throw new InvalidOperationException("DISM ist fehlgeschlagen: " + output.Trim().Split('\n').LastOrDefault()?.Trim());
                var after = new DriveInfo(drive).AvailableFreeSpace;
                // Counted as one operation: the exact removed-files count is
                // not exposed by DISM. Bytes are the real freed space.
                return new(Math.Max(0, after - before), 1, 0);
            },
        },
        new()
        {
            Id = "shader", Name = "Shader-Cache (DirectX / NVIDIA / AMD)", DefaultOn = false,
            Description = "Vorkompilierte Shader von Spielen.",
            Warning = "Spiele kompilieren danach neu → die ersten Runden können ruckeln. Nur bei Grafikfehlern sinnvoll.",
            Targets =
            [
                new($@"{Local}\D3DSCache", MinAgeHours: 0),
                new($@"{Local}\NVIDIA\DXCache", MinAgeHours: 0),
                new($@"{Local}\NVIDIA\GLCache", MinAgeHours: 0),
                new($@"{Local}\AMD\DxCache", MinAgeHours: 0),
                new($@"{Local}\AMD\DxcCache", MinAgeHours: 0),
                new($@"{Local}\AMD\VkCache", MinAgeHours: 0),
            ],
        },
    ];

    /// <summary>
    /// Reparse points are skipped so enumeration does not follow links out of the target folder,
    /// and unreadable folders are passed over instead of aborting the listing.
    /// </summary>
    private static readonly EnumerationOptions EnumRecursive = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        ReturnSpecialDirectories = false,
    };

    /// <summary>
    /// Same filtering as EnumRecursive but limited to the top folder; used when a target has
    /// Recurse off.
    /// </summary>
    private static readonly EnumerationOptions EnumFlat = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        ReturnSpecialDirectories = false,
    };

    /// Pattern may contain one wildcard segment, e.g. "*\Cache".
    private static IEnumerable<string> ExpandDirs(string path)
    {
        // Splits into segments, so C:\Users\A\X\*\Cache becomes C:, Users, A, X, *, Cache; the
        // drive segment gets its backslash back so Path.Combine treats it as a root.
        var parts = Environment.ExpandEnvironmentVariables(path).Split('\\');
        IEnumerable<string> current = [parts[0] + @"\"];
        foreach (var part in parts.Skip(1))
        {
            // Built lazily: a "*" segment replaces each current folder with all its subfolders,
            // any other segment is appended, so X\*\Cache yields X\Default\Cache, X\Profile
            // 1\Cache and so on.
            current = part == "*"
                ? current.SelectMany(d => SafeDirs(d))
                : current.Select(d => Path.Combine(d, part));
        }
        // Candidates that do not exist are dropped here, and the case-insensitive Distinct matches
        // how Windows compares paths.
        return current.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> SafeDirs(string dir)
    {
        try
        {
            // ToList forces the listing inside the try, so a missing or unreadable folder gives an
            // empty list and one bad branch does not stop the whole expansion; linked subfolders
            // are left out.
            return Directory.Exists(dir)
                ? new DirectoryInfo(dir).EnumerateDirectories().Where(d => !d.Attributes.HasFlag(FileAttributes.ReparsePoint)).Select(d => d.FullName).ToList()
                : [];
        }
        catch { return []; }
    }

    private static IEnumerable<FileInfo> Files(CleanTarget t)
    {
        // A file passes only if written before the cutoff: with 24 hours at 12:00 the cutoff is
        // 12:00 the day before, and a file written at 09:00 today is skipped. A value of 0 turns
        // the check off.
        var cutoff = DateTime.Now.AddHours(-t.MinAgeHours);
        foreach (var dir in ExpandDirs(t.Path))
        {
            IEnumerable<FileInfo> files;
            // A folder that vanishes or cannot be opened between expansion and listing is skipped.
            try { files = new DirectoryInfo(dir).EnumerateFiles(t.Pattern, t.Recurse ? EnumRecursive : EnumFlat); }
            catch { continue; }
            foreach (var f in files)
            {
                if (t.MinAgeHours > 0 && f.LastWriteTime > cutoff) continue;
                yield return f;
            }
        }
    }

    // ---- scan / clean ----------------------------------------------------

    /// Targets of a category may overlap, so the same file is never counted twice.
    private static ScanResult ScanFiles(CleanCategory c)
    {
        // A null root asks the shell for the size and item count of the bin across all drives;
        // cbSize must be set before the call, and a failing result reports an empty bin.
        if (c.IsRecycleBin)
        {
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
            return Native.SHQueryRecycleBin(null, ref info) == 0
                ? new ScanResult(info.i64Size, (int)info.i64NumItems)
                : new ScanResult(0, 0);
        }

        long bytes = 0;
        int files = 0;
        // Full paths are tracked across all targets so a file matched by two overlapping patterns
        // counts once; a file whose length cannot be read is still marked seen but adds nothing.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in c.Targets)
            foreach (var f in Files(t))
                if (seen.Add(f.FullName))
                {
                    try { bytes += f.Length; files++; } catch { }
                }
        return new ScanResult(bytes, files);
    }

    /// <summary>
    /// A category with CustomScan, such as the component store whose size is unknown before
    /// cleaning, bypasses file scanning.
    /// </summary>
    public static ScanResult Scan(CleanCategory c) => c.CustomScan is not null ? c.CustomScan() : ScanFiles(c);

    public static CleanResult Clean(CleanCategory c)
    {
        // Custom cleanup takes precedence over both recycle-bin and target handling.
        if (c.CustomClean is not null)
            return c.CustomClean();

        if (c.IsRecycleBin)
        {
            // SHERB_NOCONFIRMATION (1) | SHERB_NOPROGRESSUI (2) | SHERB_NOSOUND (4)
            var before = Scan(c);
            // The return value of the empty call is not checked; the before and after scans supply
            // the numbers, and whatever remains is reported as skipped.
            Native.SHEmptyRecycleBin(IntPtr.Zero, null, 0x1 | 0x2 | 0x4);
            var after = Scan(c);
            return new CleanResult(before.Bytes - after.Bytes, before.Files - after.Files, after.Files);
        }

        long bytes = 0;
        int deleted = 0, skipped = 0;

        foreach (var t in c.Targets)
        {
            // ToList snapshots the matches before deleting, so nothing walks a folder while it
            // changes; since each target is listed after the previous target's deletions,
            // overlapping targets do not delete or count a file twice.
            foreach (var f in Files(t).ToList())
            {
                try
                {
                    // Length is read before Delete because it cannot be read afterwards, and
                    // totals grow only once Delete succeeds. A read-only file would fail to
                    // delete, so the flag is cleared first.
                    var len = f.Length;
                    if (f.IsReadOnly) f.IsReadOnly = false;
                    f.Delete();
                    bytes += len;
                    deleted++;
                }
                catch
                {
                    skipped++;   // locked / in use – normal for open files
                }
            }

            // Folder pruning follows only targets that take every file recursively; single-file
            // and pattern targets leave folders alone.
            if (t.Pattern == "*" && t.Recurse)
                foreach (var dir in ExpandDirs(t.Path))
                    RemoveEmptySubdirs(dir);
        }
        return new CleanResult(bytes, deleted, skipped);
    }

    private static void RemoveEmptySubdirs(string root)
    {
        List<string> dirs;
        // Longest paths first puts every child before its parent, so a folder emptied by removing
        // its subfolders is itself empty when its turn comes; the root is not in the list and
        // stays.
        try { dirs = Directory.EnumerateDirectories(root, "*", EnumRecursive).OrderByDescending(d => d.Length).ToList(); }
        catch { return; }
        foreach (var d in dirs)
            try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
            catch { }
    }
}
