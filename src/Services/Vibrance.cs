/*
 * Reads and sets digital vibrance as a 0–100 percentage with 50 as neutral. On first use, Init
 * resolves four NvAPI entry points through nvapi_QueryInterface and requires a successful driver
 * init and at least one display; only if that fails is AmdColor tried, and public members then
 * forward to AmdColor or the NVIDIA delegates. ToPercent and ToLevel map between percentages and
 * each display's Min/Max range, and Lock serialises driver calls.
 */
using System.Runtime.InteropServices;

namespace PcOptimizer.Services;

/// <summary>
///     Digitale Farbsättigung ("Digital Vibrance") über NvAPI (nvapi64.dll, vom
///     NVIDIA-Treiber geliefert); ohne NVIDIA-Karte über AmdColor.
///     IsSupported/Error sagen, ob und warum nicht.
/// </summary>
public static class Vibrance
{
    private static readonly object Lock = new();

    /// <summary>
    /// Static initialisers run in textual order, so IsNvidia is computed before IsAmd reads it; the
    /// fields below have no initialisers, and adding any (even = null) would overwrite what Init
    /// stored.
    /// </summary>
    public static bool IsNvidia { get; } = Init();
    private static readonly bool IsAmd = !IsNvidia && AmdColor.Init();

    public static bool IsSupported => IsNvidia || IsAmd;
    public static string Vendor => IsNvidia ? "NVIDIA" : IsAmd ? "AMD" : "";

    private static string? _error;
    public static string? Error
    {
        // A working AMD path hides any NVIDIA error; otherwise the NVIDIA error wins and
        // AmdColor's is the fallback.
        get => IsAmd ? null : _error ?? AmdColor.Error;
        private set => _error = value;
    }

    [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint QueryInterface(uint id);

    private struct DvcInfo
    {
        public uint Version;
        public int Current, Min, Max;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int InitFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int EnumDisplayFn(int index, out nint handle);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetDvcFn(nint handle, int outputId, ref DvcInfo info);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SetDvcFn(nint handle, int outputId, int level);

    private static EnumDisplayFn? _enum;
    private static GetDvcFn? _get;
    private static SetDvcFn? _set;

    private static T? Fn<T>(uint id) where T : Delegate
    {
        var p = QueryInterface(id);
        return p == nint.Zero ? null : Marshal.GetDelegateForFunctionPointer<T>(p);
    }

    private static bool Init()
    {
        try
        {
            var nvInit = Fn<InitFn>(0x0150E828u);
            _enum = Fn<EnumDisplayFn>(0x9ABDD40Du);
            _get = Fn<GetDvcFn>(0x4085DE45u);
            _set = Fn<SetDvcFn>(0x172409B4u);

            if (nvInit == null || _enum == null || _get == null || _set == null)
            {
                Error = "NVIDIA-Treiber unterstützt die Funktion nicht.";
                return false;
            }

            var status = nvInit();
            if (status != 0)
            {
                Error = "NVIDIA-Treiber konnte nicht initialisiert werden.";
                return false;
            }
            if (Displays().Count == 0)
            {
                Error = "Kein Bildschirm an der NVIDIA-Karte gefunden.";
                return false;
            }
            return true;
        }
        catch (DllNotFoundException)
        {
            Error = "Keine NVIDIA- oder AMD-Grafikkarte gefunden.";
            return false;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            return false;
        }
    }

    private static List<nint> Displays()
    {
        var list = new List<nint>();
        // Asks for display indices 0–15 in turn and stops at the first nonzero status, so a gap
        // ends the list.
        for (var i = 0; i < 16; i++)
        {
            if (_enum!(i, out var h) != 0) break;
            list.Add(h);
        }
        return list;
    }

    private static DvcInfo? Info(nint display)
    {
        // Combines the marshalled struct size, 16 bytes for four 4-byte fields, with 0x10000 in
        // the upper half; output 0 is always queried.
        var info = new DvcInfo { Version = (uint)(Marshal.SizeOf<DvcInfo>() | 0x10000) };
        return _get!(display, 0, ref info) == 0 ? info : null;
    }

    /// <summary>0–100 wie im NVIDIA-Control-Panel: 50 = Standard, 0 = Grau,
    /// 100 = maximale Sättigung.</summary>
    public static int? GetPercent()
    {
        if (IsAmd) return AmdColor.GetPercent();
        if (!IsNvidia) return null;
        lock (Lock)
        {
            foreach (var d in Displays())
            if (Info(d) is { } info)
                    return ToPercent(info.Current, info.Min, info.Max);
        }
        return null;
    }

    public static void SetPercent(int percent)
    {
        if (IsAmd)
        {
            AmdColor.SetPercent(Math.Clamp(percent, 0, 100));
            return;
        }
        if (!IsNvidia) throw new InvalidOperationException(Error ?? "Nicht unterstützt.");
        percent = Math.Clamp(percent, 0, 100);
        lock (Lock)
        {
            // Every readable display gets the same percentage mapped through its own range; a
            // rejection throws at once, leaving displays already set changed.
            foreach (var d in Displays())
                if (Info(d) is { } info)
                {
                    var status = _set!(d, 0, ToLevel(percent, info.Min, info.Max));
                    if (status != 0) throw new InvalidOperationException(
                        $"NVIDIA-Treiber hat abgelehnt (Status {status}).");
                }
        }
    }

    /// <summary>Kleinster einstellbarer Prozentwert: AMD liefert ihn selbst, NVIDIA
    /// aus dem Min-Level des ersten Bildschirms; sonst 50.</summary>
    public static int MinPercent
    {
        get
        {
            if (IsAmd) return AmdColor.MinPercent;
            if (!IsNvidia) return 50;
            lock (Lock)
            {
                foreach (var d in Displays())
                    if (Info(d) is { } info)
                        return ToPercent(info.Min, info.Min, info.Max);
            }
            return 50;
        }
    }

    private static int ToPercent(int level, int min, int max)
    {
        // Negative levels scale against Min, positive against Max, and the Math.Min/Math.Max
        // guards keep the divisor nonzero: with Min -63, level -32 gives 50 - round(25.4) = 25;
        // with Max 63, level 63 gives 100.
        if (level < 0) return 50 - (int)Math.Round(50.0 * level / Math.Min(-1, min));
        return 50 + (int)Math.Round(50.0 * level / Math.Max(1, max));
    }

    private static int ToLevel(int percent, int min, int max)
    {
        // Inverse of ToPercent: with Min -63, 25 percent gives -round(31.5) = -32 (half rounds to
        // even), kept at or above Min; with Max 63, 75 percent gives 32. If Min is 0, anything
        // below 50 becomes level 0.
        if (percent < 50) return Math.Max(min, -(int)Math.Round((50 - percent) / 50.0 * -min));
        return (int)Math.Round((percent - 50) / 50.0 * max);
    }
}
