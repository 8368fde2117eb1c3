using System;
using System.Threading.Tasks;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SDK.LDConnectionStd.Interface.Bluetooth
{
	/// <summary>
	/// A BLE radio: scans for meters' advertisements and relays data to and from them.
	/// </summary>
	public interface IBleAdapter : IDisposable
	{
		event EventHandler<BleDataIdEventArgs> Receive;
		event EventHandler<BleAdvDataEventArgs> AdvertiseUpdate;
		event EventHandler<BleAdvDataEventArgs> DeviceFound;
		event EventHandler<DeviceDetectionEventArgs> DeviceLost;
		Task<bool> StartScanning();
		void StopScanning();
		void Include(string key);
		void Send(string id, ReadOnlyMemory<byte> data, bool isRaw = false);
	}

	/// <summary>
	/// One BLE meter.
	/// </summary>
	public interface IBleNode
	{
		event EventHandler<BleDataIdEventArgs> Receive;
		string Id { get; }
		bool Connected { get; }
		LDBleAdvData CurrentAdvertsingData { get; set; }
		Task Send(ReadOnlyMemory<byte> data);
		void Disconnect();
	}
}
