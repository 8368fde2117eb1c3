/*
 * Carries JSON objects one per line over a TCP socket in both directions. An outgoing client
 * resolves its port, then connects and reads in a background loop, retrying after a delay when
 * autoReconnect is set. An accepted socket is attached at once but is read only after
 * StartReading. Send writes under a lock shared with Attach and Close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LDConnectionStd.Services
{
	/// <summary>
	/// A JSON message channel over TCP: each message is one JSON object on one line.
	/// A client made with a host and port connects by itself (once the port task gives the
	/// port); with autoReconnect it connects again a second after the other end goes away.
	/// The server makes one for each client it accepts.
	/// </summary>
	public class JsonTcpClient : ILDMessageChannel<JObject>
	{
		private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(1);

		private readonly string _host;
		private readonly Task<ushort> _port;
		private readonly bool _autoReconnect;
		private readonly object _sendLock = new object();
		private readonly CancellationTokenSource _cts = new CancellationTokenSource();
		private TcpClient _tcpClient;
		private StreamWriter _writer;
		private bool _isConnected;

		public event EventHandler<JObject> Received;
		public event EventHandler Connected;
		public event EventHandler Disconnected;

		public bool IsConnected => _isConnected;
		public LogType Logging { get; set; }

		public JsonTcpClient(string host, ushort port, bool autoReconnect = false, LogType logging = LogType.None)
			: this(host, Task.FromResult(port), autoReconnect, logging)
		{
		}

		public JsonTcpClient(string host, Task<ushort> port, bool autoReconnect = false, LogType logging = LogType.None)
		{
			_host = host;
			_port = port;
			_autoReconnect = autoReconnect;
			Logging = logging;
			// Connecting runs in the background, so the constructor returns before the channel
			// connects. A caller that subscribes afterwards may find IsConnected already true and
			// never get a Connected event.
			Task.Run(ConnectLoop);
		}

		/// <summary>Wraps a client the server has accepted; reading starts with StartReading.</summary>
		internal JsonTcpClient(TcpClient accepted)
		{
			Attach(accepted);
		}

		/// <summary>
		/// Reading is a separate step so the owner can subscribe to Received first; lines read
		/// while there is no subscriber are lost.
		/// </summary>
		internal void StartReading()
		{
			var client = _tcpClient;
			if (client != null)
				Task.Run(() => ReadLoop(client));
		}

		public void Send(JObject message)
		{
			lock (_sendLock)
			{
				if (!_isConnected || _writer == null)
					throw new ConnectionClosedException();
				try
				{
					_writer.WriteLine(message.ToString(Formatting.None));
					_writer.Flush();
					Log($"sent {message.ToString(Formatting.None)}");
				}
				catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
				{
					// A failed write marks the channel closed at once, so later sends throw
					// without touching the socket.
					Close();
					throw new ConnectionClosedException();
				}
			}
		}

		private async Task ConnectLoop()
		{
			ushort port;
			try
			{
				// For a port that is not yet known this waits for it. A faulted port task raises
				// Disconnected and ends the loop with no retry.
				port = await _port;
			}
			catch (Exception ex)
			{
				Log($"no port: {ex.Message}");
				Disconnected?.Invoke(this, EventArgs.Empty);
				return;
			}

			do
			{
				var client = new TcpClient();
				try
				{
					await client.ConnectAsync(_host, port, _cts.Token);
					Attach(client);
					Connected?.Invoke(this, EventArgs.Empty);
					await ReadLoop(client);
				}
				catch (Exception ex)
				{
					client.Dispose();
					Log($"connect to {_host}:{port} failed: {ex.Message}");
					// With autoReconnect a failed attempt stays silent and is retried after the
					// delay; otherwise it is reported once and the loop ends.
					if (!_autoReconnect)
						Disconnected?.Invoke(this, EventArgs.Empty);
				}

				if (_autoReconnect && !_cts.IsCancellationRequested)
				{
					try { await Task.Delay(ReconnectDelay, _cts.Token); }
					catch (OperationCanceledException) { }
				}
			} while (_autoReconnect && !_cts.IsCancellationRequested);
		}

		private void Attach(TcpClient client)
		{
			lock (_sendLock)
			{
				_tcpClient = client;
				// UTF-8 without a byte-order mark and a fixed \n ending keep every message a
				// single clean line on all platforms.
				_writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { NewLine = "\n" };
				_isConnected = true;
			}
		}

		private async Task ReadLoop(TcpClient client)
		{
			try
			{
				using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
				string line;
				while ((line = await reader.ReadLineAsync(_cts.Token)) != null)
				{
					// Blank lines are skipped. A line that does not parse as a JSON object is
					// logged and dropped without closing the channel.
					if (string.IsNullOrWhiteSpace(line))
						continue;
					JObject message;
					try
					{
						message = JObject.Parse(line);
					}
					catch (JsonException ex)
					{
						Log($"dropped a message that is not a JSON object: {ex.Message}");
						continue;
					}
					Log($"received {line}");
					Received?.Invoke(this, message);
				}
			}
			catch (Exception ex)
			{
				Log($"read ended: {ex.Message}");
			}
			// Only the call that flips the connected state raises Disconnected, so a channel
			// already closed elsewhere does not report it again here.
			if (Close())
				Disconnected?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Returns whether the channel was connected until now.</summary>
		private bool Close()
		{
			lock (_sendLock)
			{
				bool wasConnected = _isConnected;
				_isConnected = false;
				_writer = null;
				_tcpClient?.Dispose();
				_tcpClient = null;
				return wasConnected;
			}
		}

		private void Log(string text)
		{
			if (Logging != LogType.None)
				Debug.WriteLine($"{DateTime.Now:dd HH:mm:ss.fff}: JsonTcpClient: {text}");
		}

		public void Dispose()
		{
			// Cancelling stops the connect, delay and read waits and ends any reconnect loop.
			_cts.Cancel();
			Close();
		}
	}
}
