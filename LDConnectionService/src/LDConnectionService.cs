/*
 * Runs as a Windows service that reads persisted options at start and waits until no JalbeLix
 * process is running. It then builds the device manager, the USB, TCP, UDP and BLE monitors that
 * the options enable, and a JSON TCP server, and hands them all to a JalbeLixControl. OnStart
 * blocks on that set-up, then starts an STA background thread whose message loop pumps Windows
 * Forms messages. Process ids reported through the pipe loop are kept in _parents, and the
 * auto-download service is paused while they run and resumed five seconds after the last one
 * exits. Option changes re-check whether this service and the automation service should keep
 * running, and OnStop waits at most about five seconds for shutdown.
 */
namespace LDConnectionService
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net.Sockets;
    using System.Reactive.Concurrency;
    using System.ServiceProcess;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using GalaSoft.MvvmLight.Ioc;
    using BrireTo.SDK.LorvaDex.Core;
    using BrireTo.SDK.LorvaDex.Extension;
    using BrireTo.SDK.LorvaDex.Interface;
    using BrireTo.SDK.LorvaDex.Utilities;
    using BrireTo.SDK.LorvaDex.Services;
    using BrireTo.SDK.BraviRa.Services;
    using BrireTo.SDK.LDConnectionStd.Interface;
    using BrireTo.SDK.LDConnectionStd.Models;
    using BrireTo.SDK.LDConnectionStd.Monitors;
    using BrireTo.SDK.LDConnectionStd.Services;
    using BrireTo.SDK.LDConnectionStd.Utilities;
    using BrireTo.Tools.WinSpecific;
    using BrireTo.Tools.WinSpecific.Utilities;
    using JalbeLix;
    using JalbeLix.Bluetooth;
    using Newtonsoft.Json.Linq;
    using ReactiveUI;

    /// <summary>
    /// Derives from ServiceBase, so the service control manager calls OnStart and OnStop. Status
    /// reports go through ServiceControlUtility with the service handle and a rising checkpoint.
    /// </summary>
    public class LDConnectionService : ServiceBase
    {
        /// <summary>
        /// Set only inside the start-up task and null before that, which is why ShutdownService
        /// null-checks it.
        /// </summary>
        public KnownMeterManager DeviceManager { get; private set; }

        /// <summary>
        /// True whenever the MonitorBle option is on, even if no configured dongle was found. It is
        /// passed to JalbeLixControl.
        /// </summary>
        private bool _allowBle;
        /// <summary>
        /// Listens on the Server/Port option, default 2501. It is started only after the control
        /// has been built around it.
        /// </summary>
        private JsonTcpServer _tcpServer;
        /// <summary>
        /// Built in the start-up task. It stays null if start-up throws before reaching it, hence
        /// the null check at shutdown.
        /// </summary>
        private JalbeLixControl _control;
        /// <summary>
        /// Created on the message-loop thread and disposed when that loop ends.
        /// </summary>
        private MessageSink _sink;
        private UsbDetector _usbDetector;
        /// <summary>
        /// May be replaced later through the control's BleDongleFound event, so shutdown stops the
        /// detector reported last.
        /// </summary>
        private BleDetector _bleDetector;
        /// <summary>
        /// Processes registered through RegisterForExit. The count of this list is what the pause
        /// and resume calls receive. It is used by the pipe callback, by Exited handlers and by a
        /// delayed task.
        /// </summary>
        private List<Process> _parents = new List<Process>();
        private object _lock = new object();
        /// <summary>
        /// Lowest port handed to the port provider when choosing the BLE detector's port.
        /// </summary>
        private readonly ushort _baseBleDetectorPort = 2502;
        private IPersistenceManager _options;
        /// <summary>
        /// Set when start-up is declined or fails, or when shutdown begins. It is checked after the
        /// TCP server starts, so a stop during start-up skips starting the monitors.
        /// </summary>
        private bool _serviceStopping;
        private ILdEnvironment _ldEnvironment;
        private SimpleIoc _container;
        private ILogProvider _logProvider;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Registers every service type before OnStart resolves any of them, and the persistence
        /// and log providers also get lazy registrations. OnStart reads ILdEnvironment from
        /// SimpleIoc.Default instead of this container, which finds the registration because
        /// Program passes in SimpleIoc.Default.
        /// </summary>
        public LDConnectionService(SimpleIoc container)
        {
            this.InitializeComponent();
            _container = container;
            _container.Register<ILdEnvironment, LdEnvironment>();
            _container.Register<IPersistenceManager, OptionsFileManager>();
            _container.RegisterLazy<IPersistenceManager>();
            _container.Register<IPathProvider, PathProvider>();
            _container.Register<IHttpClientFactory, HttpClientFactoryPC>();
            _container.Register<ISpartanConnectedDeviceHelper, SpartanConnectedDeviceHelper>();
            _container.Register<IFileSystemHelper, FileSystemHelper>();
            _container.Register<IDataStoreProvider, DataStoreProvider>();
            _container.Register<ILogProvider, LogProvider>();
            _container.RegisterLazy<ILogProvider>();
            _container.Register<KnownMeterManager>();
            _container.Register<IPortProvider, PortProvider>();
            _container.Register<IStartProcess, StartProcess>();
            _container.Register<IBuildConstants, BuildConstants>();
            _container.Register<IDaemonFactory, DaemonFactory>();
            _container.Register<IJobManager, JobManager>();
            _container.Register<IDeviceInfoQueryService, DeviceInfoQueryService>();
            _container.Register<INetworkStatusInfo, NetworkStatusInfo>();
            _container.Register<TcpMonitor>();
            _container.Register<UdpMonitor>();
            _container.Register<IDispatcherHelper, ServiceDispatcherHelper>();
            _container.Register<ICommonUtilities, CommonUtilities>();
            _container.Register<IAsyncConditional, AsyncConditional>();
        }

        /// <summary>
        /// The whole set-up runs synchronously because the task is waited on, so START_PENDING
        /// stays in effect until it ends. checkPoint starts at 1 and rises with each report, giving
        /// each pending report a new value.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            int checkPoint = 1;

            // The options are resolved and the change handler is hooked before any start-up check,
            // so an options change can re-run EnsureServicesShouldRun even while start-up is still
            // in progress.
            _options = _container.GetInstance<IPersistenceManager>();
            _options.OptionsChanged += _options_OptionsChanged;

            _ldEnvironment = SimpleIoc.Default.GetInstance<ILdEnvironment>();

            // Spins with an empty body as long as the Wait option reads true, with no delay or
            // timeout. With the default false it falls through at once.
            while (_options.Get<bool>("", "Wait", false))
                ;

            ServiceControlUtility.SetStatus(this.ServiceHandle, checkPoint++, ServiceState.START_PENDING);

            // At start-up only ConnServerAsService is checked. If it is off, the set-up is skipped
            // and the stop sequence below runs.
            if (EnsureServicesShouldRun(CheckServiceSettingEvent.AtStartup))
            {
                // Task.Run followed by Wait lets the set-up await its polling delay while OnStart
                // still blocks until it finishes. Exceptions from the set-up are caught inside the
                // lambda.
                Task.Run(async () =>
                                     {
                                         try
                                         {
                                             // Resolved inside the task and passed to the
                                             // detectors, monitors and control built below.
                                             _logProvider = _container.GetInstance<ILogProvider>();

                                             // Log all of the arguments
                                             LogFileStd.WriteLog("Checking arguments...", LogType.GeneralLog, LogLevel.Debug);
                                             if (args != null)
                                                 foreach (var arg in args)
                                                     LogFileStd.WriteLog(arg, LogType.GeneralLog, LogLevel.Debug);

                                             // Only the first process named JalbeLix is
                                             // killed. Without the flag, any running server must
                                             // exit on its own before start-up continues.
                                             if (args?.Contains("--killserver") == true)
                                             {
                                                 LogFileStd.WriteLog("Killing the server and supplanting it...",
                                                                     LogType.GeneralLog,
                                                                     LogLevel.Debug);
                                                 var oldServer =
                                                     Process.GetProcessesByName("JalbeLix").FirstOrDefault();
                                                 oldServer?.Kill();
                                             }

                                             LogFileStd.WriteLog("Waiting for the server to die...",
                                                                 LogType.GeneralLog,
                                                                 LogLevel.Debug);
                                             // This waits for every JalbeLix process to
                                             // be gone, polling every 250 ms, with no time limit.
                                             while (Process.GetProcessesByName("JalbeLix").Any())
                                             {
                                                 await Task.Delay(250);
                                             }

                                             LogFileStd.WriteLog("Initialzing Connection Service",
                                                                 LogType.GeneralLog,
                                                                 LogLevel.Debug);
                                             

                                             // Makes ReactiveUI run work meant for the main thread
                                             // at once on whichever thread schedules it.
                                             RxApp.MainThreadScheduler = Scheduler.CurrentThread;
                                             DeviceManager = _container.GetInstance<KnownMeterManager>();
                                             // Built even when MonitorUsb is off, because
                                             // ThreadStart hands it to the MessageSink either way.
                                             _usbDetector = new UsbDetector(DeviceManager, _logProvider);
                                             var daemonFactory = _container.GetInstance<IDaemonFactory>();
                                             var monitors = new List<IMonitor>();

                                             // Each monitor option defaults to true, so a missing
                                             // setting turns that monitor on. The USB and BLE
                                             // detectors are wrapped in LocalMonitor, while the
                                             // TCP and UDP monitors come from the container.
                                             if (_options.Get<bool>("Server", "MonitorUsb", true))
                                             {
                                                 monitors.Add(new LocalMonitor(DeviceManager, _usbDetector, daemonFactory, false));
                                             }

                                             if (_options.Get<bool>("Server", "MonitorTcp", true))
                                             {
                                                 monitors.Add(_container.GetInstance<TcpMonitor>());
                                             }

                                             if (_options.Get<bool>("Server", "MonitorUdp", true))
                                             {
                                                 monitors.Add(_container.GetInstance<UdpMonitor>());
                                             }

                                             // _allowBle follows the option alone. The BLE
                                             // detector and its monitor are added only when a
                                             // dongle reports as Configured; otherwise only a
                                             // debug line is logged.
                                             if (_options.Get<bool>("Server", "MonitorBle", true))
                                             {
                                                 _allowBle = true;
                                                 if (BLETools.DetectBleDongle() == BleDetectionState.Configured)
                                                 {
                                                     // The port search starts at _baseBleDetectorPort.
                                                     var port = _container.GetInstance<IPortProvider>()
                                                                          .GetNextAvailablePort(_baseBleDetectorPort);
                                                     _bleDetector = new BleDetector(_logProvider, DeviceManager, port);
                                                     monitors.Add(new LocalMonitor(DeviceManager, _bleDetector,
                                                                                   daemonFactory,
                                                                                   false));
                                                 }
                                                 else
                                                 {
                                                     LogFileStd.WriteLog("No configured BLE dongles found",
                                                                         LogType.GeneralLog,
                                                                         LogLevel.Debug);
                                                 }
                                             }

                                             // The int option is cast to ushort without a range
                                             // check. For example, 2501 stays 2501, while 70000
                                             // would become 4464 (70000 minus 65536).
                                             var port1 = (ushort) _options.Get<int>("Server", "Port", 2501);
                                             LogFileStd.WriteLog(
                                                                 $@"About to bring up the TCP channel server listening on port {
                                                                         port1
                                                                     }",
                                                                 LogType.GeneralLog,
                                                                 LogLevel.Debug);
                                             // Only constructed here; it begins listening when
                                             // Start is called further down.
                                             _tcpServer = new JsonTcpServer(port1);
                                             LogFileStd.WriteLog(
                                                                 $@"Succeeded in bringing up the TCP channel server on port {
                                                                         port1
                                                                     }",
                                                                 LogType.GeneralLog,
                                                                 LogLevel.Debug);
                                             var queryService=_container.GetInstance<IDeviceInfoQueryService>();
                                             // Receives the same monitor list that the control
                                             // gets.
                                             var scheduleMonitor = new ScheduleMonitor(monitors,
                                                                                       DeviceManager,
                                                                                       _logProvider,queryService);
                                             _control = new JalbeLixControl(
                                                                                      DeviceManager, monitors, _tcpServer,
                                                                                      scheduleMonitor,
                                                                                      _logProvider, daemonFactory,
                                                                                      _allowBle);
                                             // Later dongle discoveries overwrite _bleDetector, so
                                             // shutdown stops the detector most recently reported.
                                             _control.BleDongleFound += (sender, e) => _bleDetector = e;

                                             // Starts even if a stop arrived in the meantime. In
                                             // that case only the monitors, the pipe loop and the
                                             // RUNNING report are skipped.
                                             _tcpServer.Start();

                                             if (!_serviceStopping)
                                             {
                                                 // Not awaited, so start-up does not wait for the
                                                 // monitors to come up.
                                                 _control.StartAllMonitors().SafeFireAndForget(false);
                                                 // The pipe name is built from nameof(JalbeLix) plus
                                                 // "_singleton". Each value the loop reports is
                                                 // passed to RegisterForExit as a process id.
                                                 _control.StartPipeLoop($@"{nameof(JalbeLix)}_singleton",
                                                                        i => RegisterForExit(i));
                                                 ServiceControlUtility.SetStatus(this.ServiceHandle,
                                                                                 checkPoint++,
                                                                                 ServiceState.RUNNING);
                                             }
                                         }
                                         catch (Exception e)
                                         {
                                             // Marking the service as stopping sends the code
                                             // after Wait into the stop branch.
                                             _serviceStopping = true;
                                             LogFileStd.Error(e, LogType.GeneralLog, LogLevel.Critical);
                                             ServiceControlUtility.SetStatus(this.ServiceHandle,
                                                                             checkPoint++,
                                                                             ServiceState.STOP_PENDING);
                                         }
                                     }).Wait();
            }
            else
            {
                // Start-up was declined by ConnServerAsService, which leads to the stop sequence
                // below.
                _serviceStopping = true;
            }

            if (!_serviceStopping)
            {
                // The message loop runs on its own STA thread so OnStart can return. Because the
                // thread is a background thread, it does not keep the process alive once the
                // service ends.
                var thread = new Thread(this.ThreadStart) {IsBackground = true};
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            else
            {
                // On the stop path the status goes RUNNING, then STOP_PENDING, then STOPPED around
                // Stop(), each with the next checkpoint.
                ServiceControlUtility.SetStatus(this.ServiceHandle, checkPoint++, ServiceState.RUNNING);
                ServiceControlUtility.SetStatus(this.ServiceHandle, checkPoint++, ServiceState.STOP_PENDING);
                this.Stop();
                ServiceControlUtility.SetStatus(this.ServiceHandle, checkPoint++, ServiceState.STOPPED);
            }
        }

        /// <summary>
        /// Creates the MessageSink on the same thread that runs the message loop, then runs the
        /// control's loop with Application.DoEvents as its pump callback. The sink is disposed
        /// whenever the loop returns or throws.
        /// </summary>
        private void ThreadStart()
        {
            try
            {
                _sink = new MessageSink(_usbDetector, _logProvider, 1);
                _control.MessageLoop(System.Windows.Forms.Application.DoEvents);
            }
            finally
            {
                _sink.Dispose();
            }
        }

        /// <summary>
        /// Runs the check off the raising thread with killThis set to true, so turning
        /// ConnServerAsService off stops this service.
        /// </summary>
        private void _options_OptionsChanged(object sender, OptionChangeType e)
        {
            Task.Run(() => EnsureServicesShouldRun(CheckServiceSettingEvent.OnOptionChange, true));
        }

        /// <summary>
        /// Returns false only when ConnServerAsService is off (default true). On an option change
        /// it first syncs the automation service: the service is started if stopped when
        /// ConnServerAsService and AutoDownloadAsService are both on, and stopped if running
        /// otherwise. For example, an option change with ConnServerAsService false stops the
        /// automation service, calls Stop on this service and returns false.
        /// </summary>
        private bool EnsureServicesShouldRun(CheckServiceSettingEvent cause, bool killThis = false)
        {
            bool shouldRun = true;
            if (cause == CheckServiceSettingEvent.OnOptionChange)
            {
                var svcController = new ServiceController(_ldEnvironment.AutomationServiceName);
                if (svcController != null)
                {
                    if (_options.Get<bool>("Options", "ConnServerAsService", true)
                        && _options.Get<bool>("Options", "AutoDownloadAsService", true))
                    {
                        if (svcController.Status == ServiceControllerStatus.Stopped)
                            svcController.Start();
                    }
                    else
                    {
                        if (svcController.Status == ServiceControllerStatus.Running)
                            svcController.Stop();
                    }
                }
            }

            if (!_options.Get<bool>("Options", "ConnServerAsService", true))
            {
                if (killThis)
                    this.Stop();
                shouldRun = false;
            }

            return shouldRun;
        }

        /// <summary>
        /// A pid of 0 is ignored. Any other process not named PelnoTix is added to _parents,
        /// auto-download is paused with the new count, and the process's Exited event is hooked.
        /// For PelnoTix, auto-download is paused if any parents are tracked and resumed if none
        /// are, and PelnoTix itself is not tracked.
        /// </summary>
        private void RegisterForExit(int pid)
        {
            LogFileStd.WriteLog($"RegisterForExit(): pid = {pid}.", LogType.GeneralLog, LogLevel.Debug);
            if (pid != 0)
            {
                var process = Process.GetProcessById(pid);
                if (process != null && process.ProcessName != "PelnoTix")
                {
                    _parents.Add(process);
                    _control.PauseAutoDownloadService(_parents.Count);
                    // Exited is raised only when EnableRaisingEvents is true.
                    process.EnableRaisingEvents = true;
                    process.Exited += Parent_Exited;
                }
                else if (process?.ProcessName == "PelnoTix")
                {
                    if (_parents.Count > 0)
                    {
                        _control.PauseAutoDownloadService(_parents.Count);
                    }
                    else
                    {
                        _control.ResumeAutoDownloadService(_parents.Count);
                    }
                }
            }
        }

        /// <summary>
        /// Prunes every tracked process that has exited, not only the sender, and unhooks each
        /// one's handler. When none remain, the device manager serialises its items at once. Five
        /// seconds later auto-download resumes only if the list is still empty, so a parent
        /// registered within that window keeps it paused.
        /// </summary>
        private void Parent_Exited(object sender, EventArgs e)
        {
            if (sender is Process proc)
            {
                foreach (var existingProc in _parents.ToArray())
                {
                    if (existingProc.HasExited)
                    {
                        existingProc.Exited -= this.Parent_Exited;
                        _parents.Remove(existingProc);
                    }
                }

                if (_parents.Count == 0)
                {
                    DeviceManager.SerializeItems(false);
                }

                Task.Run(async () =>
                         {
                             await Task.Delay(TimeSpan.FromSeconds(5));
                             if (_parents.Count == 0)
                             {
                                 _control.ResumeAutoDownloadService(_parents.Count);
                             }
                         });
            }
        }

        // Stop this service.
        private Task ShutdownService()
        {
            // Races the shutdown work against a five-second delay, so the returned task completes
            // after about five seconds at most even if disposal hangs; the work itself keeps
            // running. Static flags on DaemonConnection and LocalMonitor are set before the
            // control and device manager are disposed. Errors are logged, not rethrown.
            return Task.WhenAny(Task.Delay(5000), Task.Run(() =>
                                                         {
                                                             try
                                                             {
                                                                 // Set first so that a start-up still in progress
                                                                 // skips starting the monitors.
                                                                 _serviceStopping = true;
                                                                 Application.Exit();
                                                                 DaemonConnection.AllClosing = true;
                                                                 _bleDetector?.Stop();
                                                                 LocalMonitor.ShuttingDown = true;
                                                                 LogFileStd.WriteLog(@"Shutting down all HLDs...",
                                                                                     LogType.GeneralLog,
                                                                                     LogLevel.Debug);
                                                                 _control?.Dispose();
                                                                 DeviceManager?.Dispose();
                                                             }
                                                             catch (Exception e)
                                                             {
                                                                 LogFileStd.Error(e, LogType.GeneralLog,
                                                                                  LogLevel.Critical);
                                                             }
                                                         }));
        }

        /// <summary>
        /// Reports STOP_PENDING with checkpoint 0, then blocks on ShutdownService. Exceptions are
        /// logged instead of reaching the service control manager.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                ServiceControlUtility.SetStatus(this.ServiceHandle, 0, ServiceState.STOP_PENDING);
                this.ShutdownService().Wait();
            }
            catch (Exception e)
            {
                LogFileStd.Error(e, LogType.GeneralLog, LogLevel.Critical);
            }
        }

        /// <summary>
        /// Tells EnsureServicesShouldRun whether to also sync the automation service, which only
        /// OnOptionChange does.
        /// </summary>
        private enum CheckServiceSettingEvent
        {
            AtStartup,
            OnOptionChange
        }

        /// <summary>
        /// The components container is disposed only when disposing and only if it was set.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name the service control manager uses for this service. It matches the
        /// ServiceName that the installer registers.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "LDConnectionService";
        }
    }
}
