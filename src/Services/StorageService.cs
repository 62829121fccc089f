using System.IO;

namespace PcOptimizer.Services;

public static class StorageService
{
    /// <summary>
    /// Scan složek pod <paramref name="root"/> s ≥500 MB agregovaných do hloubky <paramref name="maxDepth"/>, seřazených sestupně.
    /// Složka se vypustí, když některá její podsložka drží ≥70 % její velikosti, a také když leží pod už vybranou složkou.
    /// Vrací nejvýš <paramref name="take"/> složek, průběh hlásí součtem dosud načtených bajtů.
    /// </summary>
    public static List<FolderSize> BiggestFolders(string root, int maxDepth = 5, int take = 12, IProgress<long>? progress = null)
    {
        // Trimming the trailing backslash turns "C:\" into "C:", so keys and the root.Length + 1
        // cut line up whether or not the caller passed one.
        root = root.TrimEnd('\\');
        var byDir = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        long total = 0, tick = 0;

        foreach (var f in new DirectoryInfo(root + '\\').EnumerateFiles("*", Opts))
        {
            long len;
            try { len = f.Length; } catch { continue; }
            total += len;

            // projdi prefixy cesty v pořadí zleva a každému přičti velikost souboru
            var dir = f.DirectoryName;
            // Files lying directly in root count toward total but belong to no folder entry.
            if (dir is not null && dir.Length > root.Length + 1)
            {
                var segs = dir[(root.Length + 1)..].Split('\\');
                var key = root;
                // Only the first maxDepth segments become keys; deeper files add their size to
                // their depth-maxDepth ancestor.
                for (int i = 0; i < Math.Min(segs.Length, maxDepth); i++)
                {
                    key += '\\' + segs[i];
                    byDir[key] = byDir.GetValueOrDefault(key) + len;
                }
                // Progress fires once per 20000 files counted into folders.
                if (++tick % 20000 == 0) progress?.Report(total);
            }
        }

        // The appended backslash keeps "C:\Games" from matching "C:\GamesOld".
        static bool Overlaps(string key, List<KeyValuePair<string, long>> kept) =>
            kept.Any(p => key.StartsWith(p.Key + "\\", StringComparison.OrdinalIgnoreCase));

        var candidates = byDir.Where(kv => kv.Value >= 500 * 1024 * 1024).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        // A parent of 10 GB with a 7 GB subfolder is dropped in favour of that subfolder.
        var sorted = candidates
            .Where(kv => !candidates.Any(c => c.Key.Length > kv.Key.Length && c.Key.StartsWith(kv.Key + "\\", StringComparison.OrdinalIgnoreCase) && c.Value >= kv.Value * 0.7))
            .OrderByDescending(kv => kv.Value)
            .ToList();

        var kept = new List<KeyValuePair<string, long>>();
        foreach (var kv in sorted)
        {
            // Descending order puts an ancestor before its smaller descendants, so those
            // descendants are skipped.
            if (!Overlaps(kv.Key, kept)) { kept.Add(kv); if (kept.Count >= take) break; }
        }

        return kept.Select(kv => new FolderSize(kv.Key, kv.Key[(root.Length + 1)..], kv.Value)).ToList();
    }

    public static (long total, long free) Drive(string root)
    {
        var d = new DriveInfo(root);
        return (d.TotalSize, d.AvailableFreeSpace);
    }

    private static readonly EnumerationOptions Opts = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };
}
