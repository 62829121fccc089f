/*
 * Lists and installs package updates by running the winget command line and reading its text
 * output. Run starts the process, captures both output streams and enforces a timeout. ListUpdates
 * parses the upgrade table by taking column offsets from its header. Upgrade feeds one parsed
 * entry's Id back into an upgrade call and reduces any failure to a short message.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace PcOptimizer.Services;

/// <summary>Paketaktualisierung ueber winget (Windows Package Manager).</summary>
public static partial class WingetService
{
    /// <summary>
    /// Evaluated once, at type initialization, and only checks the per-user WindowsApps path, while
    /// Run still falls back to a bare "winget.exe" resolved through PATH.
    /// </summary>
    public static bool IsAvailable { get; } = Find() != null;

    private static string? Find()
    {
        string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps", "winget.exe");
        return File.Exists(p) ? p : null;
    }

    private static (int code, string stdout) Run(string args, int timeoutMs)
    {
        using var p = Process.Start(new ProcessStartInfo(Find() ?? "winget.exe", args)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        })!;
        // Both streams are read asynchronously before waiting so a full pipe buffer cannot block
        // the child process.
        var so = p.StandardOutput.ReadToEndAsync();
        var se = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(timeoutMs))
        {
            // On timeout the whole process tree is killed and the exit code -1 is returned.
            try { p.Kill(true); } catch { }
            return (-1, "Zeitüberschreitung");
        }
        return (p.ExitCode, so.Result + se.Result);
    }

    [GeneratedRegex(@"^-{10,}\s*$")]
    private static partial Regex DashLine();

    /// <summary>Liest `winget upgrade` tabellarisch. Spalten werden ueber die Kopfzeile geparst (Breiten variieren je nach Paketname).</summary>
    public static List<AppUpdate> ListUpdates()
    {
        var raw = Run("upgrade --include-unknown --accept-source-agreements --disable-interactivity", 120000).stdout;
        // After normalizing line endings, only text after the last remaining carriage return is
        // kept, which drops overwritten progress output.
        var lines = raw.Replace("\r\n", "\n").Split('\n')
            .Select(l => l.Contains('\r') ? l[(l.LastIndexOf('\r') + 1)..] : l).ToList();
        int ruleIdx = lines.FindIndex(l => DashLine().IsMatch(l));
        // The rule needs a header line above it, so a match at index 0 or no match yields an empty
        // list.
        if (ruleIdx < 1) return new();
        string header = lines[ruleIdx - 1];
        // Spaltenstarts: Nicht-Leerzeichen direkt NACH einem Leerzeichen (Name/ID/Available/Source sind links-buendig).
        var starts = new List<int> { 0 };
        // Example: header "Name  Id  Version" gives starts 0, 6 and 10.
        for (int i = 1; i < header.Length; i++)
            if (header[i] != ' ' && header[i - 1] == ' ') starts.Add(i);
        if (starts.Count < 4) return new();
        string Col(string row, int c)
        {
            int s = starts[c];
            if (s >= row.Length) return "";
            // Each column ends where the next starts, clipped to the row; the last column runs to
            // the row end.
            int e = (c + 1 < starts.Count) ? Math.Min(starts[c + 1], row.Length) : row.Length;
            return row[s..e].Trim();
        }
        var res = new List<AppUpdate>();
        foreach (var line in lines.Skip(ruleIdx + 1))
        {
            if (string.IsNullOrWhiteSpace(line)) break;              // evtl. "N upgrades available."-Footer folgt
            // Rows shorter than the last column start are treated as the summary, which ends
            // parsing.
            if (line.Length < starts[^1]) break;                     // unvollstaendige Zeile -> Zusammenfassung
            string id = Col(line, 1);
            if (id == "" || id.Contains(' ')) continue;              // Footer/Trennzeile
            // The source column is filled only when the header had a fifth column.
            res.Add(new AppUpdate(Col(line, 0).TrimEnd('…'), id, Col(line, 2), Col(line, 3),
                starts.Count > 4 ? Col(line, 4) : ""));
        }
        return res;
    }

    /// <summary>Aktualisiert ein Paket. exit 0 = erfolgreich.</summary>
    public static (bool ok, string fehler) Upgrade(AppUpdate u)
    {
        // Quotes are stripped from the Id to keep the argument intact; the timeout is 20 minutes.
        var (code, o) = Run($"upgrade --id \"{u.Id?.Replace("\"", "")}\" --exact --silent --accept-source-agreements " +
                            "--accept-package-agreements --disable-interactivity", 1_200_000);
        if (code == 0) return (true, "");
        // The failure text is the last non-blank output line, cut to 120 characters plus an
        // ellipsis.
        string last = o.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
        return (false, last.Length > 120 ? last[..120] + "…" : last);
    }
}
