using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using PcOptimizer.Core;

namespace PcOptimizer.Services;

/// <summary>Bildschirme und ihre Bildwiederholrate über die GDI-Anzeigefunktionen von user32.</summary>
public static class DisplayService
{
    private const int EnumCurrentSettings = -1;
    private const int DmBitsPerPel = 0x40000, DmPelsWidth = 0x80000, DmPelsHeight = 0x100000, DmDisplayFrequency = 0x400000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>DEVMODEW, display variant of the unions (220 bytes).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DISPLAY_DEVICE dd, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE dm);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string device, ref DEVMODE dm, IntPtr hwnd, uint flags, IntPtr param);

    private static DEVMODE NewMode() => new() { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
    private static DISPLAY_DEVICE NewDevice() => new() { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };

    /// <summary>Ein Eintrag je aktivem Bildschirm; MaxHz ist die höchste Rate bei der aktuellen Auflösung.</summary>
    public static List<MonitorInfo> Monitors()
    {
        var list = new List<MonitorInfo>();
        var dd = NewDevice();
        for (uint i = 0; EnumDisplayDevices(null, i, ref dd, 0); i++, dd = NewDevice())
        {
            if ((dd.StateFlags & 1) == 0) continue;   // DISPLAY_DEVICE_ATTACHED_TO_DESKTOP
            var cur = NewMode();
            if (!EnumDisplaySettings(dd.DeviceName, EnumCurrentSettings, ref cur)) continue;
            int max = cur.dmDisplayFrequency;
            var m = NewMode();
            // Interlaced modes and other colour depths do not count as a reachable rate.
            for (int j = 0; EnumDisplaySettings(dd.DeviceName, j, ref m); j++)
                if (m.dmPelsWidth == cur.dmPelsWidth && m.dmPelsHeight == cur.dmPelsHeight
                    && m.dmBitsPerPel == cur.dmBitsPerPel && (m.dmDisplayFlags & 2 /*DM_INTERLACED*/) == 0)
                    max = Math.Max(max, m.dmDisplayFrequency);
            list.Add(new MonitorInfo(dd.DeviceName, MonitorName(dd.DeviceName), cur.dmPelsWidth, cur.dmPelsHeight, cur.dmDisplayFrequency, max));
        }
        return list;
    }

    /// <summary>The model name from the monitor's EDID (descriptor 0xFC), else what Windows calls it.</summary>
    private static string MonitorName(string adapter)
    {
        var mon = NewDevice();
        if (!EnumDisplayDevices(adapter, 0, ref mon, 1 /*EDD_GET_DEVICE_INTERFACE_NAME*/)) return adapter.TrimStart('\\', '.');
        // "\\?\DISPLAY#GSM5B7F#5&1a2b&0&UID4353#{...}" → Enum\DISPLAY\GSM5B7F\5&1a2b&0&UID4353
        var p = mon.DeviceID.Split('#');
        var edid = p.Length < 4 ? null
            : Reg.Get(RegistryHive.LocalMachine, $@"SYSTEM\CurrentControlSet\Enum\DISPLAY\{p[1]}\{p[2]}\Device Parameters", "EDID") as byte[];
        for (int o = 54; edid != null && o + 18 <= Math.Min(edid.Length, 126); o += 18)
            if (edid[o] == 0 && edid[o + 1] == 0 && edid[o + 3] == 0xFC)
                return Encoding.ASCII.GetString(edid, o + 5, 13).Split('\n')[0].Trim();
        return mon.DeviceString;
    }

    /// <summary>Stellt den Bildschirm dauerhaft auf MaxHz bei gleicher Auflösung.</summary>
    public static void SetMaxRefresh(MonitorInfo m)
    {
        var dm = NewMode();
        if (!EnumDisplaySettings(m.Device, EnumCurrentSettings, ref dm))
            throw new InvalidOperationException(Loc.F("Bildschirm {0} nicht gefunden.", m.Name));
        dm.dmPelsWidth = m.Width;
        dm.dmPelsHeight = m.Height;
        dm.dmDisplayFrequency = m.MaxHz;
        dm.dmFields = DmBitsPerPel | DmPelsWidth | DmPelsHeight | DmDisplayFrequency;
        int rc = ChangeDisplaySettingsEx(m.Device, ref dm, IntPtr.Zero, 1 /*CDS_UPDATEREGISTRY*/, IntPtr.Zero);
        if (rc != 0) throw new InvalidOperationException(rc == 1
            ? "Windows übernimmt die neue Bildwiederholrate erst nach einem Neustart."
            : Loc.F("{0}: {1} Hz ließ sich nicht einstellen (Code {2}).", m.Name, m.MaxHz, rc));
    }
}
