/*
 * Tests pure conversion rules: percent to setting value and back, driver version text and
 * staleness, rated memory speed from part numbers, merging a semicolon-separated key=value string,
 * and byte formatting.
 */
using PcOptimizer.Core;
using PcOptimizer.Services;
using Xunit;

namespace PcOptimizer.Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RulesTests
{
    [Theory]
    [InlineData(100, 0, 200)]
    [InlineData(0, -100, 100)]
    [InlineData(100, 0, 300)]
    public void AmdColor_PercentRoundTrips(int def, int min, int max)
    {
        Assert.Equal(150, AmdColor.ToValue(75, 100, 0, 200));
        // Every whole percent must survive the round trip, including with a negative min and a
        // range that is uneven around the default.
        for (int p = 0; p <= 100; p++)
            Assert.Equal(p, AmdColor.ToPercent(AmdColor.ToValue(p, def, min, max), def, min, max));
    }

    [Theory]
    [InlineData("32.0.15.9636", "596.36")]
    [InlineData("32.0.16.1714", "617.14")]
    [InlineData("31.0.15.0512", "505.12")]
    [InlineData("1.2", null)]
    [InlineData("", null)]
    public void Driver_WindowsVersionToNvidia(string windows, string? nvidia) =>
        Assert.Equal(nvidia, DriverCheck.ToNvidiaVersion(windows));

    [Fact]
    public void Driver_OutdatedOnlyWhenBothVersionsParse()
    {
        Assert.True(new DriverInfo("GPU", "560.94", "596.36", DateTime.Now.AddDays(-3), null).IsOutdated);
        Assert.False(new DriverInfo("GPU", "596.36", "596.36", DateTime.Now, null).IsOutdated);
        // An unparseable installed version never counts as outdated.
        Assert.False(new DriverInfo("GPU", "unbekannt", "596.36", DateTime.Now, null).IsOutdated);
        Assert.Equal(0, new DriverInfo("GPU", "560.94", "596.36", null, null).AgeDays);
    }

    [Theory]
    [InlineData("F4-3000C16-16GISB", 3000)]
    [InlineData("CMK16GX4M2B3200C16", 3200)]
    [InlineData("KF436C17BBK2/16", 3600)]
    [InlineData("BL8G32C16U4B.M8FE1", 3200)]
    [InlineData("f4-3600c16-8gvkb", 3600)]
    [InlineData("M378A1K43CB2-CTD", 0)]
    public void StutterCheck_RatedSpeedFromPartNumber(string part, int mts) =>
        Assert.Equal(mts, StutterCheck.RatedFromPart(part));

    [Theory]
    [InlineData("VRROptimizeEnable=0;", "VRROptimizeEnable=0;SwapEffectUpgradeEnable=1;")]
    [InlineData("SwapEffectUpgradeEnable=0;AutoHDREnable=1;", "SwapEffectUpgradeEnable=1;AutoHDREnable=1;")]
    [InlineData("", "SwapEffectUpgradeEnable=1;")]
    [InlineData("a=1;A=2;junk;swapeffectupgradeenable=0", "a=2;swapeffectupgradeenable=1;")]
    public void WindowedGames_MergeKeepsOtherEntries(string current, string merged) =>
        Assert.Equal(merged, WindowedGames.MergeForTest(current));

    [Theory]
    [InlineData(512, "512 B")]
    [InlineData(8L << 30, "8 GB")]
    [InlineData(1536L << 20, "1.5 GB")]
    public void Format_BytesBase1024(double bytes, string text)
    {
        // Invariant culture keeps the decimal point, so 1536 MiB becomes 1.5 GB.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        Assert.Equal(text, Format.Bytes(bytes));
    }
}
