/*
 * Acts as the hub between meter connections and client channels: monitors report devices found and
 * lost, the known meter manager reports discovered, resolved, duplicate and forgotten meters, and
 * each event becomes a JSON message broadcast to every client. Devices are kept in _devices by
 * connection key and clients in _clients, and event handlers lock on each collection itself. A new
 * client first receives the full device list and then incremental added and removed messages.
 * Monitors are wired in the constructor, and a BLE monitor can be added later through the
 * messenger once a dongle is reported; StartAllMonitors must be called to begin monitoring.
 */
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LDConnectionStd.Models;
using BrireTo.SDK.LDConnectionStd.Monitors;
using BrireTo.SDK.LDConnectionStd.Utilities;
using JalbeLix.Bluetooth;
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Threading.Tasks;

namespace JalbeLix
{
    public partial class JalbeLixControl : IDisposable
    {
        #region public events
        /// <summary>
        /// Raised with the detector created when a BLE dongle is first reported and BLE is allowed,
        /// before its monitor is wired up and started.
        /// </summary>
        public event EventHandler<BleDetector> BleDongleFound;
        public event EventHandler ShutdownTriggered;
        #endregion

        #region "Public Properties"
        public bool ShouldStop
        {
            get => _shouldStop;
            // Setting true raises ShutdownTriggered every time, even if it was already true;
            // setting false only stores the value.
            set
            {
                _shouldStop = value;
                if(value)
                    ShutdownTriggered?.Invoke(this, new EventArgs());
            }
        }
        public bool Logging
        {
            get => _logging;
            set
            {
                // The XOR makes this a no-op unless the value changes, so setting true twice walks
                // the clients only once; clients that connect later get the current value in
                // _server_NewConnection.
                if (_logging ^ value)
                {
                    //update _clients
                    foreach (var client in _clients)
                    {
                        client.Logging = value ? LogType.ConnServerComm : LogType.None;
                    }

                    _logging = value;
                }
            }
        }
        #endregion

        #region "Private Members"
        private IChannelServer<JObject> _server;
        private List<IMonitor> _monitors;
        /// <summary>
        /// Typed references picked out of _monitors by ProcessMonitor; each stays null if no
        /// monitor of that kind was passed in, and PingDevice skips the null ones.
        /// </summary>
        private TcpMonitor _tcpMonitor;
        private UdpMonitor _udpMonitor;
        private LocalMonitor _usbMonitor;
        private LocalMonitor _bleMonitor;
        private IDaemonFactory _daemonFactory;
        private bool _showHLD;
        private readonly bool _allowBle;
        /// <summary>
        /// Set by StartAllMonitors so that a BLE monitor created afterwards can be started at once.
        /// </summary>
        private bool _monitorStarted;

        /// <summary>
        /// Client channels; adding to this list and sending to it both lock on it.
        /// </summary>
        private List<ILDMessageChannel<JObject>> _clients = new List<ILDMessageChannel<JObject>>();
        /// <summary>
        /// Connections by key, which is ConnKey if set, otherwise a key built from meter type,
        /// serial number and connection type.
        /// </summary>
        private Dictionary<string, ILDConnection> _devices = new Dictionary<string, ILDConnection>();
        private KnownMeterManager _deviceManager;
        private bool _shouldStop;
        private bool _logging;
        #endregion

