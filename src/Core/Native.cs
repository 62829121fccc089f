using System.Runtime.InteropServices;

namespace PcOptimizer.Core;

/// <summary>Win32 calls shared by several services and windows.</summary>
internal static class Native
{
    [StructLayout(LayoutKind.Sequential)]
    public struct FILETIME
    {
        public uint Low;
        public uint High;
        /// <summary>In 100 ns units.</summary>
        public ulong Value => ((ulong)High << 32) | Low;
    }

    /// <summary>A class, so it is passed by reference and filled without <c>ref</c>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public sealed class MEMORYSTATUSEX
    {
        public uint dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>();
        public uint dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                     ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    /// <summary>Default packing (24 bytes on x64); a packed 20-byte struct is refused with E_INVALIDARG.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("kernel32.dll")]
    public static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);

    [DllImport("kernel32.dll")]
    public static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX buf);

    /// <summary>Null root = all drives; 0 = success.</summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>Windows 11 rounded corners for a borderless window; older systems refuse, which is fine.</summary>
    public static void RoundCorners(IntPtr hwnd)
    {
        int round = 2;   // DWMWCP_ROUND
        try { DwmSetWindowAttribute(hwnd, 33 /* DWMWA_WINDOW_CORNER_PREFERENCE */, ref round, sizeof(int)); }
        catch { }
    }
}
