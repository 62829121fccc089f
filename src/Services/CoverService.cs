using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

/// Cover art + launcher icons for the Apps page, cached on disk so the second visit is instant.
public static class CoverService
{
    /// <summary>
    /// Covers live beside the other stored app data, one file per store id.
    /// </summary>
    static readonly string CacheDir = Path.Combine(BackupStore.Folder, "covers");
    static readonly HttpClient Http = CreateHttp();

    static HttpClient CreateHttp()
    {
        // One shared client for the whole app; the timeout keeps a slow host from holding a gate
        // slot for long.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Nyra/0.3");
        return http;
    }

    /// Parallelism cap for cold downloads; cached fetches skip the gate entirely.
    static readonly SemaphoreSlim Gate = new(3);

    /// Null = genuinely no art; Apps falls back to the bundle. Thrown failures
    /// are treated the same - art is a bonus the page never needs.
    public static async Task<ImageSource?> GetCoverAsync(GameProfile p)
    {
        try
        {
            // Only custom entries are searched, and only once: a miss is stored as -1 so later
            // visits skip the lookup.
            if (p.SteamAppId == 0 && p.IsCustom)
            {
                p.SteamAppId = await SearchSteamAsync(p.Name) ?? -1;
                // Saved right away so the found id, or the -1 miss marker, survives a restart.
                AppSettings.Current.Save();
            }
            // Covers both "no id" (0) and the stored miss (-1).
            if (p.SteamAppId <= 0)
            {
                return null;
            }

            Directory.CreateDirectory(CacheDir);
            var file = Path.Combine(CacheDir, $"{p.SteamAppId}.h.jpg");
            // A file under 1000 bytes counts as a broken or truncated download and is fetched
            // again.
            if (!File.Exists(file) || new FileInfo(file).Length < 1000)
            {
                // Only the network path waits on the gate; at most three downloads run at once.
                await Gate.WaitAsync();
                try
                {
                    var bytes = await DownloadHeaderAsync(p.SteamAppId);
                    if (bytes is null)
                    {
                        return null;
                    }
                    await File.WriteAllBytesAsync(file, bytes);
                }
                finally
                {
                    // Released in finally so a failed download or write never leaks a slot and
                    // stalls later covers.
                    Gate.Release();
                }
            }

            return LoadBitmap(file);
        }
        catch (Exception ex)
        {
            App.Log(ex);
            return null;
        }
    }

    /// header.jpg is the wide "card" image. The store's own header_image (from appdetails) is
    /// tried first, then the numbered CDN paths; the first host that answers wins. Null = nothing.
    static async Task<byte[]?> DownloadHeaderAsync(int appId)
    {
        string? storeHeader = null;
        try
        {
            // Any failure here (HTTP error, missing property, success false) just leaves storeHeader
            // null and falls through to the fixed CDN paths.
            using var doc = System.Text.Json.JsonDocument.Parse(
                await Http.GetStringAsync($"https://store.steampowered.com/api/appdetails?appids={appId}&filters=basic"));
            // The response is keyed by the app id as a string, e.g. {"730": {...}} for id 730.
            var data = doc.RootElement.GetProperty(appId.ToString());
            if (data.GetProperty("success").GetBoolean()
                && data.GetProperty("data").TryGetProperty("header_image", out var img)
                && img.GetString() is { Length: > 0 } h)
            {
                storeHeader = h;
            }
        }
        catch { }

        string[] numbered =
        {
            $"https://shared.akamai.steamstatic.com/store_item_assets/steam/apps/{appId}/header.jpg",
            $"https://cdn.cloudflare.steamstatic.com/steam/apps/{appId}/header.jpg",
        };
        // An alt_assets header goes last, after the numbered paths.
        var isAltAssets = storeHeader is not null && storeHeader.Contains("header_alt_assets", StringComparison.OrdinalIgnoreCase);
        // Order is store header first, then the two CDN paths, unless the store header is an
        // alt_assets one, which moves to the end.
        string[] urls = storeHeader is null ? numbered
            : isAltAssets ? [.. numbered, storeHeader]
            : [storeHeader, .. numbered];
        foreach (var url in urls)
        {
            // One bad URL must not kill the rest.
            try
            {
                // The first URL that returns a body wins; its bytes are not checked for being an
                // image.
                return await Http.GetByteArrayAsync(url);
            }
            catch { }
        }
        return null;
    }

