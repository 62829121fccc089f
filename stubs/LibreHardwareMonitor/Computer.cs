// Stand-in for the LibreHardwareMonitorLib package, which this build cannot get: it names the CPU
// (registry) and the graphics adapters (WMI Win32_VideoController) and reads no sensors. Readings
// need the real library's kernel driver, so the Dashboard shows its "no temperatures" hint and takes
// GPU load from the performance counters instead.
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel }

public enum SensorType { Temperature, Load }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    void Update();
}

public sealed class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open()
    {
        Hardware.Clear();
        if (IsCpuEnabled)
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            if (key?.GetValue("ProcessorNameString") is string cpu)
                Hardware.Add(new Device(cpu, HardwareType.Cpu));
        }
        if (!IsGpuEnabled) return;
        using var search = new ManagementObjectSearcher("SELECT Name, AdapterCompatibility FROM Win32_VideoController");
        foreach (ManagementObject gpu in search.Get())
            using (gpu)
            {
                var name = gpu["Name"] as string ?? "";
                var vendor = (gpu["AdapterCompatibility"] as string ?? "") + " " + name;
                HardwareType? type = Has(vendor, "NVIDIA") ? HardwareType.GpuNvidia
                    : Has(vendor, "AMD|ATI|Radeon|Advanced Micro Devices") ? HardwareType.GpuAmd
                    : Has(vendor, "Intel") ? HardwareType.GpuIntel
                    : null;
                // Other adapters (remote display, virtual) are not graphics cards worth naming.
                if (type is { } t) Hardware.Add(new Device(name, t));
            }
    }

    // Whole words only: "Corporation" must not count as ATI.
    static bool Has(string text, string words) => Regex.IsMatch(text, $@"\b({words})\b", RegexOptions.IgnoreCase);

    public void Close() => Hardware.Clear();

    sealed record Device(string Name, HardwareType HardwareType) : IHardware
    {
        public ISensor[] Sensors => [];
        public void Update() { }   // no sensors to refresh
    }
}
