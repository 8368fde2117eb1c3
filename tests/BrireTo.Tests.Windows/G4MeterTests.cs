/*
 * Tests G4 meter-side view models against a local HTTP listener posing as an 831C meter, and
 * checks the TCP connection entry's field validation. The file-list test installs its own service
 * provider on Ioc.Default and puts the saved one back afterwards. That is why the class shares the
 * "G4 Ioc" collection, whose classes run one after another.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.ObviRa.Models;
using BrireTo.SelmeVex.G4.ViewModels;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests.Windows;

[Collection("G4 Ioc")]
public class G4MeterTests
{
    // A meter on 127.0.0.1 answering each query with answer(path and query).
    static (HttpListener, ushort) FakeMeter(Func<string, string> answer)
    {
        // Binding to port 0 lets the OS choose a free port. The probe is then stopped so
        // HttpListener can take that port, which something else could claim in between.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var meter = new HttpListener();
        meter.Prefixes.Add($"http://127.0.0.1:{port}/");
        meter.Start();
        // Background serving loop: each request gets answer's text for its path and query, Latin-1
        // encoded, and its response is closed. The loop runs while the listener is listening.
        _ = Task.Run(async () =>
        {
            while (meter.IsListening)
            {
                var ctx = await meter.GetContextAsync();
                await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.Latin1.GetBytes(answer(ctx.Request.Url!.PathAndQuery)));
                ctx.Response.Close();
            }
        });
        return (meter, port);
    }

    // Meter tab: the tab's file listing (MeterViewModel.GetFileListing, ImportViewModel) starts with startfilelistbuild, dpath 2
    // for an 831C; a reply without success is an error (true). The rest of the tab cannot run here: MeterViewModel's
    // InitializeAsync (hence FactoryCreateAsync, the secure-session login and the status) and CheckIfFileListReady name
    // PresentationCore types (BitmapImage, MsgBox), and PresentationCore's module initializer fails on Linux when they JIT.
    [Fact]
    public async Task MeterTabStartsTheMetersFileList()
    {
        // Ioc.Default can be configured only once, so its private IServiceProvider field, found by
        // its type, is saved and cleared here and restored in finally.
        var field = typeof(Ioc).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Single(f => f.FieldType == typeof(IServiceProvider));
        var saved = field.GetValue(Ioc.Default);
        field.SetValue(Ioc.Default, null);
        var queries = new List<string>();
        var fail = false;
        var (meter, port) = FakeMeter(q =>
        {
            // Requests are handled on the listener's task, so the list is locked both here and
            // where it is read.
            lock (queries) queries.Add(q);
            // Setting fail switches the reply to one without Success, which StartBuildingFileList
            // must report as an error.
            return fail ? """{"Result":"Busy"}""" : """{"Result":"Success","Success":true}""";
        });
        try
        {
            var dir = Directory.CreateTempSubdirectory("g4meter").FullName;
            var env = new LdEnvironment(null, []);
            var paths = new PathProvider(dir, dir);
            var options = OptionsFileManager.GetInstance(new DataStore(Path.Combine(dir, "Options.json")), env);
            Ioc.Default.ConfigureServices(new ServiceCollection()
                .AddSingleton<ILdEnvironment>(env).AddSingleton<IPathProvider>(paths).AddSingleton<IDataStoreProvider>(new DataStoreProvider(paths))
                .AddSingleton<IPersistenceManager>(options).AddSingleton<ILogProvider>(new LogProvider(paths, options))
                .AddSingleton<IPlatformUtilities, NullPlatformUtilities>().AddSingleton<IDispatcherHelper, ServiceDispatcherHelper>()
                .AddSingleton<IHttpClientFactory>(new HttpClientFactoryPC(options)).AddSingleton<IAsyncConditional, AsyncConditional>()
                .AddSingleton<ICommonUtilities, CommonUtilities>().BuildServiceProvider());

            // The connection is described as an 831C at the fake meter's port. Its Initialization
            // is awaited before a meter model is built on it.
            var conn = new Connection(new ConnectionParams
            {
                host = "127.0.0.1", port = port, serialNumber = "10001", connectionType = ConnectionType.TCPIP, meterType = MeterType.M831C, id = 1,
                timeOutMS = 10000, hldVersion = "4.9.0",
                connectJsonObject = JObject.FromObject(new { ResultCode = 0, Status = new { sModel = "831C", sSerialNumber = "10001" } }),
            });
            await conn.Initialization;
            var model = new M831CMeterModel(conn, Ioc.Default.GetRequiredService<ICommonUtilities>());

            // A false result means no error. The fake must also have received startfilelistbuild
            // with dpath 2.
            Assert.False(await MeterViewModel.StartBuildingFileList(model));
            lock (queries) Assert.Contains("/sdk?func=startfilelistbuild&dpath=2", queries);
            fail = true;
            Assert.True(await MeterViewModel.StartBuildingFileList(model));
        }
        finally
        {
            meter.Stop();
            field.SetValue(Ioc.Default, saved);
        }
    }

    // Connections, TCP entry: the bound fields report their errors through IDataErrorInfo; host names and dotted
    // addresses pass, the port must be a number of at most 5 digits up to 65535.
    [Fact]
    public void TcpEntryValidatesHostAndPort()
    {
        // Only IpAddress is set. The indexer gives an empty string for a field without an error,
        // so the untouched port passes as well.
        var tcp = new TcpConnectionViewModel { IpAddress = "meter-1.local" };
        Assert.Equal(("", ""), (tcp["IpAddress"], tcp["Port"]));
        Assert.True(TcpConnectionViewModel.IpAddressHostNameValid("192.168.1.20"));
        Assert.False(TcpConnectionViewModel.IpAddressHostNameValid("meter 1"));
        Assert.True(TcpConnectionViewModel.PortNumValid("8080"));
        Assert.False(TcpConnectionViewModel.PortNumValid("80a"));

        tcp.IpAddress = "";
        Assert.NotEmpty(tcp["IpAddress"]);
        // These values are not a number, above 65535, and longer than 5 digits, and each must
        // produce an error.
        foreach (var bad in new[] { "http", "70000", "123456" })
        {
            tcp.Port = bad;
            Assert.NotEmpty(tcp["Port"]);
        }
    }
}
