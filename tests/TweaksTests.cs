using System.Diagnostics;
using System.Reflection;
using PcOptimizer.Core;
using PcOptimizer.Services;
using Xunit;

namespace PcOptimizer.Tests;

/// <summary>TweakService and the Tweak rules it rests on. Only delegate-backed paths: the registry is Windows-only.</summary>
public class TweaksTests
{
    private static Tweak Make(Action? apply = null, Func<bool>? active = null, Func<bool>? canRevert = null,
        Action? revert = null, Action? after = null) =>
        new() { Id = "test", Category = "Gaming", Title = "T", Description = "D",
                CustomApply = apply, CustomIsActive = active, CustomCanRevert = canRevert, CustomRevert = revert, AfterChange = after };

    [Fact]
    public void DelegateTweak_ApplyAndRevert_RunTheirActionThenAfterChange()
    {
        var log = new List<string>();
        var t = Make(apply: () => log.Add("apply"), revert: () => log.Add("revert"), after: () => log.Add("after"));
        TweakService.Apply(t);
        TweakService.Revert(t);
        Assert.Equal(new[] { "apply", "after", "revert", "after" }, log);
    }

    [Theory]
    // No values, no delegates: not available; "all of no values match" reads as active; nothing to revert.
    [InlineData(false, null, null, false, true, false)]
    // The delegates decide alone when given.
    [InlineData(true, false, true, true, false, true)]
    public void Tweak_WithEmptyValues_FollowsItsDelegates(bool hasApply, bool? active, bool? canRevert,
        bool available, bool isActive, bool revertible)
    {
        var t = Make(hasApply ? () => { } : null, active is { } a ? () => a : null, canRevert is { } c ? () => c : null);
        Assert.Equal(available, t.IsAvailable);
        Assert.Equal(isActive, t.IsActive);
        Assert.Equal(revertible, t.CanRevert);
    }

    [Fact]
    public void Run_EndsAChildThatOutlivesTheTimeout()
    {
        // The tweaks' commands run through Admin.Run, which waits 120 s at most.
        var watch = Stopwatch.StartNew();
        var (code, output) = Admin.Run("sleep", "300");
        Assert.Equal((-1, ""), (code, output));
        Assert.InRange(watch.Elapsed.TotalSeconds, 110, 150);
    }

    [Fact]
    public void Catalogue_HoldsEveryLookedUpId_OnceAndInAPageCategory()
    {
        // The ids OptimizeService scores, plus "vbs" that StutterCheck looks up; nv* exist only on NVIDIA cards.
        var weights = ((string Id, double Weight)[])typeof(OptimizeService)
            .GetField("TweakWeights", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var ids = TweakService.All.Select(t => t.Id).ToList();
        var wanted = weights.Select(w => w.Id).Append("vbs").Where(id => !id.StartsWith("nv") || NvidiaSettings.IsSupported);
        Assert.Empty(wanted.Except(ids));
        Assert.Equal(ids.Count, ids.Distinct().Count());
        Assert.All(TweakService.All, t => Assert.Contains(t.Category, TweakService.Categories));
        Assert.Equal("Experte", TweakService.All.Single(t => t.Id == "vbs").Category);
    }
}
