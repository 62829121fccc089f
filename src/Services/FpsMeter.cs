/*
 * Measures a running game's frame rate from graphics present events in a real-time ETW session,
 * keeping only events from the given process ID, and turns their timestamps into average and
 * low-percentile FPS. MeasureAsync owns the session and a shared timestamp list. The event
 * callback fills that list on a background pump thread while the caller's loop reads it for live
 * updates. After the session stops, a copy of the list goes to Analyze.
 */
using System.Diagnostics;
using Microsoft.Diagnostics.Tracing.Session;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

/// <summary>
/// FPS ohne Overlay: zählt per ETW die Present-Events des Spiels
/// (DXGI und D3D9) und wertet die Abstände zwischen den Bildern aus.
/// </summary>
public static class FpsMeter
{
    /// <summary>
    /// Every measurement opens its ETW session under this one fixed name.
    /// </summary>
    private const string SessionName = "Brisato-FPS";

    /// <summary>DXGI-Provider; die Events 42 und 55 zählen als Bild.</summary>
    private static readonly Guid Dxgi = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");

    /// <summary>D3D9-Provider; Event 1 zählt als Bild.</summary>
    private static readonly Guid D3D9 = new("783ACA0A-790E-4D7F-8451-AA850511C6B9");

    public static async Task<FpsResult> MeasureAsync(int pid,
        TimeSpan duration, IProgress<double>? live = null, CancellationToken ct = default)
    {
        if (!Admin.IsElevated)
            throw new UnauthorizedAccessException("Die FPS-Messung braucht Admin-Rechte.");

        var times = new List<double>(20_000);
        using var session = new TraceEventSession(SessionName)
        {
            StopOnDispose = true
        };
        session.EnableProvider(Dxgi);
        session.EnableProvider(D3D9); // fängt ältere D3D9-Engines ab

        // The callback runs on the pump thread, so each add takes the list lock that the live loop
        // and the final snapshot also take.
        session.Source.AllEvents += e =>
        {
            if (e.ProcessID != pid) return;
            int id = (int)e.ID;
            bool ours = (e.ProviderGuid == Dxgi && id is 42 or 55)
                     || (e.ProviderGuid == D3D9 && id == 1);
            if (!ours) return;
            lock (times) times.Add(e.TimeStampRelativeMSec);
        };

        // Process blocks until the session is stopped, so it runs on its own task.
        var pump = Task.Run(() => session.Source.Process());

        var end = DateTime.UtcNow + duration;
        try
        {
            while (DateTime.UtcNow < end)
            {
                await Task.Delay(500, ct);
                if (live != null)
                    lock (times)
                    {
                        // aktueller Wert: Bilder in der letzten Sekunde
                        if (times.Count < 2) live.Report(0);
                        else
                        {
                            double last = times[^1];
                            // Counts the stamps in the second before the newest one: with the
                            // newest at 5000 ms, every stamp above 4000 ms counts.
                            live.Report(times.Count(t => t > last - 1000));
                        }
                    }
            }
        }
        finally
        {
            session.Stop();
            // Waits at most three seconds for the pump to end after Stop, then continues either
            // way.
            await Task.WhenAny(pump, Task.Delay(3000));
        }

        double[] snap;
        lock (times) snap = times.ToArray();
        if (snap.Length < 30)
            throw new InvalidOperationException(
                "Keine Bilder erkannt. Lief das Spiel im Vordergrund? " +
                "(Vulkan/OpenGL-Spiele werden noch nicht erfasst.)");

        return Analyze(snap);
    }

    /// <summary>
    /// 1%-Low = Durchschnitt der schlechtesten 1 % der Bilder, als FPS
    /// ausgedrückt. Genau der Wert, der im Spielgefühl hängenbleibt.
    /// </summary>
    public static FpsResult Analyze(double[] stamps)
    {
        var frames = new double[stamps.Length - 1];
        for (int i = 1; i < stamps.Length; i++)
            frames[i - 1] = stamps[i] - stamps[i - 1];

        double seconds = (stamps[^1] - stamps[0]) / 1000.0;
        // Zero-length gaps are dropped from the low figures only; Frames and Avg still count them.
        var slowestFirst = frames.Where(f => f > 0).OrderByDescending(f => f).ToArray();

        double LowFps(double share)
        {
            // With 1000 positive gaps, 1% takes the 10 slowest and 0.1% takes the single slowest,
            // and a mean of 25 ms gives 40 FPS. Math.Max keeps at least one gap for short
            // captures.
            int n = Math.Max(1, (int)Math.Ceiling(share * slowestFirst.Length));
            double meanMs = slowestFirst.Take(n).Average();
            return 1000.0 / meanMs;
        }

        return new FpsResult
        {
            Date = DateTime.Now,
            Frames = frames.Length,
            Seconds = Math.Round(seconds, 1),
            Avg = Math.Round(frames.Length / seconds, 1),
            Low1 = Math.Round(LowFps(0.01), 1),
            Low01 = Math.Round(LowFps(0.001), 1)
        };
    }
}