        #region "Constructor"
        public JalbeLixControl(
            KnownMeterManager devMan,
            IEnumerable<IMonitor> monitors,
            IChannelServer<JObject> server,
            ScheduleMonitor scheduleMonitor,
            ILogProvider logProvider,
            IDaemonFactory daemonFactory = null,
            bool allowBle = false)
        {
            // Both are fixed to false, so Logging and the logging argument passed to the monitors
            // start off.
            const bool showHld = false, logging = false;
            _scheduleMonitor = scheduleMonitor;
            _logProvider = logProvider;
            _log = logProvider?.GetLog(LogType.ConnServerComm);
            _deviceManager = devMan;
            _deviceManager.Discovered += _deviceManager_Discovered;
            _deviceManager.Resolved += _deviceManager_Resolved;
            _deviceManager.DuplicateFound += _deviceManager_DuplicateFound;
            _deviceManager.Forgotten += _deviceManager_Forgotten;

            //server settings
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;


            // _logging is already false at this point, so this assignment changes nothing and
            // touches no clients.
            Logging = logging;
            _allowBle = allowBle;
            _daemonFactory = daemonFactory;
            _showHLD = showHld;

            //setup message listener
            WeakReferenceMessenger.Default.Register<JalbeLixControl, MessagePayload>(this, (control, payload) => control.MessageHandler(payload));
            //Initialize server
            _server = server;
            // The messenger registration above passes this instance back as control, so the lambda
            // captures nothing; each new server connection is handled by _server_NewConnection.
            _server.NewConnection += _server_NewConnection;

            //Setup USB and TCP Monitors
            _monitors = monitors.ToList();
            // Each monitor gets its found and lost handlers and, if it is one of the known kinds,
            // its typed field.
            foreach (var monitor in _monitors)
            {
                ProcessMonitor(logging, monitor);
            }
        }
        #endregion

        #region "Private Methods"
        /// <summary>
        /// Forwards the event args as {"duplicate_found": {...}} to every client; the resolved and
        /// discovered handlers below follow the same shape with their own key.
        /// </summary>
        private void _deviceManager_DuplicateFound(object sender, DuplicateResolutionEventArgs e)
        {
            var json = new JObject();
            JObject serialized = JObject.FromObject(e);
            json.Add("duplicate_found", serialized);
            SendToClients(json);
        }

        private void _deviceManager_Forgotten(object sender, KnownMeterEntry e)
        {
            var key = MeterKeyProvider.GetMeterKey(e.Type, e.SerialNumber);

            // Meter keys of two characters or fewer remove nothing.
            if (key.Length > 2)
            {
                //destroy any device connections whose key matches this
                lock (_devices)
                {
                    // This is a substring match, so every connection whose key contains the meter
                    // key is removed, which can be several for one meter; ToList copies the
                    // matches so that removing from _devices does not break the enumeration.
                    foreach(var kvp in _devices.Where(p=>p.Key.Contains(key)).ToList())
                    {
                        _devices.Remove(kvp.Key);
                        // SendItem serializes the connection, so the message is built before the
                        // connection is disposed.
                        SendItem("removed", kvp.Value);
                        kvp.Value.Dispose();
                    }
                }
            }
        }

        private void _deviceManager_Resolved(object sender, KnownMeterEntry e)
        {
            var json = new JObject();
            JObject serialized = JObject.FromObject(e);
            json.Add("resolved", serialized);
            SendToClients(json);
        }

        private void _deviceManager_Discovered(object sender, KnownMeterEntry e)
        {
            var json = new JObject();
            JObject serialized = JObject.FromObject(e);
            json.Add("discovered", serialized);
            SendToClients(json);

        }

        /// <summary>
        /// Hooks the found and lost events and stores the monitor in the typed field for its kind;
        /// a later monitor of the same kind replaces the earlier one there. USB and BLE are told
        /// apart by ConnectionType, since both are LocalMonitor.
        /// </summary>
        private void ProcessMonitor(bool logging, IMonitor monitor)
        {
            monitor.DeviceFound += Monitor_DeviceFound;
            monitor.DeviceLost += Monitor_DeviceLost;

            //this is a bit awkward, but...
            if (monitor is TcpMonitor tm)
            {
                _tcpMonitor = tm;
            }
            if (monitor is UdpMonitor um)
            {
                _udpMonitor = um;
            }
            if (monitor is LocalMonitor usbm && usbm.ConnectionType == ConnectionType.USB)
            {
                _usbMonitor = usbm;
            }
            if (monitor is LocalMonitor blem && blem.ConnectionType == ConnectionType.BLE)
            {
                _bleMonitor = blem;
            }
        }

