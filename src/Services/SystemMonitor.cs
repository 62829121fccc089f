/*
 * Samples CPU load, memory, GPU load, temperatures, the busiest processes and fixed disks on a
 * background loop, raising Updated with a Snapshot about once a second after a first 400 ms wait.
 * Hardware sensors are opened once on a separate task; until that task publishes _hw, ReadTemps
 * does nothing and SampleGpu returns null unless opening failed. GPU load comes from a sensor read
 * during ReadTemps when one exists, otherwise from "GPU Engine" performance counters rebuilt in
 * the background at most every 20 seconds. Dispose cancels the loop and releases counters, sensors
 * and the native process buffer.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using LibreHardwareMonitor.Hardware;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

public sealed class SystemMonitor : IDisposable
{
    /// <summary>
    /// Cancelled by Dispose; it ends Loop and makes a refresh still running dispose the counters it
    /// just created.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Keyed by "GPU Engine" instance name and locked on itself, because SampleGpu and
    /// RefreshGpuCounters use it from different threads.
    /// </summary>
    private readonly Dictionary<string, PerformanceCounter> _gpuCounters = new();
    private DateTime _gpuCountersRefreshed = DateTime.MinValue;
    /// <summary>
    /// Cumulative CPU time per process id from the previous SampleProcesses call, used to compute
    /// deltas.
    /// </summary>
    private readonly Dictionary<int, TimeSpan> _procTimes = new();
    /// <summary>
    /// Previous GetSystemTimes totals; SampleCpu reports the change since these values.
    /// </summary>
    private ulong _lastIdle, _lastKernel, _lastUser;
    private Computer? _hw;
    private DateTime _procSampleTime;
    private int _tick;
    private double? _lastCpuTemp, _lastGpuTemp;
    /// <summary>
    /// Set to 1 via Interlocked while a counter refresh runs, so at most one refresh is in flight.
    /// </summary>
    private int _gpuRefreshing;

    public string CpuName { get; private set; } = "CPU";
    public string GpuName { get; private set; } = "GPU";
    public string TempHint { get; private set; } = "";
    public bool Paused { get; set; }

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int infoClass, nint buffer, int length, out int returnLength);

    public event Action<Snapshot>? Updated;

    public void Start() => _ = Task.Run(Loop);

    private async Task Loop()
    {
        // Sensor opening runs apart from the loop so that slow driver startup does not delay the
        // first snapshots; counters are only built when no sensor load was found.
        _ = Task.Run(() => { InitHardware(); if (!_hasSensorGpuLoad) RefreshGpuCounters(); });
        // Primes the CPU baselines so the first reported value covers the first delay, not time
        // since boot.
        SampleCpu();
        int delay = 400;
        while (!_cts.IsCancellationRequested)
        {
            // Task.Delay throws when cancelled, which ends the loop.
            try { await Task.Delay(delay, _cts.Token); } catch { break; }
            delay = 1000;
            // While paused nothing is sampled and _tick does not advance.
            if (Paused) continue;
            try
            {
                var mem = new Native.MEMORYSTATUSEX();
                Native.GlobalMemoryStatusEx(mem);
                double? cpuTemp = _lastCpuTemp, gpuTemp = _lastGpuTemp;
                // Temperatures are read on even ticks and cleared first, so a sensor that stops
                // reporting yields null instead of a stale value; odd ticks reuse the cached pair.
                if (_tick % 2 == 0)
                {
                    cpuTemp = null; gpuTemp = null;
                    ReadTemps(ref cpuTemp, ref gpuTemp);
                    _lastCpuTemp = cpuTemp; _lastGpuTemp = gpuTemp;
                }
                // _sensorGpuLoad is filled by ReadTemps; when it is null the counters are used
                // instead.
                double? gpuLoad = _sensorGpuLoad ?? SampleGpu();
                var snap = new Snapshot
                {
                    Cpu = SampleCpu(),
                    Ram = mem.dwMemoryLoad,
                    RamTotal = mem.ullTotalPhys,
                    RamUsed = mem.ullTotalPhys - mem.ullAvailPhys,
                    Gpu = gpuLoad,
                    CpuTemp = cpuTemp,
                    GpuTemp = gpuTemp,
                    TopProcesses = _tick % 3 == 0 ? SampleProcesses() : null,
                    Disks = _tick % 10 == 0 ? SampleDisks() : null,
                };
                // Advanced only after a snapshot is built, so a tick that throws is repeated on
                // the next pass.
                _tick++;
                Updated?.Invoke(snap);
            }
            catch (Exception ex) { App.Log(ex); }
        }
    }

    /// <summary>
    /// Kernel time from GetSystemTimes includes idle time, so busy share is
    /// (kernel+user-idle)/(kernel+user): kernel 600, user 400, idle 500 gives 500/1000 = 50%.
    /// </summary>
    private double SampleCpu()
    {
        Core.Native.GetSystemTimes(out var idle, out var kernel, out var user);
        ulong i = idle.Value - _lastIdle, k = kernel.Value - _lastKernel, u = user.Value - _lastUser;
        _lastIdle = idle.Value; _lastKernel = kernel.Value; _lastUser = user.Value;
        ulong total = k + u;
        return total == 0 ? 0 : Math.Clamp(100.0 * (total - i) / total, 0, 100);
    }

    /// <summary>
    /// Returns null until hardware opening has either finished or failed, so counters never start
    /// before it is known whether a sensor supplies the load.
    /// </summary>
    private double? SampleGpu()
    {
        if (_hw == null && !_hwFailed) return null;
        if ((DateTime.Now - _gpuCountersRefreshed).TotalSeconds > 20 && Interlocked.CompareExchange(ref _gpuRefreshing, 1, 0) == 0)
            _ = Task.Run(RefreshGpuCounters);
        PerformanceCounter[] counters;
        // Copies the counters under the lock and reads them outside it, so a refresh is not
        // blocked by slow reads.
        lock (_gpuCounters) counters = _gpuCounters.Values.ToArray();
        if (counters.Length == 0) return null;
        double total = 0;
        // Adds the 3D engine share of every instance and caps at 100; a counter that throws adds
        // nothing.
        foreach (var c in counters) { try { total += c.NextValue(); } catch { } }
        return Math.Clamp(total, 0, 100);
    }

    /// <summary>
    /// Compares current instance names with the dictionary: new ones are created and read once,
    /// since rate counters return 0 on their first read, and vanished ones are disposed. The
    /// finally block stamps the time and clears the flag even on failure, so a retry waits another
    /// 20 seconds.
    /// </summary>
    private void RefreshGpuCounters()
    {
        try
        {
            var names = new PerformanceCounterCategory("GPU Engine").GetInstanceNames()
                .Where(n => n.EndsWith("engtype_3D")).ToHashSet();
            var added = new List<(string name, PerformanceCounter c)>();
            HashSet<string> existing;
            lock (_gpuCounters) existing = _gpuCounters.Keys.ToHashSet();
            foreach (var n in names.Where(n => !existing.Contains(n)))
            {
                try { var c = new PerformanceCounter("GPU Engine", "Utilization Percentage", n, true); c.NextValue(); added.Add((n, c)); }
                catch { }
            }
            lock (_gpuCounters)
            {
                foreach (var k in _gpuCounters.Keys.Where(k => !names.Contains(k)).ToList()) { _gpuCounters[k].Dispose(); _gpuCounters.Remove(k); }
                // After Dispose no counter is kept.
                foreach (var (n, c) in added) if (_cts.IsCancellationRequested) c.Dispose(); else _gpuCounters[n] = c;
            }
        }
        catch { }
        finally { _gpuCountersRefreshed = DateTime.Now; Interlocked.Exchange(ref _gpuRefreshing, 0); }
    }

    /// <summary>
    /// GpuName first takes any GPU, then an NVIDIA or AMD card replaces it: with an Intel and an
    /// NVIDIA GPU the NVIDIA name wins.
    /// </summary>
    private void InitHardware()
    {
        try
        {
            var hw = new Computer { IsCpuEnabled = true, IsGpuEnabled = true };
            hw.Open();
            foreach (var h in hw.Hardware)
            {
                if (h.HardwareType == HardwareType.Cpu) CpuName = h.Name.Trim();
                else if (h.HardwareType is HardwareType.GpuIntel or HardwareType.GpuAmd or HardwareType.GpuNvidia)
                    if (GpuName == "GPU") GpuName = h.Name.Trim();
            }
            var gpu = hw.Hardware.FirstOrDefault(h => h.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd);
            if (gpu != null) GpuName = gpu.Name.Trim();
            var primary = gpu ?? hw.Hardware.FirstOrDefault(h => h.HardwareType == HardwareType.GpuIntel);
            // Update fills sensor values, which GpuLoadSensor needs because it ignores sensors
            // without a value.
            if (primary != null) { primary.Update(); _hasSensorGpuLoad = GpuLoadSensor(primary) != null; }
            // Published only now, so the sampler neither updates the hardware alongside nor starts
            // counters before the sensor is known.
            _hw = hw;
        }
        catch (Exception ex)
        {
            // _hwFailed lets SampleGpu fall back to performance counters.
            _hw = null; _hwFailed = true;
            TempHint = "Temperaturen nicht verfügbar: " + ex.Message;
        }
    }

    /// The GPU engine load sensor ("GPU Core", else "D3D 3D").
    private static ISensor? GpuLoadSensor(IHardware h)
    {
        var loads = h.Sensors.Where(s => s.SensorType == SensorType.Load && s.Value != null).ToList();
        return loads.FirstOrDefault(s => s.Name == "GPU Core") ?? loads.FirstOrDefault(s => s.Name == "D3D 3D");
    }

    /// <summary>
    /// Volatile because the init task writes these and the loop thread reads them.
    /// </summary>
    private volatile bool _hasSensorGpuLoad, _hwFailed;
    private double? _sensorGpuLoad;

    /// <summary>
    /// Hardware whose Update throws is skipped. cpu and gpu arrive as null from Loop.
    /// </summary>
    private void ReadTemps(ref double? cpu, ref double? gpu)
    {
        if (_hw == null) return;
        double? sawGpu = null;
        bool sawDiscrete = false;
        foreach (var hw in _hw.Hardware)
        {
            try { hw.Update(); } catch { continue; }
            if (hw.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel)
            {
                var discrete = hw.HardwareType != HardwareType.GpuIntel;
                // The first GPU with a load is kept until a discrete one appears: Intel then
                // NVIDIA takes NVIDIA's load, NVIDIA then Intel keeps NVIDIA's.
                if (GpuLoadSensor(hw)?.Value is { } load && (sawGpu == null || (discrete && !sawDiscrete)))
                { sawGpu = load; sawDiscrete = discrete; }
            }
            // Readings outside 0 to 150 exclusive are dropped.
            var sensors = hw.Sensors.Where(s => s.SensorType == SensorType.Temperature
                                                && s.Value is > 0 and < 150).ToList();
            if (sensors.Count == 0) continue;
            if (hw.HardwareType == HardwareType.Cpu)
            {
                // Prefers a package sensor, then Tctl/Tdie, then the hottest remaining reading.
                var pick = sensors.FirstOrDefault(s => s.Name.Contains("Package"))
                        ?? sensors.FirstOrDefault(s => s.Name.Contains("Tctl") || s.Name.Contains("Tdie"))
                        ?? sensors.MaxBy(s => s.Value);
                cpu = pick?.Value;
            }
            else if (hw.HardwareType is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel
                     && (hw.HardwareType != HardwareType.GpuIntel || gpu == null))
            {
                var pick = sensors.FirstOrDefault(s => s.Name == "GPU Core") ?? sensors.MaxBy(s => s.Value);
                if (pick != null) gpu = pick.Value;
            }
        }
        // Null when no GPU reported a load this pass, which sends Loop to the counters.
        if (_hasSensorGpuLoad) _sensorGpuLoad = sawGpu is { } g ? Math.Clamp(g, 0, 100) : null;
        // Set only while TempHint is empty, so an opening failure message is kept.
        if (cpu == null && string.IsNullOrEmpty(TempHint))
            TempHint = Admin.IsElevated ? "CPU-Temperatur braucht den PawnIO-Treiber (pawnio.eu)." : "CPU-Temperatur nur mit Admin-Rechten.";
    }

    /// <summary>
    /// CPU% = CPU time delta / wall time / cores * 100: 6000 ms over 3000 ms on 8 cores gives 25%.
    /// A process seen for the first time reports 0.
    /// </summary>
    private IReadOnlyList<ProcInfo> SampleProcesses()
    {
        var now = DateTime.UtcNow;
        var wall = (now - _procSampleTime).TotalMilliseconds;
        _procSampleTime = now;
        int cores = Environment.ProcessorCount;
        var list = new List<ProcInfo>();
        var seen = new HashSet<int>();
        foreach (var (id, name, t, ram) in ProcessSnapshot())
        {
            seen.Add(id);
            double cpu = 0;
            if (_procTimes.TryGetValue(id, out var prev) && wall > 0)
                cpu = (t - prev).TotalMilliseconds / wall / cores * 100;
            _procTimes[id] = t;
            list.Add(new ProcInfo(id, name, Math.Max(0, cpu), ram));
        }
        // Drops ids no longer present; a reused id can give a negative delta, which Math.Max turns
        // into 0.
        foreach (var dead in _procTimes.Keys.Where(k => !seen.Contains(k)).ToList()) _procTimes.Remove(dead);
        return list.OrderByDescending(p => p.Cpu).ThenByDescending(p => p.RamBytes).Take(10).ToList();
    }

    /// <summary>
    /// Reused across calls, only ever grown, freed by Dispose.
    /// </summary>
    private nint _spiBuf;
    private int _spiLen;

    /// <summary>
    /// Synchronized locks on this, the same lock Dispose takes before freeing the buffer.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    internal List<(int Pid, string Name, TimeSpan Cpu, long Memory)> ProcessSnapshot()
    {
        var result = new List<(int pid, string name, TimeSpan t, long ram)>(320);
        if (_spiBuf == 0) { _spiLen = 1 << 20; _spiBuf = Marshal.AllocHGlobal(_spiLen); }
        int status; int ret;
        // While the call returns this status the buffer is replaced by one of ret plus 64 KiB or
        // twice the old size, whichever is larger.
        while ((status = NtQuerySystemInformation(5, _spiBuf, _spiLen, out ret)) == unchecked((int)0xC0000004))
        {
            Marshal.FreeHGlobal(_spiBuf); _spiLen = Math.Max(ret + (1 << 16), _spiLen * 2);
            _spiBuf = Marshal.AllocHGlobal(_spiLen);
        }
        // Any other failing status yields an empty list.
        if (status != 0) return result;

        long off = 0;
        while (true)
        {
            // Entries form a chain where the first 32-bit value is the offset to the next entry, 0
            // ending it; entries whose id reads 0 are skipped.
            nint entry = _spiBuf + (nint)off;
            int next = Marshal.ReadInt32(entry);
            int pid = (int)Marshal.ReadInt64(entry, 80);
            if (pid != 0)
            {
                long kernelT = Marshal.ReadInt64(entry, 40);
                long userT = Marshal.ReadInt64(entry, 48);
                // The length is in bytes, masked as unsigned and halved for UTF-16 characters.
                int nameLen = Marshal.ReadInt16(entry, 56) & 0xFFFF;
                nint namePtr = Marshal.ReadIntPtr(entry, 64);
                string name = namePtr != 0 && nameLen > 0
                    ? Marshal.PtrToStringUni(namePtr, nameLen / 2)!
                    : "System";
                if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
                long ram = Marshal.ReadInt64(entry, 144);
                result.Add((pid, name, TimeSpan.FromTicks(kernelT + userT), ram));
            }
            if (next == 0) break;
            off += next;
        }
        return result;
    }

    /// <summary>
    /// Keeps ready fixed drives over 2 GiB (2L &lt;&lt; 30); "C:\" becomes "C:".
    /// </summary>
    private static IReadOnlyList<DiskInfo> SampleDisks() =>
        DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady && d.TotalSize > 2L << 30)
            .Select(d => new DiskInfo(d.Name.TrimEnd('\\'), d.VolumeLabel, d.TotalSize, d.AvailableFreeSpace))
            .ToList();

    public void Dispose()
    {
        _cts.Cancel();
        lock (_gpuCounters) { foreach (var c in _gpuCounters.Values) c.Dispose(); _gpuCounters.Clear(); }
        try { _hw?.Close(); } catch { }
        // Under the same lock as ProcessSnapshot, so a running sample never reads a freed buffer.
        lock (this) { Marshal.FreeHGlobal(_spiBuf); _spiBuf = 0; }
    }
}
