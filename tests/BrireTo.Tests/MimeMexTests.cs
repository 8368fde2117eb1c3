/*
 * Checks string lookup two ways, by key through Lang.Get and by the generated resource property,
 * and the mapping that widens a bare or regional language code to a supported culture.
 */
using BrireTo.SDK.MimeMex;
using Res = BrireTo.SDK.MimeMex.Properties.Resources;
using Xunit;

namespace BrireTo.Tests;

public class MimeMexTests
{
    [Fact]
    public void StringsResolveByPropertyAndByLangGetWithArguments()
    {
        Assert.Equal("Failed to download", Lang.Get("GIDS_FAILED_TO_DOWNLOAD"));
        Assert.Equal(Lang.Get("GIDS_HOURS"), Res.GIDS_HOURS);
        Assert.NotNull(Res.GIDS_PATH_VALIDATION_FAILURE);
        Assert.Equal("Large num of records 1200", Lang.Get("GIDS_LARGE_NUM_OF_RECORDS", 1200));
    }

    [Fact]
    public void LanguagesComeFromTheConfigAndCodesWiden()
    {
        Assert.Equal("en", Lang.Languages["en-US"]);
        Assert.Equal("en-US", Lang.ToSupportedLang("en-US"));
        Assert.Equal("fr-FR", Lang.ToSupportedLang("fr"));
        Assert.Equal("de-DE", Lang.ToSupportedLang("de-AT"));
        // An unknown code falls back to en-US, as does a null passed to LookUp.
        Assert.Equal("en-US", Lang.ToSupportedLang("xx-YY"));
        Assert.Equal("en-US", Lang.LookUp(null));
    }
}