        private void MessageHandler(MessagePayload payload)
        {
            JObject jObject = null;

            // Notifications other than these three are ignored.
            switch (payload.Notification)
            {
                case "DfuDevice":
                    jObject = new JObject() {{"dfu", payload.Message}};
                    SendToClients(jObject);
                    break;
                // A message is sent only when MessageObj is a JObject; otherwise nothing goes out.
                case "FoundMeterInBootLoader":
                    if (payload.MessageObj is JObject obj)
                    {
                        jObject = new JObject() {{"meterInBootLoader", obj}};
                        SendToClients(jObject);
                    }

                    break;
                case "BleDongleDiscovered":
                    if (_allowBle)
                    {
                        // At most one BLE monitor is created, so later dongle reports find the
                        // existing one and do nothing.
                        if (!_monitors.Any(m => m.ConnectionType == ConnectionType.BLE))
                        {
                            //create ble monitor
                            var dt = new BleDetector(_logProvider, _deviceManager, 2502);
                            // Built with the same manager, daemon factory and HLD setting that the
                            // constructor stored.
                            var bleMonitor = new LocalMonitor(_deviceManager, dt, _daemonFactory, _showHLD);
                            _monitors.Add(bleMonitor);
                            BleDongleFound?.Invoke(this, dt);
                            ProcessMonitor(Logging, bleMonitor);
                            // If StartAllMonitors has already run, the new monitor is started here
                            // without being awaited; otherwise StartAllMonitors will start it with
                            // the rest.
                            if (_monitorStarted) bleMonitor.StartMonitoring();
                        }
                    }
    
                    break;
            }
        }

        public async Task StartAllMonitors()
        {
            // Set first so that a BLE monitor added while these are starting gets started by
            // MessageHandler.
            _monitorStarted = true;
            // ToList copies the list because MessageHandler can add to _monitors; all monitors
            // start concurrently, and this completes once every one has.
            await Task.WhenAll(_monitors.ToList().Select(monitor => monitor.StartMonitoring()));
        }

        private async Task Monitor_DeviceLost(object sender, ConnectionEventArgs e)
        {
            // Connections that are not ILDConnection are ignored.
            if (!(e.Connection is ILDConnection conn)) return;
            //removed here, before the ping below is awaited, so that a DeviceFound
            //raised meanwhile (a responsive device) adds it again
            var key = string.IsNullOrEmpty(conn.ConnKey) ? 
                MeterKeyProvider.GetConnectionKey(conn.MeterType, conn.SerialNumber, conn.ConnectionType) :
                $"{conn.ConnKey}";

            // The key is computed the same way as in Monitor_DeviceFound, so a lost event removes
            // what a found event added; if the key is absent, no removed message is sent.
            lock (_devices)
            {
                if(_devices.ContainsKey(key))
                {
                    _devices.Remove(key);
                    SendItem("removed", conn);
                }
            }

            //if local monitor, ping to see if device still responsive
            if (sender is LocalMonitor lmon)
            {
                // Only connections lost from a local monitor are pinged, and the ping goes through
                // the TCP and UDP monitors by id.
                var id = e.Connection.Id;
                // The ping result is not checked. A responsive device is expected to produce a new
                // DeviceFound, which adds it again.
                await PingDevice(id);
            }

        }

        /// <summary>
        /// Tries the TCP monitor by id, then the TCP endpoint if a host is given, then the UDP
        /// monitor by id, stopping at the first success; it returns false if none succeeds or none
        /// of these monitors exists. Example: with host null, a failed TCP ping and a successful
        /// UDP ping, it returns true after two pings.
        /// </summary>
        private async Task<bool> PingDevice(int id, string host = null, ushort port = 80, bool secure = false)
        {
            bool retVal = false;
            if(_tcpMonitor != null)
            {
                retVal = await _tcpMonitor.PingDevice(id);
                if(!retVal && !string.IsNullOrEmpty(host))
                {
                    retVal = await _tcpMonitor.PingEndpoint(new EndpointEntry(host, port, secure));
                }
            }
            if(!retVal && _udpMonitor != null)
            {
                retVal = await _udpMonitor.PingDevice(id);
            }
            return retVal;
        }

