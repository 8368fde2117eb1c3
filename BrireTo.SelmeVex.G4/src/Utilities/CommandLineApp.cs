/*
 * Starts the external helper programs the application depends on and collects their results.
 * LaunchHvmProgrammer runs a programmer tool from the application folder and blocks until it
 * exits. LaunchLDDaemon starts the daemon at the path resolved by IStartProcess and hands its
 * handle to the job manager. LaunchImportAuditDB runs an audit import tool and maps the outcome to
 * an exit code. The public RunProcessAsync overloads build a Process and funnel into one private
 * method, which turns the Exited event and the closing of both output streams into a single task
 * result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using BrireTo.SDK.LDDialogServiceStd;
using BrireTo.SDK.MimeMex.Properties;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BrireTo.SelmeVex.G4.Utilities
{
    [SupportedOSPlatform("windows10.0.19041")]
    public class CommandLineApp
    {
        private readonly IStartProcess _startProcess;
        private readonly IJobManager _jobManager;
        private readonly ILogFile _log;
        /// <summary>
        /// Hidden unless the environment is in debug mode, where the constructor switches it to
        /// Minimized. It is used only when App.ShowHLD is false.
        /// </summary>
        private readonly ProcessWindowStyle _hldWindowIfNotShown = ProcessWindowStyle.Hidden;

        public CommandLineApp(ILdEnvironment ldEnvironment, IStartProcess startProcess, IJobManager jobManager, ILogProvider? logProvider)
        {
            if (ldEnvironment.Debug) _hldWindowIfNotShown = ProcessWindowStyle.Minimized;

            _startProcess = startProcess;
            _jobManager = jobManager;
            // Null when no log provider is given.
            _log = logProvider?.GetLog(LogType.GeneralLog); 
        }

        /// <summary>
        /// Runs synchronously on the caller's thread until the tool exits. A failure to start, such
        /// as a missing executable, shows a message box instead of throwing, and callback runs in
        /// either case.
        /// </summary>
        public static void LaunchHvmProgrammer(Action? callback = null)
        {
            try
            {
                var appPath = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName);
                Process process = new()
                {
                    StartInfo = new ProcessStartInfo(System.IO.Path.Combine(appPath, "HVMProgrammer.exe"))
                };
                process.Start();
                process.WaitForExit();
            }
            catch
            {
                MsgBox.Show(Resources.GIDS_hvmProgrammerNotFound);
            }
            finally
            {
                callback?.Invoke();
            }
        }

        /// <summary>
        /// Registers the process handle with the job manager after a short wait. If starting
        /// throws, the exception is swallowed and null is returned.
        /// </summary>
        public Process LaunchLDDaemon(string connectionString)
        {
            Process process = null;
            string HLDPath = _startProcess.ResolveHLDPath();
            ProcessStartInfo ldDaemonStartInfo = new ProcessStartInfo
            {
                WorkingDirectory = Path.GetDirectoryName(HLDPath),
                CreateNoWindow = true,
                UseShellExecute = false,
                FileName = HLDPath,
            };

            LogFileStd.WriteLog("Working: " + Assembly.GetExecutingAssembly().Location + " - " + ldDaemonStartInfo.WorkingDirectory);
            ldDaemonStartInfo.WindowStyle = App.ShowHLD ? ProcessWindowStyle.Normal : _hldWindowIfNotShown;
            ldDaemonStartInfo.Arguments = connectionString;

            try
            {
                process = Process.Start(ldDaemonStartInfo);
                // Returns after one second even if the daemon is still running, so this only gives
                // it a short head start before its handle is registered.
                process.WaitForExit(1000);
                _jobManager.AddProcess(process.Handle);
            }
            catch (Exception ex)
            {
                ex.Message.ToString();
            }
            return process;
        }

        /// <summary>
        /// Completed is set once the process has exited and both streams have closed. ExitCode
        /// stays null when no result arrived.
        /// </summary>
        public struct ProcessResult
        {
            public Boolean Completed;
            public Int32? ExitCode;
            public String? Output;
            public String? Error;
        }


        /// <summary>
        /// Returns the tool's exit code, or -1 when starting or running throws. The caught
        /// exception leaves ExitCode null, and GetValueOrDefault(-1) maps that to -1.
        /// </summary>
        public async Task<int> LaunchImportAuditDB(string auditFile)
        {
            int retVal = 0;
            ProcessResult processDescriptor = new();
            try
            {
                var exeName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ImportAuditDB.exe");
                ProcessStartInfo auditStartInfo = new()
                {
                    FileName = exeName,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                // ArgumentList quotes each entry as needed, so an audit path containing spaces
                // reaches the tool as one argument.
                auditStartInfo.ArgumentList.Add("-db");
                auditStartInfo.ArgumentList.Add(auditFile);

                processDescriptor = await RunProcessAsync(auditStartInfo).ConfigureAwait(false);
            }
            catch
            {
            }
            finally
            {
                retVal = processDescriptor.ExitCode.GetValueOrDefault(-1);
            }

            return retVal;
        }

        public async Task<ProcessResult> RunProcessAsync(String command, String args)
        {
            ProcessStartInfo startInfo = new()
            {
                FileName = command,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The process is disposed only after the awaited result arrives, since the await
            // completes before the using scope ends.
            using var process = new Process() { StartInfo = startInfo, EnableRaisingEvents = true };

            return await RunProcessAsync(process).ConfigureAwait(false);
        }

        public async Task<ProcessResult> RunProcessAsync(ProcessStartInfo startInfo)
        {
            using var process = new Process() { StartInfo = startInfo, EnableRaisingEvents = true };

            return await RunProcessAsync(process).ConfigureAwait(false);
        }

        /// <summary>
        /// The task completes on Exited only after both output streams report end of stream. A null
        /// line marks end of stream.
        /// </summary>
        private Task<ProcessResult> RunProcessAsync(Process process)
        {
            ProcessResult descriptor = new();

            var tcs = new TaskCompletionSource<ProcessResult>();

            StringBuilder outBuff = new StringBuilder();
            var stdOutClose = new TaskCompletionSource<bool>();

            process.OutputDataReceived += (s, e) =>
            {
                // Only a null line completes the stream here. Empty lines from the child are kept
                // in the buffer.
                if (e.Data == null)
                {
                    stdOutClose.TrySetResult(true);
                }
                else
                {
                    outBuff.AppendLine(e.Data);
                }
            };

            StringBuilder errBuff = new StringBuilder();
            var stdErrClose = new TaskCompletionSource<bool>();

            process.ErrorDataReceived += (s, e) =>
            {
                if (e.Data == null)
                {
                    stdErrClose.TrySetResult(true);
                }
                else
                {
                    errBuff.AppendLine(e.Data);
                }
            };

            process.Exited += async (s, e) =>
            {
                // Exited can fire before the last redirected lines are delivered, so waiting for
                // both null lines makes the buffers complete before they are copied. The Exited
                // event needs EnableRaisingEvents, which both public overloads set.
                await Task.WhenAll(stdOutClose.Task, stdErrClose.Task);
                descriptor.Completed = true;
                descriptor.ExitCode = process.ExitCode;
                descriptor.Output = $"{outBuff}";
                descriptor.Error = $"{errBuff}";

                // descriptor is a struct, so the result holds a copy of its fields as they are at
                // this point.
                tcs.TrySetResult(descriptor);
            };

            Boolean started = false;
            try
            {
                started = process.Start();
            }
            catch (System.Exception ex)
            {
                started = false;
                descriptor.Completed = true;
                descriptor.ExitCode = -1;
                descriptor.Error = ex.Message;
            }

            if (started)
            {
                // Reading must begin after Start, and it needs the Redirect flags that the callers
                // set on the start info.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            else
            {
                // A start failure reaches the caller only through this exception, which
                // LaunchImportAuditDB turns into -1.
                throw new InvalidOperationException($"Could not start process: {process}");
            }

            return tcs.Task;
        }
    }
}
