using System.IO.Compression;
using System.Reactive.Linq;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDViewModelsStd;
using BrireTo.SDK.LDUpdateManager.Managers;
using BrireTo.SDK.LDViewModelsStd.FirmwareUpgrade;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Interface;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Res = BrireTo.SDK.MimeMex.Properties.Resources;

namespace BrireTo.Tests;

/// <summary>Issue 11's jobs 4-6: firmware upgrade, file management and the dialog view models.</summary>
public partial class LDViewModelsStdTests
{
    private async Task<IMeterViewModel> MeterVm(MeterType type, string serial = "1000")
    {
        var panel = _services.GetRequiredService<DevicePanelViewModel>();
        await panel.Initialization;
        var conn = new Connection(Params(type, serial, 1));
        await conn.Initialization;
        var model = await _services.GetRequiredService<IModelFactory>().GetMeterModelAsync(conn);
        return await ViewModelFactory.GetMeterViewModelAsync(model, _services.GetRequiredService<ICommonUtilities>(), panel);
    }

    private string Zip(string name, params string[] entries)
    {
        var path = Path.Combine(_dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        for (int i = 0; i < entries.Length; i += 2)
        {
            using var w = new StreamWriter(zip.CreateEntry(entries[i]).Open());
            w.Write(entries[i + 1]);
        }
        return path;
    }

    private sealed class Collect<T> : IProgress<T>
    {
        public readonly List<T> Items = new();
        public void Report(T value) { lock (Items) Items.Add(value); }
    }

    [Fact]
    public async Task FirmwareUpgradeRunsThroughItsMilestonesAndTheZipUtilitiesChooseTheImage()
    {
        // The Spartan archive: each role by its suffix, the versions after the tab of each line.
        var spartan = new SpartanZippedFirmwareUtility(null!);
        var files = await spartan.ExtractFirmwareUpdateFiles(Zip("sp.zip", "fw.dfu", "d", "app.fwble", "b", "bmd360.fwble", "c",
            "flash.bin", "f", "versions.txt", "DFU\t1.2.3\nBLE\t4.5\n360"), Path.Combine(_dir, "sp"));
        files = await spartan.GetUpdateFileAsync(files);
        Assert.Null(files.ErrorMessage);
        Assert.Equal(("fw.dfu", "app.fwble", "bmd360.fwble", "flash.bin"), (Path.GetFileName(files.UpdateOrDfuFile), Path.GetFileName(files.PatchOrBleFile),
            Path.GetFileName(files.Bmd360BleFile), Path.GetFileName(files.FactoryOrFlashFile)));
        Assert.Equal(("1.2.3", "4.5", "360"), (files.UpdateOrDfuVersion, files.BaseOrBleVersion, files.Bmd360BleVersion));

        // The 831C archive: a meter at the patch's base version takes the patch, one below it the full image.
        var slm = new M831CZippedFirmwareUtility(await MeterVm(MeterType.M831C));
        var zip = Zip("831c.zip", "831C_full.ldf", "f", "831C_patch.ldf", "p", "ver.txt", "update=4_1_2\nbase=4_1_0");
        async Task<string> Chosen(string current)
        {
            var x = await slm.ExtractFirmwareUpdateFiles(zip, Path.Combine(_dir, "c" + current));
            x = await slm.GetUpdateFileAsync(x, current);
            Assert.Null(x.ErrorMessage);
            return Path.GetFileName(x.UpdateOrDfuFile);
        }
        Assert.Equal("831C_patch.ldf", await Chosen("4.1.0"));
        Assert.Equal("831C_full.ldf", await Chosen("4.0.9"));

        // The coordinator over an M730 on TCP: the package and snapshot pass, DFU entry is left to the transfer, and the
        // model refuses DFU away from USB, so the run ends at TransferDfu with the meter's snapshot.
        var m730 = (ISpartanMeterModel)(await MeterVm(MeterType.M730, "5678")).Model;
        using var adapter = new SpartanMeterFirmwareUpgradeDeviceAdapter(m730, UpdateFileType.M730Firmware, await UpdateSpartan.FactoryCreateAsync(), "test");
        var progress = new Collect<SpartanFirmwareUpgradeProgress>();
        var request = new SpartanFirmwareUpgradeRequest { DfuFile = files.UpdateOrDfuFile!, ExpectedFirmwareVersion = "1.2.3", SerialNumber = "5678" };
        var result = await new SpartanFirmwareUpgradeCoordinator().RunAsync(request, adapter, progress);
        Assert.False(result.Success);
        Assert.Equal(SpartanFirmwareUpgradeMilestone.TransferDfu, result.TerminalMilestone);
        Assert.Contains(Res.GIDS_UnableToEnterDFUFromBLE, result.Message);
        Assert.Equal(("5678", MeterType.M730, ConnectionType.TCPIP), (result.Snapshot.SerialNumber, result.Snapshot.MeterType, result.Snapshot.ConnectionType));
        Assert.Equal(new[] { SpartanFirmwareUpgradeMilestone.PreparePackage, SpartanFirmwareUpgradeMilestone.PrepareMeter, SpartanFirmwareUpgradeMilestone.EnterDfu,
            SpartanFirmwareUpgradeMilestone.TransferDfu }, progress.Items.Select(p => p.Milestone).Distinct());

        // A request without its expected version stops before the meter is touched.
        result = await new SpartanFirmwareUpgradeCoordinator().RunAsync(new SpartanFirmwareUpgradeRequest { DfuFile = "x.dfu" }, adapter);
        Assert.Equal((SpartanFirmwareUpgradeMilestone.PreparePackage, (SpartanFirmwareUpgradeSnapshot?)null), (result.TerminalMilestone, result.Snapshot));
    }

    [Fact]
    public async Task DialogViewModelsValidateTheEndpointEnableUpdatesByTheFileAndSetTheMammalsFlag()
    {
        // Modify connection: an empty host or port 0 is refused with its tip; OK needs both.
        var panel = _services.GetRequiredService<DevicePanelViewModel>();
        await panel.Initialization;
        var modify = await ModifyConnectionDialogViewModel.FactoryCreateAsync(panel, null!);
        modify.Activator.Activate();
        async Task<bool> Enter(string host, ushort port)
        {
            (modify.Host, modify.Port) = (host, port);
            await Task.Delay(800);
            return await modify.OkayCommand.CanExecute.FirstAsync();
        }
        Assert.True(await Enter("127.0.0.1", 80));
        Assert.False(await Enter("", 80));
        Assert.Equal(Res.GIDS_MUST_ENTER_HOST, modify.OkToolTip);
        Assert.False(await Enter("127.0.0.1", 0));
        Assert.Equal(Res.GIDS_MUST_ENTER_VALID_PORT, modify.OkToolTip);

        // Update meter: options chosen, a file that exists enables the update and one that does not disables it.
        var update = await UpdateMeterDialogViewModel.FactoryCreateAsync(await MeterVm(MeterType.M831C), null!);
        update.Activator.Activate();
        await update.OptionsCheckedCommand.Execute();
        Assert.Equal((UpdateType.Options, false), (update.LastUpdateType, update.UpdateEnabled));
        var file = Path.Combine(_dir, "options.ldo");
        File.WriteAllText(file, "o");
        update.UpdateFilePath = file;
        await Until(() => update.UpdateEnabled, "update enabled by an existing file");
        update.UpdateFilePath = file + ".missing";
        await Until(() => !update.UpdateEnabled, "update disabled by a missing file");

        // Marine mammals: Cancel stops all processing, OK lets it run again.
        var mammals = await MarineMammalsDialogViewModel.FactoryCreateAsync();
        mammals.OkayEnabled = Observable.Return(true);
        mammals.Activator.Activate();
        await mammals.CancelCommand.Execute();
        Assert.Equal((false, true), (mammals.Result, MarineMammalsProtection.CancelProcessing));
        await mammals.OkayCommand.Execute();
        Assert.Equal((true, false), (mammals.Result, MarineMammalsProtection.CancelProcessing));
    }
}