    static async Task<int?> SearchSteamAsync(string name)
    {
        try
        {
            // The query is escaped so names with spaces or symbols stay one search term.
            using var doc = System.Text.Json.JsonDocument.Parse(await Http.GetStringAsync(
                "https://store.steampowered.com/api/storesearch/?term=" + Uri.EscapeDataString(name)
                + "&cc=us&l=english"));
            var items = doc.RootElement.GetProperty("items");
            var want = Normalize(name);
            var all = items.EnumerateArray()
                .Select(it => (Id: it.GetProperty("id").GetInt32(), Name: Normalize(it.GetProperty("name").GetString() ?? "")))
                .ToList();
            // A tuple default has Id 0, so Id 0 doubles as "no match" here.
            var exact = all.FirstOrDefault(h => h.Name == want);
            if (exact.Id != 0) return exact.Id;
            // A prefix match either way is allowed; the shortest name wins, so the base game beats
            // longer names that start with it.
            var prefixed = all.Where(h => h.Name.StartsWith(want) || want.StartsWith(h.Name))
                .OrderBy(h => h.Name.Length).FirstOrDefault();
            if (prefixed.Id != 0) return prefixed.Id;
            // No fuzzy fallback: a wrong appid is worse than none.
        }
        // Offline, timeout or an HTTP error is no miss: it is thrown, so no -1 is stored and the next visit searches again.
        catch (Exception ex) when (ex is not HttpRequestException and not TaskCanceledException) { }
        return null;
    }

