/*
 * Tests update manifest parsing and verification, frame-time analysis, optimization scoring and
 * grades, ping loss counting, and the consistency of the cleanup categories. None of it needs a UI
 * or Windows APIs. Test parallelization is switched off for the whole assembly.
 */
using System.Reflection;
using System.Security.Cryptography;
using PcOptimizer.Services;
using Xunit;

// Loc reads the shared settings' language: tests that switch it must not overlap with others.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PcOptimizer.Tests;

/// <summary>One test per job whose code runs without WPF and Windows APIs.</summary>
public class JobsTests
{
    const string Manifest = "{\"version\":\"9.9.9\",\"url\":\"https://updates.example/nyra/Nyra.exe\",\"sha256\":\"00\",\"sig\":\"AA==\",\"size\":1,\"notes\":[\"a\"]}";

    [Fact]
    public void VerifyUpdate_AcceptsManifestButRefusesHttpWrongHashAndForgedSignature()
    {
        var info = UpdateService.Parse(Manifest)!;
        Assert.Equal(new Version(9, 9, 9), info.Version);
        Assert.Single(info.Notes);
        // An http url makes Parse return null instead of a manifest.
        Assert.Null(UpdateService.Parse(Manifest.Replace("https://", "http://")));

        var data = new byte[] { 1, 2, 3 };
        var hash = Convert.ToHexString(SHA256.HashData(data));
        // With the first two hex digits replaced, the expected hash no longer matches the data.
        Assert.False(UpdateService.Verify(data, info with { Sha256 = "AB" + hash[2..], Signature = "" }));
        // The hash matches here, so the refusal comes from the zero-filled 384-byte signature.
        Assert.False(UpdateService.Verify(data, info with { Sha256 = hash, Signature = Convert.ToBase64String(new byte[384]) }));
        // A manifest without sha256, sig, size and notes makes Parse throw rather than return
        // null.
        Assert.Throws<KeyNotFoundException>(() => UpdateService.Parse("{\"version\":\"1.0.0\",\"url\":\"https://x/a.exe\"}"));
    }

    [Fact]
    public void FpsAnalysis_OfSelfTestHistory()
    {
        // SelfTest's synthetic run: 1440 frames at 144 Hz, every 100th taking 30 ms.
        var hist = new List<double> { 0 };
        // Each frame adds 1000/144 ≈ 6.94 ms, except frames 100, 200 … 1400, which take 30 ms.
        // That gives 1426 × 6.94 + 14 × 30 ≈ 10323 ms, so 10.3 s and 1440 / 10.32 ≈ 139.5 fps.
        // Low01 matches the 30 ms frames: 1000 / 30 = 33.3.
        for (int i = 1; i <= 1440; i++) hist.Add(hist[^1] + (i % 100 == 0 ? 30 : 1_000.0 / 144));
        var f = FpsMeter.Analyze(hist.ToArray());
        Assert.Equal((1440, 10.3, 139.5, 35.1, 33.3), (f.Frames, f.Seconds, f.Avg, f.Low1, f.Low01));
    }

    static OptCheck Check(string id, double weight, double value, bool fixable) =>
        new() { Id = id, Title = id, Weight = weight, Value = value, Fix = fixable ? () => "" : null };

    [Fact]
    public void Score_CountsOnlyChosenFixesInPotential()
    {
        // Weighted value is (10×0.4 + 8×0.5 + 2×1) / 20 = 0.5, so the score is 50. With every fix
        // counted, a and b reach 1 and the potential is 100.
        var checks = new List<OptCheck> { Check("a", 10, 0.4, true), Check("b", 8, 0.5, true), Check("c", 2, 1, false) };
        var all = OptimizeService.Report(checks, new HashSet<string>());
        Assert.Equal((50, 100), (all.Score, all.Potential));
        // Fixing only b gives (10×0.4 + 8 + 2) / 20 = 70.
        var some = OptimizeService.Report(checks, new HashSet<string> { "b" });
        Assert.Equal(70, some.Potential);
        // Problems keep a and b, whose values are below 1, and leave out c.
        Assert.Equal(["a", "b"], all.Problems.Select(c => c.Id));
        var none = OptimizeService.Report([], new HashSet<string>());
        Assert.Equal((100, 100), (none.Score, none.Potential));
    }

    [Theory]
    [InlineData(90, "Top – dein PC ist bereit")]
    [InlineData(89, "Gut, aber da geht noch was")]
    [InlineData(55, "Mittel – spürbares Potenzial")]
    [InlineData(54, "Da liegt einiges brach")]
    public void Score_GradeBoundaries(int score, string grade) => Assert.Equal(grade, OptimizeService.Grade(score));

    [Fact]
    public async Task Ping_CountsRefusedConnectsAsLost()
    {
        // Loopback, where nothing listens on 443: every connect is refused.
        var r = await PingService.MeasureAsync(new PingTarget("lokal", "127.0.0.1", "Test"), tries: 2);
        // A refused connect counts as lost, so no median exists.
        Assert.False(r.Ok);
        Assert.Null(r.MedianMs);
        Assert.Equal(r.Tries, r.Lost);
    }

    [Fact]
    public void Cleanup_CategoriesCoverTheIdsTheOptimizerCleans()
    {
        var ids = CleanupService.Categories.Select(c => c.Id).ToList();
        Assert.Equal(ids.Count, ids.Distinct().Count());
        // Renaming SafeCleanup makes GetField return null, and the test then throws.
        var safe = (string[])typeof(OptimizeService).GetField("SafeCleanup", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        Assert.All(safe, id => Assert.Contains(id, ids));
        Assert.All(CleanupService.Categories, c => Assert.True(c.Targets.Length > 0 || c.CustomScan != null || c.IsRecycleBin, c.Id));
        // Only these three categories are off by default, and in this order.
        Assert.Equal(["wu", "winsxs", "shader"], CleanupService.Categories.Where(c => !c.DefaultOn).Select(c => c.Id));
    }
}
