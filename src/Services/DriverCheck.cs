using System.Management;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PcOptimizer.Services;

public sealed record DriverInfo(string GpuName, string Installed, string? Latest, DateTime? LatestDate, string? DetailsUrl)
{
    /// <summary>
    /// Versions compare as decimals. If either side fails to parse, Compare returns 0 and the
    /// driver never counts as outdated.
    /// </summary>
    public bool IsOutdated => Latest is not null && Compare(Installed, Latest) < 0;
    /// <summary>
    /// Age is counted from the release date of the newest driver, and only while the installed one
    /// is behind. It is 0 when up to date or the date is unknown.
    /// </summary>
    public int AgeDays => IsOutdated && LatestDate is { } d ? (int)(DateTime.Now - d).TotalDays : 0;

    static int Compare(string a, string b) =>
        decimal.TryParse(a, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var x)
     && decimal.TryParse(b, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var y)
            ? x.CompareTo(y) : 0;
}

/// <summary>
/// GPU driver currency via WMI + NVIDIA's public lookup API.
///
/// Installed version is exact (WMI gives the full number). The latest version
/// comes from NVIDIA's productSeries/productFamily lookup. A laptop gets the
/// Laptop driver, not the desktop one. Results are cached for six hours.
/// </summary>
public static partial class DriverCheck
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    static DriverInfo? _cache;
    static DateTime _cachedAt;

    static DriverCheck()
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) Nyra");
    }

    /// <summary>Null when no NVIDIA GPU is found.</summary>
    public static DriverInfo? Check()
    {
        // A cached result is reused for six hours, even one where the lookup failed. A missing GPU
        // is never cached, so WMI is queried again on every call.
        if (_cache is not null && DateTime.Now - _cachedAt < TimeSpan.FromHours(6)) return _cache;
        var (gpu, ver) = Installed();
        if (gpu is null || ver is null) return null;

        string? latest = null, url = null;
        DateTime? date = null;
        // A failed lookup is logged and still yields a result with only the installed version, so
        // IsOutdated stays false.
        try { (latest, date, url) = LookupLatest(gpu); } catch (Exception ex) { App.Log(ex); }
        _cache = new(gpu, ver, latest, date, url);
        _cachedAt = DateTime.Now;
        return _cache;
    }

    /// <summary>
    /// NVIDIA's major.minor version is the last 5 digits of Windows' DriverVersion
    /// (DriverVersion is the Windows build number, not the NVIDIA string).
    /// 32.0.15.9636 → 596.36.
    /// </summary>
    internal static (string? gpu, string? ver) Installed()
    {
        using var s = new ManagementObjectSearcher("SELECT Name, DriverVersion, AdapterCompatibility FROM Win32_VideoController");
        foreach (ManagementObject o in s.Get())
        {
            var name = o["Name"]?.ToString() ?? "";
            // An adapter counts when either its name or its AdapterCompatibility mentions NVIDIA.
            if (!name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) &&
                o["AdapterCompatibility"]?.ToString()?.Contains("NVIDIA") != true) continue;
            // The first NVIDIA adapter wins. Any others are ignored.
            return (name.Trim(), ToNvidiaVersion(o["DriverVersion"]?.ToString()));
        }
        return (null, null);
    }

    internal static string? ToNvidiaVersion(string? windows)
    {
        if (string.IsNullOrEmpty(windows)) return null;
        var digits = windows.Replace(".", "");
        if (digits.Length < 5) return null;
        var tail = digits[^5..];
        // Keeps the last five digits as a three-digit major and two-digit minor. The int parse
        // drops leading zeros, so 32.0.15.9636 gives digits 320159636, tail 59636 and 596.36.
        return $"{int.Parse(tail[..3])}.{tail[3..]}";
    }

    static (string? ver, DateTime? date, string? url) LookupLatest(string gpuName)
    {
        var xml = Http.GetStringAsync("https://www.nvidia.com/Download/API/lookupValueSearch.aspx?TypeID=3").GetAwaiter().GetResult();

        var want = Normalize(gpuName);
        // A laptop takes the entry from the highest product series (the Laptop line),
        // a desktop the lowest.
        var laptop = gpuName.Contains("Laptop", StringComparison.OrdinalIgnoreCase) || HasBattery();
        // Each match gives the series ID (ParentID), the product name and the family ID (Value).
        // Names are compared after Normalize, so spacing, case and the NVIDIA prefix do not
        // matter.
        var hits = ProductRx().Matches(xml)
            .Select(m => (parent: int.Parse(m.Groups[1].Value), name: m.Groups[2].Value, val: int.Parse(m.Groups[3].Value)))
            .Where(h => Normalize(h.name) == want)
            .ToList();
        if (hits.Count == 0) return (null, null, null);
        // The same product name can appear under several series. MaxBy and MinBy pick the Laptop
        // or desktop series as described above.
        var hit = laptop ? hits.MaxBy(h => h.parent) : hits.MinBy(h => h.parent);

        var json = Http.GetStringAsync(
            $"https://gfwsl.geforce.com/services_toolkit/services/com/nvidia/services/AjaxDriverService.php" +
            $"?func=DriverManualLookup&psid={hit.parent}&pfid={hit.val}&osID=57&languageCode=1033&isWHQL=1&dch=1&sort1=0&numberOfResults=1").GetAwaiter().GetResult();
        using var doc = JsonDocument.Parse(json);

        // Only the first result is read, since the query asks for numberOfResults=1. A missing
        // property or an empty IDS array throws, and Check catches it.
        var di = doc.RootElement.GetProperty("IDS")[0].GetProperty("downloadInfo");
        var version = di.GetProperty("Version").GetString();

        // "Wed, Jan 28, 2026"
        DateTime? date = DateTime.TryParseExact(di.GetProperty("ReleaseDateTime").GetString(), "ddd, MMM d, yyyy",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

        var url = di.TryGetProperty("DetailsURL", out var u) ? u.GetString() : null;
        if (url is null || !url.StartsWith("https://www.nvidia.com/", StringComparison.OrdinalIgnoreCase))
            url = "https://www.nvidia.com/drivers/";

        return (version, date, url);
    }

    [GeneratedRegex("<LookupValue ParentID=\"(\\d+)\"[^>]*>\\s*<Name>([^<]*)</Name>\\s*<Value>(\\d+)</Value>")]
    private static partial Regex ProductRx();

    static string Normalize(string s) =>
        Regex.Replace(s.Replace("NVIDIA", "", StringComparison.OrdinalIgnoreCase), @"[^a-z0-9]", "", RegexOptions.IgnoreCase).ToLowerInvariant();

    static bool HasBattery()
    {
        // Laptop = has a battery. No WMI/battery is treated as a desktop.
        try { using var s = new ManagementObjectSearcher("SELECT Name FROM Win32_Battery"); return s.Get().Count > 0; }
        catch { return false; }
    }

    /// <summary>Opens the driver's details page, or NVIDIA's driver page, in the default browser.</summary>
    public static void OpenDownload(DriverInfo info) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(info.DetailsUrl ?? "https://www.nvidia.com/drivers/") { UseShellExecute = true });
}
