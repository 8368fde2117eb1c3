/*
 * Connects to a Bluetooth LE peer through the Windows GATT API, pairing first when needed, and
 * exchanges bytes over two characteristics of one service. Notifications on the receive
 * characteristic go to the base class through RaiseReceive, and Send writes to the transmit
 * characteristic. Static state serializes pairing across all instances, so only one node runs a
 * device watcher at a time while the others wait. Connect stores the device and service only after
 * notifications are enabled, and Disconnect disposes and clears them. Send calls Connect on demand
 * and calls Disconnect when a write throws or no link is available.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Base.Bluetooth;

using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace BrireTo.Tools.WinSpecific.Connection
{
	[SupportedOSPlatform("windows10.0.19041")]
	public class BleNodeWin10 : BleNodeBase
	{
		/// <summary>
		/// Starts signaled so the first PairWithDevice call passes WaitOne. Being auto-reset, each
		/// pass closes it again until the Added handler or the timeout path calls Set.
		/// </summary>
		static AutoResetEvent s_resetEvent = new AutoResetEvent(true);
		/// <summary>
		/// Guards s_isPairing and the added and timedOut flags of each pairing attempt.
		/// </summary>
		static object s_lockable = new();
		/// <summary>
		/// True while one node holds the pairing slot; it is claimed in PairWithDevice's first loop
		/// and released after the Added handler finishes or the attempt times out.
		/// </summary>
		static bool s_isPairing = false;

		GattDeviceService? GattService { get; set; }
		GattCharacteristic? Rx { get; set; }
		GattCharacteristic? Tx { get; set; }
		BluetoothLEDevice? Device { get; set; }
		/// <summary>
		/// Set by the watcher handler and by a successful Connect; while it is false, Connect pairs
		/// before opening the device.
		/// </summary>
		public bool IsPaired { get; private set; }

		public BleNodeWin10(string address, string routeId, IPersistenceManager persistenceManager, ILogProvider logProvider) :
			base(logProvider, persistenceManager, address, routeId)
		{
			IsPaired = false;
        }

        /// <summary>
        /// When already connected this only prints a message. Exceptions, including the one thrown
        /// when enabling notifications fails, are caught below, logged and printed, so callers see
        /// only that Connected stays false.
        /// </summary>
        public override async Task Connect()
		{
			BluetoothLEDevice? device = null;
			GattDeviceService? service = null;

			if (!Connected)
			{
				device = null;
				service = null;

				_log?.Write(LogLevel.Info, "Connecting to " + Id);
				Console.WriteLine("Connecting to " + Id + "...");

				if( !IsPaired )
				{
					_log?.Write(LogLevel.Info, "Pairing to " + Id);
					Console.WriteLine("Pairing to " + Id + "...");
					await PairWithDevice();
				}

				try
				{
					_log?.Write(LogLevel.DebugHigh, "Getting actual address for " + Id);
					// The address text has its colons removed and is parsed as hexadecimal, so
					// "AA:BB:CC:DD:EE:FF" becomes 0xAABBCCDDEEFF.
					device = await BluetoothLEDevice.FromBluetoothAddressAsync(
						Convert.ToUInt64(BleAddress.Replace(":", ""), 16));

					if (device != null)
					{
						_log?.Write(LogLevel.DebugHigh, "Got device for " + Id);
						GattDeviceServicesResult serviceResult =
							await device.GetGattServicesForUuidAsync(ServiceUUID).AsTask();

						// First throws when no service matches ServiceUUID, and that exception
						// lands in the catch below.
						service = serviceResult.Services!.First();
						service.Session.MaxPduSizeChanged += Session_MaxPduSizeChanged;

						if (service != null)
						{
							_log?.Write(LogLevel.DebugHigh, "Got GATT service for " + Id);
							GattCharacteristicsResult TxResult =
								await service.GetCharacteristicsForUuidAsync(TransmitUUID).AsTask();

							GattCharacteristicsResult RxResult =
								await service.GetCharacteristicsForUuidAsync(ReceiveUUID).AsTask();

							Tx = TxResult.Characteristics!.First();
							Rx = RxResult.Characteristics!.First();

							if (Rx != null)
							{
								_log?.Write(LogLevel.DebugHigh, "Got GATT Rx characteristic for " + Id);
								Rx.ValueChanged += RxChar_ValueChanged;
								// ValueChanged fires only after notifications are enabled in the
								// peer's client configuration descriptor; on failure the handler
								// is detached so a later Connect does not attach it twice.
								var status = await Rx.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
								if (status != GattCommunicationStatus.Success)
								{
									Rx.ValueChanged -= RxChar_ValueChanged;
									throw new InvalidOperationException("Enabling notifications failed: " + status);
								}

								// The fields take ownership only here; earlier failures leave them
								// untouched.
								Device = device;
								GattService = service;

								Console.WriteLine("Connected to " + Id);

								Connected = true;
								LastTimeActive = DateTime.Now;
								IsPaired = true;

                                DisconnectTimer();
							}
							else
							{
								_log?.Write(LogLevel.DebugHigh, "Failed to get GATT Rx characteristic for " + Id);
							}

							if (Tx != null)
							{
								_log?.Write(LogLevel.DebugHigh, "Got GATT Tx characteristic for " + Id);
							}
							else
							{
								_log?.Write(LogLevel.DebugHigh, "Failed to get GATT Tx characteristic for " + Id);
							}

						}
						else
						{
							_log?.Write(LogLevel.DebugHigh, "Failed to get GATT service for " + Id);
						}
					}
					else
					{
						_log?.Write(LogLevel.DebugHigh, "Failed to get device for " + Id);
					}
				}
				catch (Exception ex)
				{
					_log?.Error(ex);
					// Disposes only the objects this attempt created; the fields still hold
					// whatever they held before.
					service?.Dispose();
					device?.Dispose();
					Console.WriteLine("Failed to connect to device " + BleAddress + "! " + ex.Message);
				}
				// On success the fields own these objects, and on failure they were already
				// disposed, so dropping the locals loses nothing.
				device = null;
				service = null;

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
		/// Each dispose has its own try, so a failure on the service still releases the device, and
		/// Connected is cleared either way.
		/// </summary>
		public override void Disconnect()
		{
			Console.WriteLine("Disconnect " + Id + "...");

			try
			{
                try
				{
					GattService?.Dispose();
				} catch (Exception ex)
				{
					Console.WriteLine(ex.Message + ex.StackTrace);
				}
				GattService = null;

                try
				{
					Device?.Dispose();
				} catch (Exception ex)
				{
					Console.WriteLine(ex.Message + ex.StackTrace);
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
		/// Claims the shared pairing slot, waiting up to 25 seconds, then watches for the device's
		/// association endpoint and pairs it from the Added handler using confirm-only custom
		/// pairing.
		/// </summary>
		private async Task PairWithDevice()
		{
			bool checkIsPairing = true;
			int timeout = 25;
            // Polls once a second; if another node still holds the slot after 25 tries, the method
            // goes on with checkIsPairing still true and without claiming the slot.
            while (timeout-- > 0)
			{
				lock (s_lockable)
				{
                    if (!s_isPairing)
					{
						checkIsPairing = false;
						s_isPairing = true;
					}
				}

				if (checkIsPairing)
				{
                    await Task.Delay(1000);
					Console.WriteLine($"{Id} Waiting for pairing {timeout}");
                }
				else
					break;
			}

			// Restricts the watcher to the endpoint whose address equals BleAddress.
			string selector = "(System.Devices.Aep.DeviceAddress:=\"" + BleAddress + "\")";
			string[] requestedProperties = { 
				"System.Devices.Aep.DeviceAddress",
				"System.Devices.Aep.IsConnected",
			};

			DeviceWatcher deviceWatcher =
			DeviceInformation.CreateWatcher
				(
					selector,
					requestedProperties,
					DeviceInformationKind.AssociationEndpoint
				);

			// Blocks the calling thread, not just the task, until the previous Added handler calls
			// Set, or the wait below does when the watcher does not report the address in time.
			bool added = false, timedOut = false;
			s_resetEvent.WaitOne();

			// Runs on a watcher thread and may finish after this method has returned; when the
			// device is found, this handler releases the reset event.
			deviceWatcher.Added += async (watcher, deviceInfo) =>
			{
				lock (s_lockable)
				{
					// A report arriving after the wait below gave up is ignored, because the
					// timeout path has already released the event.
					if (timedOut)
						return;
					added = true;
				}

				if (deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted)
				{
					deviceWatcher.Stop();
				}

				Console.WriteLine("BLE Device Information:");
				Console.WriteLine("-> Name: " + deviceInfo.Name);
				Console.WriteLine("-> Paired? {0}", deviceInfo.Pairing.IsPaired ? "YES" : "NO");

				bool releaseIsPairing = false;
				// Pairs only when the device is unpaired and the slot is held; otherwise the else
				// branch marks this node paired.
				if (!deviceInfo.Pairing.IsPaired && s_isPairing)
				{
					releaseIsPairing = true;

					DeviceInformationCustomPairing custom = deviceInfo.Pairing.Custom;
					// Accepts each request so the confirm-only pairing completes without user
					// input.
					custom.PairingRequested += (pairing, args) =>
					{
						Console.WriteLine("Device pairing request: " + args.PairingKind.ToString());
						args.Accept();
					};

					// Pair with the device
					Console.WriteLine("*** Pairing with the device...");
					DevicePairingResult result = await custom.PairAsync(DevicePairingKinds.ConfirmOnly);

					Console.WriteLine("Device pairing result: " + result.Status.ToString());
					// Only a paired or already paired status counts as paired.
					if (result.Status == DevicePairingResultStatus.Paired || result.Status == DevicePairingResultStatus.AlreadyPaired)
						IsPaired = true;

                    try
					{
						// The device is opened and disposed right after pairing; any exception
						// here is only printed.
						var btDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(
							Convert.ToUInt64(BleAddress.Replace(":", ""), 16));

                        btDevice.Dispose();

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

				// There is a bug that the peer device they will stop to advertise in miliseconds
				// after paring complete. To make sure all devices will be found, a delay is needed.
				if (releaseIsPairing)
				{
                    await Task.Delay(5000);
				}

				// Cleared under the lock so the polling loops read a consistent value.
				lock( s_lockable )
				{
					if (s_isPairing)
					{
						s_isPairing = false;
					}
				}

                // Lets the next node blocked in WaitOne proceed.
                s_resetEvent.Set();
			};

            deviceWatcher.Updated += (watcher, deviceInfoUpdate) => { };

			deviceWatcher.Start();

			// Waits up to 15 seconds for the device to be reported and the handler to clear the
			// flag; the method returns after that whether or not pairing finished.
			timeout = 15;
			while(timeout-- > 0)
			{
				if (s_isPairing || !added)
				{
					await Task.Delay(1000);
					Console.WriteLine($"{Id} is pairing please wait {timeout}");
				} else
					break;
			}

			// The handler sets added under this same lock, so for each attempt only one of the two
			// paths calls Set.
			lock (s_lockable)
			{
				if (!added)
				{
					timedOut = true;
					// Releases the slot only when this call claimed it in the first loop.
					if (!checkIsPairing)
						s_isPairing = false;
					if (deviceWatcher.Status == DeviceWatcherStatus.Started || deviceWatcher.Status == DeviceWatcherStatus.EnumerationCompleted)
						deviceWatcher.Stop();
					s_resetEvent.Set();
				}
			}
        }

		/// <summary>
		/// Runs for each notification from Rx: LastTimeActive is refreshed first, then the buffer
		/// is copied into an array of its exact length and passed to RaiseReceive.
		/// </summary>
		private void RxChar_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
		{
			LastTimeActive = DateTime.Now;
            byte[] receivedData = new byte[args.CharacteristicValue.Length];
				
			try
			{
				var data = DataReader.FromBuffer(args.CharacteristicValue);
				string id = sender.Service.Session.DeviceId.Id;

				data.ReadBytes(receivedData);

				// The lambda builds the message lazily, showing the bytes as ASCII text.
				_log?.Write(LogLevel.Info, () => "Received: " + System.Text.Encoding.ASCII.GetString(receivedData));

				RaiseReceive(receivedData);

			} catch( Exception ex )
			{
				Console.WriteLine(ex.Message);
			}

        }

		public override async Task Send(ReadOnlyMemory<byte> data)
		{
			if( !Connected )
				await Connect();

			if (Connected && Tx != null)
			{
				try
				{
					DataWriter writer = new DataWriter();

					writer.WriteBytes(data.ToArray());
					Console.WriteLine("Sending Data " + System.Text.Encoding.ASCII.GetString(data.Span).Trim() + " to " + Id);
					// The whole buffer goes out as one write, and the peer sends no
					// acknowledgement for it.
					GattCommunicationStatus status = await Tx.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithoutResponse);

					LastTimeSent = DateTime.Now;

				} catch (Exception ex)
				{
					string msg = ex.Message;
					Console.WriteLine("Failed to send! " + msg);
					// Any exception during the write drops the link, so the next Send reconnects.
					Disconnect();
				}
			}
			else
			{
				// Reached when Connect failed or Tx was never set; Disconnect still disposes what
				// is held and clears Connected.
				Disconnect();
			}
        }
	}
}
