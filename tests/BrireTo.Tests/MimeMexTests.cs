using BrireTo.SDK.MimeMex;
using Res = BrireTo.SDK.MimeMex.Properties.Resources;
using Xunit;

namespace BrireTo.Tests;

public class MimeMexTests
{
    [Fact]
    public void StringsResolveThroughLangAndTheTypedProperties()
    {
        Assert.False(string.IsNullOrEmpty(Lang.Get("GIDS_FAILED_TO_DOWNLOAD")));
        Assert.Equal(Lang.Get("GIDS_HOURS"), Res.GIDS_HOURS);
        Assert.NotNull(Res.GIDS_PATH_VALIDATION_FAILURE);
        Assert.Equal(Lang.Get("GIDS_INFO") + " 7", string.Format(Lang.Get("GIDS_INFO") + " {0}", 7));
    }

    [Fact]
    public void LanguagesComeFromTheConfigAndUnknownOnesWiden()
    {
        Assert.Equal("en", Lang.Languages["en-US"]);
        Assert.Equal("en-US", Lang.ToSupportedLang("en-US"));
        Assert.Equal("fr-FR", Lang.ToSupportedLang("fr-CA"));
        Assert.Equal("en-US", Lang.ToSupportedLang("xx-YY"));
    }
}
