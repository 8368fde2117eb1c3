using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.MimeMex;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SDK.ObviRa.Utilities;
using BrireTo.SDK.TelvoTec.Utilities;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrireTo.Tests.Windows;

// The main window's tabs on G4's own container (App.PrepareIocMapping), with a temporary folder for its paths and a
// dispatcher that runs at once (DispatcherHelperEx needs WPF's). Meters and daemons are played on 127.0.29.1.
[Collection("G4 Ioc")]
public class G4TabsTests : IDisposable
{
    // App derives from WPF's Application, which the tests cannot compile against.
    static readonly Type App = typeof(MainWindowViewModel).Assembly.GetType("BrireTo.SelmeVex.G4.App")!;
    static readonly FieldInfo IocField = typeof(Ioc).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Single(f => f.FieldType == typeof(IServiceProvider));
    readonly object? _saved = IocField.GetValue(Ioc.Default);
    readonly string _dir = Directory.CreateTempSubdirectory("g4tabs").FullName;

    public G4TabsTests()
    {
        IocField.SetValue(Ioc.Default, null);
        var services = (ServiceCollection)App.GetMethod("PrepareIocMapping")!.Invoke(null, [Ioc.Default])!;
        services.AddSingleton<IPathProvider>(new PathProvider(_dir, _dir)).AddSingleton<IDispatcherHelper, ServiceDispatcherHelper>()
            .AddSingleton(DispatchProxy.Create<IJobManager, NoJobs>()); // a Windows job object
        Ioc.Default.ConfigureServices(services.BuildServiceProvider());
        // As App's constructor does: the setup manager takes its port from the container's port provider.
        App.GetField("s_portProvider", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, Ioc.Default.GetService<IPortProvider>());
        CalHistoryAccessor.CalHistory.Clear();
    }

    public void Dispose() => IocField.SetValue(Ioc.Default, _saved);

