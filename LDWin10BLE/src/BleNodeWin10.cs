/*
 * Connects to a Bluetooth LE peripheral on Windows 10 through WinRT, pairing it first if it is not
 * yet marked paired. After pairing it opens the GATT service found by ServiceUUID, subscribes to
 * notifications on the receive characteristic and keeps the transmit characteristic for writes.
 * PairWithDevice shares static state across all nodes (a lock object, a pairing flag and an
 * auto-reset event) to keep nodes from pairing at the same time. Notifications are copied into
 * byte arrays and handed to RaiseReceive. Send connects on demand and calls Disconnect when the
 * write fails or no Tx is available.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Base;
using BrireTo.SDK.LDConnectionStd.Base.Bluetooth;
using System;
using System.Linq;
using System.Text;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using System.Threading;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;

namespace JalbeLix
{
	public class BleNodeWin10 : BleNodeBase
	{
		/// <summary>
		/// Starts signaled, so the first WaitOne passes at once. Each later caller waits until the
		/// Added handler or the timeout path calls Set.
		/// </summary>
		private static AutoResetEvent s_resetEvent = new AutoResetEvent(true);
		private static object s_lockable = new object();
		/// <summary>
		/// Set by the node whose wait loop claims it first. The Added handler reads it to decide
		/// whether to pair, and the post-watcher loop waits for it to clear.
		/// </summary>
		private static bool s_isPairing = false;

		private GattDeviceService GattService { get; set; }
		private GattCharacteristic Rx { get; set; }
		private GattCharacteristic Tx { get; set; }
		private BluetoothLEDevice Device { get; set; }

		/// <summary>
		/// Becomes true after a Paired or AlreadyPaired result, an already paired watcher entry, or
		/// a successful connect; once true, Connect skips pairing.
		/// </summary>
		public bool IsPaired { get; private set; }

		public BleNodeWin10(string address, string routeId, ILogProvider logProvider)
			: base(logProvider, address, routeId)
		{
			IsPaired = false;
		}

		public override async Task Connect()
		{
			// A call while already connected only prints a message and changes nothing.
			if (!Connected)
			{
				BluetoothLEDevice device = null;
				GattDeviceService gattService = null;
				_log?.Write(LogLevel.Debug, "Connecting to " + Id, LogOutputType.Debug);
				Console.WriteLine("Connecting to " + Id + "...");

				if (!IsPaired)
				{
					_log?.Write(LogLevel.Debug, "Pairing to " + Id, LogOutputType.Debug);
					Console.WriteLine("Pairing to " + Id + "...");

					// This can return without the device being paired, after its waits run out;
					// the connect attempt goes ahead regardless.
					await PairWithDevice();
				}

				try
				{
					_log?.Write(LogLevel.Trace, "Getting actual address for " + Id, LogOutputType.Debug);
					// The colon-separated address is parsed as hex, so "00:00:00:00:00:1A" becomes
					// "00000000001A", which is 26.
					device = await BluetoothLEDevice.FromBluetoothAddressAsync(Convert.ToUInt64(BleAddress.Replace(":", ""), 16));
					if (device != null)
					{
						_log?.Write(LogLevel.Trace, "Got device for " + Id, LogOutputType.Debug);
						var gattServices = await device.GetGattServicesForUuidAsync(ServiceUUID).AsTask();
						// First throws when no service matches the UUID, and control goes to the
						// catch block, which disposes whatever was obtained.
						gattService = gattServices.Services.First();
						gattService.Session.MaxPduSizeChanged += Session_MaxPduSizeChanged;

						if (gattService != null)
						{
							_log?.Write(LogLevel.Trace, "Got GATT service for " + Id, LogOutputType.Debug);
							var txChar = await gattService.GetCharacteristicsForUuidAsync(TransmitUUID).AsTask();
							var rxChar = await gattService.GetCharacteristicsForUuidAsync(ReceiveUUID).AsTask();
							// First throws here too if a characteristic is missing, so both must
							// exist for the code to reach the null checks.
							Tx = txChar.Characteristics.First();
							Rx = rxChar.Characteristics.First();
							if (Rx != null)
							{
								_log?.Write(LogLevel.Trace, "Got GATT Rx characteristic for " + Id, LogOutputType.Debug);
								// The handler is attached before notifications are enabled and
								// removed again if the descriptor write fails, so a failed attempt
								// leaves no handler behind.
								Rx.ValueChanged += RxChar_ValueChanged;
								var notifyStatus = await Rx.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
								if (notifyStatus != GattCommunicationStatus.Success)
								{
									Rx.ValueChanged -= RxChar_ValueChanged;
									throw new InvalidOperationException("Enabling notifications failed: " + notifyStatus);
								}
								// The fields are assigned only after notifications are on; until
								// then only the locals hold the objects, and the catch disposes
								// them.
								Device = device;
								GattService = gattService;
								Console.WriteLine("Connected to " + Id);
								Connected = true;
								LastTimeActive = DateTime.Now;
								IsPaired = true;
								DisconnectTimer();
							}
							else
							{
								_log?.Write(LogLevel.Trace, "Failed to get GATT Rx characteristic for " + Id, LogOutputType.Debug);
							}

							if (Tx != null)
							{
								_log?.Write(LogLevel.Trace, "Got GATT Tx characteristic for " + Id, LogOutputType.Debug);
							}
							else
							{
								_log?.Write(LogLevel.Trace, "Failed to get GATT Tx characteristic for " + Id, LogOutputType.Debug);
							}
							txChar = null;
						}
						else
						{
							_log?.Write(LogLevel.Trace, "Failed to get GATT service for " + Id, LogOutputType.Debug);
						}
					}
					else
					{
						_log?.Write(LogLevel.Trace, "Failed to get device for " + Id, LogOutputType.Debug);
					}
				}
				catch (Exception ex)
				{
					_log?.Error(ex);
					if (gattService != null)
						gattService.Dispose();
					if (device != null)
						device.Dispose();
					Console.WriteLine("Failed to connect to device " + BleAddress + "! " + ex.Message);
				}

				gattService = null;
				device = null;
			}
			else
			{
				Console.WriteLine("Already connected, please disconnect first!");
			}
		}

		private void Session_MaxPduSizeChanged(GattSession sender, object args)
		{
		}

		/// <summary>
		/// Each Dispose has its own try, so a failure on the service still lets the device be
		/// disposed. Connected is cleared in both cases.
		/// </summary>
		public override void Disconnect()
		{
			Console.WriteLine("Disconnect " + Id + "...");
			try
			{
				try
				{
					GattService?.Dispose();
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message + ex.StackTrace);
				}
				GattService = null;
				try
				{
					Device?.Dispose();
				}
				catch (Exception ex2)
				{
					Console.WriteLine(ex2.Message + ex2.StackTrace);
				}
				Device = null;
				Connected = false;
				Console.WriteLine("Disconnected!  " + Id);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message + ex.StackTrace);
			}
		}

		/// <summary>
		/// Make sure that the device is paired prior to connecting.
		/// </summary>
		private async Task PairWithDevice()
		{
			// canPair stays true until this node claims the shared flag. With 25 one-second waits
			// a node gives up after about 25 seconds and continues without owning the flag.
			bool canPair = true;
			int i = 25;
			while (canPair && i-- > 0)
			{
				lock (s_lockable)
				{
					if (!s_isPairing)
					{
						canPair = false;
						s_isPairing = true;
					}
				}

				if (!canPair)
					break;

				await Task.Delay(1000);
				Console.WriteLine(string.Format("{0} Waiting for pairing {1}", Id, i));
			}

			// The query matches association endpoints whose address equals BleAddress and asks for
			// the address and connection state.
			var deviceWatcher = DeviceInformation.CreateWatcher("(System.Devices.Aep.DeviceAddress:=\"" + BleAddress + "\")", new string[]
			{
				"System.Devices.Aep.DeviceAddress",
				"System.Devices.Aep.IsConnected"
			}, DeviceInformationKind.AssociationEndpoint);

			// Only one node at a time runs a watcher callback. Starting at true, the first caller
			// passes at once, and the Added handler calls Set when it finishes. If the watcher
			// does not report the address in time, the wait below stops it and calls Set.
			bool added = false;
			bool timedOut = false;
			// This blocks the calling thread until the previous node's handler or timeout path
			// signals the event.
			s_resetEvent.WaitOne();
			deviceWatcher.Added += async (watcher, deviceInfo) =>
			{
				bool isPairing = false;

				// Checked under the lock with the timeout path. If the timeout already ran, the
				// handler leaves without touching shared state. Otherwise, setting added stops the
				// timeout path from calling Set a second time.
				lock (s_lockable)
				{
					if (timedOut)
						return;
					added = true;
				}

				if (deviceWatcher.Status == DeviceWatcherStatus.Started)
				{
					deviceWatcher.Stop();
				}

				Console.WriteLine("BLE Device Information:");
				Console.WriteLine($"-> Name: {deviceInfo.Name}");
				Console.WriteLine("-> Paired? {0}", deviceInfo.Pairing.IsPaired ? "YES" : "NO");

				if (!deviceInfo.Pairing.IsPaired && s_isPairing)
				{
					isPairing = true;
					var customPairing = deviceInfo.Pairing.Custom;

					customPairing.PairingRequested += (pairing, args) =>
					{
						Console.WriteLine("Device pairing request: " + args.PairingKind.ToString());
						// Every pairing request raised during the ConfirmOnly pairing is accepted.
						args.Accept();
					};

					Console.WriteLine("*** Pairing with the device...");
					var results = await customPairing.PairAsync(DevicePairingKinds.ConfirmOnly);

					Console.WriteLine("Device pairing result: " + results.Status.ToString());
					// Only a paired or already paired status counts as success.
					if (results.Status == DevicePairingResultStatus.Paired || results.Status == DevicePairingResultStatus.AlreadyPaired)
					{
						IsPaired = true;
					}

					// so we don't take up resources, we need to dispose.  This will allow us to still connect.
					try
					{
						(await BluetoothLEDevice.FromBluetoothAddressAsync(Convert.ToUInt64(BleAddress.Replace(":", ""), 16))).Dispose();
					}
					catch (Exception ex)
					{
						Console.WriteLine("Failed to dispose device! " + ex.Message);
					}
				}
				else
				{
					IsPaired = true;
				}

				if (isPairing)
				{
					// After an actual pairing attempt, the next node waits an extra five seconds
					// before it is released.
					await Task.Delay(5000);
				}

				// The flag is cleared before Set, so the released node can claim it in its own
				// wait loop.
				lock (s_lockable)
				{
					if (s_isPairing)
						s_isPairing = false;
				}

				s_resetEvent.Set();
			};
			deviceWatcher.Updated += (watcher, deviceInfoUpdate) =>
			{
			};
			deviceWatcher.Start();

			i = 15;
			// Waits up to 15 seconds for the device to be reported and the handler to clear the
			// flag. After that Connect goes on even if pairing is still running.
			while ((s_isPairing || !added) && i-- > 0)
			{
				await Task.Delay(1000);
				Console.WriteLine(string.Format("{0} is pairing please wait {1}", Id, i));
			}

			lock (s_lockable)
			{
				if (!added)
				{
					timedOut = true;
					// The flag is cleared only when this node claimed it, which is when canPair
					// was set to false.
					if (!canPair)
						s_isPairing = false;
					if (deviceWatcher.Status == DeviceWatcherStatus.Started || deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted)
						deviceWatcher.Stop();
					s_resetEvent.Set();
				}
			}
		}

		/// <summary>
		/// Each notification refreshes LastTimeActive, copies the buffer into a new array and
		/// passes it to RaiseReceive. Exceptions are only printed.
		/// </summary>
		private void RxChar_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
		{
			LastTimeActive = DateTime.Now;

			// The array is sized to the buffer length, so ReadBytes fills it exactly.
			byte[] receivedData = new byte[args.CharacteristicValue.Length];
			try
			{
				_ = sender.Service.Session.DeviceId.Id;
				DataReader.FromBuffer(args.CharacteristicValue).ReadBytes(receivedData);
				// The message is built inside a lambda, so the ASCII decoding runs only if the
				// logger evaluates it.
				_log?.Write(LogLevel.Trace, () => "Received: " + Encoding.ASCII.GetString(receivedData), LogOutputType.Debug);
				RaiseReceive(receivedData);
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
		}

		/// <summary>
		/// A disconnected node first tries Connect. If that fails, or Tx is missing, the else
		/// branch calls Disconnect and no data is sent.
		/// </summary>
		public override async Task Send(byte[] data)
		{
			if (!Connected)
			{
				await Connect();
			}

			if (Connected && Tx != null)
			{
				try
				{
					var writer = new DataWriter();
					writer.WriteBytes(data);
					Console.WriteLine("Sending Data " + Encoding.ASCII.GetString(data).Trim() + " to " + Id);
					// WriteWithoutResponse gets no acknowledgment from the peripheral.
					// LastTimeSent is updated only after the write call completes without
					// throwing.
					await Tx.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithoutResponse);
					LastTimeSent = DateTime.Now;
				}
				catch (Exception ex)
				{
					var msg = ex.Message;
					Console.WriteLine("Failed to send! " + msg);
					// Any write exception tears down the connection, so the next Send reconnects.
					Disconnect();
				}
			}
			else
			{
				Disconnect();
			}
		}
	}
}