    static ImageSource LoadBitmap(string file)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        // OnLoad reads the whole file now and releases it, so the cache file is not held open.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        // Decoding at 300 px wide keeps memory low for a grid of many covers.
        bmp.DecodePixelWidth = 300;
        bmp.UriSource = new Uri(file);
        bmp.EndInit();
        // Frozen so the image can be handed across threads to the UI.
        bmp.Freeze();
        return bmp;
    }

    /// Letters and digits only, so matches survive spacing, punctuation and case differences.
    internal static string Normalize(string s)
        => new(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// Library icon tile: the game's own 128x128 program icon, frozen, and the average color
    /// of its opaque pixels.
    public sealed record IconArt(ImageSource Icon, Color Tint);

    public static IconArt? GetIcon(GameProfile p)
    {
        try
        {
            var exe = FindExe(p);
            if (exe is null || !File.Exists(exe))
            {
                return null;
            }

            var handles = new IntPtr[1];
            // Asks for one icon at index 0, sized 128x128; a zero count or null handle means the
            // file has no usable icon.
            if (PrivateExtractIcons(exe, 0, 128, 128, handles, null, 1, 0) == 0 || handles[0] == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                var src = Imaging.CreateBitmapSourceFromHIcon(handles[0], System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // Freezing copies out what WPF needs, so the native icon can be destroyed right
                // after.
                src.Freeze();
                return new IconArt(src, AverageColor(src));
            }
            finally
            {
                // The extracted handle is owned here and must be destroyed on every path.
                DestroyIcon(handles[0]);
            }
        }
        catch (Exception ex) { App.Log(ex); }
        return null;
    }

    /// Bgra32 tally of pixels with alpha of at least 128.
    static Color AverageColor(BitmapSource src)
    {
        var px = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        var w = px.PixelWidth;
        var h = px.PixelHeight;
        // Four bytes per pixel in B, G, R, A order; the stride is width * 4.
        var pixels = new byte[w * h * 4];
        px.CopyPixels(pixels, w * 4, 0);
        long r = 0, g = 0, bl = 0, n = 0;
        for (var i = 0; i < pixels.Length; i += 4)
        {
            // Pixels under half opacity are skipped so transparent corners don't pull the average
            // toward black.
            if (pixels[i + 3] < 128)
            {
                continue;
            }
            bl += pixels[i];
            g += pixels[i + 1];
            r += pixels[i + 2];
            n++;
        }
        // No opaque pixels: fall back to a fixed tint.
        return n == 0 ? Color.FromRgb(122, 11, 115) : Color.FromRgb((byte)(r / n), (byte)(g / n), (byte)(bl / n));
    }

    /// The profile's saved path if it exists, else where the launcher installed: Roblox Versions
    /// folders, Riot's uninstall entry, Epic manifests.
    static string? FindExe(GameProfile p)
    {
        if (p.ExePath is { } saved && File.Exists(saved))
        {
            return saved;
        }

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // Only these four launchers are known; any other exe without a saved path gets no icon.
        switch (p.Exe.ToLowerInvariant())
        {
            case "robloxplayerbeta.exe":
                return NewestIn([Path.Combine(local, "Roblox", "Versions"), Path.Combine(x86, "Roblox", "Versions")], "RobloxPlayerBeta.exe");
            case "valorant-win64-shipping.exe":
                return FirstExisting(RiotPath("valorant", "VALORANT.exe"), @"C:\Riot Games\VALORANT\live\VALORANT.exe");
            case "league of legends.exe":
                return FirstExisting(RiotPath("league_of_legends", "LeagueClient.exe"), @"C:\Riot Games\League of Legends\LeagueClient.exe");
            case "fortniteclient-win64-shipping.exe":
                return EpicExe("Fortnite");
            default:
                return null;
        }
    }

    static string? FirstExisting(params string?[] paths)
        => paths.FirstOrDefault(f => f is not null && File.Exists(f));

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint PrivateExtractIcons(string file, int index, int cx, int cy, IntPtr[] icons, uint[]? ids, uint count, uint flags);

    [DllImport("user32.dll")]
    static extern bool DestroyIcon(IntPtr h);

    static string? NewestIn(string[] roots, string exe)
    {
        foreach (var root in roots.Where(Directory.Exists))
        {
            // Each version folder holding the exe is a candidate; the most recently written one is
            // taken.
            var newest = Directory.EnumerateDirectories(root)
                .Select(d => Path.Combine(d, exe))
                .Where(File.Exists)
                .OrderByDescending(File.GetLastWriteTime)
                .FirstOrDefault();
            // The first root that yields a hit wins, so the local app data folder beats Program
            // Files (x86).
            if (newest is not null)
            {
                return newest;
            }
        }
        return null;
    }

    static string? RiotPath(string product, string exe)
    {
        using var k = Reg.Open(Microsoft.Win32.RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Riot Game " + product + ".live", false);
        // Null if the uninstall key or its InstallLocation string is missing.
        return k?.GetValue("InstallLocation") is string loc ? Path.Combine(loc, exe) : null;
    }

    static string? EpicExe(string displayName)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Epic\EpicGamesLauncher\Data\Manifests");
        if (!Directory.Exists(dir))
        {
            return null;
        }
        foreach (var item in Directory.EnumerateFiles(dir, "*.item"))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(item));
                var root = doc.RootElement;
                // Manifests for other games, or ones that fail to parse, are skipped.
                if (!string.Equals(root.GetProperty("DisplayName").GetString(), displayName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var exe = Path.Combine(root.GetProperty("InstallLocation").GetString() ?? "", root.GetProperty("LaunchExecutable").GetString() ?? "");
                // A manifest whose exe is gone is skipped so a later one can still match.
                if (File.Exists(exe))
                {
                    return exe;
                }
            }
            catch { }
        }
        return null;
    }
}
