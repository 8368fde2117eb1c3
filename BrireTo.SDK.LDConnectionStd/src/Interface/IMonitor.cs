using System;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LDConnectionStd.Utilities;
using LogType = BrireTo.SDK.LorvaDex.Core.LogType;

namespace BrireTo.SDK.LDConnectionStd.Interface
{
	/// <summary>
	/// Finds meters on one kind of link and reports them found and lost.
	/// </summary>
	public interface IMonitor : IDisposable
	{
		event EventHandler<ConnectionEventArgs> DeviceFound;
		event BrireTo.SDK.LorvaDex.Utilities.AsyncEventHandler<ConnectionEventArgs> DeviceLost;
		ConnectionType ConnectionType { get; }
		LogType Logging { get; }
		Task<bool> StartMonitoring();
		Task StopMonitoring();
		/// <summary>Runs the handler for every meter this monitor holds.</summary>
		Task ScheduleTrigger(Func<ILDConnection, Task> handler);
	}
}
