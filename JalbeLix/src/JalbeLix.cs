/*
 * Hosts a single-instance background server for device monitoring. The constructor fills a
 * dependency container. Start asks any other running copy over a named pipe whether it is closing,
 * then either defers to it or calls StartServer. StartServer builds the USB, TCP, UDP and optional
 * BLE monitors selected by "-m=" arguments and starts a JSON TCP channel server. It then runs the
 * control object's message loop on the calling thread until ShouldStop is set. Dependent processes
 * are tracked by id, and their exits feed CheckIfShouldStop, which queues shutdown once none
 * remain. Ctrl+C, application exit and a shutdown event also end the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows.Forms;

using CommunityToolkit.Mvvm.DependencyInjection;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Monitors;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.Tools.WinSpecific;
using BrireTo.Tools.WinSpecific.Utilities;
using BrireTo.SDK.BraviRa.Services;
using BrireTo.SDK.LorvaDex.Services;
using JalbeLix.Bluetooth;

using Microsoft.Extensions.DependencyInjection;

using Newtonsoft.Json.Linq;

using ReactiveUI;

namespace JalbeLix;

[SupportedOSPlatform("windows10.0.19041")]
public sealed class JalbeLix : IDisposable
{
    /// <summary>
    /// Assigned in StartServer; the event handlers below dereference it with the null-forgiving
    /// operator.
    /// </summary>
    private JalbeLixControl? _control;
    private MessageSink? _sink;
    private JsonTcpServer? _tcpServer;
    private readonly ILogProvider? _logProvider;
    private readonly ILogFile? _initLog;

    public ServiceCollection Services => _services;

    /// <summary>
    /// Processes whose lifetime keeps this server running, keyed by process id. It is also locked
    /// on itself so that each add, remove or count check stays in step with its log lines.
    /// </summary>
    private readonly ConcurrentDictionary<int, Process> _dependentProcesses = new();

    private readonly IPersistenceManager _options;
    private readonly ILdEnvironment _ldEnvironment;
    private readonly Ioc _container;
    private readonly ServiceCollection _services;
    /// <summary>
    /// Process ids reported through the Restarting event. While any are present, Parent_Exited
    /// waits five seconds before checking whether to stop. All changes lock on the set itself.
    /// </summary>
    private readonly HashSet<int> _waitingFor = [];
    /// <summary>
    /// Lowest port tried for the BLE detector's listener; the search runs upward from here to
    /// 0xFFFF.
    /// </summary>
    private readonly ushort _baseBleDetectorPort = 2502;

    /// <summary>
    /// A null container falls back to Ioc.Default. Every service fetched in this class comes from
    /// the provider built at the end of the registrations.
    /// </summary>
    public JalbeLix(Ioc container)
    {
        // Container Setup
        _container = container ?? Ioc.Default;
        _services = [];
        _services.AddSingleton<ILdEnvironment, LdEnvironment>();
        _services.AddSingleton<IPortProvider, PortProvider>();
        _services.AddSingleton<IPlatformUtilities, NullPlatformUtilities>();
        _services.AddSingleton<IStartProcess, StartProcess>();
        _services.AddSingleton<IDaemonFactory, DaemonFactory>();
        _services.AddSingleton<IJobManager, JobManager>();
        _services.AddSingleton<IHttpClientFactory, HttpClientFactoryPC>();
        _services.AddSingleton<ISpartanConnectedDeviceHelper, SpartanConnectedDeviceHelper>();
        _services.AddSingleton<IPersistenceManager, OptionsFileManager>();
        _services.RegisterLazy<IPersistenceManager>(_container);
        _services.AddSingleton<IPathProvider, PathProvider>();
        _services.AddSingleton<IFileSystemHelper, FileSystemHelper>();
        _services.AddSingleton<ILogProvider, LogProvider>();
        _services.RegisterLazy<ILogProvider>(_container);
        _services.AddSingleton<IDataStoreProvider, DataStoreProvider>();

        _services.AddSingleton<KnownMeterManager>();
        _services.AddSingleton<IDeviceInfoQueryService, DeviceInfoQueryService>();
        _services.AddSingleton<INetworkStatusInfo, NetworkStatusInfo>();
        _services.AddSingleton<TcpMonitor>();
        _services.AddSingleton<UdpMonitor>();

        _services.AddSingleton<IDispatcherHelper, ServiceDispatcherHelper>();
        _services.AddSingleton<ICommonUtilities, CommonUtilities>();
        _services.AddSingleton<IAsyncConditional, AsyncConditional>();
        _services.AddSingleton<IPlatformInfo, BrireTo.SDK.LorvaDex.Services.PlatformInfo>();
        _services.RegisterLazy<IJobManager>(_container);
        // All registrations must come before this call, because the provider is built from the
        // collection once here. The toolkit's Ioc throws if ConfigureServices runs twice on the
        // same instance, so two objects sharing Ioc.Default cannot both be constructed.
        _container.ConfigureServices(_services.BuildServiceProvider());

        // Old skool prep
        _logProvider = _container.GetService<ILogProvider>();
        _initLog = _logProvider?.GetLog(LogType.Initialization);
        _options = _container.GetService<IPersistenceManager>();
        _ldEnvironment = _container.GetService<ILdEnvironment>();
        // Subscribed at construction, so Ctrl+C is handled even before StartServer runs.
        Console.CancelKeyPress += Console_CancelKeyPress;
    }

    /// <summary>
    /// Returns without starting when another live instance answers the ping with anything other
    /// than "closing", or when the pipe exchange fails. All exceptions are logged, not thrown.
    /// </summary>
    public void Start(bool showTALNOTIX)
    {
        try
        {
            Process currentProc = Process.GetCurrentProcess();
            _initLog?.Write(LogLevel.DebugHigh, () => $"Starting server process: id: {currentProc.Id}");
            bool shouldStart = true;
            string procName = "JalbeLix";
            // Must equal the literal name passed to StartPipeLoop in StartServer, since that is
            // where a running instance listens.
            string pipeName = $"{procName}_singleton";
            // The result includes the current process, so a length above one means at least one
            // other copy is running.
            Process[] procs = Process.GetProcessesByName(procName);

            if (procs.Length > 1)
            {
                shouldStart = false;

                using var pipeClient = new NamedPipeClientStream(pipeName);

                try
                {
                    // Waits up to 5000 ms. A timeout or I/O error lands in the catch with
                    // shouldStart still false, so this instance does not start.
                    pipeClient.Connect(5000);
                    StreamWriter writer = new(pipeClient);
                    StreamReader reader = new(pipeClient);
                    writer.WriteLine("ping");
                    writer.Flush();
                    string? response = reader.ReadLine();

                    // A running copy that reports "closing" is shutting down, so this one takes
                    // over instead of deferring.
                    if (response == "closing")
                    {
                        shouldStart = true;
                        _initLog?.Write(LogLevel.DebugHigh, () => $"Taking over from other instance of {procName}.", LogOutputType.Console);
                    }
                    else
                    {
                        _initLog?.Write(LogLevel.DebugHigh, $"Deferring to other instance of {procName}.");
                    }
                }
                catch (Exception ex)
                {
                    _initLog?.Error(ex);
                    _ = ex.ToFullExceptionString();
                }
            }

            if (shouldStart)
            {
                _initLog?.Write(LogLevel.DebugHigh, "Initializing for full operation...");
                StartServer(showTALNOTIX, currentProc);
            }
        }
        catch (Exception ex)
        {
            _initLog?.Error(ex);
            _ = ex.ToFullExceptionString();
        }
    }

    /// <summary>
    /// Blocks for the whole server lifetime and returns only after the message loop ends and
    /// everything is torn down. Any exception is logged, and the message sink and job manager are
    /// disposed in the outer finally.
    /// </summary>
    private void StartServer(bool showTALNOTIX, Process currentProc)
    {
        var jobManager = _container.GetService<IJobManager>();
        Application.ApplicationExit += Application_ApplicationExit;

        try
        {
            // Reading CurrentDispatcher creates a WPF dispatcher for this thread if it has none.
            // ReactiveUI's main-thread scheduler is then pointed at this same thread.
            _ = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            RxApp.MainThreadScheduler = Scheduler.CurrentThread;

            KnownMeterManager manager = _container.GetService<KnownMeterManager>();

            // The meter manager is disposed when this block exits, after the control object's own
            // finally has disposed it.
            using (manager)
            {
                _initLog?.Write(LogLevel.DebugHigh, "Trying to bring everything up...");
                UsbDetector usbDetector = new(manager, _logProvider);
                BleDetector? bleDetector = null;
                IDaemonFactory daemonFactory = _container.GetService<IDaemonFactory>();
                List<IMonitor> monitors = [];
                // Arguments are lower-cased and matched by substring. For example, "-m=usb,tcp"
                // enables only the USB and TCP monitors, while no "-m=" argument at all enables
                // every monitor kind below.
                IEnumerable<string> monitorArgs = LDEnvironmentLegacy.CommandLineArgs.Select(x => x.ToLower()).Where(x => x.StartsWith("-m="));
                bool shouldStopInChannels = false;

                if (!monitorArgs.Any() || monitorArgs.Any(x => x.Contains("usb")))
                {
                    monitors.Add(new LocalMonitor(manager, usbDetector, daemonFactory, showTALNOTIX));
                }

                if (!monitorArgs.Any() || monitorArgs.Any(x => x.Contains("tcp")))
                {
                    monitors.Add(_container.GetService<TcpMonitor>());
                }

                if (!monitorArgs.Any() || monitorArgs.Any(x => x.Contains("udp")))
                {
                    monitors.Add(_container.GetService<UdpMonitor>());
                }

                IPortProvider portProvider = _container.GetService<IPortProvider>();
                IDeviceInfoQueryService dataService;
                ScheduleMonitor scheduleMonitor;
                ushort port;

                if (!monitorArgs.Any() || monitorArgs.Any(x => x.Contains("ble")))
                {
                    // Set whenever BLE is selected, even if no dongle turns out to be configured,
                    // and passed on to the control object.
                    shouldStopInChannels = true;

                    // A BLE detector and its monitor are created only when dongle detection
                    // reports Configured. Otherwise bleDetector stays null unless the
                    // BleDongleFound event supplies one later.
                    if (BLETools.DetectBleDongle(BleStack.Both) != BleDetectionState.Configured)
                    {
                        _initLog?.Write(LogLevel.DebugHigh, "No configured BLE dongles found");
                    }
                    else
                    {
                        port = portProvider.GetNextAvailablePort(_baseBleDetectorPort, 0xFFFF);
                        bleDetector = new BleDetector(_logProvider, _options, manager, port);
                        monitors.Add(new LocalMonitor(manager, bleDetector, daemonFactory, showTALNOTIX));
                    }
                }

                _initLog?.Write(LogLevel.DebugHigh, "About to bring up the TCP channel server");
                // Reuses the port variable with the default search range, after any BLE port has
                // already been taken.
                port = portProvider.GetNextAvailablePort();
                _tcpServer = new JsonTcpServer(port);
                _initLog?.Write(LogLevel.DebugHigh, () => $"Succeeded in bringing up the TCP channel server on port {port}");
                dataService = _container.GetService<IDeviceInfoQueryService>();
                scheduleMonitor = new ScheduleMonitor(monitors, manager, _logProvider, dataService);
                // Kept both as a local and as the field. The finally below disposes through the
                // local.
                JalbeLixControl control = _control = new JalbeLixControl(manager, monitors, _tcpServer, scheduleMonitor, _logProvider, daemonFactory, shouldStopInChannels);
                try
                {
                    // Replaces the local so that the later bleDetector?.Stop() reaches a detector
                    // found after startup.
                    _control.BleDongleFound += (object? sender, BleDetector e) => bleDetector = e;
                    _control.UsbDetectionReset += _control_UsbDetectionReset;
                    _control.ShutdownTriggered += S_control_ShutdownTriggered;
                    _control.Restarting += S_control_Restarting;
                    _tcpServer.Start();
                    // RegisterForExit and DeregisterForExit are handed over as callbacks that take
                    // a process id.
                    _control.StartPipeLoop("JalbeLix_singleton", RegisterForExit, DeregisterForExit);

                    // Prefers a named parent-id argument. Otherwise it parses the second
                    // command-line argument, with a missing one becoming "0". For example,
                    // arguments ["app", "1234"] give pid 1234. A pid of 0 or a failed parse
                    // registers nothing useful, because RegisterForExit ignores 0.
                    if (_ldEnvironment.GetNamedArgument(NamedCommandLineArg.ParentId, out int pid) ||
                        int.TryParse(_ldEnvironment.CommandLineArgs.Skip(1).FirstOrDefault()?.Trim() ?? "0", out pid))
                    {
                        RegisterForExit(pid);
                    }

                    // Observable.StartAsync begins the task immediately and the result is
                    // discarded. Monitors therefore start in the background while this thread
                    // continues into the message loop.
                    _ = Observable.StartAsync(async () =>
                    {
                        await _control.StartAllMonitors();
                    });
                    _sink = new MessageSink(usbDetector, _logProvider);

                    // ShouldStop may already be true here, for example from Ctrl+C or a dependent
                    // exiting during startup. In that case the loop is skipped and shutdown
                    // proceeds at once.
                    if (!_control.ShouldStop)
                    {
                        // Blocks until ShouldStop is set, pumping WinForms messages through
                        // Application.DoEvents.
                        _control.MessageLoop(Application.DoEvents);
                    }

                    // Shutdown flags are set only after the loop ends and before the control
                    // object is disposed in the finally.
                    _control.ShutdownTriggered -= S_control_ShutdownTriggered;
                    DaemonConnection.AllClosing = true;
                    bleDetector?.Stop();
                    LocalMonitor.ShuttingDown = true;
                    Console.WriteLine("Shutting down all HLDs...");
                    _initLog?.Write(LogLevel.Critical, "Shutting down all HLDs...");
                }
                finally
                {
                    control.Dispose();
                }
            }
            _initLog?.Write(LogLevel.DebugHigh, "Shutting down server...");
        }
        catch (Exception ex)
        {
            _initLog?.Error(ex);
            _ = ex.ToFullExceptionString();
        }
        finally
        {
            _sink?.Dispose();
            jobManager?.Dispose();
        }
    }

    /// <summary>
    /// Raised by Application.Exit, including the call in S_control_ShutdownTriggered. This is how a
    /// shutdown event ends the message loop.
    /// </summary>
    private void Application_ApplicationExit(object? sender, EventArgs e)
    {
        _control!.ShouldStop = true;
    }

    private void _control_UsbDetectionReset(object? sender, EventArgs e)
    {
        _sink?.ResetMessageSink();
    }

    /// <summary>
    /// Records a process id as expected to restart, so its exit gets a five-second grace period in
    /// Parent_Exited.
    /// </summary>
    private void S_control_Restarting(object? sender, int pid)
    {
        lock (_waitingFor)
        {
            _ = _waitingFor.Add(pid);
        }
    }

    /// <summary>
    /// Stops and disposes the TCP server and marks local monitors as shutting down.
    /// Application.Exit then raises ApplicationExit, which sets ShouldStop.
    /// </summary>
    private void S_control_ShutdownTriggered(object? sender, EventArgs e)
    {
        _tcpServer?.Stop();
        _tcpServer?.Dispose();
        LocalMonitor.ShuttingDown = true;
        Application.Exit();
    }

    /// <summary>
    /// Broadcasts the dependent-process change first, then sets ShouldStop under the lock only when
    /// the dictionary is empty. It runs after each deregistration and after each exit check.
    /// </summary>
    private void CheckIfShouldStop()
    {
        _control!.BroadcastDependentProcessesChanged();

        lock (_dependentProcesses)
        {
            _initLog?.Write(LogLevel.DebugHigh, () => $"Checking if should stop. {_dependentProcesses.Count} dependents remain.");

            if (_dependentProcesses.Count == 0)
            {
                _initLog?.Write(LogLevel.DebugHigh, "No more dependents. Queueing exit.");
                _control.ShouldStop = true;
            }
        }
    }

    /// <summary>
    /// The broadcast happens even for pid 0. GetProcessById throws ArgumentException for a process
    /// that is not running; that case is swallowed, so such a pid never becomes a dependent. TryAdd
    /// fails for a duplicate pid, so the exit handler is attached once per process.
    /// </summary>
    private void RegisterForExit(int pid)
    {
        _control!.BroadcastDependentProcessesChanged();

        if (pid != 0)
        {
            _initLog?.Write(LogLevel.DebugHigh, () => $"Registering for event when process {pid} exits.");
            Process? proc;
            try
            {
                proc = Process.GetProcessById(pid);
            }
            catch (ArgumentException)
            {
                proc = null;
            }

            if (proc != null)
            {
                lock (_dependentProcesses)
                {
                    _initLog?.Write(LogLevel.DebugHigh, () => $"Process {pid} found. Registering for exit event.");

                    if (_dependentProcesses.TryAdd(pid, proc))
                    {
                        // Without EnableRaisingEvents the Process object never raises Exited.
                        proc.EnableRaisingEvents = true;
                        proc.Exited += Parent_Exited;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reached through the pipe-loop callback. CheckIfShouldStop runs while this lock is held,
    /// which is allowed because Monitor locks are re-entrant on the same thread.
    /// </summary>
    private void DeregisterForExit(int pid)
    {
        if (pid != 0)
        {
            _initLog?.Write(LogLevel.DebugHigh, () => $"Deregistering for event when process {pid} exits.");

            lock (_dependentProcesses)
            {
                _initLog?.Write(LogLevel.DebugHigh, () => $"Removing process {pid} from dependent list.");

                if (_dependentProcesses.TryRemove(pid, out Process? proc))
                {
                    proc.Exited -= Parent_Exited;
                    CheckIfShouldStop();
                }
            }
        }
    }

    /// <summary>
    /// Scans every dependent rather than only the sender and removes each one that has exited.
    /// removedPid keeps the last id removed, or 0 if none. It then saves the known meter items and
    /// finally checks for stop on a background task.
    /// </summary>
    private void Parent_Exited(object? sender, EventArgs e)
    {
        int removedPid = 0;

        if (sender is Process proc)
        {
            _initLog?.Write(LogLevel.DebugHigh, () => $"Notified of process {proc.Id} exit.");

            lock (_dependentProcesses)
            {
                _initLog?.Write(LogLevel.DebugHigh, () => "Checking dependent processes for exited processes.");

                foreach ((int pid, Process? dependent) in _dependentProcesses.ToArray())
                {
                    if (dependent.HasExited)
                    {
                        dependent.Exited -= Parent_Exited;
                        removedPid = pid;
                        _ = _dependentProcesses.TryRemove(pid, out _);
                    }
                }
            }
        }
        else
        {
            // This seems to be vestigial in favor of the caller itself
            // denoting which process has been removed, instead of us
            // having to try and figure out which one it was.
            lock (_dependentProcesses)
            {
                _initLog?.Write(LogLevel.DebugHigh, () => "Checking dependent processes for exited processes, this path is technically unreachable to is here for logical completeness.");

                foreach ((int pid, Process? dependent) in from KeyValuePair<int, Process> kvp in _dependentProcesses
                                                          select (kvp.Key, Process.GetProcessById(kvp.Key)))
                {
                    if (dependent is null)
                    {
                        removedPid = pid;
                        _ = _dependentProcesses.TryRemove(pid, out _);
                    }
                }
            }
        }
        lock (_dependentProcesses)
        {
            _initLog?.Write(LogLevel.DebugHigh, () => $"Remaining active for {_dependentProcesses.Count} processes.");
        }
        // Persists the meter manager's items with SerializeItems(false) after each exit. A failed
        // cast or write is logged and does not stop the exit handling.
        try
        {
            ((KnownMeterReader)_container.GetService<KnownMeterManager>())?.SerializeItems(false);
        }
        catch (Exception ex)
        {
            _initLog?.Error(ex);
            _ = ex.ToFullExceptionString();
        }

        // Runs off the event thread. When a restart is pending, it waits five seconds before
        // checking. For example, if pid 1234 reported Restarting and then exited, a replacement
        // that registers within those five seconds keeps the count above zero, so the server stays
        // up.
        _ = Task.Run(async () =>
        {
            if (_waitingFor.Count > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(5));

                lock (_waitingFor)
                {
                    _ = _waitingFor.Remove(removedPid);
                }
            }

            CheckIfShouldStop();
        });
    }

    /// <summary>
    /// Setting Cancel keeps the runtime from terminating the process, so the message loop can exit
    /// normally and run its teardown.
    /// </summary>
    private void Console_CancelKeyPress(object? sender, ConsoleCancelEventArgs e)
    {
        e.Cancel = true;

        if (_control != null)
        {
            _control.ShouldStop = true;
        }
    }

    /// <summary>
    /// Disposes the control object, message sink and TCP server, then forgets all dependents. Any
    /// Exited handlers that were attached are not detached here.
    /// </summary>
    public void Dispose()
    {
        _control?.Dispose();
        _sink?.Dispose();
        _tcpServer?.Dispose();
        _tcpServer = null;

        lock (_dependentProcesses)
        {
            _dependentProcesses.Clear();
        }
    }
}
