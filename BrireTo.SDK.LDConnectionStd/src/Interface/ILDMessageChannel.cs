using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LDConnectionStd.Interface
{
	/// <summary>
	/// One end of a message connection between the connection server and a client.
	/// Send throws ConnectionClosedException when the other end has gone.
	/// </summary>
	public interface ILDMessageChannel<T> : IDisposable
	{
		event EventHandler<T> Received;
		event EventHandler Connected;
		event EventHandler Disconnected;
		bool IsConnected { get; }
		LogType Logging { get; set; }
		void Send(T message);
	}

	/// <summary>
	/// Accepts clients and hands each one over as a message channel.
	/// </summary>
	public interface IChannelServer<T> : IDisposable
	{
		event EventHandler<ILDMessageChannel<T>> NewConnection;
		void Start();
		void Stop();
	}
}
