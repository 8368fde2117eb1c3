using System.Reflection;
using System.Text;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LDConnectionStd.Monitors;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.TelvoTec.Utilities;
using BrireTo.SelmeVex.HybridWebView;
using CommunityToolkit.Mvvm.DependencyInjection;
using DrariTec.BLE;
using DrariTec.Connection;
using DrariTec.Utilities;
using DrariTec.ViewModels;
using DrariTec.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Newtonsoft.Json.Linq;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xunit;

// The tests here and in DrariTecTests drive the one running app (its meter list and navigation): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrariTec.Tests;

public class MobileMeterTests
{
    public MobileMeterTests() => MauiHost.Start();

    /// <summary>A 730 (or the Spartan model given) on its Bluetooth link: a query written to the UART transmit characteristic
    /// is answered on the receive one. D2 lists its one file; D5,name,offset,size sends that part of it; anything else gets
    /// an empty line.</summary>
    class Played730(string serial, byte[] file, SpartanMeterType model = SpartanMeterType.M730) : IDevice, IService
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name => "730";
        public int Rssi => -50;
        public DeviceState State => DeviceState.Connected;
        readonly Uart _tx = new(BLEConnection.TransmitUUID), _rx = new(BLEConnection.ReceiveUUID);
        /// <summary>The queries written to it, and its own answers to some (null: the usual one; empty: none).</summary>
        public readonly List<string> Queries = [];
        public Func<string, string?> Answer = _ => null;

