/*
 * Tests how meter families map to update managers, and how the Spartan and calibrator managers
 * handle DFU firmware files when no device is in DFU mode. DfuFile writes a small image with a DFU
 * suffix whose CRC is either right or wrong. The bad file is refused before any progress is
 * reported. The good one runs the device search and fails with DefDriverFailure, and the tests
 * record the progress events each manager raises along the way.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDUpdateManager;
using BrireTo.SDK.LDUpdateManager.Managers;
using Xunit;

namespace BrireTo.Tests;

public class LDUpdateManagerTests
{
    [Fact]
    public async Task ManagerFactoryPicksTheManagerOfEachMeterFamily()
    {
        var factory = new ManagerFactory();
        Assert.IsType<UpdateCalibrator>(await factory.GetUpdateManagerAsync(MeterType.MCAL1250));
        Assert.IsType<UpdateLegacySlm>(await factory.GetUpdateManagerAsync(MeterType.M831C));
        Assert.IsType<UpdateSpartan>(await factory.GetUpdateManagerAsync(MeterType.M730));
        Assert.IsType<UpdateSpartan>(await factory.GetUpdateManagerAsync(MeterType.Pro616));
    }

    /// <summary>A firmware image with the DFU 1.1 suffix (vendor, product, "UFD", length 16, CRC).</summary>
    private static string DfuFile(string dir, bool valid)
    {
        // 64 payload bytes from a fixed seed, then the 16-byte suffix: product id at offset 2,
        // vendor id at 4, signature at 8, length at 11, and the CRC in the last four bytes. Bytes
        // 0–1 and 6–7 of the suffix stay zero.
        var data = new byte[64 + 16];
        new Random(1).NextBytes(data.AsSpan(0, 64));
        BitConverter.GetBytes((ushort)0xDF11).CopyTo(data, 64 + 2);
        BitConverter.GetBytes((ushort)0x0483).CopyTo(data, 64 + 4);
        "UFD"u8.CopyTo(data.AsSpan(64 + 8));
        data[64 + 11] = 16;
        // The CRC covers every byte but the last four and is stored without the final inversion.
        // The invalid file stores its complement instead, so every one of its CRC bits is wrong.
        uint crc = 0xFFFFFFFF;
        foreach (var b in data.AsSpan(0, data.Length - 4))
        {
            crc ^= b;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        BitConverter.GetBytes(valid ? crc : ~crc).CopyTo(data, data.Length - 4);
        var path = Path.Combine(dir, valid ? "fw.dfu" : "bad.dfu");
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public async Task SpartanUpdateRejectsABadFileAndReportsOnlyTheLastOfThreeFailedAttempts()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var spartan = (UpdateSpartan)await UpdateSpartan.FactoryCreateAsync();
        var progress = new List<ProgressEventArgs>();
        spartan.UpdateProgress += (_, e) => progress.Add(e);

        // The corrupted suffix CRC fails the update before any progress event is raised.
        var bad = await spartan.UpdateAsync(DfuFile(dir, false), UpdateFileType.Mx21Firmware, "");
        Assert.False(bad.Success);
        Assert.Empty(progress);

        // No meter is in DFU mode here: each attempt fails; only the third failure reaches listeners.
        var run = await spartan.UpdateAsync(DfuFile(dir, true), UpdateFileType.Mx21Firmware, "");
        Assert.False(run.Success);
        Assert.Equal(LDError.DefDriverFailure, run.Error);
        Assert.Equal("No device in DFU mode was found", run.ErrorMsg);
        Assert.Equal(4, progress.Count);
        Assert.Equal(run.ErrorMsg, progress[^1].Message);

        // An updater assigned through the property reports its failure too.
        spartan.FirmwareUpdater = new BrireTo.SelmeVex.DFUFwUpgrader.FirmwareUpdate();
        Assert.False((await spartan.UpdateAsync(DfuFile(dir, true), UpdateFileType.Mx21Firmware, "")).Success);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task CalibratorUpdateRelaysTheUpdatersProgressAndReportsItsFailure()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var calibrator = (UpdateCalibrator)await UpdateCalibrator.FactoryCreateAsync();
        var progress = new List<string>();
        calibrator.UpdateProgress += (_, e) => progress.Add(e.Message);

        Assert.False((await calibrator.UpdateAsync(DfuFile(dir, false), UpdateFileType.CalSirenFirmware, "")).Success);
        Assert.Empty(progress);
        // No calibrator is in DFU mode here: the updater reports the failure, and so does the update.
        var run = await calibrator.UpdateAsync(DfuFile(dir, true), UpdateFileType.CalSirenFirmware, "");
        Assert.Equal((false, LDError.DefDriverFailure, "No device in DFU mode was found"), (run.Success, run.Error, run.ErrorMsg));
        // The calibrator relays exactly the updater's two messages, in order: the search, then the
        // failure.
        Assert.Equal(["Searching for a device in DFU mode", "No device in DFU mode was found"], progress);

        // An updater assigned through the property reports its failure too.
        calibrator.FirmwareUpdater = new BrireTo.SelmeVex.DFUFwUpgrader.FirmwareUpdate();
        Assert.False((await calibrator.UpdateAsync(DfuFile(dir, true), UpdateFileType.CalSirenFirmware, "")).Success);
        Directory.Delete(dir, true);
    }
}
