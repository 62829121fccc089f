/*
 * Immutable records carry one reading of system load: per-process and per-disk entries, plus a
 * snapshot that bundles CPU and RAM figures, nullable GPU and temperature values, and lists of top
 * processes and disks.
 */
using System.Collections.Generic;
using System.Windows;
using LibreHardwareMonitor.Hardware;

namespace PcOptimizer.Services;

public sealed record ProcInfo(int Pid, string Name, double Cpu, long RamBytes);
public sealed record DiskInfo(string Name, string Label, long Total, long Free)
{
    /// <summary>
    /// Guards Total of zero by returning 0 instead of dividing; for example, Total 500 and Free 125
    /// give 100 × 375 / 500 = 75.
    /// </summary>
    public double UsedPercent => Total == 0 ? 0 : 100.0 * (Total - Free) / Total;
}

public sealed class Snapshot
{
    public double Cpu { get; init; }
    public double Ram { get; init; }
    public ulong RamUsed { get; init; }
    public ulong RamTotal { get; init; }
    public double? Gpu { get; init; }
    public double? CpuTemp { get; init; }
    public double? GpuTemp { get; init; }
    public IReadOnlyList<ProcInfo> TopProcesses { get; init; }
    public IReadOnlyList<DiskInfo> Disks { get; init; }
}
