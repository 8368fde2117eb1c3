/*
 * Runs RalmeNiaWorker against a fake connection server. A pipe loop answers each ping with a TCP
 * server's port, and registrations for exit are collected from that server. The worker is built
 * without its constructor in a private service container, and its private fields are filled by
 * reflection. The test then starts the worker and flips ConnServerAsService in Options.json. After
 * each refresh it checks that the supervisor stops auto-restart or starts the server again. The
 * original options file is restored at the end.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.CompilerServices;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using RalmeNia;
using Xunit;

namespace BrireTo.Tests.Windows;

public class RalmeNiaTests
{
    /// <summary>
    /// Every options file written here keeps AutoDownloadAsService off; only ConnServerAsService
    /// changes between writes.
    /// </summary>
    private static string Options(bool connServerAsService) =>
        new JObject { ["Options"] = new JObject { ["ConnServerAsService"] = connServerAsService, ["AutoDownloadAsService"] = false } }.ToString();

    // The test plays the connection server: it answers the supervisor's "ping" on the singleton pipe
    // with the port of a JsonTcpServer, where the started client registers for exit.
    // The worker gets the services its constructor registers, but not 009's JobManager: its kernel32
    // job object has no library off Windows, so the constructor itself cannot run here.
    [Fact]
    public async Task WorkerHasTheSupervisorStartTheServerAndFollowsTheOptionFile()
    {
        // Port 0 lets the system pick a free port, which is read back through server.Port.
        using var server = new JsonTcpServer(0);
        // The handler adds to a thread-safe collection, and the test waits on it with a timeout.
        var registered = new BlockingCollection<int>();
        // Each connection gets its own handler; messages without registerForExit are ignored.
        server.NewConnection += (_, channel) => channel.Received += (_, m) =>
        {
            if (m["registerForExit"] is JToken pid)
                registered.Add((int)pid);
        };
        server.Start();
        using var stop = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                // A new pipe instance serves each connection and is disposed after one
                // ping-and-reply, so later pings are also answered.
                using var pipe = new NamedPipeServerStream(LDProcessService.ConnectionServerName + "_singleton", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                // Cancelling stop makes this wait throw, which ends the loop.
                await pipe.WaitForConnectionAsync(stop.Token);
                using var reader = new StreamReader(pipe);
                using var writer = new StreamWriter(pipe) { AutoFlush = true };
                await reader.ReadLineAsync();
                await writer.WriteLineAsync(server.Port.ToString());
            }
        });

        // A private Ioc keeps this test off Ioc.Default.
        var ioc = new Ioc();
        var services = new ServiceCollection();
        services.AddSingleton<ILdEnvironment, LdEnvironment>().RegisterLazy<ILdEnvironment>(ioc);
        services.AddSingleton<ILogProvider, LogProvider>().RegisterLazy<ILogProvider>(ioc);
        services.AddSingleton<IPersistenceManager, OptionsFileManager>().RegisterLazy<IPersistenceManager>(ioc);
        services.AddSingleton<IPathProvider, PathProvider>();
        services.AddSingleton<IDataStoreProvider, DataStoreProvider>();
        services.AddSingleton<IConnectionService, ConnectionService>();
        services.AddSingleton<IConnectionServerSupervisor, ConnectionServerSupervisor>();
        services.AddSingleton<IFileSystemHelper, FileSystemHelper>();
        ioc.ConfigureServices(services.BuildServiceProvider());

        var optionsFile = ioc.GetService<IPathProvider>()!.ProgDataMisc("Options.json");
        // Any existing options file is kept so that the finally block can restore it.
        var saved = File.Exists(optionsFile) ? File.ReadAllText(optionsFile) : null;
        Directory.CreateDirectory(Path.GetDirectoryName(optionsFile)!);
        File.WriteAllText(optionsFile, Options(true));
        var options = (OptionsFileManager)ioc.GetService<IPersistenceManager>()!;
        var supervisor = ioc.GetService<IConnectionServerSupervisor>()!;
        var logs = ioc.GetService<ILogProvider>()!;

        // Only the five fields set below are filled; every other field of the worker keeps its
        // default value.
        var worker = (RalmeNiaWorker)RuntimeHelpers.GetUninitializedObject(typeof(RalmeNiaWorker));
        void Set(string field, object value) =>
            typeof(RalmeNiaWorker).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(worker, value);
        Set("_serviceContainer", ioc);
        Set("_logGeneral", logs.GetLog(LogType.GeneralLog));
        Set("_logInitialization", logs.GetLog(LogType.Initialization));
        Set("_persistenceManager", options);
        Set("_connectionServerSupervisor", supervisor);
        try
        {
            await worker.StartAsync(CancellationToken.None);
            // The registration comes from the client started on this process, so its pid is the
            // test's own process id.
            Assert.True(registered.TryTake(out var pid, TimeSpan.FromSeconds(15)));
            Assert.Equal(Environment.ProcessId, pid);
            Assert.True(supervisor.ShouldAutoRestart);

            // Supervision off: no restart; on again: the supervisor starts (and reaches) the server anew.
            File.WriteAllText(optionsFile, Options(false));
            // RefreshOptions rereads the file; the supervisor reacts asynchronously, so the next
            // line polls for up to 10 seconds.
            await options.RefreshOptions();
            Assert.True(SpinWait.SpinUntil(() => !supervisor.ShouldAutoRestart, TimeSpan.FromSeconds(10)));
            File.WriteAllText(optionsFile, Options(true));
            await options.RefreshOptions();
            // A fresh registration shows that the server was started and reached again.
            Assert.True(registered.TryTake(out pid, TimeSpan.FromSeconds(15)));
            Assert.True(supervisor.ShouldAutoRestart);

            File.WriteAllText(optionsFile, Options(false));
            await options.RefreshOptions();
            // The result is not checked; this only waits so that the worker stops with supervision
            // off.
            SpinWait.SpinUntil(() => !supervisor.ShouldAutoRestart, TimeSpan.FromSeconds(10));
            await worker.StopAsync(CancellationToken.None);
        }
        finally
        {
            // Cancelling ends the pipe loop before the options file is restored or removed.
            stop.Cancel();
            if (saved is null)
                File.Delete(optionsFile);
            else
                File.WriteAllText(optionsFile, saved);
        }
    }
}
