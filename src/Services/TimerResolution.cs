/*
 * Reads and changes the Windows timer resolution through ntdll, in 100-ns units where 10000 equal
 * 1 ms. Request and Release pass the same value, the larger of the query's second result and 0.5
 * ms, and the _requested flag keeps them paired. Info shows the current value and adds a restart
 * note while the registry setting for global requests is not 1.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

public static class TimerResolution
{
    public const string KernelKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
    public const uint Target = 5000; // 0.5 ms

    [DllImport("ntdll.dll")] private static extern int NtQueryTimerResolution(out uint min, out uint max, out uint current);
    [DllImport("ntdll.dll")] private static extern int NtSetTimerResolution(uint desired, bool set, out uint current);

    private static bool _requested;
    /// <summary>
    /// 156250 units gives 15.625 ms; null when the query fails.
    /// </summary>
    public static double? CurrentMs() { try { return NtQueryTimerResolution(out _, out _, out uint cur) == 0 ? cur / 10000.0 : null; } catch { return null; } }
    /// <summary>
    /// Falls back to Target when the query fails.
    /// </summary>
    public static uint BestPossible() { try { return NtQueryTimerResolution(out _, out uint min, out _) == 0 ? min : Target; } catch { return Target; } }

    /// <summary>
    /// Only a DWORD equal to 1 counts; a missing value reads as false.
    /// </summary>
    public static bool GlobalAllowed => Reg.Get(RegistryHive.LocalMachine, KernelKey, "GlobalTimerResolutionRequests") is int v && v == 1;

    public static void Request()
    {
        if (_requested) return;
        // Math.Max never asks for finer than 0.5 ms: a best of 10000 requests 1 ms.
        NtSetTimerResolution(Math.Max(BestPossible(), Target), true, out _);
        _requested = true;
    }

    public static void Release()
    {
        if (!_requested) return;
        NtSetTimerResolution(Math.Max(BestPossible(), Target), false, out _);
        _requested = false;
    }

    public static string? Info()
    {
        var cur = CurrentMs();
        return cur == null ? null : Loc.F("Aktuell: {0:0.###} ms", cur.Value)
            + (GlobalAllowed ? "" : Loc.T(" · Nach dem Einschalten neu starten"));
    }
}
