namespace PcOptimizer.Core;

public static class Format
{
    static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>Base 1024, at most one decimal ("1,5 GB" in German, "8 GB" for 8 GiB).</summary>
    public static string Bytes(double bytes)
    {
        int unit = 0;
        while (Math.Abs(bytes) >= 1024 && unit < Units.Length - 1) { bytes /= 1024; unit++; }
        return $"{bytes:0.#} {Units[unit]}";
    }
}
