/*
 * Locates and launches the external programs the SDK depends on: the local HLD daemon, the
 * remote-view tool and helper executables. Paths come from the injected path provider, from
 * persisted options or from the command line. When started with -loghld, daemon stdout and stderr
 * are appended to a per-process log file. Its writer is kept in a map keyed by Process until the
 * Exited handler closes it. The RunProcessAsync overloads run a helper to completion and collect
 * its exit code and full output into a ProcessResult.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd;
using BrireTo.SDK.LDConnectionStd.Interface;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
	public sealed class StartProcess : IStartProcess
	{
		public bool CanLaunchPoseidonViewer => File.Exists(GetPoseidonViewerPath());
		/// <summary>
		/// Writers for captured daemon output. The output handlers write to them, and Result_Exited
		/// removes and closes them.
		/// </summary>
		private Dictionary<Process, StreamWriter> _hldLogs = new();
		private bool _captureHldOutput;
		private readonly BrireTo.SDK.LorvaDex.Interface.IPathProvider _pathProvider;
		private string _rootFolder = string.Empty;
		private Lazy<IPersistenceManager> _options;
		private Lazy<IJobManager> _jobManager;

		#region Public Methods

		public StartProcess(Lazy<IPersistenceManager> options, Lazy<IJobManager> jobManager, ILdEnvironment ldEnvironment, BrireTo.SDK.LorvaDex.Interface.IPathProvider pathProvider)
		{
			// The match ignores case, so -LogHLD also turns capture on.
			_captureHldOutput = ldEnvironment.CommandLineArgs.Select(x => x.ToLower()).Contains("-loghld");
			_options = options;
			_jobManager = jobManager;
			_pathProvider = pathProvider;
		}

		/// <summary>
		/// Returns the HLD folder path from the path provider.
		/// </summary>
		public string ResolveHLDFolderPath()
		{
			return _pathProvider.Hld("");
		}

		/// <summary>
		/// Returns the HLD executable path from the path provider.
		/// </summary>
		public string ResolveHLDPath()
		{
			return _pathProvider.Hld("HttpLD.exe");
		}

		public string ResolveHLDResourcePath()
		{
			return _pathProvider.HldResource("");
		}

		public string GetLocalHLDVersion() => GetLocalHLDVersion(ResolveHLDPath());

		public string GetLocalHLDVersion(string localPath)
		{
			string localVersion = string.Empty;
			if (File.Exists(localPath))
			{
				// A missing executable or an absent file version yields an empty string. In that
				// case RemoteResourceCache.SetRemoteVersion stores nothing when no version is
				// passed.
				localVersion = FileVersionInfo.GetVersionInfo(localPath)?.FileVersion ?? string.Empty;
			}

			return localVersion;
		}

		public Process LaunchLDDaemon(string daemonPath, string daemonArgs, bool isDebug = false, bool showWindow = false, string logKey = null)
		{
			Process result = null;

			if (string.IsNullOrWhiteSpace(daemonPath))
			{
				throw new ArgumentNullException(nameof(daemonPath));
			}

			if (string.IsNullOrWhiteSpace(daemonArgs))
			{
				throw new ArgumentNullException(nameof(daemonArgs));
			}

			string workingDirectory = Path.GetDirectoryName(daemonPath);
			// showWindow takes precedence over isDebug: (false, true) gives Minimized and (false,
			// false) gives Hidden.
			ProcessWindowStyle windowStyle = (showWindow) ? ProcessWindowStyle.Normal : (isDebug) ? ProcessWindowStyle.Minimized : ProcessWindowStyle.Hidden;

			System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo()
			{
				FileName = daemonPath,
				Arguments = daemonArgs,
				WorkingDirectory = workingDirectory,
				CreateNoWindow = true,
				UseShellExecute = true,
				WindowStyle = windowStyle
			};

			// Redirecting streams requires UseShellExecute to be false, so capture overrides the
			// shell launch set above.
			if (_captureHldOutput)
			{
				startInfo.RedirectStandardError = true;
				startInfo.RedirectStandardOutput = true;
				startInfo.UseShellExecute = false;
			}

			try
			{
				result = System.Diagnostics.Process.Start(startInfo);

				if (_captureHldOutput)
				{
					// Without a caller key, the log is named after the process id, e.g.
					// HLD_1234.log. The file is opened for append, so launches with the same key
					// add to one log.
					logKey ??= result.Id.ToString();
					FileStream stream = System.IO.File.Open(GetPathProgData.Logs("HLD_" + logKey + ".log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
					StreamWriter hldLog = new StreamWriter(stream);
					hldLog.WriteLine();
					hldLog.WriteLine(DateTime.Now.ToString() + ": Starting HLD");

					if (!_hldLogs.ContainsKey(result))
					{
						_hldLogs.Add(result, hldLog);
					}
					else
					{
						_hldLogs[result] = hldLog;
					}

					result.OutputDataReceived += Result_OutputDataReceived;
					result.ErrorDataReceived += Result_ErrorDataReceived;
					result.BeginOutputReadLine();
					result.BeginErrorReadLine();
				}

				// Result_Exited closes the log writer and unhooks the output handlers for this
				// process.
				result.Exited += Result_Exited;
				// The process handle is handed to the job manager when one is available.
				_jobManager.Value?.AddProcess(result.Handle);
			}
			catch (Exception ex)
			{
				// Launch failures are swallowed and the method returns null, so callers must check
				// the result.
				var msg = ex.Message;
			}

			return result;
		}

		public System.Diagnostics.Process LaunchPoseidonRemoteView(ushort port, long windowHandle, string title)
		{
			// Quotes are stripped from the title so it stays inside one quoted argument.
			return System.Diagnostics.Process.Start(GetPoseidonViewerPath(), $"-port {port} -hwnd {windowHandle} -title \"{title?.Replace("\"", string.Empty)}\"");
		}

		private string GetPoseidonViewerPath()
		{
			// The argument after -x21viewer wins. Otherwise the saved Options/PoseidonRemoteView
			// path is used, defaulting to ApplicationScreenGrabber.exe beside this assembly.
			return LDEnvironmentLegacy.CommandLineArgs.SkipWhile(x => x.ToLower() != "-x21viewer").Skip(1).FirstOrDefault() ?? _options.Value.GetPath("Options", "PoseidonRemoteView", Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ApplicationScreenGrabber.exe"));
		}

		private void Result_Exited(object sender, EventArgs e)
		{
			var p = sender as System.Diagnostics.Process;
			if (p != null)
			{
				if (_hldLogs.TryGetValue(p, out StreamWriter stream))
				{
					// The writer is removed first, so output events that arrive during shutdown
					// find no writer and are dropped.
					_hldLogs.Remove(p);
					stream.Flush();
					stream.BaseStream.Flush();
					stream.Close();
					stream.Dispose();

					p.Exited -= Result_Exited;

					try
					{
						p.CancelOutputRead();
					}
					catch
					{
					} // Exceptions can occur if HLD already exited.

					try
					{
						p.CancelErrorRead();
					}
					catch
					{
					} // Exceptions can occur if HLD already exited.

					p.OutputDataReceived -= Result_OutputDataReceived;
					p.ErrorDataReceived -= Result_ErrorDataReceived;
				}
			}
		}

		private void Result_ErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			// Null or empty lines, including the end-of-stream null, are not written.
			if (!string.IsNullOrEmpty(e.Data))
			{
				var p = sender as System.Diagnostics.Process;
				if (p != null)
				{
					if (_hldLogs.TryGetValue(p, out StreamWriter stream))
					{
						stream.WriteLine($"{DateTime.Now} SE: {e.Data}");
						stream.Flush();
						stream.BaseStream.Flush();
					}
				}
			}
		}

		private void Result_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			if (!string.IsNullOrEmpty(e.Data))
			{
				var p = sender as System.Diagnostics.Process;
				if (p != null)
				{
					if (_hldLogs.TryGetValue(p, out StreamWriter stream))
					{
						stream.WriteLine($"{DateTime.Now} SO: {e.Data}");
						stream.Flush();
						stream.BaseStream.Flush();
					}
				}
			}
		}

		public async Task<ProcessResult> LaunchHvmProgrammer()
		{
			ProcessResult retVal = default;
			try
			{
				// Looked up beside the running executable, unlike ImportAuditDB, which is looked
				// up beside this assembly.
				string fullPath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "HVMProgrammer.exe");
				string args = string.Empty;

				retVal = await RunProcessAsync(fullPath, args).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				var exception = ex.ToFullExceptionString();
				// Exceptions, including the InvalidOperationException from RunProcessAsync when
				// the process cannot start, are reported in the result with Completed false
				// instead of being thrown.
				retVal.Completed = false;
				retVal.Error += "Exception: " + exception;
			}

			return retVal;
		}

		public async Task<ProcessResult> LaunchImportAuditDB(string auditFile)
		{
			ProcessResult retVal = default;
			try
			{
				string fullPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ImportAuditDB.exe");
				// Quotes are removed from the file name so it stays one quoted -db argument.
				string args = "-db \"" + auditFile?.Replace("\"", string.Empty) + "\" ";

				retVal = await RunProcessAsync(fullPath, args).ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				var exception = ex.ToFullExceptionString();
				retVal.Completed = false;
				retVal.Error += "Exception: " + exception;
			}

			return retVal;
		}

		public async Task<ProcessResult> RunProcessAsync(string fullPath, string args)
		{
			// All three streams are redirected, which requires UseShellExecute to be false.
			ProcessStartInfo start = new()
			{
				FileName = fullPath,
				Arguments = args,
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};

			return await RunProcessAsync(start).ConfigureAwait(false);
		}

		// if they haven't specified that events should be raised then events won't be raised.  So raise events.

		public async Task<ProcessResult> RunProcessAsync(ProcessStartInfo startInfo)
		{
			// EnableRaisingEvents is required for Exited, which completes the task. The Process is
			// disposed only after the awaited result arrives.
			using (Process process = new() { EnableRaisingEvents = true, StartInfo = startInfo })
			{
				return await RunProcessAsync(process).ConfigureAwait(false);
			}
		}

		public Task<ProcessResult> RunProcessAsync(Process process)
		{
			ProcessResult result = default(ProcessResult);
			var tcs = new TaskCompletionSource<ProcessResult>();

			StringBuilder outputBuilder = new StringBuilder();
			var outputCloseEvent = new TaskCompletionSource<bool>();
			// A null Data marks the end of the stream. It completes the close event, so the Exited
			// handler knows all output has been collected.
			process.OutputDataReceived += (s, e) =>
			{
				if (e.Data == null)
				{
					outputCloseEvent.TrySetResult(true);
					return;
				}
				outputBuilder.AppendLine(e.Data);
			};

			StringBuilder errorBuilder = new StringBuilder();
			var errorCloseEvent = new TaskCompletionSource<bool>();
			process.ErrorDataReceived += (s, e) =>
			{
				if (e.Data == null)
				{
					errorCloseEvent.TrySetResult(true);
					return;
				}
				errorBuilder.AppendLine(e.Data);
			};

			process.Exited += async (s, e) =>
			{
				// Exited can fire before the last lines are read, so the result waits for both
				// end-of-stream signals before copying the builders.
				await Task.WhenAll(outputCloseEvent.Task, errorCloseEvent.Task);

				result.Completed = true;
				result.ExitCode = process.ExitCode;
				result.Output = $"{outputBuilder}";
				result.Error = $"{errorBuilder}";
				tcs.TrySetResult(result);
			};

			var started = false;
			try
			{
				started = process.Start();
			}
			catch (Exception ex)
			{
				var exceptionString = ex.ToFullExceptionString();
				started = false;
				result.Completed = true;
				result.ExitCode = -1;
				result.Error += Environment.NewLine + "Exception: " + exceptionString;
			}

			if (started)
			{
				// Asynchronous reading starts only after a successful Start. The handlers attached
				// above receive every line from then on.
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
			}
			else
			{
				// When Start throws or returns false, the task is faulted and the same exception
				// is also thrown to the caller.
				var exception = new InvalidOperationException($"Could not start process: {process}");
				tcs.TrySetException(exception);
				throw exception;
			}

			return tcs.Task;
		}

		public string GetPoseidonRemoteViewVersion()
		{
			return FileVersionInfo.GetVersionInfo(GetPoseidonViewerPath()).ProductVersion;
		}

		public string ResolveHLDLocalePath()
		{
			return _pathProvider.ResolveHLDLocalePath();
		}
		#endregion
	}
}
