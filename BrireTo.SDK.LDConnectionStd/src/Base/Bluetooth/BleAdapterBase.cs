using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface.Bluetooth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDConnectionStd.Base.Bluetooth
{
    /// <summary>
    /// Tracks meters found from advertisements under a meter key, relays their data, drops them
    /// after a spell of disconnection, and answers a few legacy text commands locally. Subclasses
    /// supply the platform scan and the node creation.
    /// </summary>
    public abstract class BleAdapterBase : IBleAdapter, IDisposable
    {
        /// <summary>
        /// RSSI threshold for distinguishing nearby peripherals. RSSI tends to fluctuate by around 5-7 dBm
        /// under normal operating conditions
        /// </summary>
        public static readonly int RSSI_THRESHOLD = -80;

        /// <summary>
        /// The Bluetooth Company ID for BrireTo bluetooth devices
        /// </summary>
        public static readonly ushort LD_BLE_COMPANY_ID = 1929;


        /// <summary>
        /// Contains the BrireTo BLE peripherals that have been discovered. This is keyed by the meter type and serial number
        /// </summary>
        private Dictionary<string, IBleNode> _knownBleDevices = new Dictionary<string, IBleNode>();

        /// <summary>
        /// Keyed like the known devices. Holds when each node was first seen disconnected, or when
        /// its timer was last restarted.
        /// </summary>
        private Dictionary<string, DateTime> bleDevicesDisconnect = new Dictionary<string, DateTime>();

        /// <summary>
        /// Contains a DeviceID and Serial number of discovered adapters
        /// </summary>
        private Dictionary<string, Tuple<string, MeterType>> _deviceIDToSN = new Dictionary<string, Tuple<string, MeterType>>();

        /// <summary>
        /// Holds the time of the last advertisment event that was processed.  Used to 
        /// Throttle the high volume of advertisment events
        /// </summary>
        private DateTime _lastAdvertisment = SlmConstants.Epoch;

        /// <summary>
        /// Used to write logs
        /// </summary>
        protected readonly ILogProvider _logProvider;

        private bool _isDisposed;


        /// <summary>
        /// Creates an adapter base
        /// </summary>
        /// <param name="logProvider">A log provider required to write logs</param>
        public BleAdapterBase(ILogProvider logProvider)
        {
            _logProvider = logProvider;
        }

        /// <summary>
        /// Gets the connection type for this adapter
        /// </summary>
        public ConnectionType ConnectionType
        {
            get
            {
                return ConnectionType.BLE;
            }
        }

        /// <summary>
        /// Gets and sets a flag indicating whether the adapter is actively scanning
        /// </summary>
        public bool Active { get; set; }

        /// <summary>
        /// Handles the case where the new node receives information from the peripheral that it's connected to
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NewNode_Receive(object sender, BleDataIdEventArgs e)
        {
            // Empty payloads are not passed on to listeners.
            if (e.Data.Length != 0)
            {
                Receive?.Invoke(sender, e);
            }

        }




        /// <summary>
        /// Sends the given data to the peripheral that's associated with the given ID.  Also, intercepts a 
        /// number of very special strings that either terminate the connection with the peripheral or deliver
        /// output that past hosts were expecting
        /// </summary>
        /// <param name="id">The ID of the peripheral to which the data should be sent</param>
        /// <param name="data">The data packet to send to the peripheral</param>
        public void Send(string id, ReadOnlyMemory<byte> data, bool isRaw = false)
        {
            if (_knownBleDevices.ContainsKey(id))
            {
                IBleNode node = _knownBleDevices[id];
                // Null characters and surrounding whitespace are stripped so padded commands still
                // match. Raw sends never match a command and go straight to the node.
                string req = isRaw ? string.Empty : Encoding.UTF8.GetString(data.Span).Replace("\0", "").Trim();

                switch (req)
                {
                    case "disconnect":
                        // The node is told to disconnect and an "OK" reply is made up locally, the
                        // way a meter would answer.
                        node.Disconnect();
                        Receive?.Invoke(this, new BleDataIdEventArgs
                        {
                            Id = id,
                            Data = Encoding.UTF8.GetBytes("OK\n"),
                            IsConnected = false
                        });
                        return;
                    // While disconnected the meter cannot answer, so the reply is built from the
                    // cached advertisement. While connected, a different request is sent to the
                    // meter and its reply comes back through the node's Receive.
                    case "AdvData":
                        if (node.Connected)
                        {
                            node.Send(Encoding.UTF8.GetBytes("G9\r"));
                            return;
                        }
                        else
                        {
                            // The cached advertisement is sent as one line of JSON ending in a
                            // newline, the same line framing as the other replies.
                            string sendString = JObject.FromObject(_knownBleDevices[id].CurrentAdvertsingData).ToString(Formatting.None) + "\n";
                            Receive?.Invoke(this, new BleDataIdEventArgs
                            {
                                Id = id,
                                Data = Encoding.UTF8.GetBytes(sendString),
                                IsConnected = false,
                                IsAdvertisingData = true
                            });
                        }
                        // Leaving the switch ends the method, so nothing is sent to the node in
                        // this case.
                        break;
                    case "G":
                        if (node.Connected)
                        {
                            node.Send(data);
                            return;
                        }
                        else
                        {
                            string sendString = JObject.FromObject(_knownBleDevices[id].CurrentAdvertsingData).ToString(Formatting.None) + "\n";
                            Receive?.Invoke(this, new BleDataIdEventArgs
                            {
                                Id = id,
                                Data = Encoding.UTF8.GetBytes(sendString),
                                IsConnected = false,
                                IsAdvertisingData = true
                            });
                        }
                        break;
                    case "R2":
                        // R2, R3 and R115 are always answered locally, even when connected, and
                        // are never sent to the meter.
                        Receive?.Invoke(this, new BleDataIdEventArgs { Id = id, Data = Encoding.UTF8.GetBytes(_knownBleDevices[id].CurrentAdvertsingData.SerialNumber + "\n"), IsConnected = false });
                        return;
                    case "R3":
                        Receive?.Invoke(this, new BleDataIdEventArgs { Id = id, Data = Encoding.UTF8.GetBytes("0.500B14\n"), IsConnected = false });
                        return;
                    case "R115":
                        // A fixed model text is used when the meter type has no display string.
                        Receive?.Invoke(this, new BleDataIdEventArgs { Id = id, Data = Encoding.UTF8.GetBytes((_knownBleDevices[id].CurrentAdvertsingData.GetMeterType().GetDisplayString() ?? "730") + "\n"), IsConnected = false });
                        return;
                    default:
                        node.Send(data);
                        break;
                }

            }
        }



        /// <summary>
        /// Stops scanning for Bluetooth LE Peripherals
        /// </summary>
        public void StopScanning()
        {
            // Clearing Active ends the cleanup loop on its next pass, up to a second later.
            Active = false;
            foreach (var knownBle in _knownBleDevices)
            {
                knownBle.Value.Disconnect();
            }
            OnStopScanning();
        }

        /// <summary>
        /// Active is set whether or not the platform start succeeded. The cleanup loop is started
        /// without awaiting and runs while Active stays true.
        /// </summary>
        public async Task<bool> StartScanning()
        {
            var result = await OnStartScanning();
            Active = true;
            CleanUpConnections();
            return result;
        }

        /// <summary>
        /// Handles the specific case of stopping scanning on a particular platform
        /// </summary>
        protected abstract void OnStopScanning();

        /// <summary>
        /// Handles the platform-specific aspects to starting a Bluetooth LE Scan
        /// </summary>
        protected abstract Task<bool> OnStartScanning();


        /// <summary>
        /// This drops the meter from tracking so its next advertisement is handled as a new
        /// discovery.
        /// </summary>
        public void Include(string key)
        {
            _knownBleDevices.Remove(key);
        }

        private async Task CleanUpConnections()
        {
            while (Active)
            {
                try
                {
                    await Task.Delay(1000);
                    // The loop works on a snapshot because entries are removed from the dictionary
                    // while it runs.
                    foreach (var device in _knownBleDevices.ToList())
                    {
                        var iBleNode = device.Value;
                        if (iBleNode != null && !iBleNode.Connected)
                        {
                            if (!bleDevicesDisconnect.ContainsKey(device.Key))
                            {
                                bleDevicesDisconnect.Add(device.Key, DateTime.Now);
                            }
                            else
                            {
                                // The timer starts on the first one-second pass that sees the node
                                // disconnected. Checks run about every second, so DeviceLost fires
                                // roughly 11 to 12 seconds after the disconnect is first noticed.
                                if (DateTime.Now.Subtract(bleDevicesDisconnect[device.Key]).TotalSeconds > 10)
                                {
                                    DeviceLost?.Invoke(this, new DeviceDetectionEventArgs()
                                    {
                                        MeterType = device.Value.CurrentAdvertsingData.GetMeterType(),
                                        ConnectionType = ConnectionType.BLE,
                                        Id = device.Value.Id,
                                        SerialNumber = device.Value.CurrentAdvertsingData.SerialNumber,
                                        MeterKey = device.Key,
                                    });
                                    // Both entries are removed so a meter that comes back is
                                    // treated as new and raises DeviceFound again.
                                    bleDevicesDisconnect.Remove(device.Key);
                                    _knownBleDevices.Remove(device.Key);
                                }
                            }
                        }
                        else
                        {
                            ClearDeviceDisconnect(device.Key);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception during CleanUpConnections: " + ex.Message);
                }
            }
        }


        private void ClearDeviceDisconnect(string key)
        {
            if (bleDevicesDisconnect.ContainsKey(key))
            {
                // This restarts the timer rather than removing the entry. A fresh advertisement or
                // a connected pass therefore puts off DeviceLost by a full ten seconds.
                bleDevicesDisconnect[key] = DateTime.Now;
            }
        }

        /// <summary>
        ///  Determines if the advertisement data is from a BrireTo device.  This can optionally be parameterized
        ///  to identify a specific model of device and/or a particular serial number of device.
        /// </summary>
        /// <param name="advData">The advertisment data to test</param>
        /// <param name="modelFilter">OPTIONAL; A regular expression that is used to identify a particular model</param>
        /// <param name="serialFilter">OPTIONAL; A regular expression that is used to identify a particular serial number</param>
        /// <returns></returns>
        protected virtual bool IsEligibleBrireToDevice(LDBleAdvData advData, string modelFilter = null, string serialFilter = null)
        {
            // A null filter accepts any value. The model filter is matched against the model index
            // as text.
            var model = modelFilter == null || (Regex.IsMatch(advData.ModelIndex.ToString(), modelFilter));
            var serial = serialFilter == null || (Regex.IsMatch(advData.SerialNumber, serialFilter));
            // Signal must be stronger than -80 dBm, strictly. The serial must be A, S or a digit
            // followed by at least three digits, e.g. "A1234" or "5678"; "S12" fails.
            return advData.Rssi > RSSI_THRESHOLD &&
                    advData.CompanyId == LD_BLE_COMPANY_ID &&
                    Regex.IsMatch(advData.SerialNumber, @"^(A|S|\d)\d{3,}$") &&
                    model &&
                    serial;
        }

        /// <summary>
        /// Adds or Updates a discovered advertising event.  Devices that have broadcasted data that
        /// would indicate it's a BrireTo referenced device are added to an internal Dictionary.  This
        /// is then used to determine what to do when encountering advertisement packets.
        /// </summary>
        /// <param name="advData">The advertisement data that was discovered</param>
        protected void AddOrUpdateDevice(LDBleAdvData advData)
        {
            // The key is built from the meter type and serial, so a nonblank serial and a
            // supported type are required. Other advertisements are ignored.
            if (!string.IsNullOrWhiteSpace(advData.SerialNumber) && advData.GetMeterType().IsSupported())
            {
                string meterKey = MeterKeyProvider.GetMeterKey(StringAttributeExtensions.GetConnectionString(advData.GetMeterType()), advData.SerialNumber);
                if (_knownBleDevices.ContainsKey(meterKey))
                {
                    // The event is raised before the stored data is replaced, so the node still
                    // holds the previous advertisement while handlers run.
                    AdvertiseUpdate?.Invoke(this, new BleAdvDataEventArgs { Id = meterKey, AdvData = advData });
                    _knownBleDevices[meterKey].CurrentAdvertsingData = advData;
                }
                else
                {
                    // A new meter is added only when eligible and more than 100 ms after the last
                    // addition. A meter skipped by this throttle is not lost: it is picked up from
                    // a later advertisement, since meters keep advertising.
                    if (IsEligibleBrireToDevice(advData) && (DateTime.Now - _lastAdvertisment > TimeSpan.FromMilliseconds(100)))
                    {
                        // The throttle time moves only when a meter is added. Updates to known
                        // meters never delay new ones.
                        _lastAdvertisment = DateTime.Now;
                        DeviceFound?.Invoke(this, new BleAdvDataEventArgs { Id = advData.Address, MeterKey = meterKey, AdvData = advData });
                        IBleNode newNode = BleNodeFactory(advData.Address, meterKey);
                        newNode.CurrentAdvertsingData = advData;
                        newNode.Receive += NewNode_Receive;
                        _knownBleDevices.Add(meterKey, newNode);
                    }
                }
                // Any advertisement from a meter keeps it alive, even a throttled one. For a key
                // that is not tracked this does nothing.
                ClearDeviceDisconnect(meterKey);
            }
        }

        /// <summary>
        /// Handles the certain platforms being able to create a "generic" Bluetooth LE Peripheral object
        /// </summary>
        /// <param name="address">The address of the device</param>
        /// <param name="key">The metering device key for the connection</param>
        /// <returns>An <seealso cref="IBleNode"/> object that corresponds to the device passed in here</returns>
        protected abstract IBleNode BleNodeFactory(string address, string key);

        /// <summary>
        /// An event handler that is invoked whenever there has been any data sent from LD peripheral devices
        /// </summary>
        public event EventHandler<BleDataIdEventArgs> Receive;

        /// <summary>
        /// An event handler that is invoked whenever there has been an update to advertisement data from previously discovered peripherals
        /// </summary>
        public event EventHandler<BleAdvDataEventArgs> AdvertiseUpdate;

        /// <summary>
        /// An event handler that is invoked whenever there has newly discovered advertising data from peripherals
        /// </summary>
        public event EventHandler<BleAdvDataEventArgs> DeviceFound;

        /// <summary>
        /// An event handler that is invoked whenever a previously discovered peripheral has stayed disconnected for too long and is dropped
        /// </summary>
        public event EventHandler<DeviceDetectionEventArgs> DeviceLost;

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
    }
}
