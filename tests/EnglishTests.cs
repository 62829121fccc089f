using PcOptimizer.Core;
using PcOptimizer.Services;
using Xunit;

namespace PcOptimizer.Tests;

/// <summary>--lang-en: German source texts come back from the embedded English table.</summary>
public class EnglishTests
{
    [Fact]
    public void English_TranslatesKnownTextsAndFormats_LeavesTheRestUnchanged()
    {
        var before = AppSettings.Current.Language;
        AppSettings.Current.Language = "en";
        try
        {
            Assert.Equal("A lot is going to waste", OptimizeService.Grade(10).T());
            Assert.Equal("3 of 7 active", Loc.F("{0} von {1} aktiv", 3, 7));
            // Spaces belong to the key: parts are concatenated.
            Assert.Equal(" Takes effect after a restart.", Loc.T(" Wirkt nach einem Neustart."));
            Assert.Equal("Keine Übersetzung vorhanden", Loc.T("Keine Übersetzung vorhanden"));
            Assert.Null(Loc.T(null));
        }
        finally { AppSettings.Current.Language = before; }
        Assert.Equal("Da liegt einiges brach", Loc.T("Da liegt einiges brach"));
    }
}
