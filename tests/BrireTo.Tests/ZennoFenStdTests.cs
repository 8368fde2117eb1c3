/*
 * Tests the agency approval rules: whether a record's seal reads valid from its firmware, seal
 * flags and parse errors, and which agency a firmware version and meter type map to. It also
 * covers how a unique file ID is built and each microphone model's level range.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.MimeMex.Properties;
using BrireTo.SDK.ZennoFenStd;
using Xunit;

namespace BrireTo.Tests;

public class ZennoFenStdTests
{
    /// <summary>
    /// The seal state is always Valid here, so only firmware, flags and parse errors vary; the last
    /// assertion of the first test shows a false second argument leaves SealValidString null.
    /// </summary>
    private static AgencyApprovalInfo Info(string fw, AgencySealFlags flags = 0, ParseError errors = ParseError.None) =>
        new(new SpartanRecord
        {
            FwVersion = fw, ParseErrors = errors,
            PTBInfo = new PTBInfo_t { sealState = new AgencySealUnion { SealState = AgencySealState.Valid }, sealStateFlags = flags },
        }, true);

    [Fact]
    public void SealIsValidOnlyForListedFirmwareWithNoFlagsAndNoParseError()
    {
        var ok = Info("1.510P11");
        Assert.Equal((Resources.GIDS_valid, " - IEC", false), (ok.SealValidString, ok.AgencyAcronym, ok.InvalidFirmware));

        var unlisted = Info("9.999P99");
        Assert.Equal((Resources.GIDS_invalid, true), (unlisted.SealValidString, unlisted.InvalidFirmware));

        var flagged = Info("1.510P11", AgencySealFlags.Calibration);
        Assert.Equal((Resources.GIDS_invalid, true), (flagged.SealValidString, flagged.InvalidCalibration));

        var parseError = Info("1.510P11", errors: ParseError.DeviceInfo);
        Assert.Equal((Resources.GIDS_invalid, true), (parseError.SealValidString, parseError.InvalidParseError));

        Assert.Null(new AgencyApprovalInfo(new SpartanRecord { FwVersion = "1.510P11" }, false).SealValidString);
    }

    [Fact]
    public void ApprovalTypeDependsOnVersionMeterTypeAndOption()
    {
        var a = new AgencyApproval();
        Assert.Equal(AgencyType.Ansi, a.GetAgency("1.510P10"));
        Assert.Equal(AgencyType.Ansi, a.GetAgency("1.510P10", MeterType.LD_823));
        Assert.Equal(AgencyType.Nonbinding, a.GetAgency("1.510P10", MeterType.LC_Ex));
        // A false third argument gives None even where the same version and meter give Ansi; LC_Ex
        // turns that version Nonbinding.
        Assert.Equal(AgencyType.None, a.GetAgency("1.510P10", MeterType.LD_823, false));
        Assert.Equal(["1.000L00", "1.510P11"], a.GetApprovedFirmwareList(MeterType.M831A, AgencyType.Iec));
    }

    [Fact]
    public void UniqueFileIdJoinsModelSerialTimeAndSequenceInHex()
    {
        var a = new AgencyApproval();
        // Serial 13779522 is 0xD24242, so a numeric serial becomes eight hex digits, while
        // LD820-169 stays as text; time and sequence are eight-digit hex.
        Assert.Equal($"{(int)MeterType.M831A:X3}:00D24242:1B321E97:00000002", a.GetUniqueFileId(MeterType.M831A, "13779522", 0x1B321E97, 2));
        Assert.Equal($"{(int)MeterType.M831A:X3}:LD820-169:00000001:00000000", a.GetUniqueFileId(MeterType.M831A, "LD820-169", 1, 0));
    }

    [Fact]
    public void MicRangeDependsOnMicModel()
    {
        var r = new MicRange();
        Assert.Equal((182f, 62f), r.GetRange(MicModel.MIC_377A12));
        Assert.Equal((140f, 20f), r.GetRange(MicModel.MIC_377B02));
        Assert.Equal((int.MaxValue, int.MinValue), r.GetRange(MicModel.Unknown));
    }
}
