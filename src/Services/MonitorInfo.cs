/*
 * Holds one display's resolution and its current and highest refresh rates.
 */
namespace PcOptimizer.Services;

public sealed record MonitorInfo(string Device, string Name, int Width, int Height, int CurrentHz, int MaxHz)
{
    /// <summary>
    /// A 1 Hz gap is tolerated: 60 against 61 is false, 60 against 62 is true.
    /// </summary>
    public bool IsBelowMax => MaxHz > CurrentHz + 1;
}
