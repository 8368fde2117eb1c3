/*
 * Runs the view-model tests against a real service container built for each test in its own temp
 * folder, a JsonTcpServer acting as the connection server on a free loopback port, and a fake HTTP
 * meter that records every query in Queries and answers through the replaceable Answer function.
 * The constructor swaps Ioc.Default's provider for the test container and Dispose restores the
 * previous one, so code that resolves through Ioc gets the same singletons the tests resolve.
 * Panel, Found and FromPanel drive the connection server's side of the panel's channel, and Until
 * polls for asynchronous effects. The tests cover the view-model factory, the panel's hide,
 * unhide, duplicate and modify flows, status parsing, run-state commands, clock setting, tab
 * deactivation and time-zone mapping.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Reactive.Linq;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.LDDialogServiceStd.Interface;
using BrireTo.SDK.LDViewModelsStd;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
using BrireTo.SDK.LDViewModelsStd.ViewModels.Dialogs;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Base;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.TeldeVex;
using BrireTo.SDK.TeldeVex.Interface;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests;

public partial class LDViewModelsStdTests : IDisposable
{
    /// <summary>
    /// The services as the programs (005, 020) register them, in a temp folder; the connection server is a
    /// JsonTcpServer on a free loopback port and the meter an HTTP listener on another.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ldvm").FullName;
    /// <summary>
    /// The provider Ioc.Default held before this test replaced it; Dispose writes it back so other
    /// test classes see it again.
    /// </summary>
    private readonly IServiceProvider? _oldIoc;
    private readonly ServiceProvider _services;
    /// <summary>
    /// Port 0 lets the operating system choose a free port; the constructor reads the chosen one
    /// from _server.Port when pointing the connection client at it.
    /// </summary>
    private readonly JsonTcpServer _server = new(0);
    /// <summary>
    /// Each channel the server accepts is added here; ServerSide takes them out one at a time, in
    /// the order they connected.
    /// </summary>
    private readonly BlockingCollection<ILDMessageChannel<JObject>> _channels = new();
    /// <summary>
    /// Every message the panel sends to the connection server lands here; FromPanel removes
    /// messages as it searches, so a message read once cannot be found again.
    /// </summary>
    private readonly BlockingCollection<JObject> _atServer = new();
    private readonly HttpListener _meter;
    private readonly ushort _meterPort;
    /// <summary>
    /// Filled by the fake meter before it answers, so a test can clear it, act, and then check
    /// which meter commands went out.
    /// </summary>
    public readonly ConcurrentQueue<string> Queries = new();
    /// <summary>
    /// Returns the body for a query, or null to fall back to the default success JSON; tests
    /// replace it before the meter they create is first polled.
    /// </summary>
    public Func<string, string?> Answer = _ => null;

    /// <summary>
    /// Ioc.ConfigureServices throws once a provider is set, so the private field is reached by
    /// reflection; Single throws if Ioc has anything but exactly one instance field of type
    /// IServiceProvider.
    /// </summary>
    private static readonly System.Reflection.FieldInfo IocField = typeof(Ioc)
        .GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Single(f => f.FieldType == typeof(IServiceProvider));

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh temp folder, container,
    /// server and fake meter.
    /// </summary>
    public LDViewModelsStdTests()
    {
        // The environment is built from no arguments; the options store depends on it and the log
        // provider depends on the options, which fixes the order of these lines.
        var env = new LdEnvironment(null, Array.Empty<string>());
        // Both roots point at the test's temp folder, so every file the services write stays under
        // _dir.
        var paths = new PathProvider(_dir, _dir);
        var stores = new DataStoreProvider(paths);
        var options = OptionsFileManager.GetInstance(new DataStore(Path.Combine(_dir, "Options.json")), env);
        var logs = new LogProvider(paths, options);
        // All registrations are singletons. ConnectionService is registered once as
        // IConnectionServiceExt, and the concrete type and IConnectionService resolve through that
        // registration, so all three names give the same instance.
        var services = new ServiceCollection()
            .AddSingleton<ILdEnvironment>(env).AddSingleton<IPathProvider>(paths).AddSingleton<IDataStoreProvider>(stores)
            .AddSingleton<IPersistenceManager>(options).AddSingleton<ILogProvider>(logs)
            .AddSingleton<IPlatformUtilities, NullPlatformUtilities>()
            .AddSingleton<IDispatcherHelper, ServiceDispatcherHelper>()
            .AddSingleton<IRecycleBin, RecycleBin>()
            .AddSingleton<ISpartanConnectedDeviceHelper, SpartanConnectedDeviceHelper>()
            .AddSingleton<IHttpClientFactory>(new HttpClientFactoryPC(options))
            .AddSingleton<IAutomatedDownloadManager, AutomatedDownloadManager>()
            .AddSingleton<IConnectionServiceExt, ConnectionService>().AddSingleton(c => (ConnectionService)c.GetRequiredService<IConnectionServiceExt>())
            .AddSingleton<IConnectionService>(c => c.GetRequiredService<IConnectionServiceExt>())
            .AddSingleton<KnownMeterReader>()
            .AddSingleton<IModelFactory, ModelFactory>()
            .AddSingleton<FileManagerModel>()
            .AddSingleton<IRepositoryProvider, RepositoryProvider>()
            .AddSingleton<IPortProvider, PortProvider>()
            .AddSingleton<DevicePanelViewModel>()
            .AddSingleton<IDependencyWrapper<IOwnMeterCollection>, DependencyWrapper<IOwnMeterCollection>>()
            .AddSingleton<IStartProcess>(new StartProcess(new Lazy<IPersistenceManager>(options), new Lazy<IJobManager>(() => null!), env, paths))
            .AddSingleton<IRemoteResourceCache, RemoteResourceCache>()
            .AddSingleton<ICommonUtilities, CommonUtilities>()
            .AddSingleton<IAsyncConditional, AsyncConditional>();
        // The container is built before Ioc is pointed at it, since ConfigureServices takes the
        // finished provider.
        _services = services.BuildServiceProvider();
        _oldIoc = (IServiceProvider?)IocField.GetValue(Ioc.Default);
        // Clearing the field first is what lets ConfigureServices accept a second provider in the
        // same process.
        IocField.SetValue(Ioc.Default, null);
        Ioc.Default.ConfigureServices(_services);

        (_meter, _meterPort) = LDConnectionStdTests.FakeMeter(q => { Queries.Enqueue(q); return Answer(q) ?? """{"Result":"Success","Success":true}"""; });
        // The Received handler is attached before the channel is handed to ServerSide, so no
        // message the panel sends right after connecting is missed.
        _server.NewConnection += (_, channel) => { channel.Received += (_, m) => _atServer.Add(m); _channels.Add(channel); };
        _server.Start();
        // The connection service talks to the in-process server over loopback; registerForExit is
        // false so the test does not hook process exit.
        ConnService.Initialize(new JsonTcpClient("127.0.0.1", _server.Port), null!, registerForExit: false);
    }

    /// <summary>
    /// Stops the fake meter, shuts the connection server, and puts Ioc's earlier provider back in
    /// place.
    /// </summary>
    public void Dispose()
    {
        _meter.Stop();
        _server.Dispose();
        IocField.SetValue(Ioc.Default, _oldIoc);
    }

    /// <summary>
    /// Resolves the alias registration, the same singleton as IConnectionServiceExt.
    /// </summary>
    public ConnectionService ConnService => _services.GetRequiredService<ConnectionService>();

    /// <summary>A connection to the fake meter, as the connection service makes it from the server's "added" item.</summary>
    public ConnectionParams Params(MeterType type, string serial, int id) => new()
    {
        host = "127.0.0.1", port = _meterPort, serialNumber = serial, connectionType = ConnectionType.TCPIP,
        meterType = type, id = id, timeOutMS = 10000, hldVersion = "4.9.0",
        connectJsonObject = JObject.FromObject(new { ResultCode = 0, Status = new { sModel = type.ToString().TrimStart('M'), sSerialNumber = serial } }),
    };

    /// <summary>
    /// Waits up to 10 s for the server to accept a connection and throws TimeoutException
    /// otherwise; each call consumes one channel.
    /// </summary>
    private ILDMessageChannel<JObject> ServerSide() => _channels.TryTake(out var c, TimeSpan.FromSeconds(10)) ? c : throw new TimeoutException();

    /// <summary>
    /// Returns the first message carrying the key, dropping the ones before it; the 10 s wait
    /// restarts after each message, so steady traffic without the key keeps it waiting.
    /// </summary>
    private JObject FromPanel(string key)
    {
        while (_atServer.TryTake(out var m, TimeSpan.FromSeconds(10)))
            if (m[key] != null) return m;
        throw new TimeoutException(key);
    }

    /// <summary>
    /// Polls up to 100 times, 100 ms apart, giving about 10 s before the final check fails with the
    /// given description.
    /// </summary>
    private static async Task Until(Func<bool> done, string what)
    {
        for (int i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        Assert.True(done(), what);
    }

    /// <summary>The device panel as the program starts it, activated, and the connection server's side of its channel.</summary>
    private async Task<(DevicePanelViewModel, ILDMessageChannel<JObject>)> Panel()
    {
        // Any status request the panel makes answers as the 831C with serial 10001, which the
        // duplicate tests reuse; the comparison ignores case so either spelling of the command
        // matches.
        Answer = q => q.Contains("getpagestatus", StringComparison.OrdinalIgnoreCase)
            ? """{"ResultCode":0,"Status":{"sModel":"831C","sSerialNumber":"10001"}}""" : null;
        // The panel is the container's singleton, so later lookups of DevicePanelViewModel in the
        // same test get this activated instance.
        var panel = _services.GetRequiredService<DevicePanelViewModel>();
        await panel.Initialization;
        panel.Activator.Activate();
        // The channel is taken only after activation; ServerSide waits for whichever channel the
        // server accepts next.
        return (panel, ServerSide());
    }

    /// <summary>
    /// A port of 0 stands for the fake meter's own port, so entries point at the listener unless a
    /// test names another endpoint.
    /// </summary>
    private JObject Entry(int id, string serial, string host = "127.0.0.1", ushort port = 0, MeterType type = MeterType.M831C) =>
        JObject.FromObject(new KnownMeterEntry { Id = id, Type = type, SerialNumber = serial, ActiveHost = host, ActivePort = port == 0 ? _meterPort : port });

    /// <summary>The server names a known meter and then reports its connection; the panel shows its view model.</summary>
    private async Task<IMeterViewModel> Found(DevicePanelViewModel panel, ILDMessageChannel<JObject> server, int id, string serial, MeterType type = MeterType.M831C)
    {
        // "discovered" is sent first so the panel knows the entry before the connection for the
        // same id arrives in "added".
        server.Send(new JObject { ["discovered"] = Entry(id, serial, type: type) });
        server.Send(new JObject { ["added"] = new JArray(Item(type, serial, id)) });
        // Returns only once the panel has a view model under the id; the serial and type in both
        // messages are the same.
        await Until(() => panel.ViewModelDictionary.ContainsKey(id), $"meter {id} shown");
        return panel.ViewModelDictionary[id];
    }

    /// <summary>A connection as 009's SendItem sends it: the connection object itself, serialized.</summary>
    private JObject Item(MeterType type, string serial, int id) => JObject.FromObject(new Connection(Params(type, serial, id)));

    /// <summary>The Modify dialog as its window drives it: a new endpoint typed in, then OK.</summary>
    private static void ModifyDialogEnters(string host, ushort port, Func<ModifyConnectionDialogViewModel, Task>? after = null) =>
        DialogService.Register(typeof(ModifyConnectionDialogViewModel), null, async (vm, _, _) =>
        {
            // The dialog is activated as its window would, before any value is entered.
            var dlg = (ModifyConnectionDialogViewModel)vm;
            dlg.Activator.Activate();
            // The waits give the dialog time to react to activation and then to the new host and
            // port before OK is executed; the dialog test elsewhere waits 800 ms for its OK check
            // in the same way.
            await Task.Delay(700);
            dlg.Host = host;
            dlg.Port = port;
            await Task.Delay(700);
            await dlg.OkayCommand.Execute();
            // The callback runs after OK, so it sees the result text OK left, such as the "Ep
            // already in use" message or a connection test's outcome.
            if (after != null) await after(dlg);
        });

    [Fact]
    public async Task ViewModelFactoryMakesTheViewModelOfEachMeterTypeAndTab()
    {
        var panel = _services.GetRequiredService<DevicePanelViewModel>();
        await panel.Initialization;
        var models = _services.GetRequiredService<IModelFactory>();
        var utilities = _services.GetRequiredService<ICommonUtilities>();
        // Each pair is the meter type and the view model the factory must return; every meter uses
        // serial 1000 and id 1, and Unknown falls to NewMeterViewModel.
        foreach (var (type, vm) in new[] { (MeterType.M831C, typeof(M831CMeterViewModel)), (MeterType.M831A, typeof(M831AMeterViewModel)),
            (MeterType.M831, typeof(LxTMeterViewModel)), (MeterType.HVM200, typeof(Hvm200MeterViewModel)),
            (MeterType.M730, typeof(M730MeterViewModel)), (MeterType.M821, typeof(Mx21MeterViewModel)),
            (MeterType.MCAL1250, typeof(CalSirenMeterViewModel)), (MeterType.Unknown, typeof(NewMeterViewModel)) })
        {
            var conn = new Connection(Params(type, "1000", 1));
            await conn.Initialization;
            var made = await ViewModelFactory.GetMeterViewModelAsync(await models.GetMeterModelAsync(conn), utilities, panel);
            Assert.IsType(vm, made);
            // Each made view model keeps the panel it was created for as its Container.
            Assert.Same(panel, made.Container);
        }
        Assert.IsType<CollectionTabViewModel>(await ViewModelFactory.GetTabViewModelAsync(TabType.NewMeterConnection, panel));
        Assert.IsType<ProjectTabViewModel>(await ViewModelFactory.GetTabViewModelAsync(TabType.NewProjectConnection, panel));
        // A Meter tab has no tab view model of its own, so the factory gives null.
        Assert.Null(await ViewModelFactory.GetTabViewModelAsync(TabType.Meter, panel));
    }

    [Fact]
    public async Task DevicePanelShowsAFoundMeterTakesItOfflineHidesUnhidesResolvesADuplicateAndModifiesItsConnection()
    {
        var (panel, server) = await Panel();
        var meters = panel.TabHeaderList[0].Items;

        // While a recovery-mode update runs, no DFU scan can be started.
        panel.DfuModeUpdateInProgress = true;
        // CanExecute is an observable; FirstAsync takes its current value.
        Assert.False(await panel.TriggerDfuScanCommand.CanExecute.FirstAsync());
        panel.DfuModeUpdateInProgress = false;

        // The server reports a meter it knows and then finds it: the meter appears online under its id.
        var meter = await Found(panel, server, 7, "10001");
        Assert.IsType<M831CMeterViewModel>(meter);
        await Until(() => meters.Contains(meter), "meter listed");     // listed after its id is taken
        await Until(() => meter.IsOnline, "meter online");

        // "removed" carries the same serialized connection that "added" did.
        server.Send(new JObject { ["removed"] = new JArray(Item(MeterType.M831C, "10001", 7)) });
        await Until(() => !meter.IsOnline, "meter offline");
        // Going offline swaps in an OfflineConnection but leaves the view model listed on the
        // panel.
        Assert.IsType<OfflineConnection>(meter.Model.Connection);
        Assert.Contains(meter, meters);

        // Hidden: off the panel, the server told; the unhide dialog brings it back.
        panel.HideMeter(meter);
        // The panel tells the server about the hide with the meter's id as the value.
        Assert.Equal(7, (int)FromPanel("hide")["hide"]!);
        Assert.DoesNotContain(meter, meters);
        Assert.True(panel.DeviceSource.GetEntry(7).Hidden);
        // The unhide dialog is answered by selecting entry 7 and confirming, as a user would.
        DialogService.Register(typeof(UnhideMeterDialogViewModel), null, (vm, _, _) =>
        {
            var dlg = (UnhideMeterDialogViewModel)vm;
            dlg.SelectedItems.Add(panel.DeviceSource.GetEntry(7));
            dlg.Result = true;
            return Task.CompletedTask;
        });
        await panel.DoUnhideForget();
        Assert.Equal(7, (int)FromPanel("unhide")["unhide"]!);
        Assert.Contains(meter, meters);
        Assert.False(panel.DeviceSource.GetEntry(7).Hidden);

        // The same meter found again under another entry: the server names it a duplicate of 7; the copy goes,
        // the original takes its endpoint.
        var copy = await Found(panel, server, 8, "10001");
        // The copy's entry is given port 4321 so the original's port afterwards shows it took the
        // copy's endpoint.
        panel.DeviceSource.GetEntry(8).ActivePort = 4321;
        string? told = null;
        DialogService.Register(typeof(IMessageDialogViewModel), null, (vm, _, _) =>
        {
            var box = (IMessageDialogViewModel)vm;
            told = box.Message;
            box.Result = LDMessageBoxResult.OK;
            return Task.CompletedTask;
        });
        // The duplicate's id and the original's id are both named; the panel removes 8 from its
        // view models, its list and the known entries.
        server.Send(new JObject { ["duplicate_found"] = new JObject { ["DuplicateID"] = 8, ["OriginalID"] = 7 } });
        await Until(() => !meters.Contains(copy), "copy removed");
        Assert.False(panel.ViewModelDictionary.ContainsKey(8));
        Assert.Null(panel.DeviceSource.GetEntry(8));
        Assert.Equal(4321, panel.DeviceSource.GetEntry(7).ActivePort);
        // The panel shows a message box about the duplicate; the handler answers OK so the flow
        // continues.
        Assert.NotNull(told);

        // Modify: the dialog tests the new endpoint against the meter (before: no query service, a throw) and the
        // change goes to the server.
        string? tested = null;
        // The callback runs the dialog's own connection test against the fake meter at localhost
        // before the change is sent.
        ModifyDialogEnters("localhost", _meterPort, async dlg => { await dlg.TestConnectionCommand.Execute(); tested = dlg.TestConnectionResult; });
        await panel.ModifyConnection((BrireTo.SDK.LDViewModelsStd.Base.MeterViewModelBase)meter);
        Assert.Equal(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_ConnectionSucceeded, tested);
        var change = (JObject)FromPanel("changeTcpSettings")["changeTcpSettings"]!;
        // The server receives the meter's id with the new host and port.
        Assert.Equal((7, "localhost", (int)_meterPort), ((int)change["id"]!, (string?)change["host"], (int)change["port"]!));
    }

    [Fact]
    public async Task DuplicateOfAHiddenMeterBringsTheOriginalBackAndAModifyOntoAnEndpointInUseIsNotSaved()
    {
        var (panel, server) = await Panel();
        var meters = panel.TabHeaderList[0].Items;
        var original = await Found(panel, server, 7, "10001");
        panel.HideMeter(original);
        Assert.DoesNotContain(original, meters);
        DialogService.Register(typeof(IMessageDialogViewModel), null, (vm, _, _) =>
        {
            ((IMessageDialogViewModel)vm).Result = LDMessageBoxResult.OK;
            return Task.CompletedTask;
        });
        var copy = await Found(panel, server, 8, "10001");
        server.Send(new JObject { ["duplicate_found"] = new JObject { ["DuplicateID"] = 8, ["OriginalID"] = 7 } });
        // Resolving a duplicate of a hidden meter shows the original again in the copy's place and
        // clears its hidden flag.
        await Until(() => meters.Contains(original) && !meters.Contains(copy), "original back in place of the copy");
        Assert.False(panel.DeviceSource.GetEntry(7).Hidden);

        // Another visible meter already answers at the endpoint typed in: the dialog stays open, nothing is sent.
        // A hidden one there does not block the change.
        server.Send(new JObject { ["discovered"] = Entry(9, "10009", "127.0.0.9", 8080) });
        await Until(() => panel.DeviceSource.GetEntry(9) != null, "other meter known");
        string? said = null;
        ModifyDialogEnters("127.0.0.9", 8080, dlg => { said = dlg.TestConnectionResult; return Task.CompletedTask; });
        await panel.ModifyConnection((BrireTo.SDK.LDViewModelsStd.Base.MeterViewModelBase)original);
        // The conflict is reported in the dialog's result text and no change is made.
        Assert.StartsWith("Ep already in use", said);
        // The 300 ms pause gives a wrongly sent change time to arrive; enumerating _atServer looks
        // at what is queued without removing it.
        await Task.Delay(300);
        Assert.DoesNotContain(_atServer, m => m["changeTcpSettings"] != null);
        // Once the meter at that endpoint is hidden, the same modify goes through and the server
        // gets the change.
        panel.DeviceSource.GetEntry(9).Hidden = true;
        await panel.ModifyConnection((BrireTo.SDK.LDViewModelsStd.Base.MeterViewModelBase)original);
        var change = (JObject)FromPanel("changeTcpSettings")["changeTcpSettings"]!;
        Assert.Equal((7, "127.0.0.9"), ((int)change["id"]!, (string?)change["host"]));
    }

    [Fact]
    public async Task MeterViewModelsParseTheMetersLiveStatusAndSetRunStateAndClock()
    {
        var panel = _services.GetRequiredService<DevicePanelViewModel>();
        await panel.Initialization;
        var models = _services.GetRequiredService<IModelFactory>();
        var utilities = _services.GetRequiredService<ICommonUtilities>();
        // Answer is set before the connection is made, so even the first status request the view
        // model makes uses it; RefreshStatus(StatusInfo.Full) then forces one parse.
        async Task<T> Meter<T>(MeterType type, Func<string, string?> answer) where T : class
        {
            Answer = answer;
            var conn = new Connection(Params(type, "1000", 1));
            await conn.Initialization;
            var vm = await ViewModelFactory.GetMeterViewModelAsync(await models.GetMeterModelAsync(conn), utilities, panel);
            vm.Activator.Activate();
            await vm.RefreshStatus(StatusInfo.Full);
            return Assert.IsAssignableFrom<T>(vm);
        }
        bool Asked(string q) => Queries.Any(x => x.Contains(q));

        // SLM 831C: readings, the meter clock from tvSec, the run state from the core state; stopping sends its command.
        var slm = await Meter<M831CMeterViewModel>(MeterType.M831C, q => q.Contains("getPageStatus")
            ? $$"""{"meterstate":{{(int)RunState.Running}},"runflags":0,"fBatVolt":3.9,"fSpl":71.5,"tvSec":1700000000,"tvUsec":0}""" : null);
        // The clock arrives asynchronously, so the assertion polls for the epoch rather than
        // checking straight after the refresh.
        await Until(() => slm.MeterEpoch == 1700000000, "831C clock");
        // The 831C shows its SPL as Leq, in decibels.
        Assert.Equal((3.9f, SlmConvert.ToDecibels(71.5f, true), RunState.Running), (slm.BatteryVoltage, slm.Leq, slm.Model.MeterRunState));
        // The meter time is formatted from tvSec; only the date part is compared.
        Assert.StartsWith("2023-11-14", slm.FormattedMeterTime);
        // A zone tag that is no IANA id (a Windows name) still gives the meter's time.
        ((MeterModelBase)slm.Model).SystemPropsJson = new JObject { ["TAG_TIME_ZONE"] = "Eastern Standard Time" };
        Assert.StartsWith("2023-11-14", (await slm.GetPcMeterStatusDateTime(1700000000, 0)).Item2);
        await slm.SetRunState((int)RunState.Stopped);
        // Stopping an 831C sends command 257 through sendCommand.
        Assert.True(Asked("func=sendCommand&id=257"));

        // Spartan 730 and 821: the status command's answer fills the dose readings; a stopped meter whose clock is
        // ten minutes off is set to the PC's clock; run sends M1.
        foreach (var type in new[] { MeterType.M730, MeterType.M821 })
        {
            // The meter's clock is placed 600 s behind the PC, counted from the meters' own epoch,
            // so the clock-setting rule applies.
            var behind = (uint)(DateTime.Now - SlmConstants.Epoch).TotalSeconds - 600;
            Queries.Clear();
            dynamic spartan = await Meter<ISpartanMeterViewModel>(type, q => q.EndsWith("message=G")
                ? JObject.FromObject(new { Response = $$"""{"dose":12.5,"leq":85.25,"runtime":60,"runstate":1,"time":{{behind}}}""" }).ToString() : null);
            await Until(() => (uint)spartan.MeterTime == behind, $"{type} clock");
            // The dose, Leq and run time come from the Response text of the G command.
            Assert.Equal((12.5f, 85.25f, 60), ((float)spartan.Dose, (float)spartan.Leq, (int)spartan.RunTime));
            await Until(() => Asked("message=S13="), $"{type} clock set");
            var set = Queries.First(q => q.Contains("message=S13="));
            // The set value must be within 5 s of the PC time, which is behind + 600; the value is
            // read after the last '='.
            Assert.InRange(uint.Parse(set[(set.LastIndexOf('=') + 1)..]), behind + 595, behind + 605);
            Queries.Clear();
            // The view model is dynamic here, so the returned task is cast to await it.
            await (Task<JObject>)spartan.SetRunState((int)RunState.Running);
            Assert.True(Asked("message=M1"), $"{type} run");
        }

        // A Spartan leaving calibration reads its calibration history.
        var m730 = await Meter<ISpartanMeterViewModel<BrireTo.SDK.ObviRa.Interface.ISpartanMeterModel>>(MeterType.M730, _ => null);
        // Setting Calibrating first makes the next change a transition out of calibration.
        m730.RunMode = SpartanRunState.Calibrating;
        Queries.Clear();
        m730.RunMode = SpartanRunState.Stop;
        // Leaving calibration makes the view model read the history with R92.
        await Until(() => Asked("message=R92"), "calibration history read");

        // HVM200: the clock from tvSec; run sends its command.
        Queries.Clear();
        // The HVM200 nests its status under Status, while the 831C reads tvSec at the top level.
        var hvm = await Meter<Hvm200MeterViewModel>(MeterType.HVM200, q => q.Contains("getPageStatus") ? """{"Status":{"tvSec":1700000100,"tvUsec":5}}""" : null);
        await Until(() => hvm.MeterEpoch == 1700000100, "HVM200 clock");
        // A status without the microseconds field still gives the clock (HVM200) and the fields after it (831C).
        var hvmNoUsec = await Meter<Hvm200MeterViewModel>(MeterType.HVM200, q => q.Contains("getPageStatus") ? """{"Status":{"tvSec":1700000200}}""" : null);
        await Until(() => hvmNoUsec.MeterEpoch == 1700000200, "HVM200 clock without tvUsec");
        var slmNoUsec = await Meter<M831CMeterViewModel>(MeterType.M831C, q => q.Contains("getPageStatus") ? """{"tvSec":1700000300,"fBatVolt":3.7}""" : null);
        // Both fields are polled together, so the battery voltage after the missing tvUsec must
        // still be parsed.
        await Until(() => slmNoUsec.MeterEpoch == 1700000300 && slmNoUsec.BatteryVoltage == 3.7f, "831C status without tvUsec");
        await hvm.SetRunState((int)RunState.Running);
        // Running an HVM200 sends command 256.
        Assert.True(Asked("func=sendCommand&id=256"));

        // CalSiren: frequency and level come into its model.
        var cal = await Meter<CalSirenMeterViewModel>(MeterType.MCAL1250, q => q.Contains("getStatusInfo") || q.Contains("getPageStatus") ? """{"Freq":1000,"Level":114}""" : null);
        // The same body answers both status commands, so the view model's choice between them does
        // not matter here.
        await Until(() => cal.MyModel!.CurrentFreq == 1000, "CalSiren status");
        Assert.Equal(114, cal.MyModel!.CurrentLevel);
    }

    [Fact]
    public async Task AMeterTabGuardsItsUnbundleStopAndSendsNoStatusRequestOnceDeactivated()
    {
        // MeterVm builds the view model without activating it, so the loop below controls each
        // activation itself.
        var vm = (BrireTo.SDK.LDViewModelsStd.Base.MeterViewModelBase)await MeterVm(MeterType.M831C);
        ((Connection)vm.Model.Connection).IsConnected = true;
        vm.DoStatusUpdate = false;    // the panel's own status polling is left off
        // Each activation: stop is enabled only while that activation's start command runs.
        for (int i = 0; i < 2; i++)
        {
            vm.Activator.Activate();
            await Task.Delay(300);
            // After 300 ms the start command of that activation has ended, so stop must be
            // disabled on the first and the second activation alike.
            Assert.False(await vm.StopUnbundleUpdateCommand.CanExecute.FirstAsync(), $"activation {i + 1}");
            vm.Activator.Deactivate();
        }
        // Deactivated, the tab's status cycle and monitor are gone: selecting it or waiting asks the meter nothing.
        Queries.Clear();
        vm.IsSelected = true;
        // 4.5 s gives any remaining status timer time to fire; an empty Queries shows none did.
        await Task.Delay(4500);
        Assert.Empty(Queries);
    }

    [Fact]
    public async Task SpartanClockIsSetOncePerSessionOnlyWhenStoppedAndOffAndAnSlmIsNotSentTheStateItIsIn()
    {
        var panel = _services.GetRequiredService<DevicePanelViewModel>();
        await panel.Initialization;
        var models = _services.GetRequiredService<IModelFactory>();
        var utilities = _services.GetRequiredService<ICommonUtilities>();
        string status = "";
        // One status string serves both meters: wrapped as the Response of the Spartan's G
        // command, and as is for the 831C's getPageStatus.
        Answer = q => q.EndsWith("message=G") ? JObject.FromObject(new { Response = status }).ToString() : q.Contains("getPageStatus") ? status : null;
        async Task<dynamic> Meter(MeterType type)
        {
            var conn = new Connection(Params(type, "1000", 1));
            await conn.Initialization;
            var vm = await ViewModelFactory.GetMeterViewModelAsync(await models.GetMeterModelAsync(conn), utilities, panel);
            vm.Activator.Activate();
            return vm;
        }
        var spartan = await Meter(MeterType.M730);
        // The PC time in the meters' epoch seconds; each case below places the meter's clock
        // relative to it.
        uint now = (uint)(DateTime.Now - SlmConstants.Epoch).TotalSeconds;
        // Sets the status, refreshes, waits until the reported time is parsed, then gives 300 ms
        // for a clock-set command to appear before checking for S13.
        async Task<bool> ClockSetAfter(int runState, uint time)
        {
            status = $$"""{"runstate":{{runState}},"time":{{time}}}""";
            Queries.Clear();
            await (Task<JsonResponse>)spartan.RefreshStatus(StatusInfo.Full);
            await Until(() => (uint)spartan.MeterTime == time, "status parsed");
            await Task.Delay(300);
            return Queries.Any(q => q.Contains("message=S13="));
        }
        Assert.False(await ClockSetAfter(3, now - 600));  // running
        Assert.False(await ClockSetAfter(1, now - 2));    // stopped, within 4 s
        Assert.True(await ClockSetAfter(1, now - 601));   // stopped, 10 min off
        // The previous case already set the clock, so a larger offset in the same session is left
        // alone.
        Assert.False(await ClockSetAfter(1, now - 602));  // once per session

        // An 831C already running is not sent run; it is sent stop.
        status = $$"""{"meterstate":{{(int)RunState.Running}},"runflags":0}""";
        // The status now carries the 831C's meterstate field, so the new meter parses as running.
        var slm = await Meter(MeterType.M831C);
        await (Task<JsonResponse>)slm.RefreshStatus(StatusInfo.Full);
        Assert.Equal(RunState.Running, (RunState)slm.Model.MeterRunState);
        Queries.Clear();
        await (Task<JObject>)slm.SetRunState((int)RunState.Running);
        // Asking for the state the meter is already in sends no command at all.
        Assert.DoesNotContain(Queries, q => q.Contains("sendCommand"));
        await (Task<JObject>)slm.SetRunState((int)RunState.Stopped);
        // A real change of state still goes out, as command 257.
        Assert.Contains(Queries, q => q.Contains("sendCommand&id=257"));
    }

    [Fact]
    public void TimeZoneUtilMapsWindowsIdsToIanaAndBack()
    {
        // US zones come back under the meter's alternate names; others under the canonical TZDB id
        Assert.Equal("US/Eastern", TimeZoneUtil.WindowsToIanaZoneId("Eastern Standard Time"));
        // Outside the US the canonical zone id is returned.
        Assert.Equal("Europe/Berlin", TimeZoneUtil.WindowsToIanaZoneId("W. Europe Standard Time"));
        Assert.Equal("Etc/UTC", TimeZoneUtil.WindowsToIanaZoneId("UTC"));
        // Samoa (Apia, UTC+13) keeps its own id; US/Samoa is Pago Pago, UTC-11
        Assert.Equal("Pacific/Apia", TimeZoneUtil.WindowsToIanaZoneId("Samoa Standard Time"));
        // An unknown Windows name gives null instead of throwing.
        Assert.Null(TimeZoneUtil.WindowsToIanaZoneId("No Such Zone"));

        Assert.Equal("Eastern Standard Time", TimeZoneUtil.IanaToWindowsZoneId("America/New_York"));
        // Both the canonical id and the meter's US alternate map back to the same Windows name.
        Assert.Equal("Eastern Standard Time", TimeZoneUtil.IanaToWindowsZoneId("US/Eastern"));
        // Etc/GMT maps to the Windows UTC zone.
        Assert.Equal("UTC", TimeZoneUtil.IanaToWindowsZoneId("Etc/GMT"));
        // An unknown IANA id also gives null.
        Assert.Null(TimeZoneUtil.IanaToWindowsZoneId("Nowhere/Atlantis"));
    }
}
