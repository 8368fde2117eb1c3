using System.IO.Compression;
using System.Reflection;
using System.Reactive.Linq;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDViewModelsStd;
using BrireTo.SDK.LDUpdateManager.Managers;
using BrireTo.SDK.LDViewModelsStd.FirmwareUpgrade;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using BrireTo.SDK.LDViewModelsStd.ViewModels.FileManagement;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Interface;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;
using Res = BrireTo.SDK.MimeMex.Properties.Resources;

namespace BrireTo.Tests;

/// <summary>Firmware upgrade, file management and the dialog view models.</summary>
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

    /// <summary>A meter whose every upgrade step passes and which reads back the versions it is given.</summary>
    public class ReadsBack : DispatchProxy
    {
        public SpartanFirmwareVersionReport Report = new();
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(ISpartanFirmwareUpgradeDevice.CaptureSnapshotAsync) => Task.FromResult(new SpartanFirmwareUpgradeSnapshot()),
            nameof(ISpartanFirmwareUpgradeDevice.ReadVersionsAsync) => Task.FromResult(Report),
            _ => Task.FromResult(SpartanFirmwareUpgradeStepResult.SuccessResult()),
        };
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
        // A full image picked by itself (no archive, no versions file) is the image sent.
        var single = Path.Combine(_dir, "831C_full.ldf");
        File.WriteAllText(single, "f");
        var picked = await slm.GetUpdateFileAsync(await slm.ExtractFirmwareUpdateFiles(single, Path.Combine(_dir, "cs")), "4.0.9");
        Assert.Equal((null, single), (picked.ErrorMessage, picked.UpdateOrDfuFile));

        // The version in an update file's name: after the dash, then after "_v".
        var meter = (BrireTo.SDK.LDViewModelsStd.Base.MeterViewModelBase)await MeterVm(MeterType.Unknown);
        Assert.Equal((1, 2, 3, 0), await meter.ExtractFileVersion("meter-fw_v1_2_3.bin"));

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

        // A request giving only the combined version succeeds only when the meter reads that version back.
        var combinedOnly = new SpartanFirmwareUpgradeRequest { DfuFile = "x.dfu", ExpectedCombinedVersion = "2.0-3.0" };
        var oneRead = new SpartanFirmwareUpgradeCoordinator(new SpartanFirmwareUpgradeConfirmationPolicy { FinalVersionReadAttempts = 1 });
        async Task<bool> Upgraded(string readBack)
        {
            var device = DispatchProxy.Create<ISpartanFirmwareUpgradeDevice, ReadsBack>();
            ((ReadsBack)(object)device).Report = new SpartanFirmwareVersionReport { CombinedVersion = readBack };
            return (await oneRead.RunAsync(combinedOnly, device)).Success;
        }
        Assert.Equal((true, false), (await Upgraded("2.0-3.0"), await Upgraded("1.0-3.0")));

        // A calibrator archive that is no zip ends the update as an error and leaves no update flag set.
        var cal = await MeterVm(MeterType.MCAL1250, "4321");
        var notZip = Path.Combine(_dir, "cal.zip");
        File.WriteAllText(notZip, "not a zip");
        await cal.UpdateMeterAsync(notZip, UpdateFileType.ZipArchive, CancellationToken.None);
        Assert.Equal((false, false, false, UpdateProgressStage.Error),
            (cal.IsUpdateInProgress, cal.IsUpdatePanelVisible, LDStateFlags.IsAnyMeterUpgrading, cal.UpdateStage));

        // An HVM200 options upload the user cancels still finishes its clean-up without throwing.
        var hvm = (Hvm200MeterViewModel)await MeterVm(MeterType.HVM200, "2222");
        var options = Path.Combine(_dir, "hvm.opt");
        File.WriteAllText(options, "o");
        await hvm.KeyGenOptionUpdateAsync(options, UpdateFileType.Hvm200Options, new CancellationToken(true));
        Assert.Equal((false, UpdateProgressStage.InstallationIsDone), (hvm.IsUpdateInProgress, hvm.UpdateStage));

        // An 831C firmware update the user cancels, by either path, cleans up and ends in the cancellation.
        var c831 = (M831CMeterViewModel)await MeterVm(MeterType.M831C, "8310");
        (c831.Model.MeterRunState, c831.IsRebootComplete) = (RunState.Stopped, true);
        var c831File = Path.Combine(_dir, "831C_v4_2_0.ldf");
        File.WriteAllText(c831File, "f");
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => c831.UpdateMeterFirmwareAsync(c831File, UpdateFileType.M831CFirmware, new CancellationToken(true)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => c831.PerformManualUpdateAsync(c831File, UpdateFileType.M831CFirmware, new CancellationToken(true)));
        Assert.Equal((false, false), (c831.IsUpdateInProgress, LDStateFlags.IsAnyMeterUpgrading));
        // A 730 update cancelled while its tab closes reaches the caller too, its flags cleared.
        var m730Update = (M730MeterViewModel)await MeterVm(MeterType.M730, "7301");
        m730Update.Model.MeterRunState = RunState.Stopped;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => m730Update.UpdateMyMeterAsync(c831File, UpdateFileType.M730Firmware, new CancellationToken(true)));
        Assert.Equal((false, false), (m730Update.IsUpdateInProgress, LDStateFlags.IsAnyMeterUpgrading));

        // An 831C too busy unbundling to answer its status for the first 700 ms: polls go on 500 ms apart until it
        // reports its reboot, and the update succeeds.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var busyPort = (ushort)((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var busyParams = Params(MeterType.M831C, "8311", 1);
        busyParams.port = busyPort;
        var busyConn = new Connection(busyParams);
        await busyConn.Initialization;
        var busy = (M831CMeterViewModel)await ViewModelFactory.GetMeterViewModelAsync(await _services.GetRequiredService<IModelFactory>().GetMeterModelAsync(busyConn),
            _services.GetRequiredService<ICommonUtilities>(), _services.GetRequiredService<DevicePanelViewModel>());
        var unbundling = (Task)typeof(M831CMeterViewModel).GetMethod("ShowUnbundlingMessagesAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(busy, [UpdateFileType.M831CFirmware])!;
        await Task.Delay(700);
        var (answering, _) = LDConnectionStdTests.FakeMeter(_ => """{"Status":{"Flags":0,"Last":"upg:reboot","Lines":["upg:reboot"]}}""", busyPort);
        await unbundling;
        answering.Stop();
        Assert.True(busy.UpdateSucceeded);

        // An 821 in reset with a good card, given an archive without a DFU image: the user is told, and the update
        // panel and in-progress flag are cleared.
        var mx21 = (Mx21MeterViewModel)await MeterVm(MeterType.M821, "8210");
        mx21.Model.MeterRunState = RunState.StopReset;
        mx21.IsSdCardValid = true;
        string? told = null;
        DialogService.Register(typeof(IMessageDialogViewModel), null, (vm, _, _) =>
        {
            told = ((IMessageDialogViewModel)vm).Message;
            ((IMessageDialogViewModel)vm).Result = LDMessageBoxResult.OK;
            return Task.CompletedTask;
        });
        await mx21.UpdateMeterAsync(Zip("nodfu.zip", "readme.txt", "r"), UpdateFileType.ZipArchive, CancellationToken.None);
        Assert.Contains(Res.GIDS_FailedToExtract, told);
        Assert.False(mx21.IsUpdateInProgress || mx21.IsUpdatePanelVisible);
        // The same archive given to a stopped 730: the user is told too.
        var m730vm = (M730MeterViewModel)await MeterVm(MeterType.M730, "7300");
        m730vm.Model.MeterRunState = RunState.StopReset;
        told = null;
        await m730vm.UpdateMeterAsync(Zip("nodfu730.zip", "readme.txt", "r"), UpdateFileType.M730Firmware, CancellationToken.None);
        Assert.Contains(Res.GIDS_FailedToExtract, told);

        // A meter whose USB serial shows the normal product id is sent into DFU mode before the DFU device is awaited.
        var l6 = new SpartanMeterViewModel(new BrireTo.SDK.ObviRa.Models.SlmL6Model(new Connection(Params(MeterType.M730, "6000", 1))) { UsbDeviceSerial = @"USB\VID_24EB&PID_083A\6000" }, _services.GetRequiredService<ICommonUtilities>(), _services.GetRequiredService<DevicePanelViewModel>());
        await Record.ExceptionAsync(() => l6.UpdateMeterInDfuModeAsync("x.dfu", CancellationToken.None));
        Assert.Equal((UpdateProgressStage.ReconnectMeter, Res.GIDS_M_RECONNECT_METER), (l6.UpdateStage, l6.UpdateMessage));
        // Its archive expanded into a folder named without a trailing separator: the paths and versions are the extracted files'.
        var l6Dir = Directory.CreateDirectory(Path.Combine(_dir, "l6")).FullName;
        var l6Files = l6.ExpandZippedFile(Zip("l6.zip", "a.dfu", "d", "b.fwble", "b", "readme.txt", "DFU\t1.2\nBLE\t3.4"), l6Dir);
        Assert.Equal((Path.Combine(l6Dir, "a.dfu"), Path.Combine(l6Dir, "b.fwble"), "1.2", "3.4"), l6Files);
    }

    [Fact]
    public async Task FileManagerListsDownloadsAndDeletesMeterFiles()
    {
        var (panel, server) = await Panel();
        // Auto download is paused from the start, so no download the panel starts races the manual one.
        var manager = _services.GetRequiredService<IAutomatedDownloadManager>();
        manager.Pause();
        // A Spartan lists its files with D2, serves them with v2 download and deletes them with D8.
        Answer = q => q.EndsWith("message=D2")
            ? JObject.FromObject(new { Response = """{"DataFiles":[{"name":"A1.LD7","index":0,"size":10,"startTime":1700000000},{"name":"B2.LD7","index":1,"size":4,"startTime":1700000100}]}""" }).ToString()
            : q.Contains("func=download") ? "0123456789"[..int.Parse(q[(q.LastIndexOf('=') + 1)..])] : null;
        var vm = (IHasFiles)await Found(panel, server, 3, "1000", MeterType.M730);
        var files = (FileManagerViewModel)vm.FileMgr;
        var list = await files.Refresh(true);
        const string a1 = "730-1000-A1-1700000000", b2 = "730-1000-B2-1700000100";
        Assert.Equal(new[] { a1, b2 }, list!.Select(f => (string)f["token"]!).Order());

        await files.Download(a1, false, true);
        await Until(() => (files.FileList ?? new JArray()).Any(f => (string?)f["token"] == a1 && (long)f["downloaded"]! == 10), "A1 downloaded");
        Assert.Contains(Queries, q => q.Contains("func=download&name=A1.LD7&offset=0"));

        // Auto download: paused while the meter settles, nothing more is fetched; resumed, the rest comes down.
        panel.DeviceSource.GetEntry(3).AutoDownload = DownloadEvent.OnConnect;
        await manager.StartMonitoringFiles(vm);
        await Task.Delay(6000);
        Assert.DoesNotContain(Queries, q => q.Contains("name=B2.LD7"));
        manager.Resume();
        await Until(() => files.FileListCache[b2].downloaded == 4, "B2 downloaded after resume");

        // Deleted from the meter, the downloaded copy stays listed as local only.
        Assert.Equal("Success", (string?)(await files.DeleteMeterFile(b2))["Result"]);
        Assert.Contains(Queries, q => q.EndsWith("message=D8,B2.LD7"));
        Assert.False(files.FileListCache[b2].onMeter);

        // Deleted locally, the file goes together with its meta file.
        var b2Path = files.FileListCache[b2].localFileName;
        var b2Meta = Path.ChangeExtension(b2Path, ".meta");
        File.WriteAllText(b2Meta, "meta");
        Assert.Equal("Success", (string?)(await files.DeleteLocalFile(b2, false, false))["Result"]);
        Assert.False(File.Exists(b2Path) || File.Exists(b2Meta));
    }

    [Fact]
    public async Task AutoDownloadManagerWithoutALogPausesDeclinesAndResumes()
    {
        var manager = new AutomatedDownloadManager(_services.GetRequiredService<IPersistenceManager>(),
            _services.GetRequiredService<BrireTo.SDK.LDConnectionStd.Utilities.KnownMeterReader>(), _services.GetRequiredService<ILdEnvironment>(), null);
        // A monitored meter with no known entry is passed over when downloads resume.
        await manager.StartMonitoringFiles((IHasFiles)await MeterVm(MeterType.M730, "2100"));
        manager.Pause();
        await manager.DownloadAll(1, null!);
        manager.Resume();
    }

    [Fact]
    public async Task AutoDownloadTurnedOnAfterMonitoringBeganFetchesTheFilesOnTheNextCountChange()
    {
        var (panel, server) = await Panel();
        Answer = q => q.EndsWith("message=D2")
            ? JObject.FromObject(new { Response = """{"DataFiles":[{"name":"C3.LD7","index":0,"size":10,"startTime":1700000000}]}""" }).ToString()
            : q.Contains("func=download") ? "0123456789"[..int.Parse(q[(q.LastIndexOf('=') + 1)..])] : null;
        var vm = (IHasFiles)await Found(panel, server, 4, "2000", MeterType.M730);
        // Monitoring begins while the meter's entry still has auto download off, then the entry turns it on.
        await _services.GetRequiredService<IAutomatedDownloadManager>().StartMonitoringFiles(vm);
        panel.DeviceSource.GetEntry(4).AutoDownload = DownloadEvent.OnConnect;
        var files = (FileManagerViewModel)vm.FileMgr;
        await files.TriggerAuto(true);
        const string c3 = "730-2000-C3-1700000000";
        await Until(() => files.FileListCache.ContainsKey(c3) && files.FileListCache[c3].downloaded == 10, "C3 downloaded");
    }

    [Fact]
    public async Task SpartanSettingsAreExportedImportedAndPushedToSeveralMeters()
    {
        Answer = q => q.StartsWith("/S") ? "SUCCESS" : null;
        var meters = new[] { await MeterVm(MeterType.M730, "2001"), await MeterVm(MeterType.M730, "2002") };
        var files = (FileManagerViewModel)meters[0].FileMgr;
        var path = Path.Combine(_dir, "site.sps");
        DialogService.Register(typeof(IFileDialogViewModel), null, (vm, _, _) =>
        {
            ((IFileDialogViewModel)vm).FilePath = path;
            ((IFileDialogViewModel)vm).Result = true;
            return Task.CompletedTask;
        });
        var setup = JObject.Parse("""
            {"SysProps":{"TAG_SERIAL":"2001","TAG_MIC_MODEL":"377B02"},
             "MeasProps":{"TAG_TIMED_STOP_DURATION":"01:30:00","TAG_DAY_TIME":"25200","TAG_EVENING_TIME":"68400","TAG_NIGHT_TIME":"79200","TAG_MODEM_ENABLE":"1"}}
            """);
        Assert.Equal("Success", (string?)(await files.ExportSpartanSetup(setup))!["Result"]);

        // Imported for a Spartan: the meter's own fields go and the period times read HH:mm.
        var imported = (JObject)(await files.ImportSpartanSetup("Import"))!["Settings"]!;
        Assert.Equal((null, null, null, "07:00", "22:00"), ((string?)imported["SysProps"]!["TAG_SERIAL"], (string?)imported["SysProps"]!["TAG_MIC_MODEL"],
            (string?)imported["MeasProps"]!["TAG_MODEM_ENABLE"], (string?)imported["MeasProps"]!["TAG_DAY_TIME"], (string?)imported["MeasProps"]!["TAG_NIGHT_TIME"]));

        // Pushed to both meters: each is written tag by tag (the serial never), a leading zero of the stop duration
        // becomes a space.
        var push = new PushSpartanSettings();
        var log = "";
        push.SendMessage += (_, e) => log = e.Message;
        push.SendProgress += (_, _) => { };
        await push.PushSettings<ISpartanMeterViewModel<ISpartanMeterModel>, ISpartanMeterModel>(
            meters.Cast<ISpartanMeterViewModel<ISpartanMeterModel>>().ToList(), new JsonSettingsFileIO(_dir, "Spartan Setup", "sps"), path, false);
        Assert.Equal(2, log.Split(Res.GIDS_settingsSuccessfullyUpdated).Length - 1);
        Assert.EndsWith(Res.GIDS_pushSettingsToAllComplete, log);
        Assert.Equal(2, Queries.Count(q => q == "/S110=%201:30:00"));
        Assert.Equal(2, Queries.Count(q => q == "/S197=377B02"));
        Assert.DoesNotContain(Queries, q => q.StartsWith("/S") && q.EndsWith("=2001"));

        // A file with no system section: its measurement settings still go to the meter.
        var measOnly = Path.Combine(_dir, "meas.sps");
        File.WriteAllText(measOnly, """{"MeasProps":{"TAG_TIMED_STOP_DURATION":"00:10:00"}}""");
        Queries.Clear();
        await push.PushSettings<ISpartanMeterViewModel<ISpartanMeterModel>, ISpartanMeterModel>(
            meters.Take(1).Cast<ISpartanMeterViewModel<ISpartanMeterModel>>().ToList(), new JsonSettingsFileIO(_dir, "Spartan Setup", "sps"), measOnly, false);
        Assert.EndsWith(Res.GIDS_pushSettingsToAllComplete, log);
        Assert.Contains(Queries, q => q == "/S110=%200:10:00");
    }

    private sealed class SilentPlayer : AudioPlayer
    {
        protected override void Started() { }
        protected override void Paused() { }
        protected override void Stopped() { }
    }

    [Fact]
    public async Task SpartanFileViewAnswersForARecordWithoutChartsAndAnUnreadableSoundRecord()
    {
        var record = new SpartanRecord();
        record.MetaRec.ChartBlock = null!;
        var gone = new MemoryStream(new byte[4]);
        gone.Dispose();
        record.SoundRecords.Add(new SpartanSoundRecord(gone));
        var view = new SpartanFileViewModel(null!, record, _services.GetRequiredService<IPathProvider>(), new SilentPlayer(), "");
        Assert.Equal("Failed", (string?)view.GetChartInfo()["Result"]);
        var selected = view.SelectSoundRecord(0);
        Assert.Same(selected, await Task.WhenAny(selected, Task.Delay(5000)));
        Assert.Equal("Failure", (string?)(await selected)["Result"]);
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
        Assert.True(await update.UpdateMeterCommand.CanExecute.FirstAsync());
        update.UpdateFilePath = file + ".missing";
        await Until(() => !update.UpdateEnabled, "update disabled by a missing file");
        Assert.False(await update.UpdateMeterCommand.CanExecute.FirstAsync());

        // Firmware on an 831C at 4.1.0: a newer file is confirmed without the downgrade warning, an older one with it.
        var slm = await MeterVm(MeterType.M831C);
        slm.Model.FirmwareVersion = "4.1.0";
        var firmware = await UpdateMeterDialogViewModel.FactoryCreateAsync(slm, null!);
        firmware.Activator.Activate();
        var asked = new List<string>();
        firmware.ConfirmUpdateDirection.RegisterHandler(x => { lock (asked) asked.Add(x.Input); x.SetOutput(true); });
        foreach (var (version, count) in new[] { ("4_2_0", 1), ("4_0_0", 2) })
        {
            var path = Path.Combine(_dir, $"831C_v{version}.ldf");
            File.WriteAllText(path, "f");
            firmware.UpdateFilePath = path;
            await Until(() => asked.Count == count, $"firmware file {version} confirmed");
        }
        Assert.Equal((false, true), (asked[0].Contains(Res.GIDS_WARNING_DOWNGRADE_DOWNLOAD_FIRST), asked[1].Contains(Res.GIDS_WARNING_DOWNGRADE_DOWNLOAD_FIRST)));

        // Legacy SLM warning: OK follows the check box.
        var legacy = new UpdateLegacySlmDialogViewModel(await MeterVm(MeterType.M831C));
        legacy.Activator.Activate();
        Assert.False(await legacy.OkayCommand!.CanExecute.FirstAsync());
        legacy.IsWarningChecked = true;
        Assert.True(await legacy.OkayCommand.CanExecute.FirstAsync());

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
