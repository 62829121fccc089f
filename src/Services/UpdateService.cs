/*
 * Self-update: CheckAsync fetches the JSON manifest and keeps it only if its version exceeds
 * Current; DownloadAsync reads the file into memory and saves it beside the executable as ".new"
 * only after Verify accepts its SHA-256 and RSA signature; ApplyAndRestart swaps it in, keeping
 * the old executable as ".old", and starts it with "--updated"; CleanupOld, run in that new
 * process, deletes both leftovers.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

public sealed record UpdateInfo(Version Version, string Url, string Sha256, string Signature,
                                string[] Notes, long Size);

/// <summary>
///     Download-URL + SHA256 aus dem Manifest sind allein NICHT vertrauenswürdig
///     (Host kompromittiert → bösartige EXE). Die Datei wird nur gespeichert, wenn die
///     RSA-Signatur über Version und SHA256 mit dem eingebauten Publickey verifiziert.
/// </summary>
public static class UpdateService
{
    public const string ManifestUrl = "https://valtenia.example/nyra/version.json";
    /// <summary>
    /// RSA public key in .NET XML format; Verify checks every signature against this key alone.
    /// </summary>
    private const string PublicKeyXml =
        "<RSAKeyValue><Modulus>+uLtrbcinnYmgqFBrinZ+O5NC6PR1PytQgurEMCjENAVREyTM78tlMJkaRW8LhbP0Ew86BHx7xV9O/I73yLkRMT+2OmDj9U2YajHEI3TOu4gh+ebCPLahz1RWX68Y1YGHsT9LYSi6kSh9n00LlVpiVtdYBV8iGoveSnxviI9C1ZIMgMl3km9FJuSDRmS5YpKJ61g21ERHREYaEct1Cg9hE30TmIh8L84aZWmw3lHoazQvb+e7fK8By995zDCJuB51P7Pu5sE+eHlDJ+hp4XaWkVFB5IYh1k7wrjjKdTOODqjjWqfzPdnXv7aoU1g36mRDkQpxUNSMFTw230BuuhJdmHYUXiv28OboYMNMd6nMPhn8rqwo8TddDgX4ZpjK/ubqPmie+TCUsn+89X2ji6+yuoGCzt6S+qCGF3bEUyPBV8x3QvLjNxVLie9LWa3evNDJ+/offHgOzVQktJ1S+psip3y20UvMPskYZ0r2ZRSn8e5YzwD9E5/gIQQ1AK0eOsh</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    public static Version Current { get; } = typeof(UpdateService).Assembly.GetName().Version is { } v
        ? new Version(v.Major, v.Minor, Math.Max(0, v.Build))   // "0.9.1.0" ⇔ Manifest "0.9.1"
        : new Version(0, 0, 0);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    static UpdateService() => Http.DefaultRequestHeaders.UserAgent.ParseAdd($"Nyra/{Current}");

    /// <summary>Holt das Manifest; null wenn aktuell oder nicht erreichbar.</summary>
    public static async Task<UpdateInfo?> CheckAsync(string url = ManifestUrl)
    {
        // Network errors, malformed JSON and missing required properties all end up as null here.
        try
        {
            // The changing ticks value gives every request a distinct URL, so a cached manifest is
            // not served.
            var info = Parse(await Http.GetStringAsync(url + "?t=" + DateTime.UtcNow.Ticks));
            return info is not null && info.Version > Current ? info : null;
        }
        catch { return null; } // offline → still ignorieren
    }

    internal static UpdateInfo? Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        // version, url, sha256 and sig are required (GetProperty throws if absent); an unparsable
        // version or non-https url returns null.
        if (!Version.TryParse(r.GetProperty("version").GetString(), out var v)) return null;
        var url = r.GetProperty("url").GetString() ?? "";
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
        var notes = r.TryGetProperty("notes", out var n) && n.ValueKind == JsonValueKind.Array
            ? n.EnumerateArray().Select(x => x.GetString() ?? "").ToArray() : [];
        return new UpdateInfo(v, url,
            r.GetProperty("sha256").GetString() ?? "",
            r.GetProperty("sig").GetString() ?? "",
            notes, r.TryGetProperty("size", out var sz) ? sz.GetInt64() : 0);
    }

    /// <summary>SHA256 muss stimmen UND die RSA-Signatur über "version|sha256" vom
    /// Publickey kommen — sonst (Host korrumpiert) wird die Datei NICHT angewendet.</summary>
    internal static bool Verify(byte[] file, UpdateInfo info)
    {
        var hash = Convert.ToHexString(SHA256.HashData(file));
        if (!hash.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase)) return false;

        try
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(PublicKeyXml);
            // The signed text is version and uppercased hash, e.g. "0.9.2|3FA0…"; the signer must
            // produce exactly this.
            var msg = Encoding.UTF8.GetBytes($"{info.Version}|{info.Sha256.ToUpperInvariant()}");
            // PKCS#1 v1.5 padding with SHA-256; bad Base64 throws and yields false.
            return rsa.VerifyData(msg, Convert.FromBase64String(info.Signature),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    /// <summary>Lädt die neue EXE neben die laufende; gibt den temp-Pfad zurück.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress,
        CancellationToken ct = default)
    {
        using var resp = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // Content-Length first, manifest size second; with neither, no progress is reported.
        var total = resp.Content.Headers.ContentLength ?? info.Size;
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream(total > 0 ? (int)total : 64 * 1024 * 1024);
        var buf = new byte[64 * 1024];
        int r;
        while ((r = await src.ReadAsync(buf, ct)) > 0)
        {
            ms.Write(buf, 0, r);
            // Fraction from 0 to 1, capped in case more bytes arrive than announced.
            if (total > 0) progress?.Report(Math.Min(1, ms.Length / (double)total));
        }

        // Verified before touching the disk, so a rejected download never becomes a .new file.
        if (!Verify(ms.ToArray(), info))
            throw new InvalidOperationException(Loc.T("Update-Datei ist beschädigt oder nicht echt – abgebrochen."));

        var target = Environment.ProcessPath + ".new";
        await File.WriteAllBytesAsync(target, ms.ToArray(), ct);
        return target;
    }

    /// <summary>Neue EXE an Stelle, alte als .old (CleanupOld räumt sie auf),
    /// dann Start der neuen EXE.</summary>
    public static void ApplyAndRestart(string newFile, bool toTray)
    {
        var target = Environment.ProcessPath!;
        var old = target + ".old";
        // File.Move fails if the destination exists, so a leftover .old is removed first.
        if (File.Exists(old)) File.Delete(old);
        File.Move(target, old);
        // On failure the old executable is moved back and the error rethrown, restoring the
        // original path.
        try { File.Move(newFile, target); }
        catch { File.Move(old, target); throw; } // rollback

        // Runs before the new process starts; nothing here ends the current process.
        App.ReleaseSingleInstance();
        Process.Start(new ProcessStartInfo(target, toTray ? "--tray --updated" : "--updated")
            { UseShellExecute = false });
    }

    /// <summary>Aufräumen nach erfolgreichem Update (im neuen Start).</summary>
    public static void CleanupOld()
    {
        try
        {
            // In the new process ProcessPath is the same path, so these are the previous
            // executable and any unused download.
            var old = Environment.ProcessPath + ".old";
            if (File.Exists(old)) File.Delete(old);
            var newExe = Environment.ProcessPath + ".new";
            if (File.Exists(newExe)) File.Delete(newExe);
        }
        catch { /* Datei evtl. noch gesperrt */ }
    }
}
