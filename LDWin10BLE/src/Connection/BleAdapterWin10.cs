/*
 * Windows 10 Bluetooth LE adapter built on BleAdapterBase. OnStartScanning first lists devices
 * that expose BleNodeBase.ServiceUUID and opens and disposes one for each match. It then starts an
 * active advertisement watcher. The watcher's handler keeps only adverts carrying the expected
 * company ID, rebuilds them into LDBleAdvData and passes them to AddOrUpdateDevice. OnStopScanning
 * relies on the watcher that OnStartScanning created, and BleNodeFactory builds BleNodeWin10 nodes
 * that share this adapter's persistence manager and log provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Base.Bluetooth;
using BrireTo.SDK.LDConnectionStd.Interface.Bluetooth;

namespace BrireTo.Tools.WinSpecific.Connection
{
	[SupportedOSPlatform("windows10.0.19041")]
	public class BleAdapterWin10 : BleAdapterBase
	{
		#region - Local Data -
		private BluetoothLEAdvertisementWatcher _bleAdvertisementWatcher;
		private bool _disposedValue;
		private readonly IPersistenceManager _persistenceManager;
		#endregion

		#region - Structors -
		public BleAdapterWin10( ILogProvider logProvider, IPersistenceManager persistenceManager ) : base( logProvider )
		{
			_persistenceManager = persistenceManager;
		}
		#endregion

		#region - Interface Implementation -
		protected override async Task<bool> OnStartScanning()
		{
			var results = await DeviceInformation.FindAllAsync( GattDeviceService.GetDeviceSelectorFromUuid( BleNodeBase.ServiceUUID ), null );
			int resultCount = results.Count();

			while ( resultCount-- > 0 )
			{
				// Exceptions from opening a device are swallowed, so one failing device does not
				// stop the scan from starting.
				try
				{
					var ble = await BluetoothDevice.FromIdAsync( results.First().Id );
					ble.Dispose();
				}
				catch { }
			}

			_bleAdvertisementWatcher = new BluetoothLEAdvertisementWatcher
			{
				ScanningMode = BluetoothLEScanningMode.Active
			};
			_bleAdvertisementWatcher.Received += ( watcher, eventArgs ) =>
			{
				_ = eventArgs.Advertisement.ServiceUuids;
				string address = BleNodeBase.FormatBluetoothAddress( eventArgs.BluetoothAddress );
				var mfrData = eventArgs.Advertisement.ManufacturerData;

				// Only the first manufacturer data section of each advert is examined.
				if ( mfrData.Count > 0 )
				{
					var d = mfrData.First();

					if ( d.CompanyId == BleAdapterBase.LD_BLE_COMPANY_ID )
					{
						// The rebuilt buffer is the company ID followed by the payload, so a
						// 10-byte payload gives a 12-byte buffer.
						var advData = new byte[ d.Data.Length + 2 ];
						var payload = new byte[ d.Data.Length ];

						DataReader.FromBuffer( d.Data ).ReadBytes( payload );

						// CompanyId is a ushort, so this writes exactly two bytes in machine byte
						// order.
						BitConverter.GetBytes( d.CompanyId ).CopyTo( advData, 0 );
						payload.CopyTo( advData, 2 );

						var ads = new LDBleAdvData();

						ads.Update( advData );
						ads.Rssi = eventArgs.RawSignalStrengthInDBm;
						ads.Address = address;

						AddOrUpdateDevice( ads );
					}
				}
			};
			_bleAdvertisementWatcher.Start();
			this.Active = true;

			// Active is set even on failure, and the method returns false only when the watcher
			// has aborted right after Start.
			return _bleAdvertisementWatcher.Status != BluetoothLEAdvertisementWatcherStatus.Aborted;
		}
		protected override void OnStopScanning()
		{
			// Requires a prior OnStartScanning, since the watcher is created there.
			_bleAdvertisementWatcher.Stop();
		}
		protected override IBleNode BleNodeFactory( string address, string key )
		{
			return new BleNodeWin10( address, key, _persistenceManager, _logProvider );
		}

		protected override void Dispose( bool disposing )
		{
			if (!_disposedValue)
			{
				_disposedValue = true;
			}
		}
		#endregion
	}
}
