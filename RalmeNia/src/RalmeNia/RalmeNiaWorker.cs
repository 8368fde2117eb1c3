/*
 * Runs as a hosted background worker that first fills the shared Ioc container with its services
 * and then resolves logging, options, the connection server supervisor and the job manager. On
 * start it subscribes to option changes and applies the current options once: the connection
 * server is started or deregistered, and the automation client process is started or killed. Later
 * option changes and exits of the automation client re-run that same update on thread-pool tasks,
 * so several updates can overlap. A change to dump settings instead writes full-memory minidumps
 * of the running JalbeLix process through Dbghelp.
 */
namespace RalmeNia;

using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Services;
using BrireTo.SDK.LDConnectionStd.Utilities;
using JalbeLix;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

public class RalmeNiaWorker : BackgroundService
{
    #region Private Fields
    /// <summary>
    /// Shared container; the constructor configures it, and the dump handler later resolves
    /// IFileSystemHelper from it.
    /// </summary>
    private readonly Ioc _serviceContainer;
    private readonly ILogFile _logGeneral;
    private readonly ILogFile _logInitialization;
    private readonly IPersistenceManager _persistenceManager;
    private readonly IConnectionServerSupervisor _connectionServerSupervisor;
    private readonly IJobManager _jobManager;
    /// <summary>
    /// Used both to find the connection server process for dumps and as the prefix of each dump
    /// file name.
    /// </summary>
    private const string ConnectionServerProcessName = "JalbeLix";
    /// <summary>
    /// Last automation client started here; stays null until a start succeeds and keeps the old
    /// Process object after that process exits.
    /// </summary>
    private Process? _runningAutomationClient;
    #endregion

    #region Public Constructors
    /// <summary>
    /// Must be given a container with no provider set yet, since Ioc.ConfigureServices throws when
    /// the container is already configured. Every registration is a singleton, so each service is
    /// shared by all later resolutions from the container.
    /// </summary>
    public RalmeNiaWorker(Ioc serviceContainer)
    {
        _serviceContainer = serviceContainer;

        ServiceCollection serviceProvider = new ServiceCollection();
        serviceProvider.AddSingleton<ILdEnvironment, LdEnvironment>().RegisterLazy<ILdEnvironment>(_serviceContainer);
        serviceProvider.AddSingleton<ILogProvider, LogProvider>().RegisterLazy<ILogProvider>(_serviceContainer);
        serviceProvider.AddSingleton<IPersistenceManager, OptionsFileManager>().RegisterLazy<IPersistenceManager>(_serviceContainer);
        serviceProvider.AddSingleton<IPathProvider, PathProvider>();
        serviceProvider.AddSingleton<IDataStoreProvider, DataStoreProvider>();
        serviceProvider.AddSingleton<IConnectionService, ConnectionService>();
        serviceProvider.AddSingleton<IConnectionServerSupervisor, ConnectionServerSupervisor>();
        serviceProvider.AddSingleton<IJobManager, JobManager>();
        serviceProvider.AddSingleton<IFileSystemHelper, FileSystemHelper>();
        _serviceContainer.ConfigureServices(serviceProvider.BuildServiceProvider());

        // These resolve through the provider just built; the singletons are created at this first
        // request, not at registration.
        var logProvider = _serviceContainer.GetService<ILogProvider>();
        var persistenceManager = _serviceContainer.GetService<IPersistenceManager>();
        var connectionServerSupervisor = _serviceContainer.GetService<IConnectionServerSupervisor>();
        var jobManager = _serviceContainer.GetService<IJobManager>();

        // A missing service aborts construction of the worker with an exception instead of leaving
        // a field null.
        if(logProvider is null || persistenceManager is null || connectionServerSupervisor is null || jobManager is null)
        {
            throw new Exception("Failed to get services");
        }

        // Two separate logs: startup messages go to the initialization log, supervision and dump
        // messages to the general log.
        _logGeneral = logProvider.GetLog(LogType.GeneralLog);
        _logInitialization = logProvider.GetLog(LogType.Initialization);
        _persistenceManager = persistenceManager;
        _connectionServerSupervisor = connectionServerSupervisor;
        _jobManager = jobManager;
    }
    #endregion

    #region Protected Methods
    /// <summary>
    /// Subscribing before the first update means a change raised while the initial update runs
    /// still triggers its own update. The loop ends when Task.Delay, given the token, throws
    /// OperationCanceledException on cancellation, rather than through the loop condition.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _persistenceManager.OptionsChanged += Options_OptionsChanged;
        UpdateSupervisingState();

        _logInitialization.Write(LogLevel.Info, $"RalmeNia worker execution started.");

