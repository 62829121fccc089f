/*
 * Checks that a boost app's toggle reads off by default, turns on through SetEnabled, and is
 * stored in the settings keyed by its exe name.
 */
using PcOptimizer.Core;
using PcOptimizer.Services;
using Xunit;

namespace PcOptimizer.Tests;

public class BoostTests
{
    [Fact]
    public void App_toggle_is_off_until_switched_on_and_stored_per_exe()
    {
        AppSettings.ReadOnly = true;   // keeps the real settings file untouched
        var app = new BoostApp("Test", "NyraBoostTest.exe", "");
        Assert.False(BoostService.IsEnabled(app));
        BoostService.SetEnabled(app, true);
        Assert.True(BoostService.IsEnabled(app));
        Assert.True(AppSettings.Current.BoostApps["NyraBoostTest.exe"]);
    }
}
