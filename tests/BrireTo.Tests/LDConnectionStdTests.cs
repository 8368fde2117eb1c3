/*
 * Runs the connection layer against real loopback sockets, HTTP listeners, a named pipe and child
 * processes. It covers the JSON-over-TCP server and client, port allocation, the saved known-meter
 * list, HTTP device queries, the TCP, UDP, local and schedule monitors, the connection-server
 * supervisor, and helper-backed connections. Each test gets its own Home folder for options, logs
 * and the meter list. Tests that make HTTP calls first call UseIoc so the services that read
 * Ioc.Default find what they need. Events raised on background threads go into
 * BlockingCollections, and Wait reads them back in the order they arrived.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Services;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Monitors;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LDConnectionStd.Utilities;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests;

public class LDConnectionStdTests
{
    /// <summary>
    /// Returns the oldest item a background handler added. It throws TimeoutException after ten
    /// seconds, so a missing event fails the test instead of hanging it.
    /// </summary>
    private static T Wait<T>(BlockingCollection<T> items) =>
        items.TryTake(out var item, TimeSpan.FromSeconds(10)) ? item : throw new TimeoutException();

    [Fact]
    public void JsonTcpServerAndClientExchangeMessagesAndReportTheClose()
    {
        // Port 0 lets the OS pick a free port. The test reads the chosen port back from
        // server.Port after Start.
        using var server = new JsonTcpServer(0);
        var serverSide = new BlockingCollection<ILDMessageChannel<JObject>>();
        var atServer = new BlockingCollection<JObject>();
        // Runs once for each accepted client. Received is hooked before the greeting is sent, and
        // the channel reaches the test thread only after the greeting is queued.
        server.NewConnection += (_, channel) =>
        {
            channel.Received += (_, m) => atServer.Add(m);
            // The server greets a new client with the full device list, as the connection server does.
            channel.Send(new JObject { ["full"] = new JArray() });
            serverSide.Add(channel);
        };
        server.Start();

        var atClient = new BlockingCollection<JObject>();
        var closed = new ManualResetEventSlim();
        // The client takes its port as a task, so it can be built before the port is known. Here
        // the port is known already, so it is wrapped in a finished task.
        using var client = new JsonTcpClient("127.0.0.1", Task.FromResult(server.Port));
        client.Received += (_, m) => atClient.Add(m);
        client.Disconnected += (_, _) => closed.Set();

        // The greeting has to be the first message the client sees, ahead of anything the test
        // later sends on the server side.
        Assert.NotNull(Wait(atClient)["full"]);
        var channel = Wait(serverSide);
        // Two sends in a row have to arrive as two separate messages in the same order. This
        // checks that adjacent objects are framed apart on the stream.
        channel.Send(new JObject { ["added"] = new JArray(new JObject { ["SerialNumber"] = "12345" }) });
        channel.Send(new JObject { ["removed"] = new JArray(new JObject { ["SerialNumber"] = "12345" }) });
        Assert.Equal("12345", (string)Wait(atClient)["added"][0]["SerialNumber"]);
        Assert.NotNull(Wait(atClient)["removed"]);

        // Checks the other direction: client sends are raised on the server-side channel, which
        // the test captured through NewConnection.
        client.Send(new JObject { ["registerForExit"] = 4242 });
        client.Send(new JObject { ["exportRequested"] = new JObject { ["ExportCsv"] = true } });
        Assert.Equal(4242, (int)Wait(atServer)["registerForExit"]);
        Assert.True((bool)Wait(atServer)["exportRequested"]["ExportCsv"]);

        // Disposing the server closes the link from the far end. The client has to raise
        // Disconnected, and after that a send has to throw instead of returning quietly.
        server.Dispose();
        Assert.True(closed.Wait(TimeSpan.FromSeconds(10)));
        Assert.Throws<ConnectionClosedException>(() => client.Send(new JObject()));
    }

    [Fact]
    public void JsonTcpClientSkipsLinesThatAreNotJsonObjects()
    {
        // A bare TcpListener plays the server so the test can write raw text that JsonTcpServer
        // would never send.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var atClient = new BlockingCollection<JObject>();
        using var client = new JsonTcpClient("127.0.0.1", (ushort)((IPEndPoint)listener.LocalEndpoint).Port);
        client.Received += (_, m) => atClient.Add(m);
        // Blocks until the client's connection attempt arrives, so the writer below talks to this
        // client.
        using var peer = listener.AcceptTcpClient();
        var writer = new StreamWriter(peer.GetStream()) { AutoFlush = true };
        // Three newline-ended lines: plain text, a JSON array, then an object. The first message
        // received has to be the object, so the client must keep reading after both bad lines.
        writer.Write("not json\n[1,2]\n{\"full\":[]}\n");
        Assert.NotNull(Wait(atClient)["full"]);
        // Stops the listener before the using declarations close the peer and the client.
        listener.Stop();
    }

    [Fact]
    public void JsonTcpClientWithoutServerReportsDisconnected()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Binding and releasing a listener gives a port number that nothing is listening on, so
        // the client's connect is refused.
        var port = (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var closed = new ManualResetEventSlim();
        // The port arrives 200 ms late, so the Disconnected handler below is attached before the
        // failed connect can be reported.
        using var client = new JsonTcpClient("127.0.0.1", Task.Delay(200).ContinueWith(_ => port));
        client.Disconnected += (_, _) => closed.Set();
        Assert.True(closed.Wait(TimeSpan.FromSeconds(10)));
        // After a refused connect, the client reports itself as not connected.
        Assert.False(client.IsConnected);
    }

    [Fact]
    public void PortProviderHandsOutFreePortsOnceAndTakesThemBack()
    {
        var provider = new PortProvider();
        using var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        var taken = (ushort)((IPEndPoint)busy.LocalEndpoint).Port;

        // The range starts at a port held by a live socket, so the provider has to skip it. The
        // port it hands out is then reserved inside the provider.
        var first = provider.GetNextAvailablePort(taken, (ushort)(taken + 50));
        Assert.NotEqual(taken, first);
        Assert.False(provider.IsPortAvailable(taken));
        // No socket holds first, yet it reads as unavailable because the provider handed it out.
        Assert.False(provider.IsPortAvailable(first));
        // A second request from the same start cannot get first back while it is still reserved.
        Assert.NotEqual(first, provider.GetNextAvailablePort(first, (ushort)(first + 50)));

        provider.ReturnPort(first);
        Assert.True(provider.IsPortAvailable(first));
        // Once returned, first is free and at the bottom of the range, so the next request from
        // that start gets it again.
        Assert.Equal(first, provider.GetNextAvailablePort(first, (ushort)(first + 50)));

        var named = provider.GetNamedPort(PortName.SetupManager);
        // A named port is stable: asking for the same name twice gives the same number.
        Assert.Equal(named, provider.GetNamedPort(PortName.SetupManager));
        provider.ReturnPort(named);
        // Returning a named port does not free it the way ReturnPort frees a port from
        // GetNextAvailablePort.
        Assert.False(provider.IsPortAvailable(named));
        // A one-port range, taken to taken, whose only port is held by a socket, leaves nothing to
        // hand out. That is reported as 0, not as an exception.
        Assert.Equal((ushort)0, provider.GetNextAvailablePort(taken, taken));
    }

    /// <summary>Options, logs and the known meter list of one test, in a temp folder.</summary>
    private sealed class Home : IDisposable
    {
        /// <summary>
        /// A fresh GUID for each instance keeps tests apart from each other and from leftovers of
        /// earlier runs.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), $"kml{Guid.NewGuid():N}");
        public readonly PathProvider Paths;
        public readonly OptionsFileManager Options;
        public readonly LogProvider Logs;
        public readonly DataStoreProvider Stores;

        public Home()
        {
            Paths = new PathProvider(Dir, Dir);
            // Options are saved to Options.json inside the folder, so values a test sets are read
            // by the log provider and the managers built from this instance.
            Options = OptionsFileManager.GetInstance(new DataStore(Path.Combine(Dir, "Options.json")), new LdEnvironment(null, Array.Empty<string>()));
            Logs = new LogProvider(Paths, Options);
            Stores = new DataStoreProvider(Paths);
        }

        /// <summary>
        /// Each call builds a new manager over the same files. Tests use this to check what an
        /// earlier manager saved.
        /// </summary>
        public KnownMeterManager Manager() => new(Options, Stores, Logs);
        public string ListFile => Paths.Misc("knownmeterlist.json");
        /// <summary>
        /// Deletes the folder recursively. Home is declared before the managers and listeners in
        /// each test, so those are disposed first.
        /// </summary>
        public void Dispose() => Directory.Delete(Dir, true);
    }

    [Fact]
    public void KnownMeterListAddsResolvesAndPersists()
    {
        using var home = new Home();
        int hostId, seenId;
        using (var manager = home.Manager())
        {
            // Registering the same host, port and flag twice gives the same id, so monitored
            // endpoints are not duplicated.
            hostId = manager.MonitorItem("127.0.0.2", 8080, false);
            Assert.Equal(hostId, manager.MonitorItem("127.0.0.2", 8080, false));
            // A discovered meter with the same type and serial also maps to a single entry.
            seenId = manager.AddDiscovered(MeterType.M831C, "10001");
            Assert.Equal(seenId, manager.AddDiscovered(MeterType.M831C, "10001"));
            // Resolve fills in type and serial on an existing entry and keeps that entry's id. The
            // reread below finds the host entry under serial 20002.
            Assert.Equal(hostId, manager.Resolve(hostId, MeterType.M831, "20002"));
            // An id in use is replaced by a free one; a free id asked for is kept.
            Assert.NotEqual(hostId, manager.CreateEntry(MeterType.M831, "30003", hostId).Id);
            Assert.Equal(99, manager.CreateEntry(MeterType.M831, "30003", 99).Id);
            // A hidden non-fixed meter is no longer reported. The reread shows the hidden flag is
            // saved.
            manager.HideItem(seenId);
            Assert.False(manager.ShouldReportNonFixedSite(MeterType.M831C, "10001"));
        }

        // A second manager over the same files checks what the first one wrote when it was
        // disposed.
        using (var reread = home.Manager())
        {
            Assert.Equal("20002", reread.GetNonFixedSite(MeterType.M831, "20002").SerialNumber);
            Assert.Equal(hostId, reread.GetNonFixedSite(MeterType.M831, "20002").Id);
            Assert.True(reread.GetEntry(seenId).Hidden);
            // Only one endpoint is listed despite two MonitorItem calls, and it has to equal one
            // built from the same host, port and flag.
            Assert.Equal(new EndpointEntry("127.0.0.2", 8080, false), Assert.Single(reread.GetMonitoredEndpoints()));
            // ForgetItem removes the entry outright, unlike HideItem. The third manager finds
            // nothing under that id.
            reread.ForgetItem(hostId);
        }
        using (var reread = home.Manager())
        {
            Assert.Null(reread.GetEntry(hostId));
        }
    }

    [Fact]
    public void KnownMeterListRepairsACutOffFileAndDropsStaleEntries()
    {
        using var home = new Home();
        // Entries not seen for more than one month are treated as stale when the list loads.
        home.Options.Set("Options", "HistoryTimeoutMonths", 1);
        // Seconds from SlmConstants.Epoch to local now minus the given days. Ago(40) is 40 ×
        // 86,400 = 3,456,000 seconds less than Ago(0).
        long Ago(int days) => (long)(DateTime.Now.AddDays(-days) - SlmConstants.Epoch).TotalSeconds;
        // The list file sits under the Misc path, whose folder a fresh Home does not yet have.
        Directory.CreateDirectory(Path.GetDirectoryName(home.ListFile)!);
        // Cut off after the second entry; the 40-day-old one is past a month, the 10-day-old one is not.
        File.WriteAllText(home.ListFile, $"[{{\"Id\":1,\"SerialNumber\":\"1\",\"LastSeen\":{Ago(40)}}},{{\"Id\":1,\"SerialNumber\":\"2\",\"LastSeen\":{Ago(10)}}},");

        using (var manager = home.Manager())
        {
            // The array has no closing bracket, so loading reports a parse problem instead of
            // failing.
            Assert.True(manager.HadParseIssue);
            // Both entries in the cut-off text are read. Serial 1, last seen 40 days ago, is past
            // the one-month limit and dropped; serial 2, 10 days ago, is kept.
            var kept = Assert.Single(manager.GetEntries());
            Assert.Equal("2", kept.SerialNumber);
            // Writes the repaired list back in place of the broken file.
            manager.SerializeItems();
        }
        // The unreadable original is kept beside the list as a single knownmeterlist-*.recovery
        // file.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(home.ListFile)!, "knownmeterlist-*.recovery"));
        // The rewritten list parses as a JSON array holding only the kept entry.
        Assert.Single(Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(home.ListFile)));
    }

    /// <summary>
    /// Reports the network as up with loopback as the only broadcast address, so the monitors scan
    /// and broadcast on this machine only.
    /// </summary>
    private sealed class Loopback : INetworkStatusInfo
    {
        public bool IsNetworkAvailable => true;
        public IEnumerable<IPAddress> AvailableBroadcastAddresses => [IPAddress.Loopback];
    }

    /// <summary>
    /// Serializes setup of the shared Ioc.Default container across tests that may run at the same
    /// time.
    /// </summary>
    private static readonly object IocLock = new();

    /// <summary>DeviceInfoQueryService takes its HTTP handler from Ioc.Default, LDEnvironmentLegacy its environment.</summary>
    internal static void UseIoc(IPersistenceManager options)
    {
        lock (IocLock)
        {
            try
            {
                // Ioc.Default takes a single configuration per process. When this throws, the
                // container set up by an earlier test stays, with that test's options object
                // registered, not this one.
                Ioc.Default.ConfigureServices(new ServiceCollection()
                    .AddSingleton<IHttpClientFactory>(new HttpClientFactoryPC(options))
                    .AddSingleton<IPersistenceManager>(options)
                    .AddSingleton<ILdEnvironment>(new LdEnvironment(null, Array.Empty<string>()))
                    .AddSingleton<IDispatcherHelper>(new ServiceDispatcherHelper())
                    .BuildServiceProvider());
            }
            catch (InvalidOperationException)
            {
                // Already set up by an earlier test.
            }
        }
    }

    /// <summary>An HTTP listener on a free loopback port playing a meter: each request's query gets the given answer.</summary>
    internal static (HttpListener, ushort) FakeMeter(Func<string, string> answer, ushort port = 0)
    {
        if (port == 0)
        {
            // HttpListener needs an explicit port. A TcpListener briefly binds port 0 to learn a
            // free one and releases it for the HTTP prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var meter = new HttpListener();
        // The prefix needs the trailing slash. Every path and query on this host and port reaches
        // the answer function.
        meter.Prefixes.Add($"http://127.0.0.1:{port}/");
        meter.Start();
        // Serves one request at a time on a background task. After Stop, IsListening goes false or
        // GetContextAsync throws, and either one ends the loop.
        _ = Task.Run(async () =>
        {
            while (meter.IsListening)
            {
                var ctx = await meter.GetContextAsync();
                // Latin1 maps each character to one byte. A body built from bytes with Latin1, as
                // the zip tests do, is sent back byte for byte.
                await ctx.Response.OutputStream.WriteAsync(System.Text.Encoding.Latin1.GetBytes(answer(ctx.Request.Url!.PathAndQuery)));
                // Closing the response ends the body, so the client's read finishes.
                ctx.Response.Close();
            }
        });
        return (meter, port);
    }

    [Fact]
    public async Task DeviceInfoQueriesAMeterOverHttp()
    {
        using var home = new Home();
        UseIoc(home.Options);
        var setTries = 0;
        string? setQuery = null;
        // Routes by substring, checked in order: model tag, page status, properties. Anything else
        // is taken to be the clock set.
        var (meter, port) = FakeMeter(query =>
        {
            if (query.Contains("tag=MODL")) return "no model here";
            if (query.Contains("getpagestatus")) return "{\"ResultCode\":0,\"Status\":{\"model\":\"LxT\"}}";
            if (query.Contains("getproperties")) return $"{{\"ResultCode\":0,\"query\":\"{query}\"}}";
            setQuery = query;
            // The first set answer is Busy and later ones are Success. A Success result alongside
            // setTries of 2 shows the service retried once after Busy.
            return ++setTries == 1 ? "{\"ResultName\":\"Busy\"}" : "{\"ResultName\":\"Success\"}";
        });
        var endpoint = $"127.0.0.1:{port}";
        var query = new DeviceInfoQueryService();

        // The model tag does not parse, so the type comes from the status reply.
        Assert.Equal(MeterType.LxT, await query.GetMeterType(endpoint));
        // A measurement properties request carries subset=meas in its query, which the fake meter
        // echoes back.
        Assert.Contains("subset=meas", (string)(await query.GetProperties(endpoint, false, PropertyType.Measurement, true))["query"]!);
        // A request that got through records a round-trip time under that endpoint's key.
        Assert.True(query.RoundTripMilliseconds.ContainsKey(endpoint));
        Assert.Equal("Success", (string)(await query.SetMeterTime(endpoint, false, 1234))["ResultName"]!);
        // The time 1234 passed to SetMeterTime shows up at the end of the query as value=1,234000.
        Assert.Equal((2, true), (setTries, setQuery!.EndsWith("value=1,234000")));

        meter.Stop();
        // With the meter gone, the type lookup falls back to SENTRY instead of throwing.
        Assert.Equal(MeterType.SENTRY, await query.GetMeterType(endpoint));
    }

    /// <summary>The context of a UI thread that is blocked: work posted to it never runs.</summary>
    private sealed class BlockedContext : SynchronizationContext
    {
        /// <summary>
        /// Drops every callback. Code that resumes on the captured context would never continue, so
        /// Connect returns only if it does not depend on this context.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public async Task TcpMonitorFindsAndLosesAMeterOnLoopback()
    {
        using var home = new Home();
        UseIoc(home.Options);
        // Shortens the period between scans so the monitor finds and loses the meter within the
        // Wait timeouts.
        home.Options.Set("Options", "ScanPeriod", 1);
        // The status reply supplies model, serial and firmware. Every other request gets
        // ResultCode 1.
        var (meter, port) = FakeMeter(query => query.Contains("getpagestatus")
            ? "{\"ResultCode\":0,\"Status\":{\"sModel\":\"831C\",\"sSerialNumber\":\"10001\",\"fw_ver\":\"4.1.0\"}}"
            : "{\"ResultCode\":1}");

        using var manager = home.Manager();
        // The endpoint goes into the known-meter list, which is where the TCP monitor gets the
        // endpoints it scans.
        var id = manager.MonitorItem("127.0.0.1", port, false);
        using var monitor = new TcpMonitor(manager, home.Logs, new Loopback(), new DeviceInfoQueryService());
        var found = new BlockingCollection<ConnectionEventArgs>();
        var lost = new BlockingCollection<ConnectionEventArgs>();
        monitor.DeviceFound += (_, e) => found.Add(e);
        monitor.DeviceLost += (_, e) => { lost.Add(e); return Task.CompletedTask; };
        await monitor.StartMonitoring();

        var device = Wait(found).Connection;
        // The found connection carries the serial and type from the status reply and the id of the
        // list entry registered above.
        Assert.Equal(("10001", MeterType.M831C, id), (device.SerialNumber, device.MeterType, device.Id));
        // The monitor writes the type it learned back into the list entry.
        Assert.Equal(MeterType.M831C, manager.GetEntry(id).Type);

        // Connect() from a UI-like thread, whose context runs nothing while the call blocks it, still returns.
        var connected = new TaskCompletionSource<bool>();
        // A separate thread gets the blocked context, so the test's own awaits are unaffected.
        new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new BlockedContext());
            connected.SetResult(device.Connect().Success);
        }) { IsBackground = true }.Start();
        Assert.True(await connected.Task.WaitAsync(TimeSpan.FromSeconds(20)));

        meter.Stop();
        // Once the meter stops answering, a later scan raises DeviceLost for the same serial.
        Assert.Equal("10001", Wait(lost).Connection.SerialNumber);

        // A found fixed-site meter that no longer answers the user-field read: the scheduled handler still runs for it.
        home.Options.Set("Options", "PushNicknameToUserField", true);
        var (site, sitePort) = FakeMeter(query => query.Contains("getpagestatus")
            ? "{\"ResultCode\":0,\"Status\":{\"sModel\":\"831C\",\"sSerialNumber\":\"10002\",\"fw_ver\":\"4.1.0\"}}"
            : "{\"ResultCode\":1}");
        // Added while monitoring is running. The fixed-site flag and nickname go into the list,
        // and the monitor finds the meter without a restart.
        manager.MonitorItem("127.0.0.1", sitePort, false, fixedSite: true, nickname: "north gate");
        var fixedDevice = Wait(found).Connection;
        // Monitoring stops before the meter goes silent, so no scan can report it lost.
        // ScheduleTrigger must still pass it to the handler even though the user-field read now
        // fails.
        await monitor.StopMonitoring();
        site.Stop();
        var handled = new ConcurrentBag<ILDConnection>();
        await monitor.ScheduleTrigger(c => { handled.Add(c); return Task.CompletedTask; });
        Assert.Contains(fixedDevice, handled);
    }

    [Fact]
    public async Task StartProcessKeepsBlankLinesAndWhatFollowsThemOnBothStreams()
    {
        using var home = new Home();
        // The job manager factory returns null, so this run must get through without it.
        var start = new StartProcess(new Lazy<IPersistenceManager>(home.Options), new Lazy<IJobManager>(() => null!), new LdEnvironment(null, Array.Empty<string>()), home.Paths);
        // stdout gets "a", a blank line and "b". stderr gets "c" and a blank line, then "d" after
        // a 0.3 s pause, so output that arrives late has to be read too.
        var result = await start.RunProcessAsync("sh", "-c \"echo a; echo; echo b; echo c >&2; echo >&2; sleep 0.3; echo d >&2\"");
        // Carriage returns are removed before comparing, so the check holds whatever line endings
        // the streams use.
        Assert.Equal((0, "a\n\nb\n", "c\n\nd\n"), (result.ExitCode, result.Output!.Replace("\r", ""), result.Error!.Replace("\r", "")));
    }

    [Fact]
    public void SupervisorRestartsTheConnectionServerOnlyWhileAutoRestartIsOn()
    {
        using var home = new Home();
        // A JsonTcpServer plays the connection server. Each client is expected to register itself
        // with its process id.
        using var server = new JsonTcpServer(0);
        var registered = new BlockingCollection<(int, ILDMessageChannel<JObject>)>();
        // Records the id and channel from every registerForExit message, on every connection the
        // server accepts.
        server.NewConnection += (_, channel) => channel.Received += (_, m) =>
        {
            if (m["registerForExit"] != null) registered.Add(((int)m["registerForExit"]!, channel));
        };
        server.Start();

        // Plays the running server's singleton pipe: "ping" is answered with the channel port.
        using var stop = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                // One pipe instance serves each client in turn. A new instance is made for the
                // next ping after the previous client is done.
                using var pipe = new NamedPipeServerStream("JalbeLix_singleton", PipeDirection.InOut, 4);
                await pipe.WaitForConnectionAsync(stop.Token);
                var reader = new StreamReader(pipe);
                // Only a "ping" line gets an answer, and the answer is the TCP port the supervisor
                // should connect to.
                if (await reader.ReadLineAsync() == "ping")
                {
                    var writer = new StreamWriter(pipe) { AutoFlush = true };
                    await writer.WriteLineAsync(server.Port.ToString());
                }
            }
        });

        using var service = new ConnectionService(home.Logs);
        var supervisor = new ConnectionServerSupervisor(service, home.Logs);
        // The supervisor finds the server through the pipe, connects, and registers with this
        // process's id.
        supervisor.StartUpConnectionServer();
        var (pid, first) = Wait(registered);
        Assert.Equal(Environment.ProcessId, pid);

        // Dropping the server-side channel looks like a server failure to the supervisor, so it
        // has to reconnect on a new channel.
        first.Dispose();
        var (_, second) = Wait(registered);
        Assert.NotSame(first, second);

        // With auto-restart off, dropping the channel leads to no new registration within three
        // seconds.
        supervisor.ShouldAutoRestart = false;
        second.Dispose();
        Assert.False(registered.TryTake(out _, TimeSpan.FromSeconds(3)));
        // Ends the pipe loop once the test no longer needs it.
        stop.Cancel();
    }

    /// <summary>Plays the HLD launcher: records each launch and starts a process that stays until killed.</summary>
    private sealed class FakeHld : IStartProcess
    {
        /// <summary>
        /// Records the arguments of each helper launch in order, so tests can wait for launches and
        /// count them.
        /// </summary>
        public readonly BlockingCollection<string> Launches = new();
        /// <summary>
        /// Runs before the launch is recorded. Whatever it sets up, such as the fake meter, exists
        /// by the time the test sees the launch.
        /// </summary>
        public Action<string>? OnLaunch;
        public bool CanLaunchPoseidonViewer => false;
        public string ResolveHLDPath() => "/bin/sleep";
        public string ResolveHLDResourcePath() => "";
        public string ResolveHLDLocalePath() => "";
        /// <summary>
        /// The local helper version that RemoteResourceCache compares a meter's firmware against.
        /// </summary>
        public string GetLocalHLDVersion() => "4.91";
        public Process LaunchLDDaemon(string daemonPath, string daemonArgs, bool isDebug = false, bool showWindow = false, string logKey = null)
        {
            OnLaunch?.Invoke(daemonArgs);
            Launches.Add(daemonArgs);
            // Ignores the given path and starts a real process that stays up long enough to be
            // killed, so exit handling runs for real.
            return Process.Start("sleep", "60");
        }
        public Process LaunchPoseidonRemoteView(ushort port, long windowHandle, string title) => throw new NotSupportedException();
        public string GetPoseidonRemoteViewVersion() => "";
    }

    /// <summary>
    /// Accepts every process without tracking it.
    /// </summary>
    private sealed class NoJobs : IJobManager
    {
        public bool AddProcess(IntPtr processHandle) => true;
        public bool AddProcess(int processId) => true;
        public void Dispose() { }
    }

    [Fact]
    public async Task UdpMonitorRaisesDeviceFoundForAMeterAnsweringItsProbe()
    {
        using var home = new Home();
        UseIoc(home.Options);
        // The discovery port (3890) and the meter's HTTP port after discovery (80, security off) are constants
        // with no setting; the broadcast addresses come from INetworkStatusInfo, here loopback only.
        using var meterUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 3890));
        var (meter, _) = FakeMeter(_ => "{\"ResultCode\":0,\"Status\":{}}", 80);
        using var manager = home.Manager();
        using var monitor = new UdpMonitor(manager, new Loopback(), new DeviceInfoQueryService(), new PlatformInfo());
        var found = new BlockingCollection<ConnectionEventArgs>();
        var lost = new BlockingCollection<ConnectionEventArgs>();
        // The user hides the meter while it is still being added: it is lost once the add is done.
        monitor.DeviceFound += (_, e) => { found.Add(e); Task.Run(() => manager.HideItem(e.Connection.Id)).Wait(2000); };
        monitor.DeviceLost += (_, e) => { lost.Add(e); return Task.CompletedTask; };
        // Stopping a monitor that was never started returns at once.
        await monitor.StopMonitoring().WaitAsync(TimeSpan.FromSeconds(10));
        await monitor.StartMonitoring();

        // The first broadcast reaches the fake meter's socket on loopback.
        var probe = await meterUdp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("LDHVM", System.Text.Encoding.ASCII.GetString(probe.Buffer));
        // Newline-separated fields. The test expects serial 10001, model 831C and firmware 4.1.0
        // to be read from them, with the host taken from the sender's address.
        var announcement = System.Text.Encoding.UTF8.GetBytes("10001\nmeter\n831C\n0\n4.1.0\n");
        // Replies to the probe's source, which is the monitor's own UDP socket.
        await meterUdp.SendAsync(announcement, announcement.Length, probe.RemoteEndPoint);

        var device = Wait(found).Connection;
        Assert.Equal(("10001", MeterType.M831C, "127.0.0.1", "4.1.0"), (device.SerialNumber, device.MeterType, device.Host, device.FirmwareVersion));
        // A discovered meter is saved as a non-fixed site under the id of the found connection.
        Assert.Equal(device.Id, manager.GetNonFixedSite(MeterType.M831C, "10001").Id);
        // The hide during DeviceFound leads to DeviceLost for the same connection object.
        Assert.Same(device, Wait(lost).Connection);

        // After the broadcast at 5 s (the next is at 30 s), unhiding the meter probes it at once.
        await meterUdp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        manager.UnhideItem(device.Id);
        probe = await meterUdp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal("LDHVM", System.Text.Encoding.ASCII.GetString(probe.Buffer));

        // Forgetting it probes it too, but it no longer listens: Windows reports that on the next receive, and
        // IP_RECVERR has Linux do the same. Its announcement from another port is still read after that error.
        var socket = ((UdpClient)typeof(UdpMonitor).GetField("_server", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(monitor)!).Client;
        if (OperatingSystem.IsLinux()) socket.SetRawSocketOption(0, 11, BitConverter.GetBytes(1));
        meterUdp.Dispose();
        // Closing the meter's socket and then forgetting the meter makes the monitor probe a port
        // where nothing listens.
        manager.ForgetItem(device.Id);
        using var meterUdp2 = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Sent from a new ephemeral port to the monitor's socket. The monitor has to keep reading
        // after the receive error.
        await meterUdp2.SendAsync(announcement, announcement.Length, probe.RemoteEndPoint);
        // Forgetting removed the list entry, so the announcement adds the meter again. The hiding
        // handler then makes it lost once more.
        device = Wait(found).Connection;
        Assert.Equal("10001", device.SerialNumber);
        Assert.Same(device, Wait(lost).Connection);
        await monitor.StopMonitoring().WaitAsync(TimeSpan.FromSeconds(10));

        // A disposed monitor no longer reacts to the list: hiding the meter is not an error.
        monitor.Dispose();
        manager.HideItem(device.Id);
        meter.Stop();
    }

    [Fact]
    public async Task LocalMonitorConnectsAnAttachedMeterThroughItsHelperAndLosesItOnDetach()
    {
        using var home = new Home();
        UseIoc(home.Options);
        var hld = new FakeHld();
        HttpListener? meter = null;
        // The helper serves the meter on the port the factory wrote into its arguments.
        hld.OnLaunch = args => meter = FakeMeter(_ => "{\"ResultCode\":0,\"Status\":{\"fw_ver\":\"2.1.0 \"}}",
            ushort.Parse(System.Text.RegularExpressions.Regex.Match(args, @"-p (\d+) -d").Groups[1].Value)).Item1;
        var detector = new FakeDetector();
        using var manager = home.Manager();
        // The meter is known in the list as a Spartan with serial 77.
        var entry = manager.GetEntry(manager.AddDiscovered(MeterType.Spartan, "77"));
        using var monitor = new LocalMonitor(manager, detector, new BrireTo.SDK.BraviRa.Services.DaemonFactory(new PortProvider(), new NoJobs(), hld));
        var found = new BlockingCollection<ConnectionEventArgs>();
        var lost = new BlockingCollection<ConnectionEventArgs>();
        var throwOnFound = false;
        monitor.DeviceFound += (_, e) => { found.Add(e); if (throwOnFound) throw new InvalidOperationException("listener"); };
        monitor.DeviceLost += (_, e) => { lost.Add(e); return Task.CompletedTask; };
        Assert.True(await monitor.StartMonitoring());

        detector.Attach(entry);
        var device = Wait(found).Connection;
        // Attaching the meter launches the helper once, with arguments that name the connection by
        // the meter's serial.
        Assert.Contains("-c \"USB;S77M", Wait(hld.Launches));
        // The trailing space in the firmware reply is trimmed, and the connection talks to the
        // helper on loopback.
        Assert.Equal(("77", "2.1.0", "127.0.0.1"), (device.SerialNumber, device.FirmwareVersion, device.Host));

        detector.Detach(entry);
        // Detaching gives DeviceLost for the same connection object that was found.
        Assert.Same(device, Wait(lost).Connection);
        // Stops the fake meter of the first helper before the next attach launches another one.
        meter!.Stop();

        // A listener that throws uses up a try and waits before the next one: found is raised once, not over and over.
        throwOnFound = true;
        detector.Attach(entry);
        device = Wait(found).Connection;
        Wait(hld.Launches);
        // Two seconds without a second DeviceFound shows that a throwing listener does not cause
        // found to be raised again at once.
        Thread.Sleep(2000);
        Assert.Empty(found);
        detector.Detach(entry);
        Assert.Same(device, Wait(lost).Connection);
        // Stops the fake meter that the second helper launch started.
        meter!.Stop();
    }

    /// <summary>A monitor whose scheduled run holds its thread until the gate opens.</summary>
    private sealed class GatedMonitor : IMonitor
    {
        /// <summary>
        /// Each scheduled run adds an item here. ScheduleTrigger then blocks its caller on Gate
        /// until the test opens it.
        /// </summary>
        public readonly BlockingCollection<int> Runs = new();
        public readonly ManualResetEventSlim Gate = new();
        public event EventHandler<ConnectionEventArgs>? DeviceFound;
        public event BrireTo.SDK.LorvaDex.Utilities.AsyncEventHandler<ConnectionEventArgs>? DeviceLost;
        public ConnectionType ConnectionType => ConnectionType.USB;
        public BrireTo.SDK.LorvaDex.Core.LogType Logging => BrireTo.SDK.LorvaDex.Core.LogType.GeneralLog;
        public Task<bool> StartMonitoring() => Task.FromResult(true);
        public Task StopMonitoring() => Task.CompletedTask;
        public Task ScheduleTrigger(Func<ILDConnection, Task> handler) { Runs.Add(1); Gate.Wait(); return Task.CompletedTask; }
        public void Dispose() { }
    }

    [Fact]
    public async Task ScheduleMonitorWaitsForARunningSyncBeforeItReschedules()
    {
        using var home = new Home();
        using var manager = home.Manager();
        // Not in the last seconds of a minute, so the sync set for the next minute comes from the timer.
        while (DateTime.Now.Second > 55) Thread.Sleep(1000);
        home.Options.Set("Options", "SyncOnTimeOfDay", true);
        home.Options.Set("Options", "SyncMeterTime", true);
        // Minutes since midnight plus one, so the sync falls in the next minute. For example, at
        // 10:30:20 this sets 631.
        home.Options.Set("Options", "SyncTimeTotalMinutes", (int)DateTime.Now.TimeOfDay.TotalMinutes + 1);
        var monitor = new GatedMonitor();
        using var schedule = new ScheduleMonitor([monitor], manager, home.Logs, new DeviceInfoQueryService());
        // Up to seventy seconds: the sync minute starts within about a minute.
        Assert.True(monitor.Runs.TryTake(out _, TimeSpan.FromSeconds(70)));

        // A time a minute ago reschedules and syncs at once, but only after the running sync is done.
        home.Options.Set("Options", "SyncTimeTotalMinutes", (int)DateTime.Now.TimeOfDay.TotalMinutes - 1);
        // Reloading the options tells the schedule about the new time.
        await home.Options.RefreshOptions();
        // The first run is still held on the gate, so no second run may start within two seconds.
        Assert.False(monitor.Runs.TryTake(out _, TimeSpan.FromSeconds(2)));
        monitor.Gate.Set();
        // Once the held run returns, the rescheduled sync runs.
        Wait(monitor.Runs);

        // Once disposed, a changed time starts no clock and no sync.
        schedule.Dispose();
        home.Options.Set("Options", "SyncTimeTotalMinutes", (int)DateTime.Now.TimeOfDay.TotalMinutes - 2);
        await home.Options.RefreshOptions();
        Assert.False(monitor.Runs.TryTake(out _, TimeSpan.FromSeconds(2)));
    }

    [Fact]
    public async Task ScheduleMonitorLeavesTheClockOfAMeterSyncedByNtp()
    {
        using var home = new Home();
        UseIoc(home.Options);
        home.Options.Set("Options", "ScanPeriod", 1);
        var sets = new BlockingCollection<string>();
        // The meter's clock is far off, but it reports NTP sync (0x4000) and not GPS sync.
        var (meter, port) = FakeMeter(query =>
        {
            // Records every property set, so a clock change would show up here.
            if (query.Contains("setproperty")) sets.Add(query);
            return query.Contains("getpagestatus")
                ? "{\"ResultCode\":0,\"Status\":{\"sModel\":\"831C\",\"sSerialNumber\":\"10001\",\"fw_ver\":\"4.1.0\",\"indicators\":16384}}"
                : "{\"ResultCode\":0,\"SysProperties\":{}}";
        });
        using var manager = home.Manager();
        manager.MonitorItem("127.0.0.1", port, false);
        using var tcp = new TcpMonitor(manager, home.Logs, new Loopback(), new DeviceInfoQueryService());
        var found = new BlockingCollection<ConnectionEventArgs>();
        tcp.DeviceFound += (_, e) => found.Add(e);
        await tcp.StartMonitoring();
        // The schedule below is built only after the TCP monitor has found the meter.
        Wait(found);

        // A sync time a minute ago syncs at once.
        home.Options.Set("Options", "SyncOnTimeOfDay", true);
        home.Options.Set("Options", "SyncMeterTime", true);
        home.Options.Set("Options", "SyncTimeTotalMinutes", (int)DateTime.Now.TimeOfDay.TotalMinutes - 1);
        // Built after the options are set, so its first schedule already uses a time a minute in
        // the past.
        using var schedule = new ScheduleMonitor([tcp], manager, home.Logs, new DeviceInfoQueryService());
        // Five seconds with no setproperty request: the meter's clock is left alone.
        Assert.False(sets.TryTake(out _, TimeSpan.FromSeconds(5)));
        await tcp.StopMonitoring();
        meter.Stop();
    }

    [Fact]
    public async Task SecureLdConnectionOnTheSecureDefaultPortKeepsThatPortInItsUrl()
    {
        using var home = new Home();
        UseIoc(home.Options);
        // An LD connection speaks http even when secure, so port 443 is not its protocol's default.
        using var conn = await Connection.FactoryCreateAsync(new ConnectionParams
        {
            connectionType = ConnectionType.LD, meterType = MeterType.Spartan, serialNumber = "77",
            host = "127.0.0.1", port = SlmConstants.DefaultSecurePort, useSecure = true, isSslCapable = true,
        });
        // The secure default port stays explicit in the URL and in the HTTP client's base address,
        // even though the scheme is http.
        Assert.Equal(("http://127.0.0.1:443", 443), (conn.BaseUrl, conn.Client!.BaseAddress!.Port));
    }

    [Fact]
    public async Task DaemonConnectionRelaunchesItsHelperUntilTheLimitThenDiesCompletely()
    {
        using var home = new Home();
        UseIoc(home.Options);
        var hld = new FakeHld();
        // Creating the connection launches the helper once with the given path and arguments.
        using var conn = await DaemonConnection.FactoryCreateAsync(hld, new ConnectionParams
        {
            connectionType = ConnectionType.USB, meterType = MeterType.Spartan, serialNumber = "77",
            host = "127.0.0.1", port = 1, daemonPath = hld.ResolveHLDPath(), daemonArgs = "-p 1 -d 0",
        });
        var died = new ManualResetEventSlim();
        // Attached before any kill, so the final exhaustion cannot be missed.
        conn.DiedCompletely += (_, _) => died.Set();
        Assert.Equal("-p 1 -d 0", Wait(hld.Launches));

        // Each unexpected exit relaunches the helper with the same arguments, five times over the connection's life.
        for (int i = 0; i < 5; i++)
        {
            // Kept so the loop can tell when a new helper has replaced the killed one.
            var killed = conn.Daemon;
            conn.Kill();
            // Each kill is followed by a relaunch with unchanged arguments.
            Assert.Equal("-p 1 -d 0", Wait(hld.Launches));
            // The relaunched helper is in place (and its exit watched) a moment after the launch.
            Assert.True(SpinWait.SpinUntil(() => conn.Daemon != killed && conn.Daemon != null, 10000));
            Thread.Sleep(100);
        }
        // A sixth kill is past the five relaunches. No launch follows, DiedCompletely fires, and
        // Daemon is cleared.
        conn.Kill();
        Assert.True(died.Wait(TimeSpan.FromSeconds(10)));
        Assert.Null(conn.Daemon);
        Assert.Empty(hld.Launches);
    }

    [Fact]
    public async Task RemoteResourceCacheDownloadsAResourcePackOnceAndServesItFromTheCache()
    {
        using var home = new Home();
        UseIoc(home.Options);
        // A zip holding strings.txt with the text "pack". leaveOpen keeps the MemoryStream usable
        // once the archive is disposed and has written its directory.
        var zip = new MemoryStream();
        using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry("strings.txt").Open()))
            writer.Write("pack");
        var downloads = new List<string>();
        // Records each request path and serves the zip bytes through the Latin1 round trip of
        // FakeMeter.
        var (server, port) = FakeMeter(query => { downloads.Add(query); return System.Text.Encoding.Latin1.GetString(zip.ToArray()); });
        var root = Path.Combine(home.Dir, "res");

        // A Phantom older than the local helper (4.91) and past its legacy threshold takes the meter's pack.
        string path = "";
        // Two separate caches over the same root. The second finds the folder the first extracted
        // and downloads nothing.
        for (int run = 0; run < 2; run++)
        {
            var cache = new RemoteResourceCache(new FakeHld()) { ResourceRoot = root };
            path = await cache.PrepResourceCacheIfNeeded($"http://127.0.0.1:{port}", MeterType.Phantom, "4.90");
            // A repeat call on the same cache returns the same folder.
            Assert.Equal(path, await cache.PrepResourceCacheIfNeeded($"http://127.0.0.1:{port}", MeterType.Phantom, "4.90"));
        }
        // One download across both caches and all four calls.
        Assert.Equal("/v2/sdk?func=download&type=11&filename=resource.zip", Assert.Single(downloads));
        Assert.Equal("pack", File.ReadAllText(Path.Combine(path, "strings.txt")));
        server.Stop();

        // A pack that fails to extract midway leaves no folder behind, so the next cache downloads it again.
        var bad = new MemoryStream();
        // Two entries share the name strings.txt, so extraction writes the first and then fails on
        // the second.
        using (var archive = new System.IO.Compression.ZipArchive(bad, System.IO.Compression.ZipArchiveMode.Create, true))
            foreach (var text in new[] { "half", "twice" })
                using (var writer = new StreamWriter(archive.CreateEntry("strings.txt").Open()))
                    writer.Write(text);
        // The first download gets the bad pack and the second gets the good one.
        var packs = new Queue<MemoryStream>([bad, zip]);
        var (retry, retryPort) = FakeMeter(_ => System.Text.Encoding.Latin1.GetString(packs.Dequeue().ToArray()));
        // The failed extraction returns the root itself instead of a pack folder. The new version
        // 4.90.1 needs its own folder apart from the one cached for 4.90.
        Assert.Equal(root, await new RemoteResourceCache(new FakeHld()) { ResourceRoot = root }.PrepResourceCacheIfNeeded($"http://127.0.0.1:{retryPort}", MeterType.Phantom, "4.90.1"));
        // A new cache finds no folder for this version, downloads again, and gets the good pack.
        path = await new RemoteResourceCache(new FakeHld()) { ResourceRoot = root }.PrepResourceCacheIfNeeded($"http://127.0.0.1:{retryPort}", MeterType.Phantom, "4.90.1");
        Assert.Equal("pack", File.ReadAllText(Path.Combine(path, "strings.txt")));
        retry.Stop();
    }
}
