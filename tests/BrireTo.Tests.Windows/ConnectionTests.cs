using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Monitors;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDViewModelsStd;
using BrireTo.SDK.LDViewModelsStd.Interface;
using BrireTo.SDK.LDViewModelsStd.Utilities;
using BrireTo.SDK.LDViewModelsStd.ViewModels;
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
using JalbeLix;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrireTo.Tests.Windows;

/// <summary>
/// 009's connection server as StartServer builds it with "-m=tcp" (known meter manager, TCP monitor, schedule monitor,
/// JsonTcpServer on a free port, JalbeLixControl) and the program side as 005/020 register it (025's ConnectionService
/// over a JsonTcpClient, 031's device panel), in a temp folder; meters are HTTP listeners on 127.0.25.x.
/// </summary>
[Collection("G4 Ioc")]
public class ConnectionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("conn").FullName;
    private readonly IServiceProvider? _oldIoc;
    private readonly ServiceProvider _services;
    private readonly KnownMeterManager _manager;
    private readonly JalbeLixControl _control;
    private readonly JsonTcpServer _server = new(0);
    private readonly TcpMonitor _tcp;
    private readonly List<HttpListener> _meters = [];
    private readonly BlockingCollection<ConnectionAggregationEventArgs> _changes = new();

    private static readonly System.Reflection.FieldInfo IocField = typeof(Ioc)
        .GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Single(f => f.FieldType == typeof(IServiceProvider));

    private sealed class Loopback : INetworkStatusInfo
    {
        public bool IsNetworkAvailable => true;
        public IEnumerable<IPAddress> AvailableBroadcastAddresses => [IPAddress.Loopback];
    }

    public ConnectionTests()
    {
        var env = new LdEnvironment(null, Array.Empty<string>());
        var paths = new PathProvider(_dir, _dir);
        var stores = new DataStoreProvider(paths);
        var options = OptionsFileManager.GetInstance(new DataStore(Path.Combine(_dir, "Options.json")), env);
        options.Set("Options", "ScanPeriod", 1);
        var logs = new LogProvider(paths, options);
        _services = new ServiceCollection()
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
            .AddSingleton<IAsyncConditional, AsyncConditional>()
            .BuildServiceProvider();
        _oldIoc = (IServiceProvider?)IocField.GetValue(Ioc.Default);
        IocField.SetValue(Ioc.Default, null);
        Ioc.Default.ConfigureServices(_services);

        _manager = new KnownMeterManager(options, stores, logs);
        var query = new DeviceInfoQueryService();
        List<IMonitor> monitors = [_tcp = new TcpMonitor(_manager, logs, new Loopback(), query)];
        _control = new JalbeLixControl(_manager, monitors, _server, new ScheduleMonitor(monitors, _manager, logs, query), logs);
        _server.Start();
        _control.StartAllMonitors().Wait();
    }

    /// <summary>The program's connection service joins the server, as 005 and 020 start it, and the test goes on once the
    /// channel is connected (it connects in the background, and a request sent before is not sent).</summary>
    private void Connect()
    {
        var channel = new JsonTcpClient("127.0.0.1", _server.Port);
        Client.Initialize(channel, null!, registerForExit: false);
        Assert.True(SpinWait.SpinUntil(() => channel.IsConnected, TimeSpan.FromSeconds(10)));
    }

    public void Dispose()
    {
        _meters.ForEach(m => m.Close());
        _control.Dispose();
        IocField.SetValue(Ioc.Default, _oldIoc);
    }

    private ConnectionService Client => _services.GetRequiredService<ConnectionService>();

    private static ushort FreePort(string host)
    {
        var probe = new TcpListener(IPAddress.Parse(host), 0);
        probe.Start();
        var port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>An 831C on host:port; a download request gets the file's bytes from its offset, at most 150000 per request.</summary>
    private ushort Meter(string host, string serial, byte[]? file = null, int delay = 0, string status = "getpagestatus")
    {
        var port = FreePort(host);
        var meter = new HttpListener();
        meter.Prefixes.Add($"http://{host}:{port}/");
        meter.Start();
        _meters.Add(meter);
        _ = Task.Run(async () =>
        {
            while (meter.IsListening)
            {
                var ctx = await meter.GetContextAsync();
                await Task.Delay(delay);
                var q = ctx.Request.Url!.PathAndQuery;
                byte[] body = q.Contains(status, StringComparison.OrdinalIgnoreCase)
                    ? System.Text.Encoding.UTF8.GetBytes($$$"""{"ResultCode":0,"Status":{"sModel":"831C","sSerialNumber":"{{{serial}}}","fw_ver":"4.1.0"}}""")
                    : q.StartsWith("/download?") && file != null
                        ? file.Skip(int.Parse(System.Web.HttpUtility.ParseQueryString(ctx.Request.Url.Query)["offset"]!)).Take(150000).ToArray()
                        : """{"Result":"Success","Success":true}"""u8.ToArray();
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        return port;
    }

    private ILDConnection Found(Func<ILDConnection, bool> which)
    {
        while (_changes.TryTake(out var change, TimeSpan.FromSeconds(20)))
            if (change.NewConnection is { } conn && which(conn)) return conn;
        throw new TimeoutException("no meter found");
    }

    [Fact]
    public async Task AMeterOnAWrongPortIsNotFoundMovedToItsPortItReachesTheClientWithItsFieldsDownloadsAndPauseHoldsMonitoring()
    {
        Connect();
        Client.ConnectionChange += (_, e) => _changes.Add(e);
        Client.Listening = true;
        // A meter known before takes id 0, the id every meter reached the client with before.
        _manager.AddDiscovered(MeterType.M730, "30001");
        var file = Enumerable.Range(0, 250000).Select(i => (byte)(i * 7)).ToArray();
        var port = Meter("127.0.25.1", "20001", file);

        // Once, the wrong port: the server monitors the endpoint and finds nothing there.
        var id = await Client.AddToMonitoring("127.0.25.1", (ushort)(port + 1));
        Assert.False(_changes.TryTake(out _, TimeSpan.FromSeconds(3)));

        // Its TCP settings edited: the server moves the entry and the meter reaches the client with its fields.
        await Client.ChangeTcpSettings(id, "127.0.25.1", port, false);
        var conn = Found(c => c.SerialNumber == "20001");
        Assert.Equal((MeterType.M831C, "127.0.25.1", port, id), (conn.MeterType, conn.Host, conn.Port, conn.Id));
        Assert.Equal(port, _manager.GetEntry(id).ActivePort);

        // Its model is made, and a file streams down whole with progress.
        var model = Assert.IsType<M831CMeterModel>(await _services.GetRequiredService<IModelFactory>().GetMeterModelAsync(conn));
        var progress = new List<(DownloadState, int)>();
        using var dest = new MemoryStream();
        await model.StreamDownload(3, (uint)file.Length, dest, (state, done, _) => { progress.Add((state, done)); return true; });
        Assert.Equal(file, dest.ToArray());
        Assert.Equal((DownloadState.Done, file.Length), progress[^1]);
        Assert.Contains((DownloadState.Downloading, 150000), progress);

        // Paused, the server does not see the meter go; resumed, it does. The test goes on once the server has read the
        // request and stopped its TCP monitor, and a scan begun before has had time to end.
        Client.Pause = true;
        var running = typeof(TcpMonitor).GetField("_running", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        Assert.True(SpinWait.SpinUntil(() => !(bool)running.GetValue(_tcp)!, TimeSpan.FromSeconds(10)));
        await Task.Delay(1500);
        _meters[0].Close();
        Assert.False(_changes.TryTake(out _, TimeSpan.FromSeconds(3)));
        Client.Pause = false;
        Assert.True(_changes.TryTake(out var lost, TimeSpan.FromSeconds(20)));
        Assert.Equal((id, null), (lost.Id, lost.NewConnection));
    }

    [Fact]
    public async Task AKnownMeterFoundAsThePanelStartsIsListedOnceOnlineAutoDownloadsOnBothAndForgetRemovesItFromTheFile()
    {
        // A known meter (it answers slowly) that the server has found; the program starts its panel and then joins the
        // server, whose full list comes in while the offline load lists the known meters.
        var port = Meter("127.0.25.2", "20002", delay: 100);
        var found = new TaskCompletionSource();
        _tcp.DeviceFound += (_, _) => found.TrySetResult();
        var id = _manager.AddDiscovered(MeterType.M831C, "20002");
        _manager.UpdateTcpItem(id, "127.0.25.2", port, false);
        await found.Task.WaitAsync(TimeSpan.FromSeconds(20));
        var panel = _services.GetRequiredService<DevicePanelViewModel>();
        await panel.Initialization;
        Connect();
        panel.Activator.Activate();

        Assert.True(SpinWait.SpinUntil(() => panel.ViewModelDictionary.TryGetValue(id, out var m) && m.IsOnline, TimeSpan.FromSeconds(20)));
        await Task.Delay(1500);
        var meter = Assert.IsType<M831CMeterViewModel>(Assert.Single(panel.TabHeaderList[0].Items.OfType<IMeterViewModel>(), m => m.Id == id));
        Assert.Same(panel.ViewModelDictionary[id], meter);
        Assert.Equal(("127.0.25.2", port), (meter.Model.Connection.Host, meter.Model.Connection.Port));

        meter.AutoDownload = DownloadEvent.OnConnectOrStore;
        Assert.Equal(BrireTo.SDK.MimeMex.Properties.Resources.GIDS_DisableAutoDownload, meter.AutoDownloadHeader);

        // Gone offline, the meter is forgotten: it leaves the known-meter file (which the server rewrites in place: it is
        // read once it is whole, a JSON array).
        _meters[0].Close();
        Assert.True(SpinWait.SpinUntil(() => !meter.IsOnline, TimeSpan.FromSeconds(20)));
        var listFile = Directory.GetFiles(_dir, "knownmeterlist.json", SearchOption.AllDirectories).Single();
        bool Listed(bool listed) => SpinWait.SpinUntil(() => File.ReadAllText(listFile).Trim() is var t && t.EndsWith(']') && t.Contains("20002") == listed, 10000);
        Assert.True(Listed(true));
        await panel.ForgetMeter(id);
        Assert.True(SpinWait.SpinUntil(() => _manager.GetEntry(id) == null, TimeSpan.FromSeconds(10)));
        Assert.True(Listed(false));
    }

    /// <summary>The USB meters' HLDs: each connection talks to the one helper served on port (no process is launched).</summary>
    private sealed class Hlds(ushort port) : IDaemonFactory, IStartProcess
    {
        public IStartProcess StartProcess => this;
        public IDaemonConnection? Create(ConnectionParams options, bool isDebug, bool showHLD) => throw new NotSupportedException();
        public async Task<IDaemonConnection?> CreateAsync(ConnectionParams options, bool isDebug, bool showHLD)
        {
            options.port = port;
            return await DaemonConnection.FactoryCreateAsync(this, options);
        }
        public void ReturnPort(ushort port) { }
        public bool CanLaunchPoseidonViewer => false;
        public string ResolveHLDPath() => "HttpLD.exe";
        public string ResolveHLDResourcePath() => "";
        public string ResolveHLDLocalePath() => "";
        public string GetLocalHLDVersion() => "";
        public System.Diagnostics.Process LaunchLDDaemon(string daemonPath, string daemonArgs, bool isDebug, bool showWindow, string logKey) => null!;
        public System.Diagnostics.Process LaunchPoseidonRemoteView(ushort port, long windowHandle, string title) => throw new NotSupportedException();
        public string GetPoseidonRemoteViewVersion() => "";
    }

    // The server as StartServer builds it with "-m=usb,tcp": a meter on USB (also known on TCP, where it answers slowly)
    // is unplugged and plugged in again while the server pings it; its clients hear it go and come back, and keep it.
    [Fact]
    public async Task AUsbMeterPluggedInAgainWhileTheServerPingsItStaysListed()
    {
        var logs = _services.GetRequiredService<ILogProvider>();
        var tcpPort = Meter("127.0.25.3", "20003", delay: 1500);
        var usb = new FakeDetector();
        var tcp = new TcpMonitor(_manager, logs, new Loopback(), new DeviceInfoQueryService());
        List<IMonitor> monitors = [tcp, new LocalMonitor(_manager, usb, new Hlds(Meter("127.0.0.1", "20003", status: "getStatusInfo")))];
        var server = new JsonTcpServer(0);
        using var control = new JalbeLixControl(_manager, monitors, server, null!, logs);
        var onTcp = new TaskCompletionSource();
        tcp.DeviceFound += (_, _) => onTcp.TrySetResult();
        server.Start();
        await control.StartAllMonitors();
        var entry = _manager.GetEntry(_manager.AddDiscovered(MeterType.M831C, "20003"));
        _manager.UpdateTcpItem(entry.Id, "127.0.25.3", tcpPort, false);
        await onTcp.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // What a client hears of the meter on USB (its helper on 127.0.0.1).
        var heard = new BlockingCollection<string>();
        using var client = new JsonTcpClient("127.0.0.1", server.Port);
        client.Received += (_, m) =>
        {
            foreach (var p in m.Properties().Where(p => p.Name == "full" || p.Value.Any(i => (string?)i["Host"] == "127.0.0.1")))
                heard.Add(p.Name);
        };
        Assert.Equal("full", BleAndServiceTests.Wait(heard));

        usb.Attach(entry);
        Assert.Equal("added", BleAndServiceTests.Wait(heard));
        usb.Detach(entry);
        usb.Attach(entry);
        Assert.Equal(["removed", "added"], [BleAndServiceTests.Wait(heard), BleAndServiceTests.Wait(heard)]);
        Assert.False(heard.TryTake(out _, TimeSpan.FromSeconds(5)));
    }
}