        // The meter's advertisement: company, serial, run time, dose, projected dose, battery, run state, status, model.
        public IReadOnlyList<AdvertisementRecord> AdvertisementRecords =>
            [new(AdvertisementRecordType.ManufacturerSpecificData, [0x5D, 0x0A, .. Encoding.ASCII.GetBytes(serial), 0, 0, 0, 0, 0, 0, 0, 0, 0, 80, 0, 0, (byte)model])];

        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default)
        {
            _tx.Written = query =>
            {
                var q = Encoding.ASCII.GetString(query).TrimEnd('\r');
                var at = q.Split(',');
                lock (Queries) Queries.Add(q);
                var own = Answer(q);
                if (own is not "")
                    _rx.Send(own != null ? Encoding.ASCII.GetBytes(own) : q == "D2" ? Encoding.ASCII.GetBytes($$"""{"DataFiles":[{"name":"RUN1.LD7","index":0,"size":{{file.Length}},"startTime":1700000000}]}""" + "\n")
                    : at[0] == "D5" ? file.AsSpan(int.Parse(at[2]), int.Parse(at[3])).ToArray() : "\n"u8.ToArray());
            };
            return Task.FromResult<IService>(this);
        }

        Guid IService.Id => BLEConnection.ServiceUUID;
        public Task<ICharacteristic> GetCharacteristicAsync(Guid id) => Task.FromResult<ICharacteristic>(id == _tx.Id ? _tx : _rx);
    }

    class Uart(Guid id) : ICharacteristic
    {
        public Guid Id => id;
        public byte[] Value { get; private set; } = [];
        public Action<byte[]> Written = _ => { };
        public event EventHandler<CharacteristicUpdatedEventArgs>? ValueUpdated;
        public Task<int> WriteAsync(byte[] data, CancellationToken cancellationToken = default) { Written(data); return Task.FromResult(data.Length); }
        public Task StartUpdatesAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task StopUpdatesAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public void Send(byte[] data) => Task.Run(() => { Value = data; ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this)); });
    }

    /// <summary>A 730 file as the meter packs it: its overall section (the merger's own writer) in the Spartan file layout.</summary>
    static byte[] Spartan730File()
    {
        var ld7 = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory().FullName, "RUN1.ld7")).FullName;
        var writer = new M730FileMerge
        {
            MergeRecord = new SpartanRecord
            {
                DataFileName = "RUN1", DeviceInfo = new DeviceInfoSpartanV1_t { Model = "730", SerialNumber = "0073001" },
                OverallData = new OverallDataSpartan_t { detectors = new DetectorTs_t[3], twa = new Twa_t[4], startTime = 1700000000, stopTime = 1700003600 },
                ObaData = new ObaData48Bins_t { oba = new DetectorTs_t[SpartanConstants.NumObaAllBins] },
            },
        };
        using (var overall = File.Create(Path.Combine(ld7, "OVERALL.BIN"))) writer.WriteMergedOverallData(overall).Wait();
        var file = ld7 + ".packed";
        Assert.True(SpartanDirectoryToFile.TranslateDirectory(ld7, file));
        return File.ReadAllBytes(file);
    }

    static async Task<T> Until<T>(Func<T?> get, string what)
    {
        for (int i = 0; i < 150; i++, await Task.Delay(100))
            if (get() is { } found)
                return found;
        throw new TimeoutException(what);
    }

    /// <summary>One start of the app on the given folder, as the platform head and main page make it: its services,
    /// its navigation on the app's page, its connection service started and its meter panel active.</summary>
    static async Task<(ServiceProvider, DevicePanelViewModelMobile)> StartApp(string folder)
    {
        var app = MauiHost.Services(folder).BuildServiceProvider();
        ((NavigationService)app.GetRequiredService<INavigationService>()).Initialize((NavigationPage)MauiHost.MainPage.Parent);
        var panel = (DevicePanelViewModelMobile)app.GetRequiredService<IDevicePanelViewModelMobile>();
        await panel.Initialization;
        ((DrariTecConnectionService)app.GetRequiredService<IConnectionService>()).Initialize();
        panel.Activator.Activate();
        return (app, panel);
    }

    /// <summary>The stand-in adapter raises no advertisement: each is handed to the monitor's handler.</summary>
    static void Advertise(IServiceProvider app, params IDevice[] meters)
    {
        foreach (var meter in meters)
            typeof(MobileBLEMonitor).GetMethod("Adapter_DeviceAdvertised", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(app.GetRequiredService<MobileBLEMonitor>(), [null, new DeviceEventArgs { Device = meter }]);
    }

    /// <summary>The app closing: its monitors, which start a second after its connection service, stop.</summary>
    static async Task Close(IServiceProvider app)
    {
        await Task.Delay(1500);
        app.GetRequiredService<MobileBLEMonitor>().Dispose();
        app.GetRequiredService<TcpMonitor>().Dispose();
        app.GetRequiredService<UdpMonitor>().Dispose();
    }

    [Fact]
    public async Task A730AndAn821ListedOverBluetoothShowTheirModelsAndOpenTheirPagesAfterARestart()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        IDevice[] meters = [new Played730("0073101", []), new Played730("0821202", [], SpartanMeterType.M821)];
        var (app, panel) = await StartApp(folder);
        Advertise(app, meters);
        await Until(() => panel.FlatTabHeaderList.Count == 2 ? "" : null, "730 and 821 listed");
        await Close(app);

        (app, panel) = await StartApp(folder);
        await Until(() => panel.FlatTabHeaderList.Count == 2 ? "" : null, "730 and 821 listed again");
        Assert.Equal(["730 0073101", "821 0821202"], panel.FlatTabHeaderList.Select(row => row.HeaderText).Order());
        Advertise(app, meters);
        var nav = MauiHost.MainPage.Navigation;
        foreach (var (text, html) in new[] { ("730 0073101", "dory_730.html?meter=730"), ("821 0821202", "dory_x21.html?meter=821") })
        {
            var row = (IMeterViewModel)panel.FlatTabHeaderList.Single(r => r.HeaderText == text);
            await Until(() => row.IsOnline ? "" : null, text + " online");
            panel.SelectedDevice = row;
            var page = await Until(() => nav.NavigationStack[^1] as DosimeterPage, text + " page");
            Assert.Equal("Spartan/" + html, page.FindByName<LdWebView>("hybridWebView").MainFile);
            await nav.PopAsync();
        }
        await Close(app);
    }

    [Fact]
    public async Task A730ListedAsBluetoothByAnEarlierVersionShowsItsModelOnceItAdvertises()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The list as an earlier version left it: the meter under the plain Bluetooth type.
        using (var earlier = MauiHost.Services(folder).BuildServiceProvider())
            earlier.GetRequiredService<KnownMeterManager>().AddDiscovered(MeterType.Bluetooth, "0073102");
        var (app, panel) = await StartApp(folder);
        await Until(() => panel.FlatTabHeaderList.Count > 0 ? "" : null, "Bluetooth meter listed");
        Assert.Equal("Bluetooth 0073102", Assert.Single(panel.FlatTabHeaderList).HeaderText);

        Advertise(app, new Played730("0073102", []));
        var row = await Until(() => panel.FlatTabHeaderList.SingleOrDefault(r => r.HeaderText == "730 0073102" && ((IMeterViewModel)r).IsOnline), "730 online");
        Assert.IsType<M730MeterViewModel>(row);
        Assert.Single(panel.FlatTabHeaderList);
        Assert.Equal(MeterType.M730, Assert.Single(app.GetRequiredService<KnownMeterManager>().GetEntries()).Type);
        await Close(app);
    }

    [Fact]
    public async Task A730AdvertisementIsListedItsPageOpensAndAFileDownloadsAndOpens()
    {
        var panel = ((MainPageViewModel)MauiHost.MainPage.BindingContext).devicePanelViewModel;
        var file = Spartan730File();
        var service = (DrariTecConnectionService)Ioc.Default.GetRequiredService<IConnectionService>();
        var monitor = service.BleMonitor;
        var meter = new Played730("0073001", file);
        // The stand-in adapter raises no advertisement: it is handed to the monitor's handler.
        typeof(MobileBLEMonitor).GetMethod("Adapter_DeviceAdvertised", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(monitor, [null, new DeviceEventArgs { Device = meter }]);

        var listed = await Until(() => panel.FlatTabHeaderList.OfType<M730MeterViewModel>().FirstOrDefault(m => m.Model.SerialNumber == "0073001"), "730 listed");
        Assert.Equal(("730", MeterType.M730), (listed.Model.ModelName, listed.Model.MeterType));

        panel.SelectedDevice = listed;
        var nav = MauiHost.MainPage.Navigation;
        await Until(() => nav.NavigationStack[^1] as DosimeterPage, "DosimeterPage");

        var files = (FileManagerViewModel)((IHasFiles)listed).FileMgr;
        const string token = "730-0073001-RUN1-1700000000";
        Assert.Equal(token, (string?)Assert.Single((await files.Refresh(true))!)["token"]);
        await files.Download(token, false, true);
        await Until(() => files.FileListCache[token].downloaded == (ulong)file.Length ? "" : null, "RUN1 downloaded");

        Assert.Equal("Success", (string?)(await files.OpenFile(token))!["Result"]);
        await Until(() => nav.NavigationStack[^1] as DosimeterFilePage, "DosimeterFilePage");
        await nav.PopAsync();
        await nav.PopAsync();

        // Its settings: the version is read, the first settings read goes unanswered and the second is taken; a timer
        // start given as HH:mm is written with seconds.
        var adapter = Assert.IsType<MobileCommAdapter>(listed.Model.CommAdapter);
        var timeout = listed.Model.Connection.Timeout;
        listed.Model.Connection.Timeout = TimeSpan.FromSeconds(1);
        int settingsReads = 0;
        meter.Answer = q => q switch
        {
            "R3!NVj" => "{\"Firmware Revision\":\"1.400R0\"}\n",
            "S1:235?!NVjb" => ++settingsReads == 1 ? "" : "{\"settings\":{\"device\":{}}}\n",
            _ => q.StartsWith("S102=") ? "SUCCESS\n" : null,
        };
        Assert.NotNull((await adapter.GetSettingsFromMeter())["settings"]);
        listed.Model.Connection.Timeout = timeout;
        Assert.True((bool)(await adapter.SetSettingsToMeter(new JObject { ["measure"] = new JObject { ["TAG_TIMER1_START"] = "08:30" } }))["Success"]!);
        lock (meter.Queries)
            Assert.Contains("S102=\"08:30:00\"", meter.Queries);

        // The meter goes silent and the monitor reports it lost, so the app holds no connection to it after this test.
        var lost = new TaskCompletionSource();
        service.ConnectionChange += (_, e) => { if (e.NewConnection == null && e.OldConnection?.SerialNumber == "0073001") lost.TrySetResult(); };
        MobileBLEMonitor.LostTimeout = TimeSpan.Zero;
        await lost.Task.WaitAsync(TimeSpan.FromSeconds(15));
        MobileBLEMonitor.LostTimeout = TimeSpan.FromSeconds(30);
    }
}
