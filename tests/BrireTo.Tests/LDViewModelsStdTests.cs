using BrireTo.SDK.LDViewModelsStd.Utilities;
using Xunit;

namespace BrireTo.Tests;

public class LDViewModelsStdTests
{
    [Fact]
    public void TimeZoneUtilMapsWindowsIdsToIanaAndBack()
    {
        // US zones come back under the meter's alternate names; others under the canonical TZDB id
        Assert.Equal("US/Eastern", TimeZoneUtil.WindowsToIanaZoneId("Eastern Standard Time"));
        Assert.Equal("Europe/Berlin", TimeZoneUtil.WindowsToIanaZoneId("W. Europe Standard Time"));
        Assert.Equal("Etc/UTC", TimeZoneUtil.WindowsToIanaZoneId("UTC"));
        Assert.Null(TimeZoneUtil.WindowsToIanaZoneId("No Such Zone"));

        Assert.Equal("Eastern Standard Time", TimeZoneUtil.IanaToWindowsZoneId("America/New_York"));
        Assert.Equal("Eastern Standard Time", TimeZoneUtil.IanaToWindowsZoneId("US/Eastern"));
        Assert.Equal("UTC", TimeZoneUtil.IanaToWindowsZoneId("Etc/GMT"));
        Assert.Null(TimeZoneUtil.IanaToWindowsZoneId("Nowhere/Atlantis"));
    }
}
