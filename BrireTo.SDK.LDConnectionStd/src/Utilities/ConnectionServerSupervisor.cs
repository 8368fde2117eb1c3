using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
    /// <summary>
    /// Starts the local connection server, restarts it after a disconnect while ShouldAutoRestart
    /// is true, and sends it control messages over a named pipe.
    /// </summary>
    public class ConnectionServerSupervisor : IConnectionServerSupervisor
    {
        private readonly IConnectionService _connectionService;
        private readonly ILogProvider _logProvider;
        private readonly ILogFile _log;

        public bool ShouldAutoRestart { get; set; } = true;

        public ConnectionServerSupervisor(IConnectionService connectionService, ILogProvider logProvider)
        {
            _connectionService = connectionService;
            _logProvider = logProvider;
            _log = logProvider.GetLog(LogType.Initialization);

            // Subscribed for the lifetime of this object; there is no matching unsubscribe here.
            connectionService.Disconnected += ConnectionService_Disconnected;
        }

        public void StartUpConnectionServer(bool isRestart = false)
        {
            _log.Write(LogLevel.Info, $"Init: Starting JalbeLix {LogType.Initialization}", LogOutputType.LogAndConsole);

            var processService = new LDProcessService(_logProvider);

            // A failure to resolve the executable path is only logged, so the wait below still
            // runs with whatever path the process service already holds.
            try
            {
                var executingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                processService.ConnectionServerPath = Path.Combine(executingDirectory, "JalbeLix.exe");
            }
            catch (Exception ex)
            {
                var fullException = ex.ToFullExceptionString(int.MaxValue);

                _log.Write(LogLevel.Error, $"Exception: ({fullException})", LogOutputType.LogFile);
            }

            // The port task is handed to the client unawaited, so this method returns before the
            // server is ready.
            var serverPortTask = processService.WaitUntilConnectionServerIsRunningAndReady();
            var jsonTcpClient = new JsonTcpClient(SlmConstants.IPv4Localhost, serverPortTask, false);

            //asumming implementation of _connectionService is ConnectionService then
            var connectionService = _connectionService as ConnectionService;

            // Initialization only happens when the service is the concrete ConnectionService; any
            // other implementation is silently skipped.
            connectionService?.Initialize(jsonTcpClient, processService, isRestart);
        }

        /// <summary>
        /// Sends one line to the server's named pipe; does nothing if no server process is running,
        /// and swallows connect or write failures.
        /// </summary>
        public void SendPipeMessageToServer(string message)
        {
            var serverName = "JalbeLix";
            var pipeName = serverName + "_singleton";
            var timeout = 1000; // 1 second

            // Check if the server process is running
            var isServerRunning = Process.GetProcessesByName(serverName).Length > 0;

            // Checking the process first avoids waiting out the connect timeout when no server
            // exists.
            if (isServerRunning)
            {
                using (var pipeClient = new NamedPipeClientStream(pipeName))
                {
                    try
                    {
                        pipeClient.Connect(timeout);

                        var writer = new StreamWriter(pipeClient);
                        var reader = new StreamReader(pipeClient);

                        // Send a message to the pipe server.
                        writer.WriteLine(message);
                        writer.Flush();
                    }
                    catch (Exception ex)
                    {
                        var fullEx = ex.ToFullExceptionString(int.MaxValue);
                        //on close connection server will be shutting off quite likely due to not listening
                    }
                }
            }
        }

        public void DeregisterDependency()
        {
            var processId = Environment.ProcessId;

            SendPipeMessageToServer($"removeDependent:{processId}");
        }

        /// <summary>
        /// Restarts the server with isRestart set whenever the connection service reports a
        /// disconnect and auto restart is enabled.
        /// </summary>
        private void ConnectionService_Disconnected(object sender, EventArgs e)
        {
            //We only want to restart the connection server in case of network issues while using this tool

            //we dont want to restart the connection server if the engineer is trying to reconfigure the ldengine as that will require
            //the server be off

            if (ShouldAutoRestart)
            {
                StartUpConnectionServer(true);
            }
        }
    }
}