        private void Monitor_DeviceFound(object sender, ConnectionEventArgs e)
        {
            if(e.Connection is ILDConnection conn)
            {
                var key = string.IsNullOrEmpty(conn.ConnKey) ?
                    MeterKeyProvider.GetConnectionKey(conn.MeterType, conn.SerialNumber, conn.ConnectionType) :
                    conn.ConnKey;

                lock (_devices)
                {
                    // A found event for a key that is already present is ignored, so a connection
                    // is announced once until it is removed.
                    if (!_devices.ContainsKey(key))
                    {
                        //for some reason, LocalDevices sometimes don't have IsConnected = true
                        //if we got this event, it must be connected.
                        //this isn't true for BLE.  the device constructor connects to the device.
                        if (conn.ConnectionType != ConnectionType.BLE)
                            conn.IsConnected = true;

                        _devices.Add(key, conn);
                        SendItem("added", conn);
                    }
                }
            }
        }
        #endregion

        #region "Server Events"
        /// <summary>
        /// The handler is subscribed before the channel joins the list, and the full device list
        /// goes only to this channel, so earlier clients get no repeat.
        /// </summary>
        private void _server_NewConnection(object sender, ILDMessageChannel<JObject> e)
        {
            //Subscribe to Connection events
            e.Received += MessageReceived;

            // Added to the list under the _clients lock that SendToClients uses.
            lock (_clients)
            {
                _clients.Add(e);
            }
            e.Logging = _logging ? LogType.ConnServerComm : LogType.None;
            // This send runs outside the _clients lock and without the exception handling that
            // SendToClients has.
            SendAllItems(e);
        }
        #endregion



        #region "connection sending methods"
        /// <summary>
        /// Sends one message to each client under the _clients lock. A client that throws
        /// ConnectionClosedException is removed after the loop, because the list can't change
        /// during foreach; any other exception is ignored and the client is kept. Example: with
        /// three clients and the second one closed, two remain.
        /// </summary>
        private void SendToClients(JObject json)
        {
            lock (_clients)
            {
                var toRemove = new List<ILDMessageChannel<JObject>>();
                foreach (var client in _clients)
                {
                    try
                    {
                        client.Send(json);
                    }
                    catch (ConnectionClosedException)
                    {
                        toRemove.Add(client);
                    }
                    catch (Exception)
                    {
                    }
                }
                foreach (var client in toRemove)
                {
                    _clients.Remove(client);
                }
            }
        }

        /// <summary>
        /// Wraps one connection in an array, as in {"added": [conn]}, the same array shape that the
        /// full list uses.
        /// </summary>
        private void SendItem(string key, ILDConnection connection)
        {
            var json = new JObject();
            var list = new JArray
            {
                JObject.FromObject(connection)
            };
            json.Add(key, list);
            SendToClients(json);
        }

        private void SendAllItems(ILDMessageChannel<JObject> channel = null)
        {
            var json = new JObject();

            lock (_devices)
            {
                // The values are serialized under the lock so the snapshot can't change partway;
                // sending happens after the lock is released.
                json.Add("full", JArray.FromObject(_devices.Values));
            }
            // With no channel given, the full list is broadcast to every client.
            if (channel == null)
            {
                SendToClients(json);
            }
            else
            {
                channel.Send(json);
            }

        }



        #endregion

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// The server is disposed first so no new client arrives during teardown; monitors are
        /// stopped before devices are disposed, and the collections are cleared afterwards. Later
        /// calls do nothing because of disposedValue.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _server.Dispose();

                    //dispose monitors
                    foreach (var monitor in _monitors)
                    {
                        monitor.StopMonitoring();
                        monitor.Dispose();
                    }
                    //dispose devices
                    foreach (var device in _devices)
                    {
                        device.Value.Dispose();
                    }
                    //dispose clients
                    foreach (var client in _clients)
                    {
                        client.Dispose();
                    }
                    _monitors.Clear();
                    _devices.Clear();
                    _clients.Clear();
                    // Clearing the event drops every subscriber held through it.
                    BleDongleFound = null;
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