    public class NoJobs : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? m, object?[]? a) => null;
    }

    // An HTTP meter or daemon on host and a free port, answering each path and query with answer().
    static (HttpListener, ushort, List<string>) Play(Func<string, string> answer, string host = "127.0.29.1")
    {
        var probe = new TcpListener(IPAddress.Parse(host), 0);
        probe.Start();
        var port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var (http, queries) = (new HttpListener(), new List<string>());
        http.Prefixes.Add($"http://{host}:{port}/");
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                var q = WebUtility.UrlDecode(ctx.Request.Url!.PathAndQuery);
                lock (queries) queries.Add(q);
                await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(answer(q)));
                ctx.Response.Close();
            }
        });
        return (http, port, queries);
    }

    static Calibration Cal(string model, string serial, uint date) =>
        new(CalibrationType.Normal, "", model, serial, new CalData2_t { calibrationDate = date, calibrationScale = 0.01f }, 114f);

    // Calibration tab: the histories of two meters are saved to the log and read back by the model of a new tab (a restart).
    // The tab's own add and constructor go on to refresh its lists, which set WPF Visibility values (PresentationCore cannot
    // load here), so the test makes the model's calls the tab makes (AddUniqueHistory, SaveLogFile, LoadLogFile).
    [Fact]
    public void CalHistoriesOfTwoMetersAreReadBackAfterARestart()
    {
        var log = Path.Combine(_dir, CalHistoryModel.LogFileName);
        var model = new CalHistoryModel(log);
        Assert.True(model.AddUniqueHistory(Cal("831C", "10001", 1_700_000_000), false));
        Assert.True(model.AddUniqueHistory(Cal("LxT", "20002", 1_700_001_000), false));
        model.SaveLogFile();

        CalHistoryAccessor.CalHistory.Clear();
        var restarted = new CalHistoryModel(log);
        restarted.LoadLogFile();
        Assert.Equal(["10001", "20002"], restarted.CalHistories.Select(c => c.SerialNumber).Where(n => n is "10001" or "20002").Order());
        Assert.Equal(1_700_001_000u, restarted.CalHistories.Single(c => c.SerialNumber == "20002").CalibrationDate);
    }

    // A Spartan meter's calibration histories (R92) reach the calibration tab's listener.
    [Fact]
    public async Task SpartanCalHistoryArrivesInTheTab()
    {
        var (meter, port, _) = Play(q => q.Contains("message=R92")
            ? """{"Response":"{\"CalHist0\":{\"Date\":1700000500,\"Sens\":40,\"Spectrum\":{\"a\":0}}}"}""" : """{"Response":"OK"}""");
        try
        {
            var tab = new CalHistoryViewModel(new CalHistoryModel(Path.Combine(_dir, "cal.xml")), Ioc.Default.GetRequiredService<IDispatcherHelper>());
            var conn = new Connection(new ConnectionParams { host = "127.0.29.1", port = port, serialNumber = "30003", meterType = MeterType.M730, connectionType = ConnectionType.TCPIP });
            await conn.Initialization;
            var model = new M730MeterModel(conn, Ioc.Default.GetService<ILogProvider>()!, null!, null!, null!);
            await model.Initialization;
            model.CommAdapter = new SpartanCommAdapter(model);

            Assert.Equal("Success", (string?)(await model.UpdateCalHistory(false))["Result"]);
            Assert.Equal(1_700_000_500u, Assert.Single(tab.CalHistoryModel.CalHistories, c => c.SerialNumber == "30003").CalibrationDate);
        }
        finally { meter.Stop(); }
    }

    // Local-page tabs (AUDit, help) are addressed on the setup manager, 127.0.0.1 and its port.
    [Fact]
    public void LocalPagesAreAddressedOnTheSetupManager()
    {
        var host = $"http://127.0.0.1:{MainWindowViewModel.SetupManager.Port}/{Lang.Language}";
        Assert.Equal($"{host}/AUDit/Cochlea.html", new AudCalViewModel().BrowserAddress);
        Assert.Equal($"{host}/Help/HelpManager.html", new HelpManagerViewModel([], null!).BrowserAddress);
    }

    // The setup manager, made as MainWindowViewModel makes it, starts its LDDaemon at once with -p App.SetupManagerPort, the
    // port its view addresses the PC pages on. The daemon is played by a script in the -hld folder that notes its arguments.
    [Fact]
    public void SetupManagerStartsItsDaemonOnTheSetupManagerPort()
    {
        var c = Ioc.Default;
        var env = new LdEnvironment(null, ["G4.exe", "-hld", _dir]);
        var startProcess = new StartProcess(new(() => c.GetRequiredService<IPersistenceManager>()), new(() => c.GetRequiredService<IJobManager>()), env,
            new PathProvider(new(() => c.GetRequiredService<ILogProvider>()), new(() => c.GetRequiredService<IPersistenceManager>()), env));
        var (daemon, args) = (startProcess.ResolveHLDPath(), Path.Combine(_dir, "args.txt"));
        File.WriteAllText(daemon, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{args}'\n");
        File.SetUnixFileMode(daemon, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        using var setupManager = new ConfigManagerViewModel(c.GetRequiredService<IConnectionService>(), c.GetRequiredService<ILogProvider>(), startProcess,
            new CommandLineApp(env, startProcess, c.GetRequiredService<IJobManager>(), c.GetRequiredService<ILogProvider>()));
        var port = (ushort)App.GetProperty("SetupManagerPort")!.GetValue(null)!;
        Assert.True(setupManager.mHLDProcess!.WaitForExit(5000));
        Assert.Equal(["-p", $"{port}", "-r", startProcess.ResolveHLDResourcePath(), "-c", "DIRECT;0;800"], File.ReadAllLines(args));
        Assert.Equal($"http://127.0.0.1:{port}", setupManager.BaseUrl);
    }

    // Import SLMDL, past the file-list poll: MeterViewModel.CheckIfFileListReady holds WPF's MessageBox types (they cannot
    // load here), so the import's next steps are taken as ImportViewModel takes them: the daemon lists run.042 (3,000 bytes),
    // and the import's NewMeterModel streams it whole by its index; once nothing listens on the port, the download reports
    // a failure, which makes the import's result false.
    [Fact]
    public async Task SlmdlImportDownloadsTheListedFileWholeAndFailsWithNothingListening()
    {
        var data = string.Concat(Enumerable.Range(0, 3000).Select(i => (char)('a' + i % 26)));
        var (daemon, port, queries) = Play(q => q.StartsWith("/download?") ? data : q.Contains("getDataFileList")
            ? """{"DataFiles":[{"name":"run.041","size":10,"index":41,"startTime":0},{"name":"run.042","size":3000,"index":42,"startTime":1700000000}]}"""
            : """{"Success":true}""", "127.0.33.20");
        var connection = new Connection(new ConnectionParams { connectionType = ConnectionType.TCPIP, host = "127.0.33.20", port = port });
        await connection.Initialization;
        var meter = new NewMeterModel(connection, Ioc.Default.GetService<ILogProvider>()!);
        using var list = await meter.SendCommandAsync("/sdk?func=getDataFileList", "DataFiles");
        var file = list.Json!["DataFiles"]!.Single(f => (string?)f["name"] == "run.042");
        var errors = new List<LDError>();
        DownloadStatusUpdate progress = (_, _, error) => { errors.Add(error); return error == LDError.Success; };

        using var ldbin = new MemoryStream();
        await meter.StreamDownload((short)file["index"]!, (uint)file["size"]!, ldbin, progress);
        Assert.Equal(System.Text.Encoding.ASCII.GetBytes(data), ldbin.ToArray());
        lock (queries) Assert.Contains("/download?name=&path=0&index=42&size=3000&offset=0", queries);

        daemon.Stop();
        await meter.StreamDownload(42, 3000, new MemoryStream(), progress);
        Assert.Equal(LDError.CommunicationsError, errors[^1]);
    }

    // Import SLMDL: the daemon launched on the given port gets the folder; its empty file list ends the import unsuccessfully.
    [Fact]
    public async Task SlmdlImportReachesTheDaemonOnItsPort()
    {
        var (daemon, port, queries) = Play(q => q.Contains("startfilelistbuild") ? """{"Result":"Busy"}""" : """{"Success":true}""");
        try
        {
            var c = Ioc.Default;
            var type = App.Assembly.GetType("BrireTo.SelmeVex.G4.ViewModels.ImportViewModel")!; // internal
            var import = (BaseViewModel)Activator.CreateInstance(type, "Import", c.GetService<ILogProvider>(), c.GetService<IStartProcess>(),
                c.GetService<IPersistenceManager>(), null, c.GetService<CommandLineApp>(), c.GetService<KnownMeterReader>())!;
            import.IpAddress = "127.0.29.1";
            var folder = Directory.CreateDirectory(Path.Combine(_dir, "831C_10001.001")).FullName;

            Assert.False((await (Task<(bool, string)>)type.GetMethod("ImportFile")!.Invoke(import, [folder, (int)port])!).Item1);
            lock (queries) Assert.StartsWith($"/sdk?func=setfilepath&root=/&dirname={_dir.TrimStart('/')}", queries[0]);
            Assert.Equal($"http://127.0.29.1:{port}", import.BaseUrl);
        }
        finally { daemon.Stop(); }
    }
}
