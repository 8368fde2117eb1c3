using System;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LDConnectionStd.Interface
{
	/// <summary>
	/// Detects meters attached locally (USB, BLE dongle).
	/// </summary>
	public interface IDeviceDetector : IDisposable
	{
		event EventHandler<DeviceDetectionEventArgs> Attached;
		event EventHandler<DeviceDetectionEventArgs> Detached;
		ConnectionType ConnectionType { get; }
		bool Active { get; set; }
		void Initialize();
		Task<bool> Start();
		void Stop();
		void Refresh();
	}

	/// <summary>A USB detector that can list the devices attached now.</summary>
	public interface IUsbDetector : IDeviceDetector
	{
		void EnumerateCurrentDevices(bool block = false);
	}

	/// <summary>A BLE detector: the port its helper talks on.</summary>
	public interface IBleDetector : IDeviceDetector
	{
		ushort BlePort { get; }
	}
}
