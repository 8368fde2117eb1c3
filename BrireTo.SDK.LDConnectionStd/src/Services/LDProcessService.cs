using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LDConnectionStd.Services
{
	/// <summary>
	/// Starts the connection server (JalbeLix) when it is not running and waits until it answers
	/// on its singleton pipe. The server answers "ping" with the port of its JSON channel.
	/// </summary>
	public class LDProcessService
	{
		public const string ConnectionServerName = "JalbeLix";
		private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(500);
		private const int PipeConnectTimeoutMs = 1000;
		private readonly ILogFile _log;

		public LDProcessService(ILogProvider logProvider)
		{
			_log = logProvider?.GetLog(LogType.Initialization);
		}

		/// <summary>Path of JalbeLix.exe, started when no server runs.</summary>
		public string ConnectionServerPath { get; set; }

		/// <summary>
		/// Starts the server (with this process's id as the dependent pid) unless one runs, then
		/// waits until it is ready and returns its channel port.
		/// </summary>
		public Task<ushort> WaitUntilConnectionServerIsRunningAndReady()
		{
			if (Process.GetProcessesByName(ConnectionServerName).Length == 0)
			{
				try
				{
					Process.Start(new ProcessStartInfo(ConnectionServerPath, Environment.ProcessId.ToString())
					{
						UseShellExecute = false,
						WorkingDirectory = Path.GetDirectoryName(ConnectionServerPath),
					});
				}
				catch (Exception ex)
				{
					_log?.Write(LogLevel.Error, $"Could not start {ConnectionServerPath}: {ex.Message}");
				}
			}
			return WaitUntilConnectionServerReady();
		}

		/// <summary>
		/// Asks the server's pipe until it answers with its channel port; waits as long as that takes.
		/// </summary>
		public async Task<ushort> WaitUntilConnectionServerReady()
		{
			while (true)
			{
				try
				{
					using var pipe = new NamedPipeClientStream(".", ConnectionServerName + "_singleton", PipeDirection.InOut);
					await pipe.ConnectAsync(PipeConnectTimeoutMs);
					// The writer is declared last so it is disposed first: disposing the reader closes
					// the pipe, and a writer disposed after that throws on its final flush.
					using var reader = new StreamReader(pipe);
					using var writer = new StreamWriter(pipe) { AutoFlush = true };
					await writer.WriteLineAsync("ping");
					string reply = await reader.ReadLineAsync();
					if (ushort.TryParse(reply, out ushort port) && port != 0)
						return port;
					_log?.Write(LogLevel.DebugLow, $"Connection server answered '{reply}', waiting.");
				}
				catch (Exception ex)
				{
					_log?.Write(LogLevel.DebugLow, $"Connection server not ready: {ex.Message}");
				}
				await Task.Delay(RetryDelay);
			}
		}
	}
}