        while (!cancellationToken.IsCancellationRequested)
        {
            await Task.Delay(1000, cancellationToken);
            // Will only return once the cancellation is requested.
        }
    }
    #endregion

    #region Private Methods

    /// <summary>
    /// Reads two options, each defaulting to true when unset, and maps them to actions. For example
    /// ConnServerAsService true with AutoDownloadAsService true starts the server and the client;
    /// ConnServerAsService false deregisters the server and stops the client whatever
    /// AutoDownloadAsService says, so the client runs only while the server is supervised.
    /// </summary>
    private void UpdateSupervisingState()
    {
        var connectionServiceEnabled = _persistenceManager.Get<bool>("Options", "ConnServerAsService", true);
        var autoDownloadEnabled = _persistenceManager.Get<bool>("Options", "AutoDownloadAsService", true);

        // Auto-restart follows the same option that decides whether the server is started at all.
        _connectionServerSupervisor.ShouldAutoRestart = connectionServiceEnabled;

        if(connectionServiceEnabled)
        {
            _connectionServerSupervisor.StartUpConnectionServer(false);
        }
        else
        {
            _connectionServerSupervisor.DeregisterDependency();
        }

        if(connectionServiceEnabled && autoDownloadEnabled)
        {
            StartAutomationClient();
            
        }
        else
        {
            StopAutomationClient();
        }

        _logGeneral.Write(LogLevel.Info, $"Updated supervising state. [ConnServer] {connectionServiceEnabled} [Autodownload] {autoDownloadEnabled}");
    }

    /// <summary>
    /// Starts LDAutomationClient.exe from this assembly's folder only when no process of that name
    /// exists, whether or not this worker launched it; otherwise the field keeps its previous
    /// value. Any failure, including Process.Start returning null, is logged here and not rethrown.
    /// </summary>
    private void StartAutomationClient()
    {
        try
        {
            var currentProcesses = Process.GetProcessesByName("LDAutomationClient");

            if (currentProcesses.Length == 0)
            {
                _logGeneral.Write(LogLevel.Info, $"Starting Automation Client...");

                Assembly currentAssembly = Assembly.GetExecutingAssembly();
                string currentDirectory = Path.GetDirectoryName(currentAssembly.Location) ?? throw new Exception("Executing assembly has no parent directory.");
                string clientPath = Path.Combine(currentDirectory, "LDAutomationClient.exe");
                string fileNameDirectory = Path.GetDirectoryName(clientPath) ?? string.Empty;
                // Outside debug mode the client runs hidden without shell execution;
                // CreateNoWindow takes effect only when UseShellExecute is false, which is why the
                // two are set as opposites.
                bool createNoWindow = !LDEnvironmentLegacy.Debug;

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = clientPath,
                    WorkingDirectory = fileNameDirectory,
                    CreateNoWindow = createNoWindow,
                    UseShellExecute = !createNoWindow,
                    WindowStyle = createNoWindow ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                };

                _runningAutomationClient = Process.Start(startInfo);

                if (_runningAutomationClient is not null)
                {
                    // Exited is raised only when EnableRaisingEvents is true; its handler re-runs
                    // the state update, so a client that exits while both options stay enabled is
                    // started again.
                    _runningAutomationClient.EnableRaisingEvents = true;
                    _runningAutomationClient.Exited += AutomationClient_Exited;
                    _jobManager.AddProcess(_runningAutomationClient.Id);
                    _logGeneral.Write(LogLevel.Info, $"Successfully started Automation Client.");
                }
                else
                {
                    throw new Exception("Failed to start automation client process.");
                }
            }
        }
        catch (Exception ex)
        {
            _logGeneral.Error(ex);
        }
    }

    /// <summary>
    /// Acts only on the process this worker started; when none was started, nothing happens.
    /// </summary>
    private void StopAutomationClient()
    {
        _runningAutomationClient?.Kill();
    }

    /// <summary>
    /// The update runs on its own task so this handler, raised by the process component, returns
    /// immediately.
    /// </summary>
    private void AutomationClient_Exited(object? sender, EventArgs e)
    {
        _ = Task.Run(() =>
        {
            UpdateSupervisingState();
        });
    }

    /// <summary>
    /// The flags are tested separately, so one event carrying both a server flag and the dump flag
    /// starts both tasks, which then run concurrently.
    /// </summary>
    private void Options_OptionsChanged(object? sender, OptionChangeType e)
    {
        if (e.HasFlag(OptionChangeType.ConnServer) || e.HasFlag(OptionChangeType.AutomationServer))
        {
            _ = Task.Run(() =>
            {
                UpdateSupervisingState();
            });
        }

        if (e.HasFlag(OptionChangeType.DumpFileSettings))
        {
            _ = Task.Run(async () =>
            {
                await HandleDumpSettingsChangeAsync();
            });
        }
    }

    /// <summary>
    /// Reads DumpCount (default 0) and DumpPath, then writes that many dumps of the connection
    /// server. For example DumpCount 3 gives up to three files about 100 ms apart; the first failed
    /// dump logs its Win32 error and ends the batch, and any exception is logged and swallowed.
    /// </summary>
    private async Task HandleDumpSettingsChangeAsync()
    {
        try
        {
            var enoughSettingsAreConfigured = true;
            var requestedDumpCount = _persistenceManager.Get<int>("Debug", "DumpCount", 0);
            var dumpDirectory = _persistenceManager.Get<string>("Debug", "DumpPath", string.Empty) ?? string.Empty;

            // A zero or negative count skips everything, including directory creation and the
            // process lookup.
            if (requestedDumpCount <= 0)
            {
                _logGeneral.Write(LogLevel.Info, "DumpCount is not greater than zero. Skipping dump creation request.");
                enoughSettingsAreConfigured = false;
            }

            if (enoughSettingsAreConfigured)
            {
                if (string.IsNullOrWhiteSpace(dumpDirectory))
                {
                    // An empty or whitespace DumpPath falls back to
                    // CommonApplicationData\BrireTo\Dumps.
                    dumpDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrireTo", "Dumps");
                }

                // Creates missing parent folders too and does nothing when the folder already
                // exists.
                Directory.CreateDirectory(dumpDirectory);

                // If several processes share the name, only the first one returned is dumped.
                Process? serverProcess = Process.GetProcessesByName(ConnectionServerProcessName).FirstOrDefault();

                if (serverProcess is null)
                {
                    _logGeneral.Write(LogLevel.Warning, "JalbeLix is not running. Unable to create dump.");
                    enoughSettingsAreConfigured = false;
                    return;
                }

                // Disposing releases the Process object and its handle after the batch; the server
                // process itself keeps running.
                using (serverProcess)
                {
                    for (int dumpIndex = 0; dumpIndex < requestedDumpCount; dumpIndex++)
                    {
                        // Name holds a millisecond timestamp plus a 1-based index, e.g.
                        // JalbeLix_20240101_120000123_2.dmp, so files in one batch do
                        // not collide.
                        var dumpFilePath = Path.Combine(dumpDirectory, $"{ConnectionServerProcessName}_{DateTime.Now:yyyyMMdd_HHmmssfff}_{dumpIndex + 1}.dmp");

                        if (TryCreateConnectionServerDump(serverProcess, dumpFilePath))
                        {
                            var fileSystemHelper = _serviceContainer.GetService<IFileSystemHelper>();
                            fileSystemHelper?.GrantAccessToFile(dumpFilePath);
                            _logGeneral.Write(LogLevel.Info, $"Created dump '{dumpFilePath}'.");
                        }
                        else
                        {
                            // Because MiniDumpWriteDump is declared with SetLastError, the
                            // marshaller saved its error code for that call.
                            var lastError = Marshal.GetLastWin32Error();
                            _logGeneral.Write(LogLevel.Error, $"Failed to create dump '{dumpFilePath}'. Win32 Error: {lastError}.");
                            break;
                        }

                        // Spaces successive snapshots apart in time.
                        await Task.Delay(100);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logGeneral.Error(ex);
        }
    }

    /// <summary>
    /// Creates or truncates the file and holds it exclusively while Dbghelp writes a full-memory
    /// dump into it; the stream is closed on return either way, so a failed attempt can leave a
    /// partial or empty file. Exceptions from opening the file or the process handle reach the
    /// caller's catch. The three zero pointers pass no exception record, user streams or callback.
    /// </summary>
    private bool TryCreateConnectionServerDump(Process targetProcess, string dumpFilePath)
    {
        using var dumpFile = new FileStream(dumpFilePath, FileMode.Create, FileAccess.Write, FileShare.None);

        return MiniDumpWriteDump(targetProcess.Handle,
            targetProcess.Id,
            dumpFile.SafeFileHandle,
            MINIDUMP_TYPE.MiniDumpWithFullMemory,
            nint.Zero,
            nint.Zero,
            nint.Zero);
    }
    #endregion

    /// <summary>
    /// Dump kinds as bit flags matching the values Dbghelp expects; only MiniDumpWithFullMemory is
    /// used here.
    /// </summary>
    [Flags]
    private enum MINIDUMP_TYPE : uint
    {
        MiniDumpNormal = 0x00000000,
        MiniDumpWithFullMemory = 0x00000002,
        MiniDumpWithHandleData = 0x00000004,
        MiniDumpWithThreadInfo = 0x00001000,
    }

    /// <summary>
    /// Returns false on failure; SetLastError lets the caller read the error with
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("Dbghelp.dll", SetLastError = true)]
    private static extern bool MiniDumpWriteDump(
        nint hProcess,
        int processId,
        Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
        MINIDUMP_TYPE dumpType,
        nint exceptionParam,
        nint userStreamParam,
        nint callbackParam);
}
