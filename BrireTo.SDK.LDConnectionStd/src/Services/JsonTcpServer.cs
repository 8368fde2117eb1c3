using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using BrireTo.SDK.LDConnectionStd.Interface;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LDConnectionStd.Services
{
	/// <summary>
	/// The connection server's channel: listens on the loopback address and hands every client
	/// that connects over as a JsonTcpClient through NewConnection.
	/// </summary>
	public class JsonTcpServer : IChannelServer<JObject>
	{
		private readonly TcpListener _listener;
		private readonly List<JsonTcpClient> _channels = new List<JsonTcpClient>();
		private bool _running;

		public event EventHandler<ILDMessageChannel<JObject>> NewConnection;

		/// <summary>The port listened on (the one given, or the one the system chose for 0).</summary>
		public ushort Port => (ushort)((IPEndPoint)_listener.LocalEndpoint).Port;

		public JsonTcpServer(ushort port)
		{
			_listener = new TcpListener(IPAddress.Loopback, port);
		}

		public void Start()
		{
			if (_running)
				return;
			_listener.Start();
			_running = true;
			Task.Run(AcceptLoop);
		}

		public void Stop()
		{
			if (!_running)
				return;
			_running = false;
			_listener.Stop();
		}

		private async Task AcceptLoop()
		{
			while (_running)
			{
				TcpClient client;
				try
				{
					client = await _listener.AcceptTcpClientAsync();
				}
				catch (Exception)
				{
					break;
				}
				var channel = new JsonTcpClient(client);
				lock (_channels)
					_channels.Add(channel);
				try
				{
					NewConnection?.Invoke(this, channel);
				}
				catch (Exception)
				{
					// A handler that fails leaves the channel open; the server keeps accepting.
				}
				// Reading starts once the handlers have subscribed, so no message is missed.
				channel.StartReading();
			}
		}

		public void Dispose()
		{
			Stop();
			lock (_channels)
			{
				foreach (var channel in _channels)
					channel.Dispose();
				_channels.Clear();
			}
		}
	}
}
