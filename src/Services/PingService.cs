/*
 * Times how quickly a TCP connection to port 443 opens for each host in a fixed list, summarising
 * repeated attempts into a median, a jitter and a loss count. MeasureAsync resolves the host once,
 * times each connect attempt separately and returns a PingResult, whose Ok flag is true only when
 * at least one attempt succeeded.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace PcOptimizer.Services;

public sealed record PingTarget(string Name, string Host, string Group);

public sealed record PingResult(PingTarget Target, double? MedianMs, double JitterMs, int Lost, int Tries)
{
    public bool Ok => MedianMs is not null;
}

public static class PingService
{
    public static readonly PingTarget[] Targets =
    [
        new("Cloudflare", "1.1.1.1",                         "Internet"),
        new("Google",     "8.8.8.8",                         "Internet"),
        new("Frankfurt (AWS)",  "ec2.eu-central-1.amazonaws.com", "Europa"),
        new("Irland (AWS)",     "ec2.eu-west-1.amazonaws.com",    "Europa"),
        new("London (AWS)",     "ec2.eu-west-2.amazonaws.com",    "Europa"),
        new("Stockholm (AWS)",  "ec2.eu-north-1.amazonaws.com",   "Europa"),
        new("US-Ost (AWS)",     "ec2.us-east-1.amazonaws.com",    "Nordamerika"),
        new("US-West (AWS)",    "ec2.us-west-2.amazonaws.com",    "Nordamerika"),
        new("São Paulo (AWS)",  "ec2.sa-east-1.amazonaws.com",    "Südamerika"),
    ];

    /// <summary>
    /// Misst die TCP-Verbindungslatenz zum Dienst auf Port 443 (kein ICMP nötig).
    /// </summary>
    public static async Task<PingResult> MeasureAsync(PingTarget t, int tries = 5,
                                                      CancellationToken ct = default)
    {
        var times = new List<double>();
        int lost = 0;

        IPAddress ip;
        try
        {
            var ips = await Dns.GetHostAddressesAsync(t.Host, ct);
            // Prefers an IPv4 address; an empty lookup result makes ips[0] throw, which the catch
            // below turns into a result with every try counted as lost.
            ip = ips.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? ips[0];
        }
        catch { return new PingResult(t, null, 0, tries, tries); }

        for (int i = 0; i < tries; i++)
        {
            using var client = new TcpClient(ip.AddressFamily);
            var sw = Stopwatch.StartNew();
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each attempt gets its own 2000 ms limit; cancellation from this limit alone
                // counts as a lost try, while cancellation of the caller's token propagates out.
                timeout.CancelAfter(2000);
                await client.ConnectAsync(ip, 443, timeout.Token);
                times.Add(sw.Elapsed.TotalMilliseconds);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { lost++; }
            catch (SocketException) { lost++; }
            // Waits 120 ms between attempts but not after the last one.
            if (i < tries - 1) await Task.Delay(120, ct);
        }

        if (times.Count == 0) return new PingResult(t, null, 0, lost, tries);

        var sorted = times.OrderBy(x => x).ToList();
        // An even count picks the upper middle: samples 10, 12, 15, 20 give sorted[2] = 15.
        double median = sorted[sorted.Count / 2];
        // Jitter is the mean absolute step between consecutive samples in measurement order: 10,
        // 14, 12 gives (4 + 2) / 2 = 3.
        double jitter = times.Count > 1
            ? times.Zip(times.Skip(1)).Average(p => Math.Abs(p.First - p.Second))
            : 0;

        return new PingResult(t, Math.Round(median, 1), Math.Round(jitter, 1), lost, tries);
    }
}
